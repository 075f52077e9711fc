/*
 * Loads the core client plugin assembly into a TestHost and reads back what it registered in the
 * container. Commands are checked as tuples of command type, location and an optional order.
 * Toolbar entries are tuples of view model type, a name or null, and an order. The single source
 * type is checked by its name, icon and help order, and by the loader, updater and fetcher
 * registered under that name.
 */
using System;
using System.Linq;
using Oblatix.ManicTime.Client.ActivityTimelines;
using Oblatix.ManicTime.Client.Main.Plugins;
using Oblatix.ManicTime.Client.Plugins.Default.Commands;
using Oblatix.ManicTime.Client.Plugins.SmartSelection;
using Oblatix.ManicTime.Client.Plugins.Tags;
using Oblatix.ManicTime.Client.Plugins.Tags.Commands;
using Xunit;

namespace Tests
{
    public class ClientCoreTests
    {
        [Fact]
        public void CorePluginsRegisterCommandsToolbarAndLocalSource()
        {
            var host = new TestHost("ClientPlugins.Core.dll");
            var commands = host.Container.GetInstance<DayCommandRegistry>().Commands;
            var toolbar = host.Container.GetInstance<DayToolbarRegistry>().Entries;
            var sourceTypes = host.Container.GetInstance<SourceTypeRegistry>();

            // The exact count fails this test whenever a command registration is added or removed,
            // so it has to change together with the registrations.
            Assert.Equal(35, commands.Count);
            Assert.Contains(Tuple.Create(typeof(CopyCommand), TimelineCommandLocation.Principal, (int?)120), commands);
            Assert.Contains(Tuple.Create(typeof(TagAsCommand), TimelineCommandLocation.ActivityView, (int?)0), commands);
            Assert.Contains(Tuple.Create(typeof(DeleteFolderCommand), TimelineCommandLocation.SummaryView, (int?)800), commands);
            Assert.Contains(Tuple.Create(typeof(ShowTagEditorCommand), TimelineCommandLocation.Focus, (int?)null), commands);
            Assert.Contains(Tuple.Create(typeof(RenameTagListSummaryCommand), TimelineCommandLocation.Detail, (int?)0), commands);
            // Sorting by the order value keeps the comparison independent of the sequence in which
            // the plugin registered its entries; -100 puts AddTagViewModel first.
            Assert.Equal(new[]
            {
                Tuple.Create(typeof(AddTagViewModel), "Tags", -100),
                Tuple.Create(typeof(SmartSelectionViewModel), (string)null, 100),
                Tuple.Create(typeof(StopWatchViewModel), (string)null, 200)
            }, toolbar.OrderBy(e => e.Item3));

            var local = sourceTypes.SourceTypes.Single();
            Assert.Equal("ManicTime/Local", local.Name);
            Assert.Equal(1, local.ForceHelpVisibilityOrder);
            Assert.Equal("pack://application:,,,/ClientPlugins.Core;component/Images/LocalSource.png", local.Icon32Path);
            // Same rather than Equal: one object is registered as both the loader and the updater
            // for ManicTime/Local.
            Assert.Same(sourceTypes.DayViewLoaders["ManicTime/Local"], sourceTypes.DayViewUpdaters["ManicTime/Local"]);
            Assert.True(sourceTypes.ActivityFetchers.ContainsKey("ManicTime/Local"));
        }
    }
}
