/*
 * Backs the wizard page for a timeline read from another database file. The user gives the file
 * path and password and runs LoadTimelinesCommand, which lists the file's local timelines.
 * Choosing one enables moving on, where CreateTimeline stores the path, the encrypted password and
 * the chosen timeline's id as XML in SourceAddress. When editing, OnViewLoaded restores these
 * fields from the stored address and reselects the same timeline by its id.
 */
using System;
using System.Linq;
using System.Windows;
using Oblatix.ManicTime.Client.Views;
using Oblatix.ManicTime.Common;
using Oblatix.ManicTime.Common.Core;
using Oblatix.ManicTime.Common.Localization;
using Oblatix.ManicTime.Common.Servers.Repositories;
using Oblatix.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.ManicTimeDatabase.Wizard
{
    /// <summary>
    /// The single wizard page that shows a local timeline of another database file: it takes the
    /// file and its password, lists the file's local timelines and creates or updates the
    /// timeline for the chosen one.
    /// </summary>
    public class AddManicTimeDatabaseSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory _timelineFactory;
        private readonly ManicTimeDatabaseReader _databaseReader;
        private readonly IPasswordEncryptor _passwordEncryptor;
        private string _databasePath;
        private string _password;
        /// <summary>
        /// Starts empty, so the lookup in OnViewLoaded and the view's list never see null.
        /// </summary>
        private Timeline[] _timelines = new Timeline[0];
        private Timeline _selectedTimeline;
        private string _title;
        private string _updateInterval;
        private bool _connectionStatusVisible;
        private Exception _error;

        public AddManicTimeDatabaseSourceTimelineViewModel(ITimelineFactory timelineFactory, ManicTimeDatabaseReader databaseReader, IPasswordEncryptor passwordEncryptor)
        {
            _timelineFactory = timelineFactory;
            _databaseReader = databaseReader;
            _passwordEncryptor = passwordEncryptor;
            Name = Translation.Current[ManicTimeDatabaseLoaderPlugin.TranslationKeyManicTimeDatabase];
            UpdateInterval = "60";
            HelpTopic = WebTopics.HelpAddManicTimeDatabaseTimeline;
            LoadTimelinesCommand = new DelegateCommand(LoadTimelines) { CanExecute = true };
        }

        public DelegateCommand LoadTimelinesCommand { get; private set; }

        public string DatabasePath
        {
            get { return _databasePath; }
            set { if (_databasePath == value) return; _databasePath = value; OnPropertyChanged("DatabasePath"); }
        }

        public string Password
        {
            get { return _password; }
            set { if (_password == value) return; _password = value; OnPropertyChanged("Password"); }
        }

        public Timeline[] Timelines
        {
            get { return _timelines; }
            set { _timelines = value; OnPropertyChanged("Timelines"); }
        }

        public Timeline SelectedTimeline
        {
            get { return _selectedTimeline; }
            // Navigation is re-checked because CreateTimeline cannot succeed without a selection.
            set { if (_selectedTimeline == value) return; _selectedTimeline = value; OnPropertyChanged("SelectedTimeline"); OnUpdateNavigation(); }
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

        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);
            if (State.EditedTimeline != null)
            {
                // Parse decrypts the stored password so it can be shown and reused to open the
                // file.
                var info = ManicTimeDatabaseTimelineInfo.Parse(State.EditedTimeline.SourceAddress, _passwordEncryptor);
                Title = State.EditedTimeline.DisplayName;
                UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString();
                DatabasePath = info.Database.Path;
                Password = info.Database.Password;
                // Must run before the selection, because the lookup below searches the loaded
                // list; if loading fails the list is empty and SelectedTimeline stays null.
                LoadTimelines();
                // Matched by TimelineId, the only link to the source timeline kept in the address.
                SelectedTimeline = Timelines.FirstOrDefault(t => t.TimelineId == info.TimelineId);
            }
        }

        /// <summary>
        /// Reads the file's local timelines; a failure, such as another schema version, is kept in
        /// Error.
        /// </summary>
        private void LoadTimelines()
        {
            try
            {
                // The connection is disposed as soon as the list has been read.
                using (var connection = _databaseReader.OpenConnection(DatabasePath, Password))
                    Timelines = _databaseReader.GetLocalTimelines(connection);
                // A successful read hides the status left by an earlier failure; Error keeps its
                // last value.
                ConnectionStatusVisible = false;
            }
            catch (Exception e)
            {
                Error = e;
                // The list is emptied so no timeline can be picked from a file that failed to
                // open.
                Timelines = new Timeline[0];
                ConnectionStatusVisible = true;
            }
        }

        public override System.Threading.Tasks.Task<bool> CanMoveToNextPage()
        {
            return System.Threading.Tasks.Task.Run(() => Application.Current.Dispatcher.Invoke(() =>
            {
                int testValue;
                // An empty or non-integer interval such as "1.5" becomes "60" before
                // CreateTimeline parses it.
                if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out testValue)) UpdateInterval = "60";

                if (CreateTimeline()) return true;

                // Reached only when no timeline is selected.
                ConnectionStatusVisible = true;
                return false;
            }));
        }

        /// <summary>
        /// A new timeline takes the chosen timeline's type, so it shows as that timeline does.
        /// </summary>
        private bool CreateTimeline()
        {
            if (SelectedTimeline == null)
                return false;

            var timeline = State.EditedTimeline ?? _timelineFactory.Create(SelectedTimeline.TypeName, SelectedTimeline.GenericTypeName);
            // Only a new timeline gets the source type; an edited one keeps its own.
            if (State.EditedTimeline == null) timeline.SourceTypeName = ManicTimeDatabaseLoaderPlugin.SourceTypeName;
            // An empty title falls back to the chosen timeline's own name.
            timeline.DisplayName = !string.IsNullOrEmpty(Title) ? Title : SelectedTimeline.DisplayName;
            // Rebuilt on every save, so a changed file, password or chosen timeline rewrites the
            // address of an edited timeline; an empty password is left out of the XML.
            timeline.SourceAddress = ManicTimeDatabaseTimelineInfo.ToSourceAddress(new ManicTimeDatabaseInfo(DatabasePath, Password), SelectedTimeline.TimelineId, _passwordEncryptor);
            timeline.UpdateInterval = TimeSpan.FromSeconds(int.Parse(UpdateInterval));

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
            return null;
        }

        public override bool IsLastPage { get { return true; } }
    }
}
