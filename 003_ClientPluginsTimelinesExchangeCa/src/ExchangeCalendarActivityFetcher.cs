using System;
using System.Collections.Generic;
using Oblatix.ManicTime.Client.Exchange365WebService;
using Oblatix.ManicTime.Client.Plugins;
using Oblatix.ManicTime.Common.Servers.Repositories;
using Oblatix.ManicTime.Plugins;
using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Plugins.Timelines;
using ManicTime.Client;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
	// Fetches events from Exchange Calendar for given time period
	public class ExchangeCalendarActivityFetcher : IActivityFetcher
	{
		private readonly ITimelineEntityFactory _timelineEntityFactory;
		private readonly IPasswordEncryptor _iPasswordEncryptor;

		public ExchangeCalendarActivityFetcher(
			ITimelineEntityFactory timelineEntityFactory,
			IPasswordEncryptor iPasswordEncryptor)
		{
			_timelineEntityFactory = timelineEntityFactory;
			_iPasswordEncryptor = iPasswordEncryptor;
		}

		/// <summary>
		/// Dates arrive as the host's day numbers and are read from the start of startDate to the
		/// start of the day after endDate; each timeline is fetched in turn and its events are yielded lazily, so an Exchange error
		/// stops enumeration partway through.
		/// </summary>
		public IEnumerable<Activity> Enumerate(Timeline[] timelines, int startDate, int endDate, string query, bool matchAdditionalData)
		{
			foreach (var timeline in timelines)
			{
				var timelineTextData = ExchangeCalendarTimeline.GetTextData<ExchangeCalendarTextData>(timeline);
				// The password is decrypted only when the importer asks for it, so the plain text
				// never sits in a field of this class.
				var activities = ExchangeCalendarImporter.GetEvents(
					timelineTextData.ExchangeCalendar,
					() => _timelineEntityFactory.Create<Oblatix.ManicTime.Plugins.Groups.Group>(timeline),
					() => _timelineEntityFactory.Create<Activity>(timeline),
					DayStartShiftHelper.AsStartDateTime(startDate),
					DayStartShiftHelper.AsStartDateTime(endDate + 1),
					encrypted => _iPasswordEncryptor.Decrypt(encrypted));
				foreach (var activity in activities)
				{
					yield return activity;
				}
			}
		}
	}
}
