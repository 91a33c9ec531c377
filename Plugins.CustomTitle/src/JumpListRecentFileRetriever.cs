using Finkit.ManicTime.Shared.Logging;
using JumpList.Automatic;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Plugins.CustomTitle
{
    /// <summary>
    /// Finds the full path of a document in the user's automatic-destination jump lists (the recent files of each application).
    /// </summary>
    public class JumpListRecentFileRetriever
    {
        private readonly object locker = new object();

        // Each jump list file parsed, with the timestamp of the file it came from; parsed again only when that changes.
        private readonly Dictionary<string, AutomaticDestinationWithTimestamp> jumpLists = new Dictionary<string, AutomaticDestinationWithTimestamp>();

        public bool IsEnabled { get; private set; }

        public void SetIsEnabled(bool isEnabled)
        {
            this.IsEnabled = isEnabled;
        }

        /// <summary>
        /// The path of the most recently used jump list entry whose file is the document. It is unexpired when it was used after the
        /// process started, so it is the file that the process has open; an older entry may still be replaced by the process.
        /// A document that no jump list holds yet is unexpired too, as nothing newer can be waited for.
        /// </summary>
        public (string RecentDocumentName, bool IsUnexpired) GetRecentFilePathDocument(string documentName, int processId)
        {
            lock (this.locker)
            {
                var entry = GetAutomaticDestinations()
                    .SelectMany(d => d.DestListEntries)
                    .Where(e => string.Equals(GetFileName(e.Path), documentName, StringComparison.OrdinalIgnoreCase))
                    .MaxBy(e => e.LastModified);

                if (entry == null)
                    return (null, true);

                return (entry.Path, entry.LastModified >= GetProcessStartTimeUtc(processId));
            }
        }

        private IEnumerable<AutomaticDestination> GetAutomaticDestinations()
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Recent", "AutomaticDestinations");
            var files = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.automaticDestinations-ms") : new string[0];

            foreach (var removed in this.jumpLists.Keys.Except(files).ToArray())
                this.jumpLists.Remove(removed);

            foreach (var file in files)
            {
                try
                {
                    var timestamp = File.GetLastWriteTimeUtc(file);
                    if (!this.jumpLists.TryGetValue(file, out var jumpList) || jumpList.Timestamp != timestamp)
                        this.jumpLists[file] = new AutomaticDestinationWithTimestamp(new AutomaticDestination(file), timestamp);
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);
                }
            }

            return this.jumpLists.Values.Select(j => j.AutomaticDestination);
        }

        // Jump lists hold Windows paths.
        private static string GetFileName(string path)
        {
            return path.Substring(path.LastIndexOfAny(new[] { '\\', '/' }) + 1);
        }

        private static DateTime GetProcessStartTimeUtc(int processId)
        {
            try
            {
                using (var process = Process.GetProcessById(processId))
                    return process.StartTime.ToUniversalTime();
            }
            catch (Exception)
            {
                // The process has ended: nothing can replace the entry any more.
                return DateTime.MinValue;
            }
        }
    }
}
