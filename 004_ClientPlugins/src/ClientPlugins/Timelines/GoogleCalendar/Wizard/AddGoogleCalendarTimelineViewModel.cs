/*
 * Drives the Google calendar wizard page. On load it takes the edited timeline or a new one from
 * the factory; the sign-in command stores a token under that timeline's key; the navigation check
 * then creates or updates the timeline. IsSignedIn gates moving on, and failures from sign-in or
 * from reading calendars are kept in Error instead of being thrown. OnViewLoaded has to run before
 * SignIn or CreateTimeline, because both use _timeline.
 */
using System;
using System.Linq;
using System.Windows;
using Oblatix.ManicTime.Client.Views;
using Oblatix.ManicTime.Common;
using Oblatix.ManicTime.Common.Core;
using Oblatix.ManicTime.Common.Localization;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    /// <summary>
    /// The single wizard page behind AddGoogleCalendarTimelineView: its action signs in, and moving
    /// on creates or updates the timeline with the account's calendars.
    /// </summary>
    public class AddGoogleCalendarTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory _timelineFactory;
        private readonly GoogleCalendarService _googleCalendarService;
        /// <summary>
        /// Set in OnViewLoaded and null until then.
        /// </summary>
        private GoogleCalendarTimeline _timeline;
        private bool _isSignedIn;
        private Exception _error;

        public AddGoogleCalendarTimelineViewModel(ITimelineFactory timelineFactory, GoogleCalendarService googleCalendarService)
        {
            _timelineFactory = timelineFactory;
            _googleCalendarService = googleCalendarService;
            Name = Translation.Current["ManicTime.Plugin.GoogleCalendar.Name"];
            HelpTopic = WebTopics.HelpAddGoogleTimeline;
            SignInCommand = new DelegateCommand(SignIn) { CanExecute = true };
        }

        public DelegateCommand SignInCommand { get; private set; }

        public bool IsSignedIn
        {
            get { return _isSignedIn; }
            // A change also asks the wizard to re-check navigation, because CanMoveToNextPage
            // depends on this flag.
            set { if (_isSignedIn == value) return; _isSignedIn = value; OnPropertyChanged("IsSignedIn"); OnUpdateNavigation(); }
        }

        public Exception Error
        {
            get { return _error; }
            set { if (_error == value) return; _error = value; OnPropertyChanged("Error"); }
        }

        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);
            _timeline = (GoogleCalendarTimeline)(State.EditedTimeline ?? _timelineFactory.Create(
                GoogleCalendarLoaderPlugin.TimelineTypeName, GoogleCalendarLoaderPlugin.TimelineTypeName));
        }

        private void SignIn()
        {
            try
            {
                // Reading TimelineKey generates and stores the key on first use, so a new timeline
                // has its key before the token file is written under it.
                _googleCalendarService.SignIn(_timeline.TimelineKey);
                IsSignedIn = true;
            }
            catch (Exception e)
            {
                // IsSignedIn stays false after a failure, so the page cannot move on.
                Error = e;
            }
        }

        public override System.Threading.Tasks.Task<bool> CanMoveToNextPage()
        {
            // The work is queued on the thread pool and then marshalled back to the application
            // dispatcher, where the properties and state are touched. The && skips CreateTimeline
            // entirely when not signed in.
            return System.Threading.Tasks.Task.Run(() => Application.Current.Dispatcher.Invoke(() => IsSignedIn && CreateTimeline()));
        }

        /// <summary>
        /// Reads the account's calendars with today's events, keeping a failure in Error, and shows
        /// all of them.
        /// </summary>
        private bool CreateTimeline()
        {
            try
            {
                // A null id list selects every calendar of the account; today's events are read
                // and then discarded, and only the ids are kept.
                _timeline.CalendarsToShow = _googleCalendarService.GetCalendarEvents(_timeline.TimelineKey, DateTime.Today, DateTime.Today.AddDays(1), null)
                    .Select(c => c.Id).ToArray();
            }
            catch (Exception e)
            {
                Error = e;
                return false;
            }

            if (State.EditedTimeline == null)
            {
                // Source type and display name are set only for a new timeline; an edited one
                // keeps its own.
                _timeline.SourceTypeName = GoogleCalendarLoaderPlugin.SourceTypeName;
                _timeline.DisplayName = Translation.Current["ManicTime.Plugin.GoogleCalendar.Name"];
                State.AddTimeline(_timeline);
            }
            else
            {
                State.UpdateTimeline(_timeline);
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
