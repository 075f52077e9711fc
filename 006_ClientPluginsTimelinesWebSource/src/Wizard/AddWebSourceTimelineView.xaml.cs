/*
 * Code-behind for the wizard page view; it only loads its XAML.
 */
using Oblatix.ManicTime.Client.Main.Views;

namespace ClientPlugins.Timelines.WebSource.Wizard
{
    public partial class AddWebSourceTimelineView : ViewControl
    {
        public AddWebSourceTimelineView()
        {
            InitializeComponent();
        }
    }
}
