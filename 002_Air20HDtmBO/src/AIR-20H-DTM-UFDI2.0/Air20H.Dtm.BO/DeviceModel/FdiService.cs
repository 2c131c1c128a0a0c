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
    /// Each Begin returns an <see cref="AsyncOperation" /> that carries the call's transaction id for Cancel.
    /// Mono's duplex channel hands replies to the calls waiting in the order they were sent: the device model calls
    /// are queued and sent one at a time, each when the one before is answered, and the session calls are sent one at a time.
    /// Mono's session channel takes no message while a call on it waits: the one-way Cancel and SendActionResponse, which
    /// such a call waits for, go at once through a second device model channel.</summary>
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

        /// <summary>The device model services proxy for Cancel and SendActionResponse.</summary>
        private IFdiDeviceModelService _ResponseService;

        /// <summary>The session id the server gave.</summary>
        private Guid _SessionId;

        /// <summary>The device model call waiting for its reply, then those waiting to be sent.</summary>
        private readonly Queue<Action> _Calls = new Queue<Action>();

        /// <summary>Held by the session call in progress.</summary>
        private readonly object _SessionLock = new object();

        /// <summary>The channel factories of the proxies, closed with them.</summary>
        private readonly List<ICommunicationObject> _ChannelFactories = new List<ICommunicationObject>();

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
            // A lambda cannot capture a ref parameter, so the requested interval is copied into a
            // local and the granted one is assigned back after the call.
            int interval = activeSignalInterval;
            // Opened outside the caller's synchronization context, so a call made from a UI thread
            // does not wait for replies that WCF would post back to that same thread.
            activeSignalInterval = WithoutContext(() => this.Open(clientAppInfo, interval));
        }

        /// <summary>Opens both services and registers a session; returns the signal interval granted.</summary>
        private int Open(ClientAppInfo clientAppInfo, int activeSignalInterval)
        {
            var binding = ClientBinding.Create();
            var context = new InstanceContext(this);
            // Every factory shares one instance context, so the callbacks of all three channels
            // reach this instance.
            this._SessionService = this.Kept(new DuplexChannelFactory<ISessionService>(context, binding, new EndpointAddress(SessionServicesAddress))).CreateChannel();
            this._DeviceModelService = this.Kept(new DuplexChannelFactory<IFdiDeviceModelService>(context, binding, new EndpointAddress(DeviceModelServicesAddress))).CreateChannel();
            // Register must come first: every later call carries the session id it returns, and
            // each device model channel is bound to that session by Initialize.
            this._SessionId = this._SessionService.Register(clientAppInfo, ref activeSignalInterval);
            this._DeviceModelService.Initialize(this._SessionId);
            // A separate channel for Cancel and SendActionResponse, so they are not held behind a
            // device model call that is waiting for its reply.
            this._ResponseService = this.Kept(new DuplexChannelFactory<IFdiDeviceModelService>(context, binding, new EndpointAddress(DeviceModelServicesAddress))).CreateChannel();
            this._ResponseService.Initialize(this._SessionId);
            this._Log.Info(string.Format("FdiService::Connect: session {0}, signal interval {1} ms", this._SessionId, activeSignalInterval));
            return activeSignalInterval;
        }

        /// <summary>Tells the server that the session is alive.</summary>
        public void SignalActiveSession() => this.SessionCall(() => this._SessionService.SignalActiveSession(this._SessionId));

        /// <summary>Unregisters the session and closes the channels, then their factories (aborted when the close is not answered in time).</summary>
        public void Dispose()
        {
            try
            {
                // Unregister is sent only over an open session channel. A channel that failed or
                // never opened goes straight to close or abort.
                if (this._SessionService != null && ((ICommunicationObject)this._SessionService).State == CommunicationState.Opened)
                {
                    this.SessionCall(() => this._SessionService.Unregister(this._SessionId));
                }
            }
            catch (Exception exception)
            {
                this._Log.Exception("FdiService::Dispose: Unregister failed", exception);
            }

            // The channels are closed first, then their factories. OfType skips the proxies that
            // are still null, which happens when Open failed before creating them.
            foreach (var channel in new object[] { this._ResponseService, this._DeviceModelService, this._SessionService }.OfType<ICommunicationObject>().Concat(this._ChannelFactories))
            {
                try
                {
                    // The timeout keeps Dispose from hanging on a server that does not answer.
                    channel.Close(TimeSpan.FromSeconds(2));
                }
                catch (Exception exception)
                {
                    this._Log.Exception("FdiService::Dispose: close failed", exception);
                    // Abort releases the channel without waiting. A faulted channel cannot be
                    // closed.
                    channel.Abort();
                }
            }
        }

        #endregion

        #region Catalog and package instance

        /// <summary>Gets the catalog items of a package repository.</summary>
        public IEnumerable<CatalogItem> GetCatalogs(string repositoryPath) =>
            Result<IEnumerable<CatalogItem>>(this.Begin((id, cb) => this._DeviceModelService.BeginGetCatalogs(this._SessionId, repositoryPath, cb, null), r => this._DeviceModelService.EndGetCatalogs(r), null, null));

        /// <summary>Loads a package instance; the server reaches the device through this client's callbacks.</summary>
        public PackageInstanceInfo LoadPackageInstance(LoadPackageInfo loadPackageInfo) =>
            Result<PackageInstanceInfo>(this.Begin((id, cb) => this._DeviceModelService.BeginLoadPackageInstance(this._SessionId, loadPackageInfo, cb, null), r => this._DeviceModelService.EndLoadPackageInstance(r), null, null));

        /// <summary>Unloads a package instance; false when the server did not answer in time (ending the session unloads it too).</summary>
        public bool UnloadPackageInstance(string instanceId, TimeSpan timeout)
        {
            // A call that is not answered in time stays at the head of the queue, so later device
            // model calls wait until its reply arrives.
            var operation = this.Begin((id, cb) => this._DeviceModelService.BeginUnloadPackageInstance(this._SessionId, instanceId, cb, null), r => this._DeviceModelService.EndUnloadPackageInstance(r), null, null);
            if (!operation.AsyncWaitHandle.WaitOne(timeout))
            {
                return false;
            }

            // This rethrows a fault of the unload.
            Result<object>(operation);
            return true;
        }

        /// <summary>Begins to get a UIP of a package (the server's GetUipStream).</summary>
        public IAsyncResult BeginGetUipPackageStream(Guid uuid, string packageId, string packagePath, AsyncCallback callback, object asyncState) =>
            this.Begin((id, cb) => this._DeviceModelService.BeginGetUipStream(this._SessionId, uuid, packageId, packagePath, cb, null), r => this._DeviceModelService.EndGetUipStream(r), callback, asyncState);

        /// <summary>Ends getting a UIP of a package.</summary>
        public UipDownloadResult EndGetUipPackageStream(IAsyncResult asyncResult) => Result<UipDownloadResult>(asyncResult);

        #endregion

        #region Device model

        /// <summary>Cancels a call begun here: marks it cancelled and asks the server to cancel its transaction.</summary>
        /// <param name="instanceId">The package instance id.</param>
        /// <param name="operation">The call's async result.</param>
        public void Cancel(string instanceId, IAsyncResult operation)
        {
            // The operation must come from a Begin of this class, or the cast throws.
            var asyncOperation = (AsyncOperation)operation;
            // The operation is marked cancelled locally before the server is told.
            asyncOperation.Cancel();
            // This goes through the response channel, not the queue, so it reaches the server
            // while the call it cancels is still waiting.
            WithoutContext(() => { this._ResponseService.Cancel(instanceId, asyncOperation.TransactionId); return true; });
        }

        /// <summary>
        /// The operation's transaction id goes to the server with the call, which is what lets
        /// Cancel name it.
        /// </summary>
        public IAsyncResult BeginBrowse(string instanceId, EditContextReference editContext, NodeSpecifier node, AsyncCallback callback, object asyncState) =>
            this.Begin((id, cb) => this._DeviceModelService.BeginBrowse(this._SessionId, instanceId, editContext, node, id, cb, null), r => this._DeviceModelService.EndBrowse(r), callback, asyncState);

        public uDTMList<BrowseResult> EndBrowse(IAsyncResult asyncResult) => Result<uDTMList<BrowseResult>>(asyncResult);

        public IAsyncResult BeginRead(string instanceId, EditContextReference editContext, uDTMList<ReadSpecifier> attributes, bool returnInnerErrorInfo, uint maxAge, AsyncCallback callback, object asyncState) =>
            this.Begin((id, cb) => this._DeviceModelService.BeginRead(this._SessionId, instanceId, editContext, attributes, returnInnerErrorInfo, maxAge, id, cb, null), r => this._DeviceModelService.EndRead(r), callback, asyncState);

        public uDTMList<ReadResult> EndRead(IAsyncResult asyncResult) => Result<uDTMList<ReadResult>>(asyncResult);

        public IAsyncResult BeginWrite(string instanceId, EditContextReference editContext, uDTMList<WriteSpecifier> variables, bool returnInnerErrorInfo, AsyncCallback callback, object asyncState) =>
            this.Begin((id, cb) => this._DeviceModelService.BeginWrite(this._SessionId, instanceId, editContext, variables, returnInnerErrorInfo, id, cb, null), r => this._DeviceModelService.EndWrite(r), callback, asyncState);

        public uDTMList<WriteResult> EndWrite(IAsyncResult asyncResult) => Result<uDTMList<WriteResult>>(asyncResult);

        public IAsyncResult BeginCreateSubscription(string instanceId, EditContextReference editContext, uint requestedUpdateRate, AsyncCallback callback, object asyncState) =>
            this.Begin((id, cb) => this._DeviceModelService.BeginCreateSubscription(this._SessionId, instanceId, editContext, requestedUpdateRate, cb, null), r => this._DeviceModelService.EndCreateSubscription(r), callback, asyncState);

        public SubscriptionData EndCreateSubscription(IAsyncResult asyncResult) => Result<SubscriptionData>(asyncResult);

        public IAsyncResult BeginDeleteSubscription(string instanceId, SubscriptionId subscriptionId, AsyncCallback callback, object asyncState) =>
            this.Begin((id, cb) => this._DeviceModelService.BeginDeleteSubscription(this._SessionId, instanceId, subscriptionId, cb, null), r => this._DeviceModelService.EndDeleteSubscription(r), callback, asyncState);

        public void EndDeleteSubscription(IAsyncResult asyncResult) => Result<object>(asyncResult);

        public IAsyncResult BeginSubscribe(string instanceId, SubscriptionId subscriptionId, uDTMList<MonitoredItemSpecifier> items, bool returnInnerErrorInfo, AsyncCallback callback, object asyncState) =>
            this.Begin((id, cb) => this._DeviceModelService.BeginSubscribe(this._SessionId, instanceId, subscriptionId, items, returnInnerErrorInfo, cb, null), r => this._DeviceModelService.EndSubscribe(r), callback, asyncState);

        public uDTMList<SubscribeResult> EndSubscribe(IAsyncResult asyncResult) => Result<uDTMList<SubscribeResult>>(asyncResult);

        public IAsyncResult BeginUnsubscribe(string instanceId, SubscriptionId subscriptionId, uDTMList<MonitoredItemId> itemIds, AsyncCallback callback, object asyncState) =>
            this.Begin((id, cb) => this._DeviceModelService.BeginUnsubscribe(this._SessionId, instanceId, subscriptionId, itemIds, cb, null), r => this._DeviceModelService.EndUnsubscribe(r), callback, asyncState);

        public uDTMList<UnsubscribeResult> EndUnsubscribe(IAsyncResult asyncResult) => Result<uDTMList<UnsubscribeResult>>(asyncResult);

        public IAsyncResult BeginCreateEditContext(string instanceId, EditContextReference parentEditContext, AsyncCallback callback, object asyncState) =>
            this.Begin((id, cb) => this._DeviceModelService.BeginCreateEditContext(this._SessionId, instanceId, parentEditContext, cb, null), r => this._DeviceModelService.EndCreateEditContext(r), callback, asyncState);

        public EditContextReference EndCreateEditContext(IAsyncResult asyncResult) => Result<EditContextReference>(asyncResult);

        public IAsyncResult BeginCloseEditContext(string instanceId, EditContextReference editContext, AsyncCallback callback, object asyncState) =>
            this.Begin((id, cb) => this._DeviceModelService.BeginCloseEditContext(this._SessionId, instanceId, editContext, cb, null), r => this._DeviceModelService.EndCloseEditContext(r), callback, asyncState);

        public void EndCloseEditContext(IAsyncResult asyncResult) => Result<object>(asyncResult);

        public IAsyncResult BeginCommitEditContext(string instanceId, EditContextReference editContext, bool applyChanges, AsyncCallback callback, object asyncState) =>
            this.Begin((id, cb) => this._DeviceModelService.BeginCommitEditContext(this._SessionId, instanceId, editContext, applyChanges, cb, null), r => this._DeviceModelService.EndCommitEditContext(r), callback, asyncState);

        public CommitResult EndCommitEditContext(IAsyncResult asyncResult) => Result<CommitResult>(asyncResult);

        public IAsyncResult BeginInitLock(string instanceId, NodeSpecifier node, string context, AsyncCallback callback, object asyncState) =>
            this.Begin((id, cb) => this._DeviceModelService.BeginInitLock(this._SessionId, instanceId, node, context, cb, null), r => this._DeviceModelService.EndInitLock(r), callback, asyncState);

        public void EndInitLock(IAsyncResult asyncResult) => Result<object>(asyncResult);

        public IAsyncResult BeginExitLock(string instanceId, NodeSpecifier node, AsyncCallback callback, object asyncState) =>
            this.Begin((id, cb) => this._DeviceModelService.BeginExitLock(this._SessionId, instanceId, node, cb, null), r => this._DeviceModelService.EndExitLock(r), callback, asyncState);

        public void EndExitLock(IAsyncResult asyncResult) => Result<object>(asyncResult);

        public IAsyncResult BeginInitDirectAccess(string instanceId, string context, AsyncCallback callback, object asyncState) =>
            this.Begin((id, cb) => this._DeviceModelService.BeginInitDirectAccess(this._SessionId, instanceId, context, cb, null), r => this._DeviceModelService.EndInitDirectAccess(r), callback, asyncState);

        public void EndInitDirectAccess(IAsyncResult asyncResult) => Result<object>(asyncResult);

        public IAsyncResult BeginExitDirectAccess(string instanceId, bool invalidateCache, AsyncCallback callback, object asyncState) =>
            this.Begin((id, cb) => this._DeviceModelService.BeginExitDirectAccess(this._SessionId, instanceId, invalidateCache, cb, null), r => this._DeviceModelService.EndExitDirectAccess(r), callback, asyncState);

        public void EndExitDirectAccess(IAsyncResult asyncResult) => Result<object>(asyncResult);

        public IAsyncResult BeginTransfer(string instanceId, string sendData, AsyncCallback callback, object asyncState) =>
            this.Begin((id, cb) => this._DeviceModelService.BeginTransfer(this._SessionId, instanceId, sendData, cb, null), r => this._DeviceModelService.EndTransfer(r), callback, asyncState);

        public string EndTransfer(IAsyncResult asyncResult) => Result<string>(asyncResult);

        /// <summary>
        /// The caller's invokeActionId becomes the transaction id, so Cancel and SendActionResponse
        /// can name the running action by it.
        /// </summary>
        public IAsyncResult BeginInvokeAction(string instanceId, EditContextReference editContext, Guid invokeActionId, NodeSpecifier node, AsyncCallback callback, object asyncState) =>
            this.Begin((id, cb) => this._DeviceModelService.BeginInvokeAction(this._SessionId, instanceId, editContext, id, node, cb, null), r => this._DeviceModelService.EndInvokeAction(r), callback, asyncState, null, invokeActionId);

        public DataValue EndInvokeAction(IAsyncResult asyncResult) => Result<DataValue>(asyncResult);

        /// <summary>Answers a builtin request of a running action.</summary>
        public void SendActionResponse(string instanceId, Guid transactionId, ActionResponseInfo response) =>
            WithoutContext(() => { this._ResponseService.SendActionResponse(this._SessionId, instanceId, transactionId, response); return true; });

        public IAsyncResult BeginGetParameter(string instanceId, EditContextReference editContext, ParameterFilter filter, AsyncCallback callback, object asyncState) =>
            this.Begin((id, cb) => this._DeviceModelService.BeginGetParameter(this._SessionId, instanceId, editContext, filter, cb, null), r => this._DeviceModelService.EndGetParameter(r), callback, asyncState);

        public IEnumerable<FdiParameter> EndGetParameter(IAsyncResult asyncResult) => Result<IEnumerable<FdiParameter>>(asyncResult);

        /// <summary>Begins to set parameters of the offline dataset; the user data stays with the call until its End.</summary>
        public IAsyncResult BeginSetParameter(string instanceId, IEnumerable<FdiParameter> parameters, AsyncCallback callback, object asyncState, object userData) =>
            this.Begin((id, cb) => this._DeviceModelService.BeginSetParameter(this._SessionId, instanceId, parameters, cb, null), r => this._DeviceModelService.EndSetParameter(r), callback, asyncState, userData);

        public IEnumerable<SetParameterResult> EndSetParameter(IAsyncResult asyncResult) => Result<IEnumerable<SetParameterResult>>(asyncResult);

        public IAsyncResult BeginEnableCommunication(string instanceId, AsyncCallback callback, object asyncState) =>
            this.Begin((id, cb) => this._DeviceModelService.BeginEnableCommunication(this._SessionId, instanceId, cb, null), r => this._DeviceModelService.EndEnableCommunication(r), callback, asyncState);

        public bool EndEnableCommunication(IAsyncResult asyncResult) => Result<bool>(asyncResult);

        public IAsyncResult BeginDisableCommunication(string instanceId, DisableReason reason, AsyncCallback callback, object asyncState) =>
            this.Begin((id, cb) => this._DeviceModelService.BeginDisableCommunication(this._SessionId, instanceId, reason, cb, null), r => this._DeviceModelService.EndDisableCommunication(r), callback, asyncState);

        public bool EndDisableCommunication(IAsyncResult asyncResult) => Result<bool>(asyncResult);

        #endregion

        #region Callbacks of the server

        /// <summary>Sends the server's HART command frames through the DTM's channel, on a worker.</summary>
        public IAsyncResult BeginTransaction(Guid callIdentifier, List<CSTransactionRequest> requests, AsyncCallback callback, object asyncState)
        {
            // The frames run on a worker thread, so the WCF callback thread is not held while the
            // device answers. The task's AsyncState is the caller's state, as IAsyncResult
            // requires.
            var task = Task.Factory.StartNew(state => this.Transact(callIdentifier, requests), asyncState);
            if (callback != null)
            {
                // The callback receives the task itself, which EndTransaction casts back.
                task.ContinueWith(done => callback(done));
            }

            return task;
        }

        /// <summary>Returns the device's answers.</summary>
        public List<CSTransactionResponse> EndTransaction(IAsyncResult asyncResult) => ((Task<List<CSTransactionResponse>>)asyncResult).GetAwaiter().GetResult();

        /// <summary>Stops a transaction before its next command frame.</summary>
        public void CancelTransaction(Guid callIdentifier)
        {
            // CancelTransaction arrives on WCF threads (ConcurrencyMode.Multiple) while Transact
            // reads the set on a worker, so both sides lock it.
            lock (this._CancelledTransactions)
            {
                // This takes effect before the next frame is sent. A frame already at the device
                // finishes.
                this._CancelledTransactions.Add(callIdentifier);
            }
        }

        /// <summary>
        /// This is raised on a WCF thread. With no subscriber, the notification is dropped.
        /// </summary>
        public void OnDataChangeCallback(SubscriptionId subscriptionId, uDTMList<ChangeNotificationData> values) => this.DataChanged?.Invoke(subscriptionId, values);

        /// <summary>
        /// The sender passed by the server is replaced with this client.
        /// </summary>
        public void OnHandleActionRequestCallback(object sender, BuiltinArgs builtinArgs) => this.OnHandleActionRequest?.Invoke(this, builtinArgs);

        /// <summary>The DTM runs no upload or download: a dialog request of one is logged.</summary>
        public void OnHandleUpDownloadDialogRequestCallback(Guid transactionId, DialogRequest dialogRequest) =>
            this._Log.Error(string.Format("FdiService: up/download dialog request {0} without an up/download: {1}", transactionId, dialogRequest?.Message));

        public void OnWarningMessageDialogCallback(string messageText, string details) => this.OnWarningMessageDialog?.Invoke(messageText, details);

        public void OnServiceShutdown() => this.ServiceShutdown?.Invoke();

        #endregion

        #region Local methods

        /// <summary>Keeps a channel factory to close it at Dispose.</summary>
        private T Kept<T>(T channelFactory) where T : ICommunicationObject
        {
            // The factory is kept so that Dispose can close it after the channels.
            this._ChannelFactories.Add(channelFactory);
            return channelFactory;
        }

        /// <summary>Waits for the reply of a call begun here: its result, or its fault thrown.</summary>
        private static T Result<T>(IAsyncResult asyncResult) => (T)((Task<object>)((AsyncOperation)asyncResult).InnerResult).GetAwaiter().GetResult();

        /// <summary>Queues a service call whose End returns nothing.</summary>
        private IAsyncResult Begin(Func<Guid, AsyncCallback, IAsyncResult> begin, Action<IAsyncResult> end, AsyncCallback callback, object asyncState) =>
            this.Begin(begin, result =>
            {
                // A void End is adapted to a null result, so Result<object> returns null for it.
                end(result);
                return null;
            }, callback, asyncState);

        /// <summary>Queues a service call under a transaction id (a new one unless given): it is sent when the calls before it are answered.
        /// Its End is called as soon as the reply is there (Mono's proxy lets each End follow its own Begin only), and the operation
        /// completes with the result; the caller's callback gets the <see cref="AsyncOperation" /> on a worker.</summary>
        private IAsyncResult Begin(Func<Guid, AsyncCallback, IAsyncResult> begin, Func<IAsyncResult, object> end, AsyncCallback callback, object asyncState, object userData = null, Guid? transactionId = null)
        {
            // The transaction id is fixed before the call is queued, so Cancel can use it even
            // while the call waits to be sent.
            var operation = new AsyncOperation(transactionId ?? Guid.NewGuid(), asyncState) { UserData = userData };
            var reply = new TaskCompletionSource<object>();
            // The reply task is attached before sending, so Result can wait on it from the moment
            // Begin returns.
            operation.InnerResult = reply.Task;
            Action<Func<object>> answered = result =>
            {
                try
                {
                    // End runs inside the reply callback, so its result or its fault settles the
                    // reply.
                    reply.SetResult(result());
                }
                catch (Exception exception)
                {
                    reply.SetException(exception);
                }

                // The next queued call is sent only once this call's reply is settled, and before
                // the caller's callback runs.
                this.SendNext();
                if (callback != null)
                {
                    // The callback runs on a worker, not the reply thread, and receives the
                    // AsyncOperation that Result casts to.
                    Task.Run(() => callback(operation));
                }
            };
            this.Send(() =>
            {
                try
                {
                    // The begin delegate gets the operation's transaction id. The callback WCF
                    // passes to it receives WCF's own async result for End.
                    WithoutContext(() => begin(operation.TransactionId, result => answered(() => end(result))));
                }
                catch (Exception exception)
                {
                    // A Begin that throws completes the operation with that fault and still sends
                    // the next call, so the queue does not stall.
                    answered(() => throw exception);
                }
            });
            return operation;
        }

        /// <summary>Sends a device model call now when no other waits for its reply, else queues it.</summary>
        private void Send(Action call)
        {
            lock (this._Calls)
            {
                // The head of the queue is the call waiting for its reply. With more than one
                // entry, this call will be sent later by SendNext.
                this._Calls.Enqueue(call);
                if (this._Calls.Count > 1)
                {
                    return;
                }
            }

            // The call is sent outside the lock, so other threads can queue calls while it goes
            // out.
            call();
        }

        /// <summary>The call sent was answered: sends the next one waiting.</summary>
        private void SendNext()
        {
            Action next;
            lock (this._Calls)
            {
                // This removes the call that was just answered. The next one stays at the head
                // until its own reply arrives.
                this._Calls.Dequeue();
                if (this._Calls.Count == 0)
                {
                    return;
                }

                next = this._Calls.Peek();
            }

            // Sent outside the lock, like Send does.
            next();
        }

        /// <summary>Runs a session call, one at a time, outside the caller's synchronization context.</summary>
        private void SessionCall(Action call)
        {
            // One session call at a time, because the session channel takes no message while a
            // call on it waits.
            lock (this._SessionLock)
            {
                WithoutContext(() =>
                {
                    call();
                    return true;
                });
            }
        }

        /// <summary>Runs a call outside the caller's synchronization context (a UI thread's), so that WCF completes it on its own threads.</summary>
        private static T WithoutContext<T>(Func<T> call)
        {
            var context = SynchronizationContext.Current;
            // With no context, WCF completes the call on its own threads instead of posting the
            // completion back to the caller's context.
            SynchronizationContext.SetSynchronizationContext(null);
            try
            {
                return call();
            }
            finally
            {
                // The caller's context is restored even when the call throws.
                SynchronizationContext.SetSynchronizationContext(context);
            }
        }

        /// <summary>Sends each request to the device until the transaction is cancelled or the channel fails.</summary>
        private List<CSTransactionResponse> Transact(Guid callIdentifier, List<CSTransactionRequest> requests)
        {
            var responses = new List<CSTransactionResponse>();
            foreach (var request in requests)
            {
                // Checked before each frame. Remove clears the mark once it has been honoured.
                lock (this._CancelledTransactions)
                {
                    if (this._CancelledTransactions.Remove(callIdentifier))
                    {
                        break;
                    }
                }

                byte responseCode;
                byte[] data;
                try
                {
                    data = this._Communication.Transaction(request.CommandNumber, request.Data, out responseCode);
                }
                catch (Exception exception)
                {
                    // the channel is gone (released or aborted): the transaction ends without the device's answers, which
                    // the server takes as a communication error; a throw would not reach it (Mono drops it, .NET faults the channel)
                    this._Log.Exception("FdiService::Transact: the device's channel failed", exception);
                    break;
                }

                responses.Add(new CSTransactionResponse { CommandNumber = request.CommandNumber, ResponseCode = responseCode, Data = data });
            }

            // Holds the answers received so far. It is empty when the transaction was cancelled or
            // the channel failed before the first frame.
            return responses;
        }

        #endregion
    }
}
