// Stand-in for what the WPF client's start-up calls: settings, system info, global app settings and
// their synchronizer, the time zone updater, the container's configurator, logging, the error
// handling and the client instance. Plain: the client itself is not rebuilt.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Oblatix.ManicTime.Client.Main.Logic;
using Oblatix.ManicTime.Common;
using Oblatix.ManicTime.Common.ErrorReports;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared
{
    public class SharedModule { }

    public class ManicTimeSettingsValue
    {
        public string Value { get; set; }
    }

    public class ManicTimeLogSettings
    {
        public int? Level { get; set; }
    }

    /// <summary>
    /// ManicTimeSettings.xml in the program's folder; without the file, no settings.
    /// </summary>
    public class ManicTimeSettings
    {
        public ManicTimeSettingsValue StartupArguments { get; set; }
        public ManicTimeLogSettings Log { get; set; }

        public static ManicTimeSettings Load()
        {
            return SettingsFileRepositoryFactory.Create(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ManicTimeSettings.xml")).Load<ManicTimeSettings>();
        }
    }

    /// <summary>
    /// Named values; an updater's values are stored only when it commits.
    /// </summary>
    public class GlobalAppSettings
    {
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        public GlobalAppSettingsUpdater GetUpdater()
        {
            return new GlobalAppSettingsUpdater(this);
        }

        public IGlobalAppSettingsSnapshot GetSnapshot()
        {
            lock (_values)
                return new GlobalAppSettingsSnapshot(_values.TryGetValue("dataDir", out var dataDir) ? dataDir : null);
        }

        internal void Store(Dictionary<string, string> values)
        {
            lock (_values)
                foreach (var value in values)
                    _values[value.Key] = value.Value;
        }
    }

    public class GlobalAppSettingsUpdater : IDisposable
    {
        private readonly GlobalAppSettings _settings;
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        internal GlobalAppSettingsUpdater(GlobalAppSettings settings)
        {
            _settings = settings;
        }

        public void Update(string key, string value)
        {
            _values[key] = value;
        }

        public void Commit()
        {
            _settings.Store(_values);
            _values.Clear();
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Puts the application's folders into the global app settings.
    /// </summary>
    public class GlobalAppSettingsSynchronizer
    {
        private readonly ApplicationSettings _applicationSettings;
        private readonly GlobalAppSettings _globalAppSettings;

        public GlobalAppSettingsSynchronizer(ApplicationSettings applicationSettings, GlobalAppSettings globalAppSettings)
        {
            _applicationSettings = applicationSettings;
            _globalAppSettings = globalAppSettings;
        }

        public void Start()
        {
            using (var updater = _globalAppSettings.GetUpdater())
            {
                updater.Update("dataDir", _applicationSettings.LocalSettingsFolder);
                updater.Commit();
            }
        }
    }

    public static class UITaskScheduler
    {
        public static TaskScheduler Current { get; set; }
    }
}

namespace Oblatix.ManicTime.Shared.Windows
{
    public static class WindowsTimeZoneUpdater
    {
        /// <summary>
        /// Drops the cached time zone when the system's time settings change.
        /// </summary>
        public static void Start()
        {
            Microsoft.Win32.SystemEvents.TimeChanged += (sender, args) => TimeZoneInfo.ClearCachedData();
        }
    }
}

namespace Oblatix.ManicTime.Shared.SystemInformation
{
    public class SystemInfo
    {
        public static SystemInfo Current { get; set; }

        public SystemInfo(string[] args, string startupArguments)
        {
        }
    }

    public class WindowsSystemInfo : SystemInfo
    {
        public WindowsSystemInfo(string[] args, string startupArguments) : base(args, startupArguments)
        {
        }
    }
}

namespace Oblatix.ManicTime.Shared.Logging
{
    public enum LogEntryType
    {
        Error,
        Warning,
        Info,
        Debug
    }
}

namespace Oblatix.ManicTime.Shared.Logging.ProcessInfo
{
    public static class ProcessInfoLog
    {
        public static string FilePath { get; private set; }

        public static void Initialize(IGlobalAppSettingsSnapshot settings, string filePath)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            FilePath = filePath;
        }
    }
}

namespace Oblatix.ManicTime.Shared.Ioc
{
    /// <summary>
    /// Configures the client's container, the same one that the plug-ins get, with the given
    /// instances; its data folder is the application's local settings folder.
    /// </summary>
    public class ApplicationConfigurator
    {
        private readonly List<Action<ServiceContainer>> _registrations = new List<Action<ServiceContainer>>();
        private readonly List<Assembly> _assemblies = new List<Assembly>();
        private ApplicationSettings _applicationSettings;

        public ApplicationConfigurator WithInstance<T>(T instance)
        {
            if (instance is ApplicationSettings)
                _applicationSettings = (ApplicationSettings)(object)instance;
            _registrations.Add(container => container.RegisterInstance(instance));
            return this;
        }

        public ApplicationConfigurator WithAssembly(Assembly assembly)
        {
            _assemblies.Add(assembly);
            return this;
        }

        public IServiceLocator Configure()
        {
            var container = Client.ClientHost.CreateContainer((_applicationSettings ?? new ApplicationSettings()).LocalSettingsFolder);
            _registrations.ForEach(register => register(container));
            container.RegisterInstance<IApplicationController>(new ApplicationController());
            return container;
        }
    }
}

namespace Oblatix.ManicTime.Common
{
    public class CommonModule { }
    public class CommonOModule { }

    public class StartupArguments
    {
        public StartupArguments(string[] args, string startupArguments)
        {
        }
    }

    public class LocalSettings
    {
        public string Theme { get; set; } = "Light";
    }

    /// <summary>
    /// One settings object kept as XML in a file; without the file, the defaults.
    /// </summary>
    public class SettingsFileRepository
    {
        private readonly string _path;

        public SettingsFileRepository(string path)
        {
            _path = path;
        }

        public T Load<T>() where T : new()
        {
            return File.Exists(_path) ? new Shared.Xml.MemoryXmlSerializer<T>().Deserialize(File.ReadAllText(_path)) : new T();
        }
    }

    public static class SettingsFileRepositoryFactory
    {
        public static SettingsFileRepository Create(string path)
        {
            return new SettingsFileRepository(path);
        }
    }

    public class SettingsFile
    {
    }
}

namespace Oblatix.ManicTime.Common.ErrorReports
{
    public class ErrorReportSender
    {
    }

    public static class UnhandledExceptionHandler
    {
        /// <summary>
        /// Logs the exception; the client goes on running.
        /// </summary>
        public static bool Handle(Exception exception, IApplicationController applicationController, ErrorReportSender errorReportSender,
            SettingsFile settingsFile, bool waitForUser)
        {
            ApplicationLog.WriteError(exception);
            return true;
        }
    }
}

namespace Oblatix.ManicTime.Client.Main.Logic
{
    public interface IApplicationController
    {
        void ShutdownApplication();
    }

    public class ApplicationController : IApplicationController
    {
        public void ShutdownApplication()
        {
            System.Windows.Application.Current.Shutdown();
        }
    }
}

namespace Oblatix.ManicTime.Client.Main
{
    public class ClientModule { }

    /// <summary>
    /// The client's main window and tracking are not part of the stand-in: running logs the start.
    /// </summary>
    public class ClientApplicationInstance
    {
        public void Run()
        {
            ApplicationLog.WriteInfo("Client instance started.");
        }
    }
}
