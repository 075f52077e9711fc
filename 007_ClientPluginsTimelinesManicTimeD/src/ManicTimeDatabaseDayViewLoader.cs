/*
 * Serves the day view for timelines that mirror a timeline in another database file. Load and
 * update both go through Begin, which handles each timeline in turn on a worker thread. Load
 * parses the timeline's source address, opens the file, and reads activities and folders in the
 * range, plus deleted entities when a timestamp is given. Each result carries the file's current
 * timestamp. A timestamp that is not a boxed int counts as absent and gives a full read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Client.Views.DayView;
using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Common.ActivityTimelines.DeletedEntities;
using Oblatix.ManicTime.Common.Servers.Repositories;
using Oblatix.ManicTime.Plugins.Folders;
using Oblatix.ManicTime.Plugins.GroupLists;
using Oblatix.ManicTime.Plugins.Groups;
using Oblatix.ManicTime.Plugins.Timelines;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.ManicTimeDatabase
{
    /// <summary>
    /// Loads the source timeline's activities, with their groups, group lists and folders, from
    /// the other database file; as updater it gives what changed since the timestamp of the last
    /// load. Each timeline reports through its own callback, with its own error.
    /// </summary>
    public class ManicTimeDatabaseDayViewLoader : IDayViewLoader, IDayViewUpdater
    {
        private readonly ManicTimeDatabaseReader _databaseReader;
        private readonly IPasswordEncryptor _passwordEncryptor;

        public ManicTimeDatabaseDayViewLoader(ManicTimeDatabaseReader databaseReader, IPasswordEncryptor passwordEncryptor)
        {
            _databaseReader = databaseReader;
            _passwordEncryptor = passwordEncryptor;
        }

        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            // A load ignores any timestamps given and maps each timeline to null, so Load reads
            // everything in the range.
            Begin(timelinesWithTimestamps.Keys.ToDictionary(t => t, t => (object)null), fromLocalTime, toLocalTime, onLoadComplete);
        }

        public void BeginUpdate(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onUpdateComplete)
        {
            Begin(timelinesWithTimestamps, fromLocalTime, toLocalTime, onUpdateComplete);
        }

        private void Begin(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onComplete)
        {
            // Runs off the caller's thread, so onComplete is invoked from the worker thread.
            ThreadHelper.QueueUserWorkItem(() =>
            {
                foreach (var timelineWithTimestamp in timelinesWithTimestamps)
                {
                    var timeline = timelineWithTimestamp.Key;
                    try
                    {
                        // One callback per timeline, so one timeline's failure does not withhold
                        // the results already reported for the others.
                        onComplete(new[] { timeline }.ToDictionary(t => t, t => Load(t, timelineWithTimestamp.Value as int?, fromLocalTime, toLocalTime)), null);
                    }
                    catch (Exception ex)
                    {
                        ApplicationLog.WriteError(ex);
                        // The failing timeline is reported with a null result and its exception,
                        // and the loop goes on to the next timeline.
                        onComplete(new[] { timeline }.ToDictionary(t => t, t => (DayViewLoadResult)null), ex);
                    }
                }
            });
        }

        /// <summary>
        /// Without a timestamp everything in the range; with one only what changed after it, and
        /// what was deleted.
        /// </summary>
        private DayViewLoadResult Load(Timeline timeline, int? timestamp, DateTime fromLocalTime, DateTime toLocalTime)
        {
            var info = ManicTimeDatabaseTimelineInfo.Parse(timeline.SourceAddress, _passwordEncryptor);
            using (var connection = _databaseReader.OpenConnection(info.Database.Path, info.Database.Password))
            {
                // Taken on the same connection, before the activity and deletion queries run.
                var newTimestamp = _databaseReader.GetTimestamp(connection);
                var timelines = new Dictionary<int, Timeline> { { info.TimelineId, timeline } };
                // Starts empty; the reader fills it during the activity query, and its values are
                // returned with the result.
                var folders = new Dictionary<int, Folder>();
                var query = new ActivityQuery().WithTimelineIds(new[] { info.TimelineId }).WithFromTime(fromLocalTime).WithToTime(toLocalTime);
                if (timestamp.HasValue)
                    query.WithUpdatedAfter(timestamp.Value);

                var activities = _databaseReader.GetActivities(connection, query, timelines, folders, new Dictionary<int, Group>(), new Dictionary<int, GroupList>());
                // A full read without a timestamp returns an empty list of deleted entities.
                var deletedEntities = timestamp.HasValue
                    ? _databaseReader.GetDeletedEntities(connection, new DeletedEntityQuery().WithTimelineIds(new[] { info.TimelineId }).WithDeletedAfter(timestamp.Value), timelines)
                    : new DeletedEntity[0];
                return new DayViewLoadResult(activities, folders.Values.ToArray(), newTimestamp, deletedEntities);
            }
        }
    }
}
