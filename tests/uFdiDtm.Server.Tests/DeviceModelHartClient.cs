/*
 * Drives the server's device model service from tests: a fixture starts one server process and
 * registers one session for the tests to share, and the client loads a package instance, then
 * reads and writes parameters through it. When the server sends HART transactions back to the
 * client, BeginTransaction answers each request from the Device on a task, after an optional
 * delay, and EndTransaction returns that task's result. The other callbacks queue their arguments
 * into blocking collections or the Cancelled list, where a test can wait for and inspect them.
 * Load must run before Read or Write, because both send the Id that Load sets.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using HartDevice;
using uFDI.Infrastructure.Datatypes;
using uFDI.Infrastructure.DeviceAccess;
using uFdiDtm.DataContracts.ActionManagement;
using uFdiDtm.DataContracts.Communication;
using uFdiDtm.DataContracts.PackageInstanceManagement;
using uFdiDtm.DataContracts.UpDownload;
using uFdiDtm.Interfaces;

namespace uFdiDtm.Server.Tests
{
    /// <summary>One server and one session for the device model tests.</summary>
    public sealed class DeviceModelFixture : IDisposable
    {
        public const string PackageId = "ZALVORIO-AIR20H-FDI-1.0";
        /// <summary>
        /// The Packages folder under the server's build directory, sent by Load as the repository
        /// path.
        /// </summary>
        public static readonly string Repository = Path.Combine(ServerProcess.ServerDir, "Packages");
        public readonly ServerProcess Server = new ServerProcess();
        public readonly Guid Session;

        /// <summary>
        /// Field initializers run before the constructor body, so Server has already waited for its
        /// ports to listen when the session is registered here with interval 0.
        /// </summary>
        public DeviceModelFixture() { Session = new SessionClient().Register(0); }

        /// <summary>
        /// ServerProcess.Dispose presses the stop key, kills the process if it hasn't exited within
        /// 10 s, and waits for both ports to close, so the next fixture can bind them.
        /// </summary>
        public void Dispose() => Server.Dispose();
    }

    /// <summary>A device model client whose transactions the HART device stand-in answers; it records callbacks.</summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public class DeviceModelHartClient : DeviceModelClient
    {
        public readonly Device Device;
        public readonly IFdiDeviceModelService S;
        /// <summary>A second channel, as the DTM's for responses and cancels: Mono's session channel takes none while a call waits.</summary>
        public readonly IFdiDeviceModelService Side;
        public readonly Guid Session;
        /// <summary>
        /// These are filled on callback threads (ConcurrencyMode.Multiple, no synchronization
        /// context) and drained by tests, hence blocking collections; Cancelled is a plain list,
        /// locked on itself.
        /// </summary>
        public readonly BlockingCollection<BuiltinArgs> Requests = new BlockingCollection<BuiltinArgs>();
        public readonly BlockingCollection<KeyValuePair<Guid, DialogRequest>> Dialogs = new BlockingCollection<KeyValuePair<Guid, DialogRequest>>();
        public readonly BlockingCollection<ChangeNotificationData> Changes = new BlockingCollection<ChangeNotificationData>();
        public readonly List<Guid> Cancelled = new List<Guid>();
        /// <summary>
        /// Milliseconds each BeginTransaction task sleeps before answering; 0 answers at once, and
        /// a larger value keeps a transaction pending while the test acts.
        /// </summary>
        public int TransactionDelay;
        /// <summary>
        /// Instance id set by Load and sent by Read and Write; it is null until Load runs.
        /// </summary>
        public string Id;

        public DeviceModelHartClient(DeviceModelFixture fixture, Device device = null)
        {
            // Without a device argument, the client answers with the device that CreateAir20H
            // returns.
            Device = device ?? Device.CreateAir20H();
            Session = fixture.Session;
            // Mono's server accepts no other connection while one is made and not opened: each is opened at once
            S = Connect(this);
            ((IContextChannel)S).OperationTimeout = TimeSpan.FromSeconds(30);
            ((IContextChannel)S).Open();
            Side = Connect(this);
            ((IContextChannel)Side).Open();
        }

        /// <summary>
        /// Blocks on the Begin/End pair until the server has loaded the given variant, then stores
        /// the instance id in Id and also returns it.
        /// </summary>
        public string Load(string variant = "AIR-20H") =>
            Id = S.EndLoadPackageInstance(S.BeginLoadPackageInstance(Session, new LoadPackageInfo
            { PackageId = DeviceModelFixture.PackageId, PackageRepositoryPath = DeviceModelFixture.Repository, DeviceVariant = variant }, null, null)).InstanceId;

        /// <summary>
        /// Reads one node, by default from the online parameters with maxAge 0, and returns the
        /// single result; each call sends a fresh Guid.
        /// </summary>
        public ReadResult Read(string path, EditContextReference context = null, uint maxAge = 0, AttributeType attribute = AttributeType.Value) =>
            S.EndRead(S.BeginRead(Session, Id, context ?? EditContextReference.OnlineParameters,
                new uDTMList<ReadSpecifier> { new ReadSpecifier(new NodeSpecifier(path, true), attribute) }, true, maxAge, Guid.NewGuid(), null, null))[0];

        /// <summary>
        /// Wraps value in a DataValue, writes it to one node and returns the one result, in the
        /// same way as Read.
        /// </summary>
        public WriteResult Write(string path, object value, EditContextReference context = null) =>
            S.EndWrite(S.BeginWrite(Session, Id, context ?? EditContextReference.OnlineParameters,
                new uDTMList<WriteSpecifier> { new WriteSpecifier(new NodeSpecifier(path, true), new DataValue { Value = value }) }, true, Guid.NewGuid(), null, null))[0];

        public override IAsyncResult BeginTransaction(Guid callIdentifier, List<CSTransactionRequest> requests, AsyncCallback callback, object asyncState)
        {
            // StartNew with a state argument makes asyncState the task's AsyncState, so the task
            // itself can be returned as the IAsyncResult.
            var task = Task.Factory.StartNew(state =>
            {
                Thread.Sleep(TransactionDelay);
                // Each request yields one response with the same command number, in request order;
                // Device.Answer supplies the data and, through its out parameter, the response
                // code.
                return requests.Select(r => new CSTransactionResponse
                {
                    CommandNumber = r.CommandNumber, Data = Device.Answer(r.CommandNumber, r.Data, out byte code), ResponseCode = code
                }).ToList();
            }, asyncState);
            // As the Begin/End pattern expects, the callback receives the finished task; with no
            // callback, the caller waits in EndTransaction instead.
            if (callback != null) task.ContinueWith(t => callback(t));
            return task;
        }

        /// <summary>
        /// Result blocks until the task ends and rethrows a failure wrapped in an
        /// AggregateException.
        /// </summary>
        public override List<CSTransactionResponse> EndTransaction(IAsyncResult asyncResult) => ((Task<List<CSTransactionResponse>>)asyncResult).Result;

        /// <summary>
        /// Only records the id; a pending transaction's task keeps running and still answers.
        /// </summary>
        public override void CancelTransaction(Guid callIdentifier) { lock (Cancelled) Cancelled.Add(callIdentifier); }

        /// <summary>
        /// Each notification in the batch is queued separately, in the order received.
        /// </summary>
        public override void OnDataChangeCallback(SubscriptionId subscriptionId, uDTMList<ChangeNotificationData> values) => values.ForEach(Changes.Add);

        public override void OnHandleActionRequestCallback(object sender, BuiltinArgs builtinArgs) => Requests.Add(builtinArgs);

        /// <summary>
        /// The dialog is paired with its transaction id, so a test can tell which transaction
        /// asked.
        /// </summary>
        public override void OnHandleUpDownloadDialogRequestCallback(Guid transactionId, DialogRequest dialogRequest) =>
            Dialogs.Add(new KeyValuePair<Guid, DialogRequest>(transactionId, dialogRequest));
    }
}
