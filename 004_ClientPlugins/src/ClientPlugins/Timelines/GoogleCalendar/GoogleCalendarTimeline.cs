/*
 * Keeps a Google calendar timeline's settings in its TextData through a TextDataSerializer of
 * GoogleCalendarTextData. The sign-in key and the calendars to show are exposed as properties that
 * read and write that serialized data.
 */
using System;
using Oblatix.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    /// <summary>
    /// The serializer turns this class into and out of TextData, so its properties are the settings
    /// that persist.
    /// </summary>
    [Serializable]
    public class GoogleCalendarTextData
    {
        public string TimelineKey { get; set; }
        public string[] CalendarsToShow { get; set; }
    }

    public class GoogleCalendarTimeline : Timeline
    {
        private readonly Func<Timeline, string> _generateId;
        private TextDataSerializer<GoogleCalendarTextData> _textDataSerializer;

        private TextDataSerializer<GoogleCalendarTextData> TextDataSerializer
        {
            // Created on first use, so TextData can be assigned before any other member is read.
            get { return _textDataSerializer ?? (_textDataSerializer = new TextDataSerializer<GoogleCalendarTextData>()); }
        }

        public override string TextData
        {
            get { return TextDataSerializer.TextData; }
            set { TextDataSerializer.TextData = value; }
        }

        /// <summary>
        /// Made once by the id generator and then kept in the text data; the sign-in token is held
        /// under this key.
        /// </summary>
        public string TimelineKey
        {
            get { return TextDataSerializer.Data.TimelineKey ?? (TextDataSerializer.Data.TimelineKey = _generateId(this)); }
        }

        public string[] CalendarsToShow
        {
            // A missing list reads as an empty array, never null; reading it does not store that
            // array.
            get { return TextDataSerializer.Data.CalendarsToShow ?? new string[0]; }
            set { TextDataSerializer.Data.CalendarsToShow = value; }
        }

        public GoogleCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> generateId)
            : base(timelineType, typeName, genericTypeName, t => t.TimelineType.GetDefaultDisplayName())
        {
            _generateId = generateId;
        }
    }
}
