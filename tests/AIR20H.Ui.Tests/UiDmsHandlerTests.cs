/*
 * Tests UiDmsHandler, the device model a UI works through, against the server fixture and a
 * simulated HART device: node reads and menu layouts, edit contexts, actions, error routing and
 * UIP unpacking. HandlerConnector.Open first registers a connector with the BO under an invoke id
 * and then builds the handler on the same BO. From then on the connector deserializes what the BO
 * sends that UI and hands it to the handler. Each test opens and disposes its own Dtm, so only the
 * shared ServerFixture outlives a test.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using Air20H.Dtm.BO.Tests;
using Fdi.Ui;
using Fdi.Ui.DataModel;
using uDTM.Common;
using uDTM.Core2;
using uDTMBase.Common;
using uFDI.Infrastructure;
using uFDI.Infrastructure.Datatypes;
using uFDI.Infrastructure.DeviceAccess;
using uFdiDtm.Common;
using uFdiDtm.Common.Utility;
using uFdiDtm.DataContracts.ActionManagement;
using uFdiDtm.DeviceUI;
using uFdiDtm.DeviceUI.Model;
using uFdiDtm.DeviceUI.ViewModel;
using Xunit;

namespace AIR20H.Ui.Tests
{
    /// <summary>The BO's notices passed on to a UiDmsHandler as UIDeviceModel passes them (FDI responses, action requests, data changes).</summary>
    public sealed class HandlerConnector : IUDtmBOConnector2
    {
        /// <summary>
        /// Every routed notice goes to this handler, and Open assigns it as its last step.
        /// </summary>
        public UiDmsHandler Handler;

        /// <summary>
        /// Only ActionRequest and DataChange events are passed on, each from its argument's string
        /// form; any other event type is dropped but still answered with true.
        /// </summary>
        public bool NotifyDtmEvent(EventTypes2 eventType, object eventArg)
        {
            if (eventType == EventTypes2.ActionRequest) Handler.InvokeActionRequest(DataContractSerializer<BuiltinArgs>.Deserialize(eventArg.ToString()));
            if (eventType == EventTypes2.DataChange)
            {
                // The notifications carry their subscription id, so the handler can match the
                // values to one of its subscriptions.
                var notifications = DataContractSerializer<DataChangeNotifications>.Deserialize(eventArg.ToString());
                Handler.InvokeDataChangeCallback(notifications.SubscriptionId, notifications.Values);
            }

            return true;
        }

        public void NotifyUI(string response)
        {
            // A response that deserializes to null is dropped; every other response is passed to
            // the handler whatever its invoke id.
            var fdiResponse = DataContractSerializer<FdiResponse>.Deserialize(response);
            if (fdiResponse != null) Handler.InvokeFdiResponse(fdiResponse);
        }

        /// <summary>A UI of the DTM: its connector registered with the BO, its handler made as UIDeviceModel makes it.</summary>
        public static UiDmsHandler Open(Dtm dtm, string invokeId)
        {
            var connector = new HandlerConnector();
            // The invoke id names this UI to the BO; a second Open with another id gives a second,
            // separate UI on the same DTM.
            dtm.Bo.OnActiveXInit(invokeId, connector);
            // The handler is built on the same BO the connector was registered with, and its
            // logger writes to the temp folder.
            return connector.Handler = new UiDmsHandler(dtm.Bo, new Logger("tests", Path.GetTempPath(), null));
        }
    }

    public class UiDmsHandlerTests : IClassFixture<ServerFixture>
    {
        /// <summary>
        /// Reads one node's value attribute by pairing BeginRead with EndRead on the calling
        /// thread; Single throws unless exactly one result comes back, and its Value.Value is
        /// returned.
        /// </summary>
        private static object Read(IDeviceModel model, string path) =>
            model.EndRead(model.BeginRead(new uDTMList<ReadSpecifier> { new ReadSpecifier(new NodeSpecifier(path, true), AttributeType.Value) }, false, 0, null, null)).Single().Value.Value;

        /// <summary>
        /// Writes one value to one node in the same blocking way and gives back the lone result's
        /// status code.
        /// </summary>
        private static StatusCode Write(IDeviceModel model, string path, object value) =>
            model.EndWrite(model.BeginWrite(new uDTMList<WriteSpecifier> { new WriteSpecifier(new NodeSpecifier(path, true), new DataValue { Value = value }) }, false, null, null)).Single().StatusCode;

        /// <summary>
        /// Builds the UID XML a UI sends back for an action request: the content sits in an
        /// ActionResponseT tagged with the response type, wrapped in UidLayoutInformation.
        /// </summary>
        private static string Response(ActionResponseType type, object content) =>
            UidXmlSerializer.Serialize(new UidLayoutInformation { Item = new ActionResponseT { ItemElementName = type, Item = content } });

        [Fact]
        public void ReadsReachTheDeviceAndARootMenuGivesItsLayout()
        {
            using (var dtm = new Dtm(connect: true))
            {
                var handler = HandlerConnector.Open(dtm, "ui");
                // Cleared so the next check sees only the bytes sent for this read; finding 13
                // among them shows that the read reached the simulated device.
                dtm.Device.Received.Clear();
                Assert.Equal("PT-100", Read(handler, "/tag").ToString().Trim());
                Assert.Contains((byte)13, dtm.Device.Received);

                // Menu nodes read back as UID XML strings; deserializing them gives a layout whose
                // Item is the menu.
                var menu = (MenuT)UidXmlSerializer.Deserialize((string)Read(handler, "/root_menu"), true, null).Item;
                Assert.Equal("AIR-20H", menu.Label);
                Assert.Contains("/maintenance_root_menu", menu.ItemList.OfType<MenuReferenceT>().Select(m => m.NodePath));
                menu = (MenuT)UidXmlSerializer.Deserialize((string)Read(handler, "/maintenance_root_menu"), true, null).Item;
                // Order counts here: the maintenance menu references a page first and then a
                // dialog.
                Assert.Equal(new[] { MenuStyleT.Page, MenuStyleT.Dialog }, menu.ItemList.OfType<MenuReferenceT>().Select(m => m.Style).ToArray());
                Assert.Equal("/ActionSet/SetDamping", menu.ItemList.OfType<ActionT>().Single().NodePath);
                // Sets the simulated device's answer to 15, from byte 0, to 2.5; the page's
                // damping parameter must then show that value with the unit s.
                dtm.Device.Set(15, 0, HartDevice.Device.Float(2.5f));
                var damping = ((MenuT)UidXmlSerializer.Deserialize((string)Read(handler, "/maintenance_page"), true, null).Item).ItemList.OfType<ParameterT>().Single();
                // Packing unit and value into object arrays checks both in one assertion, with the
                // value compared as a float.
                Assert.Equal(new object[] { "s", 2.5f }, new[] { damping.Unit, damping.Value.Item });
            }
        }

        [Fact]
        public void AWriteIsCommittedOrRevertedAndAFailedCommitTellsItsParameters()
        {
            using (var dtm = new Dtm(connect: true))
            {
                var handler = HandlerConnector.Open(dtm, "ui");
                var context = new EditContext(handler, EditContextReference.OnlineParameters);
                int changes = 0;
                // Counts Changed raises: one write followed by one commit leaves it at 2.
                context.Changed += () => changes++;

                Assert.Equal(StatusCode.Good, Write(context.DeviceModel, "/message", "HELLO"));
                Assert.True(context.HasChanges);
                // The commit sends the pending write to the device, so HasChanges falls and a read
                // through the handler, outside the context, already sees the new text.
                context.EndCommit(context.BeginCommit(null, null));
                Assert.False(context.HasChanges);
                Assert.Equal(2, changes);
                Assert.Equal("HELLO", Read(handler, "/message").ToString().Trim());

                Write(context.DeviceModel, "/message", "OTHER");
                // Reverting drops the uncommitted OTHER, so a read through the context gives the
                // device's value again.
                context.EndRevert(context.BeginRevert(null, null));
                Assert.False(context.HasChanges);
                Assert.Equal("HELLO", Read(context.DeviceModel, "/message").ToString().Trim());

                // A dialog context opened on the parent's reference: its commit lands in the
                // parent context, not on the device, so the parent gains changes, which are then
                // reverted.
                var dialog = new EditContext(handler, ((UiDmsHandler)context.DeviceModel).EditContextReference) { ParentEditContext = context };
                Write(dialog.DeviceModel, "/message", "DIALOG");
                dialog.EndCommit(dialog.BeginCommit(null, null));
                Assert.True(context.HasChanges);
                context.EndRevert(context.BeginRevert(null, null));
                dialog.Dispose();

                // The device refuses a damping of 45. The commit throws an FdiException naming the
                // parameter, the container shows exactly one user dialog naming it, and the
                // context keeps its change.
                Write(context.DeviceModel, "/damping", 45f);
                Assert.Contains("(damping)", Assert.Throws<FdiException>(() => context.EndCommit(context.BeginCommit(null, null))).Message);
                Assert.Contains("(damping)", dtm.Container.UserDialogs.Single());
                Assert.True(context.HasChanges);
                context.Dispose();
            }
        }

        [Fact]
        public void AnActionsRequestsReachItsHandlerAndItsResponsesEndIt()
        {
            using (var dtm = new Dtm(connect: true))
            {
                // The host's IsActionInProgress is checked while the action runs and again after
                // it ends.
                var host = new DeviceUiHostViewModelBase();
                var handler = new EditContext(HandlerConnector.Open(dtm, "ui"), EditContextReference.OnlineParameters) { DeviceUiHostViewModel = host }.DeviceModel;
                // Each request's XML is queued together with its send callback, so the test thread
                // answers the requests in order.
                var requests = new BlockingCollection<Tuple<string, Action<string>>>();
                IAsyncResult invocation = handler.BeginInvokeAction(new NodeSpecifier("/ActionSet/SetDamping", true), (request, send) => requests.Add(Tuple.Create(request, send)), null, null);

                Func<Tuple<object, Action<string>>> next = () =>
                {
                    // Waits up to 20 s for the next request; a timeout fails the test.
                    Assert.True(requests.TryTake(out var r, 20000));
                    return Tuple.Create(((ActionRequestT)UidXmlSerializer.Deserialize(r.Item1, true, null).Item).Item, r.Item2);
                };
                // The action asks in turn for an acknowledgement, an input whose initial value is
                // a double, and an info message showing the result.
                var request = next();
                Assert.True(host.IsActionInProgress);
                Assert.IsType<AcknowledgementRequestT>(request.Item1);
                request.Item2(Response(ActionResponseType.AcknowledgementResponse, new ResponseT()));
                request = next();
                Assert.Equal(FdiVariantType.Double, ((InputRequestT)request.Item1).InputValue.InitialValue.ItemElementName);
                request.Item2(Response(ActionResponseType.InputResponse, new InputResponseT { InputValue = new VariantT { Item = 2.5, ItemElementName = FdiVariantType.Double } }));
                request = next();
                Assert.Equal("Damping is now 2.5 s", ((InfoRequestT)request.Item1).Message);
                request.Item2(Response(ActionResponseType.InfoResponse, new ResponseT()));

                // The invocation ends only after the info response, with the entered 2.5 as its
                // float result.
                Assert.Equal(2.5f, Convert.ToSingle(handler.EndInvokeAction(invocation).Value));
                Assert.False(host.IsActionInProgress);
            }
        }

        [Fact]
        public void AnEditContextsDeviceModelDisposedLeavesTheOwnersActionRunning()
        {
            using (var dtm = new Dtm(connect: true))
            {
                var handler = HandlerConnector.Open(dtm, "ui");
                // A second edit context made through the handler: disposing its device model in
                // the middle of the action must not end the action the handler itself started.
                var context = handler.GetDeviceModel(handler.EndCreateEditContext(handler.BeginCreateEditContext(EditContextReference.OnlineParameters, null, null)));
                var requests = new BlockingCollection<Action<string>>();
                IAsyncResult invocation = handler.BeginInvokeAction(new NodeSpecifier("/ActionSet/SetDamping", true), (request, send) => requests.Add(send), null, null);
                // The first request shows the action is running before the context's model is
                // disposed.
                Assert.True(requests.TryTake(out var send1, 20000));
                context.Dispose();

                send1(Response(ActionResponseType.AcknowledgementResponse, new ResponseT()));
                Assert.True(requests.TryTake(out var send2, 20000));
                send2(Response(ActionResponseType.InputResponse, new InputResponseT { InputValue = new VariantT { Item = 2.5, ItemElementName = FdiVariantType.Double } }));
                Assert.True(requests.TryTake(out var send3, 20000));
                send3(Response(ActionResponseType.InfoResponse, new ResponseT()));
                // After the three responses the invocation must complete within 20 s.
                Assert.True(invocation.AsyncWaitHandle.WaitOne(20000));
            }
        }

        [Fact]
        public void ARefusedRequestEndsInItsExceptionAndOtherInvokeIdsAreIgnored()
        {
            using (var dtm = new Dtm(connect: true))
            {
                var handler = HandlerConnector.Open(dtm, "ui");
                var other = HandlerConnector.Open(dtm, "other ui");
                // The callback ignores any request; the node names no action, so the invocation
                // ends in an error.
                IAsyncResult invocation = handler.BeginInvokeAction(new NodeSpecifier("/ActionSet/Nothing", true), (request, send) => { }, null, null);
                Assert.Throws<FdiUnexpectedErrorException>(() => handler.EndInvokeAction(invocation)); // InvokeAction's faults name no FdiInvalidNodeException
                // A new Guid matches no subscription this handler made.
                var unknown = new SubscriptionId { Id = Guid.NewGuid() };
                Assert.Throws<FdiInvalidSubscriptionIdException>(() => handler.EndDeleteSubscription(handler.BeginDeleteSubscription(unknown, null, null)));

                // the other UI's read answered to both UIs; an answer to an unknown invoke id changes nothing
                IAsyncResult read = other.BeginRead(new uDTMList<ReadSpecifier> { new ReadSpecifier(new NodeSpecifier("/tag", true), AttributeType.Value) }, false, 0, null, null);
                handler.InvokeFdiResponse(new FdiResponse { InvokeId = "unknown", IsErrorResponse = true, ErrorCode = ErrorCode.InvalidNode });
                other.InvokeFdiResponse(new FdiResponse { InvokeId = "unknown", IsErrorResponse = true, ErrorCode = ErrorCode.InvalidNode });
                // The read still completes with the tag, so the stray error responses did not end
                // it.
                Assert.Equal("PT-100", other.EndRead(read).Single().Value.Value.ToString().Trim());
            }
        }

        [Fact]
        public void TheUipClientSiteUnpacksTheUipPackageIntoAFolderOfTheUipsOwn()
        {
            using (var dtm = new Dtm())
            {
                // A unique app-data folder for each run, so files unpacked by an earlier run
                // cannot satisfy the File.Exists check below.
                string appData = Path.Combine(Path.GetTempPath(), "AIR20H-DTM-" + Guid.NewGuid());
                var handler = HandlerConnector.Open(dtm, "ui");
                var site = new UipClientSite(handler, new DtmInfo { AppDataPath = appData }, "ZALVORIO AIR-20H", null);
                var uuid = new Guid("6d1b2f7e-2c43-4f7a-9a41-20a0c0de0001");
                // The title is looked up under the UIP's Guid when the startup info is built.
                site.Titles[uuid] = "Device view";

                UipStartupInfo info = site.EndGetUipStartupInfo(site.BeginGetUipStartupInfo(uuid, null, null));
                // The UIP is unpacked into AppData/Uip/<guid>. The startup info points at the file
                // there, passes that folder as LocalClientDataPath and gives the UIP the same
                // handler the site was built on.
                string folder = Path.Combine(appData, "Uip", uuid.ToString());
                Assert.Equal(Path.Combine(folder, "Air20H.Uip.xml"), info.AssemblyPath);
                Assert.True(File.Exists(info.AssemblyPath));
                Assert.Equal(folder, info.HostProperties.Single(p => p.Key == "LocalClientDataPath").Value);
                Assert.Equal("MSIL", info.CpuInformation);
                Assert.Equal("Device view", info.Title);
                Assert.Same(handler, info.DeviceAccess.DeviceModel);
                Directory.Delete(appData, true);
            }
        }
    }
}
