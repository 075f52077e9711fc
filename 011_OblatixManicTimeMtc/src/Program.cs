/*
 * Entry point of the command-line tool: builds a case-insensitive table of commands, then shows a
 * command's help, lists usage, or runs the command with the remaining arguments. If the command's
 * result carries process start info, that process is launched. Exit code is 1 only when usage is
 * listed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Oblatix.ManicTime.Common;
using Oblatix.ManicTime.Common.Backup;
using Oblatix.ManicTime.Mtc.Commands;
using Oblatix.ManicTime.Mtc.Commands.Backup;
using Oblatix.ManicTime.Mtc.Commands.Restart;

namespace Oblatix.ManicTime.Mtc
{
    public static class Program
    {
        /// <summary>
        /// Runs "mtc &lt;command&gt; [arguments]" or "mtc help &lt;command&gt;"; anything else lists
        /// the commands.
        /// </summary>
        public static int Main(string[] args)
        {
            var applicationSettings = new ApplicationSettings();
            // Command names match regardless of case, so "Backup" runs the backup command, but the
            // word "help" is compared case-sensitively.
            var commands = new Dictionary<string, ICommand>(StringComparer.OrdinalIgnoreCase)
            {
                { "backup", new BackupCommand(applicationSettings, new BackupService()) },
                { "wait", new WaitCommand(applicationSettings) }
            };

            ICommand command;
            // Help needs exactly two arguments; "mtc help" alone gets here with one argument,
            // fails the lookup because "help" is no command, and lists usage.
            if (args.Length == 2 && args[0] == "help" && commands.TryGetValue(args[1], out command))
            {
                command.Help();
                return 0;
            }
            if (args.Length == 0 || !commands.TryGetValue(args[0], out command))
            {
                Output.WriteLine("Usage: mtc <command> [arguments]");
                Output.WriteLine();
                foreach (var entry in commands)
                    Output.WriteLine("  {0,-10}{1}", entry.Key, entry.Value.Info);
                Output.WriteLine();
                Output.WriteLine("mtc help <command> shows the command's usage.");
                return 1;
            }

            // The command name is dropped, so "mtc wait 5" hands the command ["5"].
            var result = command.Execute(args.Skip(1).ToArray());
            // Process.Start does not wait for the launched process, and the exit code stays 0
            // whatever it does.
            if (result.ProcessStartInfo != null)
                Process.Start(result.ProcessStartInfo);
            return 0;
        }
    }
}
