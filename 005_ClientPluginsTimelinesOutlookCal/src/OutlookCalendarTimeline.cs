using System;
using System.Collections.Generic;
using Oblatix.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.OutlookCalendar
{
  public class OutlookCalendarTimeline : Timeline
  {
    private TextDataSerializer<OutlookCalendarTextData> _textDataSerializer;

    /// <summary>
    /// The serializer is created on first use, so TextData can be assigned before any other
    /// member is read.
    /// </summary>
    private TextDataSerializer<OutlookCalendarTextData> TextDataSerializer
    {
      get { return _textDataSerializer ?? (_textDataSerializer = new TextDataSerializer<OutlookCalendarTextData>()); }
    }

    public override string TextData
    {
      get { return TextDataSerializer.TextData; }
      set { TextDataSerializer.TextData = value; }
    }

    /// <summary>
    /// A missing list is replaced by an empty one, so the getter never returns null.
    /// </summary>
    public List<OutlookCalendar> OutlookCalendars
    {
      get { return TextDataSerializer.Data.OutlookCalendars ?? (OutlookCalendars = new List<OutlookCalendar>()); }
      set
      {
        TextDataSerializer.SetValue(
          () => TextDataSerializer.Data.OutlookCalendars == value,
          () => TextDataSerializer.Data.OutlookCalendars = value);
      }
    }

    /// <summary>
    /// A missing setting reads as false: groups are made from the appointments' titles.
    /// </summary>
    public bool UseCategories
    {
      get { return TextDataSerializer.Data.UseCategories ?? false; }
      set
      {
        TextDataSerializer.SetValue(
          () => TextDataSerializer.Data.UseCategories == value,
          () => TextDataSerializer.Data.UseCategories = value);
      }
    }

    public OutlookCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
      : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
    {
    }
  }
}
