// Stand-in for the Microsoft Graph calendar server, for tests and examples.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace CalendarServer;

public sealed class GraphCalendarServer : IDisposable
{
    private sealed record Event(DateTime StartUtc, DateTime EndUtc, JsonElement Json);
    private sealed record Calendar(string Id, JsonElement Json, List<Event> Events);

    private readonly HttpListener listener = new();
    private readonly JsonDocument document;
    private readonly List<Calendar> calendars = new();
    private readonly string timeZone;
    private readonly int pageSize;
    private readonly string origin;

    public string BaseAddress { get; }

    private GraphCalendarServer(string dataFile, int port)
    {
        document = JsonDocument.Parse(File.ReadAllBytes(dataFile));
        var root = document.RootElement;
        timeZone = root.GetProperty("timeZone").GetString();
        pageSize = root.TryGetProperty("pageSize", out var size) ? size.GetInt32() : 10;
        foreach (var calendar in root.GetProperty("calendars").EnumerateArray())
        {
            var events = new List<Event>();
            if (calendar.TryGetProperty("events", out var items))
                foreach (var item in items.EnumerateArray())
                    events.Add(new Event(ToUtc(item.GetProperty("start")), ToUtc(item.GetProperty("end")), item));
            calendars.Add(new Calendar(calendar.GetProperty("id").GetString(), calendar, events.OrderBy(e => e.StartUtc).ToList()));
        }

        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        origin = $"http://127.0.0.1:{port}";
        BaseAddress = origin + "/v1.0/";
        listener.Prefixes.Add(origin + "/");
        listener.Start();
        _ = Task.Run(AcceptLoop);
    }

    public static GraphCalendarServer Start(string dataFile, int port = 0) => new(dataFile, port);

    public void Dispose()
    {
        listener.Close();
        document.Dispose();
    }

    private static DateTime ToUtc(JsonElement time)
    {
        var local = DateTime.Parse(time.GetProperty("dateTime").GetString(), CultureInfo.InvariantCulture, DateTimeStyles.None);
        var zone = TimeZoneInfo.FindSystemTimeZoneById(time.GetProperty("timeZone").GetString());
        return TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(local, DateTimeKind.Unspecified), zone);
    }

    private async Task AcceptLoop()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => Handle(context));
        }
    }

    private void Handle(HttpListenerContext context)
    {
        try
        {
            var auth = context.Request.Headers["Authorization"];
            // Any non-empty bearer token is accepted without being checked, unlike Microsoft
            // Graph, which rejects a token it cannot validate with 401 InvalidAuthenticationToken.
            if (auth == null || !auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) || auth.Substring(7).Trim().Length == 0)
            {
                SendError(context, 401, "InvalidAuthenticationToken", "Access token is empty.");
                return;
            }

            var raw = context.Request.RawUrl ?? "/";
            var mark = raw.IndexOf('?');
            var path = mark < 0 ? raw : raw.Substring(0, mark);
            var query = ParseQuery(mark < 0 ? "" : raw.Substring(mark + 1));
            var segments = path.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();

            // Only GET requests under /v1.0/me are answered, and only on the three routes below.
            // Paths that Graph also serves, such as /me/calendar/calendarView, /me/calendarView or
            // /me/events, get 404 here.
            if (context.Request.HttpMethod != "GET" || segments.Length < 3 || !Is(segments[0], "v1.0") || !Is(segments[1], "me"))
                SendError(context, 404, "ErrorItemNotFound", "Resource not found.");
            else if (segments.Length == 3 && Is(segments[2], "calendars"))
                SendCalendars(context);
            else if (segments.Length == 5 && Is(segments[2], "calendars") && Is(segments[4], "calendarView"))
                SendCalendarView(context, path, segments[3], query);
            else if (segments.Length == 4 && Is(segments[2], "mailboxSettings") && Is(segments[3], "timeZone"))
                Send(context, 200, w => w.WriteString("value", timeZone));
            else
                SendError(context, 404, "ErrorItemNotFound", "Resource not found.");
        }
        catch (Exception ex)
        {
            try { SendError(context, 500, "InternalServerError", ex.Message); } catch (Exception) { }
        }
    }

    private void SendCalendars(HttpListenerContext context)
    {
        Send(context, 200, w =>
        {
            w.WriteStartArray("value");
            foreach (var calendar in calendars)
            {
                w.WriteStartObject();
                foreach (var property in calendar.Json.EnumerateObject())
                    if (property.Name != "events")
                        property.WriteTo(w);
                w.WriteEndObject();
            }
            w.WriteEndArray();
        });
    }

    private void SendCalendarView(HttpListenerContext context, string path, string id, Dictionary<string, string> query)
    {
        if (!query.TryGetValue("startDateTime", out var startText) || !query.TryGetValue("endDateTime", out var endText))
        {
            SendError(context, 400, "ErrorInvalidParameter", "startDateTime and endDateTime are required.");
            return;
        }
        if (!TryParseRange(startText, out var start) || !TryParseRange(endText, out var end))
        {
            SendError(context, 400, "ErrorInvalidParameter", "startDateTime and endDateTime must be ISO 8601 date-times.");
            return;
        }
        var calendar = calendars.FirstOrDefault(c => c.Id == id);
        if (calendar == null)
        {
            SendError(context, 404, "ErrorItemNotFound", "The specified object was not found in the store.");
            return;
        }

        var skip = query.TryGetValue("$skip", out var skipText) && int.TryParse(skipText, out var n) && n > 0 ? n : 0;
        // Stored events are matched as they are. Graph expands a recurring series into its single
        // occurrences within the range, which this stub does not do.
        var matches = calendar.Events.Where(e => e.StartUtc < end && e.EndUtc > start).ToList();
        // The page size comes from the data file and any $top is ignored, whereas Graph honours
        // $top on calendarView. Events are also returned in whatever zone the data file gives
        // them. Graph gives start and end in UTC unless a Prefer: outlook.timezone header asks for
        // another zone, and that header is ignored here.
        var page = matches.Skip(skip).Take(pageSize).ToList();
        Send(context, 200, w =>
        {
            w.WriteStartArray("value");
            foreach (var item in page)
                item.Json.WriteTo(w);
            w.WriteEndArray();
            if (skip + page.Count < matches.Count)
                w.WriteString("@odata.nextLink", $"{origin}{path}?startDateTime={Uri.EscapeDataString(startText)}&endDateTime={Uri.EscapeDataString(endText)}&$skip={skip + page.Count}");
        });
    }

    private static bool Is(string segment, string name) => string.Equals(segment, name, StringComparison.OrdinalIgnoreCase);

    private static Dictionary<string, string> ParseQuery(string query)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var equals = pair.IndexOf('=');
            var key = Uri.UnescapeDataString(equals < 0 ? pair : pair.Substring(0, equals));
            result[key] = equals < 0 ? "" : Uri.UnescapeDataString(pair.Substring(equals + 1));
        }
        return result;
    }

    private static bool TryParseRange(string text, out DateTime utc)
    {
        var ok = DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var value);
        utc = value.UtcDateTime;
        return ok;
    }

    private static void SendError(HttpListenerContext context, int status, string code, string message)
    {
        Send(context, status, w =>
        {
            w.WriteStartObject("error");
            w.WriteString("code", code);
            w.WriteString("message", message);
            w.WriteEndObject();
        });
    }

    private static void Send(HttpListenerContext context, int status, Action<Utf8JsonWriter> body)
    {
        using var buffer = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
        {
            writer.WriteStartObject();
            body(writer);
            writer.WriteEndObject();
        }
        var response = context.Response;
        response.StatusCode = status;
        response.ContentType = "application/json; charset=utf-8";
        response.ContentLength64 = buffer.Length;
        response.OutputStream.Write(buffer.GetBuffer(), 0, (int)buffer.Length);
        response.Close();
    }
}
