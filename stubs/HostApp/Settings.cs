// Stand-in for the host application: settings, the day-start shift and day numbers.
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Logging;

namespace Finkit.ManicTime.Shared.AppSettings
{
    public interface IGlobalAppSettingsSnapshot
    {
        T Get<T>(string key);
        string DataDir();
        DayStartShift GetDayStartShift();
    }

    /// <summary>Holds the settings as text, with the data folder ("DataDir") and the day-start shift ("DayStartShift", h:mm),
    /// and tells subscribers when one changes.</summary>
    public class GlobalAppSettings(IDictionary<string, string> values)
    {
        private readonly ConcurrentDictionary<string, string> values = new(values);
        private readonly ConcurrentDictionary<Action<IGlobalAppSettingsSnapshot>, bool> subscribers = new();

        public IGlobalAppSettingsSnapshot GetSnapshot() => new Snapshot(new Dictionary<string, string>(values));

        public void Set(string key, string value)
        {
            values[key] = value;
            var snapshot = GetSnapshot();
            foreach (var subscriber in subscribers.Keys)
            {
                try
                {
                    subscriber(snapshot);
                }
                catch (Exception e)
                {
                    ApplicationLog.WriteError(e);
                }
            }
        }

        public IDisposable SafeSubscribe(Action<IGlobalAppSettingsSnapshot> onChanged)
        {
            subscribers[onChanged] = true;
            return new Subscription(() => subscribers.TryRemove(onChanged, out _));
        }

        private sealed class Subscription(Action unsubscribe) : IDisposable
        {
            public void Dispose() => unsubscribe();
        }

        private sealed class Snapshot(Dictionary<string, string> values) : IGlobalAppSettingsSnapshot
        {
            public T Get<T>(string key) =>
                values.TryGetValue(key, out var value) ? (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(value) : default;

            public string DataDir() => Get<string>("DataDir") ?? Path.Combine(Path.GetTempPath(), "HostData");

            public DayStartShift GetDayStartShift() => new(Get<TimeSpan?>("DayStartShift") ?? TimeSpan.Zero);
        }
    }
}

namespace Finkit.ManicTime.Shared.DayStartShifting
{
    /// <summary>How long after midnight a day starts.</summary>
    public readonly record struct DayStartShift(TimeSpan Value)
    {
        public static implicit operator TimeSpan(DayStartShift shift) => shift.Value;
    }

    public static class DateTimeHelper
    {
        /// <summary>The calendar date of a time that is not shifted (such as the start of an all-day event).</summary>
        public static DateTime FromUnshiftedDateTime(this DateTime time) => time.Date;

        /// <summary>The date of the shifted day that a time belongs to.</summary>
        public static DateTime AsStartDate(this DateTime time, TimeSpan dayStartShift) => (time - dayStartShift).Date;

        /// <summary>A time of a shifted day as the same time of an unshifted day.</summary>
        public static DateTime GetShiftedTime(this DateTime time, TimeSpan dayStartShift) => time - dayStartShift;
    }
}

namespace Finkit.ManicTime.Shared.Time
{
    /// <summary>Days are numbered as <see cref="DateOnly.DayNumber"/>.</summary>
    public static class WindowsDayStartShiftHelper
    {
        public static DateTime AsStartDateTime(this int date, TimeSpan dayStartShift) =>
            DateOnly.FromDayNumber(date).ToDateTime(TimeOnly.MinValue) + dayStartShift;

        public static DateTime AsEndDateTime(this int date, TimeSpan dayStartShift) => AsStartDateTime(date + 1, dayStartShift).AddTicks(-1);
    }
}

namespace Finkit.ManicTime.Shared
{
    public static class Clock
    {
        public static DateTime Now() => DateTime.Now;
    }
}
