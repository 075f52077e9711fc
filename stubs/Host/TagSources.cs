// Stand-in for the client's tag source service and cache, and its servers: tag sources and their
// instances, the calls into each ITagSource, and the web client that reads a server's tag
// combinations with If-None-Match.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Common.Servers.Resources;
using Oblatix.ManicTime.Common.Servers.Web;

namespace Oblatix.ManicTime.Common.TagSources
{
    public interface ITagSourceSettings
    {
    }

    public class TagSourceItem
    {
        public string[] Tags { get; set; }
        public string Notes { get; set; }
    }

    public class TagSourceItemWithUpdatedTimestamp : TagSourceItem
    {
        public int? UpdatedTimestamp { get; set; }
    }

    public interface ITagSource
    {
        void InstanceLoaded(int instanceId, ITagSourceSettings settings, string cacheTimestamp);
        void InstanceAdded(int instanceId, ITagSourceSettings settings);
        void InstanceUpdated(int instanceId, ITagSourceSettings settings);
        void InstanceRemoved(int instanceId);
        Task RefreshAsync(int instanceId);
    }

    public interface ITagSourceCache
    {
        void Update(int instanceId, TagSourceItem[] items, string cacheTimestamp, bool isServerSource);
        TagSourceItem[] Get(int instanceId);
        void Remove(int instanceId);
    }

    /// <summary>
    /// What the tag editor offers: the items of each instance as last updated.
    /// </summary>
    public class TagSourceCache : ITagSourceCache
    {
        private readonly Dictionary<int, TagSourceItem[]> _items = new Dictionary<int, TagSourceItem[]>();

        public void Update(int instanceId, TagSourceItem[] items, string cacheTimestamp, bool isServerSource)
        {
            lock (_items)
                _items[instanceId] = items;
        }

        public TagSourceItem[] Get(int instanceId)
        {
            lock (_items)
                return _items.TryGetValue(instanceId, out var items) ? items : null;
        }

        public void Remove(int instanceId)
        {
            lock (_items)
                _items.Remove(instanceId);
        }
    }

    public class TagSourceServiceInfo
    {
        public string Id { get; set; }
    }

    public class TagSource
    {
        public TagSource(string id, ITagSource implementation)
        {
            ServiceInfo = new TagSourceServiceInfo { Id = id };
            Implementation = implementation;
        }

        public TagSourceServiceInfo ServiceInfo { get; private set; }
        public ITagSource Implementation { get; private set; }
    }

    public class TagSourceInstance
    {
        public TagSourceInstance(int id, TagSource tagSource, string name, string cacheTimestamp, bool isApprovedTagSource, ITagSourceSettings settings,
            DateTime? lastSuccessUpdateTime, DateTime? lastUpdateTime, string lastUpdateError)
        {
            Id = id;
            TagSource = tagSource;
            Name = name;
            CacheTimestamp = cacheTimestamp;
            IsApprovedTagSource = isApprovedTagSource;
            Settings = settings;
            LastSuccessUpdateTime = lastSuccessUpdateTime;
            LastUpdateTime = lastUpdateTime;
            LastUpdateError = lastUpdateError;
        }

        public static TagSourceInstance CreateNew(TagSource tagSource, string name, string cacheTimestamp, bool isApprovedTagSource, ITagSourceSettings settings)
        {
            return new TagSourceInstance(0, tagSource, name, cacheTimestamp, isApprovedTagSource, settings, null, null, null);
        }

        public int Id { get; internal set; }
        public TagSource TagSource { get; private set; }
        public string Name { get; private set; }
        public string CacheTimestamp { get; private set; }
        public bool IsApprovedTagSource { get; private set; }
        public ITagSourceSettings Settings { get; private set; }
        public DateTime? LastSuccessUpdateTime { get; private set; }
        public DateTime? LastUpdateTime { get; private set; }
        public string LastUpdateError { get; private set; }
    }

    public class TagSourceServiceInitializedEvent
    {
        public TagSourceServiceInitializedEvent(TagSourceInstance[] tagSourceInstances)
        {
            TagSourceInstances = tagSourceInstances;
        }

        public TagSourceInstance[] TagSourceInstances { get; private set; }
    }

    /// <summary>
    /// Keeps the registered tag sources and their instances, tells each source of its instances,
    /// and reports when it has started with the instances it loaded.
    /// </summary>
    public class TagSourceService
    {
        private readonly IEventHub _eventHub;
        private readonly ITagSourceCache _tagSourceCache;
        private readonly List<TagSource> _tagSources = new List<TagSource>();
        private readonly List<TagSourceInstance> _instances = new List<TagSourceInstance>();
        private int _lastInstanceId;

        public TagSourceService(IEventHub eventHub, ITagSourceCache tagSourceCache)
        {
            _eventHub = eventHub;
            _tagSourceCache = tagSourceCache;
        }

        public void RegisterTagSource(string id, ITagSource tagSource)
        {
            lock (_tagSources)
                _tagSources.Add(new TagSource(id, tagSource));
        }

        public TagSource[] GetTagSources()
        {
            lock (_tagSources)
                return _tagSources.ToArray();
        }

        public TagSourceInstance[] GetTagSourceInstances()
        {
            lock (_instances)
                return _instances.ToArray();
        }

        /// <summary>
        /// Loads the given instances into their sources and publishes the initialized event.
        /// </summary>
        public void Start(params TagSourceInstance[] loadedInstances)
        {
            foreach (var instance in loadedInstances)
            {
                lock (_instances)
                {
                    _instances.Add(instance);
                    _lastInstanceId = Math.Max(_lastInstanceId, instance.Id);
                }
                instance.TagSource?.Implementation.InstanceLoaded(instance.Id, instance.Settings, instance.CacheTimestamp);
            }
            _eventHub.Publish(new TagSourceServiceInitializedEvent(loadedInstances));
        }

        /// <summary>
        /// An instance with id 0 is added under a new id; another replaces the instance of its id.
        /// </summary>
        public void SaveTagSourceInstance(TagSourceInstance instance)
        {
            bool isNew;
            lock (_instances)
            {
                isNew = instance.Id == 0;
                if (isNew)
                    instance.Id = ++_lastInstanceId;
                else
                    _instances.RemoveAll(i => i.Id == instance.Id);
                _instances.Add(instance);
            }
            if (isNew)
                instance.TagSource?.Implementation.InstanceAdded(instance.Id, instance.Settings);
            else
                instance.TagSource?.Implementation.InstanceUpdated(instance.Id, instance.Settings);
        }

        public void RemoveTagSourceInstance(int instanceId)
        {
            TagSourceInstance instance;
            lock (_instances)
            {
                instance = _instances.Single(i => i.Id == instanceId);
                _instances.Remove(instance);
            }
            instance.TagSource?.Implementation.InstanceRemoved(instanceId);
            _tagSourceCache.Remove(instanceId);
        }
    }

    /// <summary>
    /// A tag source whose instances each update the cache on their own.
    /// </summary>
    public abstract class BasicTagSource : ITagSource
    {
        private readonly Dictionary<int, BasicTagSourceInstance> _instances = new Dictionary<int, BasicTagSourceInstance>();

        protected BasicTagSource(ITagSourceCache tagSourceCache)
        {
            TagSourceCache = tagSourceCache;
        }

        protected ITagSourceCache TagSourceCache { get; private set; }

        protected abstract BasicTagSourceInstance CreateServerTagSourceInstance(ITagSourceSettings settings, string cacheTimestamp);

        public void InstanceLoaded(int instanceId, ITagSourceSettings settings, string cacheTimestamp)
        {
            var instance = CreateServerTagSourceInstance(settings, cacheTimestamp);
            instance.InstanceId = instanceId;
            instance.TagSourceCache = TagSourceCache;
            lock (_instances)
                _instances[instanceId] = instance;
            RefreshAsync(instanceId);
        }

        public void InstanceAdded(int instanceId, ITagSourceSettings settings)
        {
            InstanceLoaded(instanceId, settings, null);
        }

        public void InstanceUpdated(int instanceId, ITagSourceSettings settings)
        {
            lock (_instances)
                _instances[instanceId].UpdateSettings(settings);
            RefreshAsync(instanceId);
        }

        public void InstanceRemoved(int instanceId)
        {
            lock (_instances)
                _instances.Remove(instanceId);
        }

        public Task RefreshAsync(int instanceId)
        {
            BasicTagSourceInstance instance;
            lock (_instances)
                _instances.TryGetValue(instanceId, out instance);
            return instance == null ? Task.FromResult(0) : Task.Run(() => instance.RunUpdate());
        }
    }

    public abstract class BasicTagSourceInstance
    {
        public int InstanceId { get; internal set; }
        public ITagSourceCache TagSourceCache { get; internal set; }
        public Exception LastUpdateError { get; private set; }

        protected abstract void Update();

        public abstract void UpdateSettings(ITagSourceSettings settings);

        /// <summary>
        /// Keeps the failure of the last update.
        /// </summary>
        internal void RunUpdate()
        {
            try
            {
                Update();
                LastUpdateError = null;
            }
            catch (Exception ex)
            {
                LastUpdateError = ex;
            }
        }
    }
}

namespace Oblatix.ManicTime.Common.Servers
{
    public enum ApproveServerTagsType
    {
        NotApproved,
        Approved
    }

    public class Server
    {
        public int ServerId { get; set; }
        public string Url { get; set; }
        public bool IsPaused { get; set; }
        public bool SyncTagsFromServer { get; set; }
        public ApproveServerTagsType ApproveServerTagsType { get; set; }
    }

    public class ServerUpdateCommitedEvent
    {
    }

    public class ServerTagCacheUpdatedEvent
    {
        public ServerTagCacheUpdatedEvent(Server server, Exception error)
        {
            Server = server;
            Error = error;
        }

        public Server Server { get; private set; }
        public Exception Error { get; private set; }
    }

    public class ServerCache
    {
        private readonly Repositories.IServerRepository _serverRepository;

        public ServerCache(Repositories.IServerRepository serverRepository)
        {
            _serverRepository = serverRepository;
        }

        public Server[] GetAll()
        {
            return _serverRepository.GetAll();
        }
    }

    public interface IWebClientService
    {
        ServerResponse<TagCombinationListResource> GetTagCombinationList(Server server, string eTag);
    }

    /// <summary>
    /// GET {server}/api/tagcombinations with If-None-Match; null when the server answers that
    /// nothing changed (304).
    /// </summary>
    public class WebClientService : IWebClientService
    {
        public ServerResponse<TagCombinationListResource> GetTagCombinationList(Server server, string eTag)
        {
            var request = (HttpWebRequest)WebRequest.Create(server.Url.TrimEnd('/') + "/api/tagcombinations");
            if (eTag != null)
                request.Headers[HttpRequestHeader.IfNoneMatch] = eTag;
            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    var json = JObject.Parse(reader.ReadToEnd());
                    return new ServerResponse<TagCombinationListResource>
                    {
                        Resource = new TagCombinationListResource { TagCombinations = json["tagCombinations"].Select(t => (string)t).ToArray() },
                        Headers = response.Headers
                    };
                }
            }
            catch (WebException ex) when ((ex.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.NotModified)
            {
                return null;
            }
        }
    }
}

namespace Oblatix.ManicTime.Common.Servers.Repositories
{
    public interface IServerRepository
    {
        Server[] GetAll();
    }

    /// <summary>
    /// The servers that the host was given.
    /// </summary>
    public class ServerRepository : IServerRepository
    {
        public List<Server> Servers { get; } = new List<Server>();

        public Server[] GetAll()
        {
            lock (Servers)
                return Servers.ToArray();
        }
    }
}

namespace Oblatix.ManicTime.Common.Servers.Resources
{
    public class TagCombinationListResource
    {
        public string[] TagCombinations { get; set; }
    }
}

namespace Oblatix.ManicTime.Common.Servers.Web
{
    public class ServerResponse<T>
    {
        public T Resource { get; set; }
        public WebHeaderCollection Headers { get; set; }
    }
}

namespace Oblatix.ManicTime.Common.Messaging.Messages
{
    public class ServerUpdateCommitedMessage
    {
    }
}

namespace Oblatix.ManicTime.Shared.Tags
{
    public static class TagUtil
    {
        /// <summary>
        /// "Acme, billable, Billable" gives Acme and billable: each tag once, in its first casing.
        /// </summary>
        public static string[] GetAllSingleTagsInSingleCasingFromTagCombination(string tagCombination)
        {
            return tagCombination.Split(',').Select(t => t.Trim()).Where(t => t != "")
                .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }
    }
}
