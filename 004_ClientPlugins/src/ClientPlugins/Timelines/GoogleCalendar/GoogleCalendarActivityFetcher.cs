/*
 * Collects activities for a search over one or more Google Calendar timelines by asking the shared
 * importer for each timeline's events and flattening them into one sequence.
 */
using Oblatix.ManicTime.Client.Plugins;
using Oblatix.ManicTime.Plugins;
using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Plugins.Groups;
using Oblatix.ManicTime.Plugins.Timelines;
using ManicTime.Client;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly GoogleCalendarImporter googleCalendarImporter;

        public GoogleCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, GoogleCalendarImporter googleCalendarImporter)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.googleCalendarImporter = googleCalendarImporter;
        }

        public IEnumerable<Activity> Enumerate(Timeline[] timelines, int startDate, int endDate, string query, bool matchAdditionalData)
        {
            // Every timeline must be a GoogleCalendarTimeline or the cast throws. The end passed
            // is endDate + 1, so with startDate 5 and endDate 7 the range runs from 5's start to
            // 8's start and includes day 7. SelectMany is lazy, so no events are fetched until the
            // caller enumerates.
            return timelines.SelectMany(c => googleCalendarImporter.GetEvents(((GoogleCalendarTimeline)c).TimelineKey,
                () => timelineEntityFactory.Create<Group>(c), () => timelineEntityFactory.Create<Activity>(c), ((GoogleCalendarTimeline)c).CalendarsToShow,
                startDate.AsStartDateTime(), (endDate + 1).AsStartDateTime()));
        }
    }
}
