/*
 * Registers an Outlook calendar timeline type and source type with the host registries when the
 * plugin class is constructed, wiring in the day view loader, activity fetcher and add-timeline
 * view model it receives. The configurator registers those three dependencies with the service
 * collection. Each timeline of this type keeps its selected calendars and a categories flag in its
 * property bag, and fills in defaults the first time they are read.
 */
using System;
using System.Collections.Generic;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Microsoft.Extensions.DependencyInjection;
using ManicTime;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    [Plugin]
    public class OutlookCalendarPlugin
    {
        const string DisplayNameKey = "ManicTime.Plugin.OutlookCalendar.Name";
        /// <summary>
        /// Source and timeline type names are the same string, and it is the key that links the
        /// fetcher, loader, view model factory, timeline factory and entity factory registered
        /// below.
        /// </summary>
        public const string SourceTypeName = "ManicTime/OutlookCalendar";
        public const string TimelineTypeName = "ManicTime/OutlookCalendar";

        public OutlookCalendarPlugin(
            ITranslator translator,
            ITimelineTypeRegistry timelineTypeRegistry,
            ISourceTypeRegistry sourceTypeRegistry,
            PluginContext pluginContext,
            OutlookCalendarDayViewLoader loader,
            Func<AddOutlookCalendarSourceTimelineViewModel> createAddOutlookCalendarSourceTimelineViewModel,
            OutlookCalendarActivityFetcher outlookCalendarActivityFetcher)
        {
            // The display name is looked up through the translator each time it is requested
            // rather than once here, and the type allows several timelines of this kind at the
            // same time.
            var timelineType = new TimelineType(pluginContext.Spec, TimelineTypeName, () => translator.GetTranslation(DisplayNameKey))
                .WithAllowMultipleInstances();

            timelineTypeRegistry.RegisterTimeline(timelineType);
            // The same name is passed as both the type name and the generic type name, and the
            // default display name comes from the timeline type, which is the translated name.
            timelineTypeRegistry.RegisterTimelineFactory<OutlookCalendarTimeline>(TimelineTypeName,
                () => new OutlookCalendarTimeline(timelineType, TimelineTypeName, TimelineTypeName, p => p.TimelineType.GetDefaultDisplayName()));
            // Entities read into this timeline are created as SingleGroupActivity instances.
            timelineTypeRegistry.RegisterTimelineEntityFactory<SingleGroupActivity>(TimelineTypeName, () => new SingleGroupActivity());

            sourceTypeRegistry.RegisterActivityFetcher(SourceTypeName, outlookCalendarActivityFetcher);
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(SourceTypeName, createAddOutlookCalendarSourceTimelineViewModel);
            sourceTypeRegistry.RegisterDayViewLoader(SourceTypeName, loader);
            sourceTypeRegistry.RegisterSourceType(new SourceType(SourceTypeName, () => translator.GetTranslation(DisplayNameKey), 1)
                .WithHelpTopic(WebTopics.HelpAddOutlookTimeline));
        }
    }

    public class OutlookCalendarPluginServiceConfigurator : IServiceConfigurator
    {
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddSingleton<OutlookCalendarDayViewLoader>();
            services.AddSingleton<OutlookCalendarActivityFetcher>();
            // The loader and fetcher are shared single instances, while each resolution of the
            // view model gives a new one.
            services.AddTransient<AddOutlookCalendarSourceTimelineViewModel>();
        }
    }

    /// <summary>
    /// Describes one selected calendar, kept in the timeline's OutlookCalendars property.
    /// </summary>
    public class OutlookCalendar
    {
        public string Name { get; set; }
        public int Color { get; set; }
        public string OutlookCalendarId { get; set; }
    }

    public class OutlookCalendarTimeline : Timeline
    {
        public List<OutlookCalendar> OutlookCalendars
        {
            get
            {
                // When nothing is stored yet, an empty list is created and written back to
                // Properties, so items added to the returned list stay in the timeline's
                // properties.
                var outlookCalendars = GetPropertyValueOrDefault<List<OutlookCalendar>>("OutlookCalendars");
                if (outlookCalendars == null)
                {
                    outlookCalendars = OutlookCalendars = new List<OutlookCalendar>();
                }
                return outlookCalendars;
            }
            set { Properties["OutlookCalendars"] = value; }
        }

        public bool UseCategories
        {
            get
            {
                // A missing value counts as true and is written back, so a timeline without this
                // property uses categories.
                var flag = GetPropertyValueOrDefault<bool?>("UseCategories");
                if (!flag.HasValue)
                {
                    UseCategories = true;
                    return true;
                }
                return flag.GetValueOrDefault();
            }
            set { Properties["UseCategories"] = value; }
        }

        public OutlookCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
            : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }
    }
}
