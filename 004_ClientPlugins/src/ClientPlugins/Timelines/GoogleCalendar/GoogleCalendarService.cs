using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using Google.Apis.Auth;
using Google.Apis.Calendar.v3.Data;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    /// <summary>
    /// Reads calendars and their events from the calendar API with the access token held for a
    /// timeline key; tokens are kept in the plug-in's folder.
    /// </summary>
    public class GoogleCalendarService
    {
        /// <summary>
        /// The calendar API's address; the GOOGLE_CALENDAR_API_URL environment variable points it
        /// elsewhere.
        /// </summary>
        public static string ApiAddress { get; set; } =
            Environment.GetEnvironmentVariable("GOOGLE_CALENDAR_API_URL") ?? "https://www.googleapis.com/calendar/v3/";

        private readonly string _tokenDirectory;

        public GoogleCalendarService(string pluginDirectory)
        {
            _tokenDirectory = Path.Combine(pluginDirectory, "GoogleCalendarTokens");
        }

        public void SignIn(string timelineKey)
        {
            Directory.CreateDirectory(_tokenDirectory);
            File.WriteAllText(Path.Combine(_tokenDirectory, timelineKey), GoogleSignIn.SignIn(timelineKey));
        }

        /// <summary>
        /// One group per calendar of the list (only those in calendarIds, when given), with its
        /// events in the range, recurring events expanded.
        /// </summary>
        public IEnumerable<CalendarGroup> GetCalendarEvents(string timelineKey, DateTime from, DateTime to, string[] calendarIds)
        {
            var tokenFile = Path.Combine(_tokenDirectory, timelineKey);
            if (!File.Exists(tokenFile))
                SignIn(timelineKey);
            var token = File.ReadAllText(tokenFile);

            var calendars = GetItems(token, "users/me/calendarList?")
                .Where(c => calendarIds == null || calendarIds.Contains((string)c["id"]))
                .ToArray();
            return calendars.Select(c => new CalendarGroup
            {
                Id = (string)c["id"],
                Title = (string)c["summary"],
                Color = ColorHelper.ToRgb((string)c["backgroundColor"] ?? "#000000"),
                CalendarEvents = GetItems(token, "calendars/" + Uri.EscapeDataString((string)c["id"]) + "/events?singleEvents=true&orderBy=startTime" +
                                                 "&timeMin=" + Uri.EscapeDataString(XmlConvert.ToString(from, XmlDateTimeSerializationMode.Local)) +
                                                 "&timeMax=" + Uri.EscapeDataString(XmlConvert.ToString(to, XmlDateTimeSerializationMode.Local)) + "&")
                    .Select(e => CalendarEvent.FromGoogleEvent(e.ToObject<Event>()))
                    .ToArray()
            }).ToArray();
        }

        /// <summary>
        /// The items of every page of a list.
        /// </summary>
        private static IEnumerable<JToken> GetItems(string token, string path)
        {
            string pageToken = null;
            do
            {
                using (var client = new WebClient { Encoding = Encoding.UTF8 })
                {
                    client.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
                    var page = JObject.Parse(client.DownloadString(ApiAddress + path + (pageToken == null ? "" : "pageToken=" + Uri.EscapeDataString(pageToken))));
                    foreach (var item in (JArray)page["items"] ?? new JArray())
                        yield return item;
                    pageToken = (string)page["nextPageToken"];
                }
            } while (pageToken != null);
        }
    }
}
