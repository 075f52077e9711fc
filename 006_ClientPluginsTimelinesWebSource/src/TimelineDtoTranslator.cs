/*
 * Turns a downloaded TimelineDto into host Activity and Group entities for one timeline at a time.
 * SetTimeline stores the timeline and DTO and drops every cached result. The Activities and Groups
 * properties then build their dictionaries lazily on first read and reuse them until the next
 * SetTimeline. Building activities reads Groups and, when needed, DefaultGroup, so an activity's
 * group is always built before the activity points at it. Every entity is created through the
 * injected factory against the current timeline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using ClientPlugins.Timelines.WebSource.Dto;
using Oblatix.ManicTime.Client.Main.Logic;
using Oblatix.ManicTime.Common.Core.Activities;
using Oblatix.ManicTime.Plugins;
using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Plugins.Groups;
using Oblatix.ManicTime.Plugins.Timelines;
using Oblatix.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.WebSource
{
    public class TimelineDtoTranslator
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private TimelineDto _timelineDto;
        private Timeline _timeline;
        private Dictionary<string, Activity> _activities;
        private Dictionary<string, Group> _groups;
        private Group _defaultGroup;

        public Dictionary<string, Activity> Activities
        {
            get
            {
                // Reading this before SetTimeline has supplied a DTO throws, since _timelineDto is
                // still null. A null activity list gives an empty dictionary. Each activity gets a
                // fresh GUID as SourceId, so keys never collide but change on every load.
                return _activities ?? (_activities = _timelineDto.Activities != null
                                                         ? _timelineDto.Activities.Select(CreateActivity).ToDictionary(a => a.SourceId)
                                                         : new Dictionary<string, Activity>());
            }
        }

        public Dictionary<string, Group> Groups
        {
            // ToDictionary throws ArgumentException if two DTO groups share a GroupId. The default
            // group is never in this dictionary; it lives only in DefaultGroup.
            get { return _groups ?? (_groups = _timelineDto.Groups != null ? _timelineDto.Groups.Select(CreateGroup).ToDictionary(g => g.SourceId) : new Dictionary<string, Group>()); }
        }

        private Group DefaultGroup
        {
            get
            {
                // Built only when some activity has no GroupId, and then shared by every such
                // activity of the current timeline.
                return _defaultGroup ?? (_defaultGroup = CreateGroup(null));
            }
        }

        public TimelineDtoTranslator(ITimelineEntityFactory timelineEntityFactory)
        {
            _timelineEntityFactory = timelineEntityFactory;
        }

        public void SetTimeline(Timeline timeline, TimelineDto timelineDto)
        {
            _timeline = timeline;
            _timelineDto = timelineDto;

            // Clearing the caches makes the next read of Activities or Groups rebuild from the new
            // DTO; without it, entities of the previous timeline would be returned.
            _activities = null;
            _groups = null;
            _defaultGroup = null;
        }

        private Activity CreateActivity(ActivityDto activityDto)
        {
            var result = _timelineEntityFactory.Create<Activity>(_timeline);
            result.SourceId = Guid.NewGuid().ToString();
            result.DisplayName = activityDto.DisplayName;
            // A null or empty GroupId falls back to DefaultGroup. A GroupId missing from the DTO's
            // groups makes the indexer throw KeyNotFoundException.
            result.Group = String.IsNullOrEmpty(activityDto.GroupId) ? DefaultGroup : Groups[activityDto.GroupId];
            result.StartTime = activityDto.StartTime;
            result.EndTime = activityDto.EndTime;
            result.AdditionalData = activityDto.AdditionalData;
            // A missing IsActive counts as active. Entities that do not implement ICanSetIsActive
            // skip this step.
            if (result is ICanSetIsActive) ((ICanSetIsActive) result).SetIsActive(activityDto.IsActive ?? true);
            return result;
        }

        private Group CreateGroup(GroupDto groupDto)
        {
            var result = _timelineEntityFactory.Create<Group>(_timeline);

            if (groupDto == null)
            {
                // A null DTO stands for the default group: a fixed SourceId, no display name or
                // display key, and the timeline's own color.
                result.SourceId = "ManicTime/Group/AllActivities";
                result.DisplayName = null;
                result.Color = ToColor(_timelineDto.Color);

                if (result is ICanSetDisplayKey) ((ICanSetDisplayKey) result).SetDisplayKey(null);
            }
            else
            {
                result.SourceId = groupDto.GroupId;
                result.DisplayName = groupDto.DisplayName;
                // A group without its own color inherits the timeline color, and ToColor turns an
                // empty result into black. Icon16 holds Base64 text, and malformed text makes
                // Convert.FromBase64String throw FormatException.
                result.Color = ToColor(String.IsNullOrEmpty(groupDto.Color) ? _timelineDto.Color : groupDto.Color);
                result.Icon16 = String.IsNullOrEmpty(groupDto.Icon16) ? null : Convert.FromBase64String(groupDto.Icon16);
                
                if (result is ICanSetDisplayKey) ((ICanSetDisplayKey) result).SetDisplayKey(groupDto.DisplayKey);
            }

            return result;
        }

        private static int ToColor(string color)
        {
            return String.IsNullOrEmpty(color) ? ClientColorHelper.ToArgb(Colors.Black) : ColorHelper.ToRgb(color);
        }
    }
}
