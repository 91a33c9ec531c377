// The example host: does the host application's part, with the host stand-in of stubs/HostApp, and no more.
// It loads the five parts as the host does and answers for their registered day-view loaders, activity fetchers
// and document retrievers.
using System.Reflection;
using System.Text.Json;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Finkit.ManicTime.Shared.Time;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Host;

public sealed class PluginHost : IDisposable
{
    public static readonly string[] Parts =
    [
        "ClientPlugins.Timelines.ExchangeCalendar", "ClientPlugins.Timelines.GoogleCalendar", "ClientPlugins.Timelines.OutlookCalendar",
        "Plugins.AutoCAD", "Plugins.CustomTitle"
    ];

    /// <summary>The setting for a folder that holds each part's assembly folder, named after the part; by default the part's
    /// assembly folder is where it was loaded from.</summary>
    public const string PluginsDirSetting = "PluginsDir";

    private readonly ServiceProvider services;
    private readonly List<object> plugins = [];

    public IServiceProvider Services => services;
    public GlobalAppSettings Settings { get; }
    public TimelineTypeRegistry Timelines { get; } = new();
    public SourceTypeRegistry Sources { get; } = new();

    /// <summary>The parts that did not load, with the reason.</summary>
    public Dictionary<string, string> NotLoaded { get; } = [];

    public PluginHost(IDictionary<string, string> settings)
    {
        Settings = new GlobalAppSettings(settings);
        var collection = new ServiceCollection()
            .AddSingleton(Settings)
            .AddSingleton<ITimelineTypeRegistry>(Timelines)
            .AddSingleton<ITimelineFactory>(Timelines)
            .AddSingleton<ITimelineEntityFactory>(Timelines)
            .AddSingleton<ISourceTypeRegistry>(Sources)
            .AddSingleton<Finkit.ManicTime.Client.ITranslator>(Translation.Current)
            .AddSingleton<TimelinesMessageClient>()
            .AddSingleton<IPE, PlainTextPE>();

        var loaded = new List<(Assembly Assembly, PluginContext Context)>();
        foreach (var part in Parts)
        {
            try
            {
                var assembly = Assembly.Load(part);
                var snapshot = Settings.GetSnapshot();
                var assemblyDir = snapshot.Get<string>(PluginsDirSetting) is { } pluginsDir
                    ? Path.Combine(pluginsDir, part)
                    : Path.GetDirectoryName(assembly.Location);
                var context = new PluginContext(assemblyDir, Path.Combine(snapshot.DataDir(), "Plugins", part), new PluginSpec(part));

                var partServices = new ServiceCollection();
                foreach (var type in LoadableTypes(assembly).Where(t => t.IsClass && !t.IsAbstract && typeof(IServiceConfigurator).IsAssignableFrom(t)))
                {
                    var configurator = type.GetConstructor([typeof(PluginContext)]) is { } constructor
                        ? constructor.Invoke([context])
                        : Activator.CreateInstance(type);
                    ((IServiceConfigurator)configurator).ConfigureServices(partServices);
                }

                foreach (var service in partServices)
                    collection.Add(service);
                loaded.Add((assembly, context));
            }
            catch (Exception e)
            {
                NotLoaded[part] = Reason(e);
            }
        }

        services = collection.BuildServiceProvider();
        foreach (var (assembly, context) in loaded)
        {
            try
            {
                foreach (var type in LoadableTypes(assembly).Where(t => t.IsDefined(typeof(PluginAttribute))))
                    plugins.Add(CreatePlugin(type, context));
            }
            catch (Exception e)
            {
                NotLoaded[assembly.GetName().Name] = Reason(e);
            }
        }
    }

    /// <summary>The document retrievers in the order the host asks them.</summary>
    public IDocumentRetreiver[] DocumentRetrievers =>
        services.GetServices<IDocumentRetreiver>()
            .OrderBy(r => r.GetType().GetCustomAttribute<DocumentRetreiverAttribute>()?.CallOrder ?? 0)
            .ToArray();

    /// <summary>A timeline of a registered type, with the properties of a saved timeline.</summary>
    public Timeline CreateTimeline(string typeName, JsonElement properties)
    {
        var timeline = Timelines.Create(typeName, typeName);
        timeline.SourceTypeName = typeName;
        foreach (var property in properties.EnumerateObject())
            timeline.Properties[property.Name] = property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString() : property.Value.Clone();
        return timeline;
    }

    /// <summary>What the registered day-view loader returns for the day, or the error it reports.</summary>
    public (Activity[] Activities, Exception Error) LoadDay(Timeline timeline, DateOnly day)
    {
        var dayStartShift = Settings.GetSnapshot().GetDayStartShift();
        var loaded = new TaskCompletionSource<(Activity[], Exception)>();
        Sources.GetDayViewLoader(timeline.SourceTypeName).BeginLoad(new Dictionary<Timeline, object> { [timeline] = null },
            day.DayNumber.AsStartDateTime(dayStartShift), day.DayNumber.AsEndDateTime(dayStartShift),
            (results, error) => loaded.TrySetResult((results[timeline]?.Activities, error)));
        return loaded.Task.WaitAsync(TimeSpan.FromMinutes(1)).Result;
    }

    /// <summary>What the registered activity fetcher returns for the days.</summary>
    public Activity[] Fetch(Timeline timeline, DateOnly from, DateOnly to) =>
        Sources.GetActivityFetcher(timeline.SourceTypeName).Enumerate(timeline, from.DayNumber, to.DayNumber, null, default).ToArray();

    /// <summary>The first document that the retrievers find for the window, asked in their call order, and the errors of those that throw.</summary>
    public (DocumentInfo Document, List<string> Errors) FindDocument(ApplicationInfo application)
    {
        var errors = new List<string>();
        foreach (var retriever in DocumentRetrievers)
        {
            try
            {
                if (retriever.GetDocument(application) is { } document)
                    return (document, errors);
            }
            catch (Exception e)
            {
                errors.Add($"{retriever.GetType().Name}: {Reason(e)}");
            }
        }

        return (null, errors);
    }

    public void Dispose()
    {
        foreach (var plugin in plugins.OfType<IDisposable>())
            plugin.Dispose();
        services.Dispose();
    }

    private object CreatePlugin(Type type, PluginContext context)
    {
        var constructor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
        var arguments = constructor.GetParameters().Select(p => p.ParameterType).Select(t =>
            t == typeof(PluginContext) ? context
            : t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Func<>)
                ? GetType().GetMethod(nameof(Factory), BindingFlags.NonPublic | BindingFlags.Instance)!.MakeGenericMethod(t.GetGenericArguments()).Invoke(this, null)
                : services.GetRequiredService(t));
        return constructor.Invoke(arguments.ToArray());
    }

    // Types whose base classes are WPF's do not load on this machine, and the host does not need them.
    private static IEnumerable<Type> LoadableTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException e)
        {
            return e.Types.OfType<Type>();
        }
    }

    private Func<T> Factory<T>() => () => services.GetRequiredService<T>();

    private static string Reason(Exception e)
    {
        while (e.InnerException != null)
            e = e.InnerException;
        return e.Message;
    }
}
