/*
 * Keeps layout nodes of a device model under watch through one server subscription, turning each
 * layout XML value into a MenuT for the client callback. The constructor starts creating that
 * subscription. Subscribe and Unsubscribe then queue work that the owner Dispatcher sends to the
 * server in batches. Every completion callback re-posts its work onto the owner Dispatcher before
 * it touches shared state. A monitored item that fails is retried on a 500 ms timer, at most
 * MaxRetryCount times, and any item the server already created is removed first. Uninitialize
 * waits until no layout subscriptions remain and then deletes the server subscription.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using uFDI.Infrastructure.Datatypes;
using uFDI.Infrastructure.DeviceAccess;
using uFDI.Infrastructure.Frame;
using Fdi.Ui.Common;
using Fdi.Ui.Common.Utilities;
using Fdi.Ui.Presentation;
using Context = uFDI.Infrastructure.Dtm.Ui.Context;

namespace Fdi.Ui.DataModel
{
    internal sealed class LayoutSubscriptionManager: IAsyncUninitialization
    {
        private readonly IDeviceModel                    _deviceModel;
        private readonly ITrace                          _trace;
        private readonly Dispatcher                      _ownerThread;
        /// <summary>
        /// Keyed by client handle. An entry is removed by Unsubscribe or by a failed subscribe
        /// batch, and a waiting Uninitialize proceeds only once this is empty.
        /// </summary>
        private readonly Dictionary<uint, LayoutSubscription> _layoutSubscriptions;
        private readonly Action<Exception>               _initializationCompletionCallback;
        /// <summary>
        /// The update rate the server granted, copied from the subscription id and passed to every
        /// monitored item.
        /// </summary>
        private          uint                            _revisedUpdateRate;
        private readonly bool                            _useOnlineDeviceModel;
        private readonly bool                            _validateUidInput;
        private          Exception                       _initializationException;
        private          bool                            _uninitializationRequested;
        /// <summary>
        /// Non-null while Uninitialize waits for the subscriptions to drain. While it is set, the
        /// subscribe path does not queue retries for items that got no monitored item id.
        /// </summary>
        private          Action<Exception>               _uninitializationCallback;
        /// <summary>
        /// Null before creation completes, after creation fails, and from the moment
        /// DeleteSubscription starts.
        /// </summary>
        private          SubscriptionId                  _subscriptionId;
        /// <summary>
        /// Starts at 1 and is incremented on each Subscribe, so every handle is new.
        /// </summary>
        private          uint                            _nextClientHandle;
        /// <summary>
        /// The current subscribe batch. When it is non-null, a HandlePendingSubscribeRequests call
        /// is already queued on the Dispatcher, and new requests join this list.
        /// </summary>
        private          List<LayoutSubscription>        _pendingSubscribeRequests;
        /// <summary>
        /// The current unsubscribe batch, which follows the same rule as _pendingSubscribeRequests
        /// with HandlePendingUnsubscribeRequests.
        /// </summary>
        private          List<LayoutSubscription>        _pendingUnsubscribeRequests;
        private readonly DispatcherTimer                 _retryTimer;
        /// <summary>
        /// Subscriptions waiting for the next retry timer tick to be subscribed again.
        /// </summary>
        private          List<LayoutSubscription>        _subscribeRequestsToRetry;
        /// <summary>
        /// Each subscription may be retried 10 times. A failure after that goes to its callback
        /// with a null layout.
        /// </summary>
        private         const int                        MaxRetryCount = 10;
        /// <summary>
        /// Reports the outcome through completionCallback. The call is synchronous from the catch
        /// block if BeginCreateSubscription throws, and otherwise happens later from
        /// OnSubscriptionCreated on the owner Dispatcher.
        /// </summary>
        internal LayoutSubscriptionManager(IDeviceModel deviceModel, IUidRendererState rendererState, Action<Exception> completionCallback)
        {
            _deviceModel                      = deviceModel;
            _trace                            = rendererState.Trace;
            _validateUidInput                 = rendererState.ValidateUidInput;
            _ownerThread                      = rendererState.Dispatcher;
            // Created disabled. PostSubscribeRetryRequest sets its interval and its Tick handler.
            _retryTimer                       = new DispatcherTimer {IsEnabled = false};
            _useOnlineDeviceModel             = rendererState.Context == Context.Online;
            _layoutSubscriptions              = new Dictionary<uint, LayoutSubscription>();
            _nextClientHandle                 = 1;
            _subscriptionId                   = null;
            _initializationException          = null;
            _uninitializationRequested        = false;
            _uninitializationCallback         = null;
            _initializationCompletionCallback = completionCallback;
            try
            {
                // DataChangeCallback receives every data change notification for this
                // subscription.
                _deviceModel.BeginCreateSubscription(0,
                                                     DataChangeCallback,
                                                     OnSubscriptionCreated,
                                                     null);
            }
            catch (Exception e)
            {
                // In this path the callback runs before the constructor returns.
                _initializationException = new UiEngineException(UiEngineErrorCode.ErrorCreateLayoutSubscription, e);
                TraceError("Failed to create subscription for layout updates. Exception: " + _initializationException);

                //Initialization is async, so we should go ahead and post initialization completion callback.
                _initializationCompletionCallback(_initializationException);
            }
        }

        private void OnSubscriptionCreated(IAsyncResult asyncResult)
        {
            // EndCreateSubscription runs on the owner Dispatcher, so _subscriptionId is only
            // assigned there.
            _ownerThread.BeginInvoke(new Action(() =>
            {
                try
                {
                    _subscriptionId = _deviceModel.EndCreateSubscription(asyncResult);
                }
                catch (Exception e)
                {
                    _initializationException = new UiEngineException(UiEngineErrorCode.ErrorCreateLayoutSubscription, e);
                    TraceError($"Failed to create subscription for layout updates. Exception: {e}");
                }

                // This check covers both a thrown exception, after which the id is still null, and
                // a null id from the server. In the first case the stored exception is replaced by
                // ErrorInvalidSubscriptionId.
                if (_subscriptionId == null)
                {
                    _initializationException = new UiEngineException(UiEngineErrorCode.ErrorInvalidSubscriptionId);
                    TraceError("Invalid subscriptionId received from server for layout updates");
                }
                else
                {
                    _revisedUpdateRate = _subscriptionId.RevisedUpdateRate;
                }

                //Initialization is async, so we should go ahead and post initialization completion callback.
                _initializationCompletionCallback(_initializationException);
            }));
        }

        /// <summary>
        /// With no server subscription, the continuation gets null at once. With no layout
        /// subscriptions, the server subscription is deleted now. Otherwise the continuation is
        /// stored and pending retries are dropped, and UninitializeIfRequiredOnOwnerThread deletes
        /// the subscription once the rest has drained.
        /// </summary>
        public void Uninitialize(Action<Exception> continuation)
        {
            _uninitializationRequested = true;

            if (_subscriptionId == null)
            {
                continuation(null);
            }
            else if (_layoutSubscriptions.Count == 0)
            {
                DeleteSubscription(continuation);
            }
            else
            {
                _uninitializationCallback = continuation;
                if (_retryTimer.IsEnabled)
                {
                    _subscribeRequestsToRetry = null;
                    _retryTimer.Stop();
                    _retryTimer.IsEnabled = false;
                }
            }
        }

        /// <summary>
        /// _subscriptionId is cleared before the delete is sent. Late data notifications carrying
        /// the old id then fail the Equals check in DataChangeCallback, and a later Uninitialize
        /// completes at once. The continuation receives any exception from EndDeleteSubscription.
        /// </summary>
        private void DeleteSubscription(Action<Exception> continuation)
        {
            var subscriptionId = _subscriptionId;
            _subscriptionId    = null;

            _deviceModel.BeginDeleteSubscription(subscriptionId, asyncResult =>
            {

                _ownerThread.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        _deviceModel.EndDeleteSubscription(asyncResult);
                        continuation(null);
                    }
                    catch (Exception e)
                    {
                        TraceError($"Failed to delete subscription for layout updates. Exception: {e}");
                        continuation(e);
                    }
                }));
            }, null);
        }

        /// <summary>
        /// Performs a one-time read of the node's current value. The Dictionary indexer throws
        /// KeyNotFoundException for an unknown handle. The result goes to the subscription's own
        /// callback, which gets Bad and a null layout on any failure.
        /// </summary>
        public void PostReadRequest(uint clientHandle)
        {
            var layoutSubscription = _layoutSubscriptions[clientHandle];
            var nodePath      = layoutSubscription.NodePath;
            var nodeSpecifier = new NodeSpecifier(nodePath, _useOnlineDeviceModel);

            var readSpecifiers = new uDTMList<ReadSpecifier>
            {
                new ReadSpecifier(nodeSpecifier, AttributeType.Value)
            };

            try
            {
                _deviceModel.BeginRead(readSpecifiers,
                                       false,
                                       0,
                                       result=>OnReadComplete(result, layoutSubscription),
                                       null);

            }
            catch (Exception e)
            {
                TraceError($"Failed to read layout information for nodepath: '{nodePath}'. Exception:{e}");
                layoutSubscription.LayoutUpdateCallback(StatusCode.Bad,null);
            }
        }

        private void OnReadComplete(IAsyncResult asyncResult, LayoutSubscription layoutSubscription)
        {
            _ownerThread.BeginInvoke(new Action(() =>
            {
                OnReadCompleteOnOwnerThread(asyncResult, layoutSubscription);

            }));
        }

        private void OnReadCompleteOnOwnerThread(IAsyncResult asyncResult, LayoutSubscription layoutSubscription)
        {
            uDTMList<ReadResult> results;
            try
            {
                results = _deviceModel.EndRead(asyncResult);
            }
            catch (Exception e)
            {
                TraceError($"Failed to read layout information for nodepath: '{layoutSubscription.NodePath}'. Exception:{e}");
                layoutSubscription.LayoutUpdateCallback(StatusCode.Bad, null);
                return;
            }

            // Exactly one result is expected because exactly one ReadSpecifier was sent.
            if ((results == null) || (results.Count != 1))
            {
                TraceError($"Invalid read results received for nodepath: '{layoutSubscription.NodePath}");
                layoutSubscription.LayoutUpdateCallback(StatusCode.Bad, null);
                return;
            }

            var              result = results[0];
            MenuT menuT  = ExtractLayoutInfomration(result.Value);
            if (menuT == null)
            {
                layoutSubscription.LayoutUpdateCallback(StatusCode.Bad, null);
            }
            else
            {
                // On success the read's own status code is passed through with the layout.
                layoutSubscription.LayoutUpdateCallback(result.StatusCode, menuT);
            }
        }

        /// <summary>
        /// The entry is registered before the server is asked, so Unsubscribe can find it while the
        /// subscribe is still in flight. For example, three Subscribe calls in one Dispatcher turn
        /// get handles n, n+1 and n+2. Only the first call posts HandlePendingSubscribeRequests,
        /// and all three travel in one BeginSubscribe.
        /// </summary>
        internal uint Subscribe(string nodePath, Action<StatusCode, MenuT> layoutUpdateCallback)
        {
   
            var clientHandle = _nextClientHandle++;
            var pendingSubscribe = new LayoutSubscription(nodePath,
                                                              clientHandle,
                                                              layoutUpdateCallback);

            _layoutSubscriptions.Add(pendingSubscribe.ClientHandle, pendingSubscribe);
            AddPendingSubscribeItemAndPostSubscribeRequest(pendingSubscribe);
            return clientHandle;
        }

        /// <summary>
        /// Detaching the batch first lets Subscribe calls made from now on start a new batch.
        /// Requests unsubscribed while they were queued are dropped here. The list therefore
        /// matches monitoredItems in order and count, and OnLayoutSubscribeCompleteOnOwnerThread
        /// pairs results with requests by that index.
        /// </summary>
        private void HandlePendingSubscribeRequests()
        {
            var pendingSubscribeRequests = _pendingSubscribeRequests;
            _pendingSubscribeRequests = null;
            pendingSubscribeRequests.RemoveAll(subscription => subscription.UnsubscribeRequested);

            var monitoredItems = new uDTMList<MonitoredItemSpecifier>();

            foreach (var subscription in pendingSubscribeRequests)
            {
                if (!subscription.UnsubscribeRequested)
                {
                    var node =new NodeSpecifier(subscription.NodePath, _useOnlineDeviceModel);
                    var item = new MonitoredItemSpecifier(node,
                        AttributeType.Value,
                        subscription.ClientHandle, _revisedUpdateRate);

                    monitoredItems.Add(item);
                }
            }

            try
            {
                TraceInfo($"Subscribing for {monitoredItems.Count} layout items.");
                _deviceModel.BeginSubscribe(_subscriptionId,
                                            monitoredItems,
                                            false,
                                            result => OnLayoutSubscribeComplete(result, pendingSubscribeRequests),
                                            null);
            }
            catch (Exception e)
            {
                // On a synchronous failure, every request in the batch is unregistered and given
                // Bad with a null layout.
                TraceError("Failed to subscribe for layout items. Exception:" + e);

                //post failure callback
                foreach (var subscription in pendingSubscribeRequests)
                {
                    _layoutSubscriptions.Remove(subscription.ClientHandle);
                    subscription.LayoutUpdateCallback(StatusCode.Bad, null);
                }
            }
        }

        private void OnLayoutSubscribeComplete(IAsyncResult result, List<LayoutSubscription> pendingSubscribeRequests)
        {
            _ownerThread.BeginInvoke(new Action(() =>
            {
                OnLayoutSubscribeCompleteOnOwnerThread(result, pendingSubscribeRequests);
            }));
        }

        /// <summary>
        /// Results are matched to requests by position. A thrown exception, a null list or a count
        /// mismatch fails the whole batch.
        /// </summary>
        private void OnLayoutSubscribeCompleteOnOwnerThread(IAsyncResult result, List<LayoutSubscription> pendingSubscribeRequests)
        {
            uDTMList<SubscribeResult> resultList;
            try
            {
                resultList = _deviceModel.EndSubscribe(result);
            }
            catch (Exception e)
            {
                TraceError("Failed to subscribe for layout items. Exception:" + e);
                foreach (var subscription in pendingSubscribeRequests)
                {
                    _layoutSubscriptions.Remove(subscription.ClientHandle);
                    subscription.LayoutUpdateCallback(StatusCode.Bad, null);
                }

                // The uninitialize check is posted so that, if a deletion is waiting and these
                // removals emptied the dictionary, the server subscription is deleted.
                UninitializeIfRequired();
                return;
            }

            if (resultList == null || resultList.Count != pendingSubscribeRequests.Count)
            {
                TraceError("Invalid subscribe results received.");
                foreach (var subscription in pendingSubscribeRequests)
                {
                    _layoutSubscriptions.Remove(subscription.ClientHandle);
                    subscription.LayoutUpdateCallback(StatusCode.Bad, null);
                }

                UninitializeIfRequired();
                return;
            }

            for (var i = 0; i < pendingSubscribeRequests.Count; i++)
            {
                var subscribeResult = resultList[i];
                var subscribe = pendingSubscribeRequests[i];
                // The id is stored even for cancelled requests, so that the server item can be
                // unsubscribed.
                subscribe.MonitoredItemId = subscribeResult.MonitoredItemId;

                // The client unsubscribed while this item had no monitored item id. Now that the
                // id is known, the item is removed from the server.
                if (subscribe.UnsubscribeRequested)
                {
                    AddPendingUnsubscribeItemAndPostUnsubscribeRequest(subscribe);
                    continue;
                }

                // These five Good codes count as success and end any retry cycle. Every other code
                // takes the retry path.
                switch (subscribeResult.ResultCode)
                {
                    case StatusCode.Good:
                    case StatusCode.GoodLocalOverride:
                    case StatusCode.GoodEdited:
                    case StatusCode.GoodPostActionFailed:
                    case StatusCode.GoodDependentValueChanged:
                        subscribe.RetryCount = 0;
                        break;

                    default:
                        // For example, RetryCount values 0 to 9 are incremented and retried. A
                        // failure that arrives when the count is already 10 is reported with the
                        // server's code and a null layout. The entry then stays registered but is
                        // not retried.
                        if (subscribe.RetryCount < MaxRetryCount)
                        {
                            subscribe.RetryCount++;
                            TraceWarning($"subscribe for layout nodepath '{subscribe.NodePath}' completed with " +
                                         $"'Bad_NodeInvalid' status code. Attempting to retry...:{subscribe.RetryCount}");
                            // If the server created no item, the request goes straight onto the
                            // retry list. Otherwise the server item is unsubscribed first, and
                            // OnLayoutUnsubscribeComplete queues the retry because RetryCount is
                            // now above zero.
                            if (subscribe.MonitoredItemId == null)
                            {
                                if (_uninitializationCallback == null)
                                {
                                    AddItemToSubscribeRetryList(subscribe);
                                }
                            }
                            else
                            {
                                AddPendingUnsubscribeItemAndPostUnsubscribeRequest(subscribe);
                            }
                        }
                        else
                        {
                            TraceError($"Failed for layout nodepath '{subscribe.NodePath}' " +
                                       $"even after{MaxRetryCount}' retries.");
                            subscribe.LayoutUpdateCallback(subscribeResult.ResultCode, null);
                        }

                        break;
                }
            }

            // The timer is started once, after the whole batch has been processed.
            if (_subscribeRequestsToRetry != null)
            {
                PostSubscribeRetryRequest();
            }
        }

        /// <summary>
        /// Posting the check defers it to a later Dispatcher turn.
        /// </summary>
        private void UninitializeIfRequired()
        {
            _ownerThread.BeginInvoke(new Action(() =>
            {
                UninitializeIfRequiredOnOwnerThread();
            }));
        }

        /// <summary>
        /// Proceeds only when no layout subscriptions remain, no subscribe batch is queued, and an
        /// Uninitialize continuation is waiting. The stored callback is cleared before deletion so
        /// the subscription is deleted only once. Returns whether deletion started.
        /// </summary>
        private bool UninitializeIfRequiredOnOwnerThread()
        {
            if ((_layoutSubscriptions.Count != 0)     ||
                (_pendingSubscribeRequests != null)   ||
                (_uninitializationCallback == null))
            {
                return false;
            }

            if (_retryTimer.IsEnabled)
            {
                _retryTimer.Stop();
                _retryTimer.IsEnabled = false;
            }

            _subscribeRequestsToRetry = null;

            var callback             = _uninitializationCallback;
            _uninitializationCallback = null;
            DeleteSubscription(callback);
            return true;
        }

        /// <summary>
        /// The first request in a Dispatcher turn creates the list and posts one handler. Later
        /// requests only append to it until that handler detaches the list.
        /// </summary>
        private void AddPendingSubscribeItemAndPostSubscribeRequest(LayoutSubscription pendingSubscribe)
        {
            if (_pendingSubscribeRequests == null)
            {
                _pendingSubscribeRequests = new List<LayoutSubscription>();
                _ownerThread.BeginInvoke(new Action(HandlePendingSubscribeRequests));
            }
            _pendingSubscribeRequests.Add(pendingSubscribe);
        }

        /// <summary>
        /// Unknown handles are ignored. Removing the entry at once stops data notifications from
        /// reaching its callback. An item with no server id yet, or one in a retry cycle, is only
        /// flagged, and the subscribe completion, the batch handler or the retry tick honour the
        /// flag. Otherwise a server unsubscribe is queued.
        /// </summary>
        internal void Unsubscribe(uint clientHandle)
        {
            if (!_layoutSubscriptions.TryGetValue(clientHandle, out var layoutSubscription))
            {
                return;
            }

            _layoutSubscriptions.Remove(clientHandle);
            if ((layoutSubscription.MonitoredItemId == null) || (layoutSubscription.RetryCount > 0))
            {
                layoutSubscription.UnsubscribeRequested = true;
                return;
            }

            AddPendingUnsubscribeItemAndPostUnsubscribeRequest(layoutSubscription);
        }

        /// <summary>
        /// Detaches the current batch so that new unsubscribes start another one. A synchronous
        /// failure is only traced.
        /// </summary>
        private void HandlePendingUnsubscribeRequests()
        {
            var pendingUnsubscribeRequests = _pendingUnsubscribeRequests;
            _pendingUnsubscribeRequests = null;

            var monitoredItemIds = new uDTMList<MonitoredItemId>();
            monitoredItemIds.AddRange(pendingUnsubscribeRequests.Select(req => req.MonitoredItemId));

            try
            {
                TraceInfo($"Unsubscribing for {monitoredItemIds.Count} layout items.");
                _deviceModel.BeginUnsubscribe(_subscriptionId,
                                              monitoredItemIds,
                                              ar => OnLayoutUnsubscribeComplete(ar, pendingUnsubscribeRequests),
                                              null);
            }
            catch (Exception e)
            {
                TraceError("Failed to unsubscribe for layout items. Exception:" + e);
            }
        }

        /// <summary>
        /// Whatever the outcome, every item's monitored item id is cleared. Items still wanted by
        /// the client and in a retry cycle go onto the retry list. Then either uninitialization
        /// proceeds, or the retry timer is started if it is not already running.
        /// </summary>
        private void OnLayoutUnsubscribeComplete(IAsyncResult result, List<LayoutSubscription> pendingUnsubscribeRequests)
        {
            _ownerThread.BeginInvoke(new Action(() =>
            {
                uDTMList<UnsubscribeResult> resultList = null;

                try
                {
                    resultList = _deviceModel.EndUnsubscribe(result);
                }
                catch (Exception e)
                {
                    TraceError("Failed to unsubscribe for layout items. Exception:" + e);
                }

                // Unsubscribe errors are only traced, and the loop below runs in every case.
                if (resultList == null)
                {
                    TraceError("Unsubscribe results are null.");
                }
                else if (resultList.Count != pendingUnsubscribeRequests.Count)
                {
                    TraceError($"Invalid unsubscribe results count recevied. Expected: {pendingUnsubscribeRequests.Count} Received: {resultList.Count}");
                }
                else if (resultList.Any(res => res.ResultCode != StatusCode.Good))
                {
                    TraceError("Unsubscribe returned bad result code.");
                }

                foreach (var request in pendingUnsubscribeRequests)
                {
                    request.MonitoredItemId = null;
                    if (!request.UnsubscribeRequested && (request.RetryCount > 0))
                    {
                        AddItemToSubscribeRetryList(request);
                    }
                }

                if (!UninitializeIfRequiredOnOwnerThread() &&
                    (_subscribeRequestsToRetry != null) &&
                    !_retryTimer.IsEnabled)
                {
                    PostSubscribeRetryRequest();
                }
            }));
        }

        private void AddPendingUnsubscribeItemAndPostUnsubscribeRequest(LayoutSubscription pendingUnsubscribe)
        {
            if (_pendingUnsubscribeRequests == null)
            {
                _pendingUnsubscribeRequests = new List<LayoutSubscription>();
                _ownerThread.BeginInvoke(new Action(HandlePendingUnsubscribeRequests));
            }
            _pendingUnsubscribeRequests.Add(pendingUnsubscribe);
        }

        /// <summary>
        /// Sets up a one-shot delay of 500 ms. Removing the handler before adding it keeps exactly
        /// one Tick registration across repeated calls.
        /// </summary>
        private void PostSubscribeRetryRequest()
        {
            _retryTimer.Interval  = new TimeSpan(0, 0, 0, 0, 500);
            _retryTimer.IsEnabled = true;
            _retryTimer.Tick -= OnSubscribeRetryTimerTick;
            _retryTimer.Tick += OnSubscribeRetryTimerTick;
            _retryTimer.Start();
        }

        /// <summary>
        /// Stops the timer so each arming fires once. It then detaches the retry list and puts the
        /// requests the client still wants into a new subscribe batch.
        /// </summary>
        private void OnSubscribeRetryTimerTick(object sender, EventArgs eventArgs)
        {
            if (_retryTimer.IsEnabled)
            {
                _retryTimer.Stop();
                _retryTimer.IsEnabled = false;
            }

            if (_subscribeRequestsToRetry == null)
            {
                return;
            }

            var requestsToRetry = _subscribeRequestsToRetry;
            _subscribeRequestsToRetry = null;

            foreach (var subscription in requestsToRetry)
            {
                if (!subscription.UnsubscribeRequested)
                {
                    AddPendingSubscribeItemAndPostSubscribeRequest(subscription);
                }
            }
        }
        
        /// <summary>
        /// The list is created on first use. Its being non-null is what tells the subscribe and
        /// unsubscribe completions to start the timer.
        /// </summary>
        private void AddItemToSubscribeRetryList(LayoutSubscription layoutSubscriptionToRetry)
        {
            if (_subscribeRequestsToRetry == null)
            {
                _subscribeRequestsToRetry = new List<LayoutSubscription>();
            }

            _subscribeRequestsToRetry.Add(layoutSubscriptionToRetry);
        }

        /// <summary>
        /// Ignores notifications whose subscription id is not the current one, which includes every
        /// notification after DeleteSubscription cleared it. Handles that are no longer registered
        /// are skipped. Values that do not yield a MenuT are traced but never reach the callback,
        /// unlike the read path, which reports Bad.
        /// </summary>
        private void DataChangeCallback(SubscriptionId subscriptionId, uDTMList<ChangeNotificationData> values)
        {
            _ownerThread.BeginInvoke(new Action(() =>
            {
                if (!Equals(_subscriptionId, subscriptionId))
                {
                    TraceError("SubscriptionId received in DataChangeCallback is either null or invalid.");
                    return;
                }

                if ((values == null) || (values.Count <= 0))
                {
                    return;
                }

                foreach (var notification in values)
                {
                    if (_layoutSubscriptions.TryGetValue(notification.ClientHandle, out var layoutSubscription))
                    {
                        var menuT = ExtractLayoutInfomration(notification.Value);
                        if (menuT != null)
                        {
                            layoutSubscription.LayoutUpdateCallback(notification.StatusCode, menuT);
                        }
                    }
                }
            }));
        }

        /// <summary>
        /// Accepts only a non-null value of DataType.String that really is a string. It
        /// deserializes that string with the configured validation flag and returns null unless the
        /// root item is a MenuT.
        /// </summary>
        private MenuT ExtractLayoutInfomration(DataValue dataValue)
        {
            if ((dataValue       == null) ||
                (dataValue.Value == null) ||
                (dataValue.DataType != DataType.String))
            {
                TraceError("Invalid layout update received. Reason: layout update is either null or value is not of type string.");
                return null;
            }

            if (!(dataValue.Value is string layoutXmlString))
            {
                TraceError("Invalid layout update received. Layout update is not a valid layout xml string.");
                return null;
            }

            var result = UidXmlSerializer.Deserialize(layoutXmlString, _validateUidInput, _trace);
            if (result == null)
            {
                return null;
            }

            return result.Item as MenuT;
        }

        /// <summary>
        /// All three trace helpers do nothing when no trace was supplied.
        /// </summary>
        private void TraceError(string message)
        {
            _trace?.TraceEvent(TraceEventTypes.Error, string.Empty,               message);
        }

        private void TraceWarning(string message)
        {
            _trace?.TraceEvent(TraceEventTypes.Warning, string.Empty,             message);
        }

        private void TraceInfo(string message)
        {
            _trace?.TraceEvent(TraceEventTypes.Information, string.Empty,        message);
        }

        /// <summary>
        /// Holds the per-client state. MonitoredItemId is null until the server assigns one and
        /// again after an unsubscribe. A RetryCount above zero marks a retry cycle.
        /// UnsubscribeRequested records a client unsubscribe that could not be sent to the server
        /// yet.
        /// </summary>
        private sealed class LayoutSubscription
        {
            private readonly string                                  _nodePath;
            private readonly uint                                    _clientHandle;
            private readonly Action<StatusCode, MenuT> _layoutUpdateCallback;
            private          MonitoredItemId                         _monitoredItemId;

            public LayoutSubscription(string nodePath, uint clientHandle, Action<StatusCode, MenuT> layoutUpdateCallback)
            {
                _nodePath             = nodePath;
                _clientHandle         = clientHandle;
                _layoutUpdateCallback = layoutUpdateCallback;
                _monitoredItemId      = null;
            }

            public string NodePath => _nodePath;

            public uint ClientHandle => _clientHandle;

            public MonitoredItemId MonitoredItemId
            {
                get => _monitoredItemId;
                set => _monitoredItemId = value;
            }

            public bool UnsubscribeRequested { get; set; }
            public Action<StatusCode, MenuT> LayoutUpdateCallback => _layoutUpdateCallback;

            public uint RetryCount { get; set; }
        }
    }
}
