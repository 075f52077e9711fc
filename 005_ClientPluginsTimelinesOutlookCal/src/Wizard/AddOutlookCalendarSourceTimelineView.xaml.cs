using Oblatix.ManicTime.Client.Main.Views;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
  public partial class AddOutlookCalendarSourceTimelineView : ViewControl
  {
    /// <summary>
    /// Wizard view. Its behaviour lives in AddOutlookCalendarSourceTimelineViewModel.
    /// </summary>
    public AddOutlookCalendarSourceTimelineView()
    {
      InitializeComponent();
    }
  }
}
