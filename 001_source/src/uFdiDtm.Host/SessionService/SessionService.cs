/*
 * WCF endpoint for the session contract. It forwards register, unregister and keep-alive calls to
 * the handler returned by UFdiDtmHostServer.GetSession and turns exceptions into faults for the
 * client. Register also binds the client's duplex callback channel to the new session, so the
 * server can reach that client later, for example to announce shutdown.
 */
using System;
using System.ServiceModel;
using uFdiDtm.DataContracts;
using uFdiDtm.Interfaces;
using uFDI.Infrastructure;
using uFdiDtm.Host.Logging;
using uFdiDtm.DataContracts.Exceptions;

namespace uFdiDtm.Host.SessionService
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, ConcurrencyMode = ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = true, MaxItemsInObjectGraph = Int32.MaxValue)]
    public class SessionService : ISessionService
    {
        public Guid Register(ClientAppInfo clientAppInfo, ref int activeSignalInterval)
        {
            Guid sessionId;
            try
            {
                // OperationContext.Current belongs to this incoming call, so the callback channel
                // is captured here, before registration.
                ISessionServicesCallback callback = OperationContext.Current.GetCallbackChannel<ISessionServicesCallback>();

                sessionId = UFdiDtmHostServer.GetSession().Register(clientAppInfo, ref activeSignalInterval);

                var resourceInfo = UFdiDtmHostServer.GetSessionManager().GetSession(sessionId).ResourceInfo;
                // Only a ClientResourceInfo can hold the callback channel. SessionServicesHandler
                // always registers one, so this check passes for the sessions it creates.
                if (resourceInfo is Common.ClientResourceInfo)
                {
                    (resourceInfo as Common.ClientResourceInfo).ServiceCallback = callback;
                }
            }
            catch (FdiException FdiEx)
            {
                Logger.LogFatal("uFdiDtm.Host.ServiceDispatcher.SessionServicesDispatcher.Register Failed. Exception is " + " details: \n", FdiEx.ToString());
                // An FdiException reaches the client as a typed fault; the handler raises one for
                // a wrong client name or a refused single-client registration. Any other exception
                // becomes an untyped fault holding the full exception text.
                throw new FaultException<FdiException>(FdiEx, new FaultReason(FdiEx.Message));
            }
            catch ( Exception ex)
            {
                throw new FaultException(ex.ToString());
            }

            return sessionId;
        }

        public void Unregister(Guid sessionId)
        {
            try
            {
                UFdiDtmHostServer.GetSession().Unregister(sessionId);
            }
            catch (InvalidSessionException iSe)
            {
                Logger.LogFatal("uFdiDtm.Host.ServiceDispatcher.SessionServicesDispatcher.Unregister Failed. Exception is " + " details: \n", iSe.ToString());
                throw new FaultException<InvalidSessionException>(iSe, new FaultReason(iSe.Message));
            }
            catch (Exception ex)
            {
                throw new FaultException(ex.ToString());
            }
        }

        public void SignalActiveSession(Guid sessionId)
        {
            try
            {
                // Refreshes the session's last-active time, which the session monitor uses to
                // judge validity.
                UFdiDtmHostServer.GetSession().SignalActiveSession(sessionId);
            }
            catch (InvalidSessionException iSe)
            {
                Logger.LogFatal("uFdiDtm.Host.ServiceDispatcher.SessionServicesDispatcher.SignalActiveSession Failed. Exception is " + " details: \n", iSe.ToString());
                throw new FaultException<InvalidSessionException>(iSe, new FaultReason(iSe.Message));
            }
            catch (Exception ex)
            {
                throw new FaultException(ex.ToString());
            }
        }
    }
}
