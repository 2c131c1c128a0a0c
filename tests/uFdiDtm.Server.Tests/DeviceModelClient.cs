/*
 * Client side of the device model service for server tests: Connect opens the service through
 * ServerProcess.Connect and passes an instance as the callback object. The default client has no
 * device, so transactions throw NotSupportedException while cancel and the notification callbacks
 * do nothing. The members are virtual so a test can pass a subclass that answers transactions or
 * records callbacks.
 */
using System;
using System.Collections.Generic;
using uFDI.Infrastructure.Datatypes;
using uFDI.Infrastructure.DeviceAccess;
using uFdiDtm.DataContracts.ActionManagement;
using uFdiDtm.DataContracts.Communication;
using uFdiDtm.DataContracts.UpDownload;
using uFdiDtm.Interfaces;

namespace uFdiDtm.Server.Tests
{
    /// <summary>A device model services client: what the DTM's FdiService is to the server.</summary>
    public class DeviceModelClient : IFdiDeviceModelServiceCallback
    {
        public static IFdiDeviceModelService Connect() => Connect(new DeviceModelClient());

        public static IFdiDeviceModelService Connect(DeviceModelClient client) =>
            ServerProcess.Connect<IFdiDeviceModelService>(client, 6665, "DeviceModelServices");

        /// <summary>
        /// Throws from the Begin call itself, so a transaction sent to the default client fails at
        /// once.
        /// </summary>
        public virtual IAsyncResult BeginTransaction(Guid callIdentifier, List<CSTransactionRequest> requests, AsyncCallback callback, object asyncState) =>
            throw new NotSupportedException("no device");
        public virtual List<CSTransactionResponse> EndTransaction(IAsyncResult asyncResult) => throw new NotSupportedException("no device");
        public virtual void CancelTransaction(Guid callIdentifier) { }
        public virtual void OnDataChangeCallback(SubscriptionId subscriptionId, uDTMList<ChangeNotificationData> values) { }
        public virtual void OnHandleActionRequestCallback(object sender, BuiltinArgs builtinArgs) { }
        public virtual void OnHandleUpDownloadDialogRequestCallback(Guid transactionId, DialogRequest dialogRequest) { }
        public virtual void OnWarningMessageDialogCallback(string messageText, string details) { }
    }
}
