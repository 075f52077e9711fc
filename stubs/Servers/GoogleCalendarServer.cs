// Stand-in for the calendar API (calendar list and events): serves the calendars and events of a
// JSON file, filtered by time, to any request that carries a bearer token.
//   {"calendars": [{"id": "work", "summary": "Work", "backgroundColor": "#9fc6e7", "events": [
//     {"id": "e1", "summary": "Standup", "start": {"dateTime": "2026-12-14T09:00:00Z"}, "end": {"dateTime": "2026-12-14T09:30:00Z"}},
//     {"id": "e2", "summary": "Holiday", "start": {"date": "2026-12-14"}, "end": {"date": "2026-12-15"}}]}]}
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandInServers
{
    public class GoogleCalendarServer : IDisposable
    {
        private const string EventsPath = "calendar/v3/calendars/";
        private readonly HttpServer _server;
        private readonly string _dataFile;

        public GoogleCalendarServer(int port, string dataFile)
        {
            _dataFile = dataFile;
            _server = new HttpServer(port, Handle);
        }

        public string ApiUrl { get { return _server.Url + "calendar/v3/"; } }

        private void Handle(HttpListenerContext context)
        {
            // Any token after "Bearer " passes; the real API rejects tokens it did not issue.
            if (!(context.Request.Headers["Authorization"] ?? "").StartsWith("Bearer "))
            {
                HttpServer.Respond(context, 401, "{\"error\":{\"code\":401}}", "application/json");
                return;
            }

            JObject data;
            using (var reader = new JsonTextReader(File.OpenText(_dataFile)) { DateParseHandling = DateParseHandling.None })
                data = JObject.Load(reader);
            var calendars = (JArray)data["calendars"];
            var path = context.Request.Url.AbsolutePath.TrimStart('/');
            JArray items;
            if (path == "calendar/v3/users/me/calendarList")
            {
                items = new JArray(calendars.Select(c => new JObject(((JObject)c).Properties().Where(p => p.Name != "events"))));
            }
            else if (path.StartsWith(EventsPath) && path.EndsWith("/events"))
            {
                var id = Uri.UnescapeDataString(path.Substring(EventsPath.Length, path.Length - EventsPath.Length - "/events".Length));
                // Ids match only exactly, so the real API's "primary" alias finds no calendar here
                // and gets 404.
                var calendar = calendars.FirstOrDefault(c => (string)c["id"] == id);
                if (calendar == null)
                {
                    HttpServer.Respond(context, 404, "{\"error\":{\"code\":404}}", "application/json");
                    return;
                }
                // A missing timeMin or timeMax throws and gets a 500, while the real API treats
                // both as optional; nor is there paging, since all matches come at once with no
                // nextPageToken.
                var timeMin = ToUtc(context.Request.QueryString["timeMin"]);
                var timeMax = ToUtc(context.Request.QueryString["timeMax"]);
                items = new JArray(((JArray)calendar["events"] ?? new JArray())
                    .Where(e => End(e) > timeMin && Start(e) < timeMax)
                    .OrderBy(Start));
            }
            else
            {
                HttpServer.Respond(context, 404, "{\"error\":{\"code\":404}}", "application/json");
                return;
            }
            HttpServer.Respond(context, 200, new JObject(new JProperty("items", items)).ToString(), "application/json");
        }

        private static DateTime Start(JToken calendarEvent)
        {
            return When(calendarEvent["start"]);
        }

        private static DateTime End(JToken calendarEvent)
        {
            return When(calendarEvent["end"]);
        }

        /// <summary>
        /// A time, or an all-day date as the start of that day here.
        /// </summary>
        private static DateTime When(JToken eventDateTime)
        {
            return eventDateTime["dateTime"] != null
                ? ToUtc((string)eventDateTime["dateTime"])
                : DateTime.ParseExact((string)eventDateTime["date"], "yyyy-MM-dd", null).ToUniversalTime();
        }

        private static DateTime ToUtc(string dateTime)
        {
            return XmlConvert.ToDateTime(dateTime, XmlDateTimeSerializationMode.Utc);
        }

        public void Dispose()
        {
            _server.Dispose();
        }
    }
}
