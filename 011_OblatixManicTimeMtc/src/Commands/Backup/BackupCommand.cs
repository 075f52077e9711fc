/*
 * Implements the backup console command: it parses the arguments into a BackupCommandArguments,
 * prints any parse error and stops, and otherwise fills in defaults and hands everything to
 * BackupService.Backup. The database directory falls back to the application's local settings
 * folder. The backup directory has its variables resolved against the instance name. Progress
 * messages from the service are written to Output. Failures are logged and reported to the user
 * but not rethrown, so every path ends with the same CommandResult.
 */
using System;
using Oblatix.ManicTime.Common;
using Oblatix.ManicTime.Common.Backup;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Mtc.Commands.Backup
{
    public class BackupCommand : ICommand
    {
        private readonly ApplicationSettings _applicationSettings;
        private readonly BackupService _backupService;

        public BackupCommand(ApplicationSettings applicationSettings, BackupService backupService)
        {
            _applicationSettings = applicationSettings;
            _backupService = backupService;
        }

        public string Info
        {
            get { return "Creates ManicTime database backup"; }
        }

        public void Help()
        {
            Output.WriteLine(Info);

            Output.WriteLine();
            Output.WriteLine("Usage: mtc backup <backup directory> [/d:<db directory>]");
            Output.WriteLine("                                     [/f:<file name> | /n:<name>]");
            Output.WriteLine("                                     [/o | /k:<keep backup count>]");
            Output.WriteLine();
            Output.WriteLine("  <backup directory> Backup directory");
            Output.WriteLine("  /d:<db directory>  Database directory");
            Output.WriteLine("                     If not set, default database directory will be used");
            Output.WriteLine("  /f:<name>          Backup file name");
            Output.WriteLine("  /n:<name>          Backup name");
            Output.WriteLine("                     File name will be generated using current date");
            Output.WriteLine("  /o                 Overwrite existing backup");
            Output.WriteLine("  /k:<keep count>    Number of backups to keep - older backups will be deleted");
            Output.WriteLine("");
            Output.WriteLine("Example:  mtc backup c:\\backup");
        }

        /// <summary>
        /// Returns CommandResult(null, true) on every path, whether parsing fails, the backup
        /// throws or it succeeds, so a caller cannot tell these cases apart from the result.
        /// </summary>
        public CommandResult Execute(string[] args)
        {
            var arguments = new BackupCommandArguments(args);
            if (!string.IsNullOrEmpty(arguments.Error))
            {
                Output.WriteLine(arguments.Error);
                return new CommandResult(null, true);
            }

            string databaseDirectory = arguments.DatabaseDirectory ?? _applicationSettings.LocalSettingsFolder;
            try
            {
                // With /f:daily.bak, "daily.bak" is passed as given and the date is null. Without
                // /f, /n:work passes "work" with the current time, and with neither switch the
                // name is "ManicTime" with the current time.
                _backupService.Backup(databaseDirectory,
                    DirectoryVariablesResolver.ResolveDirectoryVariables(arguments.BackupDirectory, _applicationSettings.InstanceName),
                    arguments.BackupFileName ?? arguments.BackupName ?? "ManicTime",
                    arguments.BackupFileName == null ? Clock.DateTimeNow() : (DateTime?)null,
                    arguments.OverwriteOld, arguments.NoOfBackupsToKeep, format => Output.WriteLine(format));
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
                Output.WriteLine("Error backing up database: {0}", e.Message);
                Output.WriteLine("See log for more details: {0}", ApplicationLog.FilePath);
            }

            return new CommandResult(null, true);
        }
    }
}
