/*
 * A wizard page that lets the user choose Outlook calendar folders and settings for a calendar
 * timeline, either a new one or the one being edited. When the view loads, it fills the folder
 * list from OutlookCalendarImporter, pre-checks folders, and copies the edited timeline's values
 * into bindable properties. When the wizard tries to advance, CanMoveToNextPage normalizes the
 * interval and calls TestConnection. TestConnection builds or updates the timeline, then tries to
 * import today's events. It adds the timeline to the wizard state, or updates it there, only if
 * that import does not throw. Failures show up through Error and ConnectionStatusVisible.
 */
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    public class AddOutlookCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory timelineFactory;
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly GlobalAppSettings globalAppSettings;

        /// <summary>
        /// Seconds kept as text for binding, defaulting to "300" (five minutes); it is parsed with
        /// int.Parse in TestConnection.
        /// </summary>
        private string updateInterval;
        private string title;
        private List<OutlookCalendarModelItem> outlookCalendars;
        private bool connectionStatusVisible;
        private Exception error;
        private bool useCategories;

        public string UpdateInterval
        {
            get => updateInterval;
            set
            {
                if (updateInterval == value)
                    return;

                updateInterval = value;
                OnPropertyChanged(nameof(UpdateInterval));
            }
        }

        public string Title
        {
            get => title;
            set
            {
                if (title == value)
                    return;

                title = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        public List<OutlookCalendarModelItem> OutlookCalendars
        {
            get => outlookCalendars;
            set
            {
                if (outlookCalendars == value)
                    return;

                outlookCalendars = value;
                OnPropertyChanged(nameof(OutlookCalendars));
            }
        }

        public bool ConnectionStatusVisible
        {
            get => connectionStatusVisible;
            set
            {
                if (connectionStatusVisible == value)
                    return;

                connectionStatusVisible = value;
                OnPropertyChanged(nameof(ConnectionStatusVisible));
            }
        }

        public Exception Error
        {
            get => error;
            set
            {
                if (error == value)
                    return;

                error = value;
                OnPropertyChanged(nameof(Error));
            }
        }

        /// <summary>
        /// Derived with no setter, so OnViewLoaded raises its change notification by hand after the
        /// list is filled. With zero or one folder it is false; with two it is true.
        /// </summary>
        public bool MultipleCalendars => OutlookCalendars != null && OutlookCalendars.Count > 1;

        public bool UseCategories
        {
            get => useCategories;
            set
            {
                if (useCategories == value)
                    return;

                useCategories = value;
                OnPropertyChanged(nameof(UseCategories));
            }
        }

        public AddOutlookCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory, ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
        {
            this.timelineFactory = timelineFactory;
            this.timelineEntityFactory = timelineEntityFactory;
            this.globalAppSettings = globalAppSettings;

            // Name and Title start from the same translation; only Title is later written to the
            // timeline as its display name.
            Name = Translation.Current["OutlookCalendar.Wizard.Title"];
            Title = Translation.Current["OutlookCalendar.Wizard.Title"];
            UpdateInterval = "300";
            HelpTopic = WebTopics.HelpAddOutlookTimeline;

            // Default for new timelines; OnViewLoaded replaces it with the edited timeline's
            // stored value.
            UseCategories = true;
        }

        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);

            try
            {
                // If listing folders throws, the error is shown and the page closes as cancelled.
                // The return keeps the code below from touching a null list.
                OutlookCalendars = OutlookCalendarImporter.GetAllCalendarFolders().Select(c => new OutlookCalendarModelItem
                {
                    OutlookCalendarFolder = c
                }).ToList();
            }
            catch (Exception e)
            {
                ViewHelper.ShowError(WindowHost, e);

                OnCloseRequested(MessageButtons.Cancel);
                return;
            }

            if (OutlookCalendars.Count == 1) // select all timelines by default, if there is only one 
                OutlookCalendars[0].IsChecked = true;

            if (State.EditedTimeline != null)
            {                
                // Runs after the single-folder default, so it only adds checks. It checks each
                // folder whose Id matches an OutlookCalendarId stored on the edited timeline,
                // which is cast to OutlookCalendarTimeline.
                OutlookCalendars
                    .Where(c => ((OutlookCalendarTimeline)State.EditedTimeline).OutlookCalendars.Any(oc => oc.OutlookCalendarId == c.OutlookCalendarFolder.Id))
                    .Each(c => c.IsChecked = true);
                Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? Translation.Current["OutlookCalendar.Wizard.DefaultName"] : State.EditedTimeline.DisplayName;
                // TotalSeconds is a double, so 300 becomes "300". A fractional value would fail
                // int.TryParse later and be reset to "300".
                UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString();
                UseCategories = ((OutlookCalendarTimeline)State.EditedTimeline).UseCategories;
            }

            OnPropertyChanged(nameof(MultipleCalendars));
        }

        public override Task<bool> CanMoveToNextPage()
        {
            // The work is marshalled back onto the UI dispatcher, so bound properties are read and
            // set there; Task.Run only supplies the Task.
            return Task.Run(() =>
            {
                return Application.Current.Dispatcher.Invoke(() =>
                {
                    // Empty or non-integer text, such as "abc" or "5.5", is replaced before
                    // testing, so int.Parse in TestConnection gets a valid number.
                    if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out _))
                    {
                        UpdateInterval = "300";
                    }

                    if (TestConnection())
                        return true;

                    // Reached on any failed test, including when no folder is checked.
                    ConnectionStatusVisible = true;
                    return false;
                });
            });
        }

        private bool TestConnection()
        {
            try
            {
                OutlookCalendarTimeline timeline;
                // Each checked folder becomes an OutlookCalendar record that keeps its earlier
                // color, or white if the calendar is new.
                List<OutlookCalendar>? calendars = OutlookCalendars
                    .Where(c => c.IsChecked)
                    .Select(c => new OutlookCalendar
                    {
                        Name = c.OutlookCalendarFolder.Name,
                        OutlookCalendarId = c.OutlookCalendarFolder.Id,
                        Color = GetColor(c.OutlookCalendarFolder.Id)
                    }).ToList();

                // With nothing checked it fails without setting Error, so only the status becomes
                // visible.
                if (calendars.Count == 0)
                    return false;

                // A new timeline uses the type name for both factory arguments. An edited timeline
                // is changed in place, so these settings are already on that object even if the
                // import below throws.
                if (State.EditedTimeline == null)
                {
                    timeline = (OutlookCalendarTimeline)timelineFactory.Create(OutlookCalendarPlugin.TimelineTypeName, OutlookCalendarPlugin.TimelineTypeName);
                    timeline.SourceTypeName = OutlookCalendarPlugin.SourceTypeName;
                }
                else
                    timeline = (OutlookCalendarTimeline)State.EditedTimeline;

                timeline.DisplayName = string.IsNullOrEmpty(Title) ? Translation.Current["OutlookCalendar.Wizard.DefaultName"] : Title;
                timeline.UpdateInterval = TimeSpan.FromSeconds(string.IsNullOrEmpty(UpdateInterval) ? 300 : int.Parse(UpdateInterval));
                timeline.SourceAddress = "";
                timeline.OutlookCalendars = calendars;
                timeline.UseCategories = UseCategories;

                // try to import today's events to test if it works
                OutlookCalendarImporter.GetEvents(
                    calendars,
                    UseCategories,
                    () => timelineEntityFactory.Create<Group>(timeline),
                    () => timelineEntityFactory.Create<Activity>(timeline),
                    Clock.Now().Date,
                    Clock.Now().AddDays(1).Date,
                    globalAppSettings.GetSnapshot().GetDayStartShift()
                );

                // Reached only if importing from today's midnight to tomorrow's midnight, with the
                // global day-start shift, did not throw. The imported events are not kept, since
                // the call is only a test.
                if (State.EditedTimeline == null)
                    State.AddTimeline(timeline);
                else
                    State.UpdateTimeline(timeline);
            }
            catch (Exception e)
            {
                // The exception is kept for display, and returning false makes CanMoveToNextPage
                // show the connection status.
                Error = e;
                return false;
            }

            return true;
        }

        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            // There is no following page; IsLastPage confirms this page ends the wizard.
            return null;
        }

        public override bool IsLastPage => true;

        /// <summary>
        /// Returns the color a calendar already had on the edited timeline, or white (255, 255,
        /// 255) for new timelines and unmatched ids. If two stored entries share an id,
        /// SingleOrDefault throws, and TestConnection catches that as a failure.
        /// </summary>
        private int GetColor(string id)
        {
            var timeline = (OutlookCalendarTimeline)State.EditedTimeline;

            if (timeline != null)
            {
                var calendar = timeline.OutlookCalendars.SingleOrDefault(c => c.OutlookCalendarId == id);
                if (calendar != null)
                    return calendar.Color;
            }
            return ColorHelper.RgbValuesToColor(255, 255, 255);
        }
    }
}
