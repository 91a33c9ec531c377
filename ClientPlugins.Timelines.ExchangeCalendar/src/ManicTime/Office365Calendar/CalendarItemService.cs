using ManicTime.Office365Calendar.Models;

namespace ManicTime.Office365Calendar;

public record CalendarItemTimes(DateTime StartTime, DateTime EndTime);

public static class CalendarItemService
{
    /// <summary>The event's start and end in the given time zone, cut to the range; null when the event is outside it.</summary>
    public static CalendarItemTimes? GetTimes(CalendarItem calendarItem, TimeZoneInfo timeZone, DateTime from, DateTime to)
    {
        var start = ToTimeZone(calendarItem.Start, timeZone);
        var end = ToTimeZone(calendarItem.End, timeZone);
        if (start >= to || end <= from)
            return null;

        return new CalendarItemTimes(start < from ? from : start, end > to ? to : end);
    }

    private static DateTime ToTimeZone(DateTimeTimeZone time, TimeZoneInfo timeZone) =>
        TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(time.DateTime, DateTimeKind.Unspecified),
            TimeZoneInfo.FindSystemTimeZoneById(time.TimeZone), timeZone);
}

public static class Office365DefaultCalendarColor
{
    /// <summary>The ARGB colour of a calendar that has none of its own.</summary>
    public static int Get() => unchecked((int)0xFF4D87C0);
}
