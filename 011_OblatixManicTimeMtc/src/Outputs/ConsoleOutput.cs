/*
 * Formats each line when it is written, then either holds it in a list or sends it straight on.
 * The console-or-log choice is made when a line is actually written, so lines buffered before
 * SetConsoleMode(false) go to the application log when they are flushed.
 */
using System;
using System.Collections.Generic;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Mtc.Outputs
{
    /// <summary>
    /// Writes lines to the console in console mode, else to the application log; while buffering,
    /// lines wait for FlushBuffer.
    /// </summary>
    public class ConsoleOutput : IOutput
    {
        private readonly List<string> _buffer = new List<string>();
        private bool _buffering;
        private bool _consoleMode = true;

        public void WriteLine(string format, params object[] args)
        {
            // With no arguments the format is written as is, so braces need no escaping; with
            // arguments, an unbalanced brace makes string.Format throw FormatException.
            var line = args.Length == 0 ? format : string.Format(format, args);
            if (_buffering)
                _buffer.Add(line);
            else
                Write(line);
        }

        public void StartBuffer()
        {
            _buffering = true;
        }

        public void FlushBuffer()
        {
            // Buffering is switched off before writing, and StartBuffer does not nest: calling it
            // twice is still released by a single flush.
            _buffering = false;
            _buffer.ForEach(Write);
            _buffer.Clear();
        }

        public void SetConsoleMode(bool consoleMode)
        {
            _consoleMode = consoleMode;
        }

        private void Write(string line)
        {
            if (_consoleMode)
                Console.WriteLine(line);
            else
                ApplicationLog.WriteInfo(line);
        }
    }
}
