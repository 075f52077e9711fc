/*
 * Loads Exchange calendar events for the day view on a thread-pool work item and reports each
 * timeline through its own onLoadComplete call. For each timeline, its stored settings are passed
 * to ExchangeCalendarImporter.GetEvents with the requested local time range, entity factories for
 * groups and activities, and on-demand password decryption.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Client.Plugins;
using Oblatix.ManicTime.Client.Views.DayView;
using Oblatix.ManicTime.Common.Servers.Repositories;
using Oblatix.ManicTime.Plugins;
using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Plugins.Timelines;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
	// Fetches recorded data for single timeline to show it in day view
	public class ExchangeCalendarDayViewLoader : IDayViewLoader
	{
		private readonly ITimelineEntityFactory _timelineEntityFactory;
		private readonly IPasswordEncryptor _iPasswordEncryptor;

		public ExchangeCalendarDayViewLoader(
			ITimelineEntityFactory timelineEntityFactory,
			IPasswordEncryptor iPasswordEncryptor)
		{
			_timelineEntityFactory = timelineEntityFactory;
			_iPasswordEncryptor = iPasswordEncryptor;
		}

		public void BeginLoad(
			Dictionary<Timeline, object> timelinesWithTimestamps,
			DateTime fromLocalTime,
			DateTime toLocalTime,
			Action<Dictionary<Timeline, DayViewLoadResult>,
			Exception> onLoadComplete)
		{
			// The work runs off the caller's thread, so onLoadComplete is invoked from a worker
			// thread, once per timeline.
			ThreadHelper.QueueUserWorkItem(() =>
			{
				try
				{
					foreach (var timeline in timelinesWithTimestamps.Keys)
					{
						try
						{
							// ToDictionary runs the selector immediately, so an Exchange or
							// decryption error is thrown here and reaches the catch below before
							// the callback gets a result.
							onLoadComplete(new[] { timeline }.ToDictionary(t => t, t =>
							{
								var activities = ExchangeCalendarImporter.GetEvents(
									ExchangeCalendarTimeline.GetTextData<ExchangeCalendarTextData>(timeline).ExchangeCalendar,
									() => _timelineEntityFactory.Create<Oblatix.ManicTime.Plugins.Groups.Group>(timeline),
									() => _timelineEntityFactory.Create<Activity>(timeline),
									fromLocalTime,
									toLocalTime,
									encrypted => _iPasswordEncryptor.Decrypt(encrypted));
								return new DayViewLoadResult(activities: activities);
							}), null);
						}
						catch (Exception ex)
						{
							ApplicationLog.WriteError(ex);
							// A failing timeline is reported with a null result and its exception,
							// and the loop then moves on to the next timeline.
							onLoadComplete(new[] { timeline }.ToDictionary(t => t, t => (DayViewLoadResult)null), ex);
						}
					}
				}
				catch (Exception ex)
				{
					ApplicationLog.WriteError(ex);
					// Reached only if enumerating the keys or the inner catch itself throws; every
					// timeline is then reported as null with that exception.
					onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(t => t, t => (DayViewLoadResult)null), ex);
				}
			});
		}
	}
}
