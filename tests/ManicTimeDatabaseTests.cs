/*
 * Builds a database file of the ManicTime schema through SqlCeConnection, fills it with fixed rows
 * and points a Tags timeline at it. The timeline's source is an XML address naming the file and
 * TimelineId 1. Through the plugin's day loader, day updater and activity fetcher, and through
 * ManicTimeDatabaseReader directly, the tests check which activities, groups, group lists and
 * folders are read. They also check that a file of another schema version is refused.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.IO;
using System.Linq;
using ClientPlugins.Timelines.ManicTimeDatabase;
using Oblatix.ManicTime.Client.ActivityTimelines;
using Oblatix.ManicTime.Client.Views.DayView;
using Oblatix.ManicTime.Common;
using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Plugins.Folders;
using Oblatix.ManicTime.Plugins.GroupLists;
using Oblatix.ManicTime.Plugins.Groups;
using Oblatix.ManicTime.Plugins.Timelines;
using Oblatix.ManicTime.Shared.Database;
using Xunit;

namespace Tests
{
    public class ManicTimeDatabaseTests
    {
        /// <summary>
        /// Only timeline 1 is read. Activity 3 lies on the next day and activity 4 belongs to
        /// timeline 2. Group list 1 holds Billable and Acme with DisplayOrder 1 and 0, so Acme
        /// comes first despite the insert order. DeletedEntity 9 and the Timestamp sequence both
        /// stand at 3.
        /// </summary>
        private const string Data =
            "insert into Timeline (TimelineId, TypeName, DisplayName, IsLocal) values (1, 'ManicTime/Tags', 'Tags', 1), (2, 'ManicTime/Apps', 'Apps', 0);" +
            "insert into Folder (FolderId, TimelineId, DisplayName) values (1, 1, 'Customers');" +
            "insert into [Group] (GroupId, TimelineId, DisplayName, Color, FolderId) values (1, 1, 'Acme', 3381708, 1), (2, 1, 'Billable', 43520, null);" +
            "insert into GroupList (GroupListId, TimelineId) values (1, 1);" +
            "insert into GroupListItem (GroupListId, GroupId, DisplayOrder) values (1, 2, 1), (1, 1, 0);" +
            "insert into Activity (ActivityId, TimelineId, DisplayName, StartLocalTime, EndLocalTime, GroupId, GroupListId, TextData, UpdatedTimestamp) values " +
            " (1, 1, 'Acme, Billable', '2026-12-14 09:00:00', '2026-12-14 11:00:00', 1, 1, 'design review', 1)," +
            " (2, 1, 'Acme', '2026-12-14 13:00:00', '2026-12-14 14:30:00', 1, null, 'support call', 2)," +
            " (3, 1, 'Acme', '2026-12-15 09:00:00', '2026-12-15 10:00:00', 1, null, 'next day', 3)," +
            " (4, 2, 'devenv', '2026-12-14 09:00:00', '2026-12-14 10:00:00', null, null, null, 3);" +
            "insert into DeletedEntity (EntityId, EntityType, TimelineId, DeletedTimestamp) values (9, 'Activity', 1, 3);" +
            "update Sequence set CurrentValue = 3 where Name = 'Timestamp';";

        private readonly TestHost _host = new TestHost("ClientPlugins.Timelines.ManicTimeDatabase.dll");

        private static string MakeDatabase(string sql)
        {
            var path = Path.Combine(TestHost.NewTempDir(), "other.db");
            // The connection is disposed before the path is returned, so the file is closed again
            // when the reader opens it.
            using (var connection = new SqlCeConnection("Data Source=" + path))
            {
                connection.Open();
                // The schema has to exist first; the inserts in sql, or the version update, assume
                // its tables and rows.
                DatabaseSchema.Create(connection);
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    command.ExecuteNonQuery();
                }
            }
            return path;
        }

        private Timeline NewTimeline(string path)
        {
            var timeline = _host.Container.GetInstance<ITimelineFactory>().Create("ManicTime/Tags", "ManicTime/Tags");
            timeline.SourceTypeName = "ManicTime/ManicTimeDatabase";
            timeline.SourceAddress = "<ManicTimeDatabase Path='" + path + "' TimelineId='1' />";
            return timeline;
        }

        private DayViewLoadResult Load(Timeline timeline)
        {
            return TestHost.LoadDay(_host.Container.GetInstance<SourceTypeRegistry>().DayViewLoaders["ManicTime/ManicTimeDatabase"].BeginLoad, timeline);
        }

        [Fact]
        public void DayViewShowsTheSourceTimelinesActivities()
        {
            var result = Load(NewTimeline(MakeDatabase(Data)));

            // Only activities 1 and 2 lie on the loaded day. Both have GroupId 1, so their group
            // is Acme, whose folder Customers is the only folder. The result's timestamp is the
            // Timestamp sequence value, 3.
            Assert.Equal(new[] { "Acme, Billable", "Acme" }, result.Activities.OrderBy(a => a.StartTime).Select(a => a.DisplayName));
            Assert.All(result.Activities, a => Assert.Equal("Acme", a.Group.DisplayName));
            Assert.Equal(new[] { "Customers" }, result.Folders.Select(f => f.DisplayName));
            Assert.Equal(3, result.Timestamp);
        }

        [Fact]
        public void UpdateGivesWhatChangedSinceTheTimestamp()
        {
            // The last argument is the timestamp to update from. Activity 1 at timestamp 1 is not
            // returned, while activity 2 at timestamp 2 and deleted entity 9 at timestamp 3 are.
            // Activity 3 lies on another day and activity 4 is in timeline 2.
            var result = TestHost.LoadDay(_host.Container.GetInstance<SourceTypeRegistry>().DayViewUpdaters["ManicTime/ManicTimeDatabase"].BeginUpdate,
                NewTimeline(MakeDatabase(Data)), 1);

            Assert.Equal(new[] { "support call" }, result.Activities.Select(a => a.AdditionalData));
            Assert.Equal(9, result.DeletedEntities.Single().EntityId);
        }

        [Fact]
        public void FileOfAnotherSchemaVersionIsRefused()
        {
            // The data is left empty and only the stored schema version is changed, to a value the
            // reader does not accept.
            var path = MakeDatabase("update DatabaseVersion set Version = 7;");
            var reader = _host.Container.GetInstance<ManicTimeDatabaseReader>();

            Assert.Throws<InvalidDatabaseVersionException>(() => reader.OpenConnection(path));
            // The loader lets the same exception type through as the reader throws, without
            // wrapping it.
            Assert.Throws<InvalidDatabaseVersionException>(() => Load(NewTimeline(path)));
        }

        [Fact]
        public void SearchQueryNarrowsTheActivities()
        {
            var timeline = NewTimeline(MakeDatabase(Data));
            var fetcher = _host.Container.GetInstance<SourceTypeRegistry>().ActivityFetchers["ManicTime/ManicTimeDatabase"];
            var day = (int)(new DateTime(2026, 12, 14).Ticks / TimeSpan.TicksPerDay);

            // Over two days all three activities of timeline 1 come back, expected in descending
            // ActivityId, which here is also descending UpdatedTimestamp.
            Assert.Equal(new[] { "next day", "support call", "design review" }, fetcher.Enumerate(new[] { timeline }, day, day + 1, null, false).Select(a => a.AdditionalData));
            // "billable ACME" matches "Acme, Billable" regardless of case and word order, while
            // activity 2, named only "Acme", does not match.
            Assert.Equal(new[] { "design review" }, fetcher.Enumerate(new[] { timeline }, day, day, "billable ACME", false).Select(a => a.AdditionalData));
            Assert.Empty(fetcher.Enumerate(new[] { timeline }, day, day, "review", false));
            // "review" occurs only in the TextData "design review", so it is found only when the
            // last argument is true.
            Assert.Equal(new[] { "design review" }, fetcher.Enumerate(new[] { timeline }, day, day, "review", true).Select(a => a.AdditionalData));
        }

        [Fact]
        public void ReaderFillsGroupsGroupListsAndFolders()
        {
            var reader = _host.Container.GetInstance<ManicTimeDatabaseReader>();
            // The path is never opened, because the reader is handed its own connection below.
            var timeline = NewTimeline("unused");
            var folders = new Dictionary<int, Folder>();
            var groups = new Dictionary<int, Group>();
            var groupLists = new Dictionary<int, GroupList>();
            using (var connection = reader.OpenConnection(MakeDatabase(Data)))
            {
                // The three dictionaries belong to the caller and are filled by the reader as it
                // resolves ids. Activity 4 is left out because only timeline 1 is queried, which
                // leaves three activities.
                var activities = reader.GetActivities(connection, new ActivityQuery().WithTimelineIds(new[] { 1 }),
                    new Dictionary<int, Timeline> { { 1, timeline } }, folders, groups, groupLists);

                Assert.Equal(3, activities.Length);
                Assert.Equal(new[] { "Tags" }, reader.GetLocalTimelines(connection).Select(t => t.DisplayName));
            }

            Assert.Equal(new[] { 1, 2 }, groups.Keys.OrderBy(k => k));
            // Groups of list 1 come in DisplayOrder, Acme (0) before Billable (1).
            Assert.Equal(new[] { "Acme", "Billable" }, groupLists[1].Groups.Select(g => g.DisplayName));
            // The group holds the very Folder object stored in the dictionary, not a copy.
            Assert.Same(folders[1], groups[1].Folder);
            Assert.Null(groups[2].Folder);
        }
    }
}
