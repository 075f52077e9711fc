/*
 * Reads entities from a SQL Server Compact database file and turns raw rows into Activity,
 * GroupList, Group, Folder, DeletedEntity, Timeline and DatabaseSettings objects. OpenConnection
 * comes first: it opens the file and rejects it unless its schema version equals the version read
 * once from the pooled connection. The Get methods then follow a dependency chain. Activities pull
 * in groups and group lists, group lists pull in groups, and groups pull in folders. Each step
 * adds to caller-supplied dictionaries only the ids not yet present, so those dictionaries act as
 * caches shared across calls. All row reading goes through Enumerate.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlServerCe;
using System.Linq;
using Oblatix.ManicTime.Common;
using Oblatix.ManicTime.Common.ActivityTimelines.Activities;
using Oblatix.ManicTime.Common.ActivityTimelines.DeletedEntities;
using Oblatix.ManicTime.Common.ActivityTimelines.Folders;
using Oblatix.ManicTime.Common.ActivityTimelines.GroupLists;
using Oblatix.ManicTime.Common.ActivityTimelines.Groups;
using Oblatix.ManicTime.Common.ActivityTimelines.Timelines;
using Oblatix.ManicTime.Common.DataAccess;
using Oblatix.ManicTime.Common.DocumentDb;
using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Plugins.Folders;
using Oblatix.ManicTime.Plugins.Groups;
using Oblatix.ManicTime.Plugins.GroupLists;
using Oblatix.ManicTime.Plugins.Timelines;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Database;
using Oblatix.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.ManicTimeDatabase
{
    public class ManicTimeDatabaseReader
    {
        private readonly IDatabaseManager _databaseManager;
        private readonly GatewayConfiguration _configuration;
        private readonly IDbActivityCommands _activityCommands;
        private readonly ActivityRepositoryEntityTranslator _activityEntityTranslator;
        private readonly IDbGroupListCommands _groupListCommands;
        private readonly GroupListRepositoryEntityTranslator _groupListEntityTranslator;
        private readonly IDbGroupCommands _groupCommands;
        private readonly GroupRepositoryEntityTranslator _groupEntityTranslator;
        private readonly IDbFolderCommands _folderCommands;
        private readonly FolderRepositoryEntityTranslator _folderEntityTranslator;
        private readonly IDbDeletedEntityCommands _deletedEntityCommands;
        private readonly DeletedEntityRepositoryEntityTranslator _deletedEntityTranslator;
        private readonly IDbTimelineCommands _timelineCommands;
        private readonly TimelineRepositoryEntityTranslator _timelineEntityTranslator;
        private readonly IDbDocumentCommands _documentCommands;
        private readonly DocumentRepositoryEntityTranslator _documentEntityTranslator;
        private readonly IDbConnectionPool _connectionPool;
        /// <summary>
        /// The schema version a file must have to be accepted. It is read once, on first use, from
        /// a pooled connection. If that read fails the value is 0, and then every file reporting a
        /// nonzero version is rejected.
        /// </summary>
        private readonly Lazy<int> _currentDatabaseVersion;

        public ManicTimeDatabaseReader(IDatabaseManager databaseManager, GatewayConfiguration configuration,
            IDbActivityCommands activityCommands, ActivityRepositoryEntityTranslator activityEntityTranslator,
            IDbGroupListCommands groupListCommands, GroupListRepositoryEntityTranslator groupListEntityTranslator,
            IDbGroupCommands groupCommands, GroupRepositoryEntityTranslator groupEntityTranslator,
            IDbFolderCommands folderCommands, FolderRepositoryEntityTranslator folderEntityTranslator,
            IDbDeletedEntityCommands deletedEntityCommands, DeletedEntityRepositoryEntityTranslator deletedEntityTranslator,
            IDbTimelineCommands timelineCommands, TimelineRepositoryEntityTranslator timelineEntityTranslator,
            IDbDocumentCommands documentCommands, DocumentRepositoryEntityTranslator documentEntityTranslator,
            IDbConnectionPool connectionPool)
        {
            _databaseManager = databaseManager;
            _configuration = configuration;
            _activityCommands = activityCommands;
            _activityEntityTranslator = activityEntityTranslator;
            _groupListCommands = groupListCommands;
            _groupListEntityTranslator = groupListEntityTranslator;
            _groupCommands = groupCommands;
            _groupEntityTranslator = groupEntityTranslator;
            _folderCommands = folderCommands;
            _folderEntityTranslator = folderEntityTranslator;
            _deletedEntityCommands = deletedEntityCommands;
            _deletedEntityTranslator = deletedEntityTranslator;
            _timelineCommands = timelineCommands;
            _timelineEntityTranslator = timelineEntityTranslator;
            _documentCommands = documentCommands;
            _documentEntityTranslator = documentEntityTranslator;
            _connectionPool = connectionPool;

            // Lazy defers the pool query until OpenConnection first needs the value, so
            // constructing the reader touches no database.
            _currentDatabaseVersion = new Lazy<int>(GetCurrentDatabaseVersion);
        }

        /// <summary>
        /// Loads the matching activities, then fills groups and groupLists with any referenced
        /// entries they lack, then translates each row against those dictionaries. The method chain
        /// reads timelines but never adds to it.
        /// </summary>
        public Activity[] GetActivities(SqlCeConnection connection, ActivityQuery query, Dictionary<int, Timeline> timelines,
            Dictionary<int, Folder> folders, Dictionary<int, Group> groups, Dictionary<int, GroupList> groupLists)
        {
            var dbActivities = Enumerate<ActivityTable.DbActivity>(connection, _activityCommands.SelectActivities(query)).ToArray();
            // When nothing matches, the group and group list lookups are skipped entirely.
            if (dbActivities.Length == 0)
            {
                return new Activity[0];
            }

            // For example, activities with GroupId 5, 5, null and 7, with groups already holding
            // 7, yield [5]. Only 5 is then fetched.
            var dbGroupIds = dbActivities
                .Where(g => g.GroupId.HasValue && !groups.ContainsKey(g.GroupId.Value))
                .Select(g => g.GroupId.Value)
                .Distinct()
                .ToArray();
            if (dbGroupIds.Length > 0)
            {
                // Groups are filled before group lists. GetGroupLists below then finds these
                // groups already cached and does not fetch them again.
                groups.AddRange(GetGroups(connection, new GroupQuery().WithGroupIds(dbGroupIds), timelines, folders)
                    .Select(g => new KeyValuePair<int, Group>(g.GroupId, g)));
            }

            var dbGroupListIds = dbActivities
                .Where(g => g.GroupListId.HasValue && !groupLists.ContainsKey(g.GroupListId.Value))
                .Select(g => g.GroupListId.Value)
                .Distinct()
                .ToArray();
            if (dbGroupListIds.Length > 0)
            {
                groupLists.AddRange(GetGroupLists(connection, new GroupListQuery().WithGroupListIds(dbGroupListIds), timelines, folders, groups)
                    .Select(gl => new KeyValuePair<int, GroupList>(gl.GroupListId, gl)));
            }

            return dbActivities.Select(a => _activityEntityTranslator.CreateActivity(a, timelines, groups, groupLists)).ToArray();
        }

        /// <summary>
        /// Loads group lists together with their items, makes sure every group the items reference
        /// is in groups, and builds each GroupList from its row and its items.
        /// </summary>
        public GroupList[] GetGroupLists(SqlCeConnection connection, GroupListQuery query, Dictionary<int, Timeline> timelines,
            Dictionary<int, Folder> folders, Dictionary<int, Group> groups)
        {
            var dbGroupLists = Enumerate<GroupListTable.DbGroupList>(connection, _groupListCommands.SelectGroupLists(query)).ToArray();
            if (dbGroupLists.Length == 0)
            {
                return new GroupList[0];
            }

            IEnumerable<GroupListItemTable.DbGroupListItem> dbGroupListItemEnumerable;
            // Above 1000 lists, the method does not pass every id to the command. It reads all
            // group list items (a null id filter), keeps those whose GroupListId is in the
            // HashSet, and sorts them by GroupListId and then DisplayOrder.
            if (dbGroupLists.Length > 1000)
            {
                var dbGroupListItemIds = new HashSet<int>(dbGroupLists.Select(gl => gl.GroupListId));

                dbGroupListItemEnumerable =
                    Enumerate<GroupListItemTable.DbGroupListItem>(connection, _groupListCommands.SelectGroupListItems(null))
                        .Where(gl => dbGroupListItemIds.Contains(gl.GroupListId))
                        .OrderBy(gl => gl.GroupListId)
                        .ThenBy(gl => gl.DisplayOrder);
            }
            else
            {
                // Up to 1000 lists, the ids are handed to SelectGroupListItems directly.
                dbGroupListItemEnumerable =
                    Enumerate<GroupListItemTable.DbGroupListItem>(connection, _groupListCommands.SelectGroupListItems(dbGroupLists.Select(l => l.GroupListId).ToArray()));
            }

            // Items are bucketed per list. A list with no items gets no key here, which is why the
            // translator receives null for it below.
            var dbGroupListItems = dbGroupListItemEnumerable
                .GroupBy(i => i.GroupListId)
                .ToDictionary(g => g.Key, g => g.ToArray());

            // Collects every group id referenced by any item that groups does not yet hold, with
            // duplicates removed.
            int[] dbGroupIds = dbGroupListItems
                .SelectMany(gi => gi.Value)
                .Select(g => g.GroupId)
                .Where(id => !groups.ContainsKey(id))
                .Distinct()
                .ToArray();

            if (dbGroupIds.Length > 0)
            {
                groups.AddRange(GetGroups(connection, new GroupQuery().WithGroupIds(dbGroupIds), timelines, folders)
                    .Select(g => new KeyValuePair<int, Group>(g.GroupId, g)));
            }

            // ContainsKey guards the indexer so that item-less lists pass null instead of
            // throwing.
            return dbGroupLists.Select(gl =>
                _groupListEntityTranslator.CreateGroupList(gl,
                    dbGroupListItems.ContainsKey(gl.GroupListId) ? dbGroupListItems[gl.GroupListId] : null,
                    timelines, groups)).ToArray();
        }

        /// <summary>
        /// Loads groups and first caches any folders they reference that are missing from folders.
        /// The translator can then resolve each group's folder from the dictionary.
        /// </summary>
        public Group[] GetGroups(SqlCeConnection connection, GroupQuery query, Dictionary<int, Timeline> timelines,
            Dictionary<int, Folder> folders)
        {
            var dbGroups = Enumerate<GroupTable.DbGroup>(connection, _groupCommands.SelectGroups(query)).ToArray();
            if (dbGroups.Length == 0)
            {
                return new Group[0];
            }

            // Rows whose FolderId is null need no folder and are skipped.
            var dbFolderIds = dbGroups
                .Where(g => g.FolderId.HasValue && !folders.ContainsKey(g.FolderId.Value))
                .Select(g => g.FolderId.Value)
                .Distinct()
                .ToArray();
            if (dbFolderIds.Length > 0)
            {
                folders.AddRange(GetFolders(connection, new FolderQuery().WithFolderIds(dbFolderIds), timelines)
                    .Select(f => new KeyValuePair<int, Folder>(f.FolderId, f)));
            }

            return dbGroups.Select(g => _groupEntityTranslator.CreateGroup(g, timelines, folders)).ToArray();
        }

        /// <summary>
        /// Folders have no further dependencies loaded here. An empty result simply produces an
        /// empty array.
        /// </summary>
        public Folder[] GetFolders(SqlCeConnection connection, FolderQuery query, Dictionary<int, Timeline> timelines)
        {
            var dbFolders = Enumerate<FolderTable.DbFolder>(connection, _folderCommands.SelectFolders(query)).ToArray();
            return dbFolders.Select(f => _folderEntityTranslator.CreateFolder(f, timelines)).ToArray();
        }

        public DeletedEntity[] GetDeletedEntities(SqlCeConnection connection, DeletedEntityQuery query, Dictionary<int, Timeline> timelines)
        {
            // SelectDeletedEntities yields a single command, so it is wrapped in an array for
            // Enumerate.
            return Enumerate<DeletedEntityTable.DbDeletedEntity>(connection, new[] {_deletedEntityCommands.SelectDeletedEntities(query)}).Select(d =>
                {
                    var e = _deletedEntityTranslator.CreateDeletedEntity(d);
                    // The dictionary indexer throws KeyNotFoundException when the entity's
                    // TimelineId is not a key. The stored id is replaced with the TimelineId of
                    // the Timeline found under that key.
                    e.TimelineId = timelines[e.TimelineId].TimelineId;
                    return e;
                }).ToArray();
        }

        public Timeline[] GetLocalTimelines(SqlCeConnection connection)
        {
            // Reads every timeline (a null query) and keeps only those whose IsLocal is true.
            return Enumerate<TimelineTable.DbTimeline>(connection, new[] {_timelineCommands.SelectTimelines(null)}).Select(_timelineEntityTranslator.CreateTimeline)
                .Where(t => t.IsLocal).ToArray();
        }

        public DatabaseSettings GetDatabaseSettings(SqlCeConnection connection)
        {
            // Returns null when no settings document exists. SingleOrDefault throws
            // InvalidOperationException if more than one does.
            return Enumerate<DocumentTable.DbDocument>(connection, _documentCommands.SelectDocuments(_documentEntityTranslator.DocumentType<DatabaseSettings>()))
                .Select(_documentEntityTranslator.CreateDocument<DatabaseSettings>)
                .SingleOrDefault();
        }

        public int GetCurrentDatabaseVersion(SqlCeConnection connection)
        {
            return SqlCeDatabaseHelper.GetCurrentDatabaseVersion(connection);
        }

        public int GetTimestamp(SqlCeConnection connection)
        {
            // Reads the current value of the sequence row named "Timestamp", passing the name as
            // the @Name parameter.
            return connection.ExecuteScalar<int>("select CurrentValue from Sequence where Name = @Name",
                new[] {new KeyValuePair<string, object>("Name", "Timestamp")});
        }

        /// <summary>
        /// Opens a connection to the file at path and verifies its schema version. The caller owns
        /// the returned connection and must close it. If the pool database reports 5 and the file
        /// reports 4, the message reads "Required 5, but is 4."
        /// </summary>
        public SqlCeConnection OpenConnection(string path, string password = null)
        {
            var connection = new SqlCeConnection(_databaseManager.CreateConnectionString(path, password));
            connection.Open();
            // Open sits outside the try, so a failure to open is neither logged nor followed by
            // Close here.
            try
            {
                var currentDatabaseVersion = GetCurrentDatabaseVersion(connection);
                if (currentDatabaseVersion != _currentDatabaseVersion.Value)
                {
                    throw new InvalidDatabaseVersionException(
                        $"Invalid database version. Required {_currentDatabaseVersion.Value}, but is {currentDatabaseVersion}.");
                }

                return connection;
            }
            catch (Exception ex)
            {
                // Any failure during the version check, including the mismatch thrown above, is
                // logged and the connection is closed before rethrowing. This way a rejected file
                // is never left open.
                ApplicationLog.WriteError(ex);
                connection.Close();
                throw;
            }
        }

        /// <summary>
        /// A lazy iterator. Each command is bound to the given connection and executed only when
        /// enumeration reaches it, and rows from successive commands are concatenated in order. The
        /// connection must therefore stay open until the sequence is consumed, which the public
        /// methods ensure by calling ToArray or SingleOrDefault before returning. Every row is
        /// mapped by the configured reader for TEntity starting at column 0.
        /// </summary>
        private IEnumerable<TEntity> Enumerate<TEntity>(SqlCeConnection connection, IEnumerable<IDbCommand> commands)
        {
            var readEntity = _configuration.GetRead<TEntity>();
            foreach (var command in commands)
            {
                command.Connection = connection;
                foreach (var value in command.Enumerate().Select(reader => readEntity((IDataReader)reader, 0)))
                {
                    yield return value;
                }
            }
        }

        /// <summary>
        /// The parameterless overload used by the Lazy field. It borrows a pooled connection and
        /// casts it to SqlCeConnection. Any exception, including a failed cast, is logged and turns
        /// into 0. The finally block releases the connection to the pool on both paths.
        /// </summary>
        int GetCurrentDatabaseVersion()
        {
            var connection = _connectionPool.GetConnection();
            try
            {
                return GetCurrentDatabaseVersion((SqlCeConnection)connection);
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
                return 0;
            }
            finally
            {
                _connectionPool.ReleaseConnection(connection);
            }
        }
    }
}
