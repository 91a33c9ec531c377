/*
 * Reads the user's calendars, the events of a calendar view and the mailbox time zone from
 * Microsoft Graph through bearer-token GET requests. Each public method hands a relative address
 * to Get or GetPages. Get resolves the address against the configured base address, read again on
 * every request, and deserializes the JSON with web defaults. GetPages follows @odata.nextLink
 * page by page and yields items as each page arrives.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using Finkit.ManicTime.Shared.AppSettings;
using ManicTime.Office365Calendar.Models;

namespace ManicTime.Office365Calendar;

/// <summary>Reads calendars, their events and the mailbox time zone from the Microsoft Graph REST API.</summary>
public class DataAccessApi(GlobalAppSettings globalAppSettings)
{
    /// <summary>The setting that holds the Graph address, such as a stand-in server's.</summary>
    public const string GraphAddressSetting = "ExchangeCalendar.GraphAddress";

    private const string DefaultGraphAddress = "https://graph.microsoft.com/v1.0/";

    /// <summary>
    /// A single HttpClient is shared. The token goes on each request, not on the client's default
    /// headers, so concurrent callers with different tokens do not mix.
    /// </summary>
    private static readonly HttpClient HttpClient = new();

    public async Task<Models.Office365Calendar[]> GetCalendars(string accessToken) =>
        await GetPages<Models.Office365Calendar>(accessToken, "me/calendars").ToArrayAsync().ConfigureAwait(false);

    /// <summary>
    /// from and to use the sortable "s" format, which has no offset. The id is escaped so that
    /// reserved characters stay inside its path segment.
    /// </summary>
    public IAsyncEnumerable<CalendarItem> GetCalendarItemsForCalendar(string accessToken, string calendarId, DateTime from, DateTime to) =>
        GetPages<CalendarItem>(accessToken,
            $"me/calendars/{Uri.EscapeDataString(calendarId)}/calendarView?startDateTime={from:s}&endDateTime={to:s}");

    public Task<Office365TimeZone> GetCalendarTimeZoneSetting(string accessToken) =>
        Get<Office365TimeZone>(accessToken, "me/mailboxSettings/timeZone");

    private async IAsyncEnumerable<T> GetPages<T>(string accessToken, string address)
    {
        while (address != null)
        {
            var page = await Get<Page<T>>(accessToken, address).ConfigureAwait(false);
            foreach (var item in page.Value)
                yield return item;

            // A nextLink is absolute, and resolving an absolute Uri against the base returns it
            // unchanged, so Get can be reused. A missing nextLink leaves null and ends the loop.
            address = page.NextLink;
        }
    }

    private async Task<T> Get<T>(string accessToken, string address)
    {
        var graphAddress = globalAppSettings.GetSnapshot().Get<string>(GraphAddressSetting) ?? DefaultGraphAddress;
        // The base must end with "/": "me/calendars" against ".../v1.0/" gives
        // ".../v1.0/me/calendars", but against ".../v1.0" it would replace the v1.0 segment.
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(new Uri(graphAddress), address));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

        using var response = await HttpClient.SendAsync(request).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        // The body is read before the status check so that Graph's error text can go into the
        // exception.
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"Microsoft Graph answered {(int)response.StatusCode} {response.ReasonPhrase}: {body}", null, response.StatusCode);

        return JsonSerializer.Deserialize<T>(body, JsonSerializerOptions.Web);
    }
}
