/*
 * Registers the Outlook calendar timeline with the host entirely in its constructor. It registers
 * a timeline type, a factory creating OutlookCalendarTimeline instances with single-group
 * activities, and an entity factory. It also registers the day-view loader, the add-timeline view
 * model factory, the source type with its name, help, icon and description, and the activity
 * fetcher. Every registration is keyed by the same type name.
 */
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Oblatix.ManicTime.Client;
using Oblatix.ManicTime.Client.ActivityTimelines;
using Oblatix.ManicTime.Common;
using Oblatix.ManicTime.Common.ObjectBuilding;
using Oblatix.ManicTime.Common.Plugins.Timelines.Generic.GenericSingleGroup;
using Oblatix.ManicTime.Plugins;
using Oblatix.ManicTime.Plugins.Timelines;
using Oblatix.ManicTime.Shared.Ioc;
using Oblatix.ManicTime.Shared.Plugins;
using Oblatix.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.OutlookCalendar
{
  [Plugin]
  public class OutlookCalendarLoaderPlugin
  {
    private readonly ITranslator _translator;

    /// <summary>
    /// Translations are looked up through lambdas, so the name is resolved each time it is
    /// requested rather than once here.
    /// </summary>
    private const string TranslationKeyOutlookCalendar = "ManicTime.Plugin.OutlookCalendar.Name";

    public const string SourceTypeName = "ManicTime/OutlookCalendar";
    public const string TimelineTypeName = "ManicTime/OutlookCalendar";

    public OutlookCalendarLoaderPlugin(IServiceLocator serviceLocator, ITranslator translator,
      ITimelineTypeRegistry timelineTypeRegistry, ISourceTypeRegistry sourceTypeRegistry, 
      IObjectBuilder objectBuilder, PluginContext pluginContext)
    {
      _translator = translator;

      var dayViewLoader = objectBuilder.Build<OutlookCalendarDayViewLoader>();

      // Allowing multiple instances lets several Outlook timelines exist, each with its own
      // calendar list.
      var timelineType = new TimelineType(pluginContext.Spec, TimelineTypeName, () => _translator.GetTranslation(TranslationKeyOutlookCalendar))
        .WithAllowMultipleInstances(true);
      timelineTypeRegistry.RegisterTimeline(timelineType);
      timelineTypeRegistry.RegisterTimelineFactory(TimelineTypeName,
        () => new OutlookCalendarTimeline(timelineType, TimelineTypeName, GenericSingleGroupActivity.EntityTypeName,
          t => t.TimelineType.GetDefaultDisplayName()));

      timelineTypeRegistry.RegisterTimelineEntityFactory(GenericSingleGroupActivity.EntityTypeName, () => new GenericSingleGroupActivity());
      sourceTypeRegistry.RegisterDayViewLoader(TimelineTypeName, dayViewLoader);
      // The method group resolves a fresh view model from the service locator each time the
      // factory is called.
      sourceTypeRegistry.RegisterAddTimelineViewModelFactory(TimelineTypeName, serviceLocator.GetInstance<AddOutlookCalendarSourceTimelineViewModel>);
      sourceTypeRegistry.RegisterSourceType(new SourceType(TimelineTypeName, () => _translator.GetTranslation(TranslationKeyOutlookCalendar), 4)
        .WithHelpTopic(WebTopics.HelpAddOutlookTimeline)
        .WithIcon32Path("pack://application:,,,/ClientPlugins.Timelines.OutlookCalendar;component/Images/OutlookSource.png")
        .WithGetDescription(() => translator.GetTranslation("ManicTime.Plugin.OutlookCalendar.Description")));
      sourceTypeRegistry.RegisterActivityFetcher(TimelineTypeName, objectBuilder.Build<OutlookCalendarActivityFetcher>());
    }
  }
}
