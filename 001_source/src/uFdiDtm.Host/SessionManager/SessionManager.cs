using System;
using System.Collections.Generic;
using System.Linq;
using uFdiDtm.DataContracts;
using uFdiDtm.Implementation.Common;
using System.Threading.Tasks;
using uFdiDtm.Host.Logging;
using System.Threading;

namespace uFdiDtm.Host.SessionManager
{
    public class SessionManager : ISessionManager
    {
        /// <summary>
        /// Keyed by the session Guid converted with ToGuidString. Every lookup has to use the same
        /// conversion or it will miss.
        /// </summary>
        private readonly Dictionary<string, SessionBase> _SessionObjDictionary;

        /// <summary>
        /// Kept in a field so the timer is not garbage-collected, which would stop the monitoring.
        /// </summary>
        Timer _SessionMonitoringTimer;

        /// <summary>
        /// Raised on a task when the dictionary becomes empty after an unregistration. The server
        /// subscribes to shut itself down.
        /// </summary>
        public event UnregisterLastSession OnUnregisterLastSession;
        private SessionMonitorDelegate _SessionMonitorHandler;
        /// <summary>
        /// Gets called with the invalid sessions found by the session monitor
        /// </summary>
        public event SessionMonitorDelegate SessionMonitorEvent
        {
            add
            {
                // Subscribing and unsubscribing are not locked. Handlers are expected to be
                // attached during setup, before the monitor's first tick.
                _SessionMonitorHandler += value;
            }
            remove
            {
                _SessionMonitorHandler -= value;
            }
        }

        public SessionManager()
        {
            _SessionObjDictionary = new Dictionary<string, SessionBase>();
            // The lock object and dictionary are assigned before StartMonitor. The timer callback
            // locks on _LockObject and would fail if it fired before they existed.
            _LockObject = new Object();
            StartMonitor();
        }

        private object _LockObject;
        /// <summary>
        /// Register new session (Register client)
        /// On successfull registration based on resource info provided and session type returns Guid.
        /// </summary>
        /// <param name="resourceInfo"> Resource Info</param>
        /// <param name="activeSignalInterval">variable to update</param>
        /// <param name="sessionType">Type of session to be created.</param>
        /// <returns>session id</returns>
        public Guid RegisterSession(ResourceInfo resourceInfo, ref int activeSignalInterval, SessionType sessionType = SessionType.DefaultSession)
        {
            Guid sessionId = Guid.Empty;
            try
            {
                // Only SessionType.DefaultSession creates an object. Any other type yields null,
                // so the next line throws NullReferenceException, which is logged and rethrown.
                SessionBase sessionObject = CreateSessionObject(resourceInfo, ref activeSignalInterval, sessionType);

                // If the id already exists, nothing is added, but the new object's id is still
                // returned.
                AddSession(sessionObject.SessionId, sessionObject);

                sessionId = sessionObject.SessionId;
            }
            catch (Exception ex)
            {
                Logger.LogError("uFdiDtm.Host.SessionManagement.SessionManager.RegisterSession", ex.Message);
                throw;
            }

            return sessionId;
        }

        /// <summary>
        /// Update active time stamp based on received sessionId
        /// </summary>
        /// <param name="sessionId"></param>
        public void UpdateSessionActiveTime(Guid sessionId)
        {
            lock (_LockObject)
            {
                SessionBase sessionBase;
                if (_SessionObjDictionary.TryGetValue(sessionId.ToGuidString(), out sessionBase))
                {
                    // This is the only path that refreshes a session's active time. Other service
                    // calls do not count as activity.
                    sessionBase.UpdateSessionActiveTime();
                }
            }
        }


        /// <summary>
        /// Get the session based on id.
        /// </summary>
        /// <param name="sessionId"></param>
        /// <returns></returns>
        public SessionBase GetSession(Guid sessionId)
        {
            SessionBase sessionBase = null;
            lock (_LockObject)
            {
                // Returns null for an unknown id. Callers use null as "no session".
                _SessionObjDictionary.TryGetValue(sessionId.ToGuidString(), out sessionBase);
            }

            return sessionBase;
        }

        /// <summary>
        /// Cancel and dispose resources allocated to session.
        /// </summary>
        public void SessionCleanUp()
        {
            lock (_LockObject)
            {
                foreach (var item in _SessionObjDictionary.Values)
                {

                    // Each session releases its resources before the collection is cleared.
                    // OnUnregisterLastSession is not raised on this path.
                    item.RemoveResourceInfo();
                }
                _SessionObjDictionary.Clear();
            }
        }



        /// <summary>
        /// Unregsiter the client from session.
        /// </summary>
        /// <param name="sessionId">session id</param>
        public void UnregisterSession(Guid sessionId)
        {
            lock (_LockObject)
            {
                SessionBase sessionBase;

                if (_SessionObjDictionary.TryGetValue(sessionId.ToGuidString(), out sessionBase))
                {
                    sessionBase.RemoveResourceInfo();
                    // The resources are released before the entry is removed, both inside the
                    // lock.
                    _SessionObjDictionary.Remove(sessionId.ToGuidString());
                }
            }

            // Runs outside the lock and even when the id was unknown. If the dictionary is then
            // empty, the last-session event fires.
            CheckForServerUninitalization();
        }

        /// <summary>
        /// Varifies whether registration allowed or not for provided client application. [ Only allows single client] 
        /// </summary>
        /// <param name="clientAppInfo"></param>
        /// <returns></returns>
        public bool IsRegistrationAllowed(ClientAppInfo clientAppInfo)
        {
            //checking if only single application allowed at a time.
            if (clientAppInfo.IsSingleClientOnly)
            {
                lock (_LockObject)
                {
                    // Only sessions from the same machine name count. When IsSingleClientOnly is
                    // false, registration is always allowed.
                    var sessions = _SessionObjDictionary.Where(e => (e.Value != null && e.Value.ResourceInfo != null
                                                            && e.Value.ResourceInfo.ClientAppInfo != null &&
                                                            e.Value.ResourceInfo.ClientAppInfo.MachineName == clientAppInfo.MachineName));
                    //Return whether there is active sessions or not
                    if (sessions.Count() > 0)
                    {
                        // The filter above already excludes null values, so this is always false.
                        // Any existing session from the same machine blocks registration.
                        return sessions.First().Value == null;
                    }
                }
            }

            return true;
        }



        public IEnumerable<SessionBase> GetExistingSessions()
        {
            // A fresh list is filled under the lock, so callers can iterate it while sessions are
            // added or removed.
            List<SessionBase> existingSessions = new List<SessionBase>();
            lock (_LockObject)
            {
                var sessions = _SessionObjDictionary.Where(o => o.Value != null);
                if (sessions.Count() > 0)
                {
                    existingSessions.AddRange(sessions.Select(o => o.Value));
                }
            }
            return existingSessions;
        }

        /// <summary>
        /// add session to session collection
        /// </summary>
        /// <param name="sessionId"></param>
        /// <param name="sessionObject"></param>
        private void AddSession(Guid sessionId, SessionBase sessionObject)
        {
            lock (_LockObject)
            {
                SessionBase sessionBase = null;
                // A duplicate id leaves the existing session in place and drops the new object
                // silently.
                if (!_SessionObjDictionary.TryGetValue(sessionId.ToGuidString(), out sessionBase))
                {
                    _SessionObjDictionary.Add(sessionId.ToGuidString(), sessionObject);
                }
            }

        }

        /// <summary>
        /// start montitoring invalid sessions
        /// </summary>
        private void StartMonitor()
        {
            AutoResetEvent autoEvent = new AutoResetEvent(false);
            TimerCallback monitoringCallback = new TimerCallback(Monitor);

            // The first tick fires after 5000 ms and then every 5000 ms. This period, together
            // with DefaultSession's six-interval and four-check rules, sets the total timeout.
            int monitoringInterval = 5000; // Intial Interval

            // Timer callbacks run on thread-pool threads and can overlap if one tick takes longer
            // than the period.
            _SessionMonitoringTimer = new Timer(
                    monitoringCallback,
                    autoEvent,
                    monitoringInterval,
                    monitoringInterval);
        }

        /// <summary>
        /// Timer call back to monitor sessions
        /// </summary>
        /// <param name="obj"></param>
        private void Monitor(object obj)
        {
            //Get all Invalid session 
            if (_SessionObjDictionary.Values != null)
            {
                List<KeyValuePair<string, SessionBase>> invalidSessions;
                lock (_LockObject)
                {
                    // IsValidSession is called under the lock because it changes each session's
                    // retry counter. The results are copied to a list so the callback runs without
                    // holding the lock.
                    invalidSessions = _SessionObjDictionary.Where(o => o.Value != null && o.Value.IsValidSession() == false).ToList();
                }

                if (invalidSessions != null && invalidSessions.Count() > 0)
                {
                    try
                    {
                        // A session stays in the dictionary until a handler removes it, so a slow
                        // handler can see the same session reported again on the next tick.
                        SessionMonitoringCallback(invalidSessions.Select(o => o.Value));
                    }
                    catch (Exception ex)
                    {
                        // A failure is only logged, and the next tick retries with whatever is
                        // still invalid.
                        Logger.LogError("uFdiDtm.Host.SessionManagement.SessionManager.Monitor", ex.Message);
                    }
                }
            }
        }


        /// <summary>
        /// Raise delegate to unregister invalid(offline) sessions
        /// </summary>
        /// <param name="invalidSessions"></param>
        private void SessionMonitoringCallback(IEnumerable<SessionBase> invalidSessions)
        {
            // Delegate BeginInvoke runs the handler on another thread, so the timer thread does
            // not wait for unregistration. It accepts only a delegate with a single target, so a
            // second subscriber would make it throw, and Monitor logs that.
            _SessionMonitorHandler?.BeginInvoke(invalidSessions, null, null);
        }

        /// <summary>
        /// Create session based on session type
        /// </summary>
        /// <param name="resourceInfo"></param>
        /// <param name="activeSignalInterval"></param>
        /// <param name="sessionType"></param>
        /// <returns></returns>
        private SessionBase CreateSessionObject(ResourceInfo resourceInfo, ref int activeSignalInterval, SessionType sessionType)
        {

            if (sessionType == SessionType.DefaultSession)
            {
                return new DefaultSession(resourceInfo, ref activeSignalInterval);
            }

            // Every caller must be ready for null here.
            return null;
        }


        /// <summary>
        /// Check for remaining clients after individual session unregistartion
        /// trigger if no sessions found
        /// </summary>
        private void CheckForServerUninitalization()
        {
            // Runs on a task so the unregistering caller is not blocked by a shutdown started from
            // the event.
            Task.Factory.StartNew(() =>
            {
                lock (_LockObject)
                {
                    if (_SessionObjDictionary.Count == 0 && OnUnregisterLastSession != null)
                    {
                        try
                        {
                            // The handler runs while _LockObject is held. If it ends the process,
                            // it does so with the lock taken.
                            OnUnregisterLastSession();
                        }
                        catch (Exception ex)
                        {
                            Logger.LogError("uFdiDtm.Host.SessionManagement.SessionManager.CheckForServerUninitalization", ex.Message);
                        }
                    }
                }
            });
        }
    }
}
