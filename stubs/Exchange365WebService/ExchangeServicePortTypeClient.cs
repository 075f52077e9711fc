// Stand-in for the Exchange web service (EWS) proxy: the FindItem request and response types that
// the Exchange calendar plug-in uses, and a client that does the FindItem SOAP exchange with the
// endpoint over HTTP with Basic credentials.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Oblatix.ManicTime.Client.Exchange365WebService
{
    public enum DistinguishedFolderIdNameType { calendar }
    public enum ItemQueryTraversalType { Shallow }
    public enum DefaultShapeNamesType { AllProperties }
    public enum DateTimePrecisionType { Seconds }
    public enum ResponseClassType { Success, Warning, Error }

    public abstract class BaseFolderIdType { }

    public class DistinguishedFolderIdType : BaseFolderIdType
    {
        public DistinguishedFolderIdNameType Id { get; set; }
    }

    public class ItemResponseShapeType
    {
        public DefaultShapeNamesType BaseShape { get; set; }
    }

    public class CalendarViewType
    {
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public int MaxEntriesReturned { get; set; }
        public bool MaxEntriesReturnedSpecified { get; set; }
    }

    public class FindItemType
    {
        public BaseFolderIdType[] ParentFolderIds { get; set; }
        public ItemQueryTraversalType Traversal { get; set; }
        public ItemResponseShapeType ItemShape { get; set; }
        public object Item { get; set; }
    }

    public class ItemIdType
    {
        public string Id { get; set; }
    }

    public class ItemType
    {
        public ItemIdType ItemId { get; set; }
        public string Subject { get; set; }
        public string[] Categories { get; set; }
    }

    public class CalendarItemType : ItemType
    {
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public bool IsAllDayEvent { get; set; }
        public string Location { get; set; }
    }

    public class ArrayOfRealItemsType
    {
        public ItemType[] Items { get; set; }
    }

    public class FindItemParentType
    {
        public object Item { get; set; }
    }

    public class ResponseMessageType
    {
        public ResponseClassType ResponseClass { get; set; }
        public string ResponseCode { get; set; }
        public string MessageText { get; set; }
    }

    public class FindItemResponseMessageType : ResponseMessageType
    {
        public FindItemParentType RootFolder { get; set; }
    }

    public class ArrayOfResponseMessagesType
    {
        public ResponseMessageType[] Items { get; set; }
    }

    public class FindItemResponseType
    {
        public ArrayOfResponseMessagesType ResponseMessages { get; set; }
    }

    public class ExchangeServicePortTypeClient
    {
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace Types = "http://schemas.microsoft.com/exchange/services/2006/types";
        private static readonly XNamespace Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";

        private readonly EndpointAddress _endpoint;

        /// <summary>
        /// The binding argument is ignored: every call is a plain HTTP POST with a Basic
        /// Authorization header built from ClientCredentials.UserName, whereas the generated WCF
        /// client sends through the given binding and its security settings.
        /// </summary>
        public ExchangeServicePortTypeClient(Binding binding, EndpointAddress endpoint)
        {
            _endpoint = endpoint;
        }

        public ClientCredentials ClientCredentials { get; } = new ClientCredentials();

        /// <summary>
        /// Sends FindItem for a calendar view of the distinguished folder; the SOAP headers that
        /// are passed as null are left out.
        /// </summary>
        public void FindItem(object exchangeImpersonation, object serializedSecurityContext, object mailboxCulture, object requestServerVersion,
            DateTimePrecisionType dateTimePrecision, FindItemType findItem, out FindItemResponseType findItemResponse)
        {
            // Only a CalendarViewType in Item is handled; any other view throws
            // InvalidCastException. The four SOAP header arguments are ignored even when non-null,
            // while the generated client serializes the headers it is given.
            var view = (CalendarViewType)findItem.Item;
            var calendarView = new XElement(Messages + "CalendarView",
                new XAttribute("StartDate", XmlConvert.ToString(view.StartDate, XmlDateTimeSerializationMode.Local)),
                new XAttribute("EndDate", XmlConvert.ToString(view.EndDate, XmlDateTimeSerializationMode.Local)));
            if (view.MaxEntriesReturnedSpecified)
                calendarView.Add(new XAttribute("MaxEntriesReturned", view.MaxEntriesReturned));
            // Parent folder ids other than DistinguishedFolderIdType are dropped from the request.
            var request = new XElement(Soap + "Envelope",
                new XAttribute(XNamespace.Xmlns + "soap", Soap), new XAttribute(XNamespace.Xmlns + "t", Types), new XAttribute(XNamespace.Xmlns + "m", Messages),
                new XElement(Soap + "Header", new XElement(Types + "DateTimePrecision", dateTimePrecision)),
                new XElement(Soap + "Body",
                    new XElement(Messages + "FindItem", new XAttribute("Traversal", findItem.Traversal),
                        new XElement(Messages + "ItemShape", new XElement(Types + "BaseShape", findItem.ItemShape.BaseShape)),
                        calendarView,
                        new XElement(Messages + "ParentFolderIds", findItem.ParentFolderIds.OfType<DistinguishedFolderIdType>()
                            .Select(f => new XElement(Types + "DistinguishedFolderId", new XAttribute("Id", f.Id)))))));

            var response = XDocument.Parse(Post(request.ToString()));
            findItemResponse = new FindItemResponseType
            {
                ResponseMessages = new ArrayOfResponseMessagesType
                {
                    Items = response.Descendants(Messages + "FindItemResponseMessage").Select(ReadResponseMessage).ToArray()
                }
            };
        }

        private string Post(string body)
        {
            var request = (HttpWebRequest)WebRequest.Create(_endpoint.Uri);
            request.Method = "POST";
            request.ContentType = "text/xml; charset=utf-8";
            var credential = ClientCredentials.UserName.UserName + ":" + ClientCredentials.UserName.Password;
            request.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(credential));
            var bytes = Encoding.UTF8.GetBytes(body);
            using (var stream = request.GetRequestStream())
                stream.Write(bytes, 0, bytes.Length);
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
                return reader.ReadToEnd();
        }

        private static ResponseMessageType ReadResponseMessage(XElement message)
        {
            // Only CalendarItem elements are read, so other item kinds in a response are skipped,
            // unlike the generated client, which deserializes every item type.
            return new FindItemResponseMessageType
            {
                ResponseClass = (ResponseClassType)Enum.Parse(typeof(ResponseClassType), (string)message.Attribute("ResponseClass")),
                ResponseCode = (string)message.Element(Messages + "ResponseCode"),
                MessageText = (string)message.Element(Messages + "MessageText"),
                RootFolder = new FindItemParentType
                {
                    Item = new ArrayOfRealItemsType
                    {
                        Items = message.Descendants(Types + "Items").Any()
                            ? message.Descendants(Types + "CalendarItem").Select(ReadCalendarItem).ToArray()
                            : null
                    }
                }
            };
        }

        private static ItemType ReadCalendarItem(XElement item)
        {
            var categories = item.Element(Types + "Categories");
            return new CalendarItemType
            {
                ItemId = new ItemIdType { Id = (string)item.Element(Types + "ItemId")?.Attribute("Id") },
                Subject = (string)item.Element(Types + "Subject"),
                Location = (string)item.Element(Types + "Location"),
                Categories = categories?.Elements(Types + "String").Select(c => c.Value).ToArray(),
                Start = XmlConvert.ToDateTime((string)item.Element(Types + "Start"), XmlDateTimeSerializationMode.RoundtripKind),
                End = XmlConvert.ToDateTime((string)item.Element(Types + "End"), XmlDateTimeSerializationMode.RoundtripKind),
                IsAllDayEvent = (bool?)item.Element(Types + "IsAllDayEvent") ?? false
            };
        }
    }
}
