/*
 * Holds sign-in credentials (expiry, access token, account name and a serialized token cache) that
 * are filled in one of three ways: the constructor, a Microsoft.Identity.Client authentication
 * result, or values stored on an ExchangeCalendarTimeline. The setters are private, so only this
 * class's methods change them.
 */
using System;
using ClientPlugins;
using ClientPlugins.Timelines.ExchangeCalendar;
using ManicTime.Office365Calendar;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using File = System.IO.File;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class Office365Credentials
{
    public Office365Credentials(DateTimeOffset validUntilUtc, string accessToken, string email, byte[] serializedTokenCache)
    {
        ValidUntilUtc = validUntilUtc;
        AccessToken = accessToken;
        Email = email;
        SerializedTokenCache = serializedTokenCache;
    }

    /// <summary>
    /// Leaves every value at its default: the expiry is DateTimeOffset.MinValue, and the strings
    /// and the array are null.
    /// </summary>
    public Office365Credentials()
    {
    }

    internal DateTimeOffset ValidUntilUtc { get; private set; }
    internal string AccessToken { get; private set; }
    internal string Email { get; private set; }
    internal byte[] SerializedTokenCache { get; private set; }
    internal string SerializedTokenCacheFormat { get; private set; }
    
    public void SetGlobalCredentials(Microsoft.Identity.Client.AuthenticationResult authResult, byte[] serializedTokenCache, string serializedTokenCacheFormat)
    {
        // ExpiresOn is converted so the stored expiry always has a zero UTC offset.
        ValidUntilUtc = authResult.ExpiresOn.ToUniversalTime();
        AccessToken = authResult.AccessToken;
        Email = authResult.Account.Username;
        SerializedTokenCache = serializedTokenCache;
        SerializedTokenCacheFormat = serializedTokenCacheFormat;
    }

    public void SetGlobalCredentialsFromTimelineOptions(ExchangeCalendarTimeline timeline)
    {
        try
        {
            ValidUntilUtc = DateTimeOffset.Parse(timeline.ValidUntilUtc);
        }
        catch (FormatException)
        {
            // An unparsable stored expiry falls back to the earliest possible value.
            ValidUntilUtc = DateTimeOffset.MinValue;
        }
        // Email is not set here, so it keeps whatever value it already had.
        AccessToken = timeline.AccessToken;

        // Each stored element is cast back to a byte; a null stored cache stays null.
        SerializedTokenCache = timeline.SerializedTokenCache?.Select(i => (byte)i).ToArray();
        SerializedTokenCacheFormat = timeline.SerializedTokenCacheFormat;
    }
}
