/*
 * Test doubles for the UI engine. TestRendererState gives view models a renderer state with fixed
 * settings and a dispatcher bound to the creating thread, and its Pump and PumpUntil run that
 * dispatcher's queue so posted work happens inside a test. TestDeviceModel implements IDeviceModel
 * in memory: node paths map to layout XML in Layouts, and each Begin call it supports completes
 * before returning. Its subscriptions push layouts back through the data change callback given
 * when the subscription is created, and it records what it was asked for tests to assert on.
 * DispatcherFactAttribute marks the tests that need a dispatcher Mono can't provide.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using Fdi.Ui;
using Fdi.Ui.Common.Utilities;
using Fdi.Ui.DataModel;
using Fdi.Ui.Presentation;
using Fdi.Ui.View;
using Fdi.Ui.ViewModel;
using Fdi.Ui.ViewModel.Layout;
using uFDI.Infrastructure.Datatypes;
using uFDI.Infrastructure.DeviceAccess;
using uFDI.Infrastructure.Dtm.Ui;
using uFDI.Infrastructure.Frame;

namespace Fdi.Ui.Tests
{
    /// <summary>The renderer state the view models see, without a renderer (no WPF element).</summary>
    internal sealed class TestRendererState : IUidRendererState
    {
        /// <summary>
        /// Fixed answers. The window, message box and controller members throw
        /// NotSupportedException, so code under test that reaches them fails the test.
        /// </summary>
        public Context Context { get; set; } = Context.Online;
        public ITrace Trace => null;
        public RegionInfo CurrentCountry => new RegionInfo("US");
        public CultureInfo CurrentCulture { get; set; } = CultureInfo.InvariantCulture;
        public LocalizedResources LocalizedResources => null;
        public ViewsFactory ViewFactory => null;
        public DeviceInstanceUiManager DeviceInstanceUiManager => null;
        public UidSettings UidSettings => null;
        public UidLayoutSettings LayoutSettings => UidLayoutSettings.HartLayoutSettings;
        public bool Specialist => true;
        public bool ValidateUidInput => true;
        public bool IsUiEnabled { get; set; } = true;
        /// <summary>
        /// Dispatcher.CurrentDispatcher binds to the thread that constructs the state, so the state
        /// must be built and pumped on the same thread.
        /// </summary>
        public Dispatcher Dispatcher { get; } = Dispatcher.CurrentDispatcher;
        public void OpenDetailsWindow(DeviceContext callerDeviceContext, MenuLayoutViewModelBase parentViewModel, MenuReferenceT menuReference, bool isModal) => throw new NotSupportedException();
        public void OpenSingleLayoutItemWindow(SingleLayoutItemViewModel singleLayoutItemViewModel, DeviceContext callerDeviceContext, MenuLayoutViewModelBase parentViewModel) => throw new NotSupportedException();
        public void DisplayWindow(MenuReferenceT menuReference, MenuLayoutViewModelBase parentMenuLayoutViewModel) => throw new NotSupportedException();
        public void ShowMessageBox(MessageBoxKind messageBoxKind, params object[] args) => throw new NotSupportedException();
        public MenuActionController GetMenuActionController(MenuLayoutViewModelBase menuLayoutViewModel, DeviceContext deviceContext) => throw new NotSupportedException();
        public bool RemoveMenuActionController(string nodepath, DeviceContext deviceContext) => false;
        /// <summary>
        /// Rethrows the reported exception so an unhandled error in view model code fails the test
        /// instead of being swallowed.
        /// </summary>
        public void RaiseUnhandledExceptionEvent(object sender, UnhandledExceptionEventArgs e) => throw e.ExceptionObject as Exception;

        /// <summary>Runs what was posted to the dispatcher.</summary>
        public void Pump()
        {
            // Each round posts a Background operation that ends a nested frame, so everything
            // queued at a higher priority runs first. Five rounds also let work queued by that
            // work run, up to that depth.
            for (int i = 0; i < 5; i++)
            {
                var frame = new DispatcherFrame();
                this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => frame.Continue = false));
                // PushFrame runs the queue until the posted operation sets Continue to false.
                Dispatcher.PushFrame(frame);
            }
        }

        /// <summary>Runs what was posted to the dispatcher, timers included, until done (5 s at most).</summary>
        public bool PumpUntil(Func<bool> done)
        {
            // Pumps every 20 ms until done holds or 5 seconds pass; the sleep lets timer-driven
            // work come due between pumps.
            for (DateTime end = DateTime.UtcNow.AddSeconds(5); !done() && DateTime.UtcNow < end; Thread.Sleep(20))
            {
                this.Pump();
            }

            // Checked once more so a condition met in the last round still counts.
            return done();
        }
    }

    /// <summary>
    /// A test of code that posts to its dispatcher with Dispatcher.BeginInvoke(Delegate, params object[]): Mono's WindowsBase
    /// throws NotImplementedException there, so the test runs on .NET only and is skipped under Mono.
    /// </summary>
    public sealed class DispatcherFactAttribute : Xunit.FactAttribute
    {
        public DispatcherFactAttribute()
        {
            // Mono.Runtime is a type only the Mono runtime has, so the skip applies there alone.
            if (Type.GetType("Mono.Runtime") != null)
            {
                this.Skip = "Mono's Dispatcher.BeginInvoke(Delegate, params object[]) is not implemented";
            }
        }
    }

    /// <summary>
    /// A device model whose nodes hold UID layouts: a subscription sends the layout on subscribe and on every change.
    /// </summary>
    internal sealed class TestDeviceModel : IDeviceModel
    {
        /// <summary>
        /// Maps client handle to node path for each item subscribed with Good; SetLayout uses it to
        /// find who watches a path.
        /// </summary>
        private readonly Dictionary<uint, string> _Monitored = new Dictionary<uint, string>();
        /// <summary>
        /// The callback from BeginCreateSubscription. SetLayout and BeginSubscribe call it, so a
        /// subscription must be created first.
        /// </summary>
        private Action<SubscriptionId, uDTMList<ChangeNotificationData>> _DataChange;
        /// <summary>
        /// Item ids start at 1 and rise by one for each Good subscribe result.
        /// </summary>
        private uint _NextItemId = 1;

        /// <summary>
        /// When set, BeginCreateSubscription throws instead of returning a result.
        /// </summary>
        public bool RefuseSubscriptions { get; set; }
        public Dictionary<string, string> Layouts { get; } = new Dictionary<string, string>();
        public SubscriptionId Subscription { get; private set; }
        public List<MonitoredItemSpecifier> Subscribed { get; } = new List<MonitoredItemSpecifier>();
        public List<MonitoredItemId> Unsubscribed { get; } = new List<MonitoredItemId>();

        /// <summary>Result codes for the next subscribes; a node not in Layouts is refused with BadInvalidNode.</summary>
        public Queue<StatusCode> SubscribeResults { get; } = new Queue<StatusCode>();

        /// <summary>
        /// Builds a UidLayoutInformation holding a Window-style MenuT with that path and label,
        /// serialized the way subscriptions and reads return it.
        /// </summary>
        public static string Layout(string nodePath, string label)
            => UidXmlSerializer.Serialize(new UidLayoutInformation { Item = new MenuT { NodePath = nodePath, Label = label, Style = MenuStyleT.Window, StyleSpecified = true } });

        /// <summary>
        /// Stores the new layout and sends one notification with a Good change for each client
        /// handle watching the path. With no handle watching, an empty list is still sent.
        /// </summary>
        public void SetLayout(string nodePath, string layoutXml)
        {
            this.Layouts[nodePath] = layoutXml;
            var changes = this._Monitored.Where(m => m.Value == nodePath).Select(m => Change(m.Key, layoutXml));
            this._DataChange(this.Subscription, new uDTMList<ChangeNotificationData>(changes));
        }

        private static ChangeNotificationData Change(uint clientHandle, string layoutXml)
            => new ChangeNotificationData { ClientHandle = clientHandle, StatusCode = StatusCode.Good, Value = new DataValue { Value = layoutXml, DataType = DataType.String } };

        /// <summary>
        /// Completes the result before returning it, so callers of the Begin methods always get a
        /// finished result.
        /// </summary>
        private static IAsyncResult Done<T>(T result, AsyncCallback callback, object asyncState)
        {
            var asyncResult = new ManualAsyncResult<T>(callback, asyncState);
            asyncResult.ReportCompletion(result);
            return asyncResult;
        }

        /// <summary>
        /// Only results made by Done can be ended here.
        /// </summary>
        private static T End<T>(IAsyncResult asyncResult) => ((ManualAsyncResult<T>)asyncResult).Result;

        public IAsyncResult BeginCreateSubscription(uint requestedUpdateRate, Action<SubscriptionId, uDTMList<ChangeNotificationData>> dataChangeCallback, AsyncCallback callback, object asyncState)
        {
            if (this.RefuseSubscriptions)
            {
                throw new InvalidOperationException("The device model is closed.");
            }

            this._DataChange = dataChangeCallback;
            // Always revises the update rate to 250, whatever rate was requested.
            this.Subscription = new SubscriptionId { Id = Guid.NewGuid(), RevisedUpdateRate = 250 };
            return Done(this.Subscription, callback, asyncState);
        }

        public SubscriptionId EndCreateSubscription(IAsyncResult asyncResult) => End<SubscriptionId>(asyncResult);

        public IAsyncResult BeginDeleteSubscription(SubscriptionId subscriptionId, AsyncCallback callback, object asyncState)
        {
            // Only the current subscription can be deleted. Deleting clears Subscription, and any
            // other id throws ArgumentException.
            this.Subscription = Equals(subscriptionId, this.Subscription) ? null : throw new ArgumentException("unknown subscription");
            return Done(true, callback, asyncState);
        }

        public void EndDeleteSubscription(IAsyncResult asyncResult) => End<bool>(asyncResult);

        public IAsyncResult BeginSubscribe(SubscriptionId subscriptionId, uDTMList<MonitoredItemSpecifier> monitoredItemsToAdd, bool returnInnerErrorInfo, AsyncCallback callback, object asyncState)
        {
            // Every specifier is recorded, refused ones included, so a retry appears as a second
            // entry.
            this.Subscribed.AddRange(monitoredItemsToAdd);
            var results = new uDTMList<SubscribeResult>();
            var initial = new uDTMList<ChangeNotificationData>();
            foreach (MonitoredItemSpecifier item in monitoredItemsToAdd)
            {
                // A queued code takes precedence; otherwise a node with a layout is Good and any
                // other is BadInvalidNode. For example, with BadInvalidNode queued for an existing
                // path, the first subscribe is refused and the next, with the queue empty, is
                // Good.
                StatusCode code = this.SubscribeResults.Count > 0 ? this.SubscribeResults.Dequeue() : this.Layouts.ContainsKey(item.Node.NodePath) ? StatusCode.Good : StatusCode.BadInvalidNode;
                // Only Good results get a monitored item id.
                results.Add(new SubscribeResult { ResultCode = code, MonitoredItemId = code == StatusCode.Good ? new MonitoredItemId { Id = this._NextItemId++ } : null });
                if (code == StatusCode.Good)
                {
                    this._Monitored[item.ClientHandle] = item.Node.NodePath;
                    initial.Add(Change(item.ClientHandle, this.Layouts[item.Node.NodePath]));
                }
            }

            // The subscribe result is completed before the initial layouts are sent, and the data
            // change is raised even when no item succeeded.
            IAsyncResult asyncResult = Done(results, callback, asyncState);
            this._DataChange(subscriptionId, initial);
            return asyncResult;
        }

        public uDTMList<SubscribeResult> EndSubscribe(IAsyncResult asyncResult) => End<uDTMList<SubscribeResult>>(asyncResult);

        public IAsyncResult BeginUnsubscribe(SubscriptionId subscriptionId, uDTMList<MonitoredItemId> monitoredItemIds, AsyncCallback callback, object asyncState)
        {
            // Records the ids and answers Good for each one, known or not.
            this.Unsubscribed.AddRange(monitoredItemIds);
            return Done(new uDTMList<UnsubscribeResult>(monitoredItemIds.Select(id => new UnsubscribeResult { ResultCode = StatusCode.Good })), callback, asyncState);
        }

        public uDTMList<UnsubscribeResult> EndUnsubscribe(IAsyncResult asyncResult) => End<uDTMList<UnsubscribeResult>>(asyncResult);

        public IAsyncResult BeginRead(uDTMList<ReadSpecifier> attributesToRead, bool returnInnerErrorInfo, uint maxAge, AsyncCallback callback, object asyncState)
        {
            // One result per specifier, in order: the stored layout XML as a string value, or
            // BadInvalidNode for a path without a layout.
            var results = attributesToRead.Select(r => this.Layouts.TryGetValue(r.Node.NodePath, out string xml)
                ? new ReadResult { StatusCode = StatusCode.Good, Value = new DataValue { Value = xml, DataType = DataType.String } }
                : new ReadResult { StatusCode = StatusCode.BadInvalidNode });
            return Done(new uDTMList<ReadResult>(results), callback, asyncState);
        }

        public uDTMList<ReadResult> EndRead(IAsyncResult asyncResult) => End<uDTMList<ReadResult>>(asyncResult);

        public IAsyncResult BeginWrite(uDTMList<WriteSpecifier> variablesToWrite, bool returnInnerErrorInfo, AsyncCallback callback, object asyncState) => throw new NotSupportedException();
        public uDTMList<WriteResult> EndWrite(IAsyncResult asyncResult) => throw new NotSupportedException();
        public IAsyncResult BeginInvokeAction(NodeSpecifier node, ActionRequestHandler actionRequestHandler, AsyncCallback callback, object asyncState) => throw new NotSupportedException();
        public DataValue EndInvokeAction(IAsyncResult asyncResult) => throw new NotSupportedException();
        public void CancelInvokeAction(IAsyncResult asyncResult) => throw new NotSupportedException();
    }
}
