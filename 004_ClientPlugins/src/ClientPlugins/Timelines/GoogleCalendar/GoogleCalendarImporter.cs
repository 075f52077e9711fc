/*
 * Turns calendars returned by GoogleCalendarService into plugin groups and activities. It creates
 * them through factory callbacks that the caller supplies, so the entities belong to the caller's
 * timeline. Each calendar becomes one group that is shared by all of its events.
 */
using System;
using System.Linq;
using Oblatix.ManicTime.Plugins;
using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Plugins.Groups;
using ManicTime.Client;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarImporter
    {
        private readonly GoogleCalendarService googleCalendarService;

        public GoogleCalendarImporter(GoogleCalendarService googleCalendarService)
        {
            this.googleCalendarService = googleCalendarService;
        }

        public Activity[] GetEvents(string timelineKey, Func<Group> createGroup, Func<Activity> createActivity, string[] calendarIds, DateTime from, DateTime to)
        {
            // ToArray runs the create callbacks before the method returns, so enumerating the
            // result again does not create new entities.
            return googleCalendarService.GetCalendarEvents(timelineKey, from, to, calendarIds).SelectMany(c => {
                var group = createGroup();
                group.DisplayName = c.Title;
                group.Color = c.Color;
                group.SourceId = c.Id;
                // Timed events are always kept. An all-day event is kept only if it covers the
                // whole requested range by date, starting on or before from's date and ending on
                // or after to's date. For a range from day 3 to day 4, an all-day event on days 3
                // to 4 is kept and one on day 3 alone is dropped.
                return c.CalendarEvents.Where(c1 => { if (c1.IsAllDay) { return c1.StartTime.AsStartDate() <= from.AsStartDate() && c1.EndTime.AsStartDate() >= to.AsStartDate(); } else { return true; } }).Select(c1 =>
                    {
                        var activity = createActivity();
                        activity.DisplayName = c1.Summary;
                        activity.StartTime = c1.StartTime;
                        activity.EndTime = c1.EndTime;
                        activity.Group = group;
                        activity.AdditionalData = c1.Description;
                        activity.IsSingleDayActivity = c1.IsAllDay;
                        return activity;
                    });
            }).ToArray();
        }
    }
}
