using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using System;
using System.Collections.Generic;

namespace Plugins.CustomTitle
{
    /// <summary>
    /// The document found for each window, kept while the window's title stays the same, and the count of lookups
    /// that did not find the document in the jump lists yet.
    /// </summary>
    public class RecentFileCache
    {
        private const int MaxJumpListFileRetries = 3;

        private readonly Dictionary<IntPtr, (string WindowTitle, DocumentInfo DocumentInfo)> documents = new Dictionary<IntPtr, (string, DocumentInfo)>();

        private int jumpListFileRetries;

        public DocumentInfo GetOrClearFromCache(ApplicationInfo application)
        {
            if (!this.documents.TryGetValue(application.WindowHandle, out var cached))
                return null;

            if (cached.WindowTitle == application.WindowTitle)
                return cached.DocumentInfo;

            this.documents.Remove(application.WindowHandle);
            return null;
        }

        public void Cache(ApplicationInfo application, DocumentInfo documentInfo)
        {
            this.documents[application.WindowHandle] = (application.WindowTitle, documentInfo);
            this.jumpListFileRetries = 0;
        }

        /// <summary>Whether the jump lists were asked for the document more times than allowed, counting this time when <paramref name="countRetry"/>.</summary>
        public bool CheckJumpListFileRetryExceeded(bool countRetry)
        {
            if (countRetry)
                this.jumpListFileRetries++;

            return this.jumpListFileRetries > MaxJumpListFileRetries;
        }
    }
}
