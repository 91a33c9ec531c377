/*
 * Constructed for its side effects, this class registers Google Calendar with the host under one
 * shared type name. That name keys the timeline type, both factories, the activity fetcher, the
 * add-timeline wizard, the day view loader and the source type. All registrations happen once in
 * the constructor, with dependencies supplied by the container.
 */
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.GoogleCalendar;

[Plugin]
public class GoogleCalendarPlugin
{
	public const string SourceTypeName = "ManicTime/GoogleCalendar";
	public const string TimelineTypeName = "ManicTime/GoogleCalendar";

	private const string DisplayNameKey = "ManicTime.Plugin.GoogleCalendar.Name";

	public GoogleCalendarPlugin(
		ITranslator translator,
		ITimelineTypeRegistry timelineTypeRegistry,
		ISourceTypeRegistry sourceTypeRegistry,
		PluginContext pluginContext,
		GoogleCalendarDayViewLoader loader,
		Func<AddGoogleCalendarTimelineViewModel> createAddGoogleCalendarTimelineViewModel,
		GoogleCalendarActivityFetcher googleCalendarActivityFetcher)
	{
		// The display name is a lambda, so the translation is looked up each time it is needed
		// rather than fixed at registration.
		var timelineType = new TimelineType(pluginContext.Spec, TimelineTypeName, () => translator.GetTranslation(DisplayNameKey))
			.WithAllowMultipleInstances();

		timelineTypeRegistry.RegisterTimeline(timelineType);
		// Each created timeline takes its display name from the registered type's default name.
		timelineTypeRegistry.RegisterTimelineFactory<GoogleCalendarTimeline>(TimelineTypeName,
			() => new GoogleCalendarTimeline(timelineType, TimelineTypeName, TimelineTypeName, p => p.TimelineType.GetDefaultDisplayName()));
		timelineTypeRegistry.RegisterTimelineEntityFactory<SingleGroupActivity>(TimelineTypeName, () => new SingleGroupActivity());

		sourceTypeRegistry.RegisterActivityFetcher(SourceTypeName, googleCalendarActivityFetcher);
		sourceTypeRegistry.RegisterAddTimelineViewModelFactory(SourceTypeName, createAddGoogleCalendarTimelineViewModel);
		sourceTypeRegistry.RegisterDayViewLoader(SourceTypeName, loader);
		// The source type shares the translated name with the timeline type and links a help topic
		// for the add-timeline flow.
		sourceTypeRegistry.RegisterSourceType(new SourceType(SourceTypeName, () => translator.GetTranslation(DisplayNameKey), 1)
			.WithHelpTopic(WebTopics.HelpAddGoogleTimeline));
	}
}
