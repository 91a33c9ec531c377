/*
 * Supplies the Graph scopes, client id and redirect URI used to build the MSAL client and request
 * tokens.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar
{
  public static class AuthenticationConstants
  {
    public static string[] GraphScopes =
      ["User.Read", "Notes.ReadWrite.All", "Mail.ReadWrite", "Presence.ReadWrite"];

    public const string ClientId = "YOUR_CLIENT_ID";
    public const string ReplyUri = "http://localhost";
  }
}
