/*
 * Settings that tie a server tag source instance to one server id.
 */
using Oblatix.ManicTime.Common.TagSources;

namespace Oblatix.ManicTime.Common.Servers.ServerTags
{
    public class ServerTagSourceSettings : ITagSourceSettings
    {
        public int ServerId { get; set; }
    }
}
