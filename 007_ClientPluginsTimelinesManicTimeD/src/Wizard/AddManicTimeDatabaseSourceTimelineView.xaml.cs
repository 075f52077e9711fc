using Oblatix.ManicTime.Client.Main.Views;

namespace ClientPlugins.Timelines.ManicTimeDatabase.Wizard
{
    public partial class AddManicTimeDatabaseSourceTimelineView : ViewControl
    {
        /// <summary>
        /// Wizard view. Its behaviour lives in AddManicTimeDatabaseSourceTimelineViewModel.
        /// </summary>
        public AddManicTimeDatabaseSourceTimelineView()
        {
            InitializeComponent();
        }
    }
}
