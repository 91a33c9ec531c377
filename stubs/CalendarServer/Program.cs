// Stand-in for the Microsoft Graph calendar server, for tests and examples.
using CalendarServer;

if (args.Length < 1 || args.Length > 2)
{
    Console.Error.WriteLine("Usage: CalendarServer <data.json> [port]");
    return 1;
}

using var server = GraphCalendarServer.Start(args[0], args.Length > 1 ? int.Parse(args[1]) : 5080);
Console.WriteLine($"Listening on {server.BaseAddress}");

using var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
stop.Wait();
return 0;
