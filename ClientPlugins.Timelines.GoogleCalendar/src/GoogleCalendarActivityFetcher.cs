/*
 * Supplies a Google Calendar timeline's activities one day at a time, walking from endDate back to
 * startDate so later days come first. Each day's time window is derived from the day-start shift
 * in the global settings. The importer fetches the events in that window, and they are yielded
 * sorted by descending end time.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarActivityFetcher : IActivityFetcher
{
	public GoogleCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, GoogleCalendarImporter googleCalendarImporter, GlobalAppSettings globalAppSettings)
	{
		_timelineEntityFactory = timelineEntityFactory;
		_googleCalendarImporter = googleCalendarImporter;
		_globalAppSettings = globalAppSettings;
	}

	/// <summary>
	/// This is a lazy iterator: nothing runs, not even the settings snapshot, until the caller
	/// starts enumerating. The importer is then called once per day, only as the caller pulls
	/// further. If startDate is greater than endDate, the loop body never runs and the sequence is
	/// empty.
	/// </summary>
	public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
	{
		DayStartShift dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();

		for (var date = endDate; date >= startDate; date--)
		{
			var googleCalendarTimeline = (GoogleCalendarTimeline) timeline;

			// The factories bind each new Group and Activity to this timeline. Both window bounds
			// for this date come from the one shift snapshot, so every day uses the same rule.
			var receivedActivities = _googleCalendarImporter.GetEvents(googleCalendarTimeline.TimelineKey, () => _timelineEntityFactory.Create<Group>(timeline), () => _timelineEntityFactory.Create<Activity>(timeline), googleCalendarTimeline.CalendarsToShow, WindowsDayStartShiftHelper.AsStartDateTime(date, dayStartShift), WindowsDayStartShiftHelper.AsEndDateTime(date, dayStartShift));

			var activities = receivedActivities.OrderByDescending(a => a.EndTime);

			foreach (var activity in activities)
			{
				yield return activity;
			}
		}
	}

	private readonly ITimelineEntityFactory _timelineEntityFactory;
	private readonly GoogleCalendarImporter _googleCalendarImporter;
	private readonly GlobalAppSettings _globalAppSettings;
}
