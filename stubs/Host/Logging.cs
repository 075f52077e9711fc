// Stand-in for the host's application log: appends lines to one log file.
using System;
using System.IO;
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Shared.Logging
{
    public static class ApplicationLog
    {
        private static readonly object SyncRoot = new object();

        public static string FilePath { get; set; } = Path.Combine(Path.GetTempPath(), "ManicTimeHost.log");
        public static LogEntryType LoggingLevel { get; set; } = LogEntryType.Info;

        public static void Initialize(IGlobalAppSettingsSnapshot settings, string filePath)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            FilePath = filePath;
        }

        public static void WriteStartupInfo()
        {
            WriteInfo("Started {0} {1}", AppDomain.CurrentDomain.FriendlyName, Environment.Version);
        }

        public static void WriteError(Exception ex)
        {
            Write("ERROR", ex.ToString());
        }

        public static void WriteError(string format, params object[] args)
        {
            Write("ERROR", string.Format(format, args));
        }

        public static void WriteInfo(string format, params object[] args)
        {
            Write("INFO", args.Length == 0 ? format : string.Format(format, args));
        }

        public static void WriteWarning(string format, params object[] args)
        {
            Write("WARN", args.Length == 0 ? format : string.Format(format, args));
        }

        private static void Write(string level, string text)
        {
            lock (SyncRoot)
                File.AppendAllText(FilePath, string.Format("{0:u} {1} {2}{3}", DateTime.Now, level, text, Environment.NewLine));
        }
    }
}
