// Stand-in for the FDI infrastructure API (uFDI.Infrastructure.dll): the device access data types
// that cross the device model service. Called members only; the classes are partial so that each
// part of the program can state the members it reads in its own stub file.
using System;
using System.Runtime.Serialization;

namespace uFDI.Infrastructure.DeviceAccess
{
    public enum AttributeType { Value, Label, Help, Unit, Access, DataType }

    public enum DataType { Unknown, Boolean, Integer, Unsigned, Float, Double, String, DateTime, Enumerated, BitEnumerated }

    public enum StatusCode
    {
        Good, Bad, GoodLocalOverride, GoodEdited, GoodPostActionFailed, GoodDependentValueChanged, UncertainInitialValue,
        BadOutOfRange, BadKeyboardEntryMode, BadDeviceNotCommissioned, BadCommunicationError, BadInvalidNode,
        UnableToDownloadObject, OperationCancelled, MethodCallAborted,
        CommandExecuted, CommandExecutionFailed,
        UIC_E_ABORT_BY_USER, UIC_E_CANCELLED, UIC_E_INTERUPTED, UIC_E_NECESSARY_DEVICE_TYPE_UNKNOWN, UIC_E_NOT_IMPLEMENTED, UIC_E_OUT_OF_MEMORY,
        Success = Good, UIC_E_SUCCESS = Good, NONE = Good
    }

    /// <summary>Addresses a node of the device model by its path; online (device) or offline (dataset).</summary>
    [DataContract]
    public partial class NodeSpecifier
    {
        public NodeSpecifier(string nodePath, bool online)
        {
            this.NodePath = nodePath;
            this.Online = online;
        }

        [DataMember] public string NodePath { get; set; }
        [DataMember] public bool Online { get; set; }

        public override string ToString() => this.NodePath;
    }

    /// <summary>The edit context a request runs in; the online and offline parameters have their own ids.</summary>
    [DataContract]
    public partial class EditContextReference
    {
        public static readonly EditContextReference OnlineParameters = new EditContextReference(Guid.Empty);
        public static readonly EditContextReference OfflineParameters = new EditContextReference(new Guid("00000000-0000-0000-0000-000000000001"));

        public EditContextReference(Guid id)
        {
            this.Id = id;
        }

        [DataMember] public Guid Id { get; set; }

        public override bool Equals(object obj) => obj is EditContextReference other && other.Id == this.Id;
        public override int GetHashCode() => this.Id.GetHashCode();
    }

    [DataContract]
    public partial class SubscriptionId
    {
        [DataMember] public Guid Id { get; set; }
        [DataMember] public uint RevisedUpdateRate { get; set; }

        public override bool Equals(object obj) => obj is SubscriptionId other && other.Id == this.Id;
        public override int GetHashCode() => this.Id.GetHashCode();
    }

    [DataContract]
    public partial class MonitoredItemId
    {
        [DataMember] public uint Id { get; set; }

        public override bool Equals(object obj) => obj is MonitoredItemId other && other.Id == this.Id;
        public override int GetHashCode() => (int)this.Id;
    }

    [DataContract]
    public partial class DataValue
    {
        [DataMember] public object Value { get; set; }
        [DataMember] public DataType DataType { get; set; }
        [DataMember] public DateTime SourceTimestamp { get; set; }
    }

    [DataContract]
    public partial class ReadSpecifier
    {
        public ReadSpecifier(NodeSpecifier node, AttributeType attribute)
        {
            this.Node = node;
            this.Attribute = attribute;
        }

        [DataMember] public NodeSpecifier Node { get; set; }
        [DataMember] public AttributeType Attribute { get; set; }
    }

    [DataContract]
    public partial class WriteSpecifier
    {
        public WriteSpecifier(NodeSpecifier node, DataValue value)
        {
            this.Node = node;
            this.Value = value;
        }

        [DataMember] public NodeSpecifier Node { get; set; }
        [DataMember] public DataValue Value { get; set; }
    }

    [DataContract]
    public partial class MonitoredItemSpecifier
    {
        public MonitoredItemSpecifier(NodeSpecifier node, AttributeType attribute, uint clientHandle, uint samplingInterval)
        {
            this.Node = node;
            this.Attribute = attribute;
            this.ClientHandle = clientHandle;
            this.SamplingInterval = samplingInterval;
        }

        [DataMember] public NodeSpecifier Node { get; set; }
        [DataMember] public AttributeType Attribute { get; set; }
        [DataMember] public uint ClientHandle { get; set; }
        [DataMember] public uint SamplingInterval { get; set; }
    }

    [DataContract]
    public partial class BrowseResult
    {
        [DataMember] public NodeSpecifier Node { get; set; }
        [DataMember] public string Label { get; set; }
        [DataMember] public string NodeClass { get; set; }
        [DataMember] public bool HasChildren { get; set; }
    }

    [DataContract]
    public partial class ReadResult
    {
        [DataMember] public DataValue Value { get; set; }
        [DataMember] public StatusCode StatusCode { get; set; }
        [DataMember] public string ErrorInfo { get; set; }
    }

    [DataContract]
    public partial class WriteResult
    {
        [DataMember] public StatusCode StatusCode { get; set; }
        [DataMember] public string ErrorInfo { get; set; }
    }

    [DataContract]
    public partial class SubscribeResult
    {
        [DataMember] public MonitoredItemId MonitoredItemId { get; set; }
        [DataMember] public StatusCode ResultCode { get; set; }
    }

    [DataContract]
    public partial class UnsubscribeResult
    {
        [DataMember] public StatusCode ResultCode { get; set; }
    }

    [DataContract]
    public partial class ChangeNotificationData
    {
        [DataMember] public uint ClientHandle { get; set; }
        [DataMember] public DataValue Value { get; set; }
        [DataMember] public StatusCode StatusCode { get; set; }
    }
}
