using Oblatix.ManicTime.Shared.Xml;

namespace ClientPlugins.Timelines.WebSource.Wizard
{
    /// <summary>
    /// Stores a web timeline's source address as XML in the timeline's SourceAddress.
    /// </summary>
    public class WebSourceTimelineSourceAddressSerializer
    {
        private readonly MemoryXmlSerializer<WebSourceTimelineSourceAddress> _serializer = new MemoryXmlSerializer<WebSourceTimelineSourceAddress>();

        public string Serialize(WebSourceTimelineSourceAddress sourceAddress)
        {
            return _serializer.Serialize(sourceAddress);
        }

        public WebSourceTimelineSourceAddress Deserialize(string sourceAddress)
        {
            return _serializer.Deserialize(sourceAddress);
        }
    }
}
