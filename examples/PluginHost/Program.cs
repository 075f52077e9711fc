// Example host: does the host program's part for the plug-ins (service container, [Plugin]
// start), then makes the host's calls on what they registered. One verb each.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Ioc;
using Oblatix.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace PluginHost
{
    public static class Program
    {
        private const string Usage = "Usage: PluginHost [--data <dir>] track <plugin.dll>...";

        public static int Main(string[] args)
        {
            var arguments = args.ToList();
            var dataDir = "data";
            var dataOption = arguments.IndexOf("--data");
            if (dataOption >= 0 && dataOption + 1 < arguments.Count)
            {
                dataDir = arguments[dataOption + 1];
                arguments.RemoveRange(dataOption, 2);
            }
            if (arguments.Count < 2)
            {
                Console.WriteLine(Usage);
                return 1;
            }

            var container = new ServiceContainer();
            var settings = new GlobalAppSettingsSnapshot(Path.GetFullPath(dataDir));
            container.RegisterInstance<IGlobalAppSettingsSnapshot>(settings);
            var manager = new PluginManager(container, settings);

            switch (arguments[0])
            {
                case "track":
                    var plugins = arguments.Skip(1).SelectMany(manager.Load).ToArray();
                    Track(container, Console.In);
                    foreach (var plugin in plugins.OfType<IDisposable>())
                        plugin.Dispose();
                    return 0;
                default:
                    Console.WriteLine(Usage);
                    return 1;
            }
        }

        /// <summary>
        /// For each "process TAB window title" line, asks every retriever (in call order) and every
        /// status provider, as the window tracker does, until the input ends.
        /// </summary>
        private static void Track(ServiceContainer container, TextReader input)
        {
            var retrievers = container.GetAllInstances<IDocumentRetreiver>()
                .OrderBy(r => r.GetType().GetCustomAttribute<DocumentRetreiverAttribute>()?.CallOrder ?? 0)
                .ToArray();
            var statusProviders = container.GetAllInstances<IApplicationStatusProvider>();

            string line;
            while ((line = input.ReadLine()) != null)
            {
                var parts = line.Split(new[] { '\t' }, 2);
                var application = new ApplicationInfo { ProcessName = parts[0], WindowTitle = parts.Length > 1 ? parts[1] : "" };
                Console.WriteLine("{0} | {1}", application.ProcessName, application.WindowTitle);
                foreach (var retriever in retrievers)
                    Print(retriever, () => Describe(retriever.GetDocument(application)));
                foreach (var provider in statusProviders)
                    Print(provider, () => provider.GetApplicationStatus(new ActiveProcess { ProcessName = application.ProcessName }, IntPtr.Zero)?.ToString() ?? "null");
            }
        }

        private static string Describe(DocumentInfo document)
        {
            return document == null
                ? "null"
                : string.Format("group={0} name={1} type={2} title={3}", document.DocumentGroupName, document.DocumentName, document.DocumentType, document.Title);
        }

        private static void Print(object service, Func<string> call)
        {
            string text;
            try
            {
                text = call();
            }
            catch (Exception ex)
            {
                text = "error " + ex.GetType().Name + ": " + ex.Message;
            }
            Console.WriteLine("  {0}: {1}", service.GetType().Name, text);
        }
    }
}
