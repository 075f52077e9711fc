/*
 * Queries an Exchange Web Services endpoint for calendar items in a date range through a SOAP
 * client. GetCalendarItems builds the binding, the endpoint, the credentials and a calendar view
 * for the range. GetCalendarItemsFromExchange then sends a FindItem request against the calendar
 * folder and unwraps the first response message. A non-success response becomes an exception that
 * carries the server's response code and message text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Oblatix.ManicTime.Client.Exchange365WebService;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
	public class ExchangeCalendarService
	{
		/// <summary>
		/// The EWS endpoint; the MANICTIME_EWS_URL environment variable points it elsewhere.
		/// </summary>
		public static string ServiceAddress { get; set; } =
			Environment.GetEnvironmentVariable("MANICTIME_EWS_URL") ?? "https://outlook.office365.com/EWS/Exchange.asmx";

		public static IEnumerable<CalendarItemType> GetCalendarItems(
			string username,
			string password,
			DateTime from,
			DateTime to)
		{
			var exchangeService = new Uri(ServiceAddress);
			// Transport security means the call goes over HTTPS, with the username and password
			// sent as HTTP basic authentication.
			var binding = new BasicHttpBinding
			{
				Security =
				{
					Mode = BasicHttpSecurityMode.Transport,
					Transport = { ClientCredentialType = HttpClientCredentialType.Basic }
				}
			};
			var endpoint = new EndpointAddress(exchangeService);

			var portTypeClient = new ExchangeServicePortTypeClient(binding, endpoint);
			portTypeClient.ClientCredentials.UserName.UserName = username;
			portTypeClient.ClientCredentials.UserName.Password = password;

			// The view asks for at most 99 items in the range, so any items beyond that count are
			// not returned.
			var calendarView = new CalendarViewType
			{
				StartDate = from, EndDate = to,
				MaxEntriesReturned = 99, MaxEntriesReturnedSpecified = true
			};
			return GetCalendarItemsFromExchange(
				client: portTypeClient,
				calendarView: calendarView);
		}

		private static IEnumerable<CalendarItemType> GetCalendarItemsFromExchange(
			ExchangeServicePortTypeClient client,
			CalendarViewType calendarView)
		{
			var findItem = new FindItemType
			{
				ParentFolderIds = new BaseFolderIdType[] { new DistinguishedFolderIdType() }
			};
			((DistinguishedFolderIdType)findItem.ParentFolderIds[0]).Id = DistinguishedFolderIdNameType.calendar;
			// Shallow traversal with the AllProperties shape asks for every property of the items
			// held directly in the distinguished calendar folder.
			findItem.Traversal = ItemQueryTraversalType.Shallow;
			var itemProps = new ItemResponseShapeType
			{
				BaseShape = DefaultShapeNamesType.AllProperties
			};
			findItem.Item = calendarView;
			findItem.ItemShape = itemProps;

			FindItemResponseType findItemResponse;

			client.FindItem(null, null, null, null, DateTimePrecisionType.Seconds, findItem, out findItemResponse);

			// Only the first response message is checked, because the request names a single
			// parent folder.
			if (findItemResponse.ResponseMessages.Items[0].ResponseClass != ResponseClassType.Success)
			{
				throw new Exception(
					string.Format(
						"Error:\r\n{0}\r\n{1}",
						findItemResponse.ResponseMessages.Items[0].ResponseCode,
						findItemResponse.ResponseMessages.Items[0].MessageText));
			}


			var rootFolder = (ArrayOfRealItemsType)((FindItemResponseMessageType)findItemResponse.ResponseMessages.Items[0]).RootFolder.Item;

			// When Items is null, an empty array is returned, so callers can enumerate without a
			// null check.
			if (rootFolder.Items == null)
			{
				return new CalendarItemType[] { };
			}

			// Cast is lazy, so the conversion happens while the caller enumerates the result.
			return rootFolder.Items.Cast<CalendarItemType>();
		}
	}
}
