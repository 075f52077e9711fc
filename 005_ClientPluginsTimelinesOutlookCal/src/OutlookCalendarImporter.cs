/*
 * Reads appointments from Outlook through late-bound COM calls, turns them into grouped
 * activities, and lists calendar folders. GetEvents attaches to Outlook or starts it, builds
 * groups from Outlook categories, and then handles each configured calendar. For each one it
 * restricts items to the requested range, walks them in start order, fits each to the range,
 * assigns a group by category or by title, and collects the results. GetAllCalendarFolders walks
 * the folder tree recursively through TraverseFolders. Every member access goes through Invoke,
 * and COM objects are released with Marshal.ReleaseComObject once they are finished.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Oblatix.ManicTime.Common;
using Oblatix.ManicTime.Common.Core.Activities;
using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Plugins.Groups;
using ManicTime.Client;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.OutlookCalendar
{
  public static class OutlookCalendarImporter
  {
    /// <summary>
    /// The getNewGroup and getNewActivity factories let the caller supply the entity instances. The
    /// returned array holds the events of all calendars in list order, and Outlook itself is
    /// released in the finally block even on failure.
    /// </summary>
    public static Activity[] GetEvents(List<OutlookCalendar> outlookCalendars, bool useCategories, Func<Group> getNewGroup, Func<Activity> getNewActivity, DateTime @from, DateTime to)
    {
      object outlook = null;
      try
      {
        try
        {
          try
          {
            // Attaches to a running Outlook. A FileNotFoundException mentioning XmlSerializers is
            // logged and the attach is retried once; any other FileNotFoundException is rethrown.
            outlook = Marshal.GetActiveObject("Outlook.Application");
          }
          catch (System.IO.FileNotFoundException e)
          {
            if (!e.Message.Contains("XmlSerializers"))
            {
              throw;
            }

            ApplicationLog.WriteError(e);
            outlook = Marshal.GetActiveObject("Outlook.Application");
          }
        }
        catch (COMException e)
        {
          ApplicationLog.WriteError(e);
          // A COM error while attaching is logged, and a new Outlook instance is then created from
          // the ProgID.
          outlook = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application"));
        }

        var session = Invoke(outlook, "Session", BindingFlags.GetProperty);

        var result = new List<Activity>();
        var groups = new OutlookGroups();

        var @namespace = Invoke(outlook, "GetNamespace", BindingFlags.InvokeMethod, "MAPI");
        try
        {
          // Each Outlook category becomes a group whose SourceId is its name. A color code outside
          // 0 to 25 makes MapOutlookColorToColor throw ArgumentOutOfRangeException, which is not
          // caught here.
          var categories = ((IEnumerable)Invoke(@namespace, "Categories", BindingFlags.GetProperty));
          foreach (object sourceCategory in categories)
          {
            var group = getNewGroup();
            group.DisplayName = Invoke(sourceCategory, "Name", BindingFlags.GetProperty).ToString();
            group.Color = OutlookGroups.MapOutlookColorToColor((int)Invoke(sourceCategory, "Color", BindingFlags.GetProperty));
            group.SourceId = group.DisplayName;
            groups.Add(group);
          }
          Marshal.ReleaseComObject(categories);
        }
        catch (COMException)
        {
          // This user does not have this feature, must be Outlook 2003
        }

        const string RestrictPattern = "(" +
              "[Start]< '{0}' And " +
              "[End]> '{1}'" +
              ")";
        // The placeholders take to first and from second, giving "Start before to and End after
        // from" in the current culture's short date/time. For example, from 9:00 to 17:00 yields
        // [Start] < '… 17:00' And [End] > '… 9:00'.
        var restrictStr = string.Format(RestrictPattern, to.ToString("g"), from.ToString("g"));

        foreach (var outlookCalendar in outlookCalendars)
        {
          object calendarFolder;
          // A null ID selects the default calendar; otherwise the folder is looked up by entry ID
          // through the session.
          if (outlookCalendar.OutlookCalendarId == null)
          {
            calendarFolder = Invoke(@namespace, "GetDefaultFolder", BindingFlags.InvokeMethod, 9 /* olCalendar */);
          }
          else
          {
            calendarFolder = Invoke(session, "GetFolderFromID", BindingFlags.InvokeMethod, outlookCalendar.OutlookCalendarId);
          }

          var calendarItems = Invoke(calendarFolder, "Items", BindingFlags.InvokeMethod);

          var defaultGroup = getNewGroup();
          defaultGroup.Color = outlookCalendar.Color;
          defaultGroup.DisplayName = outlookCalendar.Name;
          defaultGroup.SourceId = outlookCalendar.OutlookCalendarId;
          // Each calendar replaces the previous default group in groups, so uncategorized items
          // fall into their own calendar's group while the category groups accumulate.
          groups.SetDefaultGroup(defaultGroup);

          // In the Outlook object model, recurring occurrences are expanded only when items are
          // sorted by Start and IncludeRecurrences is set before Restrict is called, so this order
          // must stay.
          Invoke(calendarItems, "Sort", BindingFlags.InvokeMethod, "[Start]", false);
          Invoke(calendarItems, "IncludeRecurrences", BindingFlags.SetProperty, true);
          var restrictedCalendarItems = Invoke(calendarItems, "Restrict", BindingFlags.InvokeMethod, restrictStr);
          object appointment = Invoke(restrictedCalendarItems, "GetFirst", BindingFlags.InvokeMethod);

          var groupMap = new Dictionary<string, Group>();

          // Walks the restricted items with GetFirst and GetNext until null is returned.
          while (appointment != null)
          {
            var appointmentFrom = (DateTime)Invoke(appointment, "Start", BindingFlags.GetProperty);
            var appointmentTo = (DateTime)Invoke(appointment, "End", BindingFlags.GetProperty);
            var allDayEvent = (bool)Invoke(appointment, "AllDayEvent", BindingFlags.GetProperty);

            // Check if appointment fits in our date range.
            if ((allDayEvent == false && appointmentFrom <= to && appointmentTo >= from && appointmentFrom < appointmentTo) ||
              (allDayEvent && DateTimeHelper.FromUnshiftedDateTime(appointmentFrom) <= DayStartShiftHelper.AsStartDate(from)))
            {
              var title = Invoke(appointment, "Subject", BindingFlags.GetProperty).ToString();
              var location = Invoke(appointment, "Location", BindingFlags.GetProperty).ToString();
              var entryID = Invoke(appointment, "EntryID", BindingFlags.GetProperty).ToString();
              var additionalData = Invoke(appointment, "Body", BindingFlags.GetProperty).ToString();

              var activity = getNewActivity();
              activity.SourceId = entryID;
              // For example, Subject "Review" with Location "Room 2" gives "Review (Room 2)", and
              // an empty location gives just "Review".
              activity.DisplayName = title + (!string.IsNullOrEmpty(location) ? " (" + location + ")" : "");

              var categories = Invoke(appointment, "Categories", BindingFlags.GetProperty).ToString();


              if (useCategories)
              {
                // Uses the first category in the comma-separated list; an empty or unmatched
                // category falls back to the calendar's default group.
                activity.Group = groups.GetGroup(categories);
              }
              else
              {
                // Groups are keyed by the lowercased title, so "Standup" and "standup" share one
                // group named after whichever was seen first. groupMap is rebuilt for each
                // calendar, so the same title in two calendars gets two groups.
                string key = title;
                if (!groupMap.ContainsKey(key.ToLower()))
                {
                  var newGroup = getNewGroup();
                  newGroup.DisplayName = key;
                  newGroup.Color = RandomColorGenerator.GetRandomColor(key);
                  newGroup.SourceId = key;
                  groupMap.Add(key.ToLower(), newGroup);
                }
                activity.Group = groupMap[key.ToLower()];
              }

              activity.AdditionalData = additionalData;

              if (allDayEvent)
              {
                // Setting activity start time and end time to from and to paramters will actually
                // get evaluated by ManicTime as all-day activity that starts midnight timeline
                // dispaly time. And ends midnight (timeline display time) as well.
                // In timelines.
                activity.StartTime = from;
                activity.EndTime = to;

                // All-day activities are marked inactive when the activity type allows it.
                if (activity is ICanSetIsActive)
                {
                  ((ICanSetIsActive)activity).SetIsActive(false);
                }
              }
              else
              {
                // Timed items are clipped to the range; for example, an 8:00–10:00 appointment
                // with from at 9:00 becomes 9:00–10:00.
                activity.StartTime = (from > appointmentFrom) ? from : appointmentFrom;
                activity.EndTime = (to < appointmentTo) ? to : appointmentTo;
              }

              result.Add(activity);
            }

            // Each appointment is released before the next one is fetched.
            Marshal.ReleaseComObject(appointment);
            appointment = Invoke(restrictedCalendarItems, "GetNext", BindingFlags.InvokeMethod);
          }

          Marshal.ReleaseComObject(calendarItems);
          Marshal.ReleaseComObject(calendarFolder);
        }

        Marshal.ReleaseComObject(@namespace);
        Marshal.ReleaseComObject(session);

        return result.ToArray();
      }
      finally
      {
        if (outlook != null)
        {
          Marshal.ReleaseComObject(outlook);
        }
      }
    }

    /// <summary>
    /// Unlike GetEvents, this creates Outlook through the ProgID without first trying to attach. It
    /// returns a flat list whose names join the path with " - ".
    /// </summary>
    public static List<OutlookCalendarFolder> GetAllCalendarFolders()
    {
      object outlook = null;
      try
      {
        outlook = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application"));

        var session = Invoke(outlook, "Session", BindingFlags.GetProperty);
        var folders = Invoke(session, "Folders", BindingFlags.GetProperty);

        var calendarFolders = new List<OutlookCalendarFolder>();
        TraverseFolders(calendarFolders, "", folders, 0);

        Marshal.ReleaseComObject(session);
        Marshal.ReleaseComObject(folders);

        return calendarFolders;
      }
      finally
      {
        if (outlook != null)
        {
          Marshal.ReleaseComObject(outlook);
        }
      }
    }

    /// <summary>
    /// Lists folders whose DefaultItemType is 1 under their joined path. For example, "Calendar"
    /// under the store "Mailbox" becomes "Mailbox - Calendar". An error on one folder is logged,
    /// and the finally block still releases it and advances, so sibling folders are still visited.
    /// </summary>
    private static void TraverseFolders(List<OutlookCalendarFolder> calendarFolders, string path, object folders, int depth)
    {
      var folder = Invoke(folders, "GetFirst", BindingFlags.InvokeMethod);

      while (folder != null)
      {
        try
        {
          var defaultFolderType = Invoke(folder, "DefaultItemType", BindingFlags.GetProperty);
          var folderName = Invoke(folder, "Name", BindingFlags.GetProperty);

          //Calendar folders only
          if ((int)defaultFolderType == 1 /* calendar */)
          {
            var folderEntryId = Invoke(folder, "EntryID", BindingFlags.GetProperty);
            calendarFolders.Add(new OutlookCalendarFolder { Name = string.IsNullOrEmpty(path) ? folderName.ToString() : path + " - " + folderName, Id = folderEntryId.ToString() });
          }

          //Calendar and default mail folders
          var subFolders = Invoke(folder, "Folders", BindingFlags.GetProperty);
          // Recursion goes into calendar folders at any depth, but into other folders only at
          // depth 0 or 1, which covers stores and their direct children.
          if ((int)defaultFolderType == 1 || depth <= 1)
          {
            TraverseFolders(calendarFolders, string.IsNullOrEmpty(path) ? folderName.ToString() : path + " - " + folderName, subFolders, depth + 1);
          }

          Marshal.ReleaseComObject(subFolders);
        }
        catch (Exception e)
        {
          ApplicationLog.WriteError(e);
        }
        finally
        {
          Marshal.ReleaseComObject(folder);
          folder = Invoke(folders, "GetNext", BindingFlags.InvokeMethod);
        }
      }
    }

    /// <summary>
    /// Late-bound access through reflection; o must not be null, or GetType throws
    /// NullReferenceException.
    /// </summary>
    private static object Invoke(object o, string name, BindingFlags bindingFlags, params object[] attributes)
    {
      return o.GetType().InvokeMember(name, bindingFlags, null, o, attributes);
    }
  }
}
