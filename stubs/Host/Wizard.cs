// Stand-in for the client's wizard page base, wizard state, commands, views and the helpers that
// the timeline plug-ins call. Plain: the client itself is not rebuilt.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml.Serialization;
using Oblatix.ManicTime.Plugins.Timelines;

namespace Oblatix.ManicTime.Client.Views
{
    /// <summary>
    /// What the timeline editor's wizard hands its pages: the timeline being edited, if any, and
    /// the timelines that the pages add or update.
    /// </summary>
    public class TimelineEditorWizardState
    {
        public Timeline EditedTimeline { get; set; }
        public List<Timeline> AddedTimelines { get; } = new List<Timeline>();
        public List<Timeline> UpdatedTimelines { get; } = new List<Timeline>();

        public void AddTimeline(Timeline timeline)
        {
            AddedTimelines.Add(timeline);
        }

        public void UpdateTimeline(Timeline timeline)
        {
            UpdatedTimelines.Add(timeline);
        }
    }

    public abstract class WizardModel<TState> : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler NavigationChanged;

        public string Name { get; set; }
        public string HelpTopic { get; set; }
        public TState State { get; set; }

        public virtual bool IsLastPage { get { return false; } }

        public virtual void OnViewLoaded(bool isReloaded)
        {
        }

        public virtual Task<bool> CanMoveToNextPage()
        {
            return Task.FromResult(true);
        }

        public abstract WizardModel<TState> GetNextPage();

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected void OnUpdateNavigation()
        {
            NavigationChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}

namespace Oblatix.ManicTime.Client.Main.Views
{
    public class ViewControl : UserControl
    {
    }
}

namespace Oblatix.ManicTime.Client.Main.Logic
{
    public static class ClientColorHelper
    {
        public static int ToArgb(Color color)
        {
            return (color.A << 24) | (color.R << 16) | (color.G << 8) | color.B;
        }
    }
}

namespace Oblatix.ManicTime.Common
{
    public static class WebTopics
    {
        public const string HelpAddCustomWebTimeline = "HelpAddCustomWebTimeline";
        public const string HelpAddExchangeTimeline = "HelpAddExchangeTimeline";
        public const string HelpAddOutlookTimeline = "HelpAddOutlookTimeline";
        public const string HelpAddGoogleTimeline = "HelpAddGoogleTimeline";
        public const string HelpAddManicTimeDatabaseTimeline = "HelpAddManicTimeDatabaseTimeline";
    }
}

namespace Oblatix.ManicTime.Common.Core
{
    public class DelegateCommand : System.Windows.Input.ICommand
    {
        private readonly Action _execute;
        private bool _canExecute;

        public DelegateCommand(Action execute)
        {
            _execute = execute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute
        {
            get { return _canExecute; }
            set
            {
                _canExecute = value;
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        bool System.Windows.Input.ICommand.CanExecute(object parameter)
        {
            return _canExecute;
        }

        public void Execute(object parameter)
        {
            _execute();
        }
    }
}

namespace Oblatix.ManicTime.Common.Localization
{
    /// <summary>
    /// Has no texts: answers each key with the key itself.
    /// </summary>
    public class Translation
    {
        public static Translation Current { get; } = new Translation();

        public string this[string key]
        {
            get { return key; }
        }
    }
}

namespace Oblatix.ManicTime.Common.Core.Activities
{
    public interface ICanSetIsActive
    {
        void SetIsActive(bool isActive);
    }

    public interface ICanSetDisplayKey
    {
        void SetDisplayKey(string displayKey);
    }
}

namespace Oblatix.ManicTime.Shared.Xml
{
    public class MemoryXmlSerializer<T>
    {
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(T));

        public T Deserialize(string xml)
        {
            return (T)Serializer.Deserialize(new StringReader(xml));
        }

        public string Serialize(T value)
        {
            using (var writer = new StringWriter())
            {
                Serializer.Serialize(writer, value);
                return writer.ToString();
            }
        }
    }
}

namespace Oblatix.ManicTime.Shared.Helpers
{
    public static class DateTimeHelper
    {
        /// <summary>
        /// The stand-in host's day starts at midnight: an unshifted time is the same time.
        /// </summary>
        public static DateTime FromUnshiftedDateTime(DateTime time)
        {
            return time;
        }
    }

    public static class RandomColorGenerator
    {
        /// <summary>
        /// A random colour that is always the same for the same key.
        /// </summary>
        public static int GetRandomColor(string key)
        {
            var seed = 17;
            foreach (var c in key ?? "")
                seed = unchecked(seed * 31 + c);
            var random = new Random(seed);
            return ColorHelper.RgbValuesToColor(random.Next(64, 224), random.Next(64, 224), random.Next(64, 224));
        }
    }

    public static class ThreadHelper
    {
        public static void QueueUserWorkItem(Action action)
        {
            System.Threading.ThreadPool.QueueUserWorkItem(state => action());
        }
    }

    public static class ColorHelper
    {
        public static int RgbValuesToColor(int r, int g, int b)
        {
            return (r << 16) | (g << 8) | b;
        }

        /// <summary>
        /// Reads "#RRGGBB" or "RRGGBB".
        /// </summary>
        public static int ToRgb(string color)
        {
            return int.Parse(color.TrimStart('#'), NumberStyles.HexNumber) & 0xFFFFFF;
        }
    }
}

namespace ManicTime.Client
{
    public static class DayStartShiftHelper
    {
        /// <summary>
        /// The start of the host's day number: whole days since 0001-01-01.
        /// </summary>
        public static DateTime AsStartDateTime(this int day)
        {
            return new DateTime(day * TimeSpan.TicksPerDay);
        }

        /// <summary>
        /// The stand-in host's day starts at midnight, so a day start is its own unshifted time.
        /// </summary>
        public static DateTime GetShiftedTime(DateTime time)
        {
            return time;
        }

        public static DateTime AsStartDate(this DateTime time)
        {
            return time.Date;
        }
    }
}
