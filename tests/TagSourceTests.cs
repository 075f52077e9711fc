/*
 * Tests the two tag sources. The local tag timeline reads tag combinations and notes from the
 * host's database. Server tags download combinations from a TagServer for each server that syncs
 * tags. TagSourceService.Start creates the tag source instances, and their items land in
 * ITagSourceCache in the background, so the tests poll the cache. Events published on IEventHub
 * make the sources refresh, clean up unused groups, or add, rename and remove instances. Each test
 * builds its own TestHost, so no database or cache state is shared between tests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Oblatix.ManicTime.Common;
using Oblatix.ManicTime.Common.ActivityTimelines.Activities;
using Oblatix.ManicTime.Common.ActivityTimelines.Groups;
using Oblatix.ManicTime.Common.Servers;
using Oblatix.ManicTime.Common.Servers.Repositories;
using Oblatix.ManicTime.Common.Servers.ServerTags;
using Oblatix.ManicTime.Common.TagSources;
using Oblatix.ManicTime.Common.TagSources.LocalTagTimeline;
using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Plugins.Timelines;
using Oblatix.ManicTime.Shared.Database;
using StandInServers;
using Xunit;

namespace Tests
{
    public class TagSourceTests
    {
        private const string Notes = "<TagActivityTextData><Notes>{0}</Notes></TagActivityTextData>";
        /// <summary>
        /// Group lists 1 (Acme, Billable), 2 (Internal) and 3 (Unused) are set up. Activities 1 to
        /// 3 use list 1 with notes review, review and support, and activity 4 uses list 2 without
        /// notes. No activity uses list 3, which is what makes Unused unused.
        /// </summary>
        private const string Data =
            "insert into Timeline (TimelineId, TypeName, DisplayName, IsLocal) values (1, 'ManicTime/Tags', 'Tags', 1);" +
            "insert into [Group] (GroupId, TimelineId, DisplayName) values (1, 1, 'Acme'), (2, 1, 'Billable'), (3, 1, 'Internal'), (4, 1, 'Unused');" +
            "insert into GroupList (GroupListId, TimelineId) values (1, 1), (2, 1), (3, 1);" +
            "insert into GroupListItem (GroupListId, GroupId, DisplayOrder) values (1, 1, 0), (1, 2, 1), (2, 3, 0), (3, 4, 0);" +
            "insert into Activity (ActivityId, TimelineId, StartLocalTime, EndLocalTime, GroupListId, TextData, UpdatedTimestamp) values " +
            " (1, 1, '2026-12-14 09:00:00', '2026-12-14 10:00:00', 1, '<TagActivityTextData><Notes>review</Notes></TagActivityTextData>', 2)," +
            " (2, 1, '2026-12-14 11:00:00', '2026-12-14 12:00:00', 1, '<TagActivityTextData><Notes>review</Notes></TagActivityTextData>', 5)," +
            " (3, 1, '2026-12-14 13:00:00', '2026-12-14 14:00:00', 1, '<TagActivityTextData><Notes>support</Notes></TagActivityTextData>', 4)," +
            " (4, 1, '2026-12-14 15:00:00', '2026-12-14 16:00:00', 2, null, 3);";

        private static TestHost LocalHost()
        {
            var host = new TestHost("Oblatix.ManicTime.Common.TagSources.LocalTagTimeline.dll");
            Execute(host, Data);
            return host;
        }

        /// <summary>
        /// Runs sql on a connection from the host's own pool, so the rows land in the database the
        /// local tag repository reads.
        /// </summary>
        private static void Execute(TestHost host, string sql)
        {
            var pool = host.Container.GetInstance<IDbConnectionPool>();
            var connection = pool.GetConnection();
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
            pool.ReleaseConnection(connection);
        }

        /// <summary>
        /// Polls every 50 ms for up to 5 seconds until done accepts the items, and returns the last
        /// snapshot even when it never does, so the caller's assert shows what was actually cached.
        /// Each item is shown as its tags joined by ", ", with " | " and the notes when there are
        /// any. A cache that has no entry yet counts as empty.
        /// </summary>
        private static string[] WaitForCache(TestHost host, int instanceId, Func<string[], bool> done)
        {
            var cache = host.Container.GetInstance<ITagSourceCache>();
            var stopwatch = Stopwatch.StartNew();
            string[] items;
            do
            {
                Thread.Sleep(50);
                items = (cache.Get(instanceId) ?? new TagSourceItem[0]).Select(i => string.Join(", ", i.Tags) + (i.Notes == null ? "" : " | " + i.Notes)).OrderBy(i => i).ToArray();
            } while (!done(items) && stopwatch.ElapsedMilliseconds < 5000);
            return items;
        }

        [Fact]
        public void LocalTagTimelineFillsTheCacheAndRefreshesAfterChanges()
        {
            var host = LocalHost();
            var service = host.Container.GetInstance<TagSourceService>();
            service.Start();

            var instance = service.GetTagSourceInstances().Single();
            Assert.Equal("Local Tag Timeline", instance.Name);
            // List 1 gives one item per distinct note, review and support. Internal has no notes,
            // and Unused is listed even though no activity uses it.
            Assert.Equal(new[] { "Acme, Billable | review", "Acme, Billable | support", "Internal", "Unused" }, WaitForCache(host, instance.Id, i => i.Length == 4));

            Execute(host, "insert into Activity (ActivityId, TimelineId, StartLocalTime, EndLocalTime, GroupListId, TextData, UpdatedTimestamp) " +
                          "values (5, 1, '2026-12-15 09:00:00', '2026-12-15 10:00:00', 3, '<TagActivityTextData><Notes>new</Notes></TagActivityTextData>', 9)");
            var tagTimeline = new Timeline(null, null, null, t => null) { TimelineId = 1 };
            // The insert alone does not refresh the cache; the committed event does. Its activity
            // only has to belong to a timeline with TimelineId 1.
            host.Container.GetInstance<IEventHub>().Publish(new ActivityUpdateCommitedEvent { Created = new[] { new Activity { Timeline = tagTimeline } } });

            Assert.Contains("Unused | new", WaitForCache(host, instance.Id, i => i.Contains("Unused | new")));
        }

        [Fact]
        public void InstanceIsNotAddedAgainWhenOneWasLoaded()
        {
            var host = LocalHost();
            var service = host.Container.GetInstance<TagSourceService>();
            var tagSource = service.GetTagSources().Single();

            // Starting with an already loaded instance for the only tag source keeps that
            // instance, id 7, and adds no second one.
            service.Start(new TagSourceInstance(7, tagSource, "Mine", null, false, null, null, null, null));

            Assert.Equal(new[] { 7 }, service.GetTagSourceInstances().Select(i => i.Id));
        }

        [Fact]
        public void NotesFoldIntoOneItemPerNoteWithTheNewestTimestamp()
        {
            var host = LocalHost();
            var items = host.Container.GetInstance<LocalTagTimelineRepository>().GetTagSourceItems();

            // Activities 1 and 2 share the note review, so they fold into one item with the newest
            // timestamp, max(2, 5) = 5.
            var review = items.Single(i => i.Notes == "review");
            Assert.Equal(new[] { "Acme", "Billable" }, review.Tags);
            Assert.Equal(5, review.UpdatedTimestamp);
            var internalTag = items.Single(i => i.Tags.SequenceEqual(new[] { "Internal" }));
            Assert.Null(internalTag.Notes);
            Assert.Equal(3, internalTag.UpdatedTimestamp);
            // Unused has no activity, so it has no timestamp. The current timestamp, 5, is the
            // highest UpdatedTimestamp of the activities.
            Assert.Null(items.Single(i => i.Tags.SequenceEqual(new[] { "Unused" })).UpdatedTimestamp);
            Assert.Equal(5, host.Container.GetInstance<LocalTagTimelineRepository>().GetCurrentTimestamp());
        }

        [Fact]
        public void CleanerDeletesUnusedGroupListsAndGroups()
        {
            var host = LocalHost();
            // The group update event sets off the cleaner on its own; the fixed 3.6 second sleep
            // leaves it time to finish before the check.
            host.Container.GetInstance<IEventHub>().Publish(new GroupUpdateCommitedEvent());
            Thread.Sleep(3600);

            var repository = host.Container.GetInstance<LocalTagTimelineRepository>();
            Assert.DoesNotContain(repository.GetTagSourceItems(), i => i.Tags.Contains("Unused"));
            // Three items remain after the Unused list and group are removed: review, support and
            // Internal.
            Assert.Equal(3, repository.GetTagSourceItems().Length);
        }

        private static TestHost ServerHost(params Server[] servers)
        {
            var host = new TestHost("Oblatix.ManicTime.Common.Servers.ServerTags.dll");
            // The servers must be in the repository before Start, which creates the instances from
            // them.
            host.Container.GetInstance<ServerRepository>().Servers.AddRange(servers);
            return host;
        }

        [Fact]
        public void ServerTagsFillTheCacheAndPausedServersAreSkipped()
        {
            var file = Path.Combine(TestHost.NewTempDir(), "combinations.txt");
            // The second line repeats "meeting" with different case; only its first spelling is
            // expected in the cached item.
            File.WriteAllText(file, "Acme, Billable\nInternal, meeting, Meeting\n");
            using (var server = new TagServer(0, file))
            {
                var host = ServerHost(new Server { ServerId = 1, Url = server.Url, SyncTagsFromServer = true },
                    new Server { ServerId = 2, Url = server.Url + "paused/", SyncTagsFromServer = true, IsPaused = true });
                var service = host.Container.GetInstance<TagSourceService>();
                service.Start();

                var instances = service.GetTagSourceInstances();
                // Instances follow the order of the servers, so instances[0] belongs to server 1.
                // Server 2 is paused and never gets a cache entry, so Get returns null for it.
                Assert.Equal(new[] { "Acme, Billable", "Internal, meeting" }, WaitForCache(host, instances[0].Id, i => i.Length == 2));
                Assert.Null(host.Container.GetInstance<ITagSourceCache>().Get(instances[1].Id));
            }
        }

        [Fact]
        public void UnchangedServerTagsAreNotDownloadedAgain()
        {
            var file = Path.Combine(TestHost.NewTempDir(), "combinations.txt");
            File.WriteAllText(file, "Acme\n");
            using (var server = new TagServer(0, file))
            {
                var host = ServerHost(new Server { ServerId = 1, Url = server.Url, SyncTagsFromServer = true });
                var service = host.Container.GetInstance<TagSourceService>();
                service.Start();
                var instance = service.GetTagSourceInstances().Single();
                var cache = host.Container.GetInstance<ITagSourceCache>();
                Assert.Equal(new[] { "Acme" }, WaitForCache(host, instance.Id, i => i.Length == 1));

                // The cache is emptied by hand. While the combinations file is unchanged, the
                // refresh leaves it empty, and after the file changes the next refresh downloads
                // both lines.
                cache.Update(instance.Id, new TagSourceItem[0], null, true);
                instance.TagSource.Implementation.RefreshAsync(instance.Id).Wait();
                Assert.Empty(cache.Get(instance.Id));

                File.WriteAllText(file, "Acme\nClient X\n");
                instance.TagSource.Implementation.RefreshAsync(instance.Id).Wait();
                Assert.Equal(2, cache.Get(instance.Id).Length);
            }
        }

        [Fact]
        public void UpdaterKeepsOneInstancePerSyncingServer()
        {
            var first = new Server { ServerId = 1, Url = "http://127.0.0.1:9/a", SyncTagsFromServer = true };
            // Server 2 does not sync tags, so it gets no instance. The instance for server 1 is
            // named after its URL.
            var host = ServerHost(first, new Server { ServerId = 2, Url = "http://127.0.0.1:9/b", SyncTagsFromServer = false });
            var service = host.Container.GetInstance<TagSourceService>();
            service.Start();
            var updater = host.Container.GetInstance<ServerTagSourceInstanceUpdater>();
            var created = service.GetTagSourceInstances().Single();
            Assert.Equal("http://127.0.0.1:9/a", created.Name);

            updater.UpdateTagSourceInstances();
            // An update with nothing changed keeps the very same instance object.
            Assert.Same(created, service.GetTagSourceInstances().Single());

            first.Url = "http://127.0.0.1:9/renamed";
            // A changed URL renames the instance but keeps its Id.
            updater.UpdateTagSourceInstances();
            var renamed = service.GetTagSourceInstances().Single();
            Assert.Equal(created.Id, renamed.Id);
            Assert.Equal("http://127.0.0.1:9/renamed", renamed.Name);

            first.SyncTagsFromServer = false;
            // Once the server stops syncing, the published server event removes its instance
            // before Publish returns, since the check follows at once.
            host.Container.GetInstance<IEventHub>().Publish(new ServerUpdateCommitedEvent());
            Assert.Empty(service.GetTagSourceInstances());
        }
    }
}
