/*
 * Loads calendar events for a day view off the calling thread, fetching each timeline's events for
 * the requested local range and reporting each timeline separately through the callback. Before a
 * timeline's fetch, the shared credentials object is updated from that timeline when it carries an
 * access token. A failure in one timeline is caught and reported with its exception, and the loop
 * moves on to the next.
 */
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, Office365Credentials credentials, Office365CalendarService office365CalendarService, IPE passwordEncryption, GlobalAppSettings globalAppSettings) : IDayViewLoader
    {
        private readonly ITimelineEntityFactory timelineEntityFactory = timelineEntityFactory;
        private readonly Office365Credentials credentials = credentials;
        private readonly Office365CalendarService office365CalendarService = office365CalendarService;
        private readonly IPE passwordEncryption = passwordEncryption;
        private readonly GlobalAppSettings globalAppSettings = globalAppSettings;

        /// <summary>
        /// Returns at once; onLoadComplete runs on the worker thread, once per timeline, each time
        /// with a one-entry dictionary.
        /// </summary>
        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            ThreadHelper.QueueUserWorkItem(() =>
            {
                foreach (var timeline in timelinesWithTimestamps.Keys)
                {
                    try
                    {
                        // A timeline of another type throws here and is reported through the
                        // catch.
                        var exchangeCalendarTimeline = (ExchangeCalendarTimeline)timeline;
                        if (exchangeCalendarTimeline.AccessToken != null)
                            credentials.SetGlobalCredentialsFromTimelineOptions(exchangeCalendarTimeline);
                        // Unlike the activity fetcher, the whole range is fetched in one call and
                        // the events are not sorted.
                        var activities = ExchangeCalendarImporter.GetEvents(exchangeCalendarTimeline, () => timelineEntityFactory.Create<Group>(timeline),
                            () => timelineEntityFactory.Create<Activity>(timeline), fromLocalTime, toLocalTime, office365CalendarService, passwordEncryption.Decrypt,
                            globalAppSettings.GetSnapshot().GetDayStartShift());
                        onLoadComplete(new[] { timeline }.ToDictionary(a => a, a => new DayViewLoadResult(activities, new Folder[0], null)), null);
                    }
                    catch (Exception ex)
                    {
                        // A failure pairs the timeline with a null result and the exception.
                        onLoadComplete(new[] { timeline }.ToDictionary(a => a, a => (DayViewLoadResult)null), ex);
                    }
                }
            });
        }
    }
}
