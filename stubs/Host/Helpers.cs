// Stand-in for the host's shared helpers that the plug-ins call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared.Helpers
{
    public static class Tracker
    {
        public static void Warning(string message)
        {
            ApplicationLog.WriteWarning(message);
        }
    }

    public static class DictionaryExtensions
    {
        public static TValue GetValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
        {
            TValue value;
            return dictionary.TryGetValue(key, out value) ? value : default(TValue);
        }
    }

    public static class IOHelper
    {
        /// <summary>
        /// Runs the action, trying again a few times while the file is held by another process.
        /// </summary>
        public static void PerformIOActionWithRetry(Action action)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (IOException) when (attempt < 5)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }
}
