/*
 * Builds a service container over a new temporary data folder and loads the named plug-in
 * assemblies from the test's base directory into it, so tests can resolve what those plug-ins
 * register. LoadDay turns the callback-style begin methods of day view loaders and updaters into a
 * blocking call. It passes a one-timeline dictionary for a fixed one-day range, waits for the
 * callback, rethrows its error and returns that timeline's result. NewTempDir and App are small
 * helpers shared by the other test classes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Oblatix.ManicTime.Client;
using Oblatix.ManicTime.Client.Views.DayView;
using Oblatix.ManicTime.Plugins.Timelines;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Ioc;
using Oblatix.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Starts plug-ins from the build folder as the host does, over a temporary data folder.
    /// </summary>
    public class TestHost
    {
        public ServiceContainer Container { get; }
        public string DataDir { get; }

        /// <summary>
        /// Plug-in file names are resolved against the test's base directory and loaded in the
        /// order given, all through one manager built over this container.
        /// </summary>
        public TestHost(params string[] pluginFiles)
        {
            DataDir = NewTempDir();
            Container = ClientHost.CreateContainer(DataDir);
            var manager = new PluginManager(Container, Container.GetInstance<IGlobalAppSettingsSnapshot>());
            foreach (var pluginFile in pluginFiles)
                manager.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, pluginFile));
        }

        public static string NewTempDir()
        {
            // The "N" GUID format gives 32 hex digits with no hyphens, so each call gets its own
            // folder under a shared "mttests" root; nothing here deletes these folders.
            var dir = Path.Combine(Path.GetTempPath(), "mttests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Calls a day view loader's BeginLoad or an updater's BeginUpdate for 2026-12-14 and
        /// waits for the timeline's callback; its error is thrown.
        /// </summary>
        public static DayViewLoadResult LoadDay(
            Action<Dictionary<Timeline, object>, DateTime, DateTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception>> begin,
            Timeline timeline, object timestamp = null)
        {
            // The callback may run on another thread, so it writes its result and error into these
            // locals and then sets the event.
            DayViewLoadResult result = null;
            Exception error = null;
            var loaded = new ManualResetEvent(false);
            // The range runs from midnight on 14 December to midnight on 15 December, and the
            // caller's timestamp travels with the timeline.
            begin(new Dictionary<Timeline, object> { { timeline, timestamp } }, new DateTime(2026, 12, 14), new DateTime(2026, 12, 15),
                (r, e) => { result = r[timeline]; error = e; loaded.Set(); });
            // WaitOne returns false after 10000 ms, which fails the assertion instead of hanging
            // the test run.
            Assert.True(loaded.WaitOne(10000));
            // Rethrowing makes the test fail with the loader's own exception rather than a null
            // result.
            if (error != null)
                throw error;
            return result;
        }

        public static ApplicationInfo App(string processName, string windowTitle = "")
        {
            return new ApplicationInfo { ProcessName = processName, WindowTitle = windowTitle };
        }
    }
}
