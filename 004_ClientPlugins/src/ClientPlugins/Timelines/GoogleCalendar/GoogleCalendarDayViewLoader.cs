/*
 * Loads Google Calendar events for a day view inside Task.RunNow and reports them through
 * onLoadComplete. Each timeline is loaded on its own, and the callback gets a one-entry dictionary
 * for each one, so a failure in one timeline does not stop the others. The timestamp values in the
 * input dictionary are not read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Client.Views.DayView;
using Oblatix.ManicTime.Plugins;
using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Plugins.Folders;
using Oblatix.ManicTime.Plugins.Groups;
using Oblatix.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly GoogleCalendarImporter googleCalendarImporter;

        public GoogleCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GoogleCalendarImporter googleCalendarImporter)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.googleCalendarImporter = googleCalendarImporter;
        }

        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            Task.RunNow(() =>
            {
                try
                {
                    foreach (var googleCalendarTimeline in timelinesWithTimestamps.Keys)
                    {
                        try
                        {
                            // The from and to times are passed through unchanged, unlike the
                            // activity fetcher, which adds one to its end. Each result carries an
                            // empty folder array and a null third argument. If onLoadComplete
                            // itself throws here, the catch below reports the same timeline again
                            // with null.
                            onLoadComplete(new[] { googleCalendarTimeline }.ToDictionary(x => x,
                                c => new DayViewLoadResult(googleCalendarImporter.GetEvents(((GoogleCalendarTimeline)c).TimelineKey,
                                    () => timelineEntityFactory.Create<Group>(googleCalendarTimeline),
                                    () => timelineEntityFactory.Create<Activity>(googleCalendarTimeline),
                                    ((GoogleCalendarTimeline)c).CalendarsToShow, fromLocalTime, toLocalTime), new Folder[0], null)), null);
                        }
                        catch (Exception e)
                        {
                            // A failed timeline gets a null result together with its exception,
                            // and the loop continues with the next key.
                            onLoadComplete(new[] { googleCalendarTimeline }.ToDictionary(c => c, c => (DayViewLoadResult)null), e);
                        }
                    }
                }
                catch (Exception e)
                {
                    // This runs only if something outside the per-timeline handler throws. Every
                    // key then gets a null result with that exception.
                    onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(c => c, c => (DayViewLoadResult)null), e);
                }
            });
        }
    }
}
