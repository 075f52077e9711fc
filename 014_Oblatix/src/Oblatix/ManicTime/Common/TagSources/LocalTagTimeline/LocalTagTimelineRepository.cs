/*
 * Reads the local tags timeline from the database and turns it into tag source items: one item per
 * group list and distinct note, each carrying the newest matching activity timestamp. The timeline
 * id is looked up once, on first use, and both queries reuse it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Oblatix.ManicTime.Common.ActivityTimelines.Timelines;
using Oblatix.ManicTime.Common.DataAccess;
using Oblatix.ManicTime.Common.Infrastructure.UnitOfWork;
using Oblatix.ManicTime.Plugins.GroupLists;
using Oblatix.ManicTime.Plugins.Timelines;
using Oblatix.ManicTime.Plugins.Timelines.Tags;
using Oblatix.ManicTime.Shared.Helpers;

namespace Oblatix.ManicTime.Common.TagSources.LocalTagTimeline
{
    public class LocalTagTimelineRepository
    {
        private readonly IDbGateway dbGateway;
        private readonly IDbLocalTagTimelineCommands dbCommands;
        private readonly Func<IUnitOfWork> createUnitOfWork;
        private readonly IGroupListRepository groupListRepository;
        private readonly Lazy<int> lazyTagTimelineId;

        public LocalTagTimelineRepository(IDbGateway dbGateway, IDbLocalTagTimelineCommands dbCommands, ITimelineRepository timelineRepository, Func<IUnitOfWork> createUnitOfWork, IGroupListRepository groupListRepository)
        {
            this.dbGateway = dbGateway;
            this.dbCommands = dbCommands;
            this.createUnitOfWork = createUnitOfWork;
            this.groupListRepository = groupListRepository;
            this.lazyTagTimelineId = new Lazy<int>(() => timelineRepository.GetLocalTimeline("ManicTime/Tags").TimelineId);
        }

        public int? GetCurrentTimestamp()
        {
            // The query's max is NULL when the timeline has no rows in any of the tables it
            // covers, and the nullable result carries that case.
            return dbGateway.ExecuteNullableScalar<int>(dbCommands.CreateGetCurrentTimestamp(this.lazyTagTimelineId.Value));
        }

        public TagSourceItemWithUpdatedTimestamp[] GetTagSourceItems()
        {
            using (var unitOfWork = this.createUnitOfWork())
            {
                var tagsWithNotes = dbGateway.ExecuteQuery<int, string, int>(dbCommands.CreateGetDistinctTagsWithNotes(this.lazyTagTimelineId.Value)).ToArray();
                // With no activities on the timeline the result is empty, even if group lists
                // exist.
                if (tagsWithNotes.Length == 0)
                {
                    return new TagSourceItemWithUpdatedTimestamp[0];
                }

                // Entity1, Entity2 and Entity3 are the query's GroupListId, TextData and max
                // timestamp, by position. Rows are grouped by group list and then by the Notes
                // parsed from TextData, so different TextData with the same notes merge and keep
                // the larger timestamp; e.g. rows (5, text A with notes x, 10) and (5, text B with
                // notes x, 12) become group list 5 -> (x, 12).
                var tagsWithNotesGroupedByGroupListId = tagsWithNotes.GroupBy(t => t.Entity1).Select(g => new
                {
                    GroupListId = g.Key,
                    NotesWithTimestamps = g
                        .GroupBy(t => new TextDataSerializer<TagActivityTextData> {TextData = t.Entity2}.Data.Notes)
                        .Select(g1 => Tuple.Create(g1.Key, (int?) g1.Max(t => t.Entity3)))
                        .ToArray()
                }).ToDictionary(x => x.GroupListId, x => x.NotesWithTimestamps);

                var groupLists = this.groupListRepository.Get(new GroupListQuery());
                unitOfWork.Complete();
                // Every group list yields at least one item: a list with no activities gets one
                // item with null Notes and null UpdatedTimestamp, because the fallback is a single
                // (null, null) tuple. Tags holds the display names of the group list's entries.
                return groupLists.SelectMany(gl => tagsWithNotesGroupedByGroupListId.GetValueOrDefault(gl.GroupListId) ?? new[] {(string) null}.Select(ks => Tuple.Create(ks, new int?())), (gl, n) => new TagSourceItemWithUpdatedTimestamp
                {
                    Tags = gl.Select(gl1 => gl1.DisplayName).ToArray(),
                    Notes = n.Item1,
                    UpdatedTimestamp = n.Item2
                }).ToArray();
            }
        }
    }
}
