/*
 * Builds a recent-file retriever and a custom-title retriever from the plugin's assembly and
 * content directories, then registers both as singletons.
 */
using ManicTime;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.CustomTitle;

public class CustomTitlePluginServiceConfigurator : IServiceConfigurator
{
    private readonly PluginContext m_PluginContext;

    public CustomTitlePluginServiceConfigurator(PluginContext pluginContext)
    {
        m_PluginContext = pluginContext;
    }

    public void ConfigureServices(IServiceCollection services)
    {
        var jumpListRecentFileRetriever = new JumpListRecentFileRetriever();
        var customTitleRetriever = new CustomTitleRetreiver(m_PluginContext.AssemblyDir, m_PluginContext.ContentDir, jumpListRecentFileRetriever);

        services.AddSingleton(customTitleRetriever);
        // This is the same instance already handed to the title retriever, so both share it.
        services.AddSingleton(jumpListRecentFileRetriever);
        // Reuses the concrete instance, so the interface and the concrete type resolve to one
        // object.
        services.AddSingleton<IDocumentRetreiver>(customTitleRetriever);
    }
}
