/*
 * Abstraction for writing formatted lines, with buffering and a console-mode switch.
 */
namespace Oblatix.ManicTime.Mtc.Outputs
{
    public interface IOutput
    {
        void WriteLine(string format, params object[] args);
        void StartBuffer();
        void FlushBuffer();
        void SetConsoleMode(bool consoleMode);
    }
}
