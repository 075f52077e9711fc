/*
 * Code-behind for a partial XAML view control; its constructor only loads the layout from markup.
 */
namespace ClientPlugins.Timelines.GoogleCalendar.Wizard {
    using Oblatix.ManicTime.Client.Main.Views;
    using System.Windows.Controls;

    public partial class AddGoogleCalendarTimelineView : ViewControl {

        public AddGoogleCalendarTimelineView() {
            // Builds the elements declared in the XAML, so they exist once construction finishes.
            InitializeComponent();
        }
    }
}
