/*
 * Backs the Outlook calendar wizard page. OnViewLoaded fills the fields from an edited timeline
 * and lists the profile's calendar folders as selectable entries. The navigation check repairs the
 * update interval and calls CreateTimeline, which writes the chosen folders, title, interval and
 * category setting into the edited or a new OutlookCalendarTimeline and passes it to the wizard
 * state. Failures show through Error and ConnectionStatusVisible instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Oblatix.ManicTime.Client.Views;
using Oblatix.ManicTime.Common;
using Oblatix.ManicTime.Common.Localization;
using Oblatix.ManicTime.Common.Plugins.Timelines.Generic.GenericSingleGroup;
using Oblatix.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
  /// <summary>
  /// One calendar folder of the profile, and whether the timeline shows it.
  /// </summary>
  public class SelectableOutlookCalendarFolder
  {
    public OutlookCalendarFolder Folder { get; set; }
    public bool IsSelected { get; set; }
  }

  /// <summary>
  /// The single wizard page that creates a new Outlook calendar timeline or edits an existing one.
  /// </summary>
  public class AddOutlookCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
  {
    private readonly ITimelineFactory _timelineFactory;
    /// <summary>
    /// Starts empty, so when listing folders fails CreateTimeline finds nothing selected and
    /// returns false.
    /// </summary>
    private List<SelectableOutlookCalendarFolder> _calendarFolders = new List<SelectableOutlookCalendarFolder>();
    private bool _useCategories;
    private string _title;
    private string _updateInterval;
    private bool _connectionStatusVisible;
    private Exception _error;

    public AddOutlookCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory)
    {
      _timelineFactory = timelineFactory;
      Name = Translation.Current["ManicTime.Plugin.OutlookCalendar.Name"];
      // The default update interval, in seconds.
      UpdateInterval = "60";
      HelpTopic = WebTopics.HelpAddOutlookTimeline;
    }

    public List<SelectableOutlookCalendarFolder> CalendarFolders
    {
      get { return _calendarFolders; }
      // Unlike the other setters, this one notifies on every assignment, with no equality check.
      set { _calendarFolders = value; OnPropertyChanged("CalendarFolders"); }
    }

    public bool UseCategories
    {
      get { return _useCategories; }
      set { if (_useCategories == value) return; _useCategories = value; OnPropertyChanged("UseCategories"); }
    }

    public string Title
    {
      get { return _title; }
      set { if (_title == value) return; _title = value; OnPropertyChanged("Title"); }
    }

    public string UpdateInterval
    {
      get { return _updateInterval; }
      set { if (_updateInterval == value) return; _updateInterval = value; OnPropertyChanged("UpdateInterval"); }
    }

    public bool ConnectionStatusVisible
    {
      get { return _connectionStatusVisible; }
      set { if (_connectionStatusVisible == value) return; _connectionStatusVisible = value; OnPropertyChanged("ConnectionStatusVisible"); }
    }

    public Exception Error
    {
      get { return _error; }
      set { if (_error == value) return; _error = value; OnPropertyChanged("Error"); }
    }

    /// <summary>
    /// Lists the profile's calendar folders; those of an edited timeline start selected.
    /// </summary>
    public override void OnViewLoaded(bool isReloaded)
    {
      base.OnViewLoaded(isReloaded);
      var edited = State.EditedTimeline as OutlookCalendarTimeline;
      if (edited != null)
      {
        Title = string.IsNullOrEmpty(edited.DisplayName) ? Translation.Current["ManicTime.Plugin.OutlookCalendar.Name"] : edited.DisplayName;
        // A whole number of seconds prints as, for example, "60"; a fractional value fails the
        // int.TryParse in CanMoveToNextPage and is reset to "60".
        UpdateInterval = edited.UpdateInterval.TotalSeconds.ToString();
        UseCategories = edited.UseCategories;
      }

      try
      {
        CalendarFolders = OutlookCalendarImporter.GetAllCalendarFolders()
          .Select(f => new SelectableOutlookCalendarFolder
          {
            Folder = f,
            IsSelected = edited != null && edited.OutlookCalendars.Any(c => c.OutlookCalendarId == f.Id)
          })
          .ToList();
      }
      catch (Exception e)
      {
        // CalendarFolders keeps its previous list, which is empty on a first load.
        Error = e;
        ConnectionStatusVisible = true;
      }
    }

    public override System.Threading.Tasks.Task<bool> CanMoveToNextPage()
    {
      return System.Threading.Tasks.Task.Run(() => Application.Current.Dispatcher.Invoke(() =>
      {
        int testValue;
        // An empty or non-integer interval is reset to 60 seconds, so the int.Parse in
        // CreateTimeline does not meet it; for example "abc" becomes "60".
        if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out testValue)) UpdateInterval = "60";

        if (CreateTimeline()) return true;

        // False here means no folder was selected, and the status area is shown.
        ConnectionStatusVisible = true;
        return false;
      }));
    }

    /// <summary>
    /// Saves the timeline with the chosen calendars; a calendar that the edited timeline already
    /// showed keeps its colour. Nothing is saved when no calendar is chosen.
    /// </summary>
    private bool CreateTimeline()
    {
      var selected = CalendarFolders.Where(c => c.IsSelected).Select(c => c.Folder).ToArray();
      if (selected.Length == 0)
        return false;

      var timeline = (OutlookCalendarTimeline)(State.EditedTimeline ?? _timelineFactory.Create(
        OutlookCalendarLoaderPlugin.TimelineTypeName, GenericSingleGroupActivity.EntityTypeName));
      // Only a new timeline gets the source type; an edited one keeps its own.
      if (State.EditedTimeline == null) timeline.SourceTypeName = OutlookCalendarLoaderPlugin.SourceTypeName;
      timeline.DisplayName = !string.IsNullOrEmpty(Title) ? Title : Translation.Current["ManicTime.Plugin.OutlookCalendar.Name"];
      timeline.UpdateInterval = TimeSpan.FromSeconds(int.Parse(UpdateInterval));
      // Read before the assignment below replaces the list, so existing colours can still be
      // looked up; for a new timeline this is an empty list.
      var previous = timeline.OutlookCalendars;
      timeline.OutlookCalendars = selected.Select(f => new OutlookCalendar
      {
        Name = f.Name,
        OutlookCalendarId = f.Id,
        Color = previous.Where(c => c.OutlookCalendarId == f.Id).Select(c => (int?)c.Color).FirstOrDefault() ?? RandomColorGenerator.GetRandomColor(f.Name)
      }).ToList();
      timeline.UseCategories = UseCategories;

      if (State.EditedTimeline == null)
      {
        State.AddTimeline(timeline);
      }
      else
      {
        State.UpdateTimeline(timeline);
      }

      return true;
    }

    public override WizardModel<TimelineEditorWizardState> GetNextPage()
    {
      // There is no page after this one.
      return null;
    }

    /// <summary>
    /// This page is the whole wizard, so it has no next page.
    /// </summary>
    public override bool IsLastPage { get { return true; } }
  }
}
