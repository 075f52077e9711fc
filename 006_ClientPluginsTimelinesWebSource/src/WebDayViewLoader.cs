/*
 * Loads day-view data for web-source timelines, with one HTTP request per timeline, awaited in
 * sequence. After each download the shared translator is pointed at that timeline, and its
 * activities are reported at once through onLoadComplete. The callback therefore fires once per
 * timeline with a single-entry dictionary, not once for the whole batch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClientPlugins.Timelines.WebSource.Wizard;
using Oblatix.ManicTime.Client.Views.DayView;
using Oblatix.ManicTime.Plugins.Folders;
using Oblatix.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.WebSource
{
    public class WebDayViewLoader : IDayViewLoader
    {
        private readonly TimelineDtoTranslator _timelineDtoTranslator;
        private readonly WebSourceTimelineSourceAddressSerializer _addressSerializer;

        public WebDayViewLoader(TimelineDtoTranslator timelineDtoTranslator, WebSourceTimelineSourceAddressSerializer addressSerializer)
        {
            _timelineDtoTranslator = timelineDtoTranslator;
            _addressSerializer = addressSerializer;
        }

        public async void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            foreach (var timeline in timelinesWithTimestamps.Keys)
            {
                try
                {
                    // The local from and to times are passed to the server unchanged.
                    var timelineDto = await HttpHelper.GetTimelineAsync(_addressSerializer.Deserialize(timeline.SourceAddress), fromLocalTime, toLocalTime);
                    _timelineDtoTranslator.SetTimeline(timeline, timelineDto);

                    // The activities are read right after SetTimeline for this same timeline. The
                    // folder list is always empty for this source.
                    onLoadComplete(new[] {timeline}.ToDictionary(t => t, t => new DayViewLoadResult(_timelineDtoTranslator.Activities.Values.ToArray(), new Folder[0], null)), null);
                }
                catch (Exception e)
                {
                    // A failure is reported for this timeline alone, as a null result plus the
                    // exception. The loop then goes on to the next timeline.
                    onLoadComplete(new[] { timeline }.ToDictionary(t => t, t => (DayViewLoadResult)null), e);
                }
            }
        }
    }
}
