// Stand-in for the host application: timelines, their entities, registries and factories.
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Text.Json;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace Finkit.ManicTime.Plugins.Timelines
{
    public class TimelineType(PluginSpec spec, string typeName, Func<string> getDisplayName)
    {
        public PluginSpec Spec { get; } = spec;
        public string TypeName { get; } = typeName;
        public bool AllowMultipleInstances { get; private set; }

        public TimelineType WithAllowMultipleInstances()
        {
            AllowMultipleInstances = true;
            return this;
        }

        public string GetDefaultDisplayName() => getDisplayName();
    }

    public class Timeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
    {
        private string displayName;

        public TimelineType TimelineType { get; } = timelineType;
        public string TypeName { get; } = typeName;
        public string GenericTypeName { get; } = genericTypeName;
        public IDictionary<string, object> Properties { get; } = new ConcurrentDictionary<string, object>();
        public string TimelineKey { get; set; }
        public string SourceTypeName { get; set; }
        public string SourceAddress { get; set; }
        public TimeSpan UpdateInterval { get; set; }
        public long Timestamp { get; set; }

        public string DisplayName
        {
            get => displayName ?? getDefaultDisplayName(this);
            set => displayName = value;
        }

        /// <summary>Properties hold typed values, or JSON values as the host loads them from a saved timeline.</summary>
        public T GetPropertyValueOrDefault<T>(string key)
        {
            if (!Properties.TryGetValue(key, out var value) || value == null)
                return default;
            if (value is T typed)
                return typed;
            if (value is JsonElement json)
                return json.Deserialize<T>(JsonSerializerOptions.Web);
            return (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFrom(value);
        }
    }

    public interface ITimelineTypeRegistry
    {
        void RegisterTimeline(TimelineType timelineType);
        void RegisterTimelineFactory<T>(string timelineTypeName, Func<T> createTimeline) where T : Timeline;
        void RegisterTimelineEntityFactory<T>(string timelineTypeName, Func<T> createActivity) where T : Activity;
    }

    /// <summary>Keeps the registered timeline types and creates their timelines, activities and groups.</summary>
    public class TimelineTypeRegistry : ITimelineTypeRegistry, Common.ITimelineFactory, ITimelineEntityFactory
    {
        private readonly ConcurrentDictionary<string, TimelineType> timelineTypes = new();
        private readonly ConcurrentDictionary<string, Func<Timeline>> timelineFactories = new();
        private readonly ConcurrentDictionary<string, Func<Activity>> activityFactories = new();

        public IEnumerable<TimelineType> TimelineTypes => timelineTypes.Values;

        public void RegisterTimeline(TimelineType timelineType) => timelineTypes[timelineType.TypeName] = timelineType;

        public void RegisterTimelineFactory<T>(string timelineTypeName, Func<T> createTimeline) where T : Timeline =>
            timelineFactories[timelineTypeName] = createTimeline;

        public void RegisterTimelineEntityFactory<T>(string timelineTypeName, Func<T> createActivity) where T : Activity =>
            activityFactories[timelineTypeName] = createActivity;

        public Timeline Create(string typeName, string genericTypeName) =>
            timelineFactories.TryGetValue(typeName, out var create)
                ? create()
                : throw new KeyNotFoundException($"No timeline factory is registered for '{typeName}'.");

        public T Create<T>(Timeline timeline) =>
            (T)(typeof(T) == typeof(Group) ? new Group() : (object)activityFactories[timeline.TimelineType.TypeName]());
    }
}

namespace Finkit.ManicTime.Common
{
    public interface ITimelineFactory
    {
        Timeline Create(string typeName, string genericTypeName);
    }
}

namespace Finkit.ManicTime.Plugins
{
    public interface ITimelineEntityFactory
    {
        T Create<T>(Timeline timeline);
    }
}

namespace Finkit.ManicTime.Plugins.Activities
{
    public class Activity
    {
        public string SourceId { get; set; }
        public string DisplayName { get; set; }
        public string TooltipDescription { get; set; }
        public string DetailsDescription { get; set; }
        public Group Group { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public bool IsActive { get; set; } = true;
    }
}

namespace Finkit.ManicTime.Client.ActivityTimelines
{
    public class SingleGroupActivity : Activity
    {
    }
}

namespace Finkit.ManicTime.Plugins.Groups
{
    public class Group
    {
        public string GroupId { get; } = Guid.NewGuid().ToString("N");
        public string SourceId { get; set; }
        public string DisplayName { get; set; }
        public string DisplayKey { get; set; }
        public int Color { get; set; }
    }
}

namespace Finkit.ManicTime.Plugins.Folders
{
    public class Folder
    {
    }
}

namespace Finkit.ManicTime.Shared.ManicTimeGrammar
{
    public enum DefaultNodeBehavior
    {
    }
}

namespace Finkit.ManicTime.Client.Views.DayView
{
    public interface IDayViewLoader
    {
        void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete);
    }

    public class DayViewLoadResult(Activity[] activities, Folder[] folders, object timestamp)
    {
        public Activity[] Activities { get; } = activities;
        public Folder[] Folders { get; } = folders;
        public object Timestamp { get; } = timestamp;
    }
}

namespace Finkit.ManicTime.Client.Plugins
{
    public interface IActivityFetcher
    {
        IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior);
    }

    public class SourceType(string name, Func<string> getDisplayName, int order)
    {
        private Func<string> getDescription = () => null;

        public string Name { get; } = name;
        public string DisplayName => getDisplayName();
        public int Order { get; } = order;
        public string HelpTopic { get; private set; }
        public string Icon32Path { get; private set; }
        public string Description => getDescription();

        public SourceType WithHelpTopic(string helpTopic)
        {
            HelpTopic = helpTopic;
            return this;
        }

        public SourceType WithIcon32Path(string icon32Path)
        {
            Icon32Path = icon32Path;
            return this;
        }

        public SourceType WithGetDescription(Func<string> description)
        {
            getDescription = description;
            return this;
        }
    }

    public interface ISourceTypeRegistry
    {
        void RegisterSourceType(SourceType sourceType);
        void RegisterActivityFetcher(string sourceTypeName, IActivityFetcher activityFetcher);
        void RegisterDayViewLoader(string sourceTypeName, IDayViewLoader dayViewLoader);
        void RegisterAddTimelineViewModelFactory<T>(string sourceTypeName, Func<T> createViewModel);
    }

    /// <summary>Keeps what the plug-ins register for their source types and hands it back by name.</summary>
    public class SourceTypeRegistry : ISourceTypeRegistry
    {
        private readonly ConcurrentDictionary<string, SourceType> sourceTypes = new();
        private readonly ConcurrentDictionary<string, IActivityFetcher> activityFetchers = new();
        private readonly ConcurrentDictionary<string, IDayViewLoader> dayViewLoaders = new();
        private readonly ConcurrentDictionary<string, Delegate> addTimelineViewModelFactories = new();

        public IEnumerable<SourceType> SourceTypes => sourceTypes.Values;

        public void RegisterSourceType(SourceType sourceType) => sourceTypes[sourceType.Name] = sourceType;

        public void RegisterActivityFetcher(string sourceTypeName, IActivityFetcher activityFetcher) =>
            activityFetchers[sourceTypeName] = activityFetcher;

        public void RegisterDayViewLoader(string sourceTypeName, IDayViewLoader dayViewLoader) =>
            dayViewLoaders[sourceTypeName] = dayViewLoader;

        public void RegisterAddTimelineViewModelFactory<T>(string sourceTypeName, Func<T> createViewModel) =>
            addTimelineViewModelFactories[sourceTypeName] = createViewModel;

        public IActivityFetcher GetActivityFetcher(string sourceTypeName) => activityFetchers[sourceTypeName];

        public IDayViewLoader GetDayViewLoader(string sourceTypeName) => dayViewLoaders[sourceTypeName];
    }
}

namespace Finkit.ManicTime.Client.Timelines.Messaging
{
    /// <summary>Saves a timeline the way the host does: it gets a new timestamp.</summary>
    public class TimelinesMessageClient
    {
        private long lastTimestamp;

        public Task<Timeline> SaveTimeline(Timeline timeline, CancellationToken cancellationToken)
        {
            timeline.Timestamp = Interlocked.Increment(ref lastTimestamp);
            return Task.FromResult(timeline);
        }
    }
}

namespace Finkit.ManicTime.Common.Servers.Repositories
{
    /// <summary>Decrypts the passwords that timelines store.</summary>
    public interface IPE
    {
        string Decrypt(string encrypted);
    }

    /// <summary>The stand-in host stores passwords as they are given.</summary>
    public class PlainTextPE : IPE
    {
        public string Decrypt(string encrypted) => encrypted;
    }
}
