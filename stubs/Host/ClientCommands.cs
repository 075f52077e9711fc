// Stand-ins for the client's own day commands, toolbar view models, local source and server
// source plug-in, which the client core plug-in registers. The client itself is not rebuilt: they
// are plain types with no behaviour.
using System;
using System.Collections.Generic;
using Oblatix.ManicTime.Client.Views.DayView;
using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Plugins.Timelines;

namespace Oblatix.ManicTime.Client.Plugins.Default.Commands
{
    public class CopyCommand { }
    public class FilterByTitleCommand { }
    public class TagAsCommand { }
    public class ChangeAllInstancesParentDetailsCommand { }
    public class RenameAllInstancesDetailsCommand { }
    public class ChangeColorAllInstancesDetailsCommand { }
    public class ResetIconAllInstancesDetailsCommand { }
    public class AdvancedSearchCommand { }
    public class ChangeAllInstancesParentSummaryCommand { }
    public class ChangeColorAllInstancesSummaryCommand { }
    public class RenameAllInstancesSummaryCommand { }
    public class ResetIconAllInstancesSummaryCommand { }
    public class CopyGroupsCommand { }
    public class FilterByGroupCommand { }
    public class SeparatorCommand { }
    public class AddFolderCommand { }
    public class MoveToFolderCommand { }
    public class RemoveFromFolderCommand { }
    public class DeleteFolderCommand { }
}

namespace Oblatix.ManicTime.Client.Plugins.Tags.Commands
{
    public class ShowTagEditorCommand { }
    public class AddTagCommand { }
    public class PasteCommand { }
    public class OpenCommand { }
    public class EditCommand { }
    public class DeleteCommand { }
    public class ChangeAllInstancesTagParentDetailsCommand { }
    public class FocusRelatedActivityCommand { }
    public class ChangeTagListColorDetailsCommand { }
    public class RenameTagListDetailsCommand { }
    public class UpdateTagCommand { }
    public class EditTagGroupCommand { }
    public class TagGroupCommand { }
    public class ChangeAllInstancesTagParentSummaryCommand { }
    public class ChangeTagListColorSummaryCommand { }
    public class RenameTagListSummaryCommand { }
}

namespace Oblatix.ManicTime.Client.Plugins.Tags
{
    public class AddTagViewModel { }
    public class StopWatchViewModel { }
}

namespace Oblatix.ManicTime.Client.Plugins.SmartSelection
{
    public class SmartSelectionViewModel { }
}

namespace Oblatix.ManicTime.Client.Plugins.LocalServerType
{
    /// <summary>
    /// The client's own local timelines live in its database, which this stand-in does not hold.
    /// </summary>
    public class LocalDayViewLoader : IDayViewLoader, IDayViewUpdater
    {
        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            throw new NotSupportedException("The local timelines are the client's own and not part of the stand-in.");
        }

        public void BeginUpdate(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onUpdateComplete)
        {
            throw new NotSupportedException("The local timelines are the client's own and not part of the stand-in.");
        }
    }

    public class LocalActivityFetcher : IActivityFetcher
    {
        public IEnumerable<Activity> Enumerate(Timeline[] timelines, int startDate, int endDate, string query, bool matchAdditionalData)
        {
            throw new NotSupportedException("The local timelines are the client's own and not part of the stand-in.");
        }
    }
}

namespace Oblatix.ManicTime.Common.Plugins.ServerSourceType
{
    public class ServerSourcePlugin { }
}
