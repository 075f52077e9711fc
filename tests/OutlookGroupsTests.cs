/*
 * Checks OutlookGroups: choosing a group by the first entry of a comma-separated category list,
 * with the default group as fallback, and mapping Outlook colour indexes 0 to 25 to RGB values.
 */
using System;
using ClientPlugins.Timelines.OutlookCalendar;
using Oblatix.ManicTime.Plugins.Groups;
using Xunit;

namespace Tests
{
    public class OutlookGroupsTests
    {
        [Fact]
        public void FirstCategoryPicksTheGroupElseTheDefault()
        {
            var groups = new OutlookGroups();
            // Throws requires exactly System.Exception when no group matches and no default is
            // set.
            Assert.Throws<Exception>(() => groups.GetGroup("Work"));

            var work = new Group { DisplayName = "Work" };
            groups.Add(work);
            groups.SetDefaultGroup(new Group { DisplayName = "Calendar A" });
            var calendarB = new Group { DisplayName = "Calendar B" };
            // The second SetDefaultGroup replaces the first, so Count is 2: Work and Calendar B.
            groups.SetDefaultGroup(calendarB);

            Assert.Equal(2, groups.Count);
            Assert.Same(work, groups.GetGroup("Work, Travel"));
            // Only the first category is looked up; "Travel" has no group, so the default is used
            // even though "Work" comes second.
            Assert.Same(calendarB, groups.GetGroup("Travel, Work"));
            Assert.Same(calendarB, groups.GetGroup(""));
        }

        [Fact]
        public void OutlookColoursMapToRgb()
        {
            Assert.Equal(0x8AA0BC, OutlookGroups.MapOutlookColorToColor(0));
            Assert.Equal(0x93446B, OutlookGroups.MapOutlookColorToColor(25));
            Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(26));
        }
    }
}
