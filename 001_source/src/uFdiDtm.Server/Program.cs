/*
 * Process entry for the host. It allows one instance per machine, creates the shared session
 * manager and session handler, and opens the session and device model WCF hosts. It then waits for
 * a key press before shutting down. FdiDeviceModelService and SessionService reach the manager and
 * handler only through the static accessors. Shutdown can also come from domain unload or from the
 * manager reporting that the last session was removed; both paths end in Uninitialize, which
 * terminates the process.
 */
using System;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.Threading;
using uFdiDtm.Host.Common;
using uFdiDtm.Host.Logging;
using uFdiDtm.DataContracts;
using uFdiDtm.Interfaces;
using uFdiDtm.Host.SessionManager;
using uFdiDtm.Host.SessionService;
using uFdiDtm.Host.DeviceModelService;
using uFDI.Infrastructure;

namespace uFdiDtm.Host
{
    internal class UFdiDtmHostServer
    {
        private static string _AppId = "99D71FC6-B119-45C8-ACCE-B334BCB72BE8";
        private static Mutex _InstanceMutex;
        private static ISessionManager _SessionManager;
        private static ServiceHost _SessionHost;
        private static ServiceHost _DeviceModelServicesHost;

        private static ISessionService _SessionHandler;

        static void Main()
        {
            // The Global\ prefix puts the named mutex in the machine-wide namespace, so instances
            // in other logon sessions see it too. WaitOne(0) tests without waiting, and a second
            // process exits with code 0.
            _InstanceMutex = new Mutex(false, @"Global\" + _AppId);
            if (_InstanceMutex.WaitOne(0, false) == false)
            {
                Logger.LogInfo("Startup", "Instance already running.");
                Environment.Exit(0);
            }

            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            AppDomain.CurrentDomain.DomainUnload += CurrentDomain_DomainUnload;

            // Initilize uFdiDtm.Host object
            Initialize();

            // Launch Session Service
            StartService();
            Logger.LogDebug("uFdiDtm.Host", "start service finished...");
            // Blocks the main thread until a key is pressed, while the WCF hosts serve calls on
            // their own threads.
            Console.ReadKey();
            StopService();
        }

        private static void CurrentDomain_DomainUnload(object sender, EventArgs e)
        {
            // Unhooks itself first so it runs once. Errors from Uninitialize are swallowed during
            // unload.
            AppDomain.CurrentDomain.DomainUnload -= CurrentDomain_DomainUnload;
            Logger.LogDebug("uFdiDtm.Host", "domain unload...");
            try
            {
                // Uninitilize uFdiDtm.Host object
                Uninitialize();
            }
            catch
            {
            }
        }

        public static void Initialize()
        {
            if (_SessionManager == null)
            {
                _SessionManager = new SessionManager.SessionManager();
                _SessionManager.OnUnregisterLastSession += sessionManager_OnUnregisterLastSession;
            }
            InitializeServiceHandlers();
        }

        public static void Uninitialize()
        {
            // Drops the handler and manager references, then ends the process with exit code 0, so
            // no caller continues past this call.
            UninitializeServiceHandlers();

            try
            {
                AppDomain.CurrentDomain.UnhandledException -= CurrentDomain_UnhandledException;
            }
            catch(Exception ex)
            {
                Logger.LogError("uFdiDtm.Host.Uninitialize", ex.Message);
            }

            if (_SessionManager != null)
            {
                _SessionManager = null;
            }

            // Killing server's application after uninitilization. 
            Environment.Exit(0);
        }

        private static void InitializeServiceHandlers()
        {
            _SessionHandler = new SessionServicesHandler(_SessionManager);
        }

        private static void UninitializeServiceHandlers()
        {
            _SessionHandler = null;
        }

        /// <summary>
        /// Returns null before Initialize and after Uninitialize.
        /// </summary>
        public static ISessionManager GetSessionManager()
        {
            return _SessionManager;
        }


        public static ISessionService GetSession()
        {
            return _SessionHandler;
        }

        /// <summary>
        /// Starts Session service
        /// </summary>
        public static void StartService()
        {
            // Resolves "localHost" and takes the last address returned; the address stays null if
            // none resolve. Session services listen on port 6664 and device model services on
            // 6665.
            var ipAddress = Dns.GetHostAddresses("localHost").LastOrDefault()?.ToString();
            var port = "6664";

            //Start session services
            StartService(ipAddress, port, "SessionServices", typeof(SessionService.SessionService), typeof(ISessionService), ref _SessionHost);

            // Start Device model services
            StartService(ipAddress, "6665", "DeviceModelServices", typeof(FdiDeviceModelService), typeof(IFdiDeviceModelService), ref _DeviceModelServicesHost);
        }

        /// <summary>Stops running uFdiDtm.Host. </summary>
        public static void StopService()
        {
            //Stop Device Model Service
            StopService(ref _DeviceModelServicesHost);

            //Cancel, Unregister left over resources
            var activeSessions = _SessionManager.GetExistingSessions();
            // The device model host is already closed here. Each client with a callback channel is
            // then told of the shutdown, and a failing client is only logged so the rest are still
            // notified. After that every session is unregistered; removing the last one can raise
            // OnUnregisterLastSession, whose handler exits the process.
            if (activeSessions != null)
            {
                //invoke server shutdown callback on active sessions
                foreach (var session in activeSessions)
                {
                    //Call this method on (clients)proxyhosts to unregister from service.
                    if ((session.ResourceInfo as ClientResourceInfo)?.ServiceCallback != null)
                    {
                        try
                        {
                            (session.ResourceInfo as ClientResourceInfo).ServiceCallback.OnServiceShutdown();
                        }
                        catch (Exception ex)
                        {
                            Logger.LogError("uFdiDtm.Host.StopService", ex.Message);
                        }
                    }
                }
                //unregister from active sessions.
                foreach (var session in activeSessions)
                {
                    _SessionHandler.Unregister(session.SessionId);
                }
            }

            //Stop Session Service
            StopService(ref _SessionHost);
        }

        /// <summary>
        /// Call back function of 'OnUnregisterLastSession' event
        /// This event gets triggered,
        /// When Last client get unregister from service.
        /// </summary>
        private static void sessionManager_OnUnregisterLastSession()
        {
            // Detaches before Uninitialize so this shutdown path cannot run twice.
            _SessionManager.OnUnregisterLastSession -= sessionManager_OnUnregisterLastSession;
            Logger.LogDebug("uFdiDtm.Host", "Failed to Initialize uFdiDtm.Host");
            Uninitialize();
        }

        private static void StartService(string ipAddress, string port, string serviceName, Type serviceClassType, Type serviceContractType, ref ServiceHost serviceHost)
        {
            // Launches only when no host exists yet; ServiceLauncher assigns the new host through
            // the ref.
            if (serviceHost == null)
            {
                ServiceLauncher.LaunchService(ipAddress, port, serviceName, serviceClassType, serviceContractType, ref serviceHost);
            }
        }

        /// <summary>Stops the given service host</summary>
        private static void StopService(ref ServiceHost serviceHost)
        {
            if (serviceHost != null && serviceHost.State != CommunicationState.Closed)
            {
                try
                {
                    // Starts an asynchronous close with a 500 ms timeout and does not wait for it.
                    // The reference is cleared in finally even if starting the close throws, so a
                    // later call skips this host.
                    serviceHost.BeginClose(TimeSpan.FromMilliseconds(500), null, null);
                }
                catch (Exception ex)
                {
                    Logger.LogError("uFdiDtm.Host.StopService", ex.Message);
                }
                finally
                {
                    serviceHost = null;
                }
            }
        }

        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Only prints to the console; this event does not stop the runtime from terminating
            // after an unhandled exception.
            Console.WriteLine("Faulted Object:{0}; Error:{1}", sender.ToString(), ((Exception)e.ExceptionObject).Message);
        }
    }
}
