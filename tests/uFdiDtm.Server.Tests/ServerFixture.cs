/*
 * Runs the real server for the tests: ServerProcess starts it under script, which gives it a
 * terminal, waits until its two ports listen, and on Dispose presses its stop key and waits for
 * both ports to close. Connect builds duplex net.tcp channels that deliver server callbacks to a
 * given object, and SessionClient uses it to register sessions and to record the shutdown
 * callback. Test parallelization is off for the assembly, because every server binds the same
 * fixed ports.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using uFdiDtm.DataContracts;
using uFdiDtm.Interfaces;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace uFdiDtm.Server.Tests
{
    /// <summary>The real uFdiDtm.Server.exe under a pseudo-terminal (its Console.ReadKey needs one), stopped by a key.</summary>
    public sealed class ServerProcess : IDisposable
    {
        public const string ClientId = "EF9CFA7B - 6B04-460F-AF46-B8D7E484BB96";
        /// <summary>
        /// Found by going five levels up from the test binary's directory, so this depends on the
        /// repository layout; the server process runs from here.
        /// </summary>
        public static readonly string ServerDir = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            "../../../../../001_source/src/uFdiDtm.Server/bin/Debug/net48"));
        private readonly Process _Process;

        /// <summary>Starts the server once the one before has closed both ports (it closes SessionServices first).</summary>
        public ServerProcess()
        {
            // Both ports must be free first, or the new process could not bind them while the
            // previous server is still closing.
            WaitForPort(6664, false);
            WaitForPort(6665, false);
            // Script runs the command under a pseudo-terminal: -q runs quietly, -f flushes output,
            // -e returns the child's exit code, -c gives the command, and /dev/null discards the
            // typescript.
            var info = new ProcessStartInfo("script", "-qfec \"mono uFdiDtm.Server.exe\" /dev/null")
            {
                WorkingDirectory = ServerDir, UseShellExecute = false,
                RedirectStandardInput = true, RedirectStandardOutput = true
            };
            _Process = Process.Start(info);
            // Output is read asynchronously with no handler, which keeps the redirected pipe
            // drained.
            _Process.BeginOutputReadLine();
            WaitForPort(6664, true);
            WaitForPort(6665, true);
        }

        /// <summary>
        /// True only if the process exited within timeoutMs and port 6664 no longer accepts
        /// connections.
        /// </summary>
        public bool HasExited(int timeoutMs) => _Process.WaitForExit(timeoutMs) && !IsListening(6664);

        /// <summary>
        /// Writes q to the terminal input, which the server reads as its stop key.
        /// </summary>
        public void PressKey() => _Process.StandardInput.Write("q");

        public static bool IsListening(int port)
        {
            // Probes with a real TCP connect that is closed at once; any SocketException,
            // including a refused connection, counts as not listening.
            try { using (new TcpClient("localhost", port)) return true; }
            catch (SocketException) { return false; }
        }

        private static void WaitForPort(int port, bool listening)
        {
            // Polls up to 150 times at 200 ms, about 30 s, and then asserts, so a timeout fails
            // the test instead of hanging it.
            for (int i = 0; i < 150 && IsListening(port) != listening; i++) Thread.Sleep(200);
            Assert.Equal(listening, IsListening(port));
        }

        public void Dispose()
        {
            // After the stop key, the process gets 10 s before it is killed; the port waits follow
            // either way.
            if (!_Process.HasExited) { PressKey(); if (!_Process.WaitForExit(10000)) _Process.Kill(); }
            WaitForPort(6664, false);
            WaitForPort(6665, false);
        }

        /// <summary>
        /// Each call builds its own factory and returns an unopened channel; the InstanceContext
        /// routes the server's callbacks to the callback object.
        /// </summary>
        public static T Connect<T>(object callback, int port, string service) =>
            new DuplexChannelFactory<T>(new InstanceContext(callback), ClientBinding.Create(),
                new EndpointAddress($"net.tcp://localhost:{port}/{service}")).CreateChannel();
    }

    /// <summary>A session client as the DTM is one: registers, and hears the server's shutdown.</summary>
    public class SessionClient : ISessionServicesCallback
    {
        public readonly ManualResetEventSlim Shutdown = new ManualResetEventSlim();
        public readonly ISessionService Service;

        public SessionClient() { Service = ServerProcess.Connect<ISessionService>(this, 6664, "SessionServices"); }

        /// <summary>
        /// Registers with this machine's name; interval is passed by ref, but the value the server
        /// writes back is not returned.
        /// </summary>
        public Guid Register(int interval, string clientId = ServerProcess.ClientId) =>
            Service.Register(new ClientAppInfo { ClientApplicationName = clientId, MachineName = Environment.MachineName }, ref interval);

        public void OnServiceShutdown() => Shutdown.Set();
    }
}
