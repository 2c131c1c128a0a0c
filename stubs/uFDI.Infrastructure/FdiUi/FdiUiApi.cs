// Stand-in for the FDI infrastructure API (uFDI.Infrastructure.dll): the interfaces, enums and exceptions
// that the Fdi.Ui engine (005_Services) calls. The host (AIR20H.Ui) implements IDeviceModel, IEditContext and ITrace.
using System;
using System.Runtime.Serialization;
using uFDI.Infrastructure.Datatypes;
using uFDI.Infrastructure.Frame;

namespace uFDI.Infrastructure
{
    [Serializable]
    public class FdiInvalidArgumentsException : FdiException
    {
        public FdiInvalidArgumentsException(string message) : base(message) { }
        protected FdiInvalidArgumentsException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}

namespace uFDI.Infrastructure.Diag
{
    [Serializable]
    public class FdiAlreadyOpenedModalException : FdiException
    {
        public FdiAlreadyOpenedModalException(string message) : base(message) { }
        protected FdiAlreadyOpenedModalException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public class FdiAlreadyOpenedNonModalException : FdiException
    {
        public FdiAlreadyOpenedNonModalException(string message) : base(message) { }
        protected FdiAlreadyOpenedNonModalException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}

namespace uFDI.Infrastructure.Dtm.Ui
{
    /// <summary>The data a UI works on: the offline dataset or the device.</summary>
    public enum Context { Offline, Online, DEVICE = Offline }

    /// <summary>Identifies one running UIP.</summary>
    public sealed class InvokeId
    {
        public Guid Id { get; } = Guid.NewGuid();
    }
}

namespace uFDI.Infrastructure.Frame
{
    public interface ITrace
    {
        void TraceEvent(TraceEventTypes eventType, string source, string message);
    }

    public delegate void ActionButtonDelegate(bool enabled);

    /// <summary>Gives a nested edit context for a window that commits on its own (OK/Apply/Cancel).</summary>
    public delegate IEditContext EditContextProvider(IEditContext parentEditContext);

    /// <summary>An edit context of the device model: the requests made through its DeviceModel see its values.</summary>
    public interface IEditContext
    {
        DeviceAccess.IDeviceModel DeviceModel { get; }
        event ActionButtonDelegate ActionEnabled;
        IAsyncResult BeginCommit(AsyncCallback callback, object asyncState);
        void EndCommit(IAsyncResult asyncResult);
        IAsyncResult BeginRevert(AsyncCallback callback, object asyncState);
        void EndRevert(IAsyncResult asyncResult);
    }

    public interface IUserSettings
    {
    }

    public sealed class HostProperty
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }
}

namespace uFDI.Infrastructure.DeviceAccess
{
    /// <summary>A builtin request of a running action reaches the UI; the UI answers through sendResponse.</summary>
    public delegate void ActionRequestHandler(string actionRequestUid, Action<string> sendResponse);

    /// <summary>The device model as the UI engine sees it (one edit context).</summary>
    public interface IDeviceModel
    {
        IAsyncResult BeginCreateSubscription(uint requestedUpdateRate, Action<SubscriptionId, uDTMList<ChangeNotificationData>> dataChangeCallback, AsyncCallback callback, object asyncState);
        SubscriptionId EndCreateSubscription(IAsyncResult asyncResult);
        IAsyncResult BeginDeleteSubscription(SubscriptionId subscriptionId, AsyncCallback callback, object asyncState);
        void EndDeleteSubscription(IAsyncResult asyncResult);
        IAsyncResult BeginSubscribe(SubscriptionId subscriptionId, uDTMList<MonitoredItemSpecifier> monitoredItemsToAdd, bool returnInnerErrorInfo, AsyncCallback callback, object asyncState);
        uDTMList<SubscribeResult> EndSubscribe(IAsyncResult asyncResult);
        IAsyncResult BeginUnsubscribe(SubscriptionId subscriptionId, uDTMList<MonitoredItemId> monitoredItemIds, AsyncCallback callback, object asyncState);
        uDTMList<UnsubscribeResult> EndUnsubscribe(IAsyncResult asyncResult);
        IAsyncResult BeginRead(uDTMList<ReadSpecifier> attributesToRead, bool returnInnerErrorInfo, uint maxAge, AsyncCallback callback, object asyncState);
        uDTMList<ReadResult> EndRead(IAsyncResult asyncResult);
        IAsyncResult BeginWrite(uDTMList<WriteSpecifier> variablesToWrite, bool returnInnerErrorInfo, AsyncCallback callback, object asyncState);
        uDTMList<WriteResult> EndWrite(IAsyncResult asyncResult);
        IAsyncResult BeginInvokeAction(NodeSpecifier node, ActionRequestHandler actionRequestHandler, AsyncCallback callback, object asyncState);
        DataValue EndInvokeAction(IAsyncResult asyncResult);
        void CancelInvokeAction(IAsyncResult asyncResult);
    }

    /// <summary>What a UIP gets to reach the device.</summary>
    public interface IDeviceAccess
    {
        IDeviceModel DeviceModel { get; }
        object AccessControl { get; }
    }
}
