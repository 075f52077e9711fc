/*
 * Wires the web source type into the host when the plugin is constructed. A single
 * TimelineDtoTranslator is built and handed to both the day-view loader and the activity fetcher.
 * The two share its cached state, so each SetTimeline call replaces what the other last loaded.
 * The source type is registered under SourceTypeName, together with its wizard view model factory,
 * translated name and description, help topic and icon.
 */
using ClientPlugins.Timelines.WebSource.Wizard;
using Oblatix.ManicTime.Client;
using Oblatix.ManicTime.Client.ActivityTimelines;
using Oblatix.ManicTime.Client.Views;
using Oblatix.ManicTime.Client.Views.DayView;
using Oblatix.ManicTime.Common;
using Oblatix.ManicTime.Common.Localization;
using Oblatix.ManicTime.Common.ObjectBuilding;
using Oblatix.ManicTime.Plugins;
using Oblatix.ManicTime.Plugins.Timelines;
using Oblatix.ManicTime.Shared.Ioc;
using Oblatix.ManicTime.Shared.Plugins;

namespace ClientPlugins.Timelines.WebSource
{
    [Plugin]
    public class WebSourcePlugin
    {
        private const string TranslationKeyCustomWebSourceType = "ManicTime.Plugin.CustomWebSource.Name";
        public const string SourceTypeName = "ManicTime/Web";

        public WebSourcePlugin(IServiceLocator serviceLocator, ITranslator translator, ISourceTypeRegistry sourceTypeRegistry, IObjectBuilder objectBuilder, IServiceRegistry serviceRegistry)
        {
            // Registered first, because the loader, the fetcher and the wizard view model take the
            // serializer as a constructor dependency that is not passed explicitly.
            serviceRegistry.RegisterInstance<WebSourceTimelineSourceAddressSerializer>();

            var dtoTranslator = objectBuilder.Build<TimelineDtoTranslator>();

            // ConstructorParameter.Create hands this exact translator instance to the loader
            // instead of letting the builder make another one.
            var webDayViewLoader = objectBuilder.Build<WebDayViewLoader>(ConstructorParameter.Create(dtoTranslator));
            sourceTypeRegistry.RegisterDayViewLoader(SourceTypeName, webDayViewLoader);
            // A method group is passed, so the view model is resolved only when the wizard asks
            // for it, not during plugin construction.
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(SourceTypeName, serviceLocator.GetInstance<Wizard.AddWebSourceTimelineViewModel>);

            sourceTypeRegistry.RegisterSourceType(new SourceType(SourceTypeName, () => translator.GetTranslation(TranslationKeyCustomWebSourceType), 6)
                .WithHelpTopic(WebTopics.HelpAddCustomWebTimeline)
                .WithIcon32Path("pack://application:,,,/ClientPlugins.Timelines.WebSource;component/Images/CustomSource.png")
                .WithGetDescription(() => translator.GetTranslation("ManicTime.Plugin.CustomWebSource.Description")));
            sourceTypeRegistry.RegisterActivityFetcher(SourceTypeName, objectBuilder.Build<WebActivityFetcher>(ConstructorParameter.Create(dtoTranslator)));
        }
    }
}
