using System;
using System.Globalization;
using Google.Apis.Calendar.v3.Data;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class CalendarGroup
    {
        public string Id { get; set; }

        public string Title { get; set; }

        public int Color { get; set; }

        public CalendarEvent[] CalendarEvents { get; set; }
    }

    public class CalendarEvent
    {
        public string Id { get; set; }

        public DateTime StartTime { get; set; }

        public DateTime EndTime { get; set; }

        public string Summary { get; set; }

        public string Description { get; set; }

        public string Location { get; set; }

        public bool IsAllDay { get; set; }

        /// <summary>
        /// Maps one Google event to an app record. Start and End must be non-null. An event with no
        /// time of day carries its date as yyyy-MM-dd, as the calendar API writes it; other date
        /// text makes ParseExact throw rather than return a default.
        /// </summary>
        public static CalendarEvent FromGoogleEvent(Event googleEvent)
        {
            return new CalendarEvent
            {
                Id = googleEvent.Id,
                Summary = googleEvent.Summary,
                Description = googleEvent.Description,
                Location = googleEvent.Location,
                IsAllDay = !googleEvent.Start.DateTime.HasValue,
                StartTime = googleEvent.Start.DateTime.HasValue
                    ? googleEvent.Start.DateTime.Value
                    : DateTime.ParseExact(googleEvent.Start.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture),
                EndTime = googleEvent.End.DateTime.HasValue
                    ? googleEvent.End.DateTime.Value
                    : DateTime.ParseExact(googleEvent.End.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture)
            };
        }
    }
}
