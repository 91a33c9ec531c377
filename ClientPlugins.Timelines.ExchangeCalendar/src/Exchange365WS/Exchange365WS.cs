// Client of the legacy Exchange Web Services FindItem operation, with only the members the plug-in calls.
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Serialization;

namespace Exchange365WS;

/// <summary>
/// The service's two XML namespaces: M holds the operation, request and response bodies, and T
/// holds the headers, shapes, ids, items and enums.
/// </summary>
file static class Ns
{
    public const string M = "http://schemas.microsoft.com/exchange/services/2006/messages";
    public const string T = "http://schemas.microsoft.com/exchange/services/2006/types";
}

[ServiceContract(Namespace = Ns.M)]
public interface ExchangeServicePortType
{
    /// <summary>
    /// The SOAP action is the messages namespace plus /FindItem, and ReplyAction "*" accepts any
    /// reply action. XmlSerializerFormat makes WCF use XmlSerializer, so the Xml* attributes below
    /// decide element names and namespaces.
    /// </summary>
    [OperationContract(Action = Ns.M + "/FindItem", ReplyAction = "*")]
    [XmlSerializerFormat]
    FindItemResponse FindItem(FindItemRequest request);
}

/// <summary>
/// Whoever constructs the client supplies the binding and endpoint, so transport and credentials
/// are chosen there.
/// </summary>
public class ExchangeServicePortTypeClient : ClientBase<ExchangeServicePortType>
{
    public ExchangeServicePortTypeClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress) { }

    /// <summary>
    /// This call is synchronous: it blocks until the reply has been read or the channel throws.
    /// </summary>
    public FindItemResponse FindItem(FindItemRequest request) => Channel.FindItem(request);
}

/// <summary>
/// With IsWrapped false, the FindItem body member goes straight into the SOAP body with no wrapper
/// element. The fields marked MessageHeader are sent as headers in the types namespace.
/// </summary>
[MessageContract(IsWrapped = false)]
public class FindItemRequest
{
    [MessageHeader(Namespace = Ns.T)] public object ExchangeImpersonation;
    [MessageHeader(Namespace = Ns.T)] public object SerializedSecurityContext;
    [MessageHeader(Namespace = Ns.T)] public object MailboxCulture;
    [MessageHeader(Namespace = Ns.T)] public object RequestServerVersion;
    /// <summary>
    /// DateTimePrecision is a value-type enum, unlike the object-typed headers, so it always has a
    /// value. Left at its default, it is Seconds.
    /// </summary>
    [MessageHeader(Namespace = Ns.T)] public DateTimePrecisionType DateTimePrecision;
    [MessageHeader(Namespace = Ns.T)] public object TimeZoneContext;
    [MessageBodyMember(Namespace = Ns.M, Order = 0)] public FindItemType FindItem;

    /// <summary>
    /// The arguments map one-to-one onto the fields in declaration order.
    /// </summary>
    public FindItemRequest(object exchangeImpersonation, object serializedSecurityContext, object mailboxCulture,
        object requestServerVersion, DateTimePrecisionType dateTimePrecision, object timeZoneContext, FindItemType findItem)
    {
        ExchangeImpersonation = exchangeImpersonation;
        SerializedSecurityContext = serializedSecurityContext;
        MailboxCulture = mailboxCulture;
        RequestServerVersion = requestServerVersion;
        DateTimePrecision = dateTimePrecision;
        TimeZoneContext = timeZoneContext;
        FindItem = findItem;
    }
}

[MessageContract(IsWrapped = false)]
public class FindItemResponse
{
    /// <summary>
    /// The body element is named FindItemResponse. The field has a suffix because a C# member
    /// cannot share its enclosing type's name.
    /// </summary>
    [MessageBodyMember(Name = "FindItemResponse", Namespace = Ns.M, Order = 0)] public FindItemResponseType FindItemResponse1;
}

[XmlType(Namespace = Ns.M)]
public class FindItemType
{
    public ItemResponseShapeType ItemShape;
    /// <summary>
    /// Item is written as a CalendarView element when it holds a CalendarViewType. No other type is
    /// mapped, so XmlSerializer has no element for any other value.
    /// </summary>
    [XmlElement("CalendarView", typeof(CalendarViewType))] public object Item;
    /// <summary>
    /// Each folder id is written as a DistinguishedFolderId element in the types namespace.
    /// DistinguishedFolderIdType is the only subtype of the abstract base that is mapped here.
    /// </summary>
    [XmlArrayItem("DistinguishedFolderId", typeof(DistinguishedFolderIdType), Namespace = Ns.T)] public BaseFolderIdType[] ParentFolderIds;
    /// <summary>
    /// Traversal is written as an attribute. Its default is Shallow, the enum's first member.
    /// </summary>
    [XmlAttribute] public ItemQueryTraversalType Traversal;
}

[XmlType(Namespace = Ns.T)]
public class ItemResponseShapeType
{
    public DefaultShapeNamesType BaseShape;
}

[XmlType(Namespace = Ns.T)]
public class CalendarViewType
{
    [XmlAttribute] public int MaxEntriesReturned;
    /// <summary>
    /// XmlSerializer follows the Specified pattern: MaxEntriesReturned is written only while this
    /// flag is true, so setting the count alone sends nothing.
    /// </summary>
    [XmlIgnore] public bool MaxEntriesReturnedSpecified;
    /// <summary>
    /// StartDate and EndDate are always written as xs:dateTime. The DateTime Kind decides the
    /// suffix: Z for Utc, an offset for Local, and none for Unspecified.
    /// </summary>
    [XmlAttribute] public DateTime StartDate;
    [XmlAttribute] public DateTime EndDate;
}

[XmlType(Namespace = Ns.T)]
public abstract class BaseFolderIdType { }

[XmlType(Namespace = Ns.T)]
public class DistinguishedFolderIdType : BaseFolderIdType
{
    [XmlAttribute] public DistinguishedFolderIdNameType Id;
}

[XmlType(Namespace = Ns.M)]
public class FindItemResponseType
{
    public ArrayOfResponseMessagesType ResponseMessages;
}

[XmlType(Namespace = Ns.M)]
public class ArrayOfResponseMessagesType
{
    /// <summary>
    /// Each FindItemResponseMessage element is read into this array as a
    /// FindItemResponseMessageType. No other element name is mapped to it.
    /// </summary>
    [XmlElement("FindItemResponseMessage", typeof(FindItemResponseMessageType))] public ResponseMessageType[] Items;
}

[XmlType(Namespace = Ns.M)]
public class ResponseMessageType
{
    public string MessageText;
    public string ResponseCode;
    /// <summary>
    /// When the ResponseClass attribute is absent, the field keeps Success, the enum's first
    /// member.
    /// </summary>
    [XmlAttribute] public ResponseClassType ResponseClass;
}

[XmlType(Namespace = Ns.M)]
public class FindItemResponseMessageType : ResponseMessageType
{
    public FindItemParentType RootFolder;
}

[XmlType(Namespace = Ns.T)]
public class FindItemParentType
{
    /// <summary>
    /// When the Items element is present, Item holds an ArrayOfRealItemsType. Readers must check or
    /// cast the type to reach the items.
    /// </summary>
    [XmlElement("Items", typeof(ArrayOfRealItemsType))] public object Item;
}

[XmlType(Namespace = Ns.T)]
public class ArrayOfRealItemsType
{
    /// <summary>
    /// Only CalendarItem elements are read, each as a CalendarItemType. Entries can therefore be
    /// cast down to reach Start, End, IsAllDayEvent and Location.
    /// </summary>
    [XmlElement("CalendarItem", typeof(CalendarItemType))] public ItemType[] Items;
}

[XmlType(Namespace = Ns.T)]
public class ItemType
{
    public ItemIdType ItemId;
    public string Subject;
    /// <summary>
    /// Categories reads a Categories element whose children are String elements.
    /// </summary>
    [XmlArrayItem("String")] public string[] Categories;
}

[XmlType(Namespace = Ns.T)]
public class ItemIdType
{
    [XmlAttribute] public string Id;
    [XmlAttribute] public string ChangeKey;
}

[XmlType(Namespace = Ns.T)]
public class CalendarItemType : ItemType
{
    /// <summary>
    /// Start, End and IsAllDayEvent are value types. An item that lacks them reads as
    /// DateTime.MinValue and false.
    /// </summary>
    public DateTime Start;
    public DateTime End;
    public bool IsAllDayEvent;
    public string Location;
}

[XmlType(Namespace = Ns.T)]
public enum DateTimePrecisionType { Seconds, Milliseconds }

[XmlType(Namespace = Ns.T)]
public enum ItemQueryTraversalType { Shallow, SoftDeleted, Associated }

[XmlType(Namespace = Ns.T)]
public enum DefaultShapeNamesType { IdOnly, Default, AllProperties }

[XmlType(Namespace = Ns.T)]
public enum ResponseClassType { Success, Warning, Error }

[XmlType(Namespace = Ns.T)]
public enum DistinguishedFolderIdNameType
{
    /// <summary>
    /// XmlSerializer writes enum member names unchanged, so calendar is sent as Id="calendar".
    /// </summary>
    calendar, contacts, deleteditems, drafts, inbox, journal, notes, outbox, sentitems, tasks,
    msgfolderroot, root, junkemail, searchfolders, voicemail
}
