/*
 * Turns Exchange calendar items in a time window into activities. It fetches the items with the
 * decrypted password, creates one group that every activity from the call shares, and maps each
 * item to an activity clipped to the window. An all-day event is kept only when it begins at the
 * shifted start of the window's day, and it then covers the whole window as an inactive activity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Client.Exchange365WebService;
using Oblatix.ManicTime.Common.Core.Activities;
using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Plugins.Groups;
using Oblatix.ManicTime.Shared.Helpers;
using ManicTime.Client;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
	public static class ExchangeCalendarImporter
	{
		public static Activity[] GetEvents(
			ExchangeCalendar exchangeCalendar, 
			Func<Group> getNewGroup, 
			Func<Activity> getNewActivity, 
			DateTime from, 
			DateTime to,
			Func<string, string> decryptPassword)
		{
			// Service errors are not caught here and propagate to the caller.
			var calendarCalendarItems = ExchangeCalendarService.GetCalendarItems(
				username: exchangeCalendar.Username,
				password: decryptPassword(exchangeCalendar.EncryptedPassword), 
				from: from,
				to: to);

			var group = getNewGroup();
			group.DisplayName = "Exchange";
			group.Color = ColorHelper.RgbValuesToColor(249, 186, 137);
			group.SourceId = "Exchange";

			var activities = new List<Activity>();
			foreach (var calendarCalendarItem in calendarCalendarItems)
			{
				if (calendarCalendarItem.IsAllDayEvent)
				{
					// An all-day item is kept only if its local start equals DayStartShiftHelper's
					// shifted form of from; any other all-day item is skipped before an activity
					// is created.
					if (DayStartShiftHelper.GetShiftedTime(from) != calendarCalendarItem.Start.ToLocalTime())
					{
							continue;
					}
				}
				var activity = getNewActivity();
				activity.SourceId = calendarCalendarItem.ItemId.Id;
				// The name is the subject, then the location in parentheses, then the categories
				// in brackets; for example, subject Standup, location Room 1 and categories Work
				// and Daily give "Standup (Room 1) [Work, Daily]".
				activity.DisplayName = calendarCalendarItem.Subject +
				                       (!string.IsNullOrEmpty(calendarCalendarItem.Location)
					                       ? " (" + calendarCalendarItem.Location + ")"
					                       : "") +
				                       ((calendarCalendarItem.Categories != null && calendarCalendarItem.Categories.Length != 0)
					                       ? " [" + string.Join(", ", calendarCalendarItem.Categories) + "]"
					                       : "");
				activity.AdditionalData = calendarCalendarItem.Subject;
				activity.Group = group;
				if (calendarCalendarItem.IsAllDayEvent)
				{
					activity.StartTime = from;
					activity.EndTime = to;

					var iCanSetIsActiveActivity = activity as ICanSetIsActive;
					if (iCanSetIsActiveActivity != null)
						iCanSetIsActiveActivity.SetIsActive(false);
				}
				else
				{
					// Timed items are clipped to the window: with from at 08:00 and to at 18:00,
					// an item from 07:00 to 09:00 becomes 08:00 to 09:00.
					activity.StartTime = from > calendarCalendarItem.Start.ToLocalTime() ? from : calendarCalendarItem.Start.ToLocalTime();
					activity.EndTime = to < calendarCalendarItem.End.ToLocalTime() ? to : calendarCalendarItem.End.ToLocalTime();
				}
				activities.Add(activity);
			}
			return activities.ToArray();
		}
	}
}
