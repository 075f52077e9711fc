/*
 * Deletes group lists and groups on the local tags timeline that the repositories report as
 * unused. Group and group list commits always schedule a cleanup, while activity commits schedule
 * one only when one of their activities lies on the tags timeline. Every request goes to a
 * SingleInstanceDelayedTaskAction with a three-second delay, which runs CleanTags.
 */
using System;
using System.Linq;
using Oblatix.ManicTime.Common;
using Oblatix.ManicTime.Common.ActivityTimelines.Activities;
using Oblatix.ManicTime.Common.ActivityTimelines.Groups;
using Oblatix.ManicTime.Common.ActivityTimelines.GroupLists;
using Oblatix.ManicTime.Common.ActivityTimelines.Timelines;
using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Plugins.GroupLists;
using Oblatix.ManicTime.Plugins.Groups;
using Oblatix.ManicTime.Plugins.Timelines;

namespace TagPlugins.LocalTagTimeline
{
    public class TagCleaner
    {
        private Timeline tagTimeline;

        private readonly ITimelineRepository timelineRepository;
        private readonly IGroupListRepository groupListRepository;
        private readonly IGroupRepository groupRepository;
        private readonly SingleInstanceDelayedTaskAction cleaningJob;
        
        
        public Timeline TagTimeline
        {
            // Looked up on first access and kept afterwards.
            get { return tagTimeline ?? (tagTimeline = timelineRepository.GetLocalTimeline("ManicTime/Tags")); }
        }

        public TagCleaner(IGroupListRepository groupListRepository, IGroupRepository groupRepository, ITimelineRepository timelineRepository, IEventHub eventHub)
        {
            this.timelineRepository = timelineRepository;
            this.groupListRepository = groupListRepository;
            this.groupRepository = groupRepository;
            eventHub.Subscribe<ActivityUpdateCommitedEvent>(OnActivityUpdateCommited);
            eventHub.Subscribe<GroupUpdateCommitedEvent>(OnGroupUpdateCommited);
            eventHub.Subscribe<GroupListUpdateCommitedEvent>(OnGroupListUpdateCommited);
            this.cleaningJob = new SingleInstanceDelayedTaskAction(this.CleanTags, TimeSpan.FromSeconds(3));
        }

        private void OnGroupListUpdateCommited(GroupListUpdateCommitedEvent subject)
        {
            this.cleaningJob.Run();
        }

        private void OnGroupUpdateCommited(GroupUpdateCommitedEvent subject)
        {
            this.cleaningJob.Run();
        }

        private void OnActivityUpdateCommited(ActivityUpdateCommitedEvent subject)
        {
            // UpdatedOldValues is included so the previous values of updated activities are
            // checked against the tags timeline as well.
            var updatedActivities = subject.Created.Concat(subject.Updated).Concat(subject.Deleted).Concat(subject.UpdatedOldValues).ToList();    
            if (updatedActivities.Any(a => a.Timeline.TimelineId == this.TagTimeline.TimelineId))
            {
                this.cleaningJob.Run();        
            }
        }

        private void CleanTags()
        {
            // Group lists are removed first, so the group query runs after those deletions; each
            // Delete is skipped when nothing is unused.
            var unusedGroupLists = this.groupListRepository.GetUnusedToDelete(this.TagTimeline.TimelineId);
            if (unusedGroupLists.Any())
            {
                this.groupListRepository.Delete(unusedGroupLists);    
            }

            var unusedGroups = this.groupRepository.GetUnusedToDelete(this.TagTimeline.TimelineId);
            if (unusedGroups.Any())
            {
                this.groupRepository.Delete(unusedGroups);
            }
        }
    }
}
