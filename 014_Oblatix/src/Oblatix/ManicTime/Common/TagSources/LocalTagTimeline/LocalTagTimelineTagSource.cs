/*
 * Keeps the tag source cache for one instance in step with the local tags timeline. The first add
 * or load of an instance records its id and last cache timestamp, subscribes to commit events and
 * starts a refresh. Commits that touch the tags timeline restart a 100 ms one-shot timer, so a
 * burst of commits ends in a single refresh once they stop. A refresh compares the database's
 * newest change timestamp with the one last written to the cache and reloads items only when they
 * differ, and concurrent refresh requests share one running task.
 */
using System;
using System.Linq;
using System.Timers;
using Oblatix.ManicTime.Common.ActivityTimelines.Activities;
using Oblatix.ManicTime.Common.ActivityTimelines.Groups;
using Oblatix.ManicTime.Common.ActivityTimelines.GroupLists;
using Oblatix.ManicTime.Common.ActivityTimelines.Timelines;
using Oblatix.ManicTime.Common.Plugins.Tags;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Common.TagSources.LocalTagTimeline
{
    public class LocalTagTimelineTagSource : ITagSource, IDisposable
    {
        private readonly object syncRoot = new object();
        private readonly ITagSourceCache tagSourceCache;
        private readonly IEventHub eventHub;
        private readonly ITimelineRepository timelineRepository;
        private readonly LocalTagTimelineRepository localTagTimelineRepository;
        private readonly Lazy<int> tagTimelineId;
        private readonly Timer refreshTimer;

        /// <summary>
        /// String form of the timestamp last written to the cache, or the one supplied on load;
        /// null when none is known.
        /// </summary>
        private string cacheTimestamp;
        /// <summary>
        /// Zero means no instance is attached yet; after the first add or load it holds that
        /// instance's id.
        /// </summary>
        private int instanceId;

        /// <summary>
        /// Non-null only while a refresh runs; read and written under syncRoot.
        /// </summary>
        private System.Threading.Tasks.Task refreshTask;
        private bool isDisposed;

        public LocalTagTimelineTagSource(ITagSourceCache tagSourceCache, IEventHub eventHub, ITimelineRepository timelineRepository, LocalTagTimelineRepository localTagTimelineRepository)
        {
            this.tagSourceCache = tagSourceCache;
            this.eventHub = eventHub;
            this.timelineRepository = timelineRepository;
            this.localTagTimelineRepository = localTagTimelineRepository;
            this.tagTimelineId = new Lazy<int>(this.GetTagTimelineId);
            // AutoReset is off, so the timer fires once per Start; Elapsed refreshes with whatever
            // instance id is set at that moment.
            this.refreshTimer = new Timer(100)
            {
                AutoReset = false
            };
            this.refreshTimer.Elapsed += (sender, args) => this.RefreshAsync(this.instanceId).ContinueWith(t =>
            {
                if (t.Exception != null)
                {
                    ApplicationLog.WriteError(t.Exception);
                }
            });
        }

        public void InstanceLoaded(int instanceId, ITagSourceSettings settings, string cacheTimestamp)
        {
            this.OnInstanceAddedOrLoaded(instanceId, cacheTimestamp);
        }

        public void InstanceAdded(int instanceId, ITagSourceSettings settings)
        {
            this.OnInstanceAddedOrLoaded(instanceId, null);
        }

        public void InstanceUpdated(int instanceId, ITagSourceSettings settings)
        {
            throw new NotSupportedException();
        }

        public void InstanceRemoved(int instanceId)
        {
            throw new NotSupportedException();
        }

        public System.Threading.Tasks.Task RefreshAsync(int instanceId)
        {
            lock (this.syncRoot)
            {
                // A call made while a refresh is running gets the running task instead of starting
                // a second one.
                if (this.refreshTask == null)
                {
                    this.refreshTask = System.Threading.Tasks.Task.Factory.StartNew(() =>
                    {
                        try
                        {
                            if (!this.isDisposed)
                            {
                                // cacheTimestamp is read when the task body runs, not when it was
                                // queued, so it reflects any refresh that finished before.
                                this.Refresh(this.cacheTimestamp);
                            }
                        }
                        catch (Exception e)
                        {
                            ApplicationLog.WriteError(e);
                        }
                        finally
                        {
                            // Taking the lock here also waits until RefreshAsync has stored the
                            // task, so a very fast task cannot clear refreshTask before it is
                            // assigned and leave it set forever.
                            lock (this.syncRoot)
                            {
                                this.refreshTask = null;
                            }
                        }
                    });
                }

                return this.refreshTask;
            }
        }

        private void OnInstanceAddedOrLoaded(int instanceId, string cacheTimestamp)
        {
            // Only the first add or load takes effect; later calls return without subscribing
            // again.
            if (this.instanceId != 0)
            {
                return;
            }

            this.instanceId = instanceId;
            this.cacheTimestamp = cacheTimestamp;
            this.eventHub.Subscribe<ActivityUpdateCommitedEvent>(this.OnActivityUpdateCommited);
            this.eventHub.Subscribe<GroupUpdateCommitedEvent>(this.OnGroupUpdateCommited);
            this.eventHub.Subscribe<GroupListUpdateCommitedEvent>(this.OnGroupListUpdateCommited);
            this.eventHub.Subscribe<ActiveTagCommitedEvent>(this.OnActiveTagCommited);

            this.RefreshAsync(instanceId).ContinueWith(t =>
            {
                if (t.Exception != null)
                {
                    ApplicationLog.WriteError(t.Exception);
                }
            });
        }

        private void OnActivityUpdateCommited(ActivityUpdateCommitedEvent subject)
        {
            // BatchUpdated triggers a refresh regardless of timeline; otherwise only changes on
            // the tags timeline count. The first such event also triggers the lazy timeline id
            // lookup.
            if (subject.BatchUpdated || subject.Created.Union(subject.Updated).Union(subject.Deleted).Any(x => x.Timeline.TimelineId == this.tagTimelineId.Value))
            {
                this.StartRefreshTimer();
            }
        }

        private void OnGroupUpdateCommited(GroupUpdateCommitedEvent subject)
        {
            if (subject.Created.Union(subject.Updated).Union(subject.Deleted).Any(x => x.Timeline.TimelineId == this.tagTimelineId.Value))
            {
                this.StartRefreshTimer();
            }
        }

        private void OnGroupListUpdateCommited(GroupListUpdateCommitedEvent subject)
        {
            if (subject.Created.Union(subject.Updated).Union(subject.Deleted).Any(x => x.Timeline.TimelineId == this.tagTimelineId.Value))
            {
                this.StartRefreshTimer();
            }
        }

        private void OnActiveTagCommited(ActiveTagCommitedEvent subject)
        {
            this.StartRefreshTimer();
        }

        private void StartRefreshTimer()
        {
            // Stopping first restarts the countdown, so commits at 0, 50 and 120 ms lead to one
            // refresh at about 220 ms.
            this.refreshTimer.Stop();
            if (this.isDisposed)
            {
                return;
            }

            this.refreshTimer.Start();
        }

        private void Refresh(string cacheTimestamp)
        {
            var currentCacheTimestamp = this.localTagTimelineRepository.GetCurrentTimestamp(); 
            // Example: a stored "120" with a database value of 120 gives equal strings and nothing
            // happens; 135 reloads the items and stores "135". A null result with no stored value
            // also counts as unchanged.
            string currentCommitsTimestampString = currentCacheTimestamp == null ? null : currentCacheTimestamp.ToString();
            if (currentCommitsTimestampString == cacheTimestamp)
            {
                return;
            }
            
            var items = this.localTagTimelineRepository.GetTagSourceItems();
            tagSourceCache.Update(this.instanceId, items, currentCommitsTimestampString,false);
            // Stored only after the cache update returns, so if the update throws, the next
            // refresh still sees a difference and tries again.
            this.cacheTimestamp = currentCommitsTimestampString;
        }

        private int GetTagTimelineId()
        {
            return this.timelineRepository.GetLocalTimeline("ManicTime/Tags").TimelineId;
        }

        public void Dispose()
        {
            if (this.isDisposed)
            {
                return;
            }

            // Stopping the timer and setting the flag prevents new timer runs; a refresh that is
            // already queued also checks the flag before touching the database.
            this.refreshTimer.Stop();
            this.isDisposed = true;
        }
    }
}
