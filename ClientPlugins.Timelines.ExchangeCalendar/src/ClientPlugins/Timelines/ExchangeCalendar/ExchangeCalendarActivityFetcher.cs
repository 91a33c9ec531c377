// ReSharper disable UnusedParameter.Local

using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// Supplies a timeline's calendar events as activities, one day at a time, pulling each day's
    /// events through ExchangeCalendarImporter with the injected entity factory, calendar service
    /// and decryption.
    /// </summary>
    public class ExchangeCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, Office365Credentials credentials, Office365CalendarService office365CalendarService, IPE passwordEncryption, GlobalAppSettings globalAppSettings) : IActivityFetcher
    {
        private readonly ITimelineEntityFactory timelineEntityFactory = timelineEntityFactory;
        private readonly Office365Credentials credentials = credentials;
        private readonly Office365CalendarService office365CalendarService = office365CalendarService;
        private readonly IPE passwordEncryption = passwordEncryption;
        private readonly GlobalAppSettings globalAppSettings = globalAppSettings;

        /// <summary>
        /// An iterator: nothing, including the credential update, runs until the caller starts
        /// enumerating, and each day's events are fetched only when enumeration reaches that day.
        /// </summary>
        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
        {
            // Throws InvalidCastException for any other timeline type.
            var exchangeCalendarTimeline = (ExchangeCalendarTimeline)timeline;
            if (exchangeCalendarTimeline.AccessToken != null)
                credentials.SetGlobalCredentialsFromTimelineOptions(exchangeCalendarTimeline);
            // Read once, so every day of one enumeration uses the same shift.
            TimeSpan dayStartShift = globalAppSettings.GetSnapshot().GetDayStartShift();

            // Walks the days newest first: startDate 10 and endDate 12 give days 12, 11 and 10,
            // and a startDate above endDate yields nothing.
            for (var date = endDate; date >= startDate; date--)
            {
                // Each day's events are ordered by ascending end time, so the output runs newest
                // day first but oldest event first within a day.
                var activities = ExchangeCalendarImporter.GetEvents(exchangeCalendarTimeline, () => timelineEntityFactory.Create<Group>(timeline),
                    () => timelineEntityFactory.Create<Activity>(timeline), date.AsStartDateTime(dayStartShift), date.AsEndDateTime(dayStartShift),
                    office365CalendarService, passwordEncryption.Decrypt, dayStartShift).OrderBy(a => a.EndTime);

                foreach (var activity in activities)
                    yield return activity;
            }
        }
    }
}
