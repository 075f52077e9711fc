/*
 * Serializable settings for an Outlook timeline. Each OutlookCalendar records a name, a color and
 * an Outlook folder ID, and the importer reads a null ID as the default calendar.
 */
using System;
using System.Collections.Generic;

namespace ClientPlugins.Timelines.OutlookCalendar
{
  [Serializable]
  public class OutlookCalendar
  {
    public string Name { get; set; }
    public int Color { get; set; }
    public string OutlookCalendarId { get; set; }
  }

  [Serializable]
  public class OutlookCalendarTextData
  {
    private List<OutlookCalendar> _outlookCalendars;
    /// <summary>
    /// Nullable, so a stored setting can be distinguished from one never set.
    /// </summary>
    private bool? _useCategories;

    public List<OutlookCalendar> OutlookCalendars
    {
      get { return _outlookCalendars; }
      set { _outlookCalendars = value; }
    }

    public bool? UseCategories
    {
      get { return _useCategories; }
      set { _useCategories = value; }
    }
  }
}
