/*
 * Refreshes one instance's tags from a single server. It looks up the server by the configured id,
 * skips paused servers, fetches the tag combination list and writes the flattened tags into the
 * shared tag source cache. The ETag returned with each response is kept and sent with the next
 * request. Every outcome is reported through the event hub except a pause or a failed server
 * lookup.
 */
using System;
using System.Linq;
using Oblatix.ManicTime.Common.Servers.Resources;
using Oblatix.ManicTime.Common.Servers.Web;
using Oblatix.ManicTime.Common.TagSources;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Tags;

namespace Oblatix.ManicTime.Common.Servers.ServerTags
{
	public class ServerTagSourceInstance : BasicTagSourceInstance
	{
		private ServerTagSourceSettings _settings;
		private readonly ServerCache _serverCache;
		private readonly IWebClientService _webClientService;
		private readonly IEventHub _eventHub;
	    private string _cacheTimestamp;

	    public ServerTagSourceInstance(ServerTagSourceSettings settings, string cacheTimestamp, ServerCache serverCache, IWebClientService webClientService, IEventHub eventHub)
		{
			_settings = settings;
		    _cacheTimestamp = cacheTimestamp;
		    _serverCache = serverCache;
			_webClientService = webClientService;
			_eventHub = eventHub;
		}

	    protected override void Update()
		{
			Server server = null;

			try
			{
				// Single throws when no server, or more than one, has this id. In that case server
				// stays null, so the catch logs the id instead of a URL and publishes no event.
				server = _serverCache.GetAll().Single(s => s.ServerId == _settings.ServerId);

                if (server.IsPaused)
                {
                    return;
                }

				ServerResponse<TagCombinationListResource> result =
					_webClientService.GetTagCombinationList(server, _cacheTimestamp);

				if (result != null)
				{
					var items =
						(from tc in result.Resource.TagCombinations
						 select new TagSourceItem
							 {
								 Tags = TagUtil.GetAllSingleTagsInSingleCasingFromTagCombination(tc)
							 }).ToArray();

					string cacheTimestamp = result.Headers["ETag"];
					TagSourceCache.Update(InstanceId, items, cacheTimestamp, true);

				    // The timestamp is stored only after the cache update succeeds, so a failed
				    // write leaves the old timestamp for the next request.
				    _cacheTimestamp = cacheTimestamp;
				}

			    _eventHub.Publish(new ServerTagCacheUpdatedEvent(server, null));
			}
			catch (Exception exc)
			{
				ApplicationLog.WriteError("Error updating server tag cache for server {0}.",
				                          server == null ? _settings.ServerId.ToString() : server.Url);

			    if (server != null)
			    {
			        _eventHub.Publish(new ServerTagCacheUpdatedEvent(server, exc));
			    }

			    throw;
			}
		}

	    public override void UpdateSettings(ITagSourceSettings settings)
		{
			_settings = (ServerTagSourceSettings) settings;
		}
	}
}
