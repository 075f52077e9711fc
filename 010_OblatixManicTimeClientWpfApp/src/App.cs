/*
 * Starts and hosts the WPF client. The constructor adds TLS protocols, hooks the session-ending
 * and unhandled-exception events, loads ManicTimeSettings and shows a splash screen. Startup then
 * builds application settings, merges the theme, synchronizes global settings, configures a
 * service locator, sets up logging and the date culture, and runs the client instance. The splash
 * screen closes whether or not startup throws. Both exception events go through
 * OnUnhandledException, which passes the controller, error sender and settings file; these stay
 * null until StartApplication resolves them.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Oblatix.ManicTime.Client.Main.Logic;
using Oblatix.ManicTime.Common;
using Oblatix.ManicTime.Common.ErrorReports;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Ioc;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.SystemInformation;

namespace Oblatix.ManicTime.Client.WpfApp
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Null until StartApplication resolves them from the locator, so the event handlers below
        /// must cope with null.
        /// </summary>
        private IApplicationController _applicationController;
        private ErrorReportSender _errorReportSender;
        private SettingsFile _settingsFile;

        private readonly SplashScreen _splashScreen;
        private readonly ManicTimeSettings _manicTimeSettings;
        /// <summary>
        /// Unspecified means the mode has not been computed yet.
        /// </summary>
        private BitmapScalingMode _iconScalingMode;
        public BitmapScalingMode IconScalingMode
        {
            get
            {
                // Computed once, on first read, and then cached.
                if (_iconScalingMode == BitmapScalingMode.Unspecified)
                {
                    try
                    {
                        using (HwndSource source = new HwndSource(new HwndSourceParameters()))
                        {
                            // M11 is the horizontal device scale: 1.0 (96 DPI) needs no scaling,
                            // so NearestNeighbor keeps icons crisp. At 150% M11 is 1.5, so
                            // LowQuality is used.
                            if (source.CompositionTarget == null || source.CompositionTarget.TransformToDevice.M11 == 1.0)
                            {
                                _iconScalingMode = BitmapScalingMode.NearestNeighbor;
                            }
                            else
                            {
                                _iconScalingMode = BitmapScalingMode.LowQuality;
                            }
                        }
                    }
                    catch
                    {
                        // Any failure while creating the HwndSource falls back to LowQuality.
                        _iconScalingMode = BitmapScalingMode.LowQuality;
                    }
                }
                return _iconScalingMode;
            }
        }

        public App()
        {
            Stopwatch sw = Stopwatch.StartNew();

            // The OR adds TLS 1.1 and 1.2 to the protocols already enabled and removes none.
            ServicePointManager.SecurityProtocol = ServicePointManager.SecurityProtocol | SecurityProtocolType.Tls11
                                                   | SecurityProtocolType.Tls12;

            SessionEnding += Application_SessionEnding;
            // Hooked before settings load, so exceptions raised later in startup also reach
            // OnUnhandledException.
            DispatcherUnhandledException += Application_DispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            try
            {
                _manicTimeSettings = ManicTimeSettings.Load();
            }
            catch (Exception e)
            {
                MessageBox.Show("Error loading ManicTimeSettings.xml!" + "\n" + "\n" + e);
                // The return skips creating the splash screen, so _splashScreen stays null on this
                // path.
                Shutdown();
                return;
            }

            _splashScreen = new SplashScreen("images/clientsplashscreen.png");
            // Passing false means the splash does not close on its own; Application_Startup closes
            // it.
            _splashScreen.Show(false);
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            try
            {
                StartApplication(e);
            }
            finally
            {
                // Runs even if StartApplication throws; TimeSpan.Zero closes the splash with no
                // fade.
                _splashScreen.Close(TimeSpan.Zero);
            }
        }

        private void StartApplication(StartupEventArgs e)
        {
            // Null when the settings have no StartupArguments element.
            var manicTimeSettingsStartupArguments = _manicTimeSettings.StartupArguments?.Value;
            SystemInfo.Current = new WindowsSystemInfo(e.Args, manicTimeSettingsStartupArguments);

            StartupArguments startupArguments = new StartupArguments(e.Args, manicTimeSettingsStartupArguments);

            ApplicationSettings applicationSettings = new ApplicationSettings(
                startupArguments,
                _manicTimeSettings,
                SettingsFileRepositoryFactory.Create);

            // The theme name builds the path, e.g. "Dark" gives "Themes/DarkTheme/Main.xaml".
            Current.Resources.MergedDictionaries.Add(
                (ResourceDictionary)LoadComponent(
                    new Uri("Themes/" + applicationSettings.LocalSettings.Theme + "Theme/Main.xaml", UriKind.Relative)));

            if (applicationSettings.HardwareAccelerationDisabled)
            {
                // Applies to the whole process, so it is set before any client window is created.
                RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
            }

            Shared.Windows.WindowsTimeZoneUpdater.Start();

            GlobalAppSettings globalAppSettings = new GlobalAppSettings();
            using (var updater = globalAppSettings.GetUpdater())
            {
                // The change is only stored once Commit runs; disposing the updater ends the
                // update.
                updater.Update("plugins.cacheDirSuffix", ".UI");
                updater.Commit();
            }

            GlobalAppSettingsSynchronizer globalAppSettingsSynchronizer = new GlobalAppSettingsSynchronizer(applicationSettings, globalAppSettings);
            globalAppSettingsSynchronizer.Start();

            // Instances are registered as they are at this moment, including a snapshot of the
            // global settings taken now.
            IServiceLocator locator = new ApplicationConfigurator()
                .WithInstance(applicationSettings)
                .WithInstance(globalAppSettings)
                .WithInstance<IGlobalAppSettingsSnapshot>(globalAppSettings.GetSnapshot())
                .WithInstance(startupArguments)
                .WithInstance<SynchronizationContext>(SynchronizationContext.Current)
                .WithAssembly(typeof(Shared.SharedModule).Assembly)
                .WithAssembly(typeof(Common.CommonModule).Assembly)
                .WithAssembly(typeof(Common.CommonOModule).Assembly)
                .WithAssembly(typeof(Main.ClientModule).Assembly)
                .Configure();

            // Captures the context of the thread running Startup, so tasks queued on
            // UITaskScheduler run on the UI thread.
            UITaskScheduler.Current = System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext();

            _applicationController = locator.GetInstance<IApplicationController>();
            _errorReportSender = locator.GetInstance<ErrorReportSender>();
            _settingsFile = locator.GetInstance<SettingsFile>();

            ApplicationLog.Initialize(locator.GetInstance<IGlobalAppSettingsSnapshot>(), Path.Combine(applicationSettings.LogsFolder, "ManicTimeClient.log"));
            // Defaults to Info when the Log element or its Level is missing; otherwise the stored
            // number is cast to LogEntryType.
            ApplicationLog.LoggingLevel = _manicTimeSettings.Log == null || !_manicTimeSettings.Log.Level.HasValue
                ? LogEntryType.Info
                : (LogEntryType)_manicTimeSettings.Log.Level.Value;
            ApplicationLog.WriteStartupInfo();

            if (applicationSettings.HardwareAccelerationDisabled)
            {
                ApplicationLog.WriteInfo("ProcessRenderMode set to SoftwareOnly");
            }

            Shared.Logging.ProcessInfo.ProcessInfoLog.Initialize(locator.GetInstance<IGlobalAppSettingsSnapshot>(), Path.Combine(applicationSettings.LogsFolder, "ManicTimeClientProcessInfo.log"));

            // The culture is cloned because the current one may be read-only. For en-US,
            // MonthDayPattern "MMMM d" gives "dddd, MMMM d yyyy".
            CultureInfo newCulture = (CultureInfo)Thread.CurrentThread.CurrentCulture.Clone();
            newCulture.DateTimeFormat.LongDatePattern = string.Format("dddd, {0} yyyy", newCulture.DateTimeFormat.MonthDayPattern);

            Thread.CurrentThread.CurrentCulture = newCulture;

            // Runs last, so logging, the culture and UITaskScheduler are already set up.
            locator.GetInstance<Main.ClientApplicationInstance>().Run();
        }

        private void Application_SessionEnding(object sender, SessionEndingCancelEventArgs e)
        {
            ApplicationLog.WriteInfo("Session ending.");
            // The null check covers a session that ends before startup has resolved the
            // controller.
            _applicationController?.ShutdownApplication();
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject may not be an Exception, in which case null is passed on.
            OnUnhandledException(e.ExceptionObject as Exception, true);
        }

        private void Application_DispatcherUnhandledException(
            object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            // The handler's result decides whether WPF marks the exception handled and lets the
            // dispatcher keep running.
            e.Handled = OnUnhandledException(e.Exception, false);
        }

        private bool OnUnhandledException(Exception exception, bool waitForUser)
        {
            return UnhandledExceptionHandler.Handle(exception, _applicationController, _errorReportSender, _settingsFile, waitForUser);
        }
    }
}
