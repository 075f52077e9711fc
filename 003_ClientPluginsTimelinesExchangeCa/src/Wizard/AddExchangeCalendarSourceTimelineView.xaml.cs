using Oblatix.ManicTime.Client.Main.Views;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
    public partial class AddExchangeCalendarSourceTimelineView : ViewControl
    {
        /// <summary>
        /// Wizard view. Its behaviour lives in AddExchangeCalendarSourceTimelineViewModel.
        /// </summary>
        public AddExchangeCalendarSourceTimelineView()
        {
            InitializeComponent();
        }
    }
}
