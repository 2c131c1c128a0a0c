using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using HartDevice;
using uFDI.Infrastructure;
using uFDI.Infrastructure.Datatypes;
using uFDI.Infrastructure.DeviceAccess;
using uFdiDtm.DataContracts;
using uFdiDtm.DataContracts.ActionManagement;
using uFdiDtm.DataContracts.Exceptions;
using uFdiDtm.DataContracts.PackageInstanceManagement;
using uFdiDtm.DataContracts.UpDownload;
using Xunit;

namespace uFdiDtm.Server.Tests
{
    /// <summary>S3 to S15 against the started server; device values come from the HART device stand-in through transactions.</summary>
    public class DeviceModelTests : IClassFixture<DeviceModelFixture>
    {
        private static readonly EditContextReference Online = EditContextReference.OnlineParameters, Offline = EditContextReference.OfflineParameters;
        /// <summary>
        /// The reason given for skipping the subscription delivery test.
        /// </summary>
        private const string MonoLosesMessages = "Mono WCF: a subscription's transaction, sent while no call is open on the session channel, loses its reply to the channel's listener";
        private readonly DeviceModelFixture _Fixture;
        /// <summary>
        /// The client, with its two channels, is made anew for every test; the server and the
        /// session come from the shared fixture.
        /// </summary>
        private readonly DeviceModelHartClient c;

        public DeviceModelTests(DeviceModelFixture fixture)
        {
            _Fixture = fixture;
            c = new DeviceModelHartClient(fixture);
        }

        private static NodeSpecifier Node(string path) => new NodeSpecifier(path, true);

        /// <summary>A fault with this text; Mono's client may type a fault of a base exception as a derived one, so only the text is checked.</summary>
        private static void Fault(string text, Action call) => Assert.Contains(text, Assert.ThrowsAny<FaultException>(call).Message);

        /// <summary>
        /// Codes must match in order; on failure the message lists the actual codes.
        /// </summary>
        private static void Codes(IEnumerable<StatusCode> actual, params StatusCode[] expected) => Assert.True(expected.SequenceEqual(actual), string.Join(",", actual));

        /// <summary>
        /// Reads offline dataset parameters by name; an empty name list returns all of them (10 in
        /// S12).
        /// </summary>
        private List<FdiParameter> Parameters(params string[] names) =>
            c.S.EndGetParameter(c.S.BeginGetParameter(c.Session, c.Id, Offline, new ParameterFilter { Names = names.ToList() }, null, null)).ToList();

        [Fact]
        public void S3_CatalogVariantsAndUips()
        {
            // The repository holds exactly one package.
            var item = c.S.EndGetCatalogs(c.S.BeginGetCatalogs(c.Session, DeviceModelFixture.Repository, null, null)).Single();
            Assert.Equal(DeviceModelFixture.PackageId, item.PackageId);
            Assert.Equal("3C21", item.DeviceTypeId);
            Assert.Equal("ZALVORIO AIR-20H", item.GetDeviceName());
            Assert.Equal("1.0.0", c.S.GetCatalog(c.Session, item.PackageId, null).Version);
            // An unknown package id gives null, not a fault.
            Assert.Null(c.S.GetCatalog(c.Session, "unknown", DeviceModelFixture.Repository));
            var info = new LoadPackageInfo { PackageId = item.PackageId, PackageRepositoryPath = DeviceModelFixture.Repository };
            Assert.Equal(new[] { "AIR-20H", "AIR-20H-Ex" }, c.S.EndGetDeviceVariants(c.S.BeginGetDeviceVariants(c.Session, info, null, null)).Variants);

            var uip = c.S.EndGetUipStream(c.S.BeginGetUipStream(c.Session, new Guid("6d1b2f7e-2c43-4f7a-9a41-20a0c0de0001"), item.PackageId, null, null, null));
            Assert.Equal("WPF", uip.Style);
            using (var zip = new ZipArchive(new MemoryStream(uip.UipStream))) Assert.Equal("Air20H.Uip.xml", zip.Entries.Single().FullName);

            // A custom UIP file comes back byte for byte under the id it was introduced with. A
            // missing file gives Guid.Empty and an error text instead of a fault.
            string file = Path.GetTempFileName();
            File.WriteAllBytes(file, new byte[] { 1, 2, 3 });
            Guid custom = c.S.IntroduceCustomUipPackage(file, out string error);
            Assert.Null(error);
            Assert.Equal(new byte[] { 1, 2, 3 }, c.S.EndGetUipStream(c.S.BeginGetUipStream(c.Session, custom, null, null, null, null)).UipStream);
            Assert.Equal(Guid.Empty, c.S.IntroduceCustomUipPackage(file + ".missing", out error));
            Assert.Contains("No UIP package file", error);
        }

        [Fact]
        public void S4_LoadValidateAndUnloadPackageInstances()
        {
            PackageInstanceInfo info = c.S.EndLoadPackageInstance(c.S.BeginLoadPackageInstance(c.Session, new LoadPackageInfo
            { PackageId = DeviceModelFixture.PackageId, PackageRepositoryPath = DeviceModelFixture.Repository }, null, null));
            Assert.Equal(new[] { "/root_menu", "/device_root_menu", "/process_variables_root_menu", "/diagnostic_root_menu", "/maintenance_root_menu", "/offline_root_menu" },
                info.EntryPoints.Select(e => e.RootMenuPath));
            c.Id = info.InstanceId;
            Assert.Equal("3C21", c.S.EndValidateDeviceType(c.S.BeginValidateDeviceType(c.Session, c.Id, null, null)));
            // Loading and validating cost exactly one device request, and that request is 0.
            Assert.Equal(0, c.Device.Received.Single());

            // A second instance of the other variant loads alongside the first. Unloading it a
            // second time faults.
            string second = c.Load("AIR-20H-Ex");
            c.S.EndUnloadPackageInstance(c.S.BeginUnloadPackageInstance(c.Session, second, null, null));
            Assert.Throws<FaultException<UnloadPackageFailedException>>(() => c.S.EndUnloadPackageInstance(c.S.BeginUnloadPackageInstance(c.Session, second, null, null)));
            // After a null id, the first instance is gone as well, as the next line shows.
            c.S.EndUnloadPackageInstance(c.S.BeginUnloadPackageInstance(c.Session, null, null, null));
            Assert.Throws<FaultException<InvalidInstanceIdException>>(() => c.S.EndValidateDeviceType(c.S.BeginValidateDeviceType(c.Session, info.InstanceId, null, null)));

            Assert.Throws<FaultException<LoadPackageFailedException>>(() => c.S.EndLoadPackageInstance(c.S.BeginLoadPackageInstance(c.Session, new LoadPackageInfo
            { PackageId = "unknown", PackageRepositoryPath = DeviceModelFixture.Repository }, null, null)));
            // AIR-30 is not among the package's variants, so the load fails with a device type
            // fault.
            Assert.Throws<FaultException<InvalidDeviceTypeException>>(() => c.Load("AIR-30"));
        }

        [Fact]
        public void S4_AWrongDeviceTypeFails()
        {
            c.Load();
            Assert.Equal("3C21", c.S.EndValidateDeviceType(c.S.BeginValidateDeviceType(c.Session, c.Id, null, null)));
            // A device of another type still loads; only validation fails, and its text names the
            // type the device reports.
            var other = new DeviceModelHartClient(_Fixture, Device.CreateAir20H(deviceType: 0x99));
            other.Load();
            Fault("The device is of type 3C99", () => other.S.EndValidateDeviceType(other.S.BeginValidateDeviceType(other.Session, other.Id, null, null)));
        }

        [Fact]
        public void S5_BrowseTheDeviceModel()
        {
            c.Load();
            Assert.Equal(6, c.S.EndBrowse(c.S.BeginBrowse(c.Session, c.Id, Online, null, Guid.NewGuid(), null, null)).Count);
            var variables = c.S.EndBrowse(c.S.BeginBrowse(c.Session, c.Id, Online, Node("/process_variables_page"), Guid.NewGuid(), null, null));
            Assert.Equal(new[] { "/pv:Pressure:Variable", "/pv_unit:Pressure unit:Variable" }, variables.Select(b => $"{b.Node.NodePath}:{b.Label}:{b.NodeClass}"));
            var diagnostics = c.S.EndBrowse(c.S.BeginBrowse(c.Session, c.Id, Online, Node("/diagnostic_root_menu"), Guid.NewGuid(), null, null));
            Assert.Contains(diagnostics, b => b.Node.NodePath == "/ActionSet/GetHealthStatus" && b.NodeClass == "Method");
            Assert.Equal("kPa", c.Read("/pv", attribute: AttributeType.Unit).Value.Value);
            Assert.Throws<FaultException<FdiInvalidNodeException>>(() => c.S.EndBrowse(c.S.BeginBrowse(c.Session, c.Id, Online, Node("/no_such_menu"), Guid.NewGuid(), null, null)));
            // An unknown variable gives a bad status code, while browsing an unknown menu faults.
            Assert.Equal(StatusCode.BadInvalidNode, c.Read("/no_such_variable").StatusCode);
            Fault("No package instance", () => c.S.EndBrowse(c.S.BeginBrowse(c.Session, "unknown instance", Online, null, Guid.NewGuid(), null, null)));
        }

        [Fact]
        public void S6_ReadAndWriteDeviceValuesThroughTransactions()
        {
            c.Load();
            c.Device.Set(1, 1, Device.Float(42.5f));
            Assert.Equal(42.5f, c.Read("/pv").Value.Value);
            // With maxAge 60000, pv_unit is served from the response already read for pv, so
            // request 1 was sent once. After invalidation, the same read goes to the device again
            // and the count is 2.
            Assert.Equal(12u, c.Read("/pv_unit", maxAge: 60000).Value.Value);
            Assert.Equal(1, c.Device.Received.Count(r => r == 1));
            c.S.EndInvalidateDeviceParameters(c.S.BeginInvalidateDeviceParameters(c.Session, c.Id, null, null));
            c.Read("/pv_unit", maxAge: 60000);
            Assert.Equal(2, c.Device.Received.Count(r => r == 1));

            Assert.Equal(StatusCode.Good, c.Write("/damping", 5.0).StatusCode);
            Assert.Equal(5.0f, Device.ToFloat(c.Device.Answer(15, null, out _), 0));
            // Both 50 and 70 are out of range for damping, and pv cannot be written at all.
            Assert.Equal(StatusCode.BadOutOfRange, c.Write("/damping", 50.0).StatusCode);
            Assert.Equal(StatusCode.BadOutOfRange, c.Write("/damping", 70.0).StatusCode);
            Assert.Equal(StatusCode.Bad, c.Write("/pv", 1.0).StatusCode);
            // An empty read list faults instead of returning an empty result.
            Assert.Throws<FaultException<FdiNothingToDoException>>(() => c.S.EndRead(c.S.BeginRead(c.Session, c.Id, Online, new uDTMList<ReadSpecifier>(), false, 0, Guid.NewGuid(), null, null)));
        }

        [Fact]
        public void S6_CancelReadEndsTheTransaction()
        {
            c.Load();
            // The transaction waits 3000 ms and the cancel comes at 500 ms. The cancel goes
            // through Side because S is busy with the pending read. The read ends with a cancelled
            // status rather than a fault, and the device client is told to cancel the same id.
            c.TransactionDelay = 3000;
            Guid tx = Guid.NewGuid();
            IAsyncResult read = c.S.BeginRead(c.Session, c.Id, Online, new uDTMList<ReadSpecifier> { new ReadSpecifier(Node("/tag"), AttributeType.Value) }, false, 0, tx, null, null);
            Thread.Sleep(500);
            c.Side.CancelRead(c.Id, tx);
            ReadResult cancelled = c.S.EndRead(read)[0];
            Assert.True(StatusCode.OperationCancelled == cancelled.StatusCode, cancelled.ErrorInfo);
            Assert.Contains(tx, c.Cancelled);
        }

        [Fact(Skip = MonoLosesMessages)]
        public void S7_SubscriptionsDeliverDataChangesAtTheirRate()
        {
            c.Load();
            SubscriptionData subscription = c.S.EndCreateSubscription(c.S.BeginCreateSubscription(c.Session, c.Id, Online, 200, null, null));
            Assert.Equal(200u, subscription.RevisedUpdateRate);
            var items = new uDTMList<MonitoredItemSpecifier> { new MonitoredItemSpecifier(Node("/pv"), AttributeType.Value, 7, 200), new MonitoredItemSpecifier(Node("/nothing"), AttributeType.Value, 8, 200) };
            var results = c.S.EndSubscribe(c.S.BeginSubscribe(c.Session, c.Id, subscription.SubscriptionId, items, false, null, null));
            Codes(results.Select(r => r.ResultCode), StatusCode.Good, StatusCode.BadInvalidNode);
            Assert.True(c.Changes.TryTake(out var first, 5000), "received " + string.Join(",", c.Device.Received));
            Assert.Equal(7u, first.ClientHandle);
            Assert.Equal(0.0f, first.Value.Value);
            c.Device.Set(1, 1, Device.Float(3.5f));
            Assert.True(c.Changes.TryTake(out var second, 5000));
            Assert.Equal(3.5f, second.Value.Value);

            var unsubscribed = c.S.EndUnsubscribe(c.S.BeginUnsubscribe(c.Session, c.Id, subscription.SubscriptionId, new uDTMList<MonitoredItemId> { results[0].MonitoredItemId }, null, null));
            Assert.Equal(StatusCode.Good, unsubscribed[0].ResultCode);
            c.S.EndDeleteSubscription(c.S.BeginDeleteSubscription(c.Session, c.Id, subscription.SubscriptionId, null, null));
            Assert.Throws<FaultException<FdiInvalidSubscriptionIdException>>(() => c.S.EndDeleteSubscription(c.S.BeginDeleteSubscription(c.Session, c.Id, subscription.SubscriptionId, null, null)));
        }

        [Fact]
        public void S7_SubscriptionsAreCreatedFilledAndDeleted()
        {
            c.Load();
            SubscriptionData subscription = c.S.EndCreateSubscription(c.S.BeginCreateSubscription(c.Session, c.Id, Online, 50, null, null));
            // The requested rate of 50 is raised to 100; S7 above keeps a rate of 200 as
            // requested.
            Assert.Equal(100u, subscription.RevisedUpdateRate);
            var items = new uDTMList<MonitoredItemSpecifier> { new MonitoredItemSpecifier(Node("/nothing"), AttributeType.Value, 8, 100) };
            Codes(c.S.EndSubscribe(c.S.BeginSubscribe(c.Session, c.Id, subscription.SubscriptionId, items, false, null, null)).Select(r => r.ResultCode), StatusCode.BadInvalidNode);
            c.S.EndDeleteSubscription(c.S.BeginDeleteSubscription(c.Session, c.Id, subscription.SubscriptionId, null, null));
            // Once the subscription is deleted, subscribing to it faults.
            Assert.Throws<FaultException<FdiInvalidSubscriptionIdException>>(() => c.S.EndSubscribe(c.S.BeginSubscribe(c.Session, c.Id, subscription.SubscriptionId, items, false, null, null)));
        }

        [Fact]
        public void S8_NestedEditContextsCommitApplyOrDiscardAndClose()
        {
            c.Load();
            EditContextReference outer = c.S.EndCreateEditContext(c.S.BeginCreateEditContext(c.Session, c.Id, Online, null, null));
            EditContextReference inner = c.S.EndCreateEditContext(c.S.BeginCreateEditContext(c.Session, c.Id, outer, null, null));
            // A write into the inner context is seen there as GoodEdited, while the outer context
            // still shows the old tag.
            Assert.Equal(StatusCode.Good, c.Write("/tag", "PT-200", inner).StatusCode);
            ReadResult edited = c.Read("/tag", inner);
            Assert.Equal(StatusCode.GoodEdited, edited.StatusCode);
            Assert.Equal("PT-200", edited.Value.Value);
            Assert.Equal("PT-100", c.Read("/tag", outer).Value.Value);

            // Committing the inner context moves the value into the outer context only; online the
            // tag stays PT-100.
            Assert.Equal(StatusCode.Good, c.S.EndCommitEditContext(c.S.BeginCommitEditContext(c.Session, c.Id, inner, true, null, null)).ResultCode);
            Assert.Equal("PT-200", c.Read("/tag", outer).Value.Value);
            Assert.Equal("PT-100", c.Read("/tag").Value.Value);

            // The commit fails with Bad and lists only damping, yet the tag still reaches the
            // device, so a failed parameter does not hold back the others.
            c.Write("/damping", 50.0, outer);
            CommitResult result = c.S.EndCommitEditContext(c.S.BeginCommitEditContext(c.Session, c.Id, outer, true, null, null));
            Assert.Equal(StatusCode.Bad, result.ResultCode);
            FailedParameter failed = result.FailedParameters.Single();
            Assert.Equal("damping:Damping:BadOutOfRange", $"{failed.Name}:{failed.Label}:{failed.StatusCode}");
            Assert.Equal("PT-200", c.Read("/tag").Value.Value);

            // Committing with false discards what is left, so damping reads the device's 1.0
            // again.
            c.S.EndCommitEditContext(c.S.BeginCommitEditContext(c.Session, c.Id, outer, false, null, null));
            Assert.Equal(1.0f, c.Read("/damping", outer).Value.Value);
            c.S.EndCloseEditContext(c.S.BeginCloseEditContext(c.Session, c.Id, outer, null, null));
            // Closing the same context twice faults.
            Fault("No such edit context", () => c.S.EndCloseEditContext(c.S.BeginCloseEditContext(c.Session, c.Id, outer, null, null)));
        }

        [Fact]
        public void S9_MethodsRunStepByStepWithBuiltinRequests()
        {
            c.Load();
            Guid tx = Guid.NewGuid();
            IAsyncResult invoke = c.S.BeginInvokeAction(c.Session, c.Id, Online, tx, Node("/ActionSet/SetDamping"), null, null);
            // SetDamping asks three things in order: an acknowledge, an input defaulting to 1, and
            // an info. The answers go through Side because S waits on the invoke. The answer 4
            // becomes both the result and the device's damping.
            var answers = new[] { "", "4", "" };
            var requests = answers.Select(answer =>
            {
                Assert.True(c.Requests.TryTake(out BuiltinArgs request, 5000));
                Assert.Equal(tx, request.TransactionId);
                c.Side.SendActionResponse(c.Session, c.Id, tx, new ActionResponseInfo { Value = answer });
                return $"{request.RequestType}:{request.Value}:{request.Message}";
            }).ToList();
            Assert.Equal(new[] { "Acknowledge::Set the loop to manual before changing the damping.", "Input:1:Damping in seconds", "Info::Damping is now 4 s" }, requests);
            Assert.Equal(4.0f, c.S.EndInvokeAction(invoke).Value);
            Assert.Equal(4.0f, Device.ToFloat(c.Device.Answer(15, null, out _), 0));

            NodeSpecifier health = Node("/ActionSet/GetHealthStatus");
            // GetHealthStatus asks nothing, so it runs with Guid.Empty under a lock on its node.
            c.S.EndInitLock(c.S.BeginInitLock(c.Session, c.Id, health, "GetHealthStatus", null, null));
            Assert.Equal("Good", c.S.EndInvokeAction(c.S.BeginInvokeAction(c.Session, c.Id, Online, Guid.Empty, health, null, null)).Value);
            // Changing the device's answer to request 48 changes the health result.
            c.Device.Set(48, 0, new byte[] { 1 });
            Assert.Equal("Maintenance required", c.S.EndInvokeAction(c.S.BeginInvokeAction(c.Session, c.Id, Online, Guid.Empty, health, null, null)).Value);
            c.S.EndExitLock(c.S.BeginExitLock(c.Session, c.Id, health, null, null));

            // A cancel after the first request ends the invoke with a fault whose text contains
            // aborted, not with a status.
            invoke = c.S.BeginInvokeAction(c.Session, c.Id, Online, tx, Node("/ActionSet/SetDamping"), null, null);
            Assert.True(c.Requests.TryTake(out _, 5000));
            c.Side.CancelInvokeAction(c.Id, tx);
            Fault("aborted", () => c.S.EndInvokeAction(invoke));
        }

        [Fact]
        public void S10_UploadFillsTheOfflineDataset()
        {
            c.Load();
            // The device's tag is padded with spaces; the upload trims them.
            c.Device.Set(13, 0, System.Text.Encoding.ASCII.GetBytes("PT-300  "));
            Assert.Equal(StatusCode.Good, c.S.EndUpload(c.S.BeginUpload(c.Session, c.Id, Offline, null, null)).ResultCode);
            Assert.Equal("PT-300", Parameters("tag").Single().Value);
        }

        [Fact]
        public void S10_DownloadAsksAndWritesTheOfflineDataset()
        {
            c.Load();

            // The offline damping is 3 while the device holds 1. The button index follows the
            // order of Buttons, so 1 is Cancel and leaves the device at 1.0, while 0 is Download
            // and writes 3.0.
            c.S.EndSetParameter(c.S.BeginSetParameter(c.Session, c.Id, new[] { new FdiParameter { Name = "damping", Value = "3" } }, null, null));
            DownloadResult Download(int button)
            {
                IAsyncResult download = c.S.BeginDownload(c.Session, c.Id, Offline, null, null);
                Assert.True(c.Dialogs.TryTake(out var dialog, 5000));
                Assert.Equal(new[] { "Download", "Cancel" }, dialog.Value.Buttons);
                c.Side.SendUpDownloadDialogResponse(c.Session, c.Id, dialog.Key, new DialogResponse { SelectedButton = button });
                return c.S.EndDownload(download);
            }

            Assert.Equal(StatusCode.OperationCancelled, Download(1).ResultCode);
            Assert.Equal(1.0f, Device.ToFloat(c.Device.Answer(15, null, out _), 0));
            Assert.Equal(StatusCode.Good, Download(0).ResultCode);
            Assert.Equal(3.0f, Device.ToFloat(c.Device.Answer(15, null, out _), 0));
        }

        [Fact]
        public void S11_TemplatesAreListedAndApplied()
        {
            c.Load();
            Template template = c.S.EndGetListOfTemplates(c.S.BeginGetListOfTemplates(c.Session, c.Id, null, null)).Single();
            Assert.Equal("Range 0-100 kPa", template.Name);
            c.S.EndApplyValuesOfTemplate(c.S.BeginApplyValuesOfTemplate(c.Session, c.Id, template.Name, null, null));
            // Offline parameter values come back as strings.
            Assert.Equal(new[] { "2", "100" }, Parameters("damping", "upper_range").Select(p => p.Value));
            Fault("No such template", () => c.S.EndApplyValuesOfTemplate(c.S.BeginApplyValuesOfTemplate(c.Session, c.Id, "none", null, null)));
        }

        [Fact]
        public void S12_GetAndSetParametersOfTheOfflineDataset()
        {
            c.Load();
            // Each parameter gets its own status, in order. The second damping (99) is out of
            // range without undoing the first (7.5), and pv cannot be set. Nothing reaches the
            // device.
            var set = c.S.EndSetParameter(c.S.BeginSetParameter(c.Session, c.Id, new[]
            {
                new FdiParameter { Name = "damping", Value = "7.5" }, new FdiParameter { Name = "damping", Value = "99" },
                new FdiParameter { Name = "pv_unit", Value = "bar" }, new FdiParameter { Name = "pv", Value = "1" }
            }, null, null));
            Codes(set.Select(s => s.StatusCode), StatusCode.Good, StatusCode.BadOutOfRange, StatusCode.Good, StatusCode.Bad);
            FdiParameter damping = Parameters("damping").Single();
            Assert.Equal("Damping 7.5 s", $"{damping.Label} {damping.Value} {damping.Unit}");
            Assert.Equal("bar", Parameters("pv_unit").Single().Value);
            Assert.Equal(10, Parameters().Count);
            Assert.Empty(c.Device.Received);
        }

        [Fact]
        public void S13_DirectAccessTransfersFrames()
        {
            c.Load();
            // Transfer before init is an invalid state, and init needs a lock on the root node
            // first.
            Assert.Throws<FaultException<FdiInvalidStateException>>(() => c.S.EndTransfer(c.S.BeginTransfer(c.Session, c.Id, "00", null, null)));
            Assert.Throws<FaultException<FdiLockRequiredException>>(() => c.S.EndInitDirectAccess(c.S.BeginInitDirectAccess(c.Session, c.Id, "", null, null)));
            c.S.EndInitLock(c.S.BeginInitLock(c.Session, c.Id, Node("/"), "", null, null));
            c.S.EndInitDirectAccess(c.S.BeginInitDirectAccess(c.Session, c.Id, "", null, null));
            // A second init is an invalid state, and so is a second exit.
            Assert.Throws<FaultException<FdiInvalidStateException>>(() => c.S.EndInitDirectAccess(c.S.BeginInitDirectAccess(c.Session, c.Id, "", null, null)));
            // Frames are hex bytes separated by spaces.
            Assert.StartsWith("00 FE 3C 21", c.S.EndTransfer(c.S.BeginTransfer(c.Session, c.Id, "00", null, null)));
            Assert.Equal("40", c.S.EndTransfer(c.S.BeginTransfer(c.Session, c.Id, "7F 01", null, null)));
            c.S.EndExitDirectAccess(c.S.BeginExitDirectAccess(c.Session, c.Id, true, null, null));
            Assert.Throws<FaultException<FdiInvalidStateException>>(() => c.S.EndExitDirectAccess(c.S.BeginExitDirectAccess(c.Session, c.Id, true, null, null)));
            // The lock is released only after direct access ends.
            c.S.EndExitLock(c.S.BeginExitLock(c.Session, c.Id, Node("/"), null, null));
        }

        [Fact]
        public void S14_LocksAndEditMode()
        {
            c.Load();
            NodeSpecifier menu = Node("/maintenance_root_menu");
            c.S.EndInitLock(c.S.BeginInitLock(c.Session, c.Id, menu, "", null, null));
            // The same session cannot lock the same node twice. Exiting a lock that is not held is
            // an invalid state.
            Assert.Throws<FaultException<FdiAlreadyLockedException>>(() => c.S.EndInitLock(c.S.BeginInitLock(c.Session, c.Id, menu, "", null, null)));
            c.S.EndExitLock(c.S.BeginExitLock(c.Session, c.Id, menu, null, null));
            Assert.Throws<FaultException<FdiInvalidStateException>>(() => c.S.EndExitLock(c.S.BeginExitLock(c.Session, c.Id, menu, null, null)));

            c.S.EndEnterEditMode(c.S.BeginEnterEditMode(c.Session, c.Id, menu, "", null, null));
            // Entering edit mode twice faults, and so does aborting after exit.
            Assert.ThrowsAny<FaultException>(() => c.S.EndEnterEditMode(c.S.BeginEnterEditMode(c.Session, c.Id, menu, "", null, null)));
            c.S.EndExitEditMode(c.S.BeginExitEditMode(c.Session, c.Id, menu, null, null));
            Assert.ThrowsAny<FaultException>(() => c.S.EndAbortEditMode(c.S.BeginAbortEditMode(c.Session, c.Id, menu, null, null)));
        }

        [Fact]
        public void S15_DisableAndEnableCommunication()
        {
            c.Load();
            // While communication is disabled, reads fail with BadCommunicationError without any
            // request reaching the device; enabling it makes reads work again.
            Assert.True(c.S.EndDisableCommunication(c.S.BeginDisableCommunication(c.Session, c.Id, DisableReason.CommunicationReleased, null, null)));
            Assert.Equal(StatusCode.BadCommunicationError, c.Read("/pv").StatusCode);
            Assert.Empty(c.Device.Received);
            Assert.True(c.S.EndEnableCommunication(c.S.BeginEnableCommunication(c.Session, c.Id, null, null)));
            Assert.Equal(StatusCode.Good, c.Read("/pv").StatusCode);
        }
    }
}
