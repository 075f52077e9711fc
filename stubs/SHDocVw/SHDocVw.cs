// Stand-in for the SHDocVw COM interop types (Internet Explorer's shell windows). Built only:
// COM activation does not run here, so creating the window list fails as it would without COM.
using System;
using System.Collections;

namespace SHDocVw
{
    public interface InternetExplorer
    {
        string LocationName { get; }
        string LocationURL { get; }
    }

    public class ShellWindows : IEnumerable
    {
        public ShellWindows()
        {
            throw new NotSupportedException("COM activation of ShellWindows is not available.");
        }

        public IEnumerator GetEnumerator()
        {
            throw new NotSupportedException("COM activation of ShellWindows is not available.");
        }
    }
}
