/*
 * Pairs a calendar folder's display path with its Outlook entry ID.
 */
namespace ClientPlugins.Timelines.OutlookCalendar
{
  public class OutlookCalendarFolder
  {
    public string Name { get; set; }
    public string Id { get; set; }
  }
}
