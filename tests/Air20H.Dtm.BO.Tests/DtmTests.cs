/*
 * Drives a DeviceDtmBo through the calls a frame and its UI make: functions from the package's
 * entry points, save/load and export/import, the full UI request set answered through NotifyUI,
 * releasing communication, and COM registration. Tests build a Dtm from the fixture file and pass
 * arguments serialized by S. Answers reach the UiConnector keyed by invoke id and are awaited by
 * polling. ServerRestartTests starts and stops its own servers to show a DTM reloading its
 * instance on a new server after a shutdown.
 */
using System;
using System.IO;
using System.Linq;
using AIR20H.Bo.DTMBO;
using FdtFrame;
using Microsoft.Win32;
using uDTMBase.Common;
using uFDI.Infrastructure.Datatypes;
using uFDI.Infrastructure.DeviceAccess;
using uFdiDtm.Common;
using uFdiDtm.Common.Utility;
using uFdiDtm.DataContracts;
using uFdiDtm.DataContracts.ActionManagement;
using uFdiDtm.DataContracts.Catalog;
using Xunit;
using static Air20H.Dtm.BO.Tests.Dtm;

namespace Air20H.Dtm.BO.Tests
{
    public class DtmTests : IClassFixture<ServerFixture>
    {
        /// <summary>
        /// Reason text for skipping SubscriptionsSendDataChangesToTheUi.
        /// </summary>
        private const string Hangs = "Mono WCF (as the server's S7 data changes): a subscription's transaction, sent while no call waits on the session channel, loses its reply";
        /// <summary>
        /// The online parameter set's edit context reference, serialized once and passed as the
        /// context argument of the BO calls below.
        /// </summary>
        private static readonly string Online = S(EditContextReference.OnlineParameters);

        [Fact]
        public void FunctionsFollowThePackagesEntryPoints()
        {
            using (var dtm = new Dtm())
            {
                // Function list labels come first and then the standard function names, as
                // Dtm.Functions joins them.
                Assert.Equal(new[] { "About", "Maintenance", "OnlineMenuGroup", "OfflineMenuGroup" }, dtm.Functions);
            }

            // a package with the offline root menu only: no Maintenance, no online group
            string dir = Path.Combine(Path.GetTempPath(), "air20h-offline-only");
            // Copies the built package's Package.xml into a temp tree, keeping only the entry
            // point line that names /offline_root_menu. The filter works line by line, so each
            // entry point must sit on a single line.
            string package = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Packages", "AIR20H");
            Directory.CreateDirectory(Path.Combine(dir, "Packages", "AIR20H"));
            File.WriteAllLines(Path.Combine(dir, "Packages", "AIR20H", "Package.xml"),
                File.ReadAllLines(Path.Combine(package, "Package.xml")).Where(l => !l.Contains("<EntryPoint") || l.Contains("/offline_root_menu")));
            // initNew is false here, so the package path can be redirected before InitNew reads
            // the package.
            using (var dtm = new Dtm(initNew: false))
            {
                ((DtmInfo)typeof(DeviceDtmBo).BaseType.GetField("_DtmInfo", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(dtm.Bo)).Path = dir;
                // InitNew now reads the trimmed package from the temp tree, which was set through
                // the private _DtmInfo field of DeviceDtmBo's base type.
                Assert.True(dtm.Bo.InitNew(uDTM.DataTypes.Protocols.HART));
                Assert.Equal(new[] { "About", "OfflineMenuGroup" }, dtm.Functions);
            }
        }

        [Fact]
        public void SaveThenLoadKeepsAnOfflineValueAndTheLanguage()
        {
            // A stream, a property bag and an export stream: one DTM fills them, and fresh DTMs
            // read them back.
            var stream = new ComStream();
            var bag = new PropertyBag();
            var export = new ComStream();
            using (var dtm = new Dtm())
            {
                var model = dtm.Model;
                // With no communication set, the tag is written to the DTM's own data set, which
                // saving must keep.
                model.EndSetParameters(model.BeginSetParameters(new DtmVariables { new FdiParameter { Name = "tag", Value = "PT-777" } }, failed => { }, null, null));
                // 1049 picks the language whose labels are checked after loading.
                dtm.Bo.SetLanguage(1049);
                dtm.Bo.Save(stream, true);
                dtm.Bo.Save(bag, true, true);
                Assert.True(dtm.Bo.Export(export));
                // The container has heard exactly two parameter-change notices under this DTM's
                // system tag.
                Assert.Equal(2, dtm.Container.ParameterChanges.Count(x => x == "AIR20H_1"));
            }

            // Each persisted form is loaded into a fresh DTM with another system tag and no
            // InitNew, so the values it shows can only come from the saved data.
            foreach (Action<DeviceDtmBo> load in new Action<DeviceDtmBo>[] { bo => bo.Load(stream.Rewind()), bo => bo.Load(bag, bag) })
            {
                using (var loaded = new Dtm(initNew: false, systemTag: "AIR20H_2"))
                {
                    load(loaded.Bo);
                    var model = loaded.Model;
                    Assert.Equal("PT-777", model.EndGetParameters(model.BeginGetParameters("tag", null, null)).Single().Value);
                    // The two package functions now carry translated labels, which shows the
                    // language was restored; the standard function names stay the same.
                    Assert.Equal(new[] { "О программе", "Обслуживание", "OnlineMenuGroup", "OfflineMenuGroup" }, loaded.Functions);
                    model.EndSetParameters(model.BeginSetParameters(new DtmVariables { new FdiParameter { Name = "tag", Value = "OTHER" } }, failed => { }, null, null));
                    // Importing the earlier export brings the tag back from OTHER to the exported
                    // value; the check reads the tag through Until.
                    Assert.True(loaded.Bo.Import(export.Rewind()));
                    Assert.Equal("PT-777", ServerFixture.Until(() => model.EndGetParameters(model.BeginGetParameters("tag", null, null)).Single(p => p.Value == "PT-777")).Value);
                }
            }
        }

        [Fact]
        public void UiRequestsAreAnsweredThroughNotifyUI()
        {
            using (var dtm = new Dtm(connect: true, ui: true))
            {
                var bo = dtm.Bo;
                var ui = dtm.Ui;
                string id = dtm.InstanceId;
                // Waits for the response to one invoke id, fails with that id and the error code
                // if it is an error response, and otherwise returns its data.
                Func<string, object> data = invokeId => { var r = ui.Wait(invokeId); Assert.False(r.IsErrorResponse, invokeId + ": " + r.ErrorCode); return r.ResponseData; };

                // device status to the status bar at the UI's start (health status method)
                Assert.Equal("Good", ui.Event<string>("DEVICE_STATUS"));

                // Like most calls below, Browse takes the UI's instance id, a new invoke id and
                // serialized arguments, and answers later through NotifyUI under that invoke id.
                bo.Browse(id, "browse", Online, S(new NodeSpecifier("/maintenance_root_menu", true)));
                Assert.Contains("Range values", ((uDTMList<BrowseResult>)data("browse")).Select(x => x.Label));

                dtm.Device.Received.Clear();
                bo.Read(id, "read", Online, S(new uDTMList<ReadSpecifier> { new ReadSpecifier(new NodeSpecifier("/tag", true), AttributeType.Value) }), false, 0);
                Assert.Equal("PT-100", ((uDTMList<ReadResult>)data("read")).Single().Value.Value.ToString().Trim());
                // Byte 13 among the device's received bytes shows that this read, too, went to the
                // device.
                Assert.Contains((byte)13, dtm.Device.Received);

                bo.Write(id, "write", Online, S(new uDTMList<WriteSpecifier> { new WriteSpecifier(new NodeSpecifier("/message", true), new DataValue { Value = "HELLO" }) }), false);
                Assert.Equal(StatusCode.Good, ((uDTMList<WriteResult>)data("write")).Single().StatusCode);

                // a subscription without device reads (its data changes: SubscriptionsSendDataChangesToTheUi)
                bo.CreateSubscription(id, "sub", Online, 100);
                var subscription = ((SubscriptionData)data("sub")).SubscriptionId;
                bo.Subscribe(id, "subscribe", S(subscription), S(new uDTMList<MonitoredItemSpecifier> { new MonitoredItemSpecifier(new NodeSpecifier("/nothing", true), AttributeType.Value, 7, 100) }), false);
                Assert.Equal(StatusCode.BadInvalidNode, ((uDTMList<SubscribeResult>)data("subscribe")).Single().ResultCode);
                bo.DeleteSubscription(id, "delete", S(subscription));
                data("delete");

                // an edit context on the device whose commit fails: the damping the device refuses is shown
                bo.CreateEditContext(id, "context", Online);
                string context = S((EditContextReference)data("context"));
                bo.Write(id, "edit", context, S(new uDTMList<WriteSpecifier> { new WriteSpecifier(new NodeSpecifier("/damping", true), new DataValue { Value = 45f }) }), false);
                data("edit");
                // The commit answers with a CommitResult rather than an error response, listing
                // damping as its one failed parameter.
                bo.CommitEditContext(id, "commit", context, true);
                Assert.Equal("damping", ((CommitResult)data("commit")).FailedParameters.Single().Name);
                Assert.Contains("(damping)", dtm.Container.UserDialogs.Single());
                bo.CloseEditContext(id, "close", context);
                data("close");

                // The lock covers the whole device node. Lock and direct access open and close in
                // nested order: lock, direct access, transfer, exit direct access, unlock.
                string device = S(new NodeSpecifier("/", true));
                bo.InitLock(id, "lock", device, "test");
                data("lock");
                bo.InitDirectAccess(id, "direct", "test");
                data("direct");
                // Transfer sends the text 30 and returns the simulated device's reply as text.
                bo.Transfer(id, "transfer", "30");
                Assert.Equal("00 00", data("transfer"));
                bo.ExitDirectAccess(id, "exitdirect", true);
                data("exitdirect");
                bo.ExitLock(id, "unlock", device);
                data("unlock");

                // an action with its acknowledge and input requests and responses
                string setDamping = S(new NodeSpecifier("/ActionSet/SetDamping", true));
                // InvokeAction takes its invoke id first and the instance id second.
                bo.InvokeAction("action", id, Online, Guid.NewGuid(), setDamping);
                // Events stay in the queue after they are read, so each wait matches on
                // RequestType; without it a later wait would find this acknowledge again.
                var request = ui.Event<BuiltinArgs>("ActionRequest", a => a.RequestType == "Acknowledge");
                bo.SendActionResponse(id, "ack", request.TransactionId, S(new ActionResponseInfo()));
                data("ack");
                request = ui.Event<BuiltinArgs>("ActionRequest", a => a.RequestType == "Input");
                // The input response carries the value as text.
                bo.SendActionResponse(id, "input", request.TransactionId, S(new ActionResponseInfo { Value = "2.5" }));
                request = ui.Event<BuiltinArgs>("ActionRequest", a => a.RequestType == "Info");
                Assert.Equal("Damping is now 2.5 s", request.Message);
                bo.SendActionResponse(id, "info", request.TransactionId, S(new ActionResponseInfo()));
                // The action's result is 2.5, and the device's answer to 15 now decodes to 2.5
                // from byte 0, so the value reached the device.
                Assert.Equal(2.5f, Convert.ToSingle(((DataValue)data("action")).Value));
                Assert.Equal(2.5f, HartDevice.Device.ToFloat(dtm.Device.Answer(15, null, out byte code), 0));

                // cancel: the action waiting at its acknowledge ends as cancelled
                bo.InvokeAction("cancelled", id, Online, Guid.NewGuid(), setDamping);
                // Four ActionRequest events means the three of the first action plus this action's
                // acknowledge, so this action is now waiting.
                ServerFixture.Until(() => ui.Events.Count(e => e.Item1 == "ActionRequest") == 4);
                // Cancel takes only the invoke id; the pending call ends with OperationCancelled.
                bo.Cancel("cancelled");
                Assert.Equal(ErrorCode.OperationCancelled, ui.Wait("cancelled").ErrorCode);

                string repository = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Packages");
                // The package id from the instance info and the folder of built packages locate
                // the UIP package.
                var catalog = DataContractSerializer<PackageInfo>.Deserialize(bo.GetPackageInstanceInfo()).CatalogItem;
                bo.GetUipPackageStream("uip", new Guid("6d1b2f7e-2c43-4f7a-9a41-20a0c0de0001"), catalog.PackageId, repository);
                // The answer is a serialized UipDownloadResult, read with string and byte[] as
                // known types, and its stream must not be empty.
                Assert.NotEmpty(DataContractSerializer<UipDownloadResult>.Deserialize((string)data("uip"), new[] { typeof(string), typeof(byte[]) }).UipStream);
            }
        }

        [Fact(Skip = Hangs)]
        public void SubscriptionsSendDataChangesToTheUi()
        {
            using (var dtm = new Dtm(connect: true, ui: true))
            {
                var bo = dtm.Bo;
                var ui = dtm.Ui;
                string id = dtm.InstanceId;
                Func<string, object> data = invokeId => { var r = ui.Wait(invokeId); Assert.False(r.IsErrorResponse, invokeId + ": " + r.ErrorCode); return r.ResponseData; };
                bo.CreateSubscription(id, "sub", Online, 100);
                var subscription = ((SubscriptionData)data("sub")).SubscriptionId;
                // Client handle 7 marks this item, so its value can be picked out of the
                // notifications.
                bo.Subscribe(id, "subscribe", S(subscription), S(new uDTMList<MonitoredItemSpecifier> { new MonitoredItemSpecifier(new NodeSpecifier("/pv", true), AttributeType.Value, 7, 100) }), false);
                var item = ((uDTMList<SubscribeResult>)data("subscribe")).Single().MonitoredItemId;
                // Changing the device's answer to 1, from byte 1, to 12.5 must arrive as a
                // DataChange for handle 7.
                dtm.Device.Set(1, 1, HartDevice.Device.Float(12.5f));
                ui.Event<DataChangeNotifications>("DataChange", n => n.Values.Any(v => v.ClientHandle == 7 && Convert.ToSingle(v.Value.Value) == 12.5f));
                // The item is unsubscribed before the subscription itself is deleted.
                bo.Unsubscribe(id, "unsubscribe", S(subscription), S(new uDTMList<MonitoredItemId> { item }));
                data("unsubscribe");
                bo.DeleteSubscription(id, "delete", S(subscription));
                data("delete");
            }
        }

        [Fact]
        public void PrepareToReleaseCommunicationIsRefusedWhileAnActionRuns()
        {
            using (var dtm = new Dtm(connect: true, ui: true))
            {
                dtm.Bo.InvokeAction("action", dtm.InstanceId, Online, Guid.NewGuid(), S(new NodeSpecifier("/ActionSet/SetDamping", true)));
                // Waiting for the first request makes sure the action is running before the
                // release is asked for.
                var request = dtm.Ui.Event<BuiltinArgs>("ActionRequest");
                Assert.False(dtm.Bo.PrepareToReleaseCommunication());
                // Abort in the response ends the action, and the action's pending call then
                // answers with an error.
                dtm.Bo.SendActionResponse(dtm.InstanceId, "abort", request.TransactionId, S(new ActionResponseInfo { Abort = true }));
                Assert.True(dtm.Ui.Wait("action").IsErrorResponse);
                // With no action running, both release steps succeed, and the UI is told it is
                // disconnected.
                Assert.True(dtm.Bo.PrepareToReleaseCommunication());
                Assert.True(dtm.Bo.ReleaseCommunication());
                Assert.Equal("Disconnected", dtm.Ui.Event<string>("COMMUNICATION_INFO", x => x == "Disconnected"));
            }
        }

        [Fact]
        public void ComRegisterWritesTheFdtCategories()
        {
            // Registration writes the category keys under the class's CLSID, and each category
            // subkey's default value holds the category's name.
            Regasm.Register(typeof(DeviceDtmBo));
            using (var categories = Registry.ClassesRoot.OpenSubKey(Regasm.ClsidKey(typeof(DeviceDtmBo)) + "\\Implemented Categories"))
            {
                Assert.Equal("FDT DTM", categories.OpenSubKey("{036D1490-387B-11D4-86E1-00E0987270B9}").GetValue(string.Empty));
                Assert.Equal("FDT DTM Device", categories.OpenSubKey("{036D1491-387B-11D4-86E1-00E0987270B9}").GetValue(string.Empty));
                Assert.Equal("HART", categories.OpenSubKey("{036D1498-387B-11D4-86E1-00E0987270B9}").GetValue(string.Empty));
            }

            Regasm.Unregister(typeof(DeviceDtmBo));
            // Unregistering removes the whole CLSID key.
            Assert.Null(Registry.ClassesRoot.OpenSubKey(Regasm.ClsidKey(typeof(DeviceDtmBo))));
        }
    }

    /// <summary>D1 across a server restart: each test starts and stops servers of its own.</summary>
    public class ServerRestartTests
    {
        [Fact]
        public void AfterTheServerShutDownSetCommunicationLoadsTheInstanceOnTheNextServer()
        {
            // The DTM is made while the first server runs; leaving that using disposes the server
            // while the DTM lives on.
            Dtm dtm;
            using (new ServerFixture()) dtm = new Dtm(); // its key press: the DTM hears OnServiceShutdown
            // After the shutdown the model holds no package info.
            Assert.Null(dtm.Model.PackageInfo);
            // The inner using disposes the DTM before the second server stops.
            using (new ServerFixture())
            using (dtm)
            {
                // SetCommunication runs on a task, so a hang shows up as a failed 60 s wait
                // instead of a stuck test. A true result together with non-null package info shows
                // the instance was loaded on the new server.
                var connect = System.Threading.Tasks.Task.Run(() => dtm.Bo.SetCommunication(new HartChannel("HART_1", 0, dtm.Device), 0));
                Assert.True(connect.Wait(60000) && connect.Result);
                Assert.NotNull(dtm.Model.PackageInfo);
            }
        }
    }
}
