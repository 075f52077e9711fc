// Stand-in for the client's plug-in registries, timeline model and entities: plain, keeping what
// the plug-ins register so that the example host can list it and call it.
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Shared.Xml;
using Oblatix.ManicTime.Client.Plugins;
using Oblatix.ManicTime.Client.Views.DayView;
using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Plugins.Folders;
using Oblatix.ManicTime.Plugins.Groups;
using Oblatix.ManicTime.Plugins.Timelines;
using Oblatix.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace Oblatix.ManicTime.Plugins
{
    /// <summary>
    /// Runs the work in the background.
    /// </summary>
    public static class Task
    {
        public static void RunNow(Action action)
        {
            System.Threading.Tasks.Task.Run(action);
        }
    }

    public interface ITranslator
    {
        string GetTranslation(string key);
    }

    /// <summary>
    /// Has no texts: answers each key with the key itself.
    /// </summary>
    public class Translator : ITranslator
    {
        public string GetTranslation(string key)
        {
            return key;
        }
    }

    public interface ITimelineEntityFactory
    {
        T Create<T>(Timeline timeline) where T : class;
    }

    /// <summary>
    /// Creates an entity through the factory registered for the timeline's type or generic type
    /// when that makes the asked kind, else the plain entity.
    /// </summary>
    public class TimelineEntityFactory : ITimelineEntityFactory
    {
        private readonly TimelineTypeRegistry _registry;

        public TimelineEntityFactory(TimelineTypeRegistry registry)
        {
            _registry = registry;
        }

        public T Create<T>(Timeline timeline) where T : class
        {
            foreach (var typeName in new[] { timeline.TypeName, timeline.GenericTypeName })
            {
                Func<object> factory;
                if (typeName != null && _registry.EntityFactories.TryGetValue(typeName, out factory))
                {
                    var entity = factory() as T;
                    if (entity != null)
                        return entity;
                }
            }
            return Activator.CreateInstance<T>();
        }
    }
}

namespace Oblatix.ManicTime.Common
{
    public interface ITimelineFactory
    {
        Timeline Create(string typeName, string genericTypeName);
    }

    /// <summary>
    /// Creates timelines through the factory registered for their type, else as a generic timeline.
    /// </summary>
    public class TimelineFactory : ITimelineFactory
    {
        private readonly TimelineTypeRegistry _registry;

        public TimelineFactory(TimelineTypeRegistry registry)
        {
            _registry = registry;
        }

        public Timeline Create(string typeName, string genericTypeName)
        {
            Func<Timeline> factory;
            return _registry.TimelineFactories.TryGetValue(typeName, out factory)
                ? factory()
                : new Timeline(_registry.TimelineTypes.FirstOrDefault(t => t.Name == typeName), typeName, genericTypeName, t => t.TypeName);
        }
    }
}

namespace Oblatix.ManicTime.Plugins.Timelines
{
    public class TimelineType
    {
        private readonly Func<string> _getDisplayName;

        public TimelineType(PluginSpec spec, string name, Func<string> getDisplayName)
        {
            Spec = spec;
            Name = name;
            _getDisplayName = getDisplayName;
        }

        public PluginSpec Spec { get; private set; }
        public string Name { get; private set; }
        public bool AllowMultipleInstances { get; private set; }

        public TimelineType WithAllowMultipleInstances(bool allowMultipleInstances)
        {
            AllowMultipleInstances = allowMultipleInstances;
            return this;
        }

        public string GetDefaultDisplayName()
        {
            return _getDisplayName();
        }
    }

    public class Timeline
    {
        private readonly Func<Timeline, string> _getDefaultDisplayName;
        private string _displayName;

        public Timeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
        {
            TimelineType = timelineType;
            TypeName = typeName;
            GenericTypeName = genericTypeName;
            _getDefaultDisplayName = getDefaultDisplayName;
        }

        public TimelineType TimelineType { get; private set; }
        public int TimelineId { get; set; }
        public bool IsLocal { get; set; }
        public string TypeName { get; private set; }
        public string GenericTypeName { get; private set; }
        public string SourceTypeName { get; set; }
        public string SourceAddress { get; set; }
        public TimeSpan UpdateInterval { get; set; }
        public virtual string TextData { get; set; }

        public string DisplayName
        {
            get { return _displayName ?? _getDefaultDisplayName(this); }
            set { _displayName = value; }
        }

        public static T GetTextData<T>(Timeline timeline) where T : class, new()
        {
            return new TextDataSerializer<T> { TextData = timeline.TextData }.Data;
        }
    }

    /// <summary>
    /// Holds a timeline's text data as an object of T, stored as XML.
    /// </summary>
    public class TextDataSerializer<T> where T : class, new()
    {
        private readonly MemoryXmlSerializer<T> _serializer = new MemoryXmlSerializer<T>();
        private T _data;

        public T Data
        {
            get { return _data ?? (_data = new T()); }
        }

        public string TextData
        {
            get { return _serializer.Serialize(Data); }
            set { _data = string.IsNullOrEmpty(value) ? new T() : _serializer.Deserialize(value); }
        }

        public void SetValue(Func<bool> isEqual, Action setValue)
        {
            if (!isEqual())
                setValue();
        }
    }

    public interface ITimelineTypeRegistry
    {
        void RegisterTimeline(TimelineType timelineType);
        void RegisterTimelineFactory(string typeName, Func<Timeline> factory);
        void RegisterTimelineEntityFactory(string typeName, Func<object> factory);
    }

    public class TimelineTypeRegistry : ITimelineTypeRegistry
    {
        public List<TimelineType> TimelineTypes { get; } = new List<TimelineType>();
        public Dictionary<string, Func<Timeline>> TimelineFactories { get; } = new Dictionary<string, Func<Timeline>>();
        public Dictionary<string, Func<object>> EntityFactories { get; } = new Dictionary<string, Func<object>>();

        public void RegisterTimeline(TimelineType timelineType)
        {
            TimelineTypes.Add(timelineType);
        }

        public void RegisterTimelineFactory(string typeName, Func<Timeline> factory)
        {
            TimelineFactories[typeName] = factory;
        }

        public void RegisterTimelineEntityFactory(string typeName, Func<object> factory)
        {
            EntityFactories[typeName] = factory;
        }
    }
}

namespace Oblatix.ManicTime.Plugins.Groups
{
    using Oblatix.ManicTime.Common.Core.Activities;

    public class Group : ICanSetDisplayKey
    {
        public int GroupId { get; set; }
        public Oblatix.ManicTime.Plugins.Timelines.Timeline Timeline { get; set; }
        public string SourceId { get; set; }
        public Oblatix.ManicTime.Plugins.Folders.Folder Folder { get; set; }
        public string DisplayKey { get; private set; }
        public string DisplayName { get; set; }
        public int Color { get; set; }
        public byte[] Icon16 { get; set; }

        public void SetDisplayKey(string displayKey)
        {
            DisplayKey = displayKey;
        }
    }
}

namespace Oblatix.ManicTime.Plugins.Folders
{
    public class Folder
    {
        public int FolderId { get; set; }
        public string SourceId { get; set; }
        public string DisplayName { get; set; }
    }
}

namespace Oblatix.ManicTime.Plugins.GroupLists
{
    using Oblatix.ManicTime.Plugins.Groups;
    using Oblatix.ManicTime.Plugins.Timelines;

    public class GroupList : System.Collections.Generic.IEnumerable<Group>
    {
        public int GroupListId { get; set; }
        public string SourceId { get; set; }
        public Group[] Groups { get; set; }
        public Timeline Timeline { get; set; }

        public System.Collections.Generic.IEnumerator<Group> GetEnumerator()
        {
            return ((System.Collections.Generic.IEnumerable<Group>)Groups).GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}

namespace Oblatix.ManicTime.Plugins.Activities
{
    using Oblatix.ManicTime.Plugins.GroupLists;

    public class Activity
    {
        public string SourceId { get; set; }
        public string DisplayName { get; set; }
        public Timeline Timeline { get; set; }
        public Group Group { get; set; }
        public GroupList GroupList { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public string AdditionalData { get; set; }
        public bool IsSingleDayActivity { get; set; }
    }
}

namespace Oblatix.ManicTime.Common.Plugins.Timelines.Generic.GenericSingleGroup
{
    using Oblatix.ManicTime.Common.Core.Activities;

    public class GenericSingleGroupActivity : Activity, ICanSetIsActive
    {
        public const string EntityTypeName = "ManicTime/Generic/Group";

        public bool IsActive { get; private set; } = true;

        public void SetIsActive(bool isActive)
        {
            IsActive = isActive;
        }
    }
}

namespace Oblatix.ManicTime.Common.Servers.Repositories
{
    public interface IPasswordEncryptor
    {
        string Encrypt(string password);
        string Decrypt(string encryptedPassword);
    }

    /// <summary>
    /// Plain: the password's UTF-8 bytes in Base64.
    /// </summary>
    public class PasswordEncryptor : IPasswordEncryptor
    {
        public string Encrypt(string password)
        {
            return password == null ? null : Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(password));
        }

        public string Decrypt(string encryptedPassword)
        {
            return encryptedPassword == null ? null : System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(encryptedPassword));
        }
    }
}

namespace Oblatix.ManicTime.Client.Views.DayView
{
    using Oblatix.ManicTime.Common.ActivityTimelines.DeletedEntities;

    public class DayViewLoadResult
    {
        public DayViewLoadResult(Activity[] activities = null, Folder[] folders = null, object timestamp = null, DeletedEntity[] deletedEntities = null)
        {
            Activities = activities ?? new Activity[0];
            Folders = folders ?? new Folder[0];
            Timestamp = timestamp;
            DeletedEntities = deletedEntities ?? new DeletedEntity[0];
        }

        public DeletedEntity[] DeletedEntities { get; private set; }

        public Activity[] Activities { get; private set; }
        public Folder[] Folders { get; private set; }
        public object Timestamp { get; private set; }
    }

    public interface IDayViewLoader
    {
        void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete);
    }

    public interface IDayViewUpdater
    {
        void BeginUpdate(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onUpdateComplete);
    }
}

namespace Oblatix.ManicTime.Client.Plugins
{
    public interface IActivityFetcher
    {
        IEnumerable<Activity> Enumerate(Timeline[] timelines, int startDate, int endDate, string query, bool matchAdditionalData);
    }
}

namespace Oblatix.ManicTime.Client.ActivityTimelines
{
    public class SourceType
    {
        private readonly Func<string> _getDisplayName;

        public SourceType(string name, Func<string> getDisplayName, int? forceHelpVisibilityOrder = null)
        {
            Name = name;
            _getDisplayName = getDisplayName;
            ForceHelpVisibilityOrder = forceHelpVisibilityOrder;
        }

        public string Name { get; private set; }
        public string DisplayName { get { return _getDisplayName(); } }
        public int? ForceHelpVisibilityOrder { get; private set; }
        public string HelpTopic { get; private set; }
        public string Icon32Path { get; private set; }
        public Func<string> GetDescription { get; private set; }

        public SourceType WithHelpTopic(string helpTopic)
        {
            HelpTopic = helpTopic;
            return this;
        }

        public SourceType WithIcon32Path(string icon32Path)
        {
            Icon32Path = icon32Path;
            return this;
        }

        public SourceType WithGetDescription(Func<string> getDescription)
        {
            GetDescription = getDescription;
            return this;
        }
    }

    public interface ISourceTypeRegistry
    {
        void RegisterSourceType(SourceType sourceType);
        void RegisterDayViewLoader(string sourceTypeName, IDayViewLoader loader);
        void RegisterDayViewUpdater(string sourceTypeName, IDayViewUpdater updater);
        void RegisterActivityFetcher(string sourceTypeName, IActivityFetcher fetcher);
        void RegisterAddTimelineViewModelFactory(string sourceTypeName, Func<object> factory);
    }

    public class SourceTypeRegistry : ISourceTypeRegistry
    {
        public List<SourceType> SourceTypes { get; } = new List<SourceType>();
        public Dictionary<string, IDayViewLoader> DayViewLoaders { get; } = new Dictionary<string, IDayViewLoader>();
        public Dictionary<string, IDayViewUpdater> DayViewUpdaters { get; } = new Dictionary<string, IDayViewUpdater>();
        public Dictionary<string, IActivityFetcher> ActivityFetchers { get; } = new Dictionary<string, IActivityFetcher>();
        public Dictionary<string, Func<object>> AddTimelineViewModelFactories { get; } = new Dictionary<string, Func<object>>();

        public void RegisterSourceType(SourceType sourceType)
        {
            SourceTypes.Add(sourceType);
        }

        public void RegisterDayViewLoader(string sourceTypeName, IDayViewLoader loader)
        {
            DayViewLoaders[sourceTypeName] = loader;
        }

        public void RegisterDayViewUpdater(string sourceTypeName, IDayViewUpdater updater)
        {
            DayViewUpdaters[sourceTypeName] = updater;
        }

        public void RegisterActivityFetcher(string sourceTypeName, IActivityFetcher fetcher)
        {
            ActivityFetchers[sourceTypeName] = fetcher;
        }

        public void RegisterAddTimelineViewModelFactory(string sourceTypeName, Func<object> factory)
        {
            AddTimelineViewModelFactories[sourceTypeName] = factory;
        }
    }
}

namespace Oblatix.ManicTime.Client.Main.Plugins
{
    public enum TimelineCommandLocation
    {
        Principal,
        ActivityView,
        Detail,
        Browser,
        SummaryView,
        Focus,
        Timeline
    }

    public interface IDayCommandRegistry
    {
        void RegisterCommand<T>(TimelineCommandLocation location, int? order);
    }

    public interface IDayToolbarRegistry
    {
        void RegisterToolbarGroup<T>(int order);
        void RegisterToolbarCommand<T>(string groupName, int order);
    }

    public class DayCommandRegistry : IDayCommandRegistry
    {
        public List<Tuple<Type, TimelineCommandLocation, int?>> Commands { get; } = new List<Tuple<Type, TimelineCommandLocation, int?>>();

        public void RegisterCommand<T>(TimelineCommandLocation location, int? order)
        {
            Commands.Add(Tuple.Create(typeof(T), location, order));
        }
    }

    /// <summary>
    /// Keeps the toolbar's groups (no group name) and commands (with the group they go in).
    /// </summary>
    public class DayToolbarRegistry : IDayToolbarRegistry
    {
        public List<Tuple<Type, string, int>> Entries { get; } = new List<Tuple<Type, string, int>>();

        public void RegisterToolbarGroup<T>(int order)
        {
            Entries.Add(Tuple.Create(typeof(T), (string)null, order));
        }

        public void RegisterToolbarCommand<T>(string groupName, int order)
        {
            Entries.Add(Tuple.Create(typeof(T), groupName, order));
        }
    }
}

namespace Oblatix.ManicTime.Shared.Plugins.ServiceProviders.Manager
{
    public class PluginSpec
    {
        public PluginSpec(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }
}
