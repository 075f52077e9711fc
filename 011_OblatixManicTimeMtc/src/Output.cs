/*
 * Every command writes through a single replaceable static target, which starts as console output,
 * so assigning Current redirects all later WriteLine calls.
 */
using Oblatix.ManicTime.Mtc.Outputs;

namespace Oblatix.ManicTime.Mtc
{
    /// <summary>
    /// The output that the commands write through.
    /// </summary>
    public static class Output
    {
        public static IOutput Current { get; set; } = new ConsoleOutput();

        public static void WriteLine()
        {
            Current.WriteLine("");
        }

        public static void WriteLine(string format, params object[] args)
        {
            Current.WriteLine(format, args);
        }
    }
}
