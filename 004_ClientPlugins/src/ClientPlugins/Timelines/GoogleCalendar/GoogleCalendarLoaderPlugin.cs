/*
 * Registers a calendar-backed timeline with the client when constructed. It first adds a calendar
 * service and importer to the service registry, then builds one day-view loader and one activity
 * fetcher, and registers a timeline type with factories for timelines and their entries. Every
 * source-type registration is keyed by TimelineTypeName, so the loader, add-timeline view model,
 * source type and fetcher all resolve through one string.
 */
using System;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Oblatix.ManicTime.Client.ActivityTimelines;
using Oblatix.ManicTime.Client.Views;
using Oblatix.ManicTime.Common.ObjectBuilding;
using Oblatix.ManicTime.Common.Plugins.Timelines.Generic.GenericSingleGroup;
using Oblatix.ManicTime.Common;
using Oblatix.ManicTime.Plugins;
using Oblatix.ManicTime.Plugins.Timelines;
using Oblatix.ManicTime.Shared.Ioc;
using Oblatix.ManicTime.Shared.Plugins;
using Oblatix.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    [Oblatix.ManicTime.Shared.Plugins.Plugin]
    public class GoogleCalendarLoaderPlugin
    {
        /// <summary>
        /// Both constants hold the same string, so the source type and timeline type share one key.
        /// </summary>
        public const string SourceTypeName = "ManicTime/GoogleCalendar";
        public const string TimelineTypeName = "ManicTime/GoogleCalendar";
        private const string GoogleCalendarName = "ManicTime.Plugin.GoogleCalendar.Name";

        public GoogleCalendarLoaderPlugin(
            IServiceLocator serviceLocator,
            ITranslator translator,
            ITimelineTypeRegistry timelineTypeRegistry,
            ISourceTypeRegistry sourceTypeRegistry,
            IObjectBuilder objectBuilder,
            PluginContext pluginContext,
            IServiceRegistry serviceRegistry)
        {
            serviceRegistry.RegisterInstance(new GoogleCalendarService(pluginContext.AssemblyDir));
            serviceRegistry.RegisterInstance<GoogleCalendarImporter>();

            var googleCalendarDayViewLoader = objectBuilder.Build<GoogleCalendarDayViewLoader>();

            // The name delegate runs the translation lookup each time it is invoked, rather than
            // fixing a value at registration.
            var googleCalendarTimelineType = new TimelineType(pluginContext.Spec, SourceTypeName, () => translator.GetTranslation(GoogleCalendarName));

            timelineTypeRegistry.RegisterTimeline(googleCalendarTimelineType);
            // Each created timeline gets an id generator that ignores its argument and returns a
            // new Guid as 32 hex digits without hyphens.
            timelineTypeRegistry.RegisterTimelineFactory(TimelineTypeName, () => new GoogleCalendarTimeline(googleCalendarTimelineType, SourceTypeName, TimelineTypeName, x => Guid.NewGuid().ToString("N")));
            // Entries of this timeline are created as generic single-group activities.
            timelineTypeRegistry.RegisterTimelineEntityFactory(TimelineTypeName, () => new GenericSingleGroupActivity());

            sourceTypeRegistry.RegisterDayViewLoader(TimelineTypeName, googleCalendarDayViewLoader);
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(TimelineTypeName, () => serviceLocator.GetInstance<AddGoogleCalendarTimelineViewModel>());
            sourceTypeRegistry.RegisterSourceType(new SourceType(TimelineTypeName, () => translator.GetTranslation(GoogleCalendarName), 5).WithHelpTopic(WebTopics.HelpAddGoogleTimeline).WithGetDescription(() => translator.GetTranslation("ManicTime.Plugin.GoogleCalendar.WizardPages.ProviderSelection.Description.Detail1.Title")));
            sourceTypeRegistry.RegisterActivityFetcher(TimelineTypeName, objectBuilder.Build<GoogleCalendarActivityFetcher>());
        }
    }
}
