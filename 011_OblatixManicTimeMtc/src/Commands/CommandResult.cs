/*
 * Holds a command's outcome: an optional process to start afterwards and a NoRepository flag, both
 * fixed at construction.
 */
using System.Diagnostics;

namespace Oblatix.ManicTime.Mtc.Commands
{
    public class CommandResult
    {
        public ProcessStartInfo ProcessStartInfo { get; private set; }
        public bool NoRepository { get; private set; }

        public CommandResult(ProcessStartInfo processStartInfo, bool noRepository)
        {
            ProcessStartInfo = processStartInfo;
            NoRepository = noRepository;
        }
    }
}
