/*
 * Runs the one wizard page that creates or edits a calendar timeline backed by Office 365. The
 * constructor sets defaults. When the view loads for an existing timeline, it copies that
 * timeline's title, interval and stored credentials into the page and starts a connection test by
 * itself. A connection test refreshes the token silently, fetches the calendars, re-checks the
 * ones the timeline had saved and flips the visibility flags the view binds to. Moving on calls
 * StoreTimelineSources on a worker thread, which hands the work back to the UI dispatcher to
 * validate the interval and write settings, credentials and checked calendars into the wizard
 * state.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
    public class AddExchangeCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory timelineFactory;
        private readonly Office365Authentication office365Authentication;
        private readonly Office365Credentials credentials;
        private readonly Office365CalendarService office365CalendarService;
        /// <summary>
        /// Set only when the page loads an existing timeline. RefreshTokenSilentlyAsync receives
        /// its negation, so it gets true for a new timeline and false when editing.
        /// </summary>
        private bool isRefresh;
        private DelegateCommand testConnectionCommand;
        /// <summary>
        /// Whole seconds held as text. CreateExchangeCalendarsTimeline parses it with int.Parse,
        /// after StoreTimelineSources has replaced a blank or non-numeric value.
        /// </summary>
        private string updateInterval;
        private string title;
        private bool connectionStatusVisible;
        private bool isAuthSuccess;
        private Exception error;
        private bool noCalendarsSelectedMessageVisible;
        private string connectionErrorHelpTopic;
        private bool calendarListVisible;
        /// <summary>
        /// Replaced on every successful connection test. The IsChecked flag of each item is the
        /// selection that is read when saving.
        /// </summary>
        private Office365CalendarViewModelItem[] calendarList;
        /// <summary>
        /// Set only while a connection test is running and cleared in its finally block. OnCancel
        /// acts only when this is set.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;

        public DelegateCommand TestConnectionCommand
        {
            get => testConnectionCommand;
            set => testConnectionCommand = value;
        }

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

        public bool IsAuthSuccess
        {
            get => isAuthSuccess;
            set
            {
                if (isAuthSuccess == value)
                    return;
                isAuthSuccess = value;
                OnPropertyChanged(nameof(IsAuthSuccess));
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

        public bool NoCalendarsSelectedMessageVisible
        {
            get => noCalendarsSelectedMessageVisible;
            set
            {
                if (noCalendarsSelectedMessageVisible == value)
                    return;
                noCalendarsSelectedMessageVisible = value;
                OnPropertyChanged(nameof(NoCalendarsSelectedMessageVisible));
            }
        }

        public string ConnectionErrorHelpTopic
        {
            get => connectionErrorHelpTopic;
            set
            {
                if (connectionErrorHelpTopic == value)
                    return;
                connectionErrorHelpTopic = value;
                OnPropertyChanged(nameof(ConnectionErrorHelpTopic));
            }
        }

        public bool CalendarListVisible
        {
            get => calendarListVisible;
            set
            {
                if (calendarListVisible == value)
                    return;
                calendarListVisible = value;
                OnPropertyChanged(nameof(CalendarListVisible));
            }
        }

        public Office365CalendarViewModelItem[] CalendarList
        {
            get => calendarList;
            set
            {
                if (calendarList == value)
                    return;
                calendarList = value;
                OnPropertyChanged(nameof(CalendarList));
            }
        }

        /// <summary>
        /// The default interval 10 * 60 + "" gives the string "600", the same number of seconds
        /// used as a fallback on save. The test command starts enabled.
        /// </summary>
        public AddExchangeCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory, Office365Credentials credentials,
            Office365Authentication authentication, Office365CalendarService office365CalendarService)
        {
            this.timelineFactory = timelineFactory;
            this.credentials = credentials;
            this.office365Authentication = authentication;
            this.office365CalendarService = office365CalendarService;
            Name = Translation.Current[LocalizationKeys.TimelineTypeOffice365Calendar];
            Title = Translation.Current[LocalizationKeys.TimelineTypeOffice365Calendar];
            UpdateInterval = 10 * 60 + "";
            HelpTopic = WebTopics.HelpAddExchangeTimeline;
            IsAuthSuccess = false;
            TestConnectionCommand = new DelegateCommand(TestExchangeConnection) {CanExecute = true};
            ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
        }

        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);
            // Only an edit starts the automatic test. The cast assumes the edited timeline is an
            // ExchangeCalendarTimeline.
            if (State.EditedTimeline != null)
            {
                var editedTimeline = (ExchangeCalendarTimeline)State.EditedTimeline;

                Title = !string.IsNullOrEmpty(State.EditedTimeline.DisplayName)
                    ? State.EditedTimeline.DisplayName
                    : Translation.Current[LocalizationKeys.EditTimelineDialog_Title];


                // Converts the stored TimeSpan to seconds using the invariant culture, so 10
                // minutes becomes "600".
                UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString(CultureInfo.InvariantCulture);
                // Loads the stored token into the shared credentials before the test, so the
                // silent refresh and a later save work from it.
                if (editedTimeline.AccessToken != null)
                    credentials.SetGlobalCredentialsFromTimelineOptions(editedTimeline);

                // Must be set before the test so that the refresh call receives false.
                isRefresh = true;
                TestExchangeConnection();

                // Runs once the test first awaits. From then on the button stays disabled unless
                // the test fails, because only the catch block re-enables it.
                TestConnectionCommand.CanExecute = false;
            }
        }

        /// <summary>
        /// Started both by the command and on load for an edit. It is async void, so every failure
        /// is caught here and shown through Error rather than thrown. Steps: reset the status
        /// flags, refresh the token, load the calendars, then mark authentication as successful.
        /// </summary>
        private async void TestExchangeConnection()
        {
            Error = null;
            ConnectionStatusVisible = false;
            NoCalendarsSelectedMessageVisible = false;

            try
            {
                IsRefreshing = true;
                // A new token source for each run; OnCancel cancels this instance.
                cancellationTokenSource = new CancellationTokenSource();
                ShowCancelButton = true;

                // ConfigureAwait(false) lets the continuations run off the UI thread. The command
                // change in the catch block goes through the dispatcher.
                await office365Authentication.RefreshTokenSilentlyAsync(!isRefresh,
                    cancellationTokenSource.Token).ConfigureAwait(false);

                await RefreshTimelineSources().ConfigureAwait(false);

                IsAuthSuccess = true;
            }
            catch (Exception ex)
            {
                // On failure the error is shown, the calendar list is hidden and the test button
                // is enabled again so the user can retry.
                Error = ex;
                IsAuthSuccess = false;
                ConnectionStatusVisible = true;
                ApplicationLog.WriteError(ex);
                CalendarListVisible = false;
                Application.Current.Dispatcher.Invoke(TestConnectionButtonEnable);
            }
            finally
            {
                // Clearing the token source here means a cancel after the run ends does nothing.
                ShowCancelButton = false;
                IsRefreshing = false;
                cancellationTokenSource = null;
            }
        }

        /// <summary>
        /// Lets the wizard await the save. StoreTimelineSources still runs its work on the UI
        /// dispatcher.
        /// </summary>
        public override Task<bool> CanMoveToNextPage() => Task.Run(StoreTimelineSources);

        private async Task RefreshTimelineSources()
        {
            // Replaces the whole list, which drops any earlier check marks. Ids saved on the
            // edited timeline are then re-checked.
            CalendarList = await office365CalendarService.GetCalendarViewModelItems();

            var timeline = (ExchangeCalendarTimeline)State.EditedTimeline;

            // A new timeline, or one with no saved selection, leaves every item unchecked.
            if (timeline != null && timeline.SelectedCalendars != null)
            {
                EnumerableHelper.Each(CalendarList, item =>
                {
                    if (timeline.SelectedCalendars.Contains(item.Id)) 
                        item.IsChecked = true;
                });
            }

            CalendarListVisible = true;
        }

        /// <summary>
        /// An existing timeline keeps its colour; a new one gets the fixed RGB value 77, 135, 192.
        /// </summary>
        private int GetSelectedColor()
        {
            if (State.EditedTimeline != null)
                return ((ExchangeCalendarTimeline)State.EditedTimeline).Color;

            return ColorHelper.RgbValuesToColor(77, 135, 192);
        }

        /// <summary>
        /// Returns true only once the timeline has been added to or updated in the wizard state. It
        /// returns false when no calendar is checked or when any step throws; a thrown exception is
        /// stored in Error and resets IsAuthSuccess.
        /// </summary>
        private bool CreateExchangeCalendarsTimeline()
        {
            try
            {
                ExchangeCalendarTimeline editedTimeline;
                // A new timeline comes from the factory, with the type name passed for both
                // arguments. SourceTypeName is set only at creation.
                if (State.EditedTimeline == null)
                {
                    editedTimeline = (ExchangeCalendarTimeline)timelineFactory.Create(ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
                        ExchangeCalendarLoaderPluginConstants.TimelineTypeName);
                    editedTimeline.SourceTypeName = ExchangeCalendarLoaderPluginConstants.SourceTypeName;
                }
                else
                    editedTimeline = (ExchangeCalendarTimeline)State.EditedTimeline;

                // A blank title falls back to the localized timeline type name.
                editedTimeline.DisplayName = !string.IsNullOrEmpty(Title)
                    ? Title
                    : Translation.Current[LocalizationKeys.TimelineTypeOffice365Calendar];

                //Interval is int 32 in second
                editedTimeline.UpdateInterval = TimeSpan.FromSeconds(string.IsNullOrEmpty(UpdateInterval)
                    ? 600
                    : int.Parse(UpdateInterval));

                ((ConcurrentDictionary<string, object>)editedTimeline.Properties).TryRemove(ResourceStrings.GetString(25070), out _);
                ((ConcurrentDictionary<string, object>)editedTimeline.Properties).TryRemove(ResourceStrings.GetString(25057), out _);

                // The colour is assigned again on every save, so an edit writes its own value
                // back.
                editedTimeline.Color = GetSelectedColor();
                // Copies the current credentials onto the timeline: the expiry as an ISO 8601
                // string, the access token and the cache format.
                editedTimeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(credentials.ValidUntilUtc);
                editedTimeline.AccessToken = credentials.AccessToken;
                editedTimeline.SerializedTokenCacheFormat = credentials.SerializedTokenCacheFormat;

                // The token cache is converted element by element into an int array. If it is
                // null, the timeline's existing value is left unchanged.
                if (credentials.SerializedTokenCache != null)
                    editedTimeline.SerializedTokenCache = credentials.SerializedTokenCache.Select(a => (int)a).ToArray();

                editedTimeline.SourceAddress = "";

                // The selection comes only from the IsChecked flags in the list loaded by the last
                // connection test.
                var selectedCalendarsList = CalendarList.Where(a => a.IsChecked)
                    .ToArray();

                // With nothing checked, a message box asks for calendars and the flag is raised.
                // Returning false keeps the wizard on this page, and StoreTimelineSources reads
                // the flag to keep the connection status hidden.
                if (!selectedCalendarsList.Any())
                {
                    ViewHelper.ShowMessage(Application.Current.MainWindow, Translation.Current[LocalizationKeys.SelectCalendars],
                        Translation.Current[LocalizationKeys.Error], MessageButtons.Ok);

                    NoCalendarsSelectedMessageVisible = true;
                    return false;
                }

                NoCalendarsSelectedMessageVisible = false;

                editedTimeline.SelectedCalendars = selectedCalendarsList.Select(a => a.Id)
                    .ToArray();

                // Chooses between add and update by whether the page opened on an existing
                // timeline.
                if (State.EditedTimeline == null)
                    State.AddTimeline(editedTimeline);
                else
                    State.UpdateTimeline(editedTimeline);

                return true;
            }
            catch (Exception ex)
            {
                // Errors that occur while building the timeline appear through the same Error and
                // IsAuthSuccess bindings as connection failures.
                IsAuthSuccess = false;
                Error = ex;
            }

            return false;
        }

        public override WizardModel<TimelineEditorWizardState> GetNextPage() => null;

        public override bool IsLastPage => true;

        /// <summary>
        /// Acts only while a connection test is running: it cancels and disposes that run's token
        /// source, then closes the wizard with Cancel. When no test is running it does nothing
        /// here.
        /// </summary>
        protected override void OnCancel()
        {
            // Copies the field to a local first, because the test's finally block can set it to
            // null at any moment.
            var tokenSource = cancellationTokenSource;
            if (tokenSource != null)
            {
                tokenSource.Cancel();
                tokenSource.Dispose();
                OnCloseRequested(MessageButtons.Cancel);
            }
        }

        /// <summary>
        /// The assignment expression evaluates to true, which lets this method be passed to
        /// Dispatcher.Invoke as a Func&lt;bool&gt;.
        /// </summary>
        private bool TestConnectionButtonEnable() => TestConnectionCommand.CanExecute = true;

        private bool StoreTimelineSources()
        {
            // Runs everything on the UI dispatcher because it reads and writes bound properties
            // and may show a message box. Invoke blocks the Task.Run worker until it finishes and
            // returns the result.
            return Application.Current.Dispatcher.Invoke(() =>
            {
                // Check update timeline interval value.
                if (string.IsNullOrEmpty(UpdateInterval)
                    || !int.TryParse(UpdateInterval, out var _))
                    UpdateInterval = ResourceStrings.GetString(25193);

                // After a failure, the connection status is shown only when the cause was not an
                // empty selection. An exception shows the status; "no calendars checked" keeps it
                // hidden and shows its own message instead.
                if (!CreateExchangeCalendarsTimeline())
                {
                    ConnectionStatusVisible = !NoCalendarsSelectedMessageVisible;
                    return false;
                }
                return true;
            });
        }
    }
}
