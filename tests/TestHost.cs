using System;
using System.IO;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Oblatix.ManicTime.Client;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Ioc;
using Oblatix.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace Tests
{
    /// <summary>
    /// Starts plug-ins from the build folder as the host does, over a temporary data folder.
    /// </summary>
    public class TestHost
    {
        public ServiceContainer Container { get; }
        public string DataDir { get; }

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
            var dir = Path.Combine(Path.GetTempPath(), "mttests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static ApplicationInfo App(string processName, string windowTitle = "")
        {
            return new ApplicationInfo { ProcessName = processName, WindowTitle = windowTitle };
        }
    }
}
