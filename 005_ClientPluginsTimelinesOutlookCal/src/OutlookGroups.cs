using System;
using Oblatix.ManicTime.Plugins.Groups;
using Oblatix.ManicTime.Shared.Helpers;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.OutlookCalendar
{
  /// <summary>
  /// Category groups plus one default group for the calendar currently being read.
  /// </summary>
  public class OutlookGroups : List<Group>
  {
    private Group _defaultGroup;

    public Group DefaultGroup
    {
      get { return _defaultGroup; }
    }

    /// <summary>
    /// Replaces the previous default so that only one is held in the list at a time; the first call
    /// finds null and removes nothing.
    /// </summary>
    public void SetDefaultGroup(Group defaultGroup)
    {
      if (Contains(_defaultGroup))
      {
        Remove(_defaultGroup);
      }

      _defaultGroup = defaultGroup;
      Add(_defaultGroup);
    }

    #region Outlook color mapping

    /// <summary>
    /// Maps an Outlook category colour index (0 to 25) to an RGB colour; any other index throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public static int MapOutlookColorToColor(int outlookColor)
    {
      switch (outlookColor)
      {
        case 0:
          return ColorHelper.RgbValuesToColor(138, 160, 188); // Blue Category (light blue with darker border)
        case 1:
          return ColorHelper.RgbValuesToColor(231,161,162); // Red Category (light red with darker border)
        case 2:
          return ColorHelper.RgbValuesToColor(249, 186, 137); // Orange Category (light orange with darker border)
        case 3:
          return ColorHelper.RgbValuesToColor(247, 221, 143); // Peach Category (light yellow with darker border)
        case 4:
          return ColorHelper.RgbValuesToColor(252, 250, 144); // Yellow Category (bright yellow with darker border)
        case 5:
          return ColorHelper.RgbValuesToColor(120, 209, 104); // Green Category (light green with darker border)
        case 6:
          return ColorHelper.RgbValuesToColor(159, 220, 201); // Teal Category (turquoise with darker border)
        case 7:
          return ColorHelper.RgbValuesToColor(198, 210, 176); // Olive Category (pastel olive with darker border)
        case 8:
          return ColorHelper.RgbValuesToColor(157, 183, 232); // Blue Category (pastel blue with darker border)
        case 9:
          return ColorHelper.RgbValuesToColor(181, 161, 226); // Purple Category (pastel purple with darker border)
        case 10:
          return ColorHelper.RgbValuesToColor(218, 174, 194); // Maroon Category (pastel mauve with darker border)
        case 11:
          return ColorHelper.RgbValuesToColor(218,217, 220); // Steel Category (grey with darker border)
        case 12:
          return ColorHelper.RgbValuesToColor(107, 121, 148); // Dark Steel Category (royal grey with darker border)
        case 13:
          return ColorHelper.RgbValuesToColor(191, 191, 191); // Gray Category (bright grey with darker border)
        case 14:
          return ColorHelper.RgbValuesToColor(111, 111, 111); // Dark Gray Category (offset grey with an appropriate shadow border)
        case 15:
          return ColorHelper.RgbValuesToColor(79, 79, 79); // Black Category (dark grey with an appropriate shadow border)
        case 16:
          return ColorHelper.RgbValuesToColor(193, 26, 37);  // Red - Dark red category color.
        case 17:
          return ColorHelper.RgbValuesToColor(226, 98, 13);  // Orange - Dark orange category color.
        case 18:
          return ColorHelper.RgbValuesToColor(199, 153, 48);  // Brown - Dark brown category color.
        case 19:
          return ColorHelper.RgbValuesToColor(185, 179, 0);  // Yellow - Dark yellow category color.
        case 20:
          return ColorHelper.RgbValuesToColor(54, 143, 43);  // Green - Dark green category color.
        case 21:
          return ColorHelper.RgbValuesToColor(50, 155, 122);  // Teal - Dark teal category color.
        case 22:
          return ColorHelper.RgbValuesToColor(119, 139, 69);  // Olive - Dark olive category color.
        case 23:
          return ColorHelper.RgbValuesToColor(40, 88, 165);  // Blue - Dark blue category color.
        case 24:
          return ColorHelper.RgbValuesToColor(92, 63, 163);  // Purple - Dark purple category color.
        case 25:
          return ColorHelper.RgbValuesToColor(147, 68, 107);  // Maroon - Dark maroon category color.
        default:
          throw new ArgumentOutOfRangeException("outlookColor");
      }
    }

    #endregion

    /// <summary>
    /// Only the first of the comma-separated categories decides the group; "Work, Travel" matches
    /// "Work". Empty or unmatched categories fall back to the default group.
    /// </summary>
    public Group GetGroup(string categories)
    {
      // SetDefaultGroup must be called first.
      if (DefaultGroup == null)
      {
        throw new Exception("Outlook group not defined");
      }

      if (string.IsNullOrEmpty(categories))
      {
        return DefaultGroup;
      }

      var firstCategory = categories.Split(',').First().Trim();

      return this.FirstOrDefault(c => c.DisplayName == firstCategory) ?? DefaultGroup;
    }
  }
}
