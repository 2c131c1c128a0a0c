/*
 * Relays callbacks from the device model layer for one loaded package instance to the client's
 * duplex channel. FdiDeviceModelService.BeginLoadPackageInstance creates an instance, stores the
 * caller's IFdiDeviceModelServiceCallback channel in DmsServiceCallabck and passes it to the
 * handler. The handler then drives transactions, data change notifications and dialog requests
 * through these methods. Every method dereferences that channel, so it has to be set before the
 * handler calls in.
 */
using System;
using System.ServiceModel;
using uFdiDtm.Interfaces;
using uFdiDtm.Implementation.ServiceHandler;
using uFdiDtm.DataContracts.ActionManagement;
using uFdiDtm.DataContracts.Communication;
using System.Collections.Generic;
using uFDI.Infrastructure.DeviceAccess;
using uFdiDtm.DataContracts.UpDownload;
using uFDI.Infrastructure.Datatypes;

namespace uFdiDtm.Host.DeviceModelService
{
    [ServiceBehavior(InstanceContextMode =   InstanceContextMode.PerSession, ConcurrencyMode = ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = true, MaxItemsInObjectGraph = Int32.MaxValue)]
    class PackageInstanceCallbackService : IPackageInstanceCallbackService
    {
        /// <summary>
        /// Guards reads of the stored channel: the getter takes this lock, the setter does not.
        /// </summary>
        private readonly object _CallbackLockObject = new object();
        private IFdiDeviceModelServiceCallback _DmsServiceCallabck;
        public IFdiDeviceModelServiceCallback DmsServiceCallabck
        {
            get
            {
                lock (_CallbackLockObject)
                {
                    return _DmsServiceCallabck;
                }
            }
            set
            {
                _DmsServiceCallabck = value;
            }
        }
        /// <summary>
        /// The two transaction methods turn a FaultException from the client into a plain Exception
        /// holding the fault's full text, so the handler sees an ordinary exception. Other
        /// exceptions, and every other method here, pass through unchanged.
        /// </summary>
        public IAsyncResult BeginTransaction(Guid callIdentifier,List<CSTransactionRequest> requests, AsyncCallback callback, object asyncState)
        {
            try
            {
                return DmsServiceCallabck.BeginTransaction(callIdentifier, requests, callback, asyncState);
            }
            catch(FaultException ex)
            {
                throw new Exception(ex.ToString());
            }
        }

        public void CancelTransaction(Guid callIdentifier)
        {
            DmsServiceCallabck.CancelTransaction(callIdentifier);
        }

        public List<CSTransactionResponse> EndTransaction(IAsyncResult asyncResult)
        {
            try
            {
                return DmsServiceCallabck.EndTransaction(asyncResult);
            }
            catch (FaultException ex)
            {
                throw new Exception(ex.ToString());
            }
        }

        /// <summary>
        /// Forwards subscription change notifications exactly as received, with no buffering here.
        /// </summary>
        public void OnDataChangeCallback(SubscriptionId subscriptionId, uDTMList<ChangeNotificationData> values)
        {
            DmsServiceCallabck.OnDataChangeCallback(subscriptionId, values);
        }

        public void OnHandleActionRequestCallback(object sender, BuiltinArgs builtinArgs)
        {
            DmsServiceCallabck.OnHandleActionRequestCallback(sender, builtinArgs);
        }

        public void OnHandleUpDownloadDialogRequestCallback(Guid transactionId, DialogRequest dialogRequest)
        {
            DmsServiceCallabck.OnHandleUpDownloadDialogRequestCallback(transactionId, dialogRequest);
        }

        public void OnWarningMessageDialogCallback(string messageText, string details)
        {
            DmsServiceCallabck.OnWarningMessageDialogCallback(messageText, details);
        }
    }
}
