/*
 * Defines the contract for registering, tracking, looking up and removing client sessions, with
 * events for invalid sessions and for removal of the last session.
 */
using System;
using System.Collections.Generic;

using uFdiDtm.DataContracts;

namespace uFdiDtm.Host.SessionManager
{
    public delegate void SessionMonitorDelegate(IEnumerable<SessionBase> invalidSessions);
    public delegate void UnregisterLastSession();

    public interface ISessionManager
    {
        event UnregisterLastSession OnUnregisterLastSession;

        /// <summary>
        /// activeSignalInterval is passed by ref so an implementation can hand a value back to the
        /// caller.
        /// </summary>
        Guid RegisterSession(ResourceInfo resourceInfo, ref int activeSignalInterval, SessionType sessionType = SessionType.Normal);
        void UpdateSessionActiveTime(Guid sessionId);
        SessionBase GetSession(Guid sessionId);
        void SessionCleanUp();
        void UnregisterSession(Guid sessionId);
        bool IsRegistrationAllowed(ClientAppInfo clientAppInfo);
        IEnumerable<SessionBase> GetExistingSessions();
        event SessionMonitorDelegate SessionMonitorEvent;

    }
}
