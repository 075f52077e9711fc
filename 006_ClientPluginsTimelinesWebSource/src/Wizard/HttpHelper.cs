/*
 * Downloads a web-source timeline as XML and deserializes it into a TimelineDto. The URL comes
 * from WebSourceUrlFactory and the credentials from the source address.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using ClientPlugins.Timelines.WebSource.Dto;
using Oblatix.ManicTime.Shared.Xml;

namespace ClientPlugins.Timelines.WebSource.Wizard
{
    public static class HttpHelper
    {
        public static async Task<TimelineDto> GetTimelineAsync(WebSourceTimelineSourceAddress sourceAddress, DateTime fromTime, DateTime toTime)
        {
            var serializer = new MemoryXmlSerializer<TimelineDto>();
            var xml = await GetAsync(WebSourceUrlFactory.GetTimelineQuery(sourceAddress.Url, fromTime, toTime), sourceAddress.Username, sourceAddress.Password).ConfigureAwait(false);

            return serializer.Deserialize(xml);
        }

        private static async Task<string> GetAsync(string url, string username, string password)
        {
            // A null username selects the process's default credentials; otherwise the username
            // and password are sent as a NetworkCredential.
            var httpClientHandler = new HttpClientHandler {Credentials = username == null ? CredentialCache.DefaultCredentials : new NetworkCredential(username, password)};
            var httpClient = new HttpClient(httpClientHandler);

            // EnsureSuccessStatusCode throws HttpRequestException on a non-success status. The
            // first await uses ConfigureAwait(false), so the rest never needs the caller's
            // context, which matters to callers that block with Wait or Result on the UI thread.
            return await (await httpClient.GetAsync(url).ConfigureAwait(false)).EnsureSuccessStatusCode().Content.ReadAsStringAsync();
        }
    }
}
