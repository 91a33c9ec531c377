/*
 * Runs GoogleApiService through the real Google client library against a local HTTP listener that
 * answers with canned Calendar API JSON. The library therefore builds, sends and parses real
 * requests. The listener picks each answer by path plus page token and records every query string,
 * so the test can check both the grouped result and how the events were requested.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;
using ManicTime.GoogleCalendar;

namespace Tests;

public class GoogleApiServiceTests
{
    // The Google Calendar API's answers, by path and page token.
    private static readonly Dictionary<string, string> Answers = new()
    {
        ["/calendar/v3/users/me/calendarList/work"] = """{"id":"work","summary":"Work","colorId":"7","backgroundColor":"#000000"}""",
        ["/calendar/v3/users/me/calendarList/home"] = """{"id":"home","summary":"Home","backgroundColor":"#16a765"}""",
        ["/calendar/v3/calendars/work/events"] = """
            {"nextPageToken":"2","items":[{"id":"a","summary":"Standup","location":"Room 1","description":"Daily",
              "start":{"dateTime":"2026-12-18T09:00:00Z"},"end":{"dateTime":"2026-12-18T09:30:00Z"}}]}
            """,
        ["/calendar/v3/calendars/work/events?2"] = """
            {"items":[{"id":"b","summary":"Holiday","start":{"date":"2026-12-18"},"end":{"date":"2026-12-19"}}]}
            """,
        ["/calendar/v3/calendars/home/events"] = """
            {"items":[{"id":"c","summary":"Dentist","start":{"dateTime":"2026-12-18T15:00:00Z"},"end":{"dateTime":"2026-12-18T16:00:00Z"}}]}
            """
    };

    [Fact]
    public async Task EventsAreGroupedPerCalendarWithItsTitleColourAndAllDayFlag()
    {
        // Binding to port 0 lets the system choose a free port; the HttpListener takes that port
        // once the probe has released it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var address = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        using var listener = new HttpListener { Prefixes = { address } };
        listener.Start();
        var queries = new List<string>();
        // Serves requests in the background for as long as the listener runs, which the using
        // declaration ends with the test.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                queries.Add(context.Request.Url!.Query);
                var pageToken = context.Request.QueryString["pageToken"];
                var body = Encoding.UTF8.GetBytes(Answers[context.Request.Url.AbsolutePath + (pageToken == null ? "" : "?" + pageToken)]);
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });
        // BaseUri points the client library at the listener's calendar/v3/ path, the prefix of
        // every key in Answers.
        var service = new CalendarService(new BaseClientService.Initializer { BaseUri = address + "calendar/v3/" });

        // Colour id 7 maps to #42d692 through the given palette and wins over the work calendar's
        // own #000000 background. Home has no colour id and keeps its #16a765.
        var groups = await GoogleApiService.GetCalendarEventsAsync(service, new DateTime(2026, 12, 18), new DateTime(2026, 12, 19),
            ["work", "home"], new Dictionary<string, ColorDefinition> { ["7"] = new() { Background = "#42d692" } });

        // "c Dentist ()" is an event without location or description: the parentheses stay and the
        // trailing space is trimmed.
        Assert.Equal(
            ["work Work 42D692: a Standup (Room 1) Daily, b Holiday all day", "home Home 16A765: c Dentist ()"],
            groups.Select(g => $"{g.Id} {g.Title} {g.Color:X6}: " + string.Join(", ", g.CalendarEvents.Select(e =>
                $"{e.Id} {e.Summary}" + (e.IsAllDay ? " all day" : $" ({e.Location}) {e.Description}".TrimEnd())))));
        Assert.Equal(new DateTimeOffset(2026, 12, 18, 9, 0, 0, TimeSpan.Zero), groups[0].CalendarEvents[0].StartTime);
        // Exactly three requests, as many as the events pages, ask for singleEvents=true, which
        // makes the API expand recurring events into single instances.
        Assert.Equal(3, queries.Count(q => q.Contains("singleEvents=true")));
    }
}
