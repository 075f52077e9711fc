/*
 * Compares a process name, ignoring case, with string 1 of EncodedStringTable, and declares an
 * attribute whose constructor takes a string but stores nothing.
 */
using System;

namespace PluginSupport
{
    internal static class ProcessNameMatcher
    {
        public static bool IsInternetExplorerProcess(string processName)
        {
            return string.Equals(processName, EncodedStringTable.ReadEncodedString(1), StringComparison.OrdinalIgnoreCase);
        }
    }
    class AssemblyInfoAttribute : Attribute
    {
        public AssemblyInfoAttribute(string str)
        {

        }
    }
}
