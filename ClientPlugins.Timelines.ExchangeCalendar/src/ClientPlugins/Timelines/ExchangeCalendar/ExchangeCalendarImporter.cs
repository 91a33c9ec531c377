/*
 * Turns calendar entries for an Exchange timeline into Activity objects for a requested range. The
 * entries come either from an Exchange server through the legacy service or from Office 365
 * through the timeline's access token. The public GetEvents picks the source from the timeline,
 * fetches items over a window widened by a day on each side, and hands them to one of two private
 * GetEvents overloads. Both overloads give each calendar a Group. They keep an all-day event only
 * when it starts at the shifted range start, and they fit timed events into the range.
 */
using System.Security.Cryptography;
using Exchange365WS;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public static class ExchangeCalendarImporter
{
    public static Activity[] GetEvents(ExchangeCalendarTimeline timeline, Func<Group> getNewGroup,
        Func<Activity> getNewActivity, DateTime from, DateTime to, Office365CalendarService office365CalendarService, Func<string, string> decryptPassword, TimeSpan dayStartShift)
    {
        // Properties holding both "email" and "server" select the legacy path, and that path wins
        // even when an access token is also set.
        if (timeline.Properties.TryGetValue("email", out var email))
        {
            if (timeline.Properties.TryGetValue("server", out var server))
            {
                // The fetch window is padded by one day on each side so items crossing the range
                // edges are included; the overloads then clamp or bound them to from and to.
                var calendarItems = LegacyApi.ExchangeCalendarService.GetCalendarItems(
                    (string)server!, decryptPassword((string)email!), from.AddDays(-1), to.AddDays(1));

                return GetEvents(getNewActivity, getNewGroup, calendarItems.ToArray(), from, to, dayStartShift);
            }
        }
        
        if (timeline.AccessToken != null)
        {
            // Both async calls are blocked on with .Result, so this method runs synchronously and
            // a failed fetch surfaces here as an AggregateException.
            var calendarWithItems = office365CalendarService.GetSelectedCalendarsWithItems(from.AddDays(-1), to.AddDays(1), timeline).ToArrayAsync().Result;
            var timezone = office365CalendarService.GetTimezoneSetting(timeline).Result;

            // With no calendars selected, every returned calendar is labelled as the primary
            // calendar.
            return GetEvents(getNewActivity, getNewGroup, calendarWithItems, from, to, dayStartShift, timezone, timeline.SelectedCalendars.IsNullOrEmpty());
        }

        // Reached when the timeline has neither the email and server pair nor an access token.
        throw new Exception("Not an Exchange Calender Timeline.");
    }

    private static Activity[] GetEvents(Func<Activity> getNewActivity, Func<Group> getNewGroup, CalendarWithItems[] calendarWithItems, DateTime from, DateTime to, TimeSpan dayStartShift,
        Office365TimeZone timezone, bool getPrimaryCalendarOnly)
    {
        // The timezone setting must be a system time zone id, or FindSystemTimeZoneById throws
        // TimeZoneNotFoundException.
        var timeZone = TimeZoneInfo.FindSystemTimeZoneById(timezone.TimeZone);

        var list = new List<Activity>();

        foreach (var calendarWithItem in calendarWithItems)
        {
            // A fresh group is made for each calendar; in primary-only mode each of them gets the
            // same "Primary Calendar" name and source id.
            var group = getPrimaryCalendarOnly ? getNewGroup().SetupPrimaryCalendar() : getNewGroup().SetupCalendar(calendarWithItem.Calendar.Name, calendarWithItem.Calendar.Color);

            foreach (var calendarItem in calendarWithItem.Items)
            {
                if (calendarItem.IsAllDay)
                {
                    // An all-day item is kept only if its start equals the range start after the
                    // day-start shift, so those from the padded days are dropped.
                    if (from.GetShiftedTime(dayStartShift) != calendarItem.Start.DateTime)
                    {
                        continue;
                    }
                }
                
                var startEnd = CalendarItemService.GetTimes(calendarItem, timeZone,
                    from.GetShiftedTime(dayStartShift), to.GetShiftedTime(dayStartShift));
                
                // For timed items a null result from GetTimes drops the item; all-day items never
                // read startEnd.
                if (!calendarItem.IsAllDay)
                {
                    if (startEnd == null)
                    {
                        continue;
                    }    
                }
                
                var activity = getNewActivity();

                activity.SourceId = calendarItem.Id;
                // Example: subject "Standup", location "Room 4" and categories Team and Daily give
                // "Standup (Room 4) [Team, Daily]"; an empty location or no categories leaves that
                // part out.
                activity.DisplayName = calendarItem.Subject +
                                       (string.IsNullOrEmpty(calendarItem.Location?.DisplayName)
                                           ? ""
                                           : " (" + calendarItem.Location.DisplayName + ")") + (calendarItem.Categories == null || calendarItem.Categories.Count <= 0 ? "" : 
                                           " [" + string.Join(", ", calendarItem.Categories) + "]");
                activity.Group = group;
                
                var tooltipDescription = calendarItem.Subject;
                
                activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(tooltipDescription);
                activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(tooltipDescription);

                // All-day items span the whole requested range and are marked inactive.
                if (calendarItem.IsAllDay)
                {
                    activity.StartTime = from;
                    activity.EndTime = to;
                    activity.IsActive = false;
                } else
                {
                    activity.StartTime = startEnd.StartTime;
                    activity.EndTime = startEnd.EndTime;
                }
                
                list.Add(activity);
            }        
        }

        return list.ToArray();
    }

    /// <summary>
    /// Names the group "Primary Calendar" with the same source id and display key, coloured white.
    /// </summary>
    private static Group SetupPrimaryCalendar(this Group item)
    {
        item.DisplayName = "Primary Calendar";
        item.SourceId = "Primary Calendar";
        
        item.DisplayKey = item.DisplayName;
        
        item.Color = ColorHelper.RgbValuesToColor(255,255,255);

        return item;
    }

    /// <summary>
    /// The calendar name is used as display name, display key and source id; a null color falls
    /// back to white.
    /// </summary>
    private static Group SetupCalendar(this Group item, string calendarName, string? calendarColor)
    {
        item.DisplayName = calendarName;
        item.DisplayKey = item.DisplayName;
        item.Color = calendarColor != null ? ColorHelper.ToRgb(calendarColor) : ColorHelper.RgbValuesToColor(255,255,255);
        item.SourceId = calendarName;

        return item;
    }
    
    private static Activity[] GetEvents(Func<Activity> getNewActivity, Func<Group> getNewGroup, CalendarItemType[] calendarItemTypes, DateTime from, DateTime to, TimeSpan dayStartShift)
    {
        var list = new List<Activity>();

        // All legacy items share this single white "Primary Calendar" group, set up the same way
        // as SetupPrimaryCalendar.
        var group = getNewGroup();

        group.DisplayName = "Primary Calendar";
        group.DisplayKey = group.DisplayName;
        
        group.Color = ColorHelper.RgbValuesToColor(255,255,255);
        
        group.SourceId = "Primary Calendar";

        for (var index = 0; index < calendarItemTypes.Length; index++)
        {
            var calendarItemType = calendarItemTypes[index];
            
            if (calendarItemType.IsAllDayEvent)
            {
                // The item start is converted to local time before it is compared with the shifted
                // range start.
                if (from.GetShiftedTime(dayStartShift) != calendarItemType.Start.ToLocalTime())
                {
                    continue;
                }    
            }

            var activity = getNewActivity();

            activity.SourceId = calendarItemType.ItemId.Id;
            activity.DisplayName = calendarItemType.Subject + 
                                   (string.IsNullOrEmpty(calendarItemType.Location) ? "" : " (" + calendarItemType.Location + ")" ) +
                                   (calendarItemType.Categories == null || calendarItemType.Categories.Length == 0 ? "" : " [" + string.Join(", ", calendarItemType.Categories)  + "]");
            activity.Group = group;
            
            var tooltipDescription = calendarItemType.Subject;
            
            activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(tooltipDescription);
            activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(tooltipDescription);
            
            if (!calendarItemType.IsAllDayEvent)
            {
                // Timed items are clamped to the range: with from 09:00, to 17:00 and an item from
                // 08:30 to 10:00 local, the activity runs from 09:00 to 10:00.
                activity.StartTime = from > calendarItemType.Start.ToLocalTime() ? from : calendarItemType.Start.ToLocalTime();
                activity.EndTime = to < calendarItemType.End.ToLocalTime() ? to : calendarItemType.End.ToLocalTime();
            }
            else
            {
                activity.StartTime = from;
                activity.EndTime = to;
                activity.IsActive = false;
            }
            
            list.Add(activity);
        }

        return list.ToArray();
    }
}
