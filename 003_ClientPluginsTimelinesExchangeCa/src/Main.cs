/*
 * Registers the Exchange calendar source with the host when the plugin is constructed. This covers
 * a timeline type that allows several instances and a factory for ExchangeCalendarTimeline
 * objects. It also covers an entity factory that produces GenericSingleGroupActivity, the day view
 * loader, the add-timeline view model, the source type shown to users and the activity fetcher.
 * Display names and the description are fetched from the translator through lambdas when
 * requested, not stored at registration.
 */
using Oblatix.ManicTime.Client;
using Oblatix.ManicTime.Client.ActivityTimelines;
using Oblatix.ManicTime.Client.Exchange365WebService;
using Oblatix.ManicTime.Client.Views.DayView;
using Oblatix.ManicTime.Common;
using Oblatix.ManicTime.Common.ObjectBuilding;
using Oblatix.ManicTime.Common.Plugins.Timelines.Generic.GenericSingleGroup;
using Oblatix.ManicTime.Plugins;
using Oblatix.ManicTime.Plugins.Timelines;
using Oblatix.ManicTime.Shared.Ioc;
using Oblatix.ManicTime.Shared.Plugins;
using Oblatix.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using PluginContext = Oblatix.ManicTime.Shared.Plugins.ServiceProviders.Manager.PluginContext;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
	[PluginAttribute]
	public class ExchangeCalendarLoaderPlugin
	{
		private readonly ITranslator _translator;
		private const string TranslationKeyExchangeCalendar = "ManicTime.Plugin.ExchangeCalendar.Name";

		public ExchangeCalendarLoaderPlugin(
			IServiceLocator serviceLocator,
			ITranslator translator,
			ITimelineTypeRegistry timelineTypeRegistry,
			ISourceTypeRegistry sourceTypeRegistry,
			IObjectBuilder objectBuilder,
			PluginContext pluginContext)
		{
			_translator = translator;
			// Each service is built once here, and the same instances are registered further down.
			var activityFetcher = objectBuilder.Build<ExchangeCalendarActivityFetcher>();
			var viewLoader = objectBuilder.Build<ExchangeCalendarDayViewLoader>();
			{// Plugin Registration -------------------------------------------
				var timelineType = new TimelineType(
					pluginContext.Spec, ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
					() => _translator.GetTranslation(TranslationKeyExchangeCalendar))
					.WithAllowMultipleInstances(true);
				timelineTypeRegistry.RegisterTimeline(timelineType);
				// Each new timeline of this type is an ExchangeCalendarTimeline that reports the
				// generic group type name and takes its default display name from its timeline
				// type.
				timelineTypeRegistry.RegisterTimelineFactory(
					ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
					() => new ExchangeCalendarTimeline(
						timelineType,
						ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
						"ManicTime/Generic/Group",
						t => t.TimelineType.GetDefaultDisplayName()));

				timelineTypeRegistry.RegisterTimelineEntityFactory(
					ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
					() => new GenericSingleGroupActivity());

				sourceTypeRegistry.RegisterDayViewLoader(ExchangeCalendarLoaderPluginConstants.SourceTypeName, viewLoader);

				// Passing the method group means the service locator resolves a view model each
				// time the factory is invoked, not once at registration.
				sourceTypeRegistry.RegisterAddTimelineViewModelFactory(
					ExchangeCalendarLoaderPluginConstants.SourceTypeName,
					serviceLocator.GetInstance<AddExchangeCalendarSourceTimelineViewModel>);

				// The source type carries a help topic, an icon from this assembly's resources and
				// a translated description that is looked up each time it is requested.
				sourceTypeRegistry.RegisterSourceType(new SourceType(
					ExchangeCalendarLoaderPluginConstants.SourceTypeName,
					() => _translator.GetTranslation(TranslationKeyExchangeCalendar),
					forceHelpVisibilityOrder: 4)
					.WithHelpTopic(WebTopics.HelpAddExchangeTimeline)
					.WithIcon32Path("pack://application:,,,/ClientPlugins.Timelines.ExchangeCalendar;component/Images/Office365.png")
					.WithGetDescription(() => translator.GetTranslation("ManicTime.Plugin.ExchangeCalendar.Description")));
			}
			sourceTypeRegistry.RegisterActivityFetcher(ExchangeCalendarLoaderPluginConstants.SourceTypeName, activityFetcher);
		}

		/// <summary>
		/// Returns the same translated plugin name that the registration lambdas use.
		/// </summary>
		private string DisplayNameGetter()
		{
			return _translator.GetTranslation(TranslationKeyExchangeCalendar);
		}

		private string GetGenericTimelineName()
		{
			return _translator.GetTranslation(TranslationKeyExchangeCalendar);
		}
	}

	/// <summary>
	/// The two names are identical: the day view loader, view model factory, source type and
	/// activity fetcher register under SourceTypeName, while the timeline type and its factories
	/// register under TimelineTypeName.
	/// </summary>
	public class ExchangeCalendarLoaderPluginConstants
	{
		public const string SourceTypeName = "ManicTime/ExchangeCalendar";
		public const string TimelineTypeName = "ManicTime/ExchangeCalendar";
	}
}
