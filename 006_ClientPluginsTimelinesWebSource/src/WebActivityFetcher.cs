/*
 * Answers activity searches for web-source timelines. For each timeline it downloads the DTO over
 * HTTP, blocking on the request, then yields the activities that the shared translator builds from
 * it. Timelines are handled one after another.
 */
using System.Collections.Generic;
using System.Linq;
using ClientPlugins.Timelines.WebSource.Wizard;
using Oblatix.ManicTime.Client.Plugins;
using Oblatix.ManicTime.Plugins.Activities;
using Oblatix.ManicTime.Plugins.Timelines;
using ManicTime.Client;

namespace ClientPlugins.Timelines.WebSource
{
    public class WebActivityFetcher : IActivityFetcher
    {
        private readonly TimelineDtoTranslator _timelineDtoTranslator;
        private readonly WebSourceTimelineSourceAddressSerializer _addressSerializer;

        public WebActivityFetcher(TimelineDtoTranslator timelineDtoTranslator, WebSourceTimelineSourceAddressSerializer addressSerializer)
        {
            _timelineDtoTranslator = timelineDtoTranslator;
            _addressSerializer = addressSerializer;
        }

        public IEnumerable<Activity> Enumerate(Timeline[] timelines, int startDate, int endDate, string query, bool matchAdditionalData)
        {
            foreach (var timeline in timelines)
            {
                // The range ends at AsStartDateTime(endDate + 1). For days 10 to 12, the request
                // runs from AsStartDateTime(10) to AsStartDateTime(13).
                var timelineDto = HttpHelper.GetTimelineAsync(_addressSerializer.Deserialize(timeline.SourceAddress), DayStartShiftHelper.AsStartDateTime(startDate), DayStartShiftHelper.AsStartDateTime(endDate + 1)).Result;
                _timelineDtoTranslator.SetTimeline(timeline, timelineDto);
                
                // The activities are copied to an array once per timeline, before the first one is
                // yielded.
                foreach (var activity in _timelineDtoTranslator.Activities.Values.ToArray()) yield return activity;
            }
        }
    }
}
