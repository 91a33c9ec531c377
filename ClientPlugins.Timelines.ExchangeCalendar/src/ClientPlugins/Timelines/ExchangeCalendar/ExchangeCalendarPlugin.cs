/*
 * Registers the Exchange calendar integration with the host when the plugin is constructed, wiring
 * the injected services into the timeline and source type registries. A timeline type that allows
 * several instances is registered first. Factories for the timeline and its SingleGroupActivity
 * entities follow, all under the timeline type name. The activity fetcher, the add-timeline view
 * model factory, the day view loader and the source type itself are registered under the source
 * type name. Display names and descriptions are passed as lambdas, so translation happens when the
 * host calls them rather than at registration.
 */
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.ExchangeCalendar;

[Plugin]
public class ExchangeCalendarPlugin
{
    private const string PluginName = "ManicTime.Plugin.ExchangeCalendar.Name";

    public ExchangeCalendarPlugin(
        ITranslator translator,
        ITimelineTypeRegistry timelineTypeRegistry,
        ISourceTypeRegistry sourceTypeRegistry,
        PluginContext pluginContext,
        ExchangeCalendarDayViewLoader loader,
        Func<AddExchangeCalendarSourceTimelineViewModel> createAddExchangeCalendarSourceTimelineViewModel,
        ExchangeCalendarActivityFetcher exchangeCalendarActivityFetcher)
    {
        // This single timeline type instance is captured by the timeline factory below, so every
        // ExchangeCalendarTimeline it creates shares it.
        var timelineType = new TimelineType(pluginContext.Spec
                , ExchangeCalendarLoaderPluginConstants.TimelineTypeName
                , () => translator.GetTranslation(PluginName))
            .WithAllowMultipleInstances();

        timelineTypeRegistry.RegisterTimeline(timelineType);

        // Each created timeline takes its default display name from the shared timeline type.
        timelineTypeRegistry.RegisterTimelineFactory<ExchangeCalendarTimeline>(
            ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
            () => new ExchangeCalendarTimeline(
                timelineType: timelineType,
                typeName: "ManicTime.Plugins.ExchangeCalendar.DisplayNameBase",
                genericTypeName: "ManicTime.Plugins.ExchangeCalendar.DefaultDisplayPrefix",
                getDefaultDisplayName: p => p.TimelineType.GetDefaultDisplayName()));

        timelineTypeRegistry.RegisterTimelineEntityFactory<SingleGroupActivity>(
            ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () => new SingleGroupActivity());

        sourceTypeRegistry.RegisterActivityFetcher(ExchangeCalendarLoaderPluginConstants.SourceTypeName,
            exchangeCalendarActivityFetcher);

        sourceTypeRegistry.RegisterAddTimelineViewModelFactory(ExchangeCalendarLoaderPluginConstants.SourceTypeName,
            createAddExchangeCalendarSourceTimelineViewModel);

        sourceTypeRegistry.RegisterDayViewLoader(ExchangeCalendarLoaderPluginConstants.SourceTypeName, loader);
        // The source type is registered last and carries the help topic, the 32-pixel icon and the
        // translated description.
        sourceTypeRegistry.RegisterSourceType(
            new SourceType(ExchangeCalendarLoaderPluginConstants.SourceTypeName,
                    () => translator.GetTranslation("ManicTime.Plugins.ExchangeCalendar.DisplayNameBase"), 1)
                .WithHelpTopic(WebTopics.HelpAddExchangeTimeline)
                .WithIcon32Path("ManicTimeIntegration/Images/ExchangeCalendar/exchange_icon_32.png")
                .WithGetDescription(() => translator.GetTranslation("ManicTime.Plugins.ExchangeCalendar.Description")));
    }
}
