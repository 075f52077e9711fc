// Stand-in for the Exchange web service (EWS) endpoint: answers FindItem for a calendar view from
// the calendar items in a file, and refuses wrong Basic credentials.
//   <CalendarItems>
//     <CalendarItem Id="1" Subject="Standup" Location="Room 1" Categories="Work,Team"
//                   Start="2026-12-14T09:00:00Z" End="2026-12-14T09:30:00Z" IsAllDayEvent="false" />
//   </CalendarItems>
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace StandInServers
{
    public class EwsServer : IDisposable
    {
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace Types = "http://schemas.microsoft.com/exchange/services/2006/types";
        private static readonly XNamespace Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";

        private readonly HttpServer _server;
        private readonly string _itemsFile;
        private readonly string _credentials;

        public EwsServer(int port, string itemsFile, string username, string password)
        {
            _itemsFile = itemsFile;
            _credentials = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password));
            _server = new HttpServer(port, Handle);
        }

        public string Url { get { return _server.Url + "EWS/Exchange.asmx"; } }

        private void Handle(HttpListenerContext context)
        {
            // Only the exact Basic credentials given at start pass; a real Exchange server also
            // offers other schemes such as NTLM, which this stub answers with 401.
            if (context.Request.Headers["Authorization"] != _credentials)
            {
                context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"EWS\"");
                HttpServer.Respond(context, 401, "Unauthorized");
                return;
            }

            // Every request on any path is read as FindItem with a CalendarView, and the folder it
            // names is ignored. A request without exactly one CalendarView throws and gets a 500,
            // where real EWS serves other operations and keeps folders apart.
            var view = XDocument.Parse(HttpServer.ReadBody(context.Request)).Descendants(Messages + "CalendarView").Single();
            var start = ToUtc((string)view.Attribute("StartDate"));
            var end = ToUtc((string)view.Attribute("EndDate"));
            // File items have no recurrence, so nothing is expanded the way a real calendar view
            // expands recurring series.
            var max = (int?)view.Attribute("MaxEntriesReturned") ?? int.MaxValue;

            // A calendar view holds the items that overlap it, in start order.
            var items = XDocument.Load(_itemsFile).Root.Elements("CalendarItem")
                .Where(i => ToUtc((string)i.Attribute("Start")) < end && ToUtc((string)i.Attribute("End")) > start)
                .OrderBy(i => ToUtc((string)i.Attribute("Start")))
                .ToArray();

            var response = new XElement(Soap + "Envelope",
                new XAttribute(XNamespace.Xmlns + "s", Soap), new XAttribute(XNamespace.Xmlns + "t", Types), new XAttribute(XNamespace.Xmlns + "m", Messages),
                new XElement(Soap + "Body",
                    new XElement(Messages + "FindItemResponse",
                        new XElement(Messages + "ResponseMessages",
                            new XElement(Messages + "FindItemResponseMessage", new XAttribute("ResponseClass", "Success"),
                                new XElement(Messages + "ResponseCode", "NoError"),
                                new XElement(Messages + "RootFolder",
                                    new XAttribute("TotalItemsInView", items.Length),
                                    new XAttribute("IncludesLastItemInRange", items.Length <= max),
                                    new XElement(Types + "Items", items.Take(max).Select(ToCalendarItem))))))));
            HttpServer.Respond(context, 200, response.ToString(), "text/xml");
        }

        private static XElement ToCalendarItem(XElement item)
        {
            var categories = ((string)item.Attribute("Categories") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            return new XElement(Types + "CalendarItem",
                new XElement(Types + "ItemId", new XAttribute("Id", (string)item.Attribute("Id"))),
                new XElement(Types + "Subject", (string)item.Attribute("Subject")),
                categories.Length == 0 ? null : new XElement(Types + "Categories", categories.Select(c => new XElement(Types + "String", c.Trim()))),
                new XElement(Types + "Start", XmlConvert.ToString(ToUtc((string)item.Attribute("Start")), XmlDateTimeSerializationMode.Utc)),
                new XElement(Types + "End", XmlConvert.ToString(ToUtc((string)item.Attribute("End")), XmlDateTimeSerializationMode.Utc)),
                new XElement(Types + "IsAllDayEvent", ((bool?)item.Attribute("IsAllDayEvent") ?? false) ? "true" : "false"),
                item.Attribute("Location") == null ? null : new XElement(Types + "Location", (string)item.Attribute("Location")));
        }

        private static DateTime ToUtc(string dateTime)
        {
            return XmlConvert.ToDateTime(dateTime, XmlDateTimeSerializationMode.Utc);
        }

        public void Dispose()
        {
            _server.Dispose();
        }
    }
}
