/*
 * Tests the Google Calendar plugin against a local GoogleCalendarServer serving three calendars
 * from a JSON file. The constructor sets the static GoogleCalendarService.ApiAddress, which every
 * test then uses, and Dispose stops the server after each test. One test goes through the day
 * loader, which turns the chosen calendars into groups. Another calls the importer directly to
 * check the all-day rule. The last converts Google Event objects without any server.
 */
using System;
using System.IO;
using System.Linq;
using ClientPlugins.Timelines.GoogleCalendar;
using Google.Apis.Calendar.v3.Data;
using Oblatix.ManicTime.Client.ActivityTimelines;
using Oblatix.ManicTime.Common;
using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Plugins.Groups;
using StandInServers;
using Xunit;

namespace Tests
{
    public class GoogleCalendarTests : IDisposable
    {
        /// <summary>
        /// Single-quoted JSON. The "hidden" calendar has no backgroundColor and is never chosen.
        /// "Later" falls a week after the ranges used, and e2 and e3 are all-day events of one and
        /// three days.
        /// </summary>
        private const string Calendars = @"{'calendars': [
 {'id': 'work', 'summary': 'Work', 'backgroundColor': '#9fc6e7', 'events': [
   {'id': 'e1', 'summary': 'Standup', 'description': 'daily', 'start': {'dateTime': '2026-12-14T09:00:00Z'}, 'end': {'dateTime': '2026-12-14T09:30:00Z'}},
   {'id': 'e2', 'summary': 'Holiday', 'start': {'date': '2026-12-14'}, 'end': {'date': '2026-12-15'}},
   {'id': 'e3', 'summary': 'Conference', 'start': {'date': '2026-12-14'}, 'end': {'date': '2026-12-17'}},
   {'id': 'e4', 'summary': 'Later', 'start': {'dateTime': '2026-12-21T09:00:00Z'}, 'end': {'dateTime': '2026-12-21T10:00:00Z'}}]},
 {'id': 'home', 'summary': 'Home', 'backgroundColor': '#f83a22', 'events': [
   {'id': 'h1', 'summary': 'Dentist', 'start': {'dateTime': '2026-12-14T17:00:00Z'}, 'end': {'dateTime': '2026-12-14T18:00:00Z'}}]},
 {'id': 'hidden', 'summary': 'Hidden', 'events': [
   {'id': 'x1', 'summary': 'Not shown', 'start': {'dateTime': '2026-12-14T10:00:00Z'}, 'end': {'dateTime': '2026-12-14T11:00:00Z'}}]}]}";

        private readonly GoogleCalendarServer _server;

        public GoogleCalendarTests()
        {
            var dataFile = Path.Combine(TestHost.NewTempDir(), "calendars.json");
            File.WriteAllText(dataFile, Calendars);
            _server = new GoogleCalendarServer(0, dataFile);
            GoogleCalendarService.ApiAddress = _server.ApiUrl;
        }

        [Fact]
        public void DayViewShowsTheChosenCalendarsAsGroups()
        {
            var host = new TestHost("ClientPlugins.Timelines.GoogleCalendar.dll");
            var timeline = (GoogleCalendarTimeline)host.Container.GetInstance<ITimelineFactory>().Create("ManicTime/GoogleCalendar", "ManicTime/GoogleCalendar");
            // Only these ids are loaded, so the event of the "hidden" calendar must not show up.
            timeline.CalendarsToShow = new[] { "work", "home" };
            var loader = host.Container.GetInstance<SourceTypeRegistry>().DayViewLoaders["ManicTime/GoogleCalendar"];

            // Conference and Holiday both start at midnight, so the name tiebreak puts Conference
            // first; then come Standup at 09:00Z and Dentist at 17:00Z.
            var activities = TestHost.LoadDay(loader.BeginLoad, timeline).Activities.OrderBy(a => a.StartTime).ThenBy(a => a.DisplayName).ToArray();
            Assert.Equal(new[] { "Conference", "Holiday", "Standup", "Dentist" }, activities.Select(a => a.DisplayName));
            // The event description becomes AdditionalData, and the calendar's summary,
            // backgroundColor ("#9fc6e7" read as 0x9FC6E7) and id become the group's name, colour
            // and SourceId.
            Assert.Equal("daily", activities[2].AdditionalData);
            Assert.Equal("Work", activities[2].Group.DisplayName);
            Assert.Equal(0x9FC6E7, activities[2].Group.Color);
            Assert.Equal("home", activities[3].Group.SourceId);
            Assert.Equal(32, timeline.TimelineKey.Length);
        }

        [Fact]
        public void AllDayEventIsKeptOnlyWhenItCoversTheRange()
        {
            // Built by hand on a service over an empty temp directory, bypassing the plugin
            // container; the first argument "key" is passed as it is.
            var importer = new GoogleCalendarImporter(new GoogleCalendarService(TestHost.NewTempDir()));
            var activities = importer.GetEvents("key", () => new Group(), () => new Activity(), new[] { "work" },
                new DateTime(2026, 12, 14), new DateTime(2026, 12, 16));

            // For the two days from the 14th to the 16th, Holiday (one day) does not cover the
            // range and is dropped, while Conference (three days) covers it and is kept. Standup
            // is a timed event and is kept as well.
            Assert.Equal(new[] { "Conference", "Standup" }, activities.Select(a => a.DisplayName).OrderBy(n => n));
            Assert.True(activities.Single(a => a.DisplayName == "Conference").IsSingleDayActivity);
            Assert.False(activities.Single(a => a.DisplayName == "Standup").IsSingleDayActivity);
        }

        [Fact]
        public void GoogleEventTimesAndAllDayDatesAreRead()
        {
            // A timed event carries DateTime values, while an all-day event carries only Date
            // strings in yyyy-MM-dd form, which must come out as midnight of those dates.
            var timed = CalendarEvent.FromGoogleEvent(new Event
            {
                Summary = "Standup",
                Start = new EventDateTime { DateTime = new DateTime(2026, 12, 14, 9, 0, 0) },
                End = new EventDateTime { DateTime = new DateTime(2026, 12, 14, 9, 30, 0) }
            });
            var allDay = CalendarEvent.FromGoogleEvent(new Event
            {
                Start = new EventDateTime { Date = "2026-12-14" },
                End = new EventDateTime { Date = "2026-12-15" }
            });

            Assert.False(timed.IsAllDay);
            Assert.Equal(new DateTime(2026, 12, 14, 9, 30, 0), timed.EndTime);
            Assert.True(allDay.IsAllDay);
            Assert.Equal(new DateTime(2026, 12, 14), allDay.StartTime);
            Assert.Equal(new DateTime(2026, 12, 15), allDay.EndTime);
        }

        public void Dispose()
        {
            _server.Dispose();
        }
    }
}
