/*
 * Parses the wait command's arguments into process ids and an optional shell command with its
 * arguments, recording the first unknown switch in Error.
 */
using System;
using System.Linq;

namespace Oblatix.ManicTime.Mtc.Commands.Restore
{
    public class WaitCommandArguments
    {
        public string Error { get; private set; }
        public int[] ProcessIds { get; private set; }
        public string ShellCommand { get; private set; }
        public string ShellCommandArguments { get; private set; }

        public WaitCommandArguments(string[] args)
        {
            if (args.Length > 0)
            {
                // Blank and non-numeric entries are dropped silently, so " 12, abc,,7" yields [12,
                // 7]. No error is raised even if nothing is left.
                ProcessIds = args[0]
                    .Split(',')
                    .Select(s => s.Trim())
                    .Where(s => s != "")
                    .Select(s =>
                    {
                        int result;
                        return int.TryParse(s, out result) ? result : -1;
                    })
                    .Where(i => i != -1)
                    .ToArray();
            }
            else
            {
                ProcessIds = new int[0];
            }

            // Empty values are not errors here: /c: with nothing after it leaves ShellCommand
            // null.
            foreach (var argument in args.Skip(1))
            {
                if (argument.StartsWith("/ca:"))
                {
                    ShellCommandArguments = GetArgumentValue(argument);
                }
                else if (argument.StartsWith("/c:"))
                {
                    ShellCommand = GetArgumentValue(argument);
                }
                else
                {
                    Error = "Invalid command argument: " + argument;
                    return;
                }
            }
        }

        /// <summary>
        /// The first colon separates the switch from its value, so /c:C:\tools\x.exe keeps the
        /// drive colon and gives "C:\tools\x.exe". Whitespace-only values give null.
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
