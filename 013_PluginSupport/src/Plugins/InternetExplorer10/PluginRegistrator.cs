/*
 * Registers the URL retriever and the application status provider with the host's service registry
 * when the OS version check passes.
 */
using PluginSupport;
using System;
using System.Windows.Automation;

namespace Plugins.InternetExplorer10
{
    [Oblatix.ManicTime.Shared.Plugins.Plugin]
    public class PluginRegistrator
    {
        public PluginRegistrator(Oblatix.ManicTime.Shared.Plugins.IServiceRegistry serviceRegistry)
        {
            // Both checks must pass: version 6.2 registers, 6.1 does not, and the minor number is
            // tested on its own whatever the major number is.
            if (Environment.OSVersion.Version.Major >= 6)
            {
                if (Environment.OSVersion.Version.Minor >= 2)
                {
                    serviceRegistry.RegisterInstance<ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking.IDocumentRetreiver>(new InternetExplorer10UrlRetreiver());
                    serviceRegistry.RegisterInstance<ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking.IApplicationStatusProvider>(new InternetExplorer10ApplicationStatusProvider());
                }
            }
        }
    }
}
