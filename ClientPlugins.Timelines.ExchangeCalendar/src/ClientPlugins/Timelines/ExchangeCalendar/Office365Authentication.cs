/*
 * Obtains Microsoft Graph tokens through MSAL and passes each result, together with the serialized
 * token cache, to Office365Credentials. RefreshTokenSilentlyAsync first loads the saved cache from
 * the credentials. MSAL's before-access callback restores that cache into a newly built client,
 * and the after-access callback captures any changes back into the shared _serializedTokenCache
 * field. When silent acquisition needs user interaction and the caller allows it, the flow falls
 * back to interactive sign-in.
 */
using Finkit.ManicTime.Shared.Logging;
using Microsoft.Identity.Client;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
  public class Office365Authentication
  {
    private readonly Office365Credentials _office365Credentials;

    /// <summary>
    /// Shared by both flows and both MSAL callbacks, and set from the credentials at the start of
    /// each silent refresh.
    /// </summary>
    private byte[] _serializedTokenCache;

    public Office365Authentication(Office365Credentials office365Credentials)
    {
      _office365Credentials = office365Credentials;
    }

    // https://docs.microsoft.com/en-us/azure/active-directory/develop/msal-net-migration-token-cache
    private const string tokenCachingFormat = "MsalV3";

    /// <summary>
    /// Any exception, including cancellation, is logged and swallowed, so the task completes
    /// normally whether or not sign-in succeeded.
    /// </summary>
    public async Task AuthenticateAsync(CancellationToken cancellationToken)
    {
      try
      {
        var publicClientApplication = PublicClientApplicationBuilder.Create(AuthenticationConstants.ClientId)
                                                      .WithAuthority(AadAuthorityAudience.AzureAdAndPersonalMicrosoftAccount, true)
                                                      .WithRedirectUri(AuthenticationConstants.ReplyUri)
                                                      .Build();

        publicClientApplication.UserTokenCache.SetAfterAccess(this.AfterAccessNotification);
        var result = await publicClientApplication.AcquireTokenInteractive(AuthenticationConstants.GraphScopes).ExecuteAsync(cancellationToken);

        _office365Credentials.SetGlobalCredentials(result, _serializedTokenCache, tokenCachingFormat);

      }
      catch (Exception e)
      {
        ApplicationLog.WriteError(e);
      }
    }

    public async Task RefreshTokenSilentlyAsync(bool shouldAuthenticate, CancellationToken cancellationToken)
    {
      // Must run before the client is built, so that BeforeAccessNotification has the saved bytes
      // to restore.
      _serializedTokenCache = _office365Credentials.SerializedTokenCache;

      try
      {
        var publicClientApplication = PublicClientApplicationBuilder.Create(AuthenticationConstants.ClientId)
                                                                .WithRedirectUri(AuthenticationConstants.ReplyUri)
                                                                .Build();

        publicClientApplication.UserTokenCache.SetBeforeAccess(this.BeforeAccessNotification);
        publicClientApplication.UserTokenCache.SetAfterAccess(this.AfterAccessNotification);

        // Accounts come from the restored cache. If there are none, FirstOrDefault gives null and
        // silent acquisition raises MsalUiRequiredException.
        var accounts =
          await publicClientApplication.GetAccountsAsync().ConfigureAwait(false);
        var authenticationResult =
          await publicClientApplication
            .AcquireTokenSilent(AuthenticationConstants.GraphScopes, accounts.FirstOrDefault())
            .ExecuteAsync()
            .ConfigureAwait(false);

        _office365Credentials.SetGlobalCredentials(authenticationResult, _serializedTokenCache, tokenCachingFormat);
      }
      catch (Exception e)
      {
        // Only this exception with shouldAuthenticate set opens interactive sign-in. Every other
        // failure is just logged.
        if (e is MsalUiRequiredException && shouldAuthenticate)
        {
          await AuthenticateAsync(cancellationToken).ConfigureAwait(false);
        }
        else
        {
          ApplicationLog.WriteError(e);
        }
      }
    }

    private void AfterAccessNotification(TokenCacheNotificationArgs args)
    {
      // Skips reserializing when an access only read the cache.
      if (args.HasStateChanged)
      {
        _serializedTokenCache = args.TokenCache.SerializeMsalV3();
      }
    }

    private void BeforeAccessNotification(TokenCacheNotificationArgs args)
    {
      if (_serializedTokenCache is not null)
      {
        try
        {
          // The true argument clears any existing cache contents. If the bytes are not MSAL v3,
          // the ADAL v3 format is tried next.
          args.TokenCache.DeserializeMsalV3(_serializedTokenCache, true);
        }
        catch (Exception e)
        {
          ApplicationLog.WriteError(e);
          try
          {
            args.TokenCache.DeserializeAdalV3(_serializedTokenCache);
          }
          catch (Exception e2)
          {
            ApplicationLog.WriteError(e2);
          }
        }
      }
    }
  }

}
