// Example host: does the host program's part for the plug-ins (service container, [Plugin]
// start), then makes the host's calls on what they registered. One verb each.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Oblatix.ManicTime.Client;
using Oblatix.ManicTime.Client.ActivityTimelines;
using Oblatix.ManicTime.Client.Main.Plugins;
using Oblatix.ManicTime.Client.Views.DayView;
using Oblatix.ManicTime.Common;
using Oblatix.ManicTime.Common.Servers;
using Oblatix.ManicTime.Common.Servers.Repositories;
using Oblatix.ManicTime.Common.TagSources;
using Oblatix.ManicTime.Plugins;
using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Plugins.Timelines;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Ioc;
using Oblatix.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace PluginHost
{
    public static class Program
    {
        private const string Usage = "Usage: PluginHost [--data <dir>] track <plugin.dll>...\n" +
                                     "       PluginHost [--data <dir>] plugins <plugin.dll>...\n" +
                                     "       PluginHost [--data <dir>] day <plugin.dll> <timeline.xml> <from> <to>\n" +
                                     "       PluginHost [--data <dir>] search <plugin.dll> <timeline.xml> <first day> <last day> [query]\n" +
                                     "       PluginHost [--data <dir>] tags [--database <file>] [--server <url>]... <plugin.dll>...";

        /// <summary>
        /// Takes --data (default "data") out first, then --database and --server, builds the
        /// container, loads plug-ins from the dll arguments and runs the verb; any unrecognised
        /// verb or wrong argument count prints usage and returns 1.
        /// </summary>
        public static int Main(string[] args)
        {
            var arguments = args.ToList();
            var dataDir = "data";
            // Only the first --data is taken; a --data with no value after it stays in the list
            // and is later read as the verb or as a file.
            var dataOption = arguments.IndexOf("--data");
            if (dataOption >= 0 && dataOption + 1 < arguments.Count)
            {
                dataDir = arguments[dataOption + 1];
                arguments.RemoveRange(dataOption, 2);
            }
            // A verb and at least one file must remain at this point.
            if (arguments.Count < 2)
            {
                Console.WriteLine(Usage);
                return 1;
            }

            // These options are removed after the count check, so "tags --database db" passes it
            // yet leaves no plug-in file. SingleOrDefault gives null when --database is absent and
            // throws InvalidOperationException when it is given twice.
            var databaseFile = TakeOption(arguments, "--database").SingleOrDefault();
            var servers = TakeOption(arguments, "--server");
            var container = ClientHost.CreateContainer(Path.GetFullPath(dataDir), databaseFile);
            // Servers get ids 1, 2, … in command-line order, each with tag sync on, and the list
            // is filled before any plug-in loads.
            container.GetInstance<ServerRepository>().Servers.AddRange(servers.Select((url, i) => new Server { ServerId = i + 1, Url = url, SyncTagsFromServer = true }));
            // Types the host registered itself, captured before plug-ins load, so the services
            // listing can subtract them and show only what plug-ins added.
            var hostServices = container.RegisteredTypes.ToArray();
            var manager = new PluginManager(container, container.GetInstance<IGlobalAppSettingsSnapshot>());
            var verb = arguments[0];
            // track, plugins and tags treat every remaining argument as a plug-in file. day and
            // search load only the first, because the arguments after it are the timeline file,
            // the dates and the query. An unknown verb still loads one file before usage is
            // printed.
            var pluginFiles = verb == "track" || verb == "plugins" || verb == "tags" ? arguments.Skip(1) : arguments.Skip(1).Take(1);
            // One file can yield several plug-in objects; ToArray loads them all now, before the
            // verb runs.
            var plugins = pluginFiles.SelectMany(manager.Load).ToArray();

            switch (verb)
            {
                case "track":
                    Track(container, Console.In);
                    break;
                case "tags":
                    Tags(container);
                    break;
                case "plugins":
                    PrintRegistrations(container, plugins, hostServices);
                    break;
                // The when guards check argument counts: day needs exactly verb, dll, xml, from
                // and to. A wrong count falls through to default and prints usage.
                case "day" when arguments.Count == 5:
                    Day(container, LoadTimeline(container, arguments[2]), ParseDate(arguments[3]), ParseDate(arguments[4]));
                    break;
                case "search" when arguments.Count >= 5:
                    // Dates are turned into day numbers. Words after the last day are joined with
                    // single spaces into one query; when there are none, the query is null.
                    Search(container, LoadTimeline(container, arguments[2]), ToDayNumber(ParseDate(arguments[3])), ToDayNumber(ParseDate(arguments[4])),
                        arguments.Count > 5 ? string.Join(" ", arguments.Skip(5)) : null);
                    break;
                default:
                    Console.WriteLine(Usage);
                    return 1;
            }
            // Only plug-in objects that implement IDisposable are disposed.
            foreach (var plugin in plugins.OfType<IDisposable>())
                plugin.Dispose();
            return 0;
        }

        /// <summary>
        /// Removes every name/value pair for the option and returns the values in order. For
        /// example, [tags, --server, a, x.dll, --server, b] gives [a, b] and leaves [tags, x.dll].
        /// A name with nothing after it ends the loop and stays in the list.
        /// </summary>
        private static List<string> TakeOption(List<string> arguments, string name)
        {
            var values = new List<string>();
            int index;
            while ((index = arguments.IndexOf(name)) >= 0 && index + 1 < arguments.Count)
            {
                values.Add(arguments[index + 1]);
                arguments.RemoveRange(index, 2);
            }
            return values;
        }

        /// <summary>
        /// Starts the tag source service as the host does, waits for the sources to fill the
        /// cache, and prints each instance with the tags and notes in its cache.
        /// </summary>
        private static void Tags(ServiceContainer container)
        {
            var tagSourceService = container.GetInstance<TagSourceService>();
            tagSourceService.Start();
            // A fixed 1.5 s pause gives the started sources time to fill the cache; a source
            // slower than that shows no items.
            Thread.Sleep(1500);
            var cache = container.GetInstance<ITagSourceCache>();
            foreach (var instance in tagSourceService.GetTagSourceInstances())
            {
                // An instance with no TagSource prints an empty id in the parentheses.
                Console.WriteLine("{0} ({1})", instance.Name, instance.TagSource?.ServiceInfo.Id);
                // A null from the cache is treated as an empty item list.
                foreach (var item in cache.Get(instance.Id) ?? new TagSourceItem[0])
                    Console.WriteLine("  {0}{1}", string.Join(", ", item.Tags), item.Notes == null ? "" : "  notes=" + item.Notes);
            }
        }

        private static DateTime ParseDate(string text)
        {
            // Parsing uses the invariant culture, so an argument parses the same on any machine
            // locale. A malformed date throws FormatException, which is not caught.
            return DateTime.Parse(text, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The host's day number: whole days since 0001-01-01.
        /// </summary>
        private static int ToDayNumber(DateTime date)
        {
            // Date drops the time of day, so any time on the same day gives the same number; the
            // first day of year 1 is 0 and the next day is 1.
            return (int)(date.Date.Ticks / TimeSpan.TicksPerDay);
        }

        /// <summary>
        /// Reads a timeline as the host stores it after its wizard made it, and creates it through
        /// the factory registered for its type.
        /// </summary>
        private static Timeline LoadTimeline(ServiceContainer container, string file)
        {
            // A missing element reads as null through the string cast. GenericTypeName falls back
            // to TypeName, and SourceTypeName falls back to the created timeline's TypeName.
            var xml = XElement.Load(file);
            Func<string, string> value = name => (string)xml.Element(name);
            var timeline = container.GetInstance<ITimelineFactory>().Create(value("TypeName"), value("GenericTypeName") ?? value("TypeName"));
            timeline.SourceTypeName = value("SourceTypeName") ?? timeline.TypeName;
            timeline.DisplayName = value("DisplayName");
            timeline.SourceAddress = value("SourceAddress");
            // TextData is trimmed only when present; otherwise the timeline keeps whatever the
            // factory gave it.
            if (value("TextData") != null)
                timeline.TextData = value("TextData").Trim();
            return timeline;
        }

        private static void Day(ServiceContainer container, Timeline timeline, DateTime from, DateTime to)
        {
            var results = new List<Tuple<DayViewLoadResult, Exception>>();
            var loaded = new ManualResetEvent(false);
            // The loader is chosen by the timeline's source type name, not by its type name.
            var loader = container.GetInstance<SourceTypeRegistry>().DayViewLoaders[timeline.SourceTypeName];
            // The timeline is passed with a null state. The callback may come from another thread
            // and more than once, so each call adds this timeline's result under the lock and sets
            // the event.
            loader.BeginLoad(new Dictionary<Timeline, object> { { timeline, null } }, from, to, (result, error) =>
            {
                lock (results)
                    results.Add(Tuple.Create(result[timeline], error));
                loaded.Set();
            });
            // Waits up to 60 s for the first callback; after a timeout it still goes on and prints
            // whatever has arrived.
            if (!loaded.WaitOne(TimeSpan.FromSeconds(60)))
                Console.WriteLine("error: no answer from the day view loader");
            // The short pause lets callbacks that follow the first one arrive before the results
            // are printed.
            Thread.Sleep(200);

            Console.WriteLine("Timeline {0} ({1})", timeline.DisplayName, timeline.TypeName);
            lock (results)
            {
                foreach (var result in results)
                {
                    // A result with an error prints only the exception; otherwise its activities
                    // print in start order.
                    if (result.Item2 != null)
                        Console.WriteLine("  error {0}: {1}", result.Item2.GetType().Name, result.Item2.Message);
                    else
                        foreach (var activity in result.Item1.Activities.OrderBy(a => a.StartTime))
                            Console.WriteLine(Describe(activity));
                }
            }
        }

        private static void Search(ServiceContainer container, Timeline timeline, int firstDay, int lastDay, string query)
        {
            var fetcher = container.GetInstance<SourceTypeRegistry>().ActivityFetchers[timeline.SourceTypeName];
            Console.WriteLine("Timeline {0} ({1})", timeline.DisplayName, timeline.TypeName);
            // The try wraps the whole enumeration, so an exception partway through leaves the
            // activities already printed and adds one error line.
            try
            {
                foreach (var activity in fetcher.Enumerate(new[] { timeline }, firstDay, lastDay, query, false))
                    Console.WriteLine(Describe(activity));
            }
            catch (Exception ex)
            {
                Console.WriteLine("  error {0}: {1}", ex.GetType().Name, ex.Message);
            }
        }

        private static string Describe(Activity activity)
        {
            // Only the low 24 bits of the group colour are kept, so 0xFF336699 prints as #336699.
            // An activity without a group prints an empty group name and #000000.
            return string.Format(CultureInfo.InvariantCulture, "  {0:yyyy-MM-dd HH:mm} - {1:yyyy-MM-dd HH:mm}  {2}  group={3} #{4:X6}  data={5}",
                activity.StartTime, activity.EndTime, activity.DisplayName,
                activity.Group?.DisplayName, (activity.Group?.Color ?? 0) & 0xFFFFFF, activity.AdditionalData);
        }

        /// <summary>
        /// Lists what the plug-ins registered. Factory entries are invoked once each so that the
        /// type they create can be shown.
        /// </summary>
        private static void PrintRegistrations(ServiceContainer container, object[] plugins, Type[] hostServices)
        {
            var timelineTypes = container.GetInstance<TimelineTypeRegistry>();
            var sourceTypes = container.GetInstance<SourceTypeRegistry>();
            Console.WriteLine("plugins:");
            foreach (var plugin in plugins)
                Console.WriteLine("  {0}", plugin.GetType().FullName);
            Console.WriteLine("timeline types:");
            foreach (var type in timelineTypes.TimelineTypes)
                Console.WriteLine("  {0}  display={1} spec={2} multiple={3}", type.Name, type.GetDefaultDisplayName(), type.Spec?.Name, type.AllowMultipleInstances);
            Console.WriteLine("timeline factories:");
            foreach (var factory in timelineTypes.TimelineFactories)
                Console.WriteLine("  {0} -> {1}", factory.Key, factory.Value().GetType().Name);
            Console.WriteLine("entity factories:");
            foreach (var factory in timelineTypes.EntityFactories)
                Console.WriteLine("  {0} -> {1}", factory.Key, factory.Value().GetType().Name);
            Console.WriteLine("source types:");
            foreach (var type in sourceTypes.SourceTypes)
                Console.WriteLine("  {0}  display={1} order={2} help={3} icon={4} description={5}",
                    type.Name, type.DisplayName, type.ForceHelpVisibilityOrder, type.HelpTopic, type.Icon32Path, type.GetDescription?.Invoke());
            PrintSourceTypeEntries("day view loaders:", sourceTypes.DayViewLoaders.ToDictionary(e => e.Key, e => e.Value.GetType().Name));
            PrintSourceTypeEntries("day view updaters:", sourceTypes.DayViewUpdaters.ToDictionary(e => e.Key, e => e.Value.GetType().Name));
            PrintSourceTypeEntries("activity fetchers:", sourceTypes.ActivityFetchers.ToDictionary(e => e.Key, e => e.Value.GetType().Name));
            PrintSourceTypeEntries("wizard view model factories:", sourceTypes.AddTimelineViewModelFactories.ToDictionary(e => e.Key, e => e.Value().GetType().Name));
            Console.WriteLine("day commands:");
            foreach (var command in container.GetInstance<DayCommandRegistry>().Commands)
                Console.WriteLine("  {0} {1} {2}", command.Item2, command.Item3?.ToString() ?? "-", command.Item1.Name);
            Console.WriteLine("toolbar:");
            // An entry with no Item2 is shown as a group; otherwise it is a command inside the
            // group named by Item2.
            foreach (var entry in container.GetInstance<DayToolbarRegistry>().Entries)
                Console.WriteLine("  {0} {1} {2}", entry.Item2 == null ? "group" : "command in " + entry.Item2, entry.Item3, entry.Item1.Name);
            Console.WriteLine("services:");
            // Only types registered after the host snapshot are listed, each with the runtime
            // types of all its instances.
            foreach (var type in container.RegisteredTypes.Except(hostServices))
                Console.WriteLine("  {0}: {1}", type.Name, string.Join(", ", container.GetAllInstances(type).Select(i => i.GetType().Name)));
        }

        private static void PrintSourceTypeEntries(string title, Dictionary<string, string> entries)
        {
            Console.WriteLine(title);
            foreach (var entry in entries)
                Console.WriteLine("  {0} -> {1}", entry.Key, entry.Value);
        }

        /// <summary>
        /// For each "process TAB window title" line, asks every retriever (in call order) and every
        /// status provider, as the window tracker does, until the input ends.
        /// </summary>
        private static void Track(ServiceContainer container, TextReader input)
        {
            // Retrievers without the attribute get call order 0. OrderBy is stable, so equal
            // orders keep the order the container returned.
            var retrievers = container.GetAllInstances<IDocumentRetreiver>()
                .OrderBy(r => r.GetType().GetCustomAttribute<DocumentRetreiverAttribute>()?.CallOrder ?? 0)
                .ToArray();
            var statusProviders = container.GetAllInstances<IApplicationStatusProvider>();

            string line;
            while ((line = input.ReadLine()) != null)
            {
                // The line is split into at most two parts, so a tab inside the title is kept:
                // "app\tA\tB" gives the title "A\tB". A line with no tab gets an empty title.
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

        /// <summary>
        /// Any exception from the call becomes an error line for that service, so one failing
        /// retriever or provider does not stop the others or the input loop.
        /// </summary>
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
