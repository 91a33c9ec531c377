// Stand-in for the host application: document tracking (which document a window shows) and its COM helpers.
using System.Runtime.InteropServices;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking
{
    public interface IDocumentRetreiver
    {
        DocumentInfo GetDocument(ApplicationInfo application);
    }

    public class DocumentInfo
    {
        public string DocumentGroupName { get; set; }
        public string DocumentName { get; set; }
        public string DocumentType { get; set; }
    }

    /// <summary>The window the user works in.</summary>
    public class ApplicationInfo
    {
        public string ProcessName { get; set; }
        public string WindowTitle { get; set; }
        public int? ProcessId { get; set; }
        public IntPtr WindowHandle { get; set; }
    }

    public enum DocumentCacheOption
    {
        ByWindow,
        PerProcessAndPidHash
    }

    /// <summary>How the host caches a retriever's answers, and where it asks the retriever among the others.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DocumentRetreiverAttribute : Attribute
    {
        public DocumentCacheOption DocumentCacheOption { get; set; }
        public int CallOrder { get; set; }
    }
}

namespace ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking
{
    /// <summary>A retriever that answers for the processes it accepts.</summary>
    public abstract class DocumentRetreiverBase : IDocumentRetreiver
    {
        public DocumentInfo GetDocument(ApplicationInfo application) =>
            CheckForProcess(application) ? GetDocumentInfo(application) : null;

        protected abstract bool CheckForProcess(ApplicationInfo application);

        protected abstract DocumentInfo GetDocumentInfo(ApplicationInfo application);
    }
}

namespace Finkit.ManicTime.Common.Win32.COM
{
    public static class MarshalEx
    {
        private const int MK_E_UNAVAILABLE = unchecked((int)0x800401E3);

        /// <summary>No COM object runs on this machine: answers as COM does when none is registered under the name.</summary>
        public static object GetActiveObject(string progId) =>
            throw new COMException($"Operation unavailable: no running object is registered as '{progId}'.", MK_E_UNAVAILABLE);
    }

    /// <summary>Wraps COM objects for late binding; its members are called by hidden names, which are not reproduced.</summary>
    public static class ReflectionDynamicWrapperExtension
    {
    }
}
