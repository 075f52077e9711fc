/*
 * Holds an Exchange calendar timeline's settings and persists them through the timeline's TextData
 * string. ExchangeCalendarTimeline routes TextData to a lazily created TextDataSerializer. Its
 * ExchangeCalendar property reads and writes the settings object inside the serializer's data.
 */
using System;
using Oblatix.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
	[Serializable]
	public class ExchangeCalendar
	{
		public string Name { get; set; }
		public int Color { get; set; }
		public string Username { get; set; }
		public string EncryptedPassword { get; set; }
		public string ExchangeCalendarId { get; set; }

		/// <summary>
		/// XmlIgnore keeps this property out of XmlSerializer output.
		/// </summary>
		[System.Xml.Serialization.XmlIgnore]
		public string Url { get; set; }
	}

	[Serializable]
	public class ExchangeCalendarTextData
	{
		private ExchangeCalendar _exchangeCalendar;
		public ExchangeCalendar ExchangeCalendar
		{
			set { _exchangeCalendar = value; }
			get { return _exchangeCalendar; }
		}
	}

	public class ExchangeCalendarTimeline : Timeline
	{
		private TextDataSerializer<ExchangeCalendarTextData> _textDataSerializer;
		private TextDataSerializer<ExchangeCalendarTextData> TextDataSerializer
		{
			get { return _textDataSerializer ?? (_textDataSerializer = new TextDataSerializer<ExchangeCalendarTextData>()); }
		}

		public override string TextData
		{
			get { return TextDataSerializer.TextData; }
			set { TextDataSerializer.TextData = value; }
		}

		public ExchangeCalendar ExchangeCalendar
		{
			// When no settings exist yet, a new empty ExchangeCalendar is created and stored
			// through the setter, so later reads return that same instance.
			get { return TextDataSerializer.Data.ExchangeCalendar ?? (ExchangeCalendar = new ExchangeCalendar()); }
			set
			{
				// SetValue gets an equality check and an assignment; ExchangeCalendar does not
				// overload ==, so the check compares references.
				TextDataSerializer.SetValue(
					() => TextDataSerializer.Data.ExchangeCalendar == value,
					() => TextDataSerializer.Data.ExchangeCalendar = value);
			}
		}

		public ExchangeCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
			: base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
		{
		}
	}
}
