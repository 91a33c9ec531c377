namespace ClientPlugins.Timelines.GoogleCalendar
{
    /// <summary>The property keys of a Google calendar timeline.</summary>
    public static class StringResources
    {
        public const string GroupColor = "GroupColor";
        public const string CalendarsToShow = "CalendarsToShow";
    }
}
