using System.Xml.Linq;
using Oblatix.ManicTime.Common.Servers.Repositories;

namespace ClientPlugins.Timelines.ManicTimeDatabase
{
    /// <summary>
    /// What a timeline of another database file stores as its source address: the file, its
    /// password (encrypted) and the id of the timeline in that file.
    /// </summary>
    public class ManicTimeDatabaseTimelineInfo
    {
        public ManicTimeDatabaseInfo Database { get; private set; }
        public int TimelineId { get; private set; }

        public static ManicTimeDatabaseTimelineInfo Parse(string sourceAddress, IPasswordEncryptor passwordEncryptor)
        {
            var address = XElement.Parse(sourceAddress);
            return new ManicTimeDatabaseTimelineInfo
            {
                Database = new ManicTimeDatabaseInfo((string)address.Attribute("Path"), passwordEncryptor.Decrypt((string)address.Attribute("Password"))),
                TimelineId = (int)address.Attribute("TimelineId")
            };
        }

        public static string ToSourceAddress(ManicTimeDatabaseInfo database, int timelineId, IPasswordEncryptor passwordEncryptor)
        {
            return new XElement("ManicTimeDatabase",
                new XAttribute("Path", database.Path),
                string.IsNullOrEmpty(database.Password) ? null : new XAttribute("Password", passwordEncryptor.Encrypt(database.Password)),
                new XAttribute("TimelineId", timelineId)).ToString();
        }
    }
}
