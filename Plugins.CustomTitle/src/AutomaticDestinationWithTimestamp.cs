using JumpList.Automatic;
using System;

namespace Plugins.CustomTitle
{
    /// <remarks>
    /// This class is added to wraps <see cref="AutomaticDestination"/> and timestamp of the file it came from.
    /// </remarks>
    public class AutomaticDestinationWithTimestamp
    {
        public AutomaticDestination AutomaticDestination { get; }
        public DateTime Timestamp { get; }

        public AutomaticDestinationWithTimestamp(AutomaticDestination automaticDestination, DateTime timestamp)
        {
            this.AutomaticDestination = automaticDestination;
            this.Timestamp = timestamp;
        }
    }
}
