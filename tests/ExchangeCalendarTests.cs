/*
 * Tests of the Office 365 calendar timelines running against a local Graph calendar server loaded
 * from example data. The fixture starts the server first and passes its address to the host as the
 * Graph address setting, so every request stays local; Dispose stops the host before the server.
 * Each test builds a timeline from the saved example JSON, optionally edited, and loads it through
 * the host's day view or activity fetcher. It then compares the activities rendered as one-line
 * strings. A last theory checks the time-zone conversion and day cutting of single calendar items
 * directly.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using CalendarServer;
using ClientPlugins.Timelines.ExchangeCalendar;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Host;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;

namespace Tests;

/// <summary>Office 365 timelines against the stand-in calendar server, loaded with examples/calendar.json
/// (mailbox time zone W. Europe, UTC+1 in December; two events a page).</summary>
public class ExchangeCalendarTests : IDisposable
{
    private static readonly DateOnly Day = new(2026, 12, 18);

    private readonly GraphCalendarServer server = GraphCalendarServer.Start("examples/calendar.json");
    private readonly TestHost test = new();
    private readonly PluginHost host;

    public ExchangeCalendarTests() => host = test.Start($"{DataAccessApi.GraphAddressSetting}={server.BaseAddress}");

    public void Dispose()
    {
        test.Dispose();
        server.Dispose();
    }

    // examples/office365-timeline.json: a token valid for hours, a token cache, the Work and Home calendars selected.
    private Timeline SavedTimeline(Action<JsonObject> edit = null)
    {
        // edit receives the live properties object, so removing or setting a key there changes
        // what CreateTimeline is given.
        var saved = JsonNode.Parse(File.ReadAllText("examples/office365-timeline.json"))!;
        edit?.Invoke(saved["properties"]!.AsObject());
        return host.CreateTimeline(saved["type"]!.GetValue<string>(), JsonSerializer.SerializeToElement(saved["properties"]));
    }

    /// <summary>
    /// Renders an activity as "day time-day time name [group colour]", with the colour as six hex
    /// digits and " inactive" appended for an activity that is not active.
    /// </summary>
    private static string Show(Activity a) =>
        $"{a.StartTime:dd HH:mm}-{a.EndTime:dd HH:mm} {a.DisplayName} [{a.Group.DisplayName} {a.Group.Color:X6}]{(a.IsActive ? "" : " inactive")}";

    [Fact]
    public void DayViewLoadsTheDaysEventsOfTheSelectedCalendars()
    {
        var (activities, error) = host.LoadDay(SavedTimeline(), Day);

        Assert.Null(error);
        // The Work calendar's events come in two pages.
        Assert.Equal(
        [
            "18 00:00-18 23:59 Company holiday [Work E81123] inactive",
            "18 09:00-18 09:30 Standup (Room 1) [Blue, Team] [Work E81123]",
            "18 23:30-18 23:59 Release [Work E81123]",
            "18 16:00-18 17:00 Dentist (Main Street 5) [Home 0078D4]"
        ], activities.Select(Show));
    }

    [Fact]
    public void DayViewWithoutSelectedCalendarsLoadsTheDefaultCalendarAsPrimary()
    {
        // Without a calendars property, the timeline falls back to the mailbox's default calendar,
        // grouped as "Primary Calendar" in white.
        var (activities, error) = host.LoadDay(SavedTimeline(p => p.Remove("calendars")), Day);

        Assert.Null(error);
        Assert.Equal(["18 19:00-18 21:00 Dinner [Primary Calendar FFFFFF]"], activities.Select(Show));
    }

    [Fact]
    public void ATimelineSavedWithoutATokenCacheLoadsItsDay()
    {
        // A timeline saved without a token cache still gives all four activities of the day.
        var (activities, error) = host.LoadDay(SavedTimeline(p => p.Remove("cache")), Day);

        Assert.Null(error);
        Assert.Equal(4, activities.Length);
    }

    [Fact]
    public void ActivityFetcherReturnsEachDaysEvents()
    {
        // The range from Day to the next day yields events of both the 18th and the 19th. Release
        // appears once for each day, cut at midnight, and the assertion fixes the exact order.
        var activities = host.Fetch(SavedTimeline(), Day, Day.AddDays(1));

        Assert.Equal(
        [
            "19 00:00-19 02:00 Release [Work E81123]",
            "19 08:00-19 09:00 Yoga [Home 0078D4]",
            "18 09:00-18 09:30 Standup (Room 1) [Blue, Team] [Work E81123]",
            "18 16:00-18 17:00 Dentist (Main Street 5) [Home 0078D4]",
            "18 00:00-18 23:59 Company holiday [Work E81123] inactive",
            "18 23:30-18 23:59 Release [Work E81123]"
        ], activities.Select(Show));
    }

    [Fact]
    public void ARefusedRequestReachesTheDayViewAndTheFetchersCaller()
    {
        // An empty access token makes the server answer 401: the day view returns this as an error
        // with no activities, while the fetcher throws it.
        var timeline = SavedTimeline(p => p["accesstoken"] = "");

        var (activities, error) = host.LoadDay(timeline, Day);
        var thrown = Assert.ThrowsAny<Exception>(() => host.Fetch(timeline, Day, Day));

        Assert.Null(activities);
        Assert.Contains("401", error.GetBaseException().Message);
        Assert.Contains("401", thrown.GetBaseException().Message);
    }

    [Fact]
    public void ALegacyWebServiceTimelineGoesToTheWebServiceAndStopsAtItsHiddenAddress()
    {
        // A legacy web service timeline goes to ExchangeCalendarService, which fails when it needs
        // its address. The stack trace shows the call got there, and the message mentions
        // "hidden", as the NotSupportedException thrown by ResourceStreamDecoder does.
        var timeline = host.CreateTimeline(ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
            JsonSerializer.SerializeToElement(new { email = "password", server = "user@example.com" }));

        var (_, error) = host.LoadDay(timeline, Day);

        Assert.Contains("hidden", error.GetBaseException().Message);
        Assert.Contains(nameof(ClientPlugins.Timelines.ExchangeCalendar.LegacyApi.ExchangeCalendarService), error.StackTrace);
    }

    /// <summary>
    /// The mailbox zone is W. Europe, UTC+1 in December, and the window is the 18th. 08:00-09:00
    /// UTC becomes 09:00-10:00. 17th 22:00-23:30 UTC is 23:00-00:30 local, cut to start at 00:00.
    /// 22:30 UTC to 01:00 the next day is 23:30-02:00, cut to end at 19 00:00. 23:00-23:30 UTC is
    /// 00:00-00:30 on the 19th, outside the day, so null. 17th 22:00-23:00 UTC ends exactly at
    /// 00:00 and also gives null. Pacific 01:00 is 09:00 UTC, so 10:00 local.
    /// </summary>
    [Theory]
    [InlineData("2026-12-18T08:00", "2026-12-18T09:00", "UTC", "18 09:00", "18 10:00")]
    [InlineData("2026-12-17T22:00", "2026-12-17T23:30", "UTC", "18 00:00", "18 00:30")]
    [InlineData("2026-12-18T22:30", "2026-12-19T01:00", "UTC", "18 23:30", "19 00:00")]
    [InlineData("2026-12-18T23:00", "2026-12-18T23:30", "UTC", null, null)]
    [InlineData("2026-12-17T22:00", "2026-12-17T23:00", "UTC", null, null)]
    [InlineData("2026-12-18T01:00", "2026-12-18T02:00", "Pacific Standard Time", "18 10:00", "18 11:00")]
    public void EventTimesAreInTheMailboxTimeZoneAndCutToTheDay(string start, string end, string timeZone, string? expectedStart, string? expectedEnd)
    {
        var item = new CalendarItem
        {
            Start = new DateTimeTimeZone { DateTime = DateTime.Parse(start), TimeZone = timeZone },
            End = new DateTimeTimeZone { DateTime = DateTime.Parse(end), TimeZone = timeZone }
        };

        var times = CalendarItemService.GetTimes(item, TimeZoneInfo.FindSystemTimeZoneById("W. Europe Standard Time"),
            new DateTime(2026, 12, 18), new DateTime(2026, 12, 19));

        // times is null when nothing of the item falls inside the day, so both expected strings
        // are null then.
        Assert.Equal(expectedStart, times?.StartTime.ToString("dd HH:mm"));
        Assert.Equal(expectedEnd, times?.EndTime.ToString("dd HH:mm"));
    }
}
