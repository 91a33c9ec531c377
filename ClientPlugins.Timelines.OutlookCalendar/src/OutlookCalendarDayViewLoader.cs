/*
 * Loads calendar events for the day view on a background work item. Each requested timeline is
 * imported over the given local time range and reported separately through onLoadComplete. Each
 * call carries a one-entry dictionary holding either a result or a null result with its exception.
 * Errors are logged as well as passed to the callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.DayStartShifting;

namespace ClientPlugins.Timelines.OutlookCalendar
{
  public class OutlookCalendarDayViewLoader : IDayViewLoader
  {
    private readonly ITimelineEntityFactory timelineEntityFactory;
    private readonly GlobalAppSettings globalAppSettings;

    public OutlookCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
    {
      this.timelineEntityFactory = timelineEntityFactory;
      this.globalAppSettings = globalAppSettings;
    }

    public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime,
      Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
    {
      // BeginLoad returns at once. onLoadComplete is then called from the work item, not from the
      // caller's thread.
      ThreadHelper.QueueUserWorkItem(() =>
        {
          try
          {
            foreach (var timeline in timelinesWithTimestamps.Keys)
            {
              // This try is per timeline, so if one timeline fails, its null result and exception
              // are reported and the loop goes on to the next.
              try
              {
                var outlookCalendarTimeline = (OutlookCalendarTimeline)timeline;
                // The day-start shift is read from the settings again for each timeline. The
                // result has no folders and a null third argument.
                onLoadComplete(new[] { timeline }.ToDictionary(a => a, _ =>
                  new DayViewLoadResult(OutlookCalendarImporter.GetEvents(outlookCalendarTimeline.OutlookCalendars,
                    outlookCalendarTimeline.UseCategories, () => timelineEntityFactory.Create<Group>(outlookCalendarTimeline),
                    () => timelineEntityFactory.Create<Activity>(outlookCalendarTimeline), fromLocalTime, toLocalTime, globalAppSettings.GetSnapshot().GetDayStartShift()), Array.Empty<Folder>(), null)), null);
              }
              catch (Exception ex)
              {
                ApplicationLog.WriteError(ex);
                onLoadComplete(new[] { timeline }.ToDictionary(a => a, a => (DayViewLoadResult)null), ex);
              }
            }
          }
          catch (Exception ex)
          {
            // This catch handles failures outside the per-timeline handling. It reports a null
            // result for every key of the input dictionary.
            ApplicationLog.WriteError(ex);
            onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, a => (DayViewLoadResult)null), ex);
          }
        });
    }
  }
}
