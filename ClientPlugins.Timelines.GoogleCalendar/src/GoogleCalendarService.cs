/*
 * Reads a user's Google calendars and events for a timeline through OAuth with read-only calendar
 * scope, caching tokens in a file store under the given key path. Each public fetch builds a fresh
 * CalendarService through CreateCalendarServiceAsync, which authorizes with the timeline key as
 * the user key, so each timeline keeps its own stored token. Event fetching loads the color
 * definitions once, keeps them in CalendarColors and hands them to the event conversion.
 */
namespace ClientPlugins.Timelines.GoogleCalendar
{
  public class GoogleCalendarService
  {
    private readonly Google.Apis.Util.Store.FileDataStore dataStore;

    private readonly string clientSecret;

    private readonly string clientId;

    /// <summary>
    /// Stays null until the first GetCalendarEvents call fills it, unless a caller sets it first.
    /// </summary>
    private System.Collections.Generic.IDictionary<string, Google.Apis.Calendar.v3.Data.ColorDefinition> calendarColors;

    public System.Collections.Generic.IDictionary<string, Google.Apis.Calendar.v3.Data.ColorDefinition> CalendarColors
    {
      get
      {
        return calendarColors;
      }

      set
      {
        calendarColors = value;
      }
    }

    public GoogleCalendarService(string keyPath)
    {
      clientSecret = ResourceStrings.GetString(35617);
      clientId = ResourceStrings.GetString(35254);
      // With true the path is taken as a full folder path rather than one under the application
      // data folder.
      dataStore = new Google.Apis.Util.Store.FileDataStore(keyPath, true);
    }

    public async System.Threading.Tasks.Task<Google.Apis.Auth.OAuth2.UserCredential> GetCredentialsAsync(string timelineKey, System.Threading.CancellationToken cancellationToken)
    {
      try
      {
        Google.Apis.Auth.OAuth2.ClientSecrets secrets = new Google.Apis.Auth.OAuth2.ClientSecrets()
        {
          ClientId = clientId,
          ClientSecret = clientSecret
        };
        string[] scopes = new string[] { Google.Apis.Calendar.v3.CalendarService.Scope.CalendarReadonly };
        // The timeline key names the stored token, so a token already saved under that key is
        // reused instead of asking the user again.
        return await Google.Apis.Auth.OAuth2.GoogleWebAuthorizationBroker.AuthorizeAsync(secrets, scopes, timelineKey, cancellationToken, dataStore, null).ConfigureAwait(false);
      }
      catch (System.ArgumentException)
      {
        // The message comes from resource strings, and the caught exception is not attached as an
        // inner exception.
        throw new System.Exception(ResourceStrings.GetString(35741));
      }
    }

    public async System.Threading.Tasks.Task<ManicTime.GoogleCalendar.CalendarEventGroup[]> GetCalendarEvents(string timelineKey, System.DateTime from, System.DateTime to, string[] calendarIds)
    {
      // The colors are fetched once per instance, and later calls reuse them; the first call
      // therefore authorizes twice, once here and once below.
      if (CalendarColors == null)
      {
        await LoadCalendarColorsAsync(timelineKey);
      }

      Google.Apis.Calendar.v3.CalendarService service = await CreateCalendarServiceAsync(timelineKey).ConfigureAwait(false);
      return await ManicTime.GoogleCalendar.GoogleApiService.GetCalendarEventsAsync(service, from, to, calendarIds, CalendarColors).ConfigureAwait(false);
    }

    public async System.Threading.Tasks.Task<ClientPlugins.Timelines.GoogleCalendar.Wizard.GoogleCalendarListItem[]> GetCalendarList(string timelineKey)
    {
      Google.Apis.Calendar.v3.CalendarService service = await CreateCalendarServiceAsync(timelineKey).ConfigureAwait(false);
      Google.Apis.Calendar.v3.Data.CalendarList calendarList = await ManicTime.GoogleCalendar.GoogleApiService.GetCalendarListAsync(service);
      // Every entry starts unchecked, so the user picks calendars afresh.
      return calendarList.Items.Select(ToCalendarListItem).ToArray();
    }

    private async System.Threading.Tasks.Task LoadCalendarColorsAsync(string timelineKey)
    {
      Google.Apis.Calendar.v3.CalendarService service = await CreateCalendarServiceAsync(timelineKey).ConfigureAwait(false);
      CalendarColors = await ManicTime.GoogleCalendar.GoogleApiService.GetColorsAsync(service);
    }

    private System.Windows.Media.Color ToMediaColor(int argb)
    {
      // The packed value is split into bytes, so 0xFF3366CC gives A=255, R=0x33, G=0x66 and B=0xCC
      // for the WPF color.
      System.Drawing.Color color = System.Drawing.Color.FromArgb(argb);
      return System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B);
    }

    private async System.Threading.Tasks.Task<Google.Apis.Calendar.v3.CalendarService> CreateCalendarServiceAsync(string timelineKey)
    {
      // CancellationToken.None means an authorization started here cannot be cancelled by the
      // caller.
      Google.Apis.Auth.OAuth2.UserCredential credential = await GetCredentialsAsync(timelineKey, System.Threading.CancellationToken.None);
      return new Google.Apis.Calendar.v3.CalendarService(new Google.Apis.Services.BaseClientService.Initializer()
      {
        HttpClientInitializer = credential,
        ApplicationName = ResourceStrings.GetString(35605)
      });
    }

    private ClientPlugins.Timelines.GoogleCalendar.Wizard.GoogleCalendarListItem ToCalendarListItem(Google.Apis.Calendar.v3.Data.CalendarListEntry entry)
    {
      return new ClientPlugins.Timelines.GoogleCalendar.Wizard.GoogleCalendarListItem()
      {
        IsChecked = false,
        Summary = entry.Summary,
        Id = entry.Id,
        Description = entry.Description,
        BackgroundColor = new System.Windows.Media.SolidColorBrush(ToMediaColor(Finkit.ManicTime.Shared.Helpers.ColorHelper.ToArgb(entry.BackgroundColor)))
      };
    }
  }
}
