/*
 * Classifies a window of a process that ProcessNameMatcher accepts as Regular or Popup from its UI
 * Automation name; for any other process it returns null, giving no answer.
 */
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using PluginSupport;
using System;
using System.Windows.Automation;

namespace Plugins.InternetExplorer10
{
    public class InternetExplorer10ApplicationStatusProvider : IApplicationStatusProvider
    {
        /// <summary>
        /// A window counts as real only if UI Automation finds an element whose name is non-empty
        /// and does not end, ignoring case, with string 18 of EncodedStringTable.
        /// </summary>
        private bool IsRealInternetExplorer(IntPtr internetExplorerHandle)
        {
            var element = AutomationElement.FromHandle(internetExplorerHandle);
            if (element == null || string.IsNullOrEmpty(element.Current.Name))
            {
                return false;
            }
            return !element.Current.Name.EndsWith(EncodedStringTable.ReadEncodedString(18), StringComparison.OrdinalIgnoreCase);
        }

        #region IApplicationStatusProvider Members

        public ApplicationStatus? GetApplicationStatus(ActiveProcess process, IntPtr windowHandle)
        {
            if (!ProcessNameMatcher.IsInternetExplorerProcess(process.ProcessName))
                return null;

            return IsRealInternetExplorer(windowHandle) ? ApplicationStatus.Regular : ApplicationStatus.Popup;
        }
        #endregion
    }
}
