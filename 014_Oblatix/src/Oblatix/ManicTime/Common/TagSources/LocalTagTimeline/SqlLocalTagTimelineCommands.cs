/*
 * Creates the two SQL commands behind the local tag timeline repository, each bound to one
 * timeline through a TimelineId parameter.
 */
using System.Data;
using Oblatix.ManicTime.Common.DataAccess;
using Oblatix.ManicTime.Shared.Database;

namespace Oblatix.ManicTime.Common.TagSources.LocalTagTimeline
{
    public class SqlLocalTagTimelineCommands : IDbLocalTagTimelineCommands
    {
        private readonly IDbCommandFactory commandFactory;

        public SqlLocalTagTimelineCommands(IDbCommandFactory commandFactory)
        {
            this.commandFactory = commandFactory;
        }

        public IDbCommand CreateGetCurrentTimestamp(int timelineId)
        {
            // Takes the largest of the newest update times in Activity, Group and GroupList and
            // the newest deletion time in DeletedEntity, so additions, edits and deletions all
            // move the result; e.g. 40, 12, NULL and 45 give 45. MAX ignores NULLs, so a timeline
            // with no rows in any of the tables yields NULL.
            var command = this.commandFactory.CreateCommand(@"select max(UpdatedTimestamp) from (select max(UpdatedTimestamp) UpdatedTimestamp from Activity where TimelineId = @TimelineId union " + 
                                                            "select max(UpdatedTimestamp) UpdatedTimestamp from [Group] where TimelineId = @TimelineId union " +
                                                            "select max(UpdatedTimestamp) UpdatedTimestamp from GroupList where TimelineId = @TimelineId union " +
                                                            "select max(DeletedTimestamp) UpdatedTimestamp from DeletedEntity where TimelineId = @TimelineId " +
                                                            ") t ");
            command.AddParameter("TimelineId", timelineId);
            return command;
        }

        public IDbCommand CreateGetDistinctTagsWithNotes(int timelineId)
        {
            // Column order matters: the repository reads GroupListId, TextData and the timestamp
            // by position. Activities with the same group list and text collapse into one row
            // carrying their newest timestamp.
            var command = this.commandFactory.CreateCommand(
                            "select GroupListId, TextData, max(UpdatedTimestamp) MaxUpdatedTimestamp " +
                            "from Activity " +
                            "where TimelineId = @TimelineId" + 
                            " group by GroupListId, TextData");
            command.AddParameter("TimelineId", timelineId);

            return command;
        }
    }
}
