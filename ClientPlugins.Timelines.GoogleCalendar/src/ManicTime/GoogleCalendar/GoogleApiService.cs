/*
 * Reads, for each requested calendar id in the given order, the calendar's title and colour and
 * the events the API returns between two times. It follows page tokens until none is left and
 * returns one group per id. Events become CalendarEvent records with an all-day flag and
 * DateTimeOffset times. The colour comes from the palette that GetColorsAsync returns when the
 * caller passes it, and otherwise from the calendar itself.
 */
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;

namespace ManicTime.GoogleCalendar;

/// <summary>The events of one calendar, with the calendar's title and colour (0xRRGGBB).</summary>
public record CalendarEventGroup(string Id, string Title, int Color, CalendarEvent[] CalendarEvents);

public record CalendarEvent(string Id, string Summary, string Location, string Description, bool IsAllDay,
    DateTimeOffset StartTime, DateTimeOffset EndTime);

/// <summary>Reads calendars, their events and colours through the Google Calendar API.</summary>
public static class GoogleApiService
{
    /// <summary>The events of each calendar between the two times, recurring events expanded, grouped per calendar.</summary>
    public static async Task<CalendarEventGroup[]> GetCalendarEventsAsync(CalendarService service, DateTime from, DateTime to,
        string[] calendarIds, IDictionary<string, ColorDefinition> calendarColors)
    {
        var groups = new List<CalendarEventGroup>();
        foreach (var calendarId in calendarIds)
        {
            // The calendar-list entry supplies the title and colour. This costs one request per
            // calendar id, before any events are fetched.
            var calendar = await service.CalendarList.Get(calendarId).ExecuteAsync().ConfigureAwait(false);
            var calendarEvents = new List<CalendarEvent>();
            string pageToken = null;
            do
            {
                var request = service.Events.List(calendarId);
                request.TimeMin = from;
                request.TimeMax = to;
                // SingleEvents expands recurring events into their instances, which ordering by
                // start time needs.
                request.SingleEvents = true;
                request.OrderBy = EventsResource.ListRequest.OrderByEnum.StartTime;
                request.PageToken = pageToken;

                var events = await request.ExecuteAsync().ConfigureAwait(false);
                // A page may have no Items, so null is treated as an empty list.
                calendarEvents.AddRange((events.Items ?? []).Select(ToCalendarEvent));
                // Each request repeats the same filters with the next token. A null token ends the
                // loop.
                pageToken = events.NextPageToken;
            } while (pageToken != null);

            // The palette entry for ColorId is used only when both ColorId and the palette are
            // non-null and the palette holds that id. Otherwise the calendar's BackgroundColor is
            // used.
            var color = calendar.ColorId != null && calendarColors != null && calendarColors.TryGetValue(calendar.ColorId, out var colorDefinition)
                ? colorDefinition.Background
                : calendar.BackgroundColor;
            groups.Add(new CalendarEventGroup(calendarId, calendar.Summary, ColorHelper.ToRgb(color), calendarEvents.ToArray()));
        }

        return groups.ToArray();
    }

    public static Task<CalendarList> GetCalendarListAsync(CalendarService service) => service.CalendarList.List().ExecuteAsync();

    /// <summary>The calendar colours by colour id.</summary>
    public static async Task<IDictionary<string, ColorDefinition>> GetColorsAsync(CalendarService service) =>
        (await service.Colors.Get().ExecuteAsync().ConfigureAwait(false)).Calendar;

    /// <summary>
    /// An event counts as all-day when its start has a Date. A date-only value parses to an
    /// Unspecified DateTime, which DateTimeOffset gives the local offset.
    /// </summary>
    private static CalendarEvent ToCalendarEvent(Event calendarEvent) =>
        new(calendarEvent.Id, calendarEvent.Summary, calendarEvent.Location, calendarEvent.Description, calendarEvent.Start.Date != null,
            ToDateTimeOffset(calendarEvent.Start), ToDateTimeOffset(calendarEvent.End));

    // All-day events have a date without a time.
    private static DateTimeOffset ToDateTimeOffset(EventDateTime time) =>
        time.Date != null ? new DateTimeOffset(DateTime.Parse(time.Date)) : new DateTimeOffset(time.DateTime.Value);
}
