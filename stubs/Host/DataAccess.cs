// Stand-in for the client's data layer over its database (stand-in schema in Schema.sql, on
// SQLite through the SQL Server Compact stand-in): row types, queries, commands, row readers,
// entity translators and the connection helpers that the database reader calls.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlServerCe;
using System.IO;
using System.Linq;
using System.Reflection;
using Oblatix.ManicTime.Common.ActivityTimelines.Activities;
using Oblatix.ManicTime.Common.ActivityTimelines.DeletedEntities;
using Oblatix.ManicTime.Common.ActivityTimelines.Folders;
using Oblatix.ManicTime.Common.ActivityTimelines.GroupLists;
using Oblatix.ManicTime.Common.ActivityTimelines.Groups;
using Oblatix.ManicTime.Common.ActivityTimelines.Timelines;
using Oblatix.ManicTime.Common.DocumentDb;
using Oblatix.ManicTime.Plugins;
using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Plugins.Folders;
using Oblatix.ManicTime.Plugins.GroupLists;
using Oblatix.ManicTime.Plugins.Groups;
using Oblatix.ManicTime.Plugins.Timelines;
using Oblatix.ManicTime.Shared.Database;
using Oblatix.ManicTime.Shared.Xml;

namespace Oblatix.ManicTime.Shared
{
    public static class CollectionExtensions
    {
        public static void AddRange<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, IEnumerable<KeyValuePair<TKey, TValue>> items)
        {
            foreach (var item in items)
                dictionary.Add(item.Key, item.Value);
        }
    }
}

namespace Oblatix.ManicTime.Shared.Database
{
    public interface IDbConnectionPool
    {
        IDbConnection GetConnection();
        void ReleaseConnection(IDbConnection connection);
    }

    public static class DatabaseSchema
    {
        /// <summary>
        /// Creates the tables of Schema.sql, at the current schema version, in an empty database.
        /// </summary>
        public static void Create(IDbConnection connection)
        {
            string schema;
            using (var reader = new StreamReader(typeof(DatabaseSchema).Assembly.GetManifestResourceStream("Schema.sql")))
                schema = reader.ReadToEnd();
            using (var command = connection.CreateCommand())
            {
                command.CommandText = schema;
                command.ExecuteNonQuery();
            }
        }
    }

    /// <summary>
    /// Connections to the client's own database file, which is made at the current schema when it
    /// is new.
    /// </summary>
    public class ClientDatabaseConnectionPool : IDbConnectionPool
    {
        private readonly string _path;

        public ClientDatabaseConnectionPool(string path)
        {
            _path = path;
        }

        public IDbConnection GetConnection()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            var connection = new SqlCeConnection("Data Source=" + _path);
            connection.Open();
            if (connection.ExecuteScalar<int>("select count(*) from sqlite_master", new KeyValuePair<string, object>[0]) == 0)
                DatabaseSchema.Create(connection);
            return connection;
        }

        public void ReleaseConnection(IDbConnection connection)
        {
            connection.Dispose();
        }
    }

    public static class SqlCeDatabaseHelper
    {
        public static int GetCurrentDatabaseVersion(SqlCeConnection connection)
        {
            return connection.ExecuteScalar<int>("select Version from DatabaseVersion", new KeyValuePair<string, object>[0]);
        }
    }

    public static class DbCommandExtensions
    {
        public static void AddParameter(this IDbCommand command, string name, object value)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = "@" + name;
            parameter.Value = value ?? DBNull.Value;
            command.Parameters.Add(parameter);
        }

        /// <summary>
        /// The reader once for each row, while the command's connection is open.
        /// </summary>
        public static IEnumerable<IDataReader> Enumerate(this IDbCommand command)
        {
            using (var reader = command.ExecuteReader())
                while (reader.Read())
                    yield return reader;
        }

        public static T ExecuteScalar<T>(this IDbConnection connection, string sql, IEnumerable<KeyValuePair<string, object>> parameters)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                foreach (var parameter in parameters)
                    command.AddParameter(parameter.Key, parameter.Value);
                return (T)Convert.ChangeType(command.ExecuteScalar(), typeof(T));
            }
        }

        public static IDbCommand CreateCommand(string sql, params KeyValuePair<string, object>[] parameters)
        {
            var command = new SqlCeCommand(sql);
            foreach (var parameter in parameters)
                command.AddParameter(parameter.Key, parameter.Value);
            return command;
        }

        /// <summary>
        /// "Column in (@Column0, @Column1, ...)" with its parameters.
        /// </summary>
        public static string In(string column, IEnumerable<int> ids, List<KeyValuePair<string, object>> parameters)
        {
            var names = ids.Select((id, i) =>
            {
                parameters.Add(new KeyValuePair<string, object>(column + i, id));
                return "@" + column + i;
            }).ToArray();
            return names.Length == 0 ? "0 = 1" : column + " in (" + string.Join(", ", names) + ")";
        }
    }
}

namespace Oblatix.ManicTime.Common
{
    public class DatabaseSettings
    {
    }
}

namespace Oblatix.ManicTime.Common.DataAccess
{
    public interface IDatabaseManager
    {
        string CreateConnectionString(string path, string password);
    }

    public class DatabaseManager : IDatabaseManager
    {
        public string CreateConnectionString(string path, string password)
        {
            var builder = new DbConnectionStringBuilder { { "Data Source", path } };
            if (!string.IsNullOrEmpty(password))
                builder.Add("Password", password);
            return builder.ConnectionString;
        }
    }

    /// <summary>
    /// Reads a row into a new T, each property from the column of its name.
    /// </summary>
    public class GatewayConfiguration
    {
        public Func<IDataReader, int, T> GetRead<T>()
        {
            var properties = typeof(T).GetProperties().Where(p => p.CanWrite).ToArray();
            return (reader, offset) =>
            {
                var entity = Activator.CreateInstance<T>();
                for (var i = offset; i < reader.FieldCount; i++)
                {
                    var property = properties.FirstOrDefault(p => string.Equals(p.Name, reader.GetName(i), StringComparison.OrdinalIgnoreCase));
                    if (property == null || reader.IsDBNull(i))
                        continue;
                    var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                    property.SetValue(entity, Convert.ChangeType(reader.GetValue(i), type));
                }
                return entity;
            };
        }
    }

    /// <summary>
    /// The SQL of the activity timeline tables, with the query's values as parameters.
    /// </summary>
    public class SqlActivityTimelineCommands : IDbActivityCommands, IDbGroupCommands, IDbGroupListCommands, IDbFolderCommands,
        IDbDeletedEntityCommands, IDbTimelineCommands, IDbDocumentCommands
    {
        private const string TimeFormat = "yyyy-MM-dd HH:mm:ss";

        public IEnumerable<IDbCommand> SelectActivities(ActivityQuery query)
        {
            var parameters = new List<KeyValuePair<string, object>>();
            var where = new List<string>();
            if (query.TimelineIds != null)
                where.Add(DbCommandExtensions.In("TimelineId", query.TimelineIds, parameters));
            if (query.FromTime.HasValue)
            {
                where.Add("EndLocalTime > @FromTime");
                parameters.Add(new KeyValuePair<string, object>("FromTime", query.FromTime.Value.ToString(TimeFormat)));
            }
            if (query.ToTime.HasValue)
            {
                where.Add("StartLocalTime < @ToTime");
                parameters.Add(new KeyValuePair<string, object>("ToTime", query.ToTime.Value.ToString(TimeFormat)));
            }
            if (query.UpdatedAfter.HasValue)
            {
                where.Add("UpdatedTimestamp > @UpdatedAfter");
                parameters.Add(new KeyValuePair<string, object>("UpdatedAfter", query.UpdatedAfter.Value));
            }
            var sql = "select * from Activity" + (where.Count == 0 ? "" : " where " + string.Join(" and ", where)) +
                      (query.OrderByEndLocalDateDescending ? " order by EndLocalTime desc" : " order by StartLocalTime");
            yield return DbCommandExtensions.CreateCommand(sql, parameters.ToArray());
        }

        public IEnumerable<IDbCommand> SelectGroups(GroupQuery query)
        {
            var parameters = new List<KeyValuePair<string, object>>();
            yield return DbCommandExtensions.CreateCommand("select * from [Group] where " + DbCommandExtensions.In("GroupId", query.GroupIds, parameters), parameters.ToArray());
        }

        public IEnumerable<IDbCommand> SelectGroupLists(GroupListQuery query)
        {
            var parameters = new List<KeyValuePair<string, object>>();
            var where = query.GroupListIds == null ? "" : " where " + DbCommandExtensions.In("GroupListId", query.GroupListIds, parameters);
            yield return DbCommandExtensions.CreateCommand("select * from GroupList" + where, parameters.ToArray());
        }

        /// <summary>
        /// Null ids read the items of every group list.
        /// </summary>
        public IEnumerable<IDbCommand> SelectGroupListItems(int[] groupListIds)
        {
            var parameters = new List<KeyValuePair<string, object>>();
            var where = groupListIds == null ? "" : " where " + DbCommandExtensions.In("GroupListId", groupListIds, parameters);
            yield return DbCommandExtensions.CreateCommand("select * from GroupListItem" + where + " order by GroupListId, DisplayOrder", parameters.ToArray());
        }

        public IEnumerable<IDbCommand> SelectFolders(FolderQuery query)
        {
            var parameters = new List<KeyValuePair<string, object>>();
            yield return DbCommandExtensions.CreateCommand("select * from Folder where " + DbCommandExtensions.In("FolderId", query.FolderIds, parameters), parameters.ToArray());
        }

        public IDbCommand SelectDeletedEntities(DeletedEntityQuery query)
        {
            var parameters = new List<KeyValuePair<string, object>> { new KeyValuePair<string, object>("DeletedAfter", query.DeletedAfter) };
            return DbCommandExtensions.CreateCommand("select * from DeletedEntity where DeletedTimestamp > @DeletedAfter and " +
                                                     DbCommandExtensions.In("TimelineId", query.TimelineIds, parameters), parameters.ToArray());
        }

        /// <summary>
        /// Null ids read every timeline.
        /// </summary>
        public IDbCommand SelectTimelines(int[] timelineIds)
        {
            var parameters = new List<KeyValuePair<string, object>>();
            var where = timelineIds == null ? "" : " where " + DbCommandExtensions.In("TimelineId", timelineIds, parameters);
            return DbCommandExtensions.CreateCommand("select * from Timeline" + where, parameters.ToArray());
        }

        public IEnumerable<IDbCommand> SelectDocuments(string documentType)
        {
            yield return DbCommandExtensions.CreateCommand("select * from Document where DocumentType = @DocumentType",
                new KeyValuePair<string, object>("DocumentType", documentType));
        }
    }
}

namespace Oblatix.ManicTime.Plugins.Activities
{
    public class ActivityQuery
    {
        public int[] TimelineIds { get; private set; }
        public DateTime? FromTime { get; private set; }
        public DateTime? ToTime { get; private set; }
        public int? UpdatedAfter { get; private set; }
        public bool OrderByEndLocalDateDescending { get; private set; }

        public ActivityQuery WithTimelineIds(int[] timelineIds) { TimelineIds = timelineIds; return this; }
        public ActivityQuery WithFromTime(DateTime fromTime) { FromTime = fromTime; return this; }
        public ActivityQuery WithToTime(DateTime toTime) { ToTime = toTime; return this; }
        public ActivityQuery WithUpdatedAfter(int timestamp) { UpdatedAfter = timestamp; return this; }
        public ActivityQuery WithOrderByEndLocalDateDescending(bool descending) { OrderByEndLocalDateDescending = descending; return this; }

        /// <summary>
        /// From the start of the host's day number.
        /// </summary>
        public ActivityQuery WithFromDate(int day) { return WithFromTime(global::ManicTime.Client.DayStartShiftHelper.AsStartDateTime(day)); }

        /// <summary>
        /// To the end of the host's day number.
        /// </summary>
        public ActivityQuery WithToDate(int day) { return WithToTime(global::ManicTime.Client.DayStartShiftHelper.AsStartDateTime(day + 1)); }
    }
}

namespace Oblatix.ManicTime.Common.ActivityTimelines.Activities
{
    public static class ActivityTable
    {
        public class DbActivity
        {
            public int ActivityId { get; set; }
            public int TimelineId { get; set; }
            public string DisplayName { get; set; }
            public DateTime StartLocalTime { get; set; }
            public DateTime EndLocalTime { get; set; }
            public int? GroupId { get; set; }
            public int? GroupListId { get; set; }
            public string TextData { get; set; }
            public int UpdatedTimestamp { get; set; }
        }
    }

    public interface IDbActivityCommands
    {
        IEnumerable<IDbCommand> SelectActivities(ActivityQuery query);
    }

    public class ActivityRepositoryEntityTranslator
    {
        private readonly ITimelineEntityFactory _entityFactory;

        public ActivityRepositoryEntityTranslator(ITimelineEntityFactory entityFactory)
        {
            _entityFactory = entityFactory;
        }

        public Activity CreateActivity(ActivityTable.DbActivity dbActivity, Dictionary<int, Timeline> timelines,
            Dictionary<int, Group> groups, Dictionary<int, GroupList> groupLists)
        {
            var activity = _entityFactory.Create<Activity>(timelines[dbActivity.TimelineId]);
            activity.Timeline = timelines[dbActivity.TimelineId];
            activity.SourceId = dbActivity.ActivityId.ToString();
            activity.DisplayName = dbActivity.DisplayName;
            activity.StartTime = dbActivity.StartLocalTime;
            activity.EndTime = dbActivity.EndLocalTime;
            activity.AdditionalData = dbActivity.TextData;
            activity.Group = dbActivity.GroupId.HasValue ? groups[dbActivity.GroupId.Value] : null;
            activity.GroupList = dbActivity.GroupListId.HasValue ? groupLists[dbActivity.GroupListId.Value] : null;
            return activity;
        }
    }
}

namespace Oblatix.ManicTime.Common.ActivityTimelines.Groups
{
    public static class GroupTable
    {
        public class DbGroup
        {
            public int GroupId { get; set; }
            public int TimelineId { get; set; }
            public string DisplayName { get; set; }
            public int Color { get; set; }
            public int? FolderId { get; set; }
            public int UpdatedTimestamp { get; set; }
        }
    }

    public class GroupQuery
    {
        public int[] GroupIds { get; private set; }
        public GroupQuery WithGroupIds(int[] groupIds) { GroupIds = groupIds; return this; }
    }

    public interface IDbGroupCommands
    {
        IEnumerable<IDbCommand> SelectGroups(GroupQuery query);
    }

    public class GroupRepositoryEntityTranslator
    {
        private readonly ITimelineEntityFactory _entityFactory;

        public GroupRepositoryEntityTranslator(ITimelineEntityFactory entityFactory)
        {
            _entityFactory = entityFactory;
        }

        public Group CreateGroup(GroupTable.DbGroup dbGroup, Dictionary<int, Timeline> timelines, Dictionary<int, Folder> folders)
        {
            var group = _entityFactory.Create<Group>(timelines[dbGroup.TimelineId]);
            group.GroupId = dbGroup.GroupId;
            group.Timeline = timelines[dbGroup.TimelineId];
            group.SourceId = dbGroup.GroupId.ToString();
            group.DisplayName = dbGroup.DisplayName;
            group.Color = dbGroup.Color;
            group.Folder = dbGroup.FolderId.HasValue ? folders[dbGroup.FolderId.Value] : null;
            return group;
        }
    }
}

namespace Oblatix.ManicTime.Plugins.GroupLists
{
    public class GroupListQuery
    {
        public int[] GroupListIds { get; private set; }
        public GroupListQuery WithGroupListIds(int[] groupListIds) { GroupListIds = groupListIds; return this; }
    }
}

namespace Oblatix.ManicTime.Common.ActivityTimelines.GroupLists
{
    public static class GroupListTable
    {
        public class DbGroupList
        {
            public int GroupListId { get; set; }
            public int TimelineId { get; set; }
            public int UpdatedTimestamp { get; set; }
        }
    }

    public static class GroupListItemTable
    {
        public class DbGroupListItem
        {
            public int GroupListId { get; set; }
            public int GroupId { get; set; }
            public int DisplayOrder { get; set; }
        }
    }

    public interface IDbGroupListCommands
    {
        IEnumerable<IDbCommand> SelectGroupLists(GroupListQuery query);
        IEnumerable<IDbCommand> SelectGroupListItems(int[] groupListIds);
    }

    public class GroupListRepositoryEntityTranslator
    {
        public GroupList CreateGroupList(GroupListTable.DbGroupList dbGroupList, GroupListItemTable.DbGroupListItem[] dbItems,
            Dictionary<int, Timeline> timelines, Dictionary<int, Group> groups)
        {
            return new GroupList
            {
                GroupListId = dbGroupList.GroupListId,
                Timeline = timelines[dbGroupList.TimelineId],
                SourceId = dbGroupList.GroupListId.ToString(),
                Groups = (dbItems ?? new GroupListItemTable.DbGroupListItem[0]).Select(i => groups[i.GroupId]).ToArray()
            };
        }
    }
}

namespace Oblatix.ManicTime.Common.ActivityTimelines.Folders
{
    public static class FolderTable
    {
        public class DbFolder
        {
            public int FolderId { get; set; }
            public int TimelineId { get; set; }
            public string DisplayName { get; set; }
            public int UpdatedTimestamp { get; set; }
        }
    }

    public class FolderQuery
    {
        public int[] FolderIds { get; private set; }
        public FolderQuery WithFolderIds(int[] folderIds) { FolderIds = folderIds; return this; }
    }

    public interface IDbFolderCommands
    {
        IEnumerable<IDbCommand> SelectFolders(FolderQuery query);
    }

    public class FolderRepositoryEntityTranslator
    {
        public Folder CreateFolder(FolderTable.DbFolder dbFolder, Dictionary<int, Timeline> timelines)
        {
            return new Folder { FolderId = dbFolder.FolderId, SourceId = dbFolder.FolderId.ToString(), DisplayName = dbFolder.DisplayName };
        }
    }
}

namespace Oblatix.ManicTime.Common.ActivityTimelines.DeletedEntities
{
    public class DeletedEntity
    {
        public int EntityId { get; set; }
        public string EntityType { get; set; }
        public int TimelineId { get; set; }
    }

    public static class DeletedEntityTable
    {
        public class DbDeletedEntity
        {
            public int EntityId { get; set; }
            public string EntityType { get; set; }
            public int TimelineId { get; set; }
            public int DeletedTimestamp { get; set; }
        }
    }

    public class DeletedEntityQuery
    {
        public int[] TimelineIds { get; private set; }
        public int DeletedAfter { get; private set; }
        public DeletedEntityQuery WithTimelineIds(int[] timelineIds) { TimelineIds = timelineIds; return this; }
        public DeletedEntityQuery WithDeletedAfter(int timestamp) { DeletedAfter = timestamp; return this; }
    }

    public interface IDbDeletedEntityCommands
    {
        IDbCommand SelectDeletedEntities(DeletedEntityQuery query);
    }

    public class DeletedEntityRepositoryEntityTranslator
    {
        public DeletedEntity CreateDeletedEntity(DeletedEntityTable.DbDeletedEntity dbDeletedEntity)
        {
            return new DeletedEntity { EntityId = dbDeletedEntity.EntityId, EntityType = dbDeletedEntity.EntityType, TimelineId = dbDeletedEntity.TimelineId };
        }
    }
}

namespace Oblatix.ManicTime.Common.ActivityTimelines.Timelines
{
    public static class TimelineTable
    {
        public class DbTimeline
        {
            public int TimelineId { get; set; }
            public string TypeName { get; set; }
            public string DisplayName { get; set; }
            public bool IsLocal { get; set; }
        }
    }

    public interface IDbTimelineCommands
    {
        IDbCommand SelectTimelines(int[] timelineIds);
    }

    public class TimelineRepositoryEntityTranslator
    {
        public Timeline CreateTimeline(TimelineTable.DbTimeline dbTimeline)
        {
            return new Timeline(null, dbTimeline.TypeName, dbTimeline.TypeName, t => t.TypeName)
            {
                TimelineId = dbTimeline.TimelineId,
                DisplayName = dbTimeline.DisplayName,
                IsLocal = dbTimeline.IsLocal
            };
        }
    }
}

namespace Oblatix.ManicTime.Common.DocumentDb
{
    public static class DocumentTable
    {
        public class DbDocument
        {
            public int DocumentId { get; set; }
            public string DocumentType { get; set; }
            public string Data { get; set; }
        }
    }

    public interface IDbDocumentCommands
    {
        IEnumerable<IDbCommand> SelectDocuments(string documentType);
    }

    /// <summary>
    /// A document is its type's name and its XML.
    /// </summary>
    public class DocumentRepositoryEntityTranslator
    {
        public string DocumentType<T>()
        {
            return typeof(T).Name;
        }

        public T CreateDocument<T>(DocumentTable.DbDocument dbDocument)
        {
            return new MemoryXmlSerializer<T>().Deserialize(dbDocument.Data);
        }
    }
}

namespace Oblatix.ManicTime.Shared.ManicTimeGrammar
{
    /// <summary>
    /// Stand-in for the query grammar: a query is its words.
    /// </summary>
    public class MTGrammarWrapper
    {
        public string[] Parse(string query)
        {
            return (query ?? "").Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}

namespace Oblatix.ManicTime.Shared.ManicTimeGrammar.QueryEvaluation
{
    /// <summary>
    /// An activity matches when each of the query's words is in its display name, or in its
    /// additional data when that is asked for; case is ignored.
    /// </summary>
    public class QueryToActivityMatcher
    {
        private readonly string[] _words;

        public QueryToActivityMatcher(MTGrammarWrapper parser, string query)
        {
            _words = parser.Parse(query);
        }

        public bool IsSatisfiedBy(Activity activity, bool matchAdditionalData)
        {
            return _words.All(w => Contains(activity.DisplayName, w) || matchAdditionalData && Contains(activity.AdditionalData, w));
        }

        private static bool Contains(string text, string word)
        {
            return text != null && text.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
