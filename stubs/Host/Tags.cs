// Stand-in for the client's tag sources: the tag source service and cache, the event hub, the
// repositories and database gateway over the client database, the servers and the web client
// that reads a server's tag combinations. Plain: the client itself is not rebuilt.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Common.ActivityTimelines.GroupLists;
using Oblatix.ManicTime.Common.ActivityTimelines.Groups;
using Oblatix.ManicTime.Common.ActivityTimelines.Timelines;
using Oblatix.ManicTime.Common.DataAccess;
using Oblatix.ManicTime.Common.Servers;
using Oblatix.ManicTime.Common.Servers.Resources;
using Oblatix.ManicTime.Common.Servers.Web;
using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Plugins.GroupLists;
using Oblatix.ManicTime.Plugins.Groups;
using Oblatix.ManicTime.Plugins.Timelines;
using Oblatix.ManicTime.Shared.Database;

namespace Oblatix.ManicTime.Common
{
    public interface IEventHub
    {
        void Subscribe<T>(Action<T> handler);
        void Publish<T>(T subject);
    }

    /// <summary>
    /// Hands each published event to its subscribers at once, on the publishing thread.
    /// </summary>
    public class EventHub : IEventHub
    {
        private readonly List<KeyValuePair<Type, Action<object>>> _handlers = new List<KeyValuePair<Type, Action<object>>>();

        public void Subscribe<T>(Action<T> handler)
        {
            lock (_handlers)
                _handlers.Add(new KeyValuePair<Type, Action<object>>(typeof(T), subject => handler((T)subject)));
        }

        public void Publish<T>(T subject)
        {
            KeyValuePair<Type, Action<object>>[] handlers;
            lock (_handlers)
                handlers = _handlers.Where(h => h.Key.IsInstanceOfType(subject)).ToArray();
            foreach (var handler in handlers)
                handler.Value(subject);
        }
    }

    /// <summary>
    /// Runs the action once, the delay after the last Run call; calls within the delay move it on.
    /// </summary>
    public class SingleInstanceDelayedTaskAction
    {
        private readonly Timer _timer;
        private readonly TimeSpan _delay;

        public SingleInstanceDelayedTaskAction(Action action, TimeSpan delay)
        {
            _delay = delay;
            _timer = new Timer(state => action());
        }

        public void Run()
        {
            _timer.Change(_delay, Timeout.InfiniteTimeSpan);
        }
    }
}

namespace Oblatix.ManicTime.Plugins.Timelines.Tags
{
    public class TagActivityTextData
    {
        public string Notes { get; set; }
    }
}

namespace Oblatix.ManicTime.Common.Plugins.Tags
{
    public class ActiveTagCommitedEvent
    {
    }
}

namespace Oblatix.ManicTime.Common.ActivityTimelines.Activities
{
    public class ActivityUpdateCommitedEvent
    {
        public Activity[] Created { get; set; } = new Activity[0];
        public Activity[] Updated { get; set; } = new Activity[0];
        public Activity[] Deleted { get; set; } = new Activity[0];
        public Activity[] UpdatedOldValues { get; set; } = new Activity[0];
        public bool BatchUpdated { get; set; }
    }
}

namespace Oblatix.ManicTime.Common.ActivityTimelines.Groups
{
    public class GroupUpdateCommitedEvent
    {
        public Group[] Created { get; set; } = new Group[0];
        public Group[] Updated { get; set; } = new Group[0];
        public Group[] Deleted { get; set; } = new Group[0];
    }

    public interface IGroupRepository
    {
        Group[] GetUnusedToDelete(int timelineId);
        void Delete(Group[] groups);
    }

    /// <summary>
    /// A group is unused when no activity and no group list names it.
    /// </summary>
    public class GroupRepository : IGroupRepository
    {
        private readonly IDbGateway _dbGateway;

        public GroupRepository(IDbGateway dbGateway)
        {
            _dbGateway = dbGateway;
        }

        public Group[] GetUnusedToDelete(int timelineId)
        {
            return _dbGateway.Read<GroupTable.DbGroup>(DbCommandExtensions.CreateCommand(
                    "select * from [Group] g where TimelineId = @TimelineId" +
                    " and not exists (select 1 from Activity a where a.GroupId = g.GroupId)" +
                    " and not exists (select 1 from GroupListItem i where i.GroupId = g.GroupId)",
                    new KeyValuePair<string, object>("TimelineId", timelineId)))
                .Select(g => new Group { GroupId = g.GroupId, DisplayName = g.DisplayName, Timeline = new Timeline(null, null, null, t => null) { TimelineId = g.TimelineId } })
                .ToArray();
        }

        public void Delete(Group[] groups)
        {
            foreach (var group in groups)
                _dbGateway.Delete("[Group]", "GroupId", group.GroupId, group.Timeline.TimelineId, "Group");
        }
    }
}

namespace Oblatix.ManicTime.Plugins.GroupLists
{
    using Oblatix.ManicTime.Common.ActivityTimelines.GroupLists;

    public interface IGroupListRepository
    {
        GroupList[] Get(GroupListQuery query);
        GroupList[] GetUnusedToDelete(int timelineId);
        void Delete(GroupList[] groupLists);
    }

    /// <summary>
    /// Group lists with their groups in display order; a group list is unused when no activity
    /// names it.
    /// </summary>
    public class GroupListRepository : IGroupListRepository
    {
        private readonly IDbGateway _dbGateway;
        private readonly IDbGroupListCommands _commands;

        public GroupListRepository(IDbGateway dbGateway, IDbGroupListCommands commands)
        {
            _dbGateway = dbGateway;
            _commands = commands;
        }

        public GroupList[] Get(GroupListQuery query)
        {
            var groups = _dbGateway.Read<GroupTable.DbGroup>(DbCommandExtensions.CreateCommand("select * from [Group]")).ToDictionary(g => g.GroupId);
            var items = _dbGateway.Read<GroupListItemTable.DbGroupListItem>(_commands.SelectGroupListItems(null).Single()).ToLookup(i => i.GroupListId);
            return _dbGateway.Read<GroupListTable.DbGroupList>(_commands.SelectGroupLists(query).Single())
                .Select(gl => ToGroupList(gl, items[gl.GroupListId].Select(i => new Group { GroupId = i.GroupId, DisplayName = groups[i.GroupId].DisplayName }).ToArray()))
                .ToArray();
        }

        public GroupList[] GetUnusedToDelete(int timelineId)
        {
            return _dbGateway.Read<GroupListTable.DbGroupList>(DbCommandExtensions.CreateCommand(
                    "select * from GroupList l where TimelineId = @TimelineId and not exists (select 1 from Activity a where a.GroupListId = l.GroupListId)",
                    new KeyValuePair<string, object>("TimelineId", timelineId)))
                .Select(gl => ToGroupList(gl, new Group[0]))
                .ToArray();
        }

        public void Delete(GroupList[] groupLists)
        {
            foreach (var groupList in groupLists)
            {
                _dbGateway.Execute(DbCommandExtensions.CreateCommand("delete from GroupListItem where GroupListId = @GroupListId",
                    new KeyValuePair<string, object>("GroupListId", groupList.GroupListId)));
                _dbGateway.Delete("GroupList", "GroupListId", groupList.GroupListId, groupList.Timeline.TimelineId, "GroupList");
            }
        }

        private static GroupList ToGroupList(GroupListTable.DbGroupList dbGroupList, Group[] groups)
        {
            return new GroupList
            {
                GroupListId = dbGroupList.GroupListId,
                Groups = groups,
                Timeline = new Timeline(null, null, null, t => null) { TimelineId = dbGroupList.TimelineId }
            };
        }
    }
}

namespace Oblatix.ManicTime.Common.ActivityTimelines.GroupLists
{
    public class GroupListUpdateCommitedEvent
    {
        public GroupList[] Created { get; set; } = new GroupList[0];
        public GroupList[] Updated { get; set; } = new GroupList[0];
        public GroupList[] Deleted { get; set; } = new GroupList[0];
    }
}

namespace Oblatix.ManicTime.Common.ActivityTimelines.Timelines
{
    public interface ITimelineRepository
    {
        Timeline GetLocalTimeline(string typeName);
    }

    public class TimelineRepository : ITimelineRepository
    {
        private readonly IDbGateway _dbGateway;
        private readonly TimelineRepositoryEntityTranslator _translator;

        public TimelineRepository(IDbGateway dbGateway, TimelineRepositoryEntityTranslator translator)
        {
            _dbGateway = dbGateway;
            _translator = translator;
        }

        public Timeline GetLocalTimeline(string typeName)
        {
            return _dbGateway.Read<TimelineTable.DbTimeline>(DbCommandExtensions.CreateCommand(
                    "select * from Timeline where TypeName = @TypeName and IsLocal = 1", new KeyValuePair<string, object>("TypeName", typeName)))
                .Select(_translator.CreateTimeline)
                .First();
        }
    }
}

namespace Oblatix.ManicTime.Common.Infrastructure.UnitOfWork
{
    public interface IUnitOfWork : IDisposable
    {
        void Complete();
    }

    /// <summary>
    /// Plain: the gateway's commands commit one by one, so a unit of work has nothing to hold.
    /// </summary>
    public class UnitOfWork : IUnitOfWork
    {
        public void Complete()
        {
        }

        public void Dispose()
        {
        }
    }
}

namespace Oblatix.ManicTime.Common.DataAccess
{
    public interface IDbCommandFactory
    {
        IDbCommand CreateCommand(string sql);
    }

    public class DbCommandFactory : IDbCommandFactory
    {
        public IDbCommand CreateCommand(string sql)
        {
            return DbCommandExtensions.CreateCommand(sql);
        }
    }

    public class EntityTuple<T1, T2, T3>
    {
        public T1 Entity1 { get; set; }
        public T2 Entity2 { get; set; }
        public T3 Entity3 { get; set; }
    }

    public interface IDbGateway
    {
        T? ExecuteNullableScalar<T>(IDbCommand command) where T : struct;
        IEnumerable<EntityTuple<T1, T2, T3>> ExecuteQuery<T1, T2, T3>(IDbCommand command);
        T[] Read<T>(IDbCommand command);
        void Execute(IDbCommand command);
        void Delete(string table, string idColumn, int id, int timelineId, string entityType);
    }

    /// <summary>
    /// Runs commands on the client database, each on a pooled connection of its own.
    /// </summary>
    public class DbGateway : IDbGateway
    {
        private readonly IDbConnectionPool _connectionPool;
        private readonly GatewayConfiguration _configuration;

        public DbGateway(IDbConnectionPool connectionPool, GatewayConfiguration configuration)
        {
            _connectionPool = connectionPool;
            _configuration = configuration;
        }

        public T? ExecuteNullableScalar<T>(IDbCommand command) where T : struct
        {
            return Run(command, c =>
            {
                var value = c.ExecuteScalar();
                return value == null || value is DBNull ? (T?)null : (T)Convert.ChangeType(value, typeof(T));
            });
        }

        public IEnumerable<EntityTuple<T1, T2, T3>> ExecuteQuery<T1, T2, T3>(IDbCommand command)
        {
            return Run(command, c => c.Enumerate().Select(r => new EntityTuple<T1, T2, T3>
            {
                Entity1 = Value<T1>(r, 0),
                Entity2 = Value<T2>(r, 1),
                Entity3 = Value<T3>(r, 2)
            }).ToArray());
        }

        public T[] Read<T>(IDbCommand command)
        {
            var read = _configuration.GetRead<T>();
            return Run(command, c => c.Enumerate().Select(r => read(r, 0)).ToArray());
        }

        public void Execute(IDbCommand command)
        {
            Run(command, c => c.ExecuteNonQuery());
        }

        /// <summary>
        /// Deletes the row and records the deletion at the next timestamp.
        /// </summary>
        public void Delete(string table, string idColumn, int id, int timelineId, string entityType)
        {
            Execute(DbCommandExtensions.CreateCommand("delete from " + table + " where " + idColumn + " = @Id", new KeyValuePair<string, object>("Id", id)));
            Execute(DbCommandExtensions.CreateCommand("update Sequence set CurrentValue = CurrentValue + 1 where Name = 'Timestamp'"));
            Execute(DbCommandExtensions.CreateCommand(
                "insert into DeletedEntity (EntityId, EntityType, TimelineId, DeletedTimestamp) select @Id, @EntityType, @TimelineId, CurrentValue from Sequence where Name = 'Timestamp'",
                new KeyValuePair<string, object>("Id", id), new KeyValuePair<string, object>("EntityType", entityType), new KeyValuePair<string, object>("TimelineId", timelineId)));
        }

        private static T Value<T>(IDataReader reader, int ordinal)
        {
            return reader.IsDBNull(ordinal) ? default(T) : (T)Convert.ChangeType(reader.GetValue(ordinal), typeof(T));
        }

        private TResult Run<TResult>(IDbCommand command, Func<IDbCommand, TResult> run)
        {
            var connection = _connectionPool.GetConnection();
            try
            {
                command.Connection = connection;
                return run(command);
            }
            finally
            {
                _connectionPool.ReleaseConnection(connection);
            }
        }
    }
}
