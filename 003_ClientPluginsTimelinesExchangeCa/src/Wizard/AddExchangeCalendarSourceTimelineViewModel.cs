/*
 * Wizard page for adding or editing an Exchange calendar timeline. The constructor sets defaults:
 * a translated name and title, and a 60-second update interval. When an existing timeline is being
 * edited, OnViewLoaded copies its title, interval, username and decrypted password into the
 * bindable properties. CanMoveToNextPage runs on the UI dispatcher, resets a non-numeric interval
 * to "60", then lets CreateTimeline decide whether the wizard may finish. This is the only page,
 * so finishing ends the wizard.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using Oblatix.ManicTime.Client.Views;
using Oblatix.ManicTime.Common;
using Oblatix.ManicTime.Common.Core;
using Oblatix.ManicTime.Common.Localization;
using Oblatix.ManicTime.Common.Servers.Repositories;
using Oblatix.ManicTime.Plugins;
using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Plugins.Groups;
using Oblatix.ManicTime.Plugins.Timelines;
using Oblatix.ManicTime.Shared.Helpers;
using Task = System.Threading.Tasks.Task;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
    public partial class AddExchangeCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        #region Fields

        /// <summary>
        /// Used only to decrypt the stored password when an existing timeline is loaded for
        /// editing.
        /// </summary>
        private readonly IPasswordEncryptor _iPasswordEncryptor;

        private readonly ITimelineFactory _timelineFactory;

        private readonly ITimelineEntityFactory _timelineEntityFactory;

        /// <summary>
        /// Seconds held as text for binding; it is checked as an integer only in CanMoveToNextPage.
        /// </summary>
        private string _updateInterval;

        private string _title;

        /// <summary>
        /// Turned on when CreateTimeline reports failure, so the user can see the connection
        /// result.
        /// </summary>
        private bool _connectionStatusVisible;

        private Exception _error;

        private string _username;

        private string _password;
        #endregion

        #region PublicMethods

        public AddExchangeCalendarSourceTimelineViewModel(IPasswordEncryptor iPasswordEncryptor,
            ITimelineFactory timelineFactory, ITimelineEntityFactory timelineEntityFactory)
        {
            _iPasswordEncryptor = iPasswordEncryptor;
            _timelineFactory = timelineFactory;
            _timelineEntityFactory = timelineEntityFactory;
            Name = Translation.Current["ManicTime.Plugin.ExchangeCalendar.Name"];
            Title = Translation.Current["ManicTime.Plugin.ExchangeCalendar.Name"];
            // Same value as the fallback in CanMoveToNextPage, so a new timeline and a rejected
            // entry both give 60 seconds.
            UpdateInterval = "60";
            HelpTopic = WebTopics.HelpAddExchangeTimeline;
        }

        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);
            if (State.EditedTimeline != null)
            {
                // An empty or null display name falls back to the translated plugin name.
                Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName)
                    ? Translation.Current["ManicTime.Plugin.ExchangeCalendar.Name"]
                    : State.EditedTimeline.DisplayName;
                // A one-hour interval gives "3600", which passes the integer check in
                // CanMoveToNextPage.
                UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString();
                // The cast assumes the edited timeline is an ExchangeCalendarTimeline; any other
                // type throws InvalidCastException.
                Username = ((ExchangeCalendarTimeline)State.EditedTimeline).ExchangeCalendar.Username;
                Password =
                    _iPasswordEncryptor.Decrypt(((ExchangeCalendarTimeline)State.EditedTimeline).ExchangeCalendar
                        .EncryptedPassword);
            }
        }

        #endregion

        #region PublicProperties

        public string UpdateInterval
        {
            get { return _updateInterval; }
            set
            {
                // Like the other setters, this skips PropertyChanged when the value is unchanged,
                // so bindings are not refreshed needlessly.
                if (_updateInterval == value)
                    return;

                _updateInterval = value;
                OnPropertyChanged(nameof(UpdateInterval));
            }
        }

        public string Title
        {
            get { return _title; }
            set
            {
                if (_title == value)
                    return;

                _title = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        public bool ConnectionStatusVisible
        {
            get { return _connectionStatusVisible; }
            set
            {
                if (_connectionStatusVisible == value)
                    return;

                _connectionStatusVisible = value;
                OnPropertyChanged(nameof(ConnectionStatusVisible));
            }
        }

        public Exception Error
        {
            get { return _error; }
            set
            {
                // Exceptions are compared by reference, so a new exception with the same message
                // still raises the notification.
                if (_error == value)
                    return;

                _error = value;
                OnPropertyChanged(nameof(Error));
            }
        }

        public string Username
        {
            get { return _username; }
            set
            {
                if (_username == value)
                    return;

                _username = value;
                OnPropertyChanged(nameof(Username));
            }
        }

        public string Password
        {
            get { return _password; }
            set
            {
                if (_password == value)
                    return;

                _password = value;
                OnPropertyChanged(nameof(Password));
            }
        }

        #endregion

        public override Task<bool> CanMoveToNextPage()
        {
            // The work is marshalled onto the UI thread because it reads and writes bound
            // properties; the returned task completes when that delegate returns.
            return Task.Run(() => Application.Current.Dispatcher.Invoke(() =>
            {
                int i;
                // Empty text or text such as "abc" is replaced by "60"; any integer text,
                // including "-5", is kept as entered.
                if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out i))
                {
                    UpdateInterval = "60";
                }

                if (CreateTimeline())
                {
                    return true;
                }

                // On failure the wizard stays on this page and shows the connection status.
                ConnectionStatusVisible = true;
                return false;
            }));
        }

        /// <summary>
        /// An edited timeline keeps its stored calendar color; a new one gets the RGB color (138,
        /// 160, 188).
        /// </summary>
        private int GetGroupColor()
        {
            if (State.EditedTimeline != null)
            {
                return ((ExchangeCalendarTimeline)State.EditedTimeline).ExchangeCalendar.Color;
            }

            return ColorHelper.RgbValuesToColor(138, 160, 188);
        }

        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            // Returning null together with IsLastPage being true makes this page the end of the
            // wizard.
            return null;
        }

        public override bool IsLastPage => true;
    }
}
