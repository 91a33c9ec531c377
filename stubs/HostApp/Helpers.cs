// Stand-in for the host application: helpers for colours, collections, dates, threads, files and logging.
using System.Globalization;
using System.IO;

namespace Finkit.ManicTime.Shared.Helpers
{
    /// <summary>Colours are 0xRRGGBB integers; ARGB integers carry the alpha in the high byte.</summary>
    public static class ColorHelper
    {
        public static int RgbValuesToColor(int red, int green, int blue) => (red << 16) | (green << 8) | blue;

        /// <summary>"#RRGGBB" to 0xRRGGBB.</summary>
        public static int ToRgb(string color) => int.Parse(color.TrimStart('#'), NumberStyles.HexNumber) & 0xFFFFFF;

        /// <summary>"#RRGGBB" to an opaque ARGB integer.</summary>
        public static int ToArgb(this string color) => unchecked((int)0xFF000000) | ToRgb(color);
    }

    public static class RandomColorGenerator
    {
        /// <summary>A colour picked at random, the same for the same text.</summary>
        public static int GetRandomColor(string seed)
        {
            var random = new Random(seed.Aggregate(17, (hash, c) => unchecked(hash * 31 + c)));
            return ColorHelper.RgbValuesToColor(random.Next(256), random.Next(256), random.Next(256));
        }
    }

    public static class EnumerableHelper
    {
        public static void Each<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }

        public static bool IsNullOrEmpty<T>(this IEnumerable<T> items) => items == null || !items.Any();
    }

    public static class SharedDateTimeHelper
    {
        public static string FormatIso8601(this DateTimeOffset time) => time.ToString("o", CultureInfo.InvariantCulture);
    }

    public static class ThreadHelper
    {
        public static void QueueUserWorkItem(Action action) => ThreadPool.QueueUserWorkItem(_ => action());
    }

    public static class IOHelper
    {
        private const int Attempts = 3;

        public static void PerformIOActionWithRetry(Action action)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (IOException) when (attempt < Attempts)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }
}

namespace Finkit.ManicTime.Client.Main.Logic
{
    public static class ClientColorHelper
    {
        public static System.Windows.Media.Color FromArgb(int argb) =>
            System.Windows.Media.Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
    }
}

namespace Finkit.ManicTime.Shared.Reporting.ActivityReport
{
    public static class PluginDescriptionExtensions
    {
        public static string GetPluginTooltipDescription(this string displayName, string description) =>
            string.IsNullOrEmpty(description) || description == displayName ? displayName : displayName + Environment.NewLine + description;

        public static string GetPluginDetailsDescription(this string displayName, string description) =>
            GetPluginTooltipDescription(displayName, description);
    }
}

namespace Finkit.ManicTime.Shared.Logging
{
    /// <summary>Writes the log to the console.</summary>
    public static class ApplicationLog
    {
        public static void WriteError(Exception exception) => Console.Error.WriteLine($"error: {exception}");

        public static void WriteInfo(string format, params object[] args) => Console.Error.WriteLine("info: " + string.Format(format, args));
    }
}
