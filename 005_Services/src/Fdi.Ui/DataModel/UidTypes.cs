/*
 * Declares the XmlSerializer data model of UID documents, whose root UidLayoutInformation carries
 * exactly one of a menu layout, an action request or an action response. Wherever a property is
 * marked with several XmlElement attributes, the runtime type of the object stored there decides
 * which element is written, and reading stores an object of the type that element maps to. When
 * two or more elements map to the same CLR type, the element name is also kept in a separate
 * XmlChoiceIdentifier enum. Optional value-type attributes use the serializer's paired Specified
 * flags.
 */
using System;
using System.Xml.Serialization;

namespace Fdi.Ui.DataModel
{
    // The UID classes (Client_UID_schema.xsd): layouts the device model reads out for a menu node,
    // and the action requests and responses of running actions.

    #region Enumerations

    public enum MenuStyleT { Menu, Window, Dialog, Page, Group, Table, EditDisplay, Collection, Record, ItemArray }

    /// <summary>
    /// Member names are written verbatim as attribute values, so renaming a member changes the XML
    /// that is read and written.
    /// </summary>
    public enum AccessT { ONLINE, OFFLINE }

    public enum ActionClassT { NORMAL, SPECIALIST }

    public enum NumericDataT { SignedInteger, UnsignedInteger, FloatingPoint, Double, Boolean }

    public enum DateTimeDataT { Date, Time, DateTime, Duration, TimeValue }

    /// <summary>
    /// Middle is another name for the value of Medium, so once a SizeT value is stored the two
    /// cannot be told apart.
    /// </summary>
    public enum SizeT { XXXSmall, XXSmall, XSmall, Small, Medium, Large, XLarge, XXLarge, XXXLarge, Middle = Medium }

    /// <summary>
    /// Kept out of the schema because it only serves as the choice identifier of VariantT. The
    /// serializer matches its member names to the element names of VariantT.Item, so they must stay
    /// identical.
    /// </summary>
    [XmlType(IncludeInSchema = false)]
    public enum FdiVariantType { Integer, UnsignedInteger, Float, Double, Boolean, String, Time, Date, DateTime, Duration }

    /// <summary>
    /// Choice identifier of ActionResponseT. Five responses share ResponseT, so this value is the
    /// only thing that tells them apart, and it must be set before serializing, for example
    /// AbortResponse together with a new ResponseT.
    /// </summary>
    [XmlType(IncludeInSchema = false)]
    public enum ActionResponseType { AbortResponse, AcknowledgementResponse, InfoResponse, DelayMessageResponse, SelectionResponse, InputResponse, ParameterInputResponse, UidResponse }

    #endregion

    #region Layout

    /// <summary>
    /// Item must hold a MenuT, an ActionRequestT or an ActionResponseT. The serializer throws when
    /// it meets an object of any other type.
    /// </summary>
    [XmlRoot("UidLayoutInformation")]
    public class UidLayoutInformation
    {
        [XmlElement("Menu", typeof(MenuT))]
        [XmlElement("ActionRequest", typeof(ActionRequestT))]
        [XmlElement("ActionResponse", typeof(ActionResponseT))]
        public object Item { get; set; }
    }

    /// <summary>Common part of the items of a layout.</summary>
    public abstract class ItemBaseT
    {
        [XmlAttribute] public string NodePath { get; set; }
        public string Label { get; set; }
        public string Help { get; set; }
        /// <summary>
        /// Absent from the XML, Visibility reads as false and VisibilitySpecified stays false.
        /// Check VisibilitySpecified before trusting Visibility, and set it to true so that the
        /// attribute is written.
        /// </summary>
        [XmlAttribute] public bool Visibility { get; set; }
        [XmlIgnore] public bool VisibilitySpecified { get; set; }
        /// <summary>
        /// Same Specified pairing as Visibility: when AccessSpecified is false, Access holds ONLINE
        /// only because that is the enum's default value.
        /// </summary>
        [XmlAttribute] public AccessT Access { get; set; }
        [XmlIgnore] public bool AccessSpecified { get; set; }
    }

    public class ActionListT
    {
        [XmlElement("Action")] public ActionT[] Action { get; set; }
    }

    public class MenuT : ItemBaseT
    {
        [XmlAttribute] public MenuStyleT Style { get; set; }
        [XmlIgnore] public bool StyleSpecified { get; set; }

        /// <summary>
        /// Keeps the document order of mixed items, so consumers switch on the runtime type. A
        /// nested Menu element becomes a MenuReferenceT, not a MenuT, and Text becomes a plain
        /// string.
        /// </summary>
        [XmlArrayItem("Menu", typeof(MenuReferenceT))]
        [XmlArrayItem("Parameter", typeof(ParameterT))]
        [XmlArrayItem("Action", typeof(ActionT))]
        [XmlArrayItem("Plugin", typeof(PluginT))]
        [XmlArrayItem("Text", typeof(string))]
        public object[] ItemList { get; set; }

        /// <summary>
        /// Each action list is null when its element is absent.
        /// </summary>
        public ActionListT InitActionList { get; set; }
        public ActionListT PreEditActionList { get; set; }
        public ActionListT PostEditActionList { get; set; }
        public ActionListT ExitActionList { get; set; }
    }

    public class MenuReferenceT : ItemBaseT
    {
        [XmlAttribute] public MenuStyleT Style { get; set; }
        [XmlIgnore] public bool StyleSpecified { get; set; }
        /// <summary>
        /// Has no Specified companion, so Review is always written, as false when it is not set.
        /// </summary>
        [XmlAttribute] public bool Review { get; set; }
    }

    public class ActionT : ItemBaseT
    {
        [XmlAttribute] public ActionClassT Class { get; set; }
        [XmlIgnore] public bool ClassSpecified { get; set; }
    }

    public class PluginT : ItemBaseT
    {
        [XmlAttribute] public string Id { get; set; }
    }

    public class ParameterT : ItemBaseT
    {
        public VariantT Value { get; set; }
        public string Unit { get; set; }
        [XmlAttribute] public bool ReadOnly { get; set; }
        public EnumerationItemListT EnumerationItemList { get; set; }
        public ActionListT PreEditActionList { get; set; }
        public ActionListT PostEditActionList { get; set; }
    }

    /// <summary>A typed value; ItemElementName tells the type of Item.</summary>
    public class VariantT
    {
        /// <summary>
        /// Integer and UnsignedInteger are kept as strings with the xsd integer types, so values
        /// outside the range of long survive a round trip. Because Integer, UnsignedInteger, String
        /// and Duration all map to string, ItemElementName is the only way to know which of them
        /// Item holds.
        /// </summary>
        [XmlElement("Integer", typeof(string), DataType = "integer")]
        [XmlElement("UnsignedInteger", typeof(string), DataType = "nonNegativeInteger")]
        [XmlElement("Float", typeof(float))]
        [XmlElement("Double", typeof(double))]
        [XmlElement("Boolean", typeof(bool))]
        [XmlElement("String", typeof(string))]
        [XmlElement("Time", typeof(DateTime), DataType = "time")]
        [XmlElement("Date", typeof(DateTime), DataType = "date")]
        [XmlElement("DateTime", typeof(DateTime))]
        [XmlElement("Duration", typeof(string), DataType = "duration")]
        [XmlChoiceIdentifier("ItemElementName")]
        public object Item { get; set; }

        /// <summary>
        /// Must be set to match Item before serializing. For example, ItemElementName Float with a
        /// boxed float writes a Float element.
        /// </summary>
        [XmlIgnore] public FdiVariantType ItemElementName { get; set; }
    }

    public class EnumerationItemT
    {
        /// <summary>
        /// Used for both enumeration and bit enumeration lists, so Value carries the unsigned
        /// 64-bit value that the device defines.
        /// </summary>
        public ulong Value { get; set; }
        public string Label { get; set; }
        public string Help { get; set; }
    }

    public class EnumerationItemListT
    {
        [XmlElement("EnumerationItem")] public EnumerationItemT[] EnumerationItem { get; set; }
    }

    public class BitEnumerationItemListT
    {
        [XmlElement("BitEnumerationItem")] public EnumerationItemT[] BitEnumerationItem { get; set; }
    }

    public class StringT
    {
        [XmlAttribute] public uint Length { get; set; }
    }

    public class LabelT
    {
        public string Label { get; set; }
        public string Help { get; set; }
    }

    #endregion

    #region Action requests

    public class ActionRequestT
    {
        /// <summary>
        /// Each request type is distinct, so the runtime type alone picks the element and no choice
        /// identifier is needed.
        /// </summary>
        [XmlElement("UidRequest", typeof(UidRequestT))]
        [XmlElement("AbortRequest", typeof(AbortRequestT))]
        [XmlElement("InfoRequest", typeof(InfoRequestT))]
        [XmlElement("AcknowledgementRequest", typeof(AcknowledgementRequestT))]
        [XmlElement("DelayMessageRequest", typeof(DelayMessageRequestT))]
        [XmlElement("SelectionRequest", typeof(SelectionRequestT))]
        [XmlElement("ParameterInputRequest", typeof(ParameterInputRequestT))]
        [XmlElement("InputRequest", typeof(InputRequestT))]
        public object Item { get; set; }
    }

    /// <summary>
    /// AbortRequestT, InfoRequestT and AcknowledgementRequestT add nothing to this class; only
    /// their element names differ.
    /// </summary>
    public class MessageRequestT
    {
        public string Message { get; set; }
    }

    public class AbortRequestT : MessageRequestT { }

    public class InfoRequestT : MessageRequestT { }

    public class AcknowledgementRequestT : MessageRequestT { }

    public class DelayMessageRequestT : MessageRequestT
    {
        public uint SecondsToWait { get; set; }
    }

    public class OptionListT
    {
        [XmlElement("Option")] public LabelT[] Option { get; set; }
    }

    public class SelectionRequestT
    {
        public string Prompt { get; set; }
        public OptionListT OptionList { get; set; }
    }

    public class ButtonListT
    {
        [XmlElement("Button")] public LabelT[] Button { get; set; }
    }

    public class UidRequestT
    {
        public string UidRef { get; set; }
        public ButtonListT ButtonList { get; set; }
    }

    public class ParameterInputRequestT
    {
        public string Prompt { get; set; }
        public ParameterT Parameter { get; set; }
    }

    public class InputTypeT
    {
        /// <summary>
        /// DateTimeData and NumericData hold enum values that are written as the element text, so
        /// the member names of those enums are part of the XML.
        /// </summary>
        [XmlElement("BitEnumerationItemList", typeof(BitEnumerationItemListT))]
        [XmlElement("EnumerationItemList", typeof(EnumerationItemListT))]
        [XmlElement("DateTimeData", typeof(DateTimeDataT))]
        [XmlElement("NumericData", typeof(NumericDataT))]
        [XmlElement("String", typeof(StringT))]
        public object Item { get; set; }
    }

    public class InputValueT
    {
        public string Label { get; set; }
        public string Help { get; set; }
        public InputTypeT Type { get; set; }
        public VariantT InitialValue { get; set; }
    }

    public class InputRequestT
    {
        public string Prompt { get; set; }
        public InputValueT InputValue { get; set; }
    }

    #endregion

    #region Action responses

    public class ActionResponseT
    {
        /// <summary>
        /// Whether AbortResponse, AcknowledgementResponse, InfoResponse, DelayMessageResponse or
        /// ParameterInputResponse is written depends only on ItemElementName, because all five hold
        /// a ResponseT.
        /// </summary>
        [XmlElement("AbortResponse", typeof(ResponseT))]
        [XmlElement("AcknowledgementResponse", typeof(ResponseT))]
        [XmlElement("InfoResponse", typeof(ResponseT))]
        [XmlElement("DelayMessageResponse", typeof(ResponseT))]
        [XmlElement("SelectionResponse", typeof(SelectionResponseT))]
        [XmlElement("InputResponse", typeof(InputResponseT))]
        [XmlElement("ParameterInputResponse", typeof(ResponseT))]
        [XmlElement("UidResponse", typeof(UidResponseT))]
        [XmlChoiceIdentifier("ItemElementName")]
        public object Item { get; set; }

        [XmlIgnore] public ActionResponseType ItemElementName { get; set; }
    }

    /// <summary>An empty response: the request was answered.</summary>
    public class ResponseT { }

    public class SelectionResponseT
    {
        public ulong SelectedOption { get; set; }
    }

    public class UidResponseT
    {
        public ulong SelectedButton { get; set; }
    }

    public class InputResponseT
    {
        /// <summary>
        /// Carries its own VariantT, so the ItemElementName rule of VariantT applies here as well.
        /// </summary>
        public VariantT InputValue { get; set; }
    }

    #endregion
}
