/*
 * Fetches Office 365 calendars, calendar items and the calendar time zone through DataAccessApi,
 * always using the access token held in the shared Office365Credentials object.
 * GetSelectedCalendarsWithItems, GetCalendars and GetTimezoneSetting first call RenewToken;
 * GetCalendarViewModelItems reaches it through GetCalendars. When a timeline is passed in and a
 * renewal happens, the current token data is copied onto that timeline and the timeline is saved
 * through the messaging client. GetSelectedCalendarsWithItems streams calendars one at a time,
 * each with all its items.
 */
using Finkit.ManicTime.Client.Main.Logic;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class Office365CalendarService
{
    private readonly Office365Authentication _authentication;
    private readonly Office365Credentials _credentials;
    private readonly TimelinesMessageClient _timelinesMessageClient;
    private readonly DataAccessApi _dataAccessApi;

    public Office365CalendarService(Office365Credentials credentials, Office365Authentication authentication,
        TimelinesMessageClient timelinesMessageClient, DataAccessApi dataAccessApi)
    {
        _credentials = credentials;
        _authentication = authentication;
        _timelinesMessageClient = timelinesMessageClient;
        _dataAccessApi = dataAccessApi;
    }

    private async Task RenewToken(ExchangeCalendarTimeline? timeline, CancellationToken cancellationToken = default)
    {
        // Renews when the token expires within five minutes: with ValidUntilUtc at 12:03 and the
        // time now 12:00, 12:05 is later than 12:03, so renewal runs; at 11:50 it would not.
        if (DateTimeOffset.UtcNow.Add(TimeSpan.FromMinutes(5)) > _credentials.ValidUntilUtc)
        {
            // A null token cache leads to full authentication; otherwise a silent refresh is
            // requested with shouldAuthenticate set.
            if (_credentials.SerializedTokenCache == null)
            {
                await _authentication.AuthenticateAsync(cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await _authentication.RefreshTokenSilentlyAsync(shouldAuthenticate: true, cancellationToken: cancellationToken)
                    .ConfigureAwait(false);
            }

            // Without a timeline, only the shared credentials are used afterwards.
            if (timeline != null)
            {
                SetTimelineCredentials(timeline);
            }
        }
    }

    public async IAsyncEnumerable<CalendarWithItems> GetSelectedCalendarsWithItems(DateTime from, DateTime to,
        ExchangeCalendarTimeline? timeline = null)
    {
        await RenewToken(timeline).ConfigureAwait(false);

        var calendars = await _dataAccessApi.GetCalendars(_credentials.AccessToken).ConfigureAwait(false);

        string[]? selectedCalendarIds = timeline?.SelectedCalendars;

        // With no selection, only calendars flagged as default are used, so nothing is yielded if
        // none is default; selected ids that match no returned calendar are skipped.
        var calendarList = selectedCalendarIds.IsNullOrEmpty()
            ? [..calendars.Where(a => a.IsDefault)]
            : calendars.Where(a => selectedCalendarIds.Contains(a.Id)).ToList();

        foreach (var calendar in calendarList)
        {
            // All items for one calendar are gathered into an array before that calendar is
            // yielded.
            var calendarItems =
                await _dataAccessApi
                    .GetCalendarItemsForCalendar(_credentials.AccessToken, calendar.Id, from, to).ToArrayAsync();

            yield return new CalendarWithItems(calendar, calendarItems);
        }
    }

    public async Task<Office365Calendar[]> GetCalendars(ExchangeCalendarTimeline? timeline = null)
    {
        await RenewToken(timeline).ConfigureAwait(false);

        return await _dataAccessApi.GetCalendars(_credentials.AccessToken).ConfigureAwait(false);
    }

    public async Task<Office365CalendarViewModelItem[]> GetCalendarViewModelItems()
    {
        var calendars = await GetCalendars().ConfigureAwait(false);
        return calendars.Select(a => new Office365CalendarViewModelItem
        {
            Id = a.Id,
            Name = a.Name,
            IsChecked = false,
            CalendarColor = ClientColorHelper.FromArgb(a.Color.IsNullOrEmpty() ? Office365DefaultCalendarColor.Get() : a.Color.ToArgb()),
        }).ToArray();
    }

    public async Task<Office365TimeZone> GetTimezoneSetting(ExchangeCalendarTimeline? timeline = null)
    {
        await RenewToken(timeline).ConfigureAwait(false);

        return await _dataAccessApi.GetCalendarTimeZoneSetting(_credentials.AccessToken)
            .ConfigureAwait(false);
    }

    private void SetTimelineCredentials(ExchangeCalendarTimeline timeline)
    {
        timeline.AccessToken = _credentials.AccessToken;
        timeline.ValidUntilUtc = _credentials.ValidUntilUtc.FormatIso8601();

        // Each element is cast to int, and a null cache stays null.
        timeline.SerializedTokenCache = _credentials.SerializedTokenCache?.Select(a => (int)a).ToArray();
        timeline.SerializedTokenCacheFormat = _credentials.SerializedTokenCacheFormat;

        // Waits synchronously for the save and stores the timestamp it returns.
        timeline.Timestamp = _timelinesMessageClient.SaveTimeline(timeline, CancellationToken.None).Result.Timestamp;
    }
}
