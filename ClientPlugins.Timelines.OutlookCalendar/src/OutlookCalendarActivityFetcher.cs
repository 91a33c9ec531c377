/*
 * Produces a timeline's calendar activities one day at a time, newest day first, by asking
 * OutlookCalendarImporter for each day's events. The importer is given factories that create
 * groups and activities bound to the timeline. The day-start shift from the app settings sets the
 * start and end times of each day. The method is an iterator, so nothing is imported until the
 * result is enumerated.
 */
using System;
using System.Collections.Generic;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using System.Linq;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Time;

namespace ClientPlugins.Timelines.OutlookCalendar
{
  public class OutlookCalendarActivityFetcher: IActivityFetcher
  {
    private readonly ITimelineEntityFactory timelineEntityFactory;
    private readonly GlobalAppSettings globalAppSettings;

    public OutlookCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
    {
      this.timelineEntityFactory = timelineEntityFactory;
      this.globalAppSettings = globalAppSettings;
    }

    public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
    {
      var outlookCalendarTimeline = (OutlookCalendarTimeline)timeline;

      // The shift is read once per enumeration and applied to every day, so all day boundaries in
      // one run use the same setting.
      var dayStartShift = globalAppSettings.GetSnapshot().GetDayStartShift();

      // Counts down from endDate, so startDate 5 and endDate 7 visit days 7, 6 and 5. Each day's
      // events are sorted by end time, newest first, so the whole sequence runs newest to oldest.
      // If endDate is below startDate, nothing is returned.
      for (var day = endDate; day >= startDate; day--)
        foreach (var activity in OutlookCalendarImporter.GetEvents(outlookCalendarTimeline.OutlookCalendars,
                   outlookCalendarTimeline.UseCategories, () => timelineEntityFactory.Create<Group>(outlookCalendarTimeline),
                   () => timelineEntityFactory.Create<Activity>(outlookCalendarTimeline), day.AsStartDateTime(dayStartShift), day.AsEndDateTime(dayStartShift), dayStartShift).OrderByDescending(a => a.EndTime))
          yield return activity;
    }
  }
}
