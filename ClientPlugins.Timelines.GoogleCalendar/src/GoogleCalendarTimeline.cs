/*
 * Defines a timeline that keeps two settings, a group color and the list of calendars to show, in
 * the base class's Properties dictionary under resource-string keys. The constructor passes all of
 * its arguments to the base class unchanged.
 */
using System;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    using Finkit.ManicTime.Plugins.Timelines;

    public class GoogleCalendarTimeline : Timeline
    {
        public int GroupColor
        {
            get { return this.GetPropertyValueOrDefault<int>(StringResources.GroupColor); }
            set { this.Properties[StringResources.GroupColor] = value; }
        }

        public string[] CalendarsToShow
        {
            get { return this.GetPropertyValueOrDefault<string[]>(StringResources.CalendarsToShow); }
            // The getter and setter use the same key, so the getter reads back whatever the setter
            // last stored.
            set { this.Properties[StringResources.CalendarsToShow] = value; }
        }

        public GoogleCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
            : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }
    }
}
