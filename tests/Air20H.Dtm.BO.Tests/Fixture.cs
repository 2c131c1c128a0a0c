/*
 * Provides the shared test setup. ServerFixture runs the FDI server process and keeps a session of
 * its own open; UiConnector records everything the BO sends a UI; Dtm builds a DeviceDtmBo wired
 * to a frame container, a simulated HART device and, on request, communication and a UI. Tests
 * wait for asynchronous answers with ServerFixture.Until. Parallel tests are turned off for the
 * assembly because each server listens on the fixed ports 6664 and 6665, so one must stop before
 * the next one starts.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using AIR20H.Bo.DTMBO;
using AIR20H.Bo.DTMBO.DeviceModel;
using FdtFrame;
using uDTM.Common;
using uDTM.Core;
using uDTM.Core2;
using uDTM.DataTypes;
using uFdiDtm.Common;
using uFdiDtm.Common.Utility;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Air20H.Dtm.BO.Tests
{
    /// <summary>The real uFdiDtm.Server.exe under a pseudo-terminal, with a session of its own kept signalled (the last Unregister ends the server).</summary>
    public sealed class ServerFixture : IDisposable
    {
        private readonly Process _Process;
        /// <summary>
        /// Connected in the constructor and then signalled by _Signal.
        /// </summary>
        private readonly FdiService _Keeper = new FdiService(null, new Logger("tests", Path.GetTempPath(), null));
        private readonly Timer _Signal;

        public ServerFixture()
        {
            // Server binaries are located relative to the test output folder.
            string dir = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../001_source/src/uFdiDtm.Server/bin/Debug/net48"));
            // Waits up to 300 s until both ports are free, so a server from an earlier fixture has
            // finished shutting down.
            Until(() => !Listening(6664) && !Listening(6665), 300000);
            // script gives the server process a pseudo-terminal; stdin is redirected for the q
            // keystroke sent in Dispose.
            _Process = Process.Start(new ProcessStartInfo("script", "-qfec \"mono uFdiDtm.Server.exe\" /dev/null")
                { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
            // Output is read asynchronously, which keeps the redirected pipe drained.
            _Process.BeginOutputReadLine();
            // The server counts as ready once both ports accept connections, within Until's
            // default 20 s.
            Until(() => Listening(6664) && Listening(6665));
            int interval = 30000;
            _Keeper.Connect(new uFdiDtm.DataContracts.ClientAppInfo { ClientApplicationName = "EF9CFA7B - 6B04-460F-AF46-B8D7E484BB96" }, ref interval);
            // Signals the session every 5 s, starting after 5 s, on a thread-pool thread.
            _Signal = new Timer(s => _Keeper.SignalActiveSession(), null, 5000, 5000);
        }

        public void Dispose()
        {
            // The timer stops first, so no signal is sent during shutdown; q ends the server, and
            // a server still running after 10 s is killed.
            _Signal.Dispose();
            _Process.StandardInput.Write("q");
            if (!_Process.WaitForExit(10000)) _Process.Kill();
        }

        /// <summary>
        /// A port counts as listening when a TCP connect to localhost succeeds; a refused connect
        /// throws SocketException and gives false.
        /// </summary>
        private static bool Listening(int port)
        {
            try { using (new TcpClient("localhost", port)) return true; }
            catch (SocketException) { return false; }
        }

        /// <summary>
        /// Polls every 50 ms until get returns something other than default(T) or ms pass, then
        /// asserts the value is not default. For bool it waits for true and for references for
        /// non-null: for example, Wait's getter returns null until the response arrives.
        /// </summary>
        public static T Until<T>(Func<T> get, int ms = 20000)
        {
            var watch = Stopwatch.StartNew();
            T value;
            while (Equals(value = get(), default(T)) && watch.ElapsedMilliseconds < ms) Thread.Sleep(50);
            Assert.NotEqual(default(T), value);
            return value;
        }
    }

    /// <summary>A DTM UI as the BO sees it: collects the FDI responses, events and status bar notices.</summary>
    public class UiConnector : IUDtmBOConnector, IUDtmBOConnector2, IStatusBarNotifier
    {
        /// <summary>
        /// Holds the latest response for each invoke id; a second response with the same id
        /// replaces the first.
        /// </summary>
        public readonly ConcurrentDictionary<string, FdiResponse> Responses = new ConcurrentDictionary<string, FdiResponse>();
        /// <summary>
        /// Every event in arrival order as a (name, argument) pair; Event reads entries without
        /// removing them.
        /// </summary>
        public readonly ConcurrentQueue<Tuple<string, object>> Events = new ConcurrentQueue<Tuple<string, object>>();
        /// <summary>
        /// The answer given to CloseCommRequested; every other event of this interface is answered
        /// true.
        /// </summary>
        public bool AgreeToRelease = true;

        public bool NotifyDtmEvent(EventTypes eventType, string eventArg)
        {
            Events.Enqueue(Tuple.Create(eventType.ToString(), (object)eventArg));
            return eventType != EventTypes.CloseCommRequested || AgreeToRelease;
        }

        public bool NotifyDtmEvent(EventTypes2 eventType, object eventArg)
        {
            Events.Enqueue(Tuple.Create(Name(eventType), eventArg));
            return true;
        }

        public void NotifyUI(string response)
        {
            var fdiResponse = DataContractSerializer<FdiResponse>.Deserialize(response);
            // A string that deserializes to no FdiResponse is kept as a NotifyUI event instead.
            if (fdiResponse != null) Responses[fdiResponse.InvokeId] = fdiResponse;
            else Events.Enqueue(Tuple.Create("NotifyUI", (object)response));
        }

        public void Notify(StatusBarEventTypes eventType, string eventArg) => Events.Enqueue(Tuple.Create(Name(eventType), (object)eventArg));

        /// <summary>The UI's name of an event: the first declared of the names the BO and the UI give it (Mono's ToString may give the BO's).</summary>
        private static string Name<T>(T value) => typeof(T).GetFields(BindingFlags.Public | BindingFlags.Static).First(f => f.GetValue(null).Equals(value)).Name;

        /// <summary>
        /// Blocks up to 20 s for the response with this invoke id.
        /// </summary>
        public FdiResponse Wait(string invokeId) => ServerFixture.Until(() => Responses.TryGetValue(invokeId, out var r) ? r : null);

        /// <summary>
        /// Scans the events of one type for the first argument that is non-null and matches: string
        /// arguments are deserialized into T unless T is string, and others are cast. Polling makes
        /// it wait for such an event to arrive.
        /// </summary>
        public T Event<T>(string type, Func<T, bool> match = null) where T : class =>
            ServerFixture.Until(() => Events.Where(e => e.Item1 == type).Select(e => e.Item2 is string s && typeof(T) != typeof(string) ? DataContractSerializer<T>.Deserialize(s) : e.Item2 as T)
                .FirstOrDefault(x => x != null && (match == null || match(x))));
    }

    /// <summary>A DTM the frame stand-in set up: environment, new instance, user; on request HART communication and a UI.</summary>
    public sealed class Dtm : IDisposable
    {
        public readonly DeviceDtmBo Bo = new DeviceDtmBo();
        public readonly FrameContainer Container = new FrameContainer();
        public readonly HartDevice.Device Device = HartDevice.Device.CreateAir20H();
        public readonly UiConnector Ui = new UiConnector();

        /// <summary>
        /// Order matters: Environment gives the BO its system tag and container before InitNew,
        /// communication on channel HART_1 follows InitNew, and the UI registers under the invoke
        /// id ui through both connector interfaces.
        /// </summary>
        public Dtm(bool initNew = true, bool connect = false, bool ui = false, string systemTag = "AIR20H_1")
        {
            Bo.Environment(systemTag, Container);
            if (initNew) Assert.True(Bo.InitNew(Protocols.HART));
            if (connect) Assert.True(Bo.SetCommunication(new HartChannel("HART_1", 0, Device), 0));
            if (ui)
            {
                Bo.OnActiveXInit("ui", (IUDtmBOConnector)Ui);
                Bo.OnActiveXInit("ui", (IUDtmBOConnector2)Ui);
            }
        }

        /// <summary>
        /// Reads the BO's private _DeviceModel by reflection, so tests can call the model directly.
        /// </summary>
        public DeviceDtmBOModel Model => (DeviceDtmBOModel)typeof(DeviceDtmBo).GetField("_DeviceModel", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Bo);

        /// <summary>
        /// The instance id the BO expects as the first argument of the UI requests.
        /// </summary>
        public string InstanceId => DataContractSerializer<PackageInfo>.Deserialize(Bo.GetPackageInstanceInfo()).InstanceInfo.InstanceId;

        public string[] Functions
        {
            get
            {
                var functions = Bo.GetFunctions().Functions;
                // Function list labels come first, then standard function names.
                return functions.FunctionList.Select(f => f.Label).Concat(functions.StandardFunctionList.Select(f => f.Name)).ToArray();
            }
        }

        /// <summary>
        /// Only the BO is disposed.
        /// </summary>
        public void Dispose() => Bo.Dispose();

        /// <summary>
        /// Serializes any request argument to the string form the BO calls take.
        /// </summary>
        public static string S<T>(T value) => DataContractSerializer<T>.Serialize(value);
    }
}
