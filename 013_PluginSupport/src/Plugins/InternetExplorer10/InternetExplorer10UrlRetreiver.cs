/*
 * For a process that ProcessNameMatcher accepts, walks the shell's open windows, finds the first
 * whose LocationName equals the window title, and reports its URL as a web-site document. It
 * returns null for other processes or when no title matches.
 */
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using PluginSupport;
using SHDocVw;
using System;

namespace Plugins.InternetExplorer10
{
    [DocumentRetreiver(CallOrder = 10, DocumentCacheOption = DocumentCacheOption.Dynamic)]
    public class InternetExplorer10UrlRetreiver : IDocumentRetreiver
    {
        public DocumentInfo GetDocument(ApplicationInfo application)
        {
            if (!IsBrowser(application.ProcessName))
                return null;

            foreach (InternetExplorer internetExplorer in new ShellWindows())
            {
                if (application.WindowTitle == internetExplorer.LocationName)
                {
                    // Only host and path are kept, host as group and absolute path as name, so the
                    // query and fragment are dropped; a LocationURL that is not an absolute URI
                    // makes the Uri constructor throw.
                    var documentUrl = new Uri(internetExplorer.LocationURL);
                    return new DocumentInfo { DocumentGroupName = documentUrl.Host, DocumentName = documentUrl.AbsolutePath, DocumentType = Oblatix.ManicTime.Shared.DocumentTracking.DocumentTypes.WebSite };
                }
            }

            return null;
        }

        private static bool IsBrowser(string processName)
        {
            return ProcessNameMatcher.IsInternetExplorerProcess(processName);
        }
    }
}
