/*
 * Registers the client's core plugin contributions, with each [Plugin] class doing all of its work
 * in its constructor. Each constructor takes registries as parameters, plus an object builder and
 * translator for the local source, and adds commands, toolbar entries or a source type to them.
 * DefaultPlugin and TagTimelineClientPlugin register command types against timeline locations,
 * each with a number or null. SmartSelectionPlugin and the tag plugin add toolbar groups, while
 * LocalSourcePlugin wires one source type name to its loader, fetcher and updater. No instance
 * fields hold state; what is registered lives in the registries.
 */
using Oblatix.ManicTime.Shared.Plugins;
using Oblatix.ManicTime.Plugins;
using Oblatix.ManicTime.Plugins.Timelines;
using Oblatix.ManicTime.Common.ObjectBuilding;
using Oblatix.ManicTime.Client.ActivityTimelines;
using Oblatix.ManicTime.Client.Main.Plugins;
using Oblatix.ManicTime.Client.Plugins;
using Oblatix.ManicTime.Client.Plugins.Default.Commands;
using Oblatix.ManicTime.Client.Plugins.LocalServerType;
using Oblatix.ManicTime.Client.Plugins.SmartSelection;
using Oblatix.ManicTime.Client.Plugins.Tags;
using Oblatix.ManicTime.Client.Plugins.Tags.Commands;
using Oblatix.ManicTime.Common.Plugins.ServerSourceType;


namespace ClientPlugins.Core
{
	[Plugin]
	public class DefaultPlugin
	{
		/// <summary>
		/// Registers generic activity, detail and summary-view commands by type only; the numbers
		/// are not unique, since many Detail registrations share 0.
		/// </summary>
		public DefaultPlugin(IDayCommandRegistry dayCommandRegistry)
		{
			//====================================
			//
			//		Activity Commands
			//
			//====================================

			// timeline principial
			dayCommandRegistry.RegisterCommand<CopyCommand>(TimelineCommandLocation.Principal, 120);
            dayCommandRegistry.RegisterCommand<FilterByTitleCommand>(TimelineCommandLocation.Principal, 140);
            dayCommandRegistry.RegisterCommand<TagAsCommand>(TimelineCommandLocation.ActivityView, 0);
			// obecné detail a summary
			dayCommandRegistry.RegisterCommand<ChangeAllInstancesParentDetailsCommand>(TimelineCommandLocation.Principal, 90);
			dayCommandRegistry.RegisterCommand<RenameAllInstancesDetailsCommand>(TimelineCommandLocation.Detail, 0);
			dayCommandRegistry.RegisterCommand<ChangeColorAllInstancesDetailsCommand>(TimelineCommandLocation.Detail, 0);
			dayCommandRegistry.RegisterCommand<ResetIconAllInstancesDetailsCommand>(TimelineCommandLocation.Detail, 0);
			dayCommandRegistry.RegisterCommand<AdvancedSearchCommand>(TimelineCommandLocation.Browser, 0);
			dayCommandRegistry.RegisterCommand<ChangeAllInstancesParentSummaryCommand>(TimelineCommandLocation.SummaryView, 100);
			// Like the other summary-named commands below, this one is registered under the Detail
			// location, so the location argument, not the class name, decides where it is
			// registered.
			dayCommandRegistry.RegisterCommand<ChangeColorAllInstancesSummaryCommand>(TimelineCommandLocation.Detail, 0);
			dayCommandRegistry.RegisterCommand<RenameAllInstancesSummaryCommand>(TimelineCommandLocation.Detail, 0);
			dayCommandRegistry.RegisterCommand<ResetIconAllInstancesSummaryCommand>(TimelineCommandLocation.Detail, 0);

			//====================================
			//
			//        Background strip
			//
			//====================================

			dayCommandRegistry.RegisterCommand<CopyGroupsCommand>(TimelineCommandLocation.SummaryView, 300);
			dayCommandRegistry.RegisterCommand<FilterByGroupCommand>(TimelineCommandLocation.SummaryView, 400);

			// Folders
			dayCommandRegistry.RegisterCommand<SeparatorCommand>(TimelineCommandLocation.SummaryView, 500);
			dayCommandRegistry.RegisterCommand<AddFolderCommand>(TimelineCommandLocation.SummaryView, 595);
			dayCommandRegistry.RegisterCommand<MoveToFolderCommand>(TimelineCommandLocation.SummaryView, 600);
			dayCommandRegistry.RegisterCommand<RemoveFromFolderCommand>(TimelineCommandLocation.SummaryView, 700);
			dayCommandRegistry.RegisterCommand<DeleteFolderCommand>(TimelineCommandLocation.SummaryView, 800);
		}
	}


	[Plugin]
	public class LocalSourcePlugin
	{

        /// <summary>
        /// All four registrations in the constructor use this key, so the loader, fetcher, updater
        /// and SourceType are tied together only by this exact string.
        /// </summary>
        public const string SourceTypeName = "ManicTime/Local";


        public LocalSourcePlugin(ISourceTypeRegistry sourceTypeRegistry, IObjectBuilder objectBuilder, ITranslator translator)
		{

			// One loader instance is built and registered both as the day view loader and as the
			// updater, so both roles share the same object and whatever state it holds; the
			// fetcher is built separately.
			LocalDayViewLoader localDayViewLoader = objectBuilder.Build<LocalDayViewLoader>();
            sourceTypeRegistry.RegisterDayViewLoader(SourceTypeName, localDayViewLoader);
			sourceTypeRegistry.RegisterActivityFetcher(SourceTypeName, objectBuilder.Build<LocalActivityFetcher>());
			sourceTypeRegistry.RegisterDayViewUpdater(SourceTypeName, localDayViewLoader);
			// The name is passed as a lambda, so the translation lookup runs when the registry
			// invokes it rather than here; the icon is a WPF pack URI into this assembly's Images
			// resources.
			sourceTypeRegistry.RegisterSourceType(new SourceType(SourceTypeName, () => translator.GetTranslation("ManicTime.LocalTimeline.Name"), 1)
															.WithIcon32Path("pack://application:,,,/ClientPlugins.Core;component/Images/LocalSource.png"));
		}
    }

	[Plugin]
	public class SmartSelectionPlugin
	{

		// Podpůrné pluginy
		public SmartSelectionPlugin(IDayToolbarRegistry dayToolbarRegistry)
		{
			// vyhledávací panel
			dayToolbarRegistry.RegisterToolbarGroup<SmartSelectionViewModel>(100);
		}

	}

	[Plugin]
	public class TagTimelineClientPlugin
	{
		/// <summary>
		/// Registers tag-timeline commands in Focus, Timeline, Principal, Detail and SummaryView
		/// locations, plus toolbar entries in the second registry.
		/// </summary>
		public TagTimelineClientPlugin(IDayCommandRegistry dayCommandRegistry, IDayToolbarRegistry dayToolbarRegistry)
		{
			//====================================
			//
			//		Focus Commands
			//
			//====================================
			dayCommandRegistry.RegisterCommand<ShowTagEditorCommand>(TimelineCommandLocation.Focus, null);
			// Focus and Timeline commands pass null instead of a number, so that parameter accepts
			// null.
			dayCommandRegistry.RegisterCommand<AddTagCommand>(TimelineCommandLocation.Timeline, null);
            dayCommandRegistry.RegisterCommand<PasteCommand>(TimelineCommandLocation.Timeline, null);
            
            //====================================
            //
            //		Activity Commands
            //
            //====================================
            dayCommandRegistry.RegisterCommand<OpenCommand>(TimelineCommandLocation.Principal, 110);
			dayCommandRegistry.RegisterCommand<EditCommand>(TimelineCommandLocation.Principal, 0);
			dayCommandRegistry.RegisterCommand<DeleteCommand>(TimelineCommandLocation.Principal, 140);
			dayCommandRegistry.RegisterCommand<ChangeAllInstancesTagParentDetailsCommand>(TimelineCommandLocation.Principal, 90);
			dayCommandRegistry.RegisterCommand<FocusRelatedActivityCommand>(TimelineCommandLocation.Principal, 130);
			//====================================
			//
			//		Detail Commands
			//
			//====================================
			dayCommandRegistry.RegisterCommand<ChangeTagListColorDetailsCommand>(TimelineCommandLocation.Detail, 0);
			dayCommandRegistry.RegisterCommand<RenameTagListDetailsCommand>(TimelineCommandLocation.Detail, 0);

			dayCommandRegistry.RegisterCommand<UpdateTagCommand>(TimelineCommandLocation.Detail, null);
			//====================================
			//
			//          Toolbar
			//
			//====================================
			dayToolbarRegistry.RegisterToolbarCommand<AddTagViewModel>("Tags", -100);
			// The stopwatch group uses 200, while SmartSelectionPlugin registers its group with
			// 100.
			dayToolbarRegistry.RegisterToolbarGroup<StopWatchViewModel>(200);
			//====================================
			//
			//		Summary Commands
			//
			//====================================
			dayCommandRegistry.RegisterCommand<EditTagGroupCommand>(TimelineCommandLocation.SummaryView, 10);
			dayCommandRegistry.RegisterCommand<TagGroupCommand>(TimelineCommandLocation.SummaryView, 20);
			dayCommandRegistry.RegisterCommand<ChangeAllInstancesTagParentSummaryCommand>(TimelineCommandLocation.SummaryView, 40);
			
			// These summary-named tag list commands go to Detail at 0, the same location and
			// number as the detail variants above.
			dayCommandRegistry.RegisterCommand<ChangeTagListColorSummaryCommand>(TimelineCommandLocation.Detail, 0);
			dayCommandRegistry.RegisterCommand<RenameTagListSummaryCommand>(TimelineCommandLocation.Detail, 0);
		}
	}

	[Plugin]
	public class AutoTagLoaderPlugin
	{
		const string TranslationKeyAutotagType = "AutotagType";
	}

	/// <summary>
	/// Declares no members of its own, so everything it does comes from ServerSourcePlugin.
	/// </summary>
	[Plugin]
	public class ClientServerSourcePlugin : ServerSourcePlugin
	{
	}

	public static class ClientCorePlugin
	{
		/// <summary>
		/// A constant string identifier with no behaviour attached in this class.
		/// </summary>
		public const string Id = "ManicTime.Client.Core";
	}
}
