/*
 * Tests session handling against a real server process, one per test: registration limits,
 * shutdown by the last unregister or by the stop key, and rejection of unknown or silent sessions
 * on the device model service. Each test starts a fresh ServerProcess in a using block, and its
 * Dispose waits for the ports to close before the next test starts.
 */
using System;
using System.ServiceModel;
using System.Threading;
using uFDI.Infrastructure;
using uFdiDtm.DataContracts;
using uFdiDtm.DataContracts.Exceptions;
using Xunit;

namespace uFdiDtm.Server.Tests
{
    /// <summary>S1 start and stop, S2 sessions: the real server over net.tcp.</summary>
    public class SessionTests
    {
        [Fact]
        public void RegisterCapsTheSignalIntervalAndTheLastUnregisterEndsTheServer()
        {
            using (var server = new ServerProcess())
            {
                var client = new SessionClient();
                int interval = 60000;
                Guid sessionId = client.Service.Register(new ClientAppInfo { ClientApplicationName = ServerProcess.ClientId, MachineName = "m" }, ref interval);
                Assert.NotEqual(Guid.Empty, sessionId);
                // The requested 60000 ms comes back capped at 30000.
                Assert.Equal(30000, interval);
                client.Service.SignalActiveSession(sessionId);
                client.Service.Unregister(sessionId);
                // Unregistering the only session is expected to make the server exit within 10 s.
                Assert.True(server.HasExited(10000));
            }
        }

        [Fact]
        public void RegisterWithAnotherClientIdOrBesideASingleClientFaults()
        {
            using (new ServerProcess())
            {
                // A client name other than ClientId faults at registration.
                var fault = Assert.Throws<FaultException<FdiException>>(() => new SessionClient().Register(1000, "another client"));
                Assert.Contains("Invalid Client Request", fault.Message);

                var single = new ClientAppInfo { ClientApplicationName = ServerProcess.ClientId, MachineName = "m", IsSingleClientOnly = true };
                int interval = 0;
                // A single-client registration succeeds, and then a second identical registration
                // is refused.
                Assert.NotEqual(Guid.Empty, new SessionClient().Service.Register(single, ref interval));
                fault = Assert.Throws<FaultException<FdiException>>(() => new SessionClient().Service.Register(single, ref interval));
                Assert.Contains("Registration not allowed", fault.Message);
            }
        }

        [Fact]
        public void KeyPressStopsTheServerAndClientsHearOnServiceShutdown()
        {
            using (var server = new ServerProcess())
            {
                var client = new SessionClient();
                client.Register(0);
                server.PressKey();
                // The client hears OnServiceShutdown, and then the process exits.
                Assert.True(client.Shutdown.Wait(10000));
                Assert.True(server.HasExited(10000));
            }
        }

        [Fact]
        public void UnknownSessionOnDeviceModelServicesAndSilentSessionsAreDropped()
        {
            using (new ServerProcess())
            {
                var device = DeviceModelClient.Connect();
                // A fresh random Guid matches no registered session.
                Assert.Throws<FaultException<InvalidSessionException>>(() => device.GetCatalog(Guid.NewGuid(), "AIR-20H", "."));

                // The keeper never signals, registered with interval 0; the silent session asks
                // for 100 ms and never signals either.
                var keeper = new SessionClient();
                keeper.Register(0);
                Guid silent = new SessionClient().Register(100);
                // Right after registering, the silent session is accepted: any outcome except
                // InvalidSessionException passes, including no exception at all.
                Assert.IsNotType<FaultException<InvalidSessionException>>(Record.Exception(() => device.GetCatalog(silent, "unknown", ".")));
                // After 27 s without SignalActiveSession, the next assert expects the server to
                // have dropped the silent session.
                Thread.Sleep(27000);
                Assert.Throws<FaultException<InvalidSessionException>>(() => device.GetCatalog(silent, "unknown", "."));
            }
        }
    }
}
