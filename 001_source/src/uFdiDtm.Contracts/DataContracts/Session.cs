using System;
using System.Runtime.Serialization;

namespace uFdiDtm.DataContracts
{
    /// <summary>
    /// The kinds of session the session manager creates.
    /// </summary>
    public enum SessionType
    {
        DefaultSession,
        Normal = DefaultSession
    }

    /// <summary>
    /// Identifies the client application that registers a session.
    /// </summary>
    [DataContract]
    public class ClientAppInfo
    {
        [DataMember]
        public string ClientApplicationName { get; set; }

        [DataMember]
        public string MachineName { get; set; }

        [DataMember]
        public bool IsSingleClientOnly { get; set; }
    }

    /// <summary>
    /// The resources the server holds for a session.
    /// </summary>
    public class ResourceInfo
    {
        public ClientAppInfo ClientAppInfo { get; set; }
    }

    /// <summary>
    /// A registered client session, kept alive by its active signals.
    /// </summary>
    public abstract class SessionBase
    {
        protected SessionBase(ResourceInfo resourceInfo, ref int activeSignalInterval)
        {
            this.SessionId = Guid.NewGuid();
            this.ResourceInfo = resourceInfo;
            this.ActiveSignalInterval = this.DecideActiveSignalInterval(ref activeSignalInterval);
            this.LastSessionActiveTime = DateTime.Now;
        }

        public Guid SessionId { get; private set; }

        public ResourceInfo ResourceInfo { get; private set; }

        public int ActiveSignalInterval { get; private set; }

        public DateTime LastSessionActiveTime { get; protected set; }

        public abstract bool IsValidSession();

        public abstract void UpdateSessionActiveTime();

        public abstract int DecideActiveSignalInterval(ref int activeSignalInterval);

        /// <summary>Releases the resources of the session.</summary>
        public void RemoveResourceInfo()
        {
            this.ResourceInfo = null;
        }
    }
}
