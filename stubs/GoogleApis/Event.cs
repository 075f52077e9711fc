// Stand-in for the calendar API client's data types (Google.Apis.Calendar.v3.Data is not served
// here): the members that the Google calendar plug-in reads, with the API's JSON names.
using System;
using Newtonsoft.Json;

namespace Google.Apis.Calendar.v3.Data
{
    public class Event
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("summary")]
        public string Summary { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("location")]
        public string Location { get; set; }

        [JsonProperty("start")]
        public EventDateTime Start { get; set; }

        [JsonProperty("end")]
        public EventDateTime End { get; set; }
    }

    public class EventDateTime
    {
        /// <summary>
        /// An all-day event's date, yyyy-MM-dd.
        /// </summary>
        [JsonProperty("date")]
        public string Date { get; set; }

        [JsonProperty("dateTime")]
        public DateTime? DateTime { get; set; }
    }
}
