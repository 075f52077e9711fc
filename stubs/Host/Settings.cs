// Stand-in for the host's application settings, directory variables and clock.
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace Oblatix.ManicTime.Common
{
    public class ApplicationSettings
    {
        public ApplicationSettings()
        {
        }

        /// <summary>
        /// Reads the local settings from LocalSettings.xml in the local settings folder.
        /// </summary>
        public ApplicationSettings(StartupArguments startupArguments, Shared.ManicTimeSettings manicTimeSettings, Func<string, SettingsFileRepository> createSettingsFileRepository)
        {
            LocalSettings = createSettingsFileRepository(Path.Combine(LocalSettingsFolder, "LocalSettings.xml")).Load<LocalSettings>();
        }

        public string LocalSettingsFolder { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ManicTime");
        public string InstanceName { get; set; } = "ManicTime";
        public LocalSettings LocalSettings { get; private set; } = new LocalSettings();
        public bool HardwareAccelerationDisabled { get; set; }
        public string LogsFolder { get { return Path.Combine(LocalSettingsFolder, "Logs"); } }
    }

    public static class DirectoryVariablesResolver
    {
        /// <summary>
        /// Replaces %InstanceName% with the instance's name and expands environment variables.
        /// </summary>
        public static string ResolveDirectoryVariables(string directory, string instanceName)
        {
            var withInstance = Regex.Replace(directory, "%InstanceName%", (instanceName ?? "").Replace("$", "$$"), RegexOptions.IgnoreCase);
            return Environment.ExpandEnvironmentVariables(withInstance);
        }
    }
}

namespace Oblatix.ManicTime.Shared
{
    public static class Clock
    {
        public static DateTime DateTimeNow()
        {
            return DateTime.Now;
        }
    }
}
