using System;
using System.ServiceModel;
using uFDI.Infrastructure;
using uFdiDtm.DataContracts;
using uFdiDtm.DataContracts.Exceptions;

namespace uFdiDtm.Interfaces
{
    /// <summary>
    /// The session services of uFdiDtm.Server: a client registers before it uses the device model services.
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(ISessionServicesCallback))]
    public interface ISessionService
    {
        [FaultContract(typeof(FdiException))]
        [OperationContract]
        Guid Register(ClientAppInfo clientAppInfo, ref int activeSignalInterval);

        [FaultContract(typeof(InvalidSessionException))]
        [OperationContract]
        void Unregister(Guid sessionId);

        [FaultContract(typeof(InvalidSessionException))]
        [OperationContract]
        void SignalActiveSession(Guid sessionId);
    }

    /// <summary>
    /// The callback contract of the session services.
    /// </summary>
    public interface ISessionServicesCallback
    {
        [OperationContract(IsOneWay = true)]
        void OnServiceShutdown();
    }
}
