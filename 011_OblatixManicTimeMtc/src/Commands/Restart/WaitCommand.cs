/*
 * Implements the wait command: it parses a list of process ids, then polls the running processes
 * once a second until none of those ids remains. It then returns a CommandResult carrying a
 * ProcessStartInfo for the optional /c: shell command. NoRepository is false only on this
 * successful path; a parse error returns null and true.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Oblatix.ManicTime.Common;
using Oblatix.ManicTime.Mtc.Commands.Restore;

namespace Oblatix.ManicTime.Mtc.Commands.Restart
{
    public class WaitCommand : ICommand
    {
        private readonly ApplicationSettings _applicationSettings;

        public WaitCommand(ApplicationSettings applicationSettings)
        {
            _applicationSettings = applicationSettings;
        }

        public void Help()
        {
            Output.WriteLine(Info);
            Output.WriteLine("Usage: mtc wait <process id list> [/c:<shell command>] [/ca:<shell command args>]");

            Output.WriteLine();
            Output.WriteLine("  <process id list>        Comma-separated id list of processes to wait");
            Output.WriteLine("  /c:<shell command>       Shell command to execute after wait completes");
            Output.WriteLine("  /ca:<shell command args> Shell command arguments");

            Output.WriteLine();
            Output.WriteLine("Example:  mtc wait 1056,3094");
        }

        public CommandResult Execute(string[] args)
        {
            var arguments = new WaitCommandArguments(args);
            if (!string.IsNullOrEmpty(arguments.Error))
            {
                Output.WriteLine(arguments.Error);
                return new CommandResult(null, true);
            }

            Output.WriteLine("Waiting for ManicTime to stop...");
            // Each pass takes a fresh snapshot of all process ids. With an empty id list the loop
            // exits at once, and there is no timeout.
            while (Process.GetProcesses().Select(p => p.Id).Any(id => arguments.ProcessIds.Contains(id)))
            {
                Thread.Sleep(1000);
            }

            // Without /c: no process is returned, even if /ca: was given.
            return new CommandResult(
                arguments.ShellCommand == null ? null : new ProcessStartInfo(arguments.ShellCommand, arguments.ShellCommandArguments), 
                false);
        }

        public string Info
        {
            get { return "Waits for ManicTime to stop"; }
        }
    }
}
