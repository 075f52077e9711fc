/*
 * Builds the request URL for a web-source timeline by appending FromTime and ToTime query
 * parameters to the configured URL.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using System.Xml;

namespace ClientPlugins.Timelines.WebSource
{
    public static class WebSourceUrlFactory
    {
        public static string GetTimelineQuery(string timelineUrl, DateTime fromTime, DateTime toTime)
        {
            // XmlConvert in Unspecified mode writes each time in XML date-time form with no
            // time-zone suffix.
            var queryParameters = new NameValueCollection
                                        {
                                            {"FromTime", XmlConvert.ToString(fromTime, XmlDateTimeSerializationMode.Unspecified)},
                                            {"ToTime", XmlConvert.ToString(toTime, XmlDateTimeSerializationMode.Unspecified)}
                                        };
            var result = new StringBuilder(timelineUrl);
            // The separator depends on whether the URL already has a query. A URL without one gets
            // ?FromTime=…&ToTime=…, while one that already has a query gets &FromTime=…&ToTime=….
            // new Uri throws if the URL is relative or malformed.
            result.AppendFormat(String.IsNullOrEmpty(new Uri(timelineUrl).Query) ? "?{0}" : "&{0}",
                                String.Join("&", queryParameters.AllKeys.Select(k => String.Format("{0}={1}", k, queryParameters[k])).ToArray()));
            
            return result.ToString();
        }
    }
}
