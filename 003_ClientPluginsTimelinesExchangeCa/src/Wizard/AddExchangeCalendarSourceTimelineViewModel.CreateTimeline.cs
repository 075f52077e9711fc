/*
 * Checks the Exchange account by reading today's calendar items, then builds or refreshes an
 * ExchangeCalendarTimeline from the wizard's fields and hands it to the wizard state as a new or
 * an updated timeline. If the read fails, nothing is built and the exception is kept in Error for
 * the page to show.
 */
using System;
using System.Linq;
using Oblatix.ManicTime.Common.Localization;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
    public partial class AddExchangeCalendarSourceTimelineViewModel
    {
        /// <summary>
        /// Saves the timeline only after today's items were read with the account. An edited
        /// timeline keeps its source type name.
        /// </summary>
        private bool CreateTimeline()
        {
            try
            {
                // ToArray forces the whole sequence to be read, so a lazily produced one still
                // fails inside this try; the items themselves are discarded.
                ExchangeCalendarService.GetCalendarItems(Username, Password, DateTime.Today, DateTime.Today.AddDays(1)).ToArray();
            }
            catch (Exception e)
            {
                Error = e;
                return false;
            }

            var timeline = (ExchangeCalendarTimeline)(State.EditedTimeline ?? _timelineFactory.Create(
                ExchangeCalendarLoaderPluginConstants.TimelineTypeName, ExchangeCalendarLoaderPluginConstants.TimelineTypeName));
            if (State.EditedTimeline == null) timeline.SourceTypeName = ExchangeCalendarLoaderPluginConstants.SourceTypeName;
            timeline.DisplayName = !string.IsNullOrEmpty(Title) ? Title : Translation.Current["ManicTime.Plugin.ExchangeCalendar.Name"];
            // UpdateInterval holds whole seconds as text, so "60" gives one minute; int.Parse
            // throws on text that is not a whole number.
            timeline.UpdateInterval = TimeSpan.FromSeconds(int.Parse(UpdateInterval));
            // The calendar takes the display name chosen just above, and the password is stored
            // only in its encrypted form.
            timeline.ExchangeCalendar = new ExchangeCalendar
            {
                Name = timeline.DisplayName,
                Color = GetGroupColor(),
                Username = Username,
                EncryptedPassword = _iPasswordEncryptor.Encrypt(Password)
            };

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
    }
}
