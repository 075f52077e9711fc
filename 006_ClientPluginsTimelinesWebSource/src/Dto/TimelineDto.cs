/*
 * Plain data classes for what a web source returns: a colour, the activities, and the groups those
 * activities refer to by GroupId.
 */
using System;

namespace ClientPlugins.Timelines.WebSource.Dto
{
    /// <summary>
    /// The XML document that a web source serves for a time range.
    /// </summary>
    public class TimelineDto
    {
        public string Color { get; set; }
        public ActivityDto[] Activities { get; set; }
        public GroupDto[] Groups { get; set; }
    }

    public class ActivityDto
    {
        public string DisplayName { get; set; }
        /// <summary>
        /// Refers to the GroupId of a GroupDto in the same document.
        /// </summary>
        public string GroupId { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public string AdditionalData { get; set; }
        /// <summary>
        /// Nullable, so an omitted value can be told apart from an explicit false.
        /// </summary>
        public bool? IsActive { get; set; }
    }

    public class GroupDto
    {
        public string GroupId { get; set; }
        public string DisplayName { get; set; }
        public string DisplayKey { get; set; }
        public string Color { get; set; }
        public string Icon16 { get; set; }
    }
}
