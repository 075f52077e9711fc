/*
 * Loads Outlook events for the day view on a background work item and reports each timeline
 * separately through onLoadComplete, passing a one-entry dictionary each time. Errors are caught
 * per timeline, so a failing calendar still lets the remaining timelines load. The outer handler
 * covers failures that escape the per-timeline handling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Client.Views.DayView;
using Oblatix.ManicTime.Plugins;
using Oblatix.ManicTime.Plugins.Timelines;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.OutlookCalendar
{
  public class OutlookCalendarDayViewLoader : IDayViewLoader
  {
    private readonly ITimelineEntityFactory _timelineEntityFactory;

    public OutlookCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory)
    {
      _timelineEntityFactory = timelineEntityFactory;
    }

    public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, 
      Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
    {
      // The work runs on a queued worker, so BeginLoad returns at once and onLoadComplete is
      // called off the caller's thread.
      ThreadHelper.QueueUserWorkItem(() =>
      {
        try
        {
          foreach (var timeline in timelinesWithTimestamps.Keys)
          {
            try
            {
              var outlookTimeline = (OutlookCalendarTimeline)timeline;
              // The result carries the imported events, an empty folder array and null as its
              // third argument, keyed by this single timeline.
              onLoadComplete(new Timeline[] { timeline }.ToDictionary(t => t, t => new DayViewLoadResult(
                OutlookCalendarImporter.GetEvents(outlookTimeline.OutlookCalendars, outlookTimeline.UseCategories,
                () => _timelineEntityFactory.Create<Oblatix.ManicTime.Plugins.Groups.Group>(outlookTimeline), 
                () => _timelineEntityFactory.Create<Oblatix.ManicTime.Plugins.Activities.Activity>(outlookTimeline), 
                fromLocalTime, toLocalTime
                ),
                new Oblatix.ManicTime.Plugins.Folders.Folder[0], null
              )), null);
            }
            catch (Exception exc)
            {
              ApplicationLog.WriteError(exc);
              // A failed timeline is reported with a null result and its exception, then the loop
              // moves on.
              onLoadComplete(new Timeline[] { timeline }.ToDictionary(t => t, t => (DayViewLoadResult)null), exc);
            }
          }
        }
        catch (Exception ex)
        {
          ApplicationLog.WriteError(ex);
          // This is reached only if the inner handler itself throws. Every timeline is then
          // reported with null, including any that already had a callback.
          onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(t => t, t => (DayViewLoadResult)null), ex);
        }
      });
    }
  }
}
