/*
 * Fetches calendar items in a date range from an Exchange Web Services SOAP endpoint. The public
 * overload builds a BasicHttpBinding client with username and password credentials and a calendar
 * view capped at a maximum entry count. The private overload wraps that view in a FindItem request
 * against a distinguished folder, sends it and checks the chosen response message. On success it
 * returns the items cast to CalendarItemType. The endpoint, security settings, enum values and
 * array indices all come from the Constants and ResourceStrings tables, and each call builds its
 * own client, so calls share no state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Exchange365WS;
using CalendarItemType=Exchange365WS.CalendarItemType;

namespace ClientPlugins.Timelines.ExchangeCalendar.LegacyApi
{
	public class ExchangeCalendarService
	{
		public static IEnumerable<CalendarItemType> GetCalendarItems(
		  string username, string password, DateTime from, DateTime to)
		{
			// The endpoint URL comes from the string table; the Uri constructor throws if that
			// entry is not a valid absolute URI.
			var remoteAddress = new Uri(ResourceStrings.GetString(26013));
			var binding = new BasicHttpBinding();
			// Both security settings are enum casts of table values, so editing that table entry
			// changes the transport security and the credential handling.
			binding.Security.Mode = (BasicHttpSecurityMode)Constants.GetInt32(2);
			binding.Security.Transport.ClientCredentialType = (HttpClientCredentialType)Constants.GetInt32(2);
			var wrapper = new ExchangeServicePortTypeClient(binding, new EndpointAddress(remoteAddress, Array.Empty<AddressHeader>()));
			wrapper.ClientCredentials.UserName.UserName = username;
			wrapper.ClientCredentials.UserName.Password = password;
			var calendarFilter = new CalendarViewType() { StartDate = from, EndDate = to };
			calendarFilter.MaxEntriesReturned = Constants.GetInt32(16);
			// The serializer only emits MaxEntriesReturned when its Specified flag is true; here
			// the flag is true whenever the table value is nonzero.
			calendarFilter.MaxEntriesReturnedSpecified = Constants.GetInt32(2) != 0;
			return GetCalendarItems(wrapper, calendarFilter);
		}

		private static IEnumerable<CalendarItemType> GetCalendarItems(
		  ExchangeServicePortTypeClient wrapper, CalendarViewType calendarFilter)
		{
			FindItemType request = new FindItemType();
			// The array length comes from the table, but only the slot at index GetInt32(3) is
			// filled, and the cast on the next line relies on that slot.
			var parentFolderIds = new DistinguishedFolderIdType[Constants.GetInt32(2)];
			parentFolderIds[Constants.GetInt32(3)] = new DistinguishedFolderIdType();
			request.ParentFolderIds = parentFolderIds;
			((DistinguishedFolderIdType)request.ParentFolderIds[Constants.GetInt32(3)]).Id = (DistinguishedFolderIdNameType)Constants.GetInt32(3);
			request.Traversal = (ItemQueryTraversalType)Constants.GetInt32(3);
			ItemResponseShapeType responseShape = new ItemResponseShapeType() { BaseShape = (DefaultShapeNamesType)Constants.GetInt32(8) };
			request.ItemShape = responseShape;
			request.Item = calendarFilter;
			// The header arguments before the precision value are passed as null, so only the
			// date-time precision and the request body are set.
			FindItemResponse findItemResponse = wrapper.FindItem(
			  new FindItemRequest(null, null, null, null, (DateTimePrecisionType)Constants.GetInt32(3), null, request));
			// Only the message at index GetInt32(3) is checked; any other response class throws,
			// with its ResponseCode and MessageText passed as format arguments to the table
			// string.
			if (findItemResponse.FindItemResponse1.ResponseMessages.Items[Constants.GetInt32(3)].ResponseClass != ResponseClassType.Success)
			{
				throw (new Exception(string.Format(
				ResourceStrings.GetString(26431),
				findItemResponse.FindItemResponse1.ResponseMessages.Items[Constants.GetInt32(3)].ResponseCode,
			   findItemResponse.FindItemResponse1.ResponseMessages.Items[Constants.GetInt32(3)].MessageText)));
			}
			// This throws InvalidCastException if RootFolder holds an item container other than
			// ArrayOfRealItemsType.
			var arrayOfRealItemsType = (ArrayOfRealItemsType)((FindItemResponseMessageType)findItemResponse.FindItemResponse1.ResponseMessages.Items[Constants.GetInt32(3)]).RootFolder.Item;
			if (arrayOfRealItemsType.Items == null)
			{
				// Null Items means nothing matched; a fresh array whose length comes from the
				// table is returned, so callers get an enumerable and not null.
				return new CalendarItemType[Constants.GetInt32(3)];
			}
			// Cast is lazy, so an item that is not a CalendarItemType throws only when the caller
			// enumerates the result.
			return arrayOfRealItemsType.Items.Cast<CalendarItemType>();
		}
	}
}
