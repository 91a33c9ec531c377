/*
 * Loads Google Calendar events for the day view over a given local time range, inside the delegate
 * handed to ThreadHelper.QueueUserWorkItem. Results go back through onLoadComplete once per
 * timeline. Each call carries a one-entry dictionary, so one timeline's failure does not stop the
 * others from loading.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarDayViewLoader : IDayViewLoader
{
	public GoogleCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GoogleCalendarImporter googleCalendarImporter)
	{
		_timelineEntityFactory = timelineEntityFactory;
		_googleCalendarImporter = googleCalendarImporter;
	}

	public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
	{
		ThreadHelper.QueueUserWorkItem(delegate
		{
			try
			{
				foreach (var timeline in timelinesWithTimestamps.Keys)
				{
					try
					{
						var googleCalendarTimeline = (GoogleCalendarTimeline) timeline;
						// On success the result holds the fetched events and an empty folder
						// array, and the exception argument is null.
						onLoadComplete(new[]
						{
							timeline
						}.ToDictionary(a => a, a => new DayViewLoadResult(_googleCalendarImporter.GetEvents(googleCalendarTimeline.TimelineKey, () => _timelineEntityFactory.Create<Group>(timeline), () => _timelineEntityFactory.Create<Activity>(timeline), googleCalendarTimeline.CalendarsToShow, fromLocalTime, toLocalTime), new Folder[0], null)), null);
					}
					catch (Exception ex)
					{
						// A failure for this timeline reports a null result with the exception,
						// and the loop then moves on to the next timeline. If onLoadComplete
						// throws during the success call, that exception also lands here, so the
						// same timeline is reported twice.
						onLoadComplete(new[]
						{
							timeline
						}.ToDictionary(a => a, a => (DayViewLoadResult) null), ex);
					}
				}
			}
			catch (Exception ex)
			{
				// This is reached only when an exception escapes the per-timeline handling, such
				// as onLoadComplete throwing inside the inner catch. Every timeline then gets a
				// null result with that exception, including timelines already reported.
				onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, a => (DayViewLoadResult) null), ex);
			}
		});
	}

	private readonly ITimelineEntityFactory _timelineEntityFactory;
	private readonly GoogleCalendarImporter _googleCalendarImporter;
}
