/*
 * Supplies activities for searching Outlook calendar timelines. For each timeline it asks the
 * importer for that timeline's events and yields them lazily, one timeline after another.
 */
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Oblatix.ManicTime.Client.Plugins;
using Oblatix.ManicTime.Plugins;
using ManicTime.Client;
using System.Collections.Generic;

namespace ClientPlugins.Timelines.OutlookCalendar
{
  public class OutlookCalendarActivityFetcher : IActivityFetcher
  {
    private readonly ITimelineEntityFactory _timelineEntityFactory;

    public OutlookCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory)
    {
      _timelineEntityFactory = timelineEntityFactory;
    }

    public IEnumerable<Oblatix.ManicTime.Plugins.Activities.Activity> Enumerate(Oblatix.ManicTime.Plugins.Timelines.Timeline[] timelines, int startDate, int endDate, string query, 
      bool matchAdditionalData)
    {

      foreach (var timeline in timelines)
      {
        // The cast throws InvalidCastException for any timeline that is not an
        // OutlookCalendarTimeline.
        var outlookTimeline = (OutlookCalendarTimeline)timeline;
        var result = OutlookCalendarImporter.GetEvents(outlookTimeline.OutlookCalendars, outlookTimeline.UseCategories,
          () => _timelineEntityFactory.Create<Oblatix.ManicTime.Plugins.Groups.Group>(outlookTimeline),
          () => _timelineEntityFactory.Create<Oblatix.ManicTime.Plugins.Activities.Activity>(outlookTimeline), 
          DayStartShiftHelper.AsStartDateTime(startDate), DayStartShiftHelper.AsStartDateTime(endDate + 1));
        foreach (var activity in result)
        {
          yield return activity;
        }
      }

    }

  }
}
