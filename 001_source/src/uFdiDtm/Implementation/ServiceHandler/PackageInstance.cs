using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using FdiPackageEngine;
using uFDI.Infrastructure;
using uFDI.Infrastructure.Datatypes;
using uFDI.Infrastructure.DeviceAccess;
using uFdiDtm.DataContracts;
using uFdiDtm.DataContracts.ActionManagement;
using uFdiDtm.DataContracts.Communication;
using uFdiDtm.DataContracts.UpDownload;
using uFdiDtm.Host.Logging;
using uFdiDtm.Interfaces;

namespace uFdiDtm.Implementation.ServiceHandler
{
    /// <summary>
    /// A package instance a session loaded: the engine's device model, and the client that reaches the device
    /// (transactions), answers builtin requests and dialogs, and hears data changes.
    /// </summary>
    internal class PackageInstance : IDisposable
    {
        #region Fields

        /// <summary>The instances loaded in the server, by id: under Mono a session channel takes no message while a call
        /// on it waits, so a client answers or cancels that call's work through another channel of its session.</summary>
        private static readonly Dictionary<string, PackageInstance> _Loaded = new Dictionary<string, PackageInstance>();
        /// <summary>
        /// Works in flight, by transaction id. An entry exists only while Run executes its work.
        /// </summary>
        private readonly Dictionary<Guid, Work> _Works = new Dictionary<Guid, Work>();
        private readonly Dictionary<Guid, Subscription> _Subscriptions = new Dictionary<Guid, Subscription>();
        private readonly SemaphoreSlim _TransactionGate;
        /// <summary>
        /// Item ids come from Interlocked.Increment, so they are unique across all subscriptions of
        /// this instance and start at 1.
        /// </summary>
        private int _LastItemId;

        #endregion

        /// <summary>Work on the device under a transaction id: cancelled by Cancel, continued by a response.</summary>
        internal class Work
        {
            public Guid Id;
            public bool Cancelled;
            public object Response;
            public readonly ManualResetEvent Signal = new ManualResetEvent(false);
        }

        private class Subscription
        {
            public SubscriptionId Id;
            public EditContextReference EditContext;
            public Timer Timer;
            public readonly Dictionary<uint, MonitoredItemSpecifier> Items = new Dictionary<uint, MonitoredItemSpecifier>();
            public readonly Dictionary<uint, string> Sent = new Dictionary<uint, string>();
        }

        /// <param name="transactionGate">One transaction at a time on the session's callback channel: Mono hands replies to requests in their order.</param>
        public PackageInstance(string instanceId, DeviceModel model, IPackageInstanceCallbackService callback, SemaphoreSlim transactionGate)
        {
            _TransactionGate = transactionGate;
            this.InstanceId = instanceId;
            this.Model = model;
            this.Callback = callback;
            // Replaces any instance already registered under the same id. Dispose removes it.
            lock (_Loaded) _Loaded[instanceId] = this;
        }

        /// <summary>A loaded instance of any session; null when there is none with this id.</summary>
        public static PackageInstance Find(string instanceId)
        {
            // A null id is looked up as the empty string because Dictionary throws on a null key.
            lock (_Loaded) return _Loaded.TryGetValue(instanceId ?? string.Empty, out PackageInstance instance) ? instance : null;
        }

        public string InstanceId { get; }

        public DeviceModel Model { get; }

        public IPackageInstanceCallbackService Callback { get; }

        /// <summary>False while the client released or aborted the communication: device I/O fails.</summary>
        public bool CommunicationEnabled { get; set; } = true;

        #region Work, transactions, responses

        /// <summary>Runs work on the device under a transaction id (a new one for Guid.Empty), so that Cancel and responses find it.</summary>
        public T Run<T>(Guid transactionId, Func<Work, T> work)
        {
            var item = new Work { Id = transactionId == Guid.Empty ? Guid.NewGuid() : transactionId };
            lock (_Works) _Works[item.Id] = item;
            try
            {
                return work(item);
            }
            finally
            {
                // After this, Respond and Cancel for the id find nothing and do nothing.
                lock (_Works) _Works.Remove(item.Id);
            }
        }

        /// <summary>The HART channel of a work: each command is a transaction the client sends to the device.</summary>
        public HartChannel Channel(Work work)
        {
            return (command, data) =>
            {
                // These checks come before the gate is taken, so a disabled or cancelled work
                // never holds the gate.
                if (!this.CommunicationEnabled) throw new InvalidOperationException("The communication is disabled");
                if (work.Cancelled) throw new OperationCanceledException();
                var request = new List<CSTransactionRequest> { new CSTransactionRequest { CommandNumber = command, Data = data } };
                // The gate is released exactly once on every path: in the catch below if Begin
                // fails, otherwise by EndTransaction.
                _TransactionGate.Wait();
                IAsyncResult pending;
                try
                {
                    pending = this.Callback.BeginTransaction(work.Id, request, null, null);
                }
                catch
                {
                    _TransactionGate.Release();
                    throw;
                }

                // Wakes on the reply or on work.Signal, which Cancel and Respond both set. A
                // Respond wake-up falls through to the blocking EndTransaction.
                WaitHandle.WaitAny(new[] { pending.AsyncWaitHandle, work.Signal });
                // A cancel that arrives after the reply is ignored, and the reply is used.
                if (work.Cancelled && !pending.IsCompleted)
                {
                    // the reply is awaited all the same: under Mono only a call in progress leaves it to the callback channel
                    try
                    {
                        this.Callback.CancelTransaction(work.Id);
                    }
                    finally
                    {
                        // In finally, so the gate is released even when CancelTransaction throws.
                        this.EndTransaction(pending);
                    }

                    throw new OperationCanceledException();
                }

                // One request was sent, so exactly one response is expected. Single throws
                // otherwise.
                CSTransactionResponse response = this.EndTransaction(pending).Single();
                if (response.ResponseCode != 0) throw new HartException(response.ResponseCode);
                return response.Data ?? new byte[0];
            };
        }

        /// <summary>The builtin requests of a method's work: each one goes to the client, the work goes on at its response.</summary>
        public BuiltinRequest Ask(Work work)
        {
            return (kind, message, variable, value, options) =>
            {
                var request = new BuiltinArgs
                {
                    InstanceId = this.InstanceId, TransactionId = work.Id, RequestType = kind, Message = message,
                    NodePath = variable?.Path, Value = value, Options = options ?? new List<string>()
                };
                // A null result means the work was cancelled or the client answered with something
                // other than ActionResponseInfo. Either way the method ends.
                var response = this.Wait(work, () => this.Callback.OnHandleActionRequestCallback(this.InstanceId, request)) as ActionResponseInfo;
                if (response == null || response.Abort) throw new OperationCanceledException("The method was aborted");
                return response.Value;
            };
        }

        /// <summary>Asks the client an up/download question; returns the index of the button chosen, -1 when cancelled.</summary>
        public int Dialog(Work work, string message, params string[] buttons)
        {
            var request = new DialogRequest { Message = message, Buttons = buttons.ToList() };
            // Also -1 when the response is not a DialogResponse.
            return (this.Wait(work, () => this.Callback.OnHandleUpDownloadDialogRequestCallback(work.Id, request)) as DialogResponse)?.SelectedButton ?? -1;
        }

        /// <summary>Continues the work waiting for a response under this transaction id.</summary>
        public void Respond(Guid transactionId, object response)
        {
            this.Signal(transactionId, work => work.Response = response);
        }

        /// <summary>Cancels the work under this transaction id: its transaction is cancelled at the client, a method ends.</summary>
        public void Cancel(Guid transactionId)
        {
            this.Signal(transactionId, work => work.Cancelled = true);
        }

        #endregion

        #region Subscriptions

        /// <summary>A subscription reading its items at the granted rate (100 ms at least).</summary>
        public SubscriptionData CreateSubscription(EditContextReference editContext, uint requestedUpdateRate)
        {
            var subscription = new Subscription
            {
                Id = new SubscriptionId { Id = Guid.NewGuid(), RevisedUpdateRate = Math.Max(requestedUpdateRate, 100) },
                EditContext = editContext
            };
            // The timer is created without a due time. It is registered before it is armed, so
            // Tick's re-arm check already finds the subscription.
            subscription.Timer = new Timer(state => this.Tick(subscription));
            lock (_Subscriptions) _Subscriptions[subscription.Id.Id] = subscription;
            // One-shot: Tick re-arms the timer after each read, so ticks of one subscription never
            // overlap.
            subscription.Timer.Change(subscription.Id.RevisedUpdateRate, Timeout.Infinite);
            return new SubscriptionData { SubscriptionId = subscription.Id, RevisedUpdateRate = subscription.Id.RevisedUpdateRate };
        }

        /// <summary>Deletes a subscription.</summary>
        public void DeleteSubscription(SubscriptionId subscriptionId)
        {
            Subscription subscription = this.GetSubscription(subscriptionId);
            // Removed under the same lock Tick re-arms under, so a running tick does not re-arm a
            // deleted subscription.
            lock (_Subscriptions) _Subscriptions.Remove(subscription.Id.Id);
            subscription.Timer.Dispose();
        }

        /// <summary>Adds items to a subscription: each item of a node of the device model gets an id.</summary>
        public uDTMList<SubscribeResult> Subscribe(SubscriptionId subscriptionId, uDTMList<MonitoredItemSpecifier> items)
        {
            Subscription subscription = this.GetSubscription(subscriptionId);
            if (items == null || items.Count == 0) throw new FdiNothingToDoException("No items to subscribe");
            var results = new uDTMList<SubscribeResult>();
            foreach (MonitoredItemSpecifier item in items)
            {
                // A node not in the package gets BadInvalidNode and consumes no id. Results keep
                // the order of items.
                if (!this.Model.Package.Nodes.ContainsKey(item.Node?.NodePath ?? string.Empty))
                {
                    results.Add(new SubscribeResult { ResultCode = StatusCode.BadInvalidNode });
                    continue;
                }

                var id = new MonitoredItemId { Id = (uint)Interlocked.Increment(ref _LastItemId) };
                lock (subscription) subscription.Items[id.Id] = item;
                results.Add(new SubscribeResult { MonitoredItemId = id, ResultCode = StatusCode.Good });
            }

            return results;
        }

        /// <summary>Removes items from a subscription.</summary>
        public uDTMList<UnsubscribeResult> Unsubscribe(SubscriptionId subscriptionId, uDTMList<MonitoredItemId> itemIds)
        {
            Subscription subscription = this.GetSubscription(subscriptionId);
            if (itemIds == null || itemIds.Count == 0) throw new FdiNothingToDoException("No items to unsubscribe");
            var results = new uDTMList<UnsubscribeResult>();
            lock (subscription)
            {
                foreach (MonitoredItemId id in itemIds)
                {
                    // Item ids are never reused, so dropping Sent here is only cleanup. An unknown
                    // id gets BadInvalidNode.
                    subscription.Sent.Remove(id.Id);
                    results.Add(new UnsubscribeResult { ResultCode = subscription.Items.Remove(id.Id) ? StatusCode.Good : StatusCode.BadInvalidNode });
                }
            }

            return results;
        }

        #endregion

        /// <summary>Stops the subscriptions and ends the waiting work.</summary>
        public void Dispose()
        {
            // Removed from _Loaded first, so Find stops returning the instance before its work is
            // ended.
            lock (_Loaded) _Loaded.Remove(this.InstanceId);
            lock (_Subscriptions)
            {
                _Subscriptions.Values.ToList().ForEach(s => s.Timer.Dispose());
                _Subscriptions.Clear();
            }

            // Cancel takes the _Works lock again; Monitor locks are reentrant on the same thread.
            lock (_Works) _Works.Keys.ToList().ForEach(this.Cancel);
        }

        #region Private

        private List<CSTransactionResponse> EndTransaction(IAsyncResult pending)
        {
            try
            {
                return this.Callback.EndTransaction(pending);
            }
            finally
            {
                _TransactionGate.Release();
            }
        }

        private object Wait(Work work, Action request)
        {
            // Reset and clear before sending, so a signal left from an earlier request does not
            // complete this one. A Respond arriving between request() and WaitOne stays set on the
            // ManualResetEvent.
            work.Signal.Reset();
            work.Response = null;
            request();
            // Already cancelled: no wait, and the result is null.
            if (!work.Cancelled) work.Signal.WaitOne();
            return work.Cancelled ? null : work.Response;
        }

        private void Signal(Guid transactionId, Action<Work> change)
        {
            Work work;
            lock (_Works) _Works.TryGetValue(transactionId, out work);
            if (work != null)
            {
                change(work);
                work.Signal.Set();
            }
        }

        private Subscription GetSubscription(SubscriptionId subscriptionId)
        {
            lock (_Subscriptions)
            {
                // A null id is looked up as Guid.Empty. Subscriptions use Guid.NewGuid ids, so the
                // lookup misses and the method throws.
                return _Subscriptions.TryGetValue(subscriptionId?.Id ?? Guid.Empty, out Subscription subscription) ? subscription
                    : throw new FdiInvalidSubscriptionIdException("No such subscription");
            }
        }

        /// <summary>Reads a subscription's items and tells the client those that changed since they were last sent.</summary>
        private void Tick(Subscription subscription)
        {
            try
            {
                KeyValuePair<uint, MonitoredItemSpecifier>[] items;
                // Snapshot taken so that device reads run outside the subscription lock.
                lock (subscription) items = subscription.Items.ToArray();
                var changes = new uDTMList<ChangeNotificationData>();
                var sentNow = new Dictionary<uint, string>();
                // One transaction id for the whole tick, so Dispose can cancel its reads. ToList
                // forces the lazy Select to run inside Run, before the work entry is removed.
                this.Run(Guid.NewGuid(), work => items.Select(item =>
                {
                    ReadResult result = this.Model.Read(new ReadSpecifier(item.Value.Node, item.Value.Attribute), subscription.EditContext, subscription.Id.RevisedUpdateRate, this.Channel(work));
                    // Status and value as text, for example "Good:12.5". An item is reported when
                    // it is read for the first time or when this text changes.
                    string text = result.StatusCode + ":" + result.Value?.Value;
                    lock (subscription)
                    {
                        // An item unsubscribed during the read is not reported.
                        if (subscription.Items.ContainsKey(item.Key) && (!subscription.Sent.TryGetValue(item.Key, out string sent) || sent != text))
                        {
                            sentNow[item.Key] = text;
                            changes.Add(new ChangeNotificationData { ClientHandle = item.Value.ClientHandle, Value = result.Value, StatusCode = result.StatusCode });
                        }
                    }

                    return result;
                }).ToList());
                if (changes.Count > 0) this.Callback.OnDataChangeCallback(subscription.Id, changes);
                lock (subscription)
                {
                    // Sent is updated only after the callback, and only for items still
                    // subscribed. If the callback throws, the same changes are reported again on
                    // the next tick.
                    foreach (var sent in sentNow) if (subscription.Items.ContainsKey(sent.Key)) subscription.Sent[sent.Key] = sent.Value;
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged, and the timer is re-armed below anyway.
                Logger.LogError("uFdiDtm.Implementation.ServiceHandler.PackageInstance.Tick", ex.ToString());
            }

            lock (_Subscriptions)
            {
                if (_Subscriptions.ContainsKey(subscription.Id.Id)) subscription.Timer.Change(subscription.Id.RevisedUpdateRate, Timeout.Infinite);
            }
        }

        #endregion
    }
}
