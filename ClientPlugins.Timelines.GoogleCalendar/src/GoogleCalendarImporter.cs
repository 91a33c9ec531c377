/*
 * Turns Google Calendar events for a time range into ManicTime activities. The service fetch is
 * awaited synchronously, and each returned calendar becomes one group made by the caller's
 * createGroup factory. Events outside the range are dropped, all-day events are kept, and each
 * remaining event becomes an activity bound to its group. Times for timed events are clipped to
 * the range, while all-day events cover the whole range.
 */
using System;
using System.Linq;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using ManicTime.GoogleCalendar;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarImporter
{
	private readonly GoogleCalendarService _googleCalendarService;
	private readonly GlobalAppSettings _globalAppSettings;

	public GoogleCalendarImporter(GoogleCalendarService googleCalendarService, GlobalAppSettings globalAppSettings)
	{
		_googleCalendarService = googleCalendarService;
		_globalAppSettings = globalAppSettings;
	}

	public Activity[] GetEvents
		(string timelineKey, Func<Group> createGroup, Func<Activity> createActivity, string[] calendarIds, DateTime from, DateTime to)
	{
		// Blocks the calling thread until the fetch finishes; a failed task surfaces here as an
		// AggregateException.
		var calendarEvents = _googleCalendarService.GetCalendarEvents(timelineKey, from, to, calendarIds).Result;

		var dayShift = _globalAppSettings.GetSnapshot().GetDayStartShift();

		return calendarEvents
			.SelectMany(g => //group
				{
					var group = createGroup();

					group.SourceId = g.Id;
					group.Color = g.Color;
					group.DisplayName = g.Title;
					group.DisplayKey = group.DisplayName;

					// The overlap test compares shifted values using the current day start shift,
					// but an all-day event bypasses it entirely.
					return g.CalendarEvents
						.Where(a => a.IsAllDay
						            || (a.StartTime.DateTime.FromUnshiftedDateTime() <= to.AsStartDate(dayShift)
						                && a.EndTime.DateTime.FromUnshiftedDateTime() >= from.AsStartDate(dayShift)))
						.Select(a => //activity
						{
							var activity = createActivity();

							// GroupId is whatever createGroup assigned, since it is not set above;
							// group "7" and event "abc" give "7-abc".
							activity.SourceId = $"{group.GroupId}-{a.Id}";
							// "Standup" at "Room 2" becomes "Standup (Room 2)"; a null or empty
							// location leaves just "Standup".
							activity.DisplayName = $"{a.Summary}{(string.IsNullOrEmpty(a.Location) ? string.Empty : " (" + a.Location + ")")}";

							activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(a.Description);
							activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(a.Description);
							activity.Group = group;

							if (a.IsAllDay)
							{
								activity.StartTime = from;
								activity.EndTime = to;

								activity.IsActive = false;
							}
							else
							{
								// Clipping uses raw event times, not the shifted ones from the
								// filter: range 9:00–12:00 and event 8:00–10:00 give 9:00–10:00.
								activity.StartTime = from > a.StartTime.DateTime ? from : a.StartTime.DateTime;
								activity.EndTime = to < a.EndTime.DateTime ? to : a.EndTime.DateTime;
							}

							return activity;
						});
				}).ToArray();
	}
}
