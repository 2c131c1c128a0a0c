/*
 * Tests LayoutSubscriptionManager against the in-memory TestDeviceModel and TestRendererState.
 * Each test creates the manager, subscribes node paths with OnUpdate as the callback, and pumps
 * the state's dispatcher until the expected updates or device calls are recorded. The device model
 * finishes the calls used here before returning, so only the manager's dispatcher posts need
 * pumping. The assertions check what the manager delivers, which is the status and deserialized
 * MenuT in arrival order. They also check what it asked of the device: the Subscribed and
 * Unsubscribed lists and the subscription itself.
 */
using System;
using System.Collections.Generic;
using Fdi.Ui.DataModel;
using uFDI.Infrastructure.DeviceAccess;
using Xunit;

namespace Fdi.Ui.Tests
{
    public class LayoutSubscriptionManagerTests
    {
        private const string Path = "/process_variables";
        private readonly TestDeviceModel _Device = new TestDeviceModel();
        private readonly List<Tuple<StatusCode, MenuT>> _Updates = new List<Tuple<StatusCode, MenuT>>();
        /// <summary>
        /// Set by Create; a test that never calls Create builds its own state.
        /// </summary>
        private TestRendererState _State;

        // The state (and its dispatcher) is made on the thread the test runs on.
        private LayoutSubscriptionManager Create()
        {
            this._State = new TestRendererState();
            this._Device.Layouts[Path] = TestDeviceModel.Layout(Path, "PV");
            // Starts non-null, so the Assert.Null after pumping passes only if the manager
            // reported the end of its initialization with a null error.
            Exception initialization = new InvalidOperationException("not completed");
            var manager = new LayoutSubscriptionManager(this._Device, this._State, e => initialization = e);
            this._State.Pump();
            Assert.Null(initialization);
            return manager;
        }

        [Fact]
        public void SubscriptionTheDeviceModelRefusesFailsTheInitialization()
        {
            // Makes BeginCreateSubscription throw. The failure must reach the callback as a
            // UiEngineException with no pumping at all, which is why this test is a plain Fact.
            this._Device.RefuseSubscriptions = true;
            Exception initialization = null;
            new LayoutSubscriptionManager(this._Device, new TestRendererState(), e => initialization = e);
            Assert.Equal(UiEngineErrorCode.ErrorCreateLayoutSubscription, ((UiEngineException)initialization).ErrorCode);
        }

        /// <summary>
        /// Records each update in arrival order; the tests index into _Updates by that order.
        /// </summary>
        private void OnUpdate(StatusCode statusCode, MenuT layout) => this._Updates.Add(Tuple.Create(statusCode, layout));

        [DispatcherFact]
        public void SubscribeDeliversTheLayoutAndItsUpdates()
        {
            var manager = this.Create();
            manager.Subscribe(Path, this.OnUpdate);
            Assert.True(this._State.PumpUntil(() => this._Updates.Count == 1));
            // The first specifier the manager sent. 250 is the RevisedUpdateRate the test device
            // model gives every subscription.
            Assert.Equal(Path, this._Device.Subscribed[0].Node.NodePath);
            Assert.True(this._Device.Subscribed[0].Node.Online);
            Assert.Equal(250u, this._Device.Subscribed[0].SamplingInterval);

            // Raises a data change for each client handle watching Path, which produces the second
            // update.
            this._Device.SetLayout(Path, TestDeviceModel.Layout(Path, "Process variables"));
            Assert.True(this._State.PumpUntil(() => this._Updates.Count == 2));
            Assert.Equal(StatusCode.Good, this._Updates[1].Item1);
            Assert.Equal("Process variables", this._Updates[1].Item2.Label);
        }

        [DispatcherFact]
        public void ReadDeliversTheLayoutAndBadForOneThatIsNoUid()
        {
            var manager = this.Create();
            uint handle = manager.Subscribe(Path, this.OnUpdate);
            Assert.True(this._State.PumpUntil(() => this._Updates.Count == 1));
            this._Device.Layouts[Path] = TestDeviceModel.Layout(Path, "Read");
            manager.PostReadRequest(handle);
            Assert.True(this._State.PumpUntil(() => this._Updates.Count == 2));
            Assert.Equal("Read", this._Updates[1].Item2.Label);

            // This is not a UidLayoutInformation document, so the read layout can't be
            // deserialized and the update is Bad with a null layout.
            this._Device.Layouts[Path] = "<Menu/>";
            manager.PostReadRequest(handle);
            Assert.True(this._State.PumpUntil(() => this._Updates.Count == 3));
            Assert.Equal(Tuple.Create(StatusCode.Bad, (MenuT)null), this._Updates[2]);
        }

        [DispatcherFact]
        public void RefusedSubscribeIsRetried()
        {
            var manager = this.Create();
            // Refuses only the first subscribe. The manager's retry is the second Subscribed
            // entry, and it gets the Good result and the initial layout.
            this._Device.SubscribeResults.Enqueue(StatusCode.BadInvalidNode);
            uint handle = manager.Subscribe(Path, this.OnUpdate);
            Assert.True(this._State.PumpUntil(() => this._Updates.Count == 1));
            Assert.Equal(2, this._Device.Subscribed.Count);
            Assert.Equal("PV", this._Updates[0].Item2.Label);

            // Once the retry succeeded, unsubscribing removes the monitored item.
            manager.Unsubscribe(handle);
            // Unsubscribed counts the monitored item ids sent to BeginUnsubscribe, so the manager
            // must hold the id the retry returned.
            Assert.True(this._State.PumpUntil(() => this._Device.Unsubscribed.Count == 1));
        }

        [DispatcherFact]
        public void SubscriptionUnsubscribedBeforeItsBatchIsSentLeavesTheOthersSubscribed()
        {
            var manager = this.Create();
            this._Device.Layouts["/device"] = TestDeviceModel.Layout("/device", "Device");
            uint handle = manager.Subscribe(Path, this.OnUpdate);
            manager.Subscribe("/device", this.OnUpdate);
            // Unsubscribed before any pumping, so it is dropped before its batch reaches the
            // device; only /device delivers a layout.
            manager.Unsubscribe(handle);
            Assert.True(this._State.PumpUntil(() => this._Updates.Count == 1));
            Assert.Equal(StatusCode.Good, this._Updates[0].Item1);
            Assert.Equal("Device", this._Updates[0].Item2.Label);
        }

        [DispatcherFact]
        public void UninitializeUnsubscribesAndDeletesTheSubscription()
        {
            var manager = this.Create();
            uint handle = manager.Subscribe(Path, this.OnUpdate);
            Assert.True(this._State.PumpUntil(() => this._Updates.Count == 1));
            bool deleted = false;
            manager.Unsubscribe(handle);
            // The callback gets a null error once the subscription is deleted, and
            // BeginDeleteSubscription records the deletion by clearing Subscription.
            manager.Uninitialize(e => deleted = e == null);
            Assert.True(this._State.PumpUntil(() => deleted));
            Assert.Single(this._Device.Unsubscribed);
            Assert.Null(this._Device.Subscription);
        }
    }
}
