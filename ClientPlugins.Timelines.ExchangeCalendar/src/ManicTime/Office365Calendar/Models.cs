/*
 * Shapes of the Graph JSON that DataAccessApi deserializes with web defaults. Those defaults match
 * camelCase names, and JsonPropertyName covers the names that differ. Page wraps each response's
 * value array and next-page link.
 */
using System.Text.Json.Serialization;

namespace ManicTime.Office365Calendar.Models;

public class Office365Calendar
{
    private string color;

    public string Id { get; set; }
    public string Name { get; set; }

    [JsonPropertyName("isDefaultCalendar")]
    public bool IsDefault { get; set; }

    /// <summary>"#RRGGBB", or null where the calendar has no colour of its own.</summary>
    [JsonPropertyName("hexColor")]
    public string? Color
    {
        get => color;
        // An empty hexColor is stored as null, so readers check only for null to find a missing
        // colour.
        set => color = string.IsNullOrEmpty(value) ? null : value;
    }
}

public record CalendarWithItems(Office365Calendar Calendar, CalendarItem[] Items);

public class Office365TimeZone
{
    [JsonPropertyName("value")]
    public string TimeZone { get; set; }
}

/// <summary>An event of a calendar view.</summary>
public class CalendarItem
{
    public string Id { get; set; }
    public string Subject { get; set; }
    public Location? Location { get; set; }
    public List<object>? Categories { get; set; }
    public bool IsAllDay { get; set; }
    public DateTimeTimeZone Start { get; set; }
    public DateTimeTimeZone End { get; set; }
}

public class DateTimeTimeZone
{
    /// <summary>
    /// The DateTime carries no offset. Its zone is the separate TimeZone string, which
    /// CalendarItemService converts from.
    /// </summary>
    public DateTime DateTime { get; set; }
    public string TimeZone { get; set; }
}

public class Location
{
    public string DisplayName { get; set; }
}

internal class Page<T>
{
    /// <summary>
    /// Value starts empty, so a page without a value property yields no items instead of a null.
    /// </summary>
    public T[] Value { get; set; } = [];

    [JsonPropertyName("@odata.nextLink")]
    public string? NextLink { get; set; }
}
