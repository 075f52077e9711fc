/*
 * Parses the backup command's arguments: the first is taken as the backup directory, and each
 * later one must be a /d:, /f:, /n:, /o or /k: switch. Parsing stops at the first problem and
 * leaves its message in Error, with any later properties unset, so callers must check Error before
 * using the rest. The checks that compare arguments with each other run only after every switch
 * has been read.
 */
using System.Linq;

namespace Oblatix.ManicTime.Mtc.Commands.Backup
{
    public class BackupCommandArguments
    {
        public string Error { get; private set; }
        public string BackupDirectory { get; private set; }
        public string DatabaseDirectory { get; private set; }
        public string BackupFileName { get; private set; }
        public string BackupName { get; private set; }
        public bool OverwriteOld { get; private set; }
        public int? NoOfBackupsToKeep { get; private set; }

        public BackupCommandArguments(string[] args)
        {
            if (args.Length > 0)
            {
                BackupDirectory = args[0];
            }

            // A repeated switch overwrites the earlier value. Any unknown argument, including /o
            // followed by extra text, ends parsing with an error.
            foreach (var argument in args.Skip(1))
            {
                if (argument.StartsWith("/d:"))
                {
                    DatabaseDirectory = GetArgumentValue(argument);
                    if (string.IsNullOrEmpty(DatabaseDirectory))
                    {
                        Error = "Invalid database directory";
                        return;
                    }
                }
                else if (argument.StartsWith("/f:"))
                {
                    BackupFileName = GetArgumentValue(argument);
                    if (string.IsNullOrEmpty(BackupFileName))
                    {
                        Error = "Invalid backup file name";
                        return;
                    }
                }
                else if (argument.StartsWith("/n:"))
                {
                    BackupName = GetArgumentValue(argument);
                    if (string.IsNullOrEmpty(BackupName))
                    {
                        Error = "Invalid backup name";
                        return;
                    }
                }
                else if (argument == "/o")
                {
                    OverwriteOld = true;
                }
                else if (argument.StartsWith("/k:"))
                {
                    int result;
                    // Rejects non-numbers and values of zero or less, so /k:3 keeps 3 backups, but
                    // /k:0 or /k:x is an error.
                    if (!int.TryParse(GetArgumentValue(argument), out result) || result <= 0)
                    {
                        Error = "Invalid number of backups";
                        return;
                    }
                    NoOfBackupsToKeep = result;
                }
                else
                {
                    Error = "Invalid command argument: " + argument;
                    return;
                }
            }

            // This check runs after the loop, so a bad switch is reported in preference to a
            // missing directory.
            if (BackupDirectory == null)
            {
                Error = "Backup directory not set";
                return;
            }

            if (BackupName != null && BackupFileName != null)
            {
                Error = "Backup name and file name cannot be both set";
                return;
            }

            // The nullable comparison is false when /k: was not given, and any parsed value is
            // already positive, so this error fires whenever both switches were supplied.
            if (OverwriteOld && NoOfBackupsToKeep > 0)
            {
                Error = "Overwrite old and number of backups to keep cannot be both set";
            }
        }

        /// <summary>
        /// Returns the trimmed text after the first colon, or null if there is no colon or only
        /// whitespace follows it. For example, /d:" C:\db " gives "C:\db".
        /// </summary>
        private static string GetArgumentValue(string arg)
        {
            int valueSeparatorPosition = arg.IndexOf(':');
            if (valueSeparatorPosition != -1)
            {
                var value = arg.Substring(valueSeparatorPosition + 1);
                if (value.Trim() != "")
                {
                    return value.Trim();
                }
            }

            return null;
        }
    }
}
