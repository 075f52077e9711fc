/*
 * Gives each server tag source instance the shared web client, server cache and event hub, while
 * the base class supplies the tag source cache.
 */
using Oblatix.ManicTime.Common.TagSources;

namespace Oblatix.ManicTime.Common.Servers.ServerTags
{
    public class ServerTagSource : BasicTagSource
    {
        private readonly IWebClientService _webClientService;
        private readonly ServerCache _serverCache;
        private readonly IEventHub _eventHub;

        public ServerTagSource(ITagSourceCache tagSourceCache, IWebClientService webClientService, ServerCache serverCache, IEventHub eventHub) 
            : base(tagSourceCache)
        {
            _webClientService = webClientService;
            _serverCache = serverCache;
            _eventHub = eventHub;
        }

        protected override BasicTagSourceInstance CreateServerTagSourceInstance(ITagSourceSettings settings, string cacheTimestamp)
        {
            // The cast throws if the settings are of any other type.
            var serverTagSourceSettings = (ServerTagSourceSettings) settings;
            return new ServerTagSourceInstance(serverTagSourceSettings, cacheTimestamp, _serverCache, _webClientService, _eventHub);
        }
    }
}
