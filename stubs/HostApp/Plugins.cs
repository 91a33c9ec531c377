// Stand-in for the host application: plug-in loading, localization and help topics.
using Microsoft.Extensions.DependencyInjection;

namespace ManicTime
{
    public interface IServiceConfigurator
    {
        void ConfigureServices(IServiceCollection services);
    }
}

namespace Finkit.ManicTime.Shared.Plugins
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginAttribute : Attribute
    {
    }
}

namespace Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager
{
    public record PluginSpec(string Name);

    public class PluginContext(string assemblyDir, string contentDir, PluginSpec spec)
    {
        public string AssemblyDir { get; } = assemblyDir;
        public string ContentDir { get; } = contentDir;
        public PluginSpec Spec { get; } = spec;
    }
}

namespace Finkit.ManicTime.Client
{
    public interface ITranslator
    {
        string GetTranslation(string key);
    }
}

namespace Finkit.ManicTime.Common.Localization
{
    /// <summary>Translations return their key: the host's language files are not here.</summary>
    public class Translation : Finkit.ManicTime.Client.ITranslator
    {
        public static Translation Current { get; } = new();

        public string this[string key] => key;

        public string GetTranslation(string key) => key;
    }

    public static class LocalizationKeys
    {
        public const string TimelineTypeOffice365Calendar = nameof(TimelineTypeOffice365Calendar);
        public const string EditTimelineDialog_Title = nameof(EditTimelineDialog_Title);
        public const string SelectCalendars = nameof(SelectCalendars);
        public const string Error = nameof(Error);
    }
}

namespace Finkit.ManicTime.Common
{
    public static class WebTopics
    {
        public const string HelpAddExchangeTimeline = nameof(HelpAddExchangeTimeline);
        public const string HelpAddGoogleTimeline = nameof(HelpAddGoogleTimeline);
        public const string HelpAddOutlookTimeline = nameof(HelpAddOutlookTimeline);
        public const string AuthenticationIssues = nameof(AuthenticationIssues);
    }
}
