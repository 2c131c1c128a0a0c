/*
 * Implements registration, removal and keep-alive on top of ISessionManager, and reacts to the
 * manager's session monitor. The constructor subscribes to SessionMonitorEvent so that sessions
 * the monitor finds invalid are unregistered here; the finalizer unsubscribes. Register admits
 * only a client whose application name equals _ClientId. It then applies the
 * single-client-per-machine rule before the manager creates a DefaultSession.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using uFdiDtm.DataContracts;
using uFdiDtm.DataContracts.Exceptions;
using uFdiDtm.Host.Common;
using uFdiDtm.Host.Logging;
using uFdiDtm.Host.SessionManager;
using uFdiDtm.Implementation.Common;
using uFdiDtm.Interfaces;
using uFDI.Infrastructure;

namespace uFdiDtm.Host.SessionService
{
    class SessionServicesHandler : ISessionService
    {
        private ISessionManager _SessionManager;
        private string _ClientId = "EF9CFA7B - 6B04-460F-AF46-B8D7E484BB96";

        public SessionServicesHandler(ISessionManager sessionManager)
        {
            _SessionManager = sessionManager;

            try
            {
                _SessionManager.SessionMonitorEvent += OnInvalidateSessions;
            }
            catch (Exception ex)
            {
                Logger.LogWarn("uFdiDtm.Host.SessionService.SessionServicesHandler.SessionServicesHandler", ex.Message);
            }
        }

        ~SessionServicesHandler()
        {
            try
            {
                _SessionManager.SessionMonitorEvent -= OnInvalidateSessions;
            }
            catch (Exception ex)
            {
                Logger.LogError("uFdiDtm.Host.SessionService.SessionServicesHandler.~SessionServicesHandler", ex.Message);
            }
        }
        public Guid Register(ClientAppInfo clientAppInfo, ref int activeSignalInterval)
        {
            var guid = Guid.Empty;

            if (clientAppInfo == null)
            {
                // A null clientAppInfo fails before any session state is touched.
                throw new NullReferenceException("clientAppInfo");
            }
            // Plain string inequality is used, so the name must match exactly, including case and
            // spaces.
            if (clientAppInfo.ClientApplicationName != _ClientId)
            {
                throw new FdiException("Invalid Client Request");
            }
            try
            {
                ValidateRegPermission(clientAppInfo);

                // Each session gets a new ClientResourceInfo, to which SessionService later
                // attaches the callback channel. activeSignalInterval goes by ref, so the value
                // decided for the session reaches the client.
                guid = _SessionManager.RegisterSession(new ClientResourceInfo() { ClientAppInfo = clientAppInfo }, ref activeSignalInterval, SessionType.DefaultSession);
            }
            catch (Exception ex)
            {
                Logger.LogError("uFdiDtm.Host.SessionService.SessionServicesHandler.Register", ex.Message);
                throw;
            }

            return guid;
        }

        /// <summary>
        /// Ids the manager does not know are ignored. Removing the last session makes the manager
        /// raise OnUnregisterLastSession.
        /// </summary>
        public void Unregister(Guid sessionId)
        {
            _SessionManager.UnregisterSession(sessionId);
        }


        public void SignalActiveSession(Guid sessionId)
        {
            _SessionManager.UpdateSessionActiveTime(sessionId);
        }

        private void ValidateRegPermission(ClientAppInfo clientAppInfo)
        {
            // The manager refuses only when the request is single-client-only and a session from
            // the same machine name already exists. The matching session's id is added to the
            // error message when it is found.
            if (_SessionManager.IsRegistrationAllowed(clientAppInfo) == false)
            {
                var existingSessions = _SessionManager.GetExistingSessions();
                SessionBase sessionBase = null;

                if (existingSessions != null)
                {
                    sessionBase = existingSessions.FirstOrDefault(e => e.ResourceInfo.ClientAppInfo.MachineName == clientAppInfo.MachineName);
                }

                throw new FdiException("Registration not allowed: a single client is already registered on " + clientAppInfo.MachineName
                    + (sessionBase != null ? " (session " + sessionBase.SessionId + ")" : string.Empty));
            }
        }
        /// <summary>
        /// Callback called from SessionManager to unregister from _SessionManager instance
        /// </summary>
        /// <param name="invalidSessions"></param>
        private void OnInvalidateSessions(IEnumerable<SessionBase> invalidSessions)
        {
            if (invalidSessions != null)
            {
                try
                {
                    List<Guid> sessions = new List<Guid>();
                    // Ids are copied into a list before unregistering, so the sequence from the
                    // monitor is read in full first. This runs on a thread-pool thread started by
                    // the manager's BeginInvoke. An exception stops the remaining unregistrations
                    // and is only logged.
                    invalidSessions.ToList().ForEach(s => sessions.Add(s.SessionId));

                    foreach (Guid sessionId in sessions)
                    {
                        this.Unregister(sessionId);
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogError("uFdiDtm.Host.SessionService.SessionServicesHandler.OnInvalidateSessions", ex.Message);
                }
            }
        }
    }
}
