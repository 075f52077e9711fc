/*
 * Holds the URL and optional credentials stored for a web-source timeline.
 */
namespace ClientPlugins.Timelines.WebSource.Wizard
{
    public class WebSourceTimelineSourceAddress
    {
        public string Url { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }
}
