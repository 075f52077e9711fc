/*
 * Wires server tags in when the plugin loads. It registers the instance updater and the server tag
 * source under its service id, then holds off the first sync until the tag source service reports
 * it is initialized.
 */
using Oblatix.ManicTime.Common.TagSources;
using Oblatix.ManicTime.Shared.Plugins;


namespace Oblatix.ManicTime.Common.Servers.ServerTags
{
    [Plugin]
    public class ServerTagsPlugin
    {
        private readonly ServerTagSourceInstanceUpdater _serverTagSourceInstanceUpdater;


        public ServerTagsPlugin(IServiceRegistry serviceRegistry, IEventHub eventHub, Shared.Ioc.IServiceLocator serviceLocator)
        {
            serviceRegistry.RegisterInstance<ServerTagSourceInstanceUpdater>();
            serviceLocator.GetInstance<TagSourceService>().RegisterTagSource("ManicTime.TagSource.ServerTags", serviceLocator.GetInstance<ServerTagSource>());
            _serverTagSourceInstanceUpdater = serviceLocator.GetInstance<ServerTagSourceInstanceUpdater>();
            eventHub.Subscribe<TagSourceServiceInitializedEvent>(_ => OnTagSourceServiceInitialized());
        }

        private void OnTagSourceServiceInitialized()
        {
            // The initial sync runs before subscribing, so resyncs from later server commits start
            // only after the startup one.
            _serverTagSourceInstanceUpdater.UpdateTagSourceInstances();
            _serverTagSourceInstanceUpdater.SubscribeToServerUpdateEvents();
        }
    }
}
