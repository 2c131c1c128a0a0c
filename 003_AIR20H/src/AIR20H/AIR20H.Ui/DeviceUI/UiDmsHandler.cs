namespace uFdiDtm.DeviceUI
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Xml.Serialization;
    using Fdi.Ui.DataModel;
    using uDTM.Common;
    using uDTM.Core2;
    using uFDI.Infrastructure;
    using uFDI.Infrastructure.Datatypes;
    using uFDI.Infrastructure.DeviceAccess;
    using uFdiDtm.Common;
    using uFdiDtm.Common.Utility;
    using uFdiDtm.DataContracts;
    using uFdiDtm.DataContracts.ActionManagement;
    using uFdiDtm.DataContracts.Catalog;

    /// <summary>
    /// Class:UiDmsHandler is the device model of the Fdi.Ui engine for the package instance of the DTM.
    /// Each request goes to the Business Object with an invoke id of its own and completes when the FDI response with that invoke id arrives.
    /// </summary>
    public class UiDmsHandler : IDeviceModel, IDisposable
    {
        /// <summary>
        /// Field to store the serializer of the UID action requests and responses
        /// </summary>
        private static readonly XmlSerializer _UidSerializer = new XmlSerializer(typeof(UidLayoutInformation));

        /// <summary>
        /// Field to store the requests sent to the Business Object by their invoke id, shared by the device models of all edit contexts
        /// </summary>
        private Dictionary<string, DmsRequest> _PendingRequests;

        /// <summary>
        /// Field to store the data change callbacks by subscription id
        /// </summary>
        private Dictionary<Guid, Action<SubscriptionId, uDTMList<ChangeNotificationData>>> _DataChangeCallbacks;

        /// <summary>
        /// Field to store the action request handlers of the running actions by their invoke action id
        /// </summary>
        private Dictionary<Guid, ActionRequestHandler> _ActionRequestHandlers;

        /// <summary>
        /// Field to store the ILogger object.
        /// </summary>
        private ILogger _Log;

        /// <summary>
        /// Field to store the instance id of the package instance the Business Object runs
        /// </summary>
        private string _InstanceId;

        /// <summary>
        /// Field to store the catalog item of the package the instance runs: its package id and path
        /// </summary>
        private CatalogItem _CatalogItem;

        /// <summary>
        /// Field to store the device model whose requests an edit context's device model shares; null for that owner
        /// </summary>
        private UiDmsHandler _Owner;

        /// <summary>
        /// Initializes a new instance of the UiDmsHandler class for the online parameters of the package instance the Business Object reports.
        /// </summary>
        /// <param name="dtmUIConnector">The Business Object's connector.</param>
        /// <param name="log">Holds the instance of the logger object</param>
        public UiDmsHandler(IUDtmUIConnector2 dtmUIConnector, ILogger log)
        {
            this.DtmUIConnector = dtmUIConnector;
            this._Log = log;
            this._PendingRequests = new Dictionary<string, DmsRequest>();
            this._DataChangeCallbacks = new Dictionary<Guid, Action<SubscriptionId, uDTMList<ChangeNotificationData>>>();
            this._ActionRequestHandlers = new Dictionary<Guid, ActionRequestHandler>();
            this.EditContextReference = EditContextReference.OnlineParameters;
            // A null package info leaves the instance id and catalog item null, and
            // BeginGetUipPackageStream then throws NullReferenceException.
            var packageInfo = DataContractSerializer<PackageInfo>.Deserialize(dtmUIConnector.GetPackageInstanceInfo(), null);
            this._InstanceId = packageInfo?.InstanceInfo?.InstanceId;
            this._CatalogItem = packageInfo?.CatalogItem;
        }

        /// <summary>
        /// Initializes a new instance of the UiDmsHandler class for an edit context, sharing the requests of its owner.
        /// </summary>
        /// <param name="owner">The device model that receives the Business Object's responses.</param>
        /// <param name="editContextReference">The edit context the requests run in.</param>
        private UiDmsHandler(UiDmsHandler owner, EditContextReference editContextReference)
        {
            this._Owner = owner;
            this.DtmUIConnector = owner.DtmUIConnector;
            this._Log = owner._Log;
            // The dictionaries are shared by reference. A response fed to the owner completes a
            // request sent through any device model derived from it, and the locks serialize
            // access across all of them.
            this._PendingRequests = owner._PendingRequests;
            this._DataChangeCallbacks = owner._DataChangeCallbacks;
            this._ActionRequestHandlers = owner._ActionRequestHandlers;
            this._InstanceId = owner._InstanceId;
            this._CatalogItem = owner._CatalogItem;
            this.EditContextReference = editContextReference;
        }

        /// <summary>
        /// Raised when a write of this device model was good for at least one variable.
        /// </summary>
        public event Action ParametersWritten;

        /// <summary>
        /// Raised with true when this device model invokes an action, with false when the action has ended.
        /// </summary>
        public event Action<bool> ActionInProgressChanged;

        /// <summary>
        /// Gets the Business Object's connector.
        /// </summary>
        public IUDtmUIConnector2 DtmUIConnector { get; private set; }

        /// <summary>
        /// Gets the edit context the requests of this device model run in.
        /// </summary>
        public EditContextReference EditContextReference { get; private set; }

        /// <summary>
        /// Function: Gives the device model of an edit context; its responses come through this device model.
        /// </summary>
        /// <param name="editContextReference">The edit context.</param>
        /// <returns>The device model of the edit context.</returns>
        public UiDmsHandler GetDeviceModel(EditContextReference editContextReference)
        {
            // Each call creates a new device model. It sends through this one's connector and
            // shares its pending requests.
            return new UiDmsHandler(this, editContextReference);
        }

        #region IDeviceModel

        public IAsyncResult BeginCreateSubscription(uint requestedUpdateRate, Action<SubscriptionId, uDTMList<ChangeNotificationData>> dataChangeCallback, AsyncCallback callback, object asyncState)
        {
            // The data change callback travels as UserData and is registered only in
            // EndCreateSubscription. Until then, changes for the new subscription find no callback
            // and are ignored.
            return this.Send(invokeId => this.DtmUIConnector.CreateSubscription(this._InstanceId, invokeId, Serialize(this.EditContextReference), requestedUpdateRate), callback, asyncState, dataChangeCallback);
        }

        public SubscriptionId EndCreateSubscription(IAsyncResult asyncResult)
        {
            // An error response throws here, and the callback is then never registered.
            var subscriptionData = (SubscriptionData)this.End(asyncResult);
            lock (this._DataChangeCallbacks)
            {
                this._DataChangeCallbacks[subscriptionData.SubscriptionId.Id] = (Action<SubscriptionId, uDTMList<ChangeNotificationData>>)((DmsRequest)asyncResult).UserData;
            }

            return subscriptionData.SubscriptionId;
        }

        public IAsyncResult BeginDeleteSubscription(SubscriptionId subscriptionId, AsyncCallback callback, object asyncState)
        {
            // Removed before the delete is sent, so notifications stop at once even if the delete
            // fails.
            lock (this._DataChangeCallbacks)
            {
                this._DataChangeCallbacks.Remove(subscriptionId.Id);
            }

            return this.Send(invokeId => this.DtmUIConnector.DeleteSubscription(this._InstanceId, invokeId, Serialize(subscriptionId)), callback, asyncState);
        }

        public void EndDeleteSubscription(IAsyncResult asyncResult)
        {
            this.End(asyncResult);
        }

        public IAsyncResult BeginSubscribe(SubscriptionId subscriptionId, uDTMList<MonitoredItemSpecifier> monitoredItemsToAdd, bool returnInnerErrorInfo, AsyncCallback callback, object asyncState)
        {
            return this.Send(invokeId => this.DtmUIConnector.Subscribe(this._InstanceId, invokeId, Serialize(subscriptionId), Serialize(monitoredItemsToAdd), returnInnerErrorInfo), callback, asyncState);
        }

        public uDTMList<SubscribeResult> EndSubscribe(IAsyncResult asyncResult)
        {
            return (uDTMList<SubscribeResult>)this.End(asyncResult);
        }

        public IAsyncResult BeginUnsubscribe(SubscriptionId subscriptionId, uDTMList<MonitoredItemId> monitoredItemIds, AsyncCallback callback, object asyncState)
        {
            return this.Send(invokeId => this.DtmUIConnector.Unsubscribe(this._InstanceId, invokeId, Serialize(subscriptionId), Serialize(monitoredItemIds)), callback, asyncState);
        }

        public uDTMList<UnsubscribeResult> EndUnsubscribe(IAsyncResult asyncResult)
        {
            return (uDTMList<UnsubscribeResult>)this.End(asyncResult);
        }

        public IAsyncResult BeginRead(uDTMList<ReadSpecifier> attributesToRead, bool returnInnerErrorInfo, uint maxAge, AsyncCallback callback, object asyncState)
        {
            return this.Send(invokeId => this.DtmUIConnector.Read(this._InstanceId, invokeId, Serialize(this.EditContextReference), Serialize(attributesToRead), returnInnerErrorInfo, maxAge), callback, asyncState);
        }

        public uDTMList<ReadResult> EndRead(IAsyncResult asyncResult)
        {
            return (uDTMList<ReadResult>)this.End(asyncResult);
        }

        public IAsyncResult BeginWrite(uDTMList<WriteSpecifier> variablesToWrite, bool returnInnerErrorInfo, AsyncCallback callback, object asyncState)
        {
            return this.Send(invokeId => this.DtmUIConnector.Write(this._InstanceId, invokeId, Serialize(this.EditContextReference), Serialize(variablesToWrite), returnInnerErrorInfo), callback, asyncState);
        }

        public uDTMList<WriteResult> EndWrite(IAsyncResult asyncResult)
        {
            var writeResults = (uDTMList<WriteResult>)this.End(asyncResult);
            // Raised on the thread calling EndWrite. Null results, or results with no Good status,
            // raise nothing.
            if (writeResults != null && writeResults.Any(result => result.StatusCode == StatusCode.Good))
            {
                this.ParametersWritten?.Invoke();
            }

            return writeResults;
        }

        public IAsyncResult BeginInvokeAction(NodeSpecifier node, ActionRequestHandler actionRequestHandler, AsyncCallback callback, object asyncState)
        {
            // This id is separate from the request's invoke id. InvokeActionRequest finds the
            // handler by a builtin request's TransactionId, so the Business Object has to send
            // this id as that TransactionId.
            Guid invokeActionId = Guid.NewGuid();
            lock (this._ActionRequestHandlers)
            {
                // Registered before sending, so builtin requests that follow the request at once
                // find their handler.
                this._ActionRequestHandlers[invokeActionId] = actionRequestHandler;
            }

            // Raised before sending; the matching false comes only from EndInvokeAction.
            this.ActionInProgressChanged?.Invoke(true);
            return this.Send(invokeId => this.DtmUIConnector.InvokeAction(invokeId, this._InstanceId, Serialize(this.EditContextReference), invokeActionId, Serialize(node)), callback, asyncState, invokeActionId);
        }

        public DataValue EndInvokeAction(IAsyncResult asyncResult)
        {
            try
            {
                return (DataValue)this.End(asyncResult);
            }
            finally
            {
                // The handler is removed and false is raised even when End throws for an error
                // response.
                lock (this._ActionRequestHandlers)
                {
                    this._ActionRequestHandlers.Remove((Guid)((DmsRequest)asyncResult).UserData);
                }

                this.ActionInProgressChanged?.Invoke(false);
            }
        }

        public void CancelInvokeAction(IAsyncResult asyncResult)
        {
            // Cancels by the request's invoke id, not by the action id. The request stays pending
            // until its own response arrives.
            this.DtmUIConnector.Cancel(((DmsRequest)asyncResult).InvokeId);
        }

        #endregion IDeviceModel

        #region Edit contexts

        /// <summary>
        /// Function: Begins to create an edit context under the given one.
        /// </summary>
        /// <param name="parentEditContext">The parent edit context.</param>
        /// <param name="callback">Called when the edit context is created.</param>
        /// <param name="asyncState">The caller's state.</param>
        /// <returns>IAsyncResult</returns>
        public IAsyncResult BeginCreateEditContext(EditContextReference parentEditContext, AsyncCallback callback, object asyncState)
        {
            return this.Send(invokeId => this.DtmUIConnector.CreateEditContext(this._InstanceId, invokeId, Serialize(parentEditContext)), callback, asyncState);
        }

        /// <summary>
        /// Function: Gets the edit context created.
        /// </summary>
        /// <param name="asyncResult">The result of BeginCreateEditContext.</param>
        /// <returns>The edit context reference.</returns>
        public EditContextReference EndCreateEditContext(IAsyncResult asyncResult)
        {
            return (EditContextReference)this.End(asyncResult);
        }

        /// <summary>
        /// Function: Begins to apply the changes of this device model's edit context to its parent or to discard them.
        /// </summary>
        /// <param name="applyChanges">true to apply, false to discard the changes.</param>
        /// <param name="callback">Called when the commit is done.</param>
        /// <param name="asyncState">The caller's state.</param>
        /// <returns>IAsyncResult</returns>
        public IAsyncResult BeginCommitEditContext(bool applyChanges, AsyncCallback callback, object asyncState)
        {
            return this.Send(invokeId => this.DtmUIConnector.CommitEditContext(this._InstanceId, invokeId, Serialize(this.EditContextReference), applyChanges), callback, asyncState);
        }

        /// <summary>
        /// Function: Gets the result of the commit, with the parameters that failed.
        /// </summary>
        /// <param name="asyncResult">The result of BeginCommitEditContext.</param>
        /// <returns>The commit result.</returns>
        public CommitResult EndCommitEditContext(IAsyncResult asyncResult)
        {
            return (CommitResult)this.End(asyncResult);
        }

        /// <summary>
        /// Function: Begins to close this device model's edit context.
        /// </summary>
        /// <param name="callback">Called when the edit context is closed.</param>
        /// <param name="asyncState">The caller's state.</param>
        /// <returns>IAsyncResult</returns>
        public IAsyncResult BeginCloseEditContext(AsyncCallback callback, object asyncState)
        {
            return this.Send(invokeId => this.DtmUIConnector.CloseEditContext(this._InstanceId, invokeId, Serialize(this.EditContextReference)), callback, asyncState);
        }

        /// <summary>
        /// Function: Ends the close of the edit context.
        /// </summary>
        /// <param name="asyncResult">The result of BeginCloseEditContext.</param>
        public void EndCloseEditContext(IAsyncResult asyncResult)
        {
            this.End(asyncResult);
        }

        #endregion Edit contexts

        #region UIP packages

        /// <summary>
        /// Function: Begins to get a UIP package of the instance's package from the Business Object.
        /// </summary>
        /// <param name="uuid">The UIP's uuid.</param>
        /// <param name="callback">Called when the UIP package has arrived.</param>
        /// <param name="asyncState">The caller's state.</param>
        /// <returns>IAsyncResult</returns>
        public IAsyncResult BeginGetUipPackageStream(Guid uuid, AsyncCallback callback, object asyncState)
        {
            return this.Send(invokeId => this.DtmUIConnector.GetUipPackageStream(invokeId, uuid, this._CatalogItem.PackageId, this._CatalogItem.PackagePath), callback, asyncState);
        }

        /// <summary>
        /// Function: Gets the UIP package: its files zipped, its entry file and CPU information.
        /// </summary>
        /// <param name="asyncResult">The result of BeginGetUipPackageStream.</param>
        /// <returns>The UIP package.</returns>
        public UipDownloadResult EndGetUipPackageStream(IAsyncResult asyncResult)
        {
            // String and byte[] are passed as known types for the UIP package's contents.
            return DataContractSerializer<UipDownloadResult>.Deserialize((string)this.End(asyncResult), new[] { typeof(string), typeof(byte[]) });
        }

        #endregion UIP packages

        #region Business Object notifications

        /// <summary>
        /// Function: Completes the request the FDI response answers; responses to other UIs' requests are ignored.
        /// </summary>
        /// <param name="fdiResponse">The FDI response the Business Object sent.</param>
        public void InvokeFdiResponse(FdiResponse fdiResponse)
        {
            DmsRequest request;
            lock (this._PendingRequests)
            {
                // A null invoke id is looked up as the empty string, because Dictionary throws on
                // a null key. Invoke ids are GUID strings, so the empty string never matches.
                if (!this._PendingRequests.TryGetValue(fdiResponse.InvokeId ?? string.Empty, out request))
                {
                    return;
                }

                // Removed under the lock, so a second response with the same invoke id is ignored.
                this._PendingRequests.Remove(fdiResponse.InvokeId);
            }

            // Completed outside the lock, so the caller's callback does not hold up other threads'
            // sends and responses while it runs.
            request.Complete(fdiResponse);
        }

        /// <summary>
        /// Function: Passes the changed values of a subscription to its callback; other UIs' subscriptions are ignored.
        /// </summary>
        /// <param name="subscriptionId">The subscription identifier.</param>
        /// <param name="values">The changed values.</param>
        public void InvokeDataChangeCallback(SubscriptionId subscriptionId, uDTMList<ChangeNotificationData> values)
        {
            Action<SubscriptionId, uDTMList<ChangeNotificationData>> dataChangeCallback;
            lock (this._DataChangeCallbacks)
            {
                // A null subscription id is ignored too.
                if (subscriptionId == null || !this._DataChangeCallbacks.TryGetValue(subscriptionId.Id, out dataChangeCallback))
                {
                    return;
                }
            }

            // Called outside the lock, on the thread that delivered the notification.
            dataChangeCallback(subscriptionId, values);
        }

        /// <summary>
        /// Function: Gives a builtin request of a running action to the action's handler as UID action request; its answer goes back to the Business Object.
        /// </summary>
        /// <param name="builtInArgs">The builtin request.</param>
        public void InvokeActionRequest(BuiltinArgs builtInArgs)
        {
            ActionRequestHandler actionRequestHandler;
            lock (this._ActionRequestHandlers)
            {
                // A builtin request for an unknown or ended action gets no answer from here.
                if (!this._ActionRequestHandlers.TryGetValue(builtInArgs.TransactionId, out actionRequestHandler))
                {
                    return;
                }
            }

            // The answer is sent under a fresh invoke id that is not kept in the pending requests,
            // so the FDI response to it is ignored.
            actionRequestHandler(ToActionRequestUid(builtInArgs), response =>
            {
                ActionResponseInfo actionResponse = ToActionResponseInfo(response, builtInArgs);
                this.DtmUIConnector.SendActionResponse(builtInArgs.InstanceId, Guid.NewGuid().ToString(), builtInArgs.TransactionId, Serialize(actionResponse));
            });
        }

        #endregion Business Object notifications

        /// <summary>
        /// An instance of the Dispose: the owner drops the shared requests; an edit context's device model leaves them to its owner.
        /// </summary>
        public void Dispose()
        {
            // Only the owner clears, because the dictionaries are shared and clearing them from a
            // derived device model would drop the owner's requests too. Pending requests are
            // dropped without being completed, and a later response for them is ignored.
            if (this._Owner != null)
            {
                return;
            }

            lock (this._PendingRequests)
            {
                this._PendingRequests.Clear();
            }

            lock (this._DataChangeCallbacks)
            {
                this._DataChangeCallbacks.Clear();
            }

            lock (this._ActionRequestHandlers)
            {
                this._ActionRequestHandlers.Clear();
            }
        }

        #region Local methods

        /// <summary>Serializes a data contract as the Business Object reads it.</summary>
        private static string Serialize<T>(T value)
        {
            return DataContractSerializer<T>.Serialize(value);
        }

        /// <summary>Sends a request under a new invoke id; it completes with the FDI response with that invoke id.</summary>
        private IAsyncResult Send(Action<string> request, AsyncCallback callback, object asyncState, object userData = null)
        {
            // Each request gets a fresh GUID string as its invoke id, so keys do not collide.
            var dmsRequest = new DmsRequest(Guid.NewGuid().ToString(), callback, asyncState) { UserData = userData };
            lock (this._PendingRequests)
            {
                // Registered before the request goes out, so a response delivered while the
                // connector call is still running finds it, even on the same thread.
                this._PendingRequests.Add(dmsRequest.InvokeId, dmsRequest);
            }

            request(dmsRequest.InvokeId);
            return dmsRequest;
        }

        /// <summary>Waits for the FDI response of a request; returns its data or throws the exception its error stands for.</summary>
        private object End(IAsyncResult asyncResult)
        {
            var dmsRequest = (DmsRequest)asyncResult;
            // There is no timeout: End blocks the calling thread until the response with this
            // invoke id arrives.
            dmsRequest.AsyncWaitHandle.WaitOne();
            FdiResponse response = dmsRequest.Response;
            if (!response.IsErrorResponse)
            {
                return response.ResponseData;
            }

            this._Log.Error(string.Format("UiDmsHandler::End : {0} failed with {1} {2}", response.ResponseType, response.ErrorCode, response.ResponseData));
            // The same text that was logged is thrown in the exception built from the error code.
            throw response.ErrorCode.ToFdiException(string.Format("{0} failed: {1} {2}", response.ResponseType, response.ErrorCode, response.ResponseData));
        }

        /// <summary>The UID action request of a builtin request: acknowledge, input (a list for enumerated values) or info.</summary>
        private static string ToActionRequestUid(BuiltinArgs builtInArgs)
        {
            // Any request type other than exactly "Acknowledge" or "Input" becomes an info
            // request.
            object request = new InfoRequestT { Message = builtInArgs.Message };
            if (builtInArgs.RequestType == "Acknowledge")
            {
                request = new AcknowledgementRequestT { Message = builtInArgs.Message };
            }
            else if (builtInArgs.RequestType == "Input")
            {
                var inputValue = new InputValueT { Label = builtInArgs.NodePath, InitialValue = new VariantT { Item = builtInArgs.Value, ItemElementName = FdiVariantType.String } };
                double number;
                if (builtInArgs.Options.Count > 0)
                {
                    // Options become an enumeration valued by position. For example, options Off
                    // and On with value On give initial value 1. Value Auto is not in the list, so
                    // IndexOf gives -1, which is raised to 0.
                    inputValue.Type = new InputTypeT { Item = new EnumerationItemListT { EnumerationItem = builtInArgs.Options.Select((option, index) => new EnumerationItemT { Value = (ulong)index, Label = option }).ToArray() } };
                    inputValue.InitialValue = new VariantT { Item = Math.Max(0, builtInArgs.Options.IndexOf(builtInArgs.Value)).ToString(CultureInfo.InvariantCulture), ItemElementName = FdiVariantType.UnsignedInteger };
                }
                else if (double.TryParse(builtInArgs.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                {
                    inputValue.InitialValue = new VariantT { Item = number, ItemElementName = FdiVariantType.Double };
                }

                request = new InputRequestT { Prompt = builtInArgs.Message, InputValue = inputValue };
            }

            using (var writer = new StringWriter())
            {
                _UidSerializer.Serialize(writer, new UidLayoutInformation { Item = new ActionRequestT { Item = request } });
                return writer.ToString();
            }
        }

        /// <summary>The answer of a UID action response for the builtin request: abort, or the value entered (the option of an enumerated value).</summary>
        private static ActionResponseInfo ToActionResponseInfo(string response, BuiltinArgs builtInArgs)
        {
            // The response has to be an ActionResponseT inside UidLayoutInformation, or the cast
            // throws.
            var actionResponse = (ActionResponseT)((UidLayoutInformation)_UidSerializer.Deserialize(new StringReader(response))).Item;
            if (actionResponse.ItemElementName == ActionResponseType.AbortResponse)
            {
                return new ActionResponseInfo { Abort = true };
            }

            // A response without an input value, such as an acknowledgement, gives null, and
            // Convert.ToString turns that into an empty string.
            object value = (actionResponse.Item as InputResponseT)?.InputValue?.Item;
            if (value != null && builtInArgs.Options.Count > 0)
            {
                // The entered index maps back to the option text: with options Off and On, "1"
                // gives On. An index outside the list throws.
                value = builtInArgs.Options[int.Parse(value.ToString(), CultureInfo.InvariantCulture)];
            }

            return new ActionResponseInfo { Value = Convert.ToString(value, CultureInfo.InvariantCulture) };
        }

        #endregion Local methods

        /// <summary>
        /// A request sent to the Business Object, completed by the FDI response with its invoke id.
        /// </summary>
        private sealed class DmsRequest : IAsyncResult
        {
            /// <summary>
            /// A manual reset event stays signalled, so an End after completion returns at once.
            /// </summary>
            private readonly ManualResetEvent _WaitHandle = new ManualResetEvent(false);

            private readonly AsyncCallback _Callback;

            internal DmsRequest(string invokeId, AsyncCallback callback, object asyncState)
            {
                this.InvokeId = invokeId;
                this._Callback = callback;
                this.AsyncState = asyncState;
            }

            internal string InvokeId { get; private set; }

            internal object UserData { get; set; }

            internal FdiResponse Response { get; private set; }

            public object AsyncState { get; private set; }

            public WaitHandle AsyncWaitHandle => this._WaitHandle;

            /// <summary>
            /// Always false, even when the response arrives while Send is still running.
            /// </summary>
            public bool CompletedSynchronously => false;

            public bool IsCompleted => this.Response != null;

            internal void Complete(FdiResponse response)
            {
                // Response is set before the handle is signalled, so End can read it. The callback
                // runs after Set, so it may call End without blocking.
                this.Response = response;
                this._WaitHandle.Set();
                this._Callback?.Invoke(this);
            }
        }
    }
}
