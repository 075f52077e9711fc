/*
 * Registers a timeline source type for ManicTime database files when the plugin is constructed.
 * The constructor registers a reader service, builds a single day view loader that serves as both
 * loader and updater, and registers an activity fetcher and a view model factory. Finally it
 * registers the source type itself with a translated name and description.
 */
using System.Data.Common;
using ClientPlugins.Timelines.ManicTimeDatabase.Wizard;
using Oblatix.ManicTime.Client;
using Oblatix.ManicTime.Client.ActivityTimelines;
using Oblatix.ManicTime.Client.Views;
using Oblatix.ManicTime.Client.Views.DayView;
using Oblatix.ManicTime.Common;
using Oblatix.ManicTime.Common.ObjectBuilding;
using Oblatix.ManicTime.Plugins;
using Oblatix.ManicTime.Plugins.Timelines;
using Oblatix.ManicTime.Shared.Ioc;
using Oblatix.ManicTime.Shared.Plugins;

namespace ClientPlugins.Timelines.ManicTimeDatabase
{
    [Plugin]
    public class ManicTimeDatabaseLoaderPlugin
    {
        private readonly ITranslator _translator;

        public const string TranslationKeyManicTimeDatabase = "ManicTime.Plugin.ManicTimeDatabase.Name";

        /// <summary>
        /// Every registration below uses this string as its key to tie the parts of this source
        /// type together.
        /// </summary>
        public const string SourceTypeName = "ManicTime/ManicTimeDatabase";

        public ManicTimeDatabaseLoaderPlugin(IServiceLocator serviceLocator, ITranslator translator,
            ISourceTypeRegistry sourceTypeRegistry, IObjectBuilder objectBuilder, IServiceRegistry serviceRegistry)
        {
            _translator = translator;
            serviceRegistry.RegisterInstance<ManicTimeDatabaseReader>();

            // One instance is registered twice, so the loader and updater for this source type are
            // the same object.
            var dayViewLoader = objectBuilder.Build<ManicTimeDatabaseDayViewLoader>();
            sourceTypeRegistry.RegisterDayViewLoader(SourceTypeName, dayViewLoader);
            sourceTypeRegistry.RegisterActivityFetcher(SourceTypeName, objectBuilder.Build<ManicTimeDatabaseActivityFetcher>());
            sourceTypeRegistry.RegisterDayViewUpdater(SourceTypeName, dayViewLoader);

            // A method group is passed, so the service locator is asked again each time the
            // factory runs.
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(SourceTypeName,
                serviceLocator.GetInstance<AddManicTimeDatabaseSourceTimelineViewModel>);

            // The name is given as a lambda, so its translation is looked up when the name is
            // read, not at registration.
            sourceTypeRegistry.RegisterSourceType(new SourceType(SourceTypeName, () => _translator.GetTranslation(TranslationKeyManicTimeDatabase))
                .WithHelpTopic(WebTopics.HelpAddManicTimeDatabaseTimeline)
                .WithIcon32Path("pack://application:,,,/ClientPlugins.Timelines.ManicTimeDatabase;component/Images/ManicTimeDatabase.png")
                .WithGetDescription(() => translator.GetTranslation("ManicTime.Plugin.ManicTimeDatabase.Description"))
            );
        }
    }
}
