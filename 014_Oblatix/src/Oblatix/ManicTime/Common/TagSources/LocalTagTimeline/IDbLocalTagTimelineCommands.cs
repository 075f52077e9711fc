/*
 * Builds the database commands that read the tags timeline's latest change timestamp and its
 * per-group-list notes.
 */
using System.Data;

namespace Oblatix.ManicTime.Common.TagSources.LocalTagTimeline
{
    public interface IDbLocalTagTimelineCommands
    {
        IDbCommand CreateGetCurrentTimestamp(int timelineId);
        IDbCommand CreateGetDistinctTagsWithNotes(int timelineId);
    }
}
