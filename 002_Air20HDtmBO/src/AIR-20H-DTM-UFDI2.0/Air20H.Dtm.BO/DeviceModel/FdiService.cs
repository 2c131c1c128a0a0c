namespace AIR20H.Bo.DTMBO.DeviceModel
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.ServiceModel;
    using System.Threading;
    using System.Threading.Tasks;
    using uDTM.Common;
    using uDTMBase.DeviceDtm;
    using uFDI.Infrastructure.Datatypes;
    using uFDI.Infrastructure.DeviceAccess;
    using uFdiDtm.Common;
    using uFdiDtm.DataContracts;
    using uFdiDtm.DataContracts.ActionManagement;
    using uFdiDtm.DataContracts.Catalog;
    using uFdiDtm.DataContracts.Communication;
    using uFdiDtm.DataContracts.PackageInstanceManagement;
    using uFdiDtm.DataContracts.UpDownload;
    using uFdiDtm.Interfaces;

    /// <summary>The DTM's WCF client of uFdiDtm.Server: its session and device model services, and their callbacks.
    /// Each Begin returns an <see cref="AsyncOperation" /> that carries the call's transaction id for Cancel.</summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public class FdiService : IFdiDeviceModelServiceCallback, ISessionServicesCallback, IDisposable
    {
        #region Fields

        /// <summary>The session services' address.</summary>
        private const string SessionServicesAddress = "net.tcp://localhost:6664/SessionServices";

        /// <summary>The device model services' address.</summary>
        private const string DeviceModelServicesAddress = "net.tcp://localhost:6665/DeviceModelServices";

        /// <summary>The DTM's channel to its device, for the server's transactions.</summary>
        private readonly IDeviceCommunication _Communication;

        /// <summary>The logger.</summary>
        private readonly ILogger _Log;

        /// <summary>The transactions the server cancelled.</summary>
        private readonly HashSet<Guid> _CancelledTransactions = new HashSet<Guid>();

        /// <summary>The session services proxy.</summary>
        private ISessionService _SessionService;

        /// <summary>The device model services proxy.</summary>
        private IFdiDeviceModelService _DeviceModelService;

        /// <summary>The session id the server gave.</summary>
        private Guid _SessionId;

        #endregion

        /// <summary>Initializes a new instance of the <see cref="FdiService" /> class.</summary>
        /// <param name="communication">The DTM's channel to its device.</param>
        /// <param name="log">The logger.</param>
        public FdiService(IDeviceCommunication communication, ILogger log)
        {
            this._Communication = communication;
            this._Log = log;
        }

        #region Events

        /// <summary>Occurs when values of a subscription changed.</summary>
        public event DataChangeCallback DataChanged;

        /// <summary>Occurs when a running action sends a builtin request.</summary>
        public event EventHandler<BuiltinArgs> OnHandleActionRequest;

        /// <summary>Occurs when the server asks to show a warning (message text, details).</summary>
        public event Action<string, string> OnWarningMessageDialog;

        /// <summary>Occurs when the server shuts down.</summary>
        public event Action ServiceShutdown;

        #endregion

        #region Session

        /// <summary>Opens both services and registers a session.</summary>
        /// <param name="clientAppInfo">The client's identity.</param>
        /// <param name="activeSignalInterval">The signal interval asked for; the one granted on return.</param>
        public void Connect(ClientAppInfo clientAppInfo, ref int activeSignalInterval)
        {
            int interval = activeSignalInterval;
            activeSignalInterval = WithoutContext(() => this.Open(clientAppInfo, interval));
        }

        /// <summary>Opens both services and registers a session; returns the signal interval granted.</summary>
        private int Open(ClientAppInfo clientAppInfo, int activeSignalInterval)
        {
            var binding = new NetTcpBinding(SecurityMode.None) { MaxReceivedMessageSize = int.MaxValue, ReceiveTimeout = TimeSpan.MaxValue, SendTimeout = TimeSpan.FromMilliseconds(int.MaxValue) };
            binding.ReaderQuotas.MaxArrayLength = binding.ReaderQuotas.MaxStringContentLength = int.MaxValue;
            var context = new InstanceContext(this);
            this._SessionService = new DuplexChannelFactory<ISessionService>(context, binding, new EndpointAddress(SessionServicesAddress)).CreateChannel();
            this._DeviceModelService = new DuplexChannelFactory<IFdiDeviceModelService>(context, binding, new EndpointAddress(DeviceModelServicesAddress)).CreateChannel();
            this._SessionId = this._SessionService.Register(clientAppInfo, ref activeSignalInterval);
            this._DeviceModelService.Initialize(this._SessionId);
            this._Log.Info(string.Format("FdiService::Connect: session {0}, signal interval {1} ms", this._SessionId, activeSignalInterval));
            return activeSignalInterval;
        }

        /// <summary>Tells the server that the session is alive.</summary>
        public void SignalActiveSession() => WithoutContext(() => { this._SessionService.SignalActiveSession(this._SessionId); return true; });

        /// <summary>Unregisters the session and closes both channels (aborted when the close is not answered in time).</summary>
        public void Dispose()
        {
            try
            {
                if (this._SessionService != null && ((ICommunicationObject)this._SessionService).State == CommunicationState.Opened)
                {
                    WithoutContext(() => { this._SessionService.Unregister(this._SessionId); return true; });
                }
            }
            catch (Exception exception)
            {
                this._Log.Exception("FdiService::Dispose: Unregister failed", exception);
            }

            foreach (var channel in new object[] { this._DeviceModelService, this._SessionService }.OfType<ICommunicationObject>())
            {
                try
                {
                    channel.Close(TimeSpan.FromSeconds(2));
                }
                catch (Exception exception)
                {
                    this._Log.Exception("FdiService::Dispose: close failed", exception);
                    channel.Abort();
                }
            }
        }

        #endregion

        #region Catalog and package instance

        /// <summary>Gets the catalog items of a package repository.</summary>
        public IEnumerable<CatalogItem> GetCatalogs(string repositoryPath) =>
            this._DeviceModelService.EndGetCatalogs(Inner(this.Begin((id, cb) => this._DeviceModelService.BeginGetCatalogs(this._SessionId, repositoryPath, cb, null), null, null)));

        /// <summary>Loads a package instance; the server reaches the device through this client's callbacks.</summary>
        public PackageInstanceInfo LoadPackageInstance(LoadPackageInfo loadPackageInfo) =>
            this._DeviceModelService.EndLoadPackageInstance(Inner(this.Begin((id, cb) => this._DeviceModelService.BeginLoadPackageInstance(this._SessionId, loadPackageInfo, cb, null), null, null)));

        /// <summary>Unloads a package instance; false when the server did not answer in time (ending the session unloads it too).</summary>
        public bool UnloadPackageInstance(string instanceId, TimeSpan timeout)
        {
            var operation = this.Begin((id, cb) => this._DeviceModelService.BeginUnloadPackageInstance(this._SessionId, instanceId, cb, null), null, null);
            if (!operation.AsyncWaitHandle.WaitOne(timeout))
            {
                return false;
            }

            this._DeviceModelService.EndUnloadPackageInstance(Inner(operation));
            return true;
        }

        /// <summary>Begins to get a UIP of a package (the server's GetUipStream).</summary>
        public IAsyncResult BeginGetUipPackageStream(Guid uuid, string packageId, string packagePath, AsyncCallback callback, object asyncState) =>
            this.Begin((id, cb) => this._DeviceModelService.BeginGetUipStream(this._SessionId, uuid, packageId, packagePath, cb, null), callback, asyncState);

        /// <summary>Ends getting a UIP of a package.</summary>
        public UipDownloadResult EndGetUipPackageStream(IAsyncResult asyncResult) => this._DeviceModelService.EndGetUipStream(Inner(asyncResult));

        #endregion

        #region Device model

        /// <summary>Cancels a call begun here: marks it cancelled and asks the server to cancel its transaction.</summary>
        /// <param name="instanceId">The package instance id.</param>
        /// <param name="operation">The call's async result.</param>
        public void Cancel(string instanceId, IAsyncResult operation)
        {
            var asyncOperation = (AsyncOperation)operation;
            asyncOperation.Cancel();
            WithoutContext(() => { this._DeviceModelService.Cancel(instanceId, asyncOperation.TransactionId); return true; });
        }

        public IAsyncResult BeginBrowse(string instanceId, EditContextReference editContext, NodeSpecifier node, AsyncCallback callback, object asyncState) =>
            this.Begin((id, cb) => this._DeviceModelService.BeginBrowse(this._SessionId, instanceId, editContext, node, id, cb, null), callback, asyncState);

        public uDTMList<BrowseResult> EndBrowse(IAsyncResult asyncResult) => this._DeviceModelService.EndBrowse(Inner(asyncResult));

        public IAsyncResult BeginRead(string instanceId, EditContextReference editContext, uDTMList<ReadSpecifier> attributes, bool returnInnerErrorInfo, uint maxAge, AsyncCallback callback, object asyncState) =>
            this.Begin((id, cb) => this._DeviceModelService.BeginRead(this._SessionId, instanceId, editContext, attributes, returnInnerErrorInfo, maxAge, id, cb, null), callback, asyncState);

        public uDTMList<ReadResult> EndRead(IAsyncResult asyncResult) => this._DeviceModelService.EndRead(Inner(asyncResult));

        public IAsyncResult BeginWrite(string instanceId, EditContextReference editContext, uDTMList<WriteSpecifier> variables, bool returnInnerErrorInfo, AsyncCallback callback, object asyncState) =>
            this.Begin((id, cb) => this._DeviceModelService.BeginWrite(this._SessionId, instanceId, editContext, variables, returnInnerErrorInfo, id, cb, null), callback, asyncState);

        public uDTMList<WriteResult> EndWrite(IAsyncResult asyncResult) => this._DeviceModelService.EndWrite(Inner(asyncResult));

        public IAsyncResult BeginCreateSubscription(string instanceId, EditContextReference editContext, uint requestedUpdateRate, AsyncCallback callback, object asyncState) =>
            this.Begin((id, cb) => this._DeviceModelService.BeginCreateSubscription(this._SessionId, instanceId, editContext, requestedUpdateRate, cb, null), callback, asyncState);

        public SubscriptionData EndCreateSubscription(IAsyncResult asyncResult) => this._DeviceModelService.EndCreateSubscription(Inner(asyncResult));

        public IAsyncResult BeginDeleteSubscription(string instanceId, SubscriptionId subscriptionId, AsyncCallback callback, object asyncState) =>
            this.Begin((id, cb) => this._DeviceModelService.BeginDeleteSubscription(this._SessionId, instanceId, subscriptionId, cb, null), callback, asyncState);

        public void EndDeleteSubscription(IAsyncResult asyncResult) => this._DeviceModelService.EndDeleteSubscription(Inner(asyncResult));

        public IAsyncResult BeginSubscribe(string instanceId, SubscriptionId subscriptionId, uDTMList<MonitoredItemSpecifier> items, bool returnInnerErrorInfo, AsyncCallback callback, object asyncState) =>
            this.Begin((id, cb) => this._DeviceModelService.BeginSubscribe(this._SessionId, instanceId, subscriptionId, items, returnInnerErrorInfo, cb, null), callback, asyncState);

        public uDTMList<SubscribeResult> EndSubscribe(IAsyncResult asyncResult) => this._DeviceModelService.EndSubscribe(Inner(asyncResult));

        public IAsyncResult BeginUnsubscribe(string instanceId, SubscriptionId subscriptionId, uDTMList<MonitoredItemId> itemIds, AsyncCallback callback, object asyncState) =>
            this.Begin((id, cb) => this._DeviceModelService.BeginUnsubscribe(this._SessionId, instanceId, subscriptionId, itemIds, cb, null), callback, asyncState);

        public uDTMList<UnsubscribeResult> EndUnsubscribe(IAsyncResult asyncResult) => this._DeviceModelService.EndUnsubscribe(Inner(asyncResult));

        public IAsyncResult BeginCreateEditContext(string instanceId, EditContextReference parentEditContext, AsyncCallback callback, object asyncState) =>
            this.Begin((id, cb) => this._DeviceModelService.BeginCreateEditContext(this._SessionId, instanceId, parentEditContext, cb, null), callback, asyncState);

        public EditContextReference EndCreateEditContext(IAsyncResult asyncResult) => this._DeviceModelService.EndCreateEditContext(Inner(asyncResult));

        public IAsyncResult BeginCloseEditContext(string instanceId, EditContextReference editContext, AsyncCallback callback, object asyncState) =>
            this.Begin((id, cb) => this._DeviceModelService.BeginCloseEditContext(this._SessionId, instanceId, editContext, cb, null), callback, asyncState);

        public void EndCloseEditContext(IAsyncResult asyncResult) => this._DeviceModelService.EndCloseEditContext(Inner(asyncResult));

        public IAsyncResult BeginCommitEditContext(string instanceId, EditContextReference editContext, bool applyChanges, AsyncCallback callback, object asyncState) =>
            this.Begin((id, cb) => this._DeviceModelService.BeginCommitEditContext(this._SessionId, instanceId, editContext, applyChanges, cb, null), callback, asyncState);

        public CommitResult EndCommitEditContext(IAsyncResult asyncResult) => this._DeviceModelService.EndCommitEditContext(Inner(asyncResult));

        public IAsyncResult BeginInitLock(string instanceId, NodeSpecifier node, string context, AsyncCallback callback, object asyncState) =>
            this.Begin((id, cb) => this._DeviceModelService.BeginInitLock(this._SessionId, instanceId, node, context, cb, null), callback, asyncState);

        public void EndInitLock(IAsyncResult asyncResult) => this._DeviceModelService.EndInitLock(Inner(asyncResult));

        public IAsyncResult BeginExitLock(string instanceId, NodeSpecifier node, AsyncCallback callback, object asyncState) =>
            this.Begin((id, cb) => this._DeviceModelService.BeginExitLock(this._SessionId, instanceId, node, cb, null), callback, asyncState);

        public void EndExitLock(IAsyncResult asyncResult) => this._DeviceModelService.EndExitLock(Inner(asyncResult));

        public IAsyncResult BeginInitDirectAccess(string instanceId, string context, AsyncCallback callback, object asyncState) =>
            this.Begin((id, cb) => this._DeviceModelService.BeginInitDirectAccess(this._SessionId, instanceId, context, cb, null), callback, asyncState);

        public void EndInitDirectAccess(IAsyncResult asyncResult) => this._DeviceModelService.EndInitDirectAccess(Inner(asyncResult));

        public IAsyncResult BeginExitDirectAccess(string instanceId, bool invalidateCache, AsyncCallback callback, object asyncState) =>
            this.Begin((id, cb) => this._DeviceModelService.BeginExitDirectAccess(this._SessionId, instanceId, invalidateCache, cb, null), callback, asyncState);

        public void EndExitDirectAccess(IAsyncResult asyncResult) => this._DeviceModelService.EndExitDirectAccess(Inner(asyncResult));

        public IAsyncResult BeginTransfer(string instanceId, string sendData, AsyncCallback callback, object asyncState) =>
            this.Begin((id, cb) => this._DeviceModelService.BeginTransfer(this._SessionId, instanceId, sendData, cb, null), callback, asyncState);

        public string EndTransfer(IAsyncResult asyncResult) => this._DeviceModelService.EndTransfer(Inner(asyncResult));

        public IAsyncResult BeginInvokeAction(string instanceId, EditContextReference editContext, Guid invokeActionId, NodeSpecifier node, AsyncCallback callback, object asyncState) =>
            this.Begin((id, cb) => this._DeviceModelService.BeginInvokeAction(this._SessionId, instanceId, editContext, id, node, cb, null), callback, asyncState, null, invokeActionId);

        public DataValue EndInvokeAction(IAsyncResult asyncResult) => this._DeviceModelService.EndInvokeAction(Inner(asyncResult));

        /// <summary>Answers a builtin request of a running action.</summary>
        public void SendActionResponse(string instanceId, Guid transactionId, ActionResponseInfo response) =>
            WithoutContext(() => { this._DeviceModelService.SendActionResponse(this._SessionId, instanceId, transactionId, response); return true; });

        public IAsyncResult BeginGetParameter(string instanceId, EditContextReference editContext, ParameterFilter filter, AsyncCallback callback, object asyncState) =>
            this.Begin((id, cb) => this._DeviceModelService.BeginGetParameter(this._SessionId, instanceId, editContext, filter, cb, null), callback, asyncState);

        public IEnumerable<FdiParameter> EndGetParameter(IAsyncResult asyncResult) => this._DeviceModelService.EndGetParameter(Inner(asyncResult));

        /// <summary>Begins to set parameters of the offline dataset; the user data stays with the call until its End.</summary>
        public IAsyncResult BeginSetParameter(string instanceId, IEnumerable<FdiParameter> parameters, AsyncCallback callback, object asyncState, object userData) =>
            this.Begin((id, cb) => this._DeviceModelService.BeginSetParameter(this._SessionId, instanceId, parameters, cb, null), callback, asyncState, userData);

        public IEnumerable<SetParameterResult> EndSetParameter(IAsyncResult asyncResult) => this._DeviceModelService.EndSetParameter(Inner(asyncResult));

        public IAsyncResult BeginEnableCommunication(string instanceId, AsyncCallback callback, object asyncState) =>
            this.Begin((id, cb) => this._DeviceModelService.BeginEnableCommunication(this._SessionId, instanceId, cb, null), callback, asyncState);

        public bool EndEnableCommunication(IAsyncResult asyncResult) => this._DeviceModelService.EndEnableCommunication(Inner(asyncResult));

        public IAsyncResult BeginDisableCommunication(string instanceId, DisableReason reason, AsyncCallback callback, object asyncState) =>
            this.Begin((id, cb) => this._DeviceModelService.BeginDisableCommunication(this._SessionId, instanceId, reason, cb, null), callback, asyncState);

        public bool EndDisableCommunication(IAsyncResult asyncResult) => this._DeviceModelService.EndDisableCommunication(Inner(asyncResult));

        #endregion

        #region Callbacks of the server

        /// <summary>Sends the server's HART command frames through the DTM's channel, on a worker.</summary>
        public IAsyncResult BeginTransaction(Guid callIdentifier, List<CSTransactionRequest> requests, AsyncCallback callback, object asyncState)
        {
            var task = Task.Factory.StartNew(state => this.Transact(callIdentifier, requests), asyncState);
            if (callback != null)
            {
                task.ContinueWith(done => callback(done));
            }

            return task;
        }

        /// <summary>Returns the device's answers.</summary>
        public List<CSTransactionResponse> EndTransaction(IAsyncResult asyncResult) => ((Task<List<CSTransactionResponse>>)asyncResult).GetAwaiter().GetResult();

        /// <summary>Stops a transaction before its next command frame.</summary>
        public void CancelTransaction(Guid callIdentifier)
        {
            lock (this._CancelledTransactions)
            {
                this._CancelledTransactions.Add(callIdentifier);
            }
        }

        public void OnDataChangeCallback(SubscriptionId subscriptionId, uDTMList<ChangeNotificationData> values) => this.DataChanged?.Invoke(subscriptionId, values);

        public void OnHandleActionRequestCallback(object sender, BuiltinArgs builtinArgs) => this.OnHandleActionRequest?.Invoke(this, builtinArgs);

        /// <summary>The DTM runs no upload or download: a dialog request of one is logged.</summary>
        public void OnHandleUpDownloadDialogRequestCallback(Guid transactionId, DialogRequest dialogRequest) =>
            this._Log.Error(string.Format("FdiService: up/download dialog request {0} without an up/download: {1}", transactionId, dialogRequest?.Message));

        public void OnWarningMessageDialogCallback(string messageText, string details) => this.OnWarningMessageDialog?.Invoke(messageText, details);

        public void OnServiceShutdown() => this.ServiceShutdown?.Invoke();

        #endregion

        #region Local methods

        /// <summary>Gets the WCF result of a call begun here.</summary>
        private static IAsyncResult Inner(IAsyncResult asyncResult) => ((AsyncOperation)asyncResult).InnerResult;

        /// <summary>Begins a service call under a transaction id (a new one unless given); the caller's callback gets the <see cref="AsyncOperation" />.</summary>
        private IAsyncResult Begin(Func<Guid, AsyncCallback, IAsyncResult> begin, AsyncCallback callback, object asyncState, object userData = null, Guid? transactionId = null)
        {
            var operation = new AsyncOperation(transactionId ?? Guid.NewGuid(), asyncState) { UserData = userData };
            operation.InnerResult = WithoutContext(() => begin(operation.TransactionId, result =>
            {
                operation.InnerResult = result;
                callback?.Invoke(operation);
            }));
            return operation;
        }

        /// <summary>Runs a call outside the caller's synchronization context (a UI thread's), so that WCF completes it on its own threads.</summary>
        private static T WithoutContext<T>(Func<T> call)
        {
            var context = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(null);
            try
            {
                return call();
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(context);
            }
        }

        /// <summary>Sends each request to the device until the transaction is cancelled.</summary>
        private List<CSTransactionResponse> Transact(Guid callIdentifier, List<CSTransactionRequest> requests)
        {
            var responses = new List<CSTransactionResponse>();
            foreach (var request in requests)
            {
                lock (this._CancelledTransactions)
                {
                    if (this._CancelledTransactions.Remove(callIdentifier))
                    {
                        break;
                    }
                }

                byte responseCode;
                byte[] data = this._Communication.Transaction(request.CommandNumber, request.Data, out responseCode);
                responses.Add(new CSTransactionResponse { CommandNumber = request.CommandNumber, ResponseCode = responseCode, Data = data });
            }

            return responses;
        }

        #endregion
    }
}
