// The example host's commands; see README.md.
using System.Globalization;
using System.Text.Json;
using Host;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

// Leading key=value arguments become settings, split at the first '=' only, so a value may contain
// '='. The first argument without '=' ends the settings. A repeated key makes ToDictionary throw.
var settings = args.TakeWhile(a => a.Contains('=')).Select(a => a.Split('=', 2)).ToDictionary(a => a[0], a => a[1]);
// Skipping by the count works because each settings argument added exactly one entry.
var command = args.Skip(settings.Count).ToArray();

// The constructor loads every part. A part that fails is reported here and does not stop the
// program.
using var host = new PluginHost(settings);
foreach (var (part, reason) in host.NotLoaded)
    Console.WriteLine($"not loaded: {part}: {reason}");

switch (command.FirstOrDefault())
{
    // With no command, the program lists what the loaded parts registered.
    case null:
        foreach (var timelineType in host.Timelines.TimelineTypes)
            Console.WriteLine($"timeline type: {timelineType.TypeName}");
        foreach (var sourceType in host.Sources.SourceTypes)
            Console.WriteLine($"source type: {sourceType.Name}");
        foreach (var retriever in host.DocumentRetrievers)
            Console.WriteLine($"document retriever: {retriever.GetType().FullName}");
        return 0;

    // day takes a saved-timeline JSON file with a "type" string and a "properties" object, plus a
    // yyyy-MM-dd date. Any other argument count falls through to usage.
    case "day" when command.Length == 3:
        var saved = JsonDocument.Parse(File.ReadAllText(command[1])).RootElement;
        var timeline = host.CreateTimeline(saved.GetProperty("type").GetString(), saved.GetProperty("properties"));
        var day = DateOnly.ParseExact(command[2], "yyyy-MM-dd", CultureInfo.InvariantCulture);

        // LoadDay returns the error the loader reports. The fetcher reports errors by throwing, so
        // the fetch is wrapped in try.
        var (activities, error) = host.LoadDay(timeline, day);
        Console.WriteLine("day view:");
        Print(activities, error);
        Console.WriteLine("activity fetcher:");
        try
        {
            Print(host.Fetch(timeline, day, day), null);
        }
        catch (Exception e)
        {
            Print(null, e);
        }
        // The exit code follows only the day-view loader's error. A fetcher failure is printed but
        // still exits 0.
        return error == null ? 0 : 1;

    case "title" when command.Length == 3:
        // A made-up window: only the process name and title come from the arguments, with this
        // process's id and a fixed handle of 1.
        var (document, errors) = host.FindDocument(new ApplicationInfo
        {
            ProcessName = command[1], WindowTitle = command[2], ProcessId = Environment.ProcessId, WindowHandle = 1
        });
        errors.ForEach(e => Console.WriteLine($"error: {e}"));
        Console.WriteLine(document == null
            ? "no document"
            : $"document: group \"{document.DocumentGroupName}\", name \"{document.DocumentName}\", type {document.DocumentType}");
        return 0;

    default:
        // An unknown command or a wrong argument count exits with 2.
        Console.Error.WriteLine("usage: Host [key=value ...] [day <timeline.json> <yyyy-MM-dd> | title <process name> <window title>]");
        return 2;
}

// Prints the innermost exception's message first, then each activity. A null list prints no
// activities.
static void Print(IEnumerable<Finkit.ManicTime.Plugins.Activities.Activity> activities, Exception error)
{
    if (error != null)
        Console.WriteLine($"  error: {error.GetBaseException().Message}");
    // Inactive activities are marked, and an activity without a group prints empty brackets.
    foreach (var a in activities ?? [])
        Console.WriteLine($"  {a.StartTime:yyyy-MM-dd HH:mm} - {a.EndTime:yyyy-MM-dd HH:mm}  {a.DisplayName}  [{a.Group?.DisplayName}]{(a.IsActive ? "" : " (inactive)")}");
}
