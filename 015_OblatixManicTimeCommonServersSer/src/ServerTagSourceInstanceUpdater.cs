/*
 * Keeps the server tag source instances in step with the server list. It reads the current
 * instances of the server tags source and the servers with tag syncing on, saves new or changed
 * instances and removes those with no matching server. Runs are serialized by a lock because they
 * are triggered both at startup and from server update events.
 */
using System.Linq;
using Oblatix.ManicTime.Common.Messaging.Messages;
using Oblatix.ManicTime.Common.Servers.Repositories;
using Oblatix.ManicTime.Common.TagSources;


namespace Oblatix.ManicTime.Common.Servers.ServerTags
{
    public class ServerTagSourceInstanceUpdater
    {
        private readonly IEventHub _eventHub;
        private readonly TagSourceService _tagSourceService;
        private readonly IServerRepository _serverRepository;
        private readonly object _syncRoot = new object();


        public ServerTagSourceInstanceUpdater(IEventHub eventHub, TagSourceService tagSourceService, IServerRepository serverRepository)
        {
            _eventHub = eventHub;
            _tagSourceService = tagSourceService;
            _serverRepository = serverRepository;
        }

        public void SubscribeToServerUpdateEvents()
        {
            _eventHub.Subscribe<ServerUpdateCommitedEvent>(_ => UpdateTagSourceInstances());
            _eventHub.Subscribe<ServerUpdateCommitedMessage>(_ => UpdateTagSourceInstances());
        }

        public void UpdateTagSourceInstances()
        {
            lock (_syncRoot)
            {
                // Instances are picked by the tag source's service id, and entries without a tag
                // source are skipped. The casts of Settings below rely on this filter.
                TagSourceInstance[] serverTagSourceInstances = _tagSourceService.GetTagSourceInstances().Where(i => i.TagSource != null && i.TagSource.ServiceInfo.Id == "ManicTime.TagSource.ServerTags").ToArray();
                // Servers with tag syncing off drop out here, so DeleteTagSourceInstances removes
                // their instances.
                Server[] servers = _serverRepository.GetAll().Where(s => s.SyncTagsFromServer).ToArray();

                CreateOrUpdateTagSourceInstances(serverTagSourceInstances, servers);
                DeleteTagSourceInstances(serverTagSourceInstances, servers);
            }
        }

        private void CreateOrUpdateTagSourceInstances(TagSourceInstance[] serverTagSourceInstances, System.Collections.Generic.IEnumerable<Server> servers)
        {
            TagSource serverTagsTagSource = _tagSourceService.GetTagSources().Single(ts => ts.ServiceInfo.Id == "ManicTime.TagSource.ServerTags");

            foreach (Server server in servers)
            {
                // SingleOrDefault throws if two instances point at the same server id.
                TagSourceInstance tagSourceInstance = serverTagSourceInstances.SingleOrDefault(i => ((ServerTagSourceSettings)i.Settings).ServerId == server.ServerId);

                string name = server.Url;
                var isApprovedTagSource = server.ApproveServerTagsType != ApproveServerTagsType.NotApproved;

                // An instance is rebuilt only when it is missing or when its URL name or approval
                // flag changed. An unchanged instance is not saved again.
                if (tagSourceInstance == null || tagSourceInstance.Name != name || tagSourceInstance.IsApprovedTagSource != isApprovedTagSource)
                {
                    // The rebuild keeps the old Id, or 0 for a new instance. It also carries over
                    // the last success time, last update time and last error, so the rebuilt
                    // instance keeps its update history.
                    tagSourceInstance = new TagSourceInstance(tagSourceInstance == null ? 0 : tagSourceInstance.Id, serverTagsTagSource, name, null, isApprovedTagSource, new ServerTagSourceSettings { ServerId = server.ServerId }, tagSourceInstance?.LastSuccessUpdateTime, tagSourceInstance?.LastUpdateTime, tagSourceInstance?.LastUpdateError);
                    _tagSourceService.SaveTagSourceInstance(tagSourceInstance);
                }
            }
        }

        private void DeleteTagSourceInstances(System.Collections.Generic.IEnumerable<TagSourceInstance> serverTagSourceInstances, Server[] servers)
        {
            foreach (TagSourceInstance tagSourceInstance in serverTagSourceInstances)
            {
                if (servers.SingleOrDefault(s => s.ServerId == ((ServerTagSourceSettings)tagSourceInstance.Settings).ServerId) == null)
                {
                    _tagSourceService.RemoveTagSourceInstance(tagSourceInstance.Id);
                }
            }
        }
    }
}
