/*
 * Tests the Exchange calendar plugin against a local EwsServer. The constructor writes a fixed set
 * of calendar items to a temp file and starts the server. It then points the static
 * ExchangeCalendarService.ServiceAddress at that server, so every test in the class talks to it.
 * Each test gets its own instance, server and host, and Dispose stops the server afterwards. The
 * tests go through the day loader, the importer directly and the search fetcher, and check which
 * items are kept, how their names are built and how times are clipped to the requested range.
 */
using System;
using System.IO;
using System.Linq;
using ClientPlugins.Timelines.ExchangeCalendar;
using Oblatix.ManicTime.Client.ActivityTimelines;
using Oblatix.ManicTime.Common;
using Oblatix.ManicTime.Common.Plugins.Timelines.Generic.GenericSingleGroup;
using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Plugins.Groups;
using Oblatix.ManicTime.Plugins.Timelines;
using StandInServers;
using Xunit;

namespace Tests
{
    public class ExchangeCalendarTests : IDisposable
    {
        /// <summary>
        /// a2 crosses midnight, a3 is an all-day item for the 14th only, a4 is an all-day item from
        /// the 13th to the 16th, and a5 lies wholly on the 15th.
        /// </summary>
        private const string Items =
            "<CalendarItems>" +
            "<CalendarItem Id='a1' Subject='Standup' Location='Room 1' Categories='Work,Team' Start='2026-12-14T08:30:00' End='2026-12-14T09:30:00' />" +
            "<CalendarItem Id='a2' Subject='Late' Start='2026-12-14T23:00:00' End='2026-12-15T00:30:00' />" +
            "<CalendarItem Id='a3' Subject='Holiday' IsAllDayEvent='true' Start='2026-12-14T00:00:00' End='2026-12-15T00:00:00' />" +
            "<CalendarItem Id='a4' Subject='Trip' IsAllDayEvent='true' Start='2026-12-13T00:00:00' End='2026-12-16T00:00:00' />" +
            "<CalendarItem Id='a5' Subject='Tomorrow' Start='2026-12-15T09:00:00' End='2026-12-15T10:00:00' />" +
            "</CalendarItems>";

        private readonly EwsServer _server;
        private readonly TestHost _host = new TestHost("ClientPlugins.Timelines.ExchangeCalendar.dll");

        public ExchangeCalendarTests()
        {
            var itemsFile = Path.Combine(TestHost.NewTempDir(), "items.xml");
            // Each time attribute ends in ":00'", so each gets the local offset appended and the
            // items stay at the same wall-clock times on any machine. With an offset of +01:00,
            // for example, '2026-12-14T08:30:00' becomes '2026-12-14T08:30:00+01:00'.
            File.WriteAllText(itemsFile, Items.Replace(":00'", ":00" + LocalOffset() + "'"));
            // The last two arguments are the only credentials the server accepts. The tests pass
            // "secret" to succeed and "wrong" to fail, and they read the server's address back
            // from Url.
            _server = new EwsServer(0, itemsFile, "me@example.com", "secret");
            ExchangeCalendarService.ServiceAddress = _server.Url;
        }

        private static string LocalOffset()
        {
            // The offset is taken for 14 December itself, so the daylight saving rules in force on
            // that date apply rather than today's.
            var offset = TimeZoneInfo.Local.GetUtcOffset(new DateTime(2026, 12, 14));
            // A custom TimeSpan format drops the sign of a negative span, so the sign is added by
            // hand; -05:00 gives "-05:00".
            return (offset < TimeSpan.Zero ? "-" : "+") + offset.ToString(@"hh\:mm");
        }

        private Timeline NewTimeline(string password)
        {
            var timeline = (ExchangeCalendarTimeline)_host.Container.GetInstance<ITimelineFactory>().Create("ManicTime/ExchangeCalendar", "ManicTime/ExchangeCalendar");
            // The timeline path gets the password as Base64 of its UTF-8 bytes. GetEvents below
            // passes the password as it is, together with the identity function p => p as its last
            // argument.
            timeline.ExchangeCalendar = new ExchangeCalendar { Username = "me@example.com", EncryptedPassword = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(password)) };
            return timeline;
        }

        private static Activity[] GetEvents(string password, DateTime from, DateTime to)
        {
            return ExchangeCalendarImporter.GetEvents(new ExchangeCalendar { Username = "me@example.com", EncryptedPassword = password },
                () => new Group(), () => new GenericSingleGroupActivity(), from, to, p => p);
        }

        [Fact]
        public void DayViewShowsTheCalendarItems()
        {
            var timeline = NewTimeline("secret");
            var loader = _host.Container.GetInstance<SourceTypeRegistry>().DayViewLoaders["ManicTime/ExchangeCalendar"];

            var result = TestHost.LoadDay(loader.BeginLoad, timeline);

            // Ordered by start time: Holiday at midnight, Standup at 08:30 and Late at 23:00. The
            // name adds the location in parentheses and the categories in brackets, with
            // "Work,Team" rejoined as "Work, Team". Trip and Tomorrow must not appear.
            Assert.Equal(new[] { "Holiday", "Standup (Room 1) [Work, Team]", "Late" },
                result.Activities.OrderBy(a => a.StartTime).Select(a => a.DisplayName));
            Assert.All(result.Activities, a => Assert.Equal("Exchange", a.Group.DisplayName));
        }

        [Fact]
        public void WrongPasswordIsThatTimelinesError()
        {
            var timeline = NewTimeline("wrong");
            var loader = _host.Container.GetInstance<SourceTypeRegistry>().DayViewLoaders["ManicTime/ExchangeCalendar"];

            // ThrowsAny accepts any exception type; the check is only that the message carries the
            // HTTP 401 status.
            Assert.Contains("401", Assert.ThrowsAny<Exception>(() => TestHost.LoadDay(loader.BeginLoad, timeline)).Message);
        }

        [Fact]
        public void TimedItemsAreClippedToTheRange()
        {
            // Range 09:00 to 23:30. Standup (08:30 to 09:30) is cut to 09:00 to 09:30, and Late
            // (23:00 to 00:30) ends at 23:30. Holiday is an all-day item and is left out because
            // the range does not cover its whole day.
            var events = GetEvents("secret", new DateTime(2026, 12, 14, 9, 0, 0), new DateTime(2026, 12, 14, 23, 30, 0));

            var standup = events.Single(a => a.AdditionalData == "Standup");
            Assert.Equal(new DateTime(2026, 12, 14, 9, 0, 0), standup.StartTime);
            Assert.Equal(new DateTime(2026, 12, 14, 9, 30, 0), standup.EndTime);
            var late = events.Single(a => a.AdditionalData == "Late");
            Assert.Equal(new DateTime(2026, 12, 14, 23, 30, 0), late.EndTime);
            Assert.DoesNotContain(events, a => a.AdditionalData == "Holiday");
        }

        [Fact]
        public void AllDayItemIsShownOnceOnItsDayAndInactive()
        {
            // Holiday, the 14th to the 15th, is kept whole and marked inactive. Trip, which also
            // covers that day, is expected only in the range of its first day, the 13th.
            var onItsDay = GetEvents("secret", new DateTime(2026, 12, 14), new DateTime(2026, 12, 15));
            var holiday = (GenericSingleGroupActivity)onItsDay.Single(a => a.AdditionalData == "Holiday");
            Assert.Equal(new DateTime(2026, 12, 14), holiday.StartTime);
            Assert.Equal(new DateTime(2026, 12, 15), holiday.EndTime);
            Assert.False(holiday.IsActive);
            Assert.DoesNotContain(onItsDay, a => a.AdditionalData == "Trip");

            Assert.Contains(GetEvents("secret", new DateTime(2026, 12, 13), new DateTime(2026, 12, 14)), a => a.AdditionalData == "Trip");
        }

        [Fact]
        public void SearchReadsFromTheFirstDayToTheEndOfTheLastDay()
        {
            var timeline = NewTimeline("secret");
            var fetcher = _host.Container.GetInstance<SourceTypeRegistry>().ActivityFetchers["ManicTime/ExchangeCalendar"];
            // Day numbers count whole days of ticks since 1 January of year 1; passing the same
            // number as both first and last day searches all of the 14th.
            var day = (int)(new DateTime(2026, 12, 14).Ticks / TimeSpan.TicksPerDay);

            var found = fetcher.Enumerate(new[] { timeline }, day, day, null, false).Select(a => a.AdditionalData).ToArray();

            // Late starts on the 14th, so it is found even though it ends on the 15th. Trip and
            // Tomorrow are not found.
            Assert.Equal(new[] { "Holiday", "Late", "Standup" }, found.OrderBy(n => n));
        }

        public void Dispose()
        {
            _server.Dispose();
        }
    }
}
