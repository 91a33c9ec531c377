/*
 * Exposes a timeline's calendar settings and stored sign-in data as typed properties. Each getter
 * reads through GetPropertyValueOrDefault, and each setter writes straight into the base
 * Timeline's Properties under a fixed string key. The keys are what gets stored, so renaming a key
 * string leaves values saved under the old key unread.
 */
using System;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
  public class ExchangeCalendarTimeline : Timeline
  {
    public ExchangeCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
    {
    }

    public int Color
    {
      get => GetPropertyValueOrDefault<int>("color");
      set => Properties["color"] = value;
    }

    public string AccessToken
    {
      get => GetPropertyValueOrDefault<string>("accesstoken");
      set => Properties["accesstoken"] = value;
    }

    /// <summary>
    /// Kept here as int[], while Office365Authentication holds the cache as byte[].
    /// </summary>
    public int[] SerializedTokenCache
    {
      get => GetPropertyValueOrDefault<int[]>("cache");
      set => Properties["cache"] = value;
    }

    /// <summary>
    /// Stored as a string, not a DateTime, so callers parse and format it themselves.
    /// </summary>
    public string ValidUntilUtc
    {
      get => GetPropertyValueOrDefault<string>("validuntil");
      set => Properties["validuntil"] = value;
    }

    public string SerializedTokenCacheFormat
    {
      get => GetPropertyValueOrDefault<string>("cache_format");
      set => Properties["cache_format"] = value;
    }

    /// <summary>
    /// The key is "office365source", not the property name, so keep that string if the property is
    /// renamed.
    /// </summary>
    public string ExchangeCalendarId
    {
      get => GetPropertyValueOrDefault<string>("office365source");
      set => Properties["office365source"] = value;
    }

    public string[] SelectedCalendars
    {
      get => GetPropertyValueOrDefault<string[]>("calendars");
      set => Properties["calendars"] = value;
    }
  }
}
