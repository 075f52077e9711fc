/*
 * Tests the web-source timeline reader against a local HTTP server. In the first test, the
 * server's handler records the request's query string and answers with a fixed XML timeline, so
 * one test checks both the range sent and how the XML maps onto the timeline object. A second test
 * checks how the range is added to a URL that already has a query. The last one checks that a
 * reply in another XML form makes the read fail.
 */
using System;
using System.Collections.Specialized;
using ClientPlugins.Timelines.WebSource;
using ClientPlugins.Timelines.WebSource.Wizard;
using StandInServers;
using Xunit;

namespace Tests
{
    public class WebSourceTests
    {
        /// <summary>
        /// One group and two activities. The second activity has no GroupId or IsActive element, so
        /// the test can check that missing elements come back as null rather than as a default
        /// value.
        /// </summary>
        private const string Document =
            "<TimelineDto><Color>#3366CC</Color>" +
            "<Groups><GroupDto><GroupId>dev</GroupId><DisplayName>Development</DisplayName></GroupDto></Groups>" +
            "<Activities><ActivityDto><DisplayName>Build</DisplayName><GroupId>dev</GroupId>" +
            "<StartTime>2026-12-14T09:00:00</StartTime><EndTime>2026-12-14T10:30:00</EndTime><IsActive>false</IsActive></ActivityDto>" +
            "<ActivityDto><DisplayName>Lunch</DisplayName><StartTime>2026-12-14T12:00:00</StartTime><EndTime>2026-12-14T13:00:00</EndTime></ActivityDto></Activities>" +
            "</TimelineDto>";

        [Fact]
        public void TimelineIsReadFromTheUrlForTheRange()
        {
            NameValueCollection query = null;
            // The handler stores the query string so the assertions below can inspect it after the
            // request has finished; port 0 is passed and the real address is read back from
            // server.Url.
            using (var server = new HttpServer(0, context => { query = context.Request.QueryString; HttpServer.Respond(context, 200, Document); }))
            {
                var address = new WebSourceTimelineSourceAddress { Url = server.Url + "feed", Username = "u", Password = "p" };
                // Result blocks until the async read completes; any failure arrives wrapped in an
                // AggregateException.
                var timeline = HttpHelper.GetTimelineAsync(address, new DateTime(2026, 12, 14), new DateTime(2026, 12, 15)).Result;

                // The range is sent as FromTime and ToTime in sortable form with no offset, so
                // midnight to midnight gives T00:00:00 on both dates.
                Assert.Equal("2026-12-14T00:00:00", query["FromTime"]);
                Assert.Equal("2026-12-15T00:00:00", query["ToTime"]);
                Assert.Equal("#3366CC", timeline.Color);
                Assert.Equal("Development", timeline.Groups[0].DisplayName);
                Assert.Equal(new[] { "Build", "Lunch" }, Array.ConvertAll(timeline.Activities, a => a.DisplayName));
                Assert.Equal("dev", timeline.Activities[0].GroupId);
                Assert.False(timeline.Activities[0].IsActive);
                // IsActive is nullable here: the first activity's explicit false is kept, and the
                // second activity's missing element stays null.
                Assert.Null(timeline.Activities[1].IsActive);
                Assert.Equal(new DateTime(2026, 12, 14, 10, 30, 0), timeline.Activities[0].EndTime);
            }
        }

        [Fact]
        public void QueryIsAppendedToAnAddressThatHasOne()
        {
            // The existing "user=1" is kept and the range is joined with "&" rather than a second
            // "?"; 08:00 to 09:30 shows that hours and minutes are kept.
            Assert.Equal("http://h/feed?user=1&FromTime=2026-12-14T08:00:00&ToTime=2026-12-14T09:30:00",
                WebSourceUrlFactory.GetTimelineQuery("http://h/feed?user=1", new DateTime(2026, 12, 14, 8, 0, 0), new DateTime(2026, 12, 14, 9, 30, 0)));
        }

        [Fact]
        public void DocumentOfAnotherFormFailsTheRead()
        {
            using (var server = new HttpServer(0, context => HttpServer.Respond(context, 200, "<not a timeline/>")))
            {
                var address = new WebSourceTimelineSourceAddress { Url = server.Url };
                // ThrowsAny accepts derived types, which covers the AggregateException thrown by
                // Result whatever the inner error is.
                Assert.ThrowsAny<Exception>(() => HttpHelper.GetTimelineAsync(address, DateTime.Today, DateTime.Today.AddDays(1)).Result);
            }
        }
    }
}
