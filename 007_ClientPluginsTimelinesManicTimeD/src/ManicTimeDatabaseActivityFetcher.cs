/*
 * Reads activities for a set of timelines from ManicTime database files and filters them by an
 * optional text query. Enumerate groups the timelines by the database parsed from each source
 * address. It then opens one connection per database, queries activities in the date range with
 * the newest end date first, and yields the matches lazily.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using Oblatix.ManicTime.Client.Plugins;
using Oblatix.ManicTime.Common.Servers.Repositories;
using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Plugins.Folders;
using Oblatix.ManicTime.Plugins.Groups;
using Oblatix.ManicTime.Plugins.GroupLists;
using Oblatix.ManicTime.Plugins.Timelines;
using Oblatix.ManicTime.Shared.ManicTimeGrammar;
using Oblatix.ManicTime.Shared.ManicTimeGrammar.QueryEvaluation;

namespace ClientPlugins.Timelines.ManicTimeDatabase
{
	public class ManicTimeDatabaseActivityFetcher : IActivityFetcher
	{
		private readonly ManicTimeDatabaseReader _databaseReader;
		private readonly MTGrammarWrapper _queryParser;
		private readonly IPasswordEncryptor _passwordEncryptor;

		public ManicTimeDatabaseActivityFetcher(
			ManicTimeDatabaseReader databaseReader,
			MTGrammarWrapper queryParser,
			IPasswordEncryptor passwordEncryptor)
		{
			_databaseReader = databaseReader;
			_queryParser = queryParser;
			_passwordEncryptor = passwordEncryptor;
		}

		public IEnumerable<Activity> Enumerate(
			Timeline[] timelines,
			int startDate,
			int endDate,
			string query,
			bool matchAdditionalData)
		{
			// A null or empty query creates no matcher, so every activity that is read gets
			// yielded.
			var queryMatcher = !string.IsNullOrEmpty(query)
				? new QueryToActivityMatcher(_queryParser, query)
				: null;

			var timelinesByDatabase = GroupTimelinesByDatabase(timelines);

			foreach (var databaseInfoToTimelines in timelinesByDatabase) {
				var databaseInfo = databaseInfoToTimelines.Key;
				// Keyed by the timeline ID inside that database; two timelines with the same ID in
				// one database make ToDictionary throw.
				var timelineIdToTimeline = databaseInfoToTimelines.Value.ToDictionary(t => t.Item2, t => t.Item1);
				// These lookups start empty for each database and are passed to the reader along
				// with the timeline map.
				var timelineIdToFolder = new Dictionary<int, Folder>();
				var timelineIdToGroup = new Dictionary<int, Group>();
				var timelineIdToGroupList = new Dictionary<int, GroupList>();

				// Because the method is an iterator, the connection opens only when enumeration
				// reaches this database, and the using block disposes it even if the caller stops
				// early.
				using (var connection = _databaseReader.OpenConnection(databaseInfo.Path, databaseInfo.Password)) {
					var activityQuery = new ActivityQuery()
						.WithTimelineIds(timelineIdToTimeline.Keys.ToArray())
						.WithFromDate(startDate)
						.WithToDate(endDate)
						.WithOrderByEndLocalDateDescending(true);

					var activities = _databaseReader.GetActivities(
						connection,
						activityQuery,
						timelineIdToTimeline,
						timelineIdToFolder,
						timelineIdToGroup,
						timelineIdToGroupList);

					foreach (var activity in activities.Where(
						activity =>
							(queryMatcher == null)
							|| queryMatcher.IsSatisfiedBy(activity, matchAdditionalData)))
					{
						yield return activity;
					}

					connection.Close();
				}
			}
		}

		/// <summary>
		/// Parses each timeline's SourceAddress into its database and in-database timeline ID, then
		/// groups the timelines per database so each database is opened once.
		/// </summary>
		private Dictionary<ManicTimeDatabaseInfo, Tuple<Timeline, int /* real timeline ID */>[]> GroupTimelinesByDatabase(
			IEnumerable<Timeline> timelines)
		{
			return timelines
				.Select(t => new { Timeline = t, Info = ManicTimeDatabaseTimelineInfo.Parse(t.SourceAddress, _passwordEncryptor) })
				.GroupBy(x => x.Info.Database)
				.ToDictionary(
					g => g.Key,
					g => g.Select(t => Tuple.Create(t.Timeline, t.Info.TimelineId)).ToArray());
		}
	}
}
