/*
 * Backs the single page of the wizard that adds or edits a web-source timeline. When editing,
 * OnViewLoaded fills the form from State.EditedTimeline; for a new timeline it selects
 * current-user credentials. TestConnection and the move-next check both make a real download of
 * today's data through ConnectToServer. Only when that succeeds does CreateTimeline write the URL,
 * credentials, title and interval into a timeline and add it to, or update it in, the wizard
 * state. Results reach the view through ConnectionSuccessful, ConnectionStatusVisible and Error.
 */
using System;
using System.Windows;
using Oblatix.ManicTime.Client.Main.Views;
using Oblatix.ManicTime.Client.Views;
using Oblatix.ManicTime.Common;
using Oblatix.ManicTime.Common.Core;
using Oblatix.ManicTime.Common.Localization;

namespace ClientPlugins.Timelines.WebSource.Wizard
{
    public class AddWebSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory _timelineFactory;
        private readonly WebSourceTimelineSourceAddressSerializer _addressSerializer;
        private string _url;
        private bool _isCurrentUser;
        private bool _isThisUser;
        private string _username;
        private string _password;
        private string _title;
        private string _updateInterval;

        private bool _connectionSuccessful;
        private bool _connectionStatusVisible;
        private Exception _error;

        public DelegateCommand TestConnectionCommand { get; set; }

        public string Url
        {
            get { return _url; }
            set
            {
                if (_url == value) return;
                _url = value;
                OnPropertyChanged("Url");
                // Navigation is re-evaluated, and any shown connection result is hidden because it
                // described the previous URL.
                OnUpdateNavigation();
                OnUrlChanged();
            }
        }

        public bool IsCurrentUser
        {
            get { return _isCurrentUser; }
            set
            {
                if (_isCurrentUser == value) return;
                _isCurrentUser = value;
                OnPropertyChanged("IsCurrentUser");
            }
        }

        public bool IsThisUser
        {
            get { return _isThisUser; }
            set
            {
                if (_isThisUser == value) return;
                _isThisUser = value;
                OnPropertyChanged("IsThisUser");
            }
        }

        public string Username
        {
            get { return _username; }
            set
            {
                if (_username == value) return;
                _username = value;
                OnPropertyChanged("Username");
            }
        }

        public string Password
        {
            get { return _password; }
            set
            {
                if (_password == value) return;
                _password = value;
                OnPropertyChanged("Password");
            }
        }

        public string Title
        {
            get { return _title; }
            set
            {
                if (_title == value) return;
                _title = value;
                OnPropertyChanged("Title");
            }
        }

        public string UpdateInterval
        {
            get { return _updateInterval; }
            set
            {
                if (_updateInterval == value) return;
                _updateInterval = value;
                OnPropertyChanged("UpdateInterval");
            }
        }

        public bool ConnectionSuccessful
        {
            get { return _connectionSuccessful; }
            set
            {
                if (_connectionSuccessful == value) return;
                _connectionSuccessful = value;
                OnPropertyChanged("ConnectionSuccessful");
            }
        }

        public bool ConnectionStatusVisible
        {
            get { return _connectionStatusVisible; }
            set
            {
                if (_connectionStatusVisible == value) return;
                _connectionStatusVisible = value;
                OnPropertyChanged("ConnectionStatusVisible");
            }
        }

        public Exception Error
        {
            get { return _error; }
            set
            {
                if (_error == value) return;
                _error = value;
                OnPropertyChanged("Error");
            }
        }

        public AddWebSourceTimelineViewModel(
            ITimelineFactory timelineFactory,
            WebSourceTimelineSourceAddressSerializer addressSerializer)
        {
            _timelineFactory = timelineFactory;
            _addressSerializer = addressSerializer;

            Name = Translation.Current["ManicTime.Plugin.CustomWebSource.Name"];

            // The interval is held as text in seconds. This default is the same value that
            // CanMoveToNextPage falls back to.
            UpdateInterval = "60";
            // The command is always enabled, so a connection can be tested at any time, even with
            // an empty URL.
            TestConnectionCommand = new DelegateCommand(TestConnection) {CanExecute = true};
            HelpTopic = WebTopics.HelpAddCustomWebTimeline;
        }

        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);
            if (State.EditedTimeline != null)
            {
                Title = String.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? Translation.Current["ManicTime.Plugin.CustomWebSource.Name"] : State.EditedTimeline.DisplayName;
                // TotalSeconds is a double, so 60 seconds becomes "60" but 90.5 seconds becomes
                // "90.5". CanMoveToNextPage later rejects that text and resets it to "60".
                UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString();

                var sourceAddress = _addressSerializer.Deserialize(State.EditedTimeline.SourceAddress);
                Url = sourceAddress.Url;

                // A stored null Username means the timeline uses the process's default
                // credentials, which the form shows as the current-user option.
                if (sourceAddress.Username == null)
                {
                    IsCurrentUser = true;
                    Username = null;
                    Password = null;
                }
                else
                {
                    IsThisUser = true;
                    Username = sourceAddress.Username;
                    Password = sourceAddress.Password;
                }
            }
            else
            {
                // A new timeline starts with the current-user option selected.
                IsCurrentUser = true;
            }
        }

        public override System.Threading.Tasks.Task<bool> CanMoveToNextPage()
        {
            // Task.Run moves the call off the caller's thread, but Dispatcher.Invoke brings the
            // work back to the UI thread, where the bound properties are read and set. The
            // blocking connection test inside therefore also runs on the UI thread.
            return System.Threading.Tasks.Task.Run(() => Application.Current.Dispatcher.Invoke(() =>
                {
                    int testValue;
                    // A blank or non-integer interval is reset before saving ("abc" becomes "60"),
                    // so Int32.Parse in CreateTimeline cannot fail on this path.
                    if (String.IsNullOrEmpty(UpdateInterval) || !Int32.TryParse(UpdateInterval, out testValue)) UpdateInterval = "60";

                    if (!String.IsNullOrEmpty(Url) && CreateTimeline()) return true;

                    // An empty URL or a failed save is shown to the user as a failed connection.
                    ConnectionSuccessful = false;
                    ConnectionStatusVisible = true;
                    return false;
                }));
        }

        private void OnUrlChanged()
        {
            if (ConnectionStatusVisible)
            {
                ConnectionStatusVisible = false;
            }
        }

        private void TestConnection()
        {
            // The status is shown whether the test passed or failed. Any exception from the test
            // is already stored in Error.
            ConnectionSuccessful = ConnectToServer();
            ConnectionStatusVisible = true;
        }

        private bool CreateTimeline()
        {
            if (!String.IsNullOrEmpty(Url) && ConnectToServer())
            {
                // An edited timeline is changed in place. A new one is created with the generic
                // group type and then given this plugin's SourceTypeName.
                var timeline = State.EditedTimeline ?? _timelineFactory.Create("ManicTime/Generic/Group", "ManicTime/Generic/Group");
                if (State.EditedTimeline == null) timeline.SourceTypeName = WebSourcePlugin.SourceTypeName;
                timeline.DisplayName = !String.IsNullOrEmpty(Title) ? Title : Translation.Current["ManicTime.Plugin.CustomWebSource.Name"];
                timeline.SourceAddress = _addressSerializer.Serialize(CreateSourceAddressFtromForm());
                // Parsing relies on CanMoveToNextPage having normalized UpdateInterval first.
                timeline.UpdateInterval = TimeSpan.FromSeconds(Int32.Parse(UpdateInterval));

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

            return false;
        }

        private WebSourceTimelineSourceAddress CreateSourceAddressFtromForm()
        {
            // When IsCurrentUser is set, credentials are dropped and HttpHelper falls back to
            // default credentials. IsThisUser is not consulted here.
            return new WebSourceTimelineSourceAddress
            {
                Url = Url,
                Username = IsCurrentUser ? null : Username,
                Password = IsCurrentUser ? null : Password,
            };
        }

        private bool ConnectToServer()
        {
            try
            {
                // Requests today up to tomorrow's midnight and blocks until done. Success means a
                // success status and XML that deserialized. Wait wraps any failure in an
                // AggregateException, and that is what lands in Error.
                HttpHelper.GetTimelineAsync(CreateSourceAddressFtromForm(), DateTime.Today, DateTime.Today.AddDays(1)).Wait();
                return true;
            }
            catch (Exception e)
            {
                Error = e;
            }

            return false;
        }

        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            return null;
        }

        /// <summary>
        /// With no next page and IsLastPage true, this is the wizard's only page.
        /// </summary>
        public override bool IsLastPage { get { return true; } }
    }
}
