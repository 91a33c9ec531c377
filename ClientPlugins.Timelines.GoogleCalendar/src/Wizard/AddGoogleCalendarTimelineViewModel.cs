/*
 * Wizard page that connects a Google account, lists its calendars and then creates a Google
 * Calendar timeline or updates the one being edited. For a new timeline, AuthorizeCommand gets a
 * credential stored under a key made once per instance and then loads the calendar list under the
 * same key. For an edited timeline, OnViewLoaded loads the list with the timeline's own key,
 * re-checks its saved calendars and disables authorization. When the wizard finishes,
 * CanMoveToNextPage runs AddOrUpdateTimeline, which refuses without a credential for a new
 * timeline or without a checked calendar.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;

using Google.Apis.Auth.OAuth2;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
  {
  public class AddGoogleCalendarTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
    private readonly ITimelineFactory timelineFactory;
    private readonly GoogleCalendarService googleCalendarService;

    public DelegateCommand AuthorizeCommand { get; private set; }

    string title;
    public string Title
      {
      get { return title; }
      set {
        if (title == value)
          return;
        title = value;
        OnPropertyChanged (nameof (Title));
        }
      }

    bool connectionStatusVisible;
    public bool ConnectionStatusVisible
      {
      get { return connectionStatusVisible; }
      set {
        if (connectionStatusVisible == value)
          return;
        connectionStatusVisible = value;
        OnPropertyChanged (nameof (ConnectionStatusVisible));
        // ConnectionSuccessful is computed, so it is raised here too so that bindings read it
        // again together with the visibility.
        OnPropertyChanged (nameof (ConnectionSuccessful));
        }
      }

    Exception error;
    public Exception Error
      {
      get { return error; }
      set {
        // Reference comparison means assigning the same exception instance again neither shows it
        // a second time nor raises a change.
        if (ReferenceEquals (error, value))
          return;
        error = value;
        ViewHelper.ShowError (WindowHost, error);
        OnPropertyChanged (nameof (Error));
        }
      }

    GoogleCalendarListItem[] calendarList;
    public GoogleCalendarListItem[] CalendarList
      {
      get { return calendarList; }
      set {
        if (calendarList == value)
          return;
        calendarList = value;
        OnPropertyChanged (nameof (CalendarList));
        }
      }

    bool calendarListVisible;
    public bool CalendarListVisible
      {
      get { return calendarListVisible; }
      set {
        if (calendarListVisible == value)
          return;
        calendarListVisible = value;
        OnPropertyChanged (nameof (CalendarListVisible));
        }
      }

    string connectionErrorHelpTopic;
    public string ConnectionErrorHelpTopic
      {
      get { return connectionErrorHelpTopic; }
      set {
        if (connectionErrorHelpTopic == value)
          return;
        connectionErrorHelpTopic = value;
        OnPropertyChanged (nameof (ConnectionErrorHelpTopic));
        }
      }

    /// <summary>
    /// A new timeline without a credential always reports false; otherwise success just means Error
    /// is null, so an edited timeline with no error reports true without any credential.
    /// </summary>
    public bool ConnectionSuccessful
      {
      get {
        if (State.EditedTimeline == null && credential == null)
          return false;
        return Error == null;
        }
      }

    UserCredential credential;

    /// <summary>
    /// Made once per instance and used for the credential, for the calendar list and as the new
    /// timeline's TimelineKey, so all three refer to the same authorized account.
    /// </summary>
    readonly string timelineKey = Guid.NewGuid().ToString();

    public AddGoogleCalendarTimelineViewModel (ITimelineFactory timelineFactory, GoogleCalendarService googleCalendarService)
      {
      this.timelineFactory = timelineFactory;
      this.googleCalendarService = googleCalendarService;

      Name = Translation.Current[ResourceStrings.GetString (34908)];
      Title = Translation.Current[ResourceStrings.GetString (34908)];
      HelpTopic = WebTopics.HelpAddGoogleTimeline;

      // Authorization and calendar loading run in sequence, and the list is loaded even after a
      // failed or cancelled authorization; errors from either step go to Error, while a
      // cancellation shows none.
      AuthorizeCommand = new DelegateCommand (async () => {
        Error = null;
        try {
          IsRefreshing = true;
          ShowCancelButton = true;
          cancellationTokenSource = new CancellationTokenSource();
          await Authorize (cancellationTokenSource.Token);
          }
        catch (OperationCanceledException)
          { }
        catch (Exception ex) {
          // Clearing the credential makes ConnectionSuccessful and AddOrUpdateTimeline treat the
          // account as not authorized.
          credential = null;
          Error = ex;
          }
        finally {
          ShowCancelButton = false;
          IsRefreshing = false;
          // A null source tells OnCancel that no authorization is running.
          cancellationTokenSource = null;
          }

        try {
          await SearchCalendar();
          }
        catch (Exception ex) {
          Error = ex;
          }

        // credential has no notifying setter, and ConnectionStatusVisible may already be true, so
        // this change is raised explicitly.
        OnPropertyChanged (nameof (ConnectionSuccessful));
        ConnectionStatusVisible = true;
        });

      ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
      }

    public override async void OnViewLoaded (bool isReloaded)
      {
      base.OnViewLoaded (isReloaded);

      var isNewTimeline = State.EditedTimeline == null;
      if (!isNewTimeline) {
        Title = String.IsNullOrEmpty (State.EditedTimeline.DisplayName) ? Translation.Current[ResourceStrings.GetString (35615)] : State.EditedTimeline.DisplayName;

        try {
          await SearchCalendar();
          }
        catch (Exception ex) {
          Error = ex;
          }
        }

      // Only a new timeline can be authorized; an edited timeline keeps the key it already has.
      AuthorizeCommand.CanExecute = isNewTimeline;
      }

    bool AddOrUpdateTimeline()
      {
      // Hides any earlier status; it is shown again below only when no calendar is checked.
      ConnectionStatusVisible = false;

      GoogleCalendarTimeline googleTimeline;
      if (State.EditedTimeline == null) {
        // Without a credential nothing is created and the wizard stays open.
        if (credential == null)
          return false;

        googleTimeline = (GoogleCalendarTimeline)timelineFactory.Create (ResourceStrings.GetString (34873), ResourceStrings.GetString (34834));
        googleTimeline.SourceTypeName = ResourceStrings.GetString (34873);
        googleTimeline.SourceAddress = "";
        googleTimeline.TimelineKey = timelineKey;
        }
      else
        googleTimeline = (GoogleCalendarTimeline)State.EditedTimeline;

      googleTimeline.DisplayName = String.IsNullOrEmpty (Title) ? Translation.Current[ResourceStrings.GetString (36842)] : Title;
      googleTimeline.UpdateInterval = TimeSpan.FromMinutes (Constants.GetInt32 (6));

      // A list that was never loaded counts as empty, so it leads to the no-calendar error below.
      var checkedCalendars = (CalendarList ?? new GoogleCalendarListItem[0]).Where (calendar => calendar.IsChecked).ToArray();
      if (!checkedCalendars.Any()) {
        Error = new ArgumentException (ResourceStrings.GetString (36823));
        ConnectionStatusVisible = true;
        return false;
        }
      // Only the calendar Ids are stored; on an edit, saved Ids missing from the freshly loaded
      // list drop out here.
      googleTimeline.CalendarsToShow = checkedCalendars.Select (calendar => calendar.Id).ToArray();

      if (State.EditedTimeline == null)
        State.AddTimeline (googleTimeline);
      else
        State.UpdateTimeline (googleTimeline);

      return true;
      }

    #region WizardModel members
    /// <summary>
    /// Single-page wizard: no following page, so finishing goes straight through CanMoveToNextPage.
    /// </summary>
    public override WizardModel<TimelineEditorWizardState> GetNextPage() => null;
    public override bool IsLastPage => true;

    protected override void OnCancel() {
      // The wizard is cancelled and closed here only while authorization is running; otherwise
      // this override does nothing.
      if (cancellationTokenSource != null) {
        cancellationTokenSource.Cancel();
        cancellationTokenSource.Dispose();
        OnCloseRequested (MessageButtons.Cancel);
        }
      }
    #endregion

    private CancellationTokenSource cancellationTokenSource;

    private async Task<bool> Authorize(CancellationToken cancellationToken)
      {
      // A null credential means the account is not authorized, which ConnectionSuccessful and
      // AddOrUpdateTimeline check.
      credential = await googleCalendarService.GetCredentialsAsync (timelineKey, cancellationToken);

      return credential != null;
      }

    public override async Task<bool> CanMoveToNextPage() {
      // AddOrUpdateTimeline sets bound properties and shows errors, so it is run on the UI thread
      // through the dispatcher, and the task wrapper makes the call awaitable.
      return await Task.Factory.StartNew (() => Application.Current.Dispatcher.Invoke (() => AddOrUpdateTimeline()));
      }

    private async Task SearchCalendar()
      {
      // For a new timeline EditedTimeline is null, the cast yields null, and the instance's own
      // key is used.
      var editedTimeline = (GoogleCalendarTimeline)State.EditedTimeline;

      if (editedTimeline == null)
        CalendarList = await googleCalendarService.GetCalendarList (timelineKey);
      else {
        CalendarList = await googleCalendarService.GetCalendarList (editedTimeline.TimelineKey);

        // Calendars saved on the timeline are checked again by Id so that the user sees the
        // current selection.
        if (editedTimeline.CalendarsToShow != null)
          CalendarList.Each (calendar => {
            if (editedTimeline.CalendarsToShow.Contains (calendar.Id))
              calendar.IsChecked = true;
            });
        }

      // The list is shown even when it came back empty.
      CalendarListVisible = true;
      }
    }
  }
