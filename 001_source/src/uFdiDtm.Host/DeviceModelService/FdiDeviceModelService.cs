using System;
using System.Collections.Generic;
using System.Linq;

using System.ServiceModel;
using uFdiDtm.Implementation.ServiceHandler;

using uFdiDtm.Interfaces;
using uFdiDtm.DataContracts;
using uFDI.Infrastructure.Datatypes;
using uFDI.Infrastructure.DeviceAccess;
using uFDI.Infrastructure.Frame;
using uFdiDtm.Host.Logging;
using uFdiDtm.DataContracts.Exceptions;
using uFDI.Infrastructure;
using uFdiDtm.DataContracts.PackageInstanceManagement;
using uFdiDtm.DataContracts.ActionManagement;
using uFdiDtm.DataContracts.UpDownload;
using uFdiDtm.DataContracts.Catalog;

using System.Runtime.InteropServices;
namespace uFdiDtm.Host.DeviceModelService
{
    /// <summary>
    /// Implementation of IFdiDeviceModelService
    /// </summary>
    [ServiceBehavior(IncludeExceptionDetailInFaults = true, InstanceContextMode = InstanceContextMode.PerSession,
        ConcurrencyMode = ConcurrencyMode.Multiple, MaxItemsInObjectGraph = Int32.MaxValue)]
    internal class FdiDeviceModelService : IFdiDeviceModelService, IDisposable
    {
        /// <summary>
        /// Every public method here is a thin WCF facade. It checks the session when a sessionId is
        /// passed, forwards the call to the handler, logs, and turns any exception into a fault.
        /// MaxItemsInObjectGraph is raised to Int32.MaxValue so large browse, read or catalog
        /// results are not rejected by the serializer's item limit. The handler is created in the
        /// constructor and cleared only by Dispose.
        /// </summary>
        private DeviceModelHandler _DeviceModelHandler = null;

        /// <summary>
        /// Every operation reads the handler through this property, never the field.
        /// ConcurrencyMode.Multiple lets calls of one session run on several threads at once. After
        /// Dispose this returns null, so a later call fails with NullReferenceException inside its
        /// own try block and reaches the client as an untyped FaultException.
        /// </summary>
        private DeviceModelHandler DeviceModelHandler
        {
            get
            {
                lock (_LockObject)
                {
                    return _DeviceModelHandler;
                }
            }
        }

        /// <summary>
        /// This lock is held only while the reference is read. The handler calls themselves run
        /// outside it, so concurrent operations of one session reach the handler in parallel.
        /// </summary>
        private object _LockObject = new object();

        /// <summary>
        /// Constructor
        /// </summary>
        public FdiDeviceModelService()
        {
            // With InstanceContextMode.PerSession, WCF builds one service object per client
            // channel, so each channel owns its own handler and disposes it with the instance.
            _DeviceModelHandler = new DeviceModelHandler();
        }

        #region IFdiDeviceModelService members

        /// <summary>
        /// Communication session (implicit session)
        /// </summary>
        /// <param name="sessionId"></param>
        public void Initialize(Guid sessionId)
        {
        }

        /// <summary>
        /// Asynchronous browse request. 
        /// </summary>
        /// <remarks>
        /// On return, call "PollRequestStatus" with transactionId until pull complete.
        /// </remarks>
        /// <param name="sessionId">The session's identifier</param>
        /// <param name="instanceId">The package instance Id.</param>
        /// <param name="editContext">The edit context where this action takes place.</param>
        /// <param name="nodeToBrowse">Node to browse specifier. FDI NodeSpecifier
        /// If this parameter is null, the browse action starts at the root node of the device.</param>
        /// <param name="transactionId">Browse identifier. Use that identifier for callback when browse is complete.</param>
        /// <param name="callback">Pull completed callback function</param>
        /// <param name="asyncState">Context</param>
        /// <returns>Asynchronous call status information.</returns>
        /// <exception cref="FdiNotSupportedException">the DD Package does not support this service.</exception>
        /// <exception cref="FdiTooManyOperationsException">>the limit of the number of concurrent operations
        /// provided by this communication stack has been exceeded.</exception>
        /// <exception cref="FdiLockRequiredException">The context is provided, but edition of the server is not protecting the
        /// requested attributes (lock is needed).</exception>
        /// <exception cref="FdiAlreadyLockedException">Error on locking the context (context already locked or any attribute/node
        /// not lockable).</exception>
        /// <exception cref="FdiInvalidNodeException">One of the provided Nodes is not valid in the DD context.</exception>
        /// <exception cref="FdiUnexpectedErrorException">An unexpected error occured inside the server.</exception>
        /// <exception cref="FdiException">When an error occurs that is related to DD and which cannot be qualified by a specific
        /// exception.</exception>
        public System.IAsyncResult BeginBrowse(Guid sessionId, string instanceId, EditContextReference editContext, NodeSpecifier nodeToBrowse, Guid transactionId, AsyncCallback callback, object asyncState)
        {
            // The session is checked before the handler is called. An unknown or expired session
            // id never starts a browse.
            try
            {
                ValidateSession(sessionId);
                // nodeToBrowse is forwarded unchanged, null included. The returned IAsyncResult is
                // what the client later passes to EndBrowse.
                return DeviceModelHandler.BeginBrowse(instanceId, editContext, nodeToBrowse, transactionId, callback, asyncState);
            }
            catch (InvalidSessionException e)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.BeginBrowse Failed. Exception is  details: \n",
                  e.ToString());
                // A typed fault lets the client tell a lost session apart from any other failure
                // without parsing text.
                throw new FaultException<InvalidSessionException>(e, new FaultReason(e.Message));
            }
            catch (Exception ex)
            {
                // This catch has to stay below the InvalidSessionException one. C# rejects a catch
                // that an earlier, broader catch makes unreachable.
                Logger.LogError("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.BeginBrowse", ex.ToString());
                // Only ex.Message reaches the client here, while most other Begin methods send
                // ex.ToString() with its stack trace. An FDI exception raised by the handler at
                // this stage also arrives untyped.
                throw new FaultException(ex.Message);
            }
        }

        /// <summary>
        /// Asynchronous create subscription request. 
        /// </summary>
        /// <remarks>
        /// On return, call "PollRequestStatus" with transactionId until pull complete.
        /// </remarks>
        /// <param name="sessionId">The session's identifier</param>
        /// <param name="instanceId">The package instance Id.</param>
        /// <param name="editContext">The edit context where those action takes place</param>
        /// <param name="requestedUpdateRate">Requested subscription update period in milliseconds.</param>
        /// <param name="callback">Pull completed callback function</param>
        /// <param name="asyncState">Context</param>
        /// <returns>Asynchronous call status information.</returns>
        /// <exception cref="FdiNotSupportedException">the service is not implemented on this
        /// device. This is a mandatory service and should not to occur.</exception>
        /// <exception cref="FdiMaxAgeInvalidException">MaxAge value is negative.</exception>
        /// <exception cref="FdiTooManyOperationsException">>the limit of the number of concurrent operations
        /// provided by this communication stack has been exceeded.</exception>
        /// <exception cref="FdiUnexpectedErrorException">An unexpected error occured inside the server.</exception>
        /// <exception cref="FdiException">When an error occurs that is related to DD and which cannot be qualified by a specific
        /// exception.</exception>
        public System.IAsyncResult BeginCreateSubscription(Guid sessionId, string instanceId, EditContextReference editContext, uint requestedUpdateRate, AsyncCallback callback, object asyncState)
        {
            try
            {
                // requestedUpdateRate is a uint, so a negative period cannot arrive through this
                // signature. Zero is forwarded as it is.
                ValidateSession(sessionId);
                return DeviceModelHandler.BeginCreateSubscription(instanceId, editContext, requestedUpdateRate, callback, asyncState);
            }
            catch (InvalidSessionException e)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.BeginCreateSubscription Failed. Exception is  details: \n",
                  e.ToString());
                throw new FaultException<InvalidSessionException>(e, new FaultReason(e.Message));
            }
            catch (Exception ex)
            {
                Logger.LogError("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.BeginCreateSubscription", ex.ToString());
                // As in BeginBrowse, only the message text is sent, so the client cannot catch a
                // specific FDI fault type from this call.
                throw new FaultException(ex.Message);
            }
        }

        /// <summary>
        /// Starts an asynchronous delete subscription operation.
        /// </summary>
        /// <remarks>
        /// On return, call "PollRequestStatus" with the transactionId returned to poll the status 
        /// of the requetst until completion. 
        /// </remarks>
        /// <param name="sessionId">The session's identifier</param>
        /// <param name="instanceId">The package instance Id.</param>
        /// <param name="subscriptionId">The id of the subscription to cancel.</param>
        /// <param name="callback">Asynchronous callback method to call when operation completes.</param>
        /// <param name="asyncState">User data context.</param>
        /// <returns></returns>
        /// <exception cref="FdiInvalidSubscriptionIdException">The subscription id specified does not exist 
        /// or is not valid for this device.</exception>
        /// <exception cref="FdiUnexpectedErrorException">An unexpected error occured inside the server.</exception>
        /// <exception cref="FdiException">When an error occurs that is related to DD and which cannot be qualified by a specific
        /// exception.</exception>
        public System.IAsyncResult BeginDeleteSubscription(Guid sessionId, string instanceId, SubscriptionId subscriptionId, AsyncCallback callback, object asyncState)
        {
            try
            {
                // No edit context takes part in deleting a subscription. Only the instance id and
                // subscription id are forwarded.
                ValidateSession(sessionId);
                return DeviceModelHandler.BeginDeleteSubscription(instanceId, subscriptionId, callback, asyncState);
            }
            catch (InvalidSessionException e)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.BeginDeleteSubscription Failed. Exception is  details: \n",
                  e.ToString());
                throw new FaultException<InvalidSessionException>(e, new FaultReason(e.Message));
            }
            catch (Exception ex)
            {
                Logger.LogError("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.BeginDeleteSubscription", ex.ToString());
                // ex.ToString() puts the exception type, message and stack trace into the fault
                // text the client receives.
                throw new FaultException(ex.ToString());
            }
        }

        /// <summary>
        /// Invoke action asynchronous request.
        /// </summary>
        /// <remarks>
        /// On return, call "PollRequestStatus" with the transactionId given at the call, in order to determine of the request has completed./>
        /// </remarks>
        /// <param name="sessionId">The session's identifier</param>
        /// <param name="instanceId">The package instance Id.</param>
        /// <param name="editContext">The edit context where this action takes place.</param>
        /// <param name="invokeActionId">Identifier of the action called. This identifier can be retreived via method <see cref="FdiEditSession.Browse"/></param>
        /// <param name="node">Node where the action is defined</param>
        /// <param name="callback">Pull completed callback function</param>
        /// <param name="asyncState">Context</param>
        /// <returns>Asynchronous call status information.</returns>
        /// <exception cref="FdiNotSupportedException">the service is not implemented on this
        /// device. This is a mandatory service and should not to occur.</exception>
        /// <exception cref="FdiTooManyOperationsException">the limit of the number of concurrent operations
        /// provided by this communication stack has been exceeded.</exception>
        /// <exception cref="FdiLockRequiredException">The context is provided, but edition of the server is not currently protected.</exception>
        /// <exception cref="FdiAlreadyLockedException">Error on locking the context (context already locked or any device item is not lockable or subscribable).</exception>
        /// <exception cref="FdiInvalidSubscriptionIdException">A subscription id that is not valid was specified.</exception>
        /// <exception cref="FdiInvalidNodeException">One of the provided Nodes is not valid in the DD context.</exception>
        /// <exception cref="FdiUnexpectedErrorException">An unexpected error occured inside the server.</exception>
        /// <exception cref="FdiException">When an error occurs that is related to DD and which cannot be qualified by a specific
        /// exception.</exception>
        public System.IAsyncResult BeginInvokeAction(Guid sessionId, string instanceId, EditContextReference editContext, Guid invokeActionId, NodeSpecifier node, AsyncCallback callback, object asyncState)
        {
            try
            {
                // invokeActionId and node are passed through unchecked. Whether they match an
                // action of this instance is decided by the handler.
                ValidateSession(sessionId);
                return DeviceModelHandler.BeginInvokeAction(instanceId, editContext, invokeActionId, node, callback, asyncState);
            }
            catch (InvalidSessionException e)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.BeginInvokeAction Failed. Exception is  details: \n",
                  e.ToString());
                throw new FaultException<InvalidSessionException>(e, new FaultReason(e.Message));
            }
            catch (Exception ex)
            {
                Logger.LogError("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.BeginInvokeAction", ex.ToString());
                // Lock and node errors from the handler are not mapped to typed faults at this
                // stage. Only EndInvokeAction maps them.
                throw new FaultException(ex.ToString());
            }
        }

        /// <summary>
        /// Starts an asynchronous read operation.
        /// </summary>
        /// <remarks>
        /// On return, call "PollRequestStatus" with the transactionId returned to poll the status 
        /// of the reguest until completion. 
        /// </remarks>
        /// <param name="sessionId">The session's identifier</param>
        /// <param name="instanceId">The package instance Id.</param>
        /// <param name="editContext">The edit context where this action takes place.</param>
        /// <param name="attributesToRead">List of attributes to be read (an attribute and a requested datatype)</param>
        /// <param name="returnInnerErrorInfo">True if extended per variable error information is requested; false if not.</param>
        /// <param name="maxAge">Maximum caching age for values obtain throught this access. If the requested
        /// value have already been read and cached, then the less recent value cached, as old as this maxAge, 
        /// or less, can be returned.Else, a new value should be read from the server.</param> 
        /// <param name="transactionId">Transaction id for this write request. Use that id to poll status.</param>
        /// <param name="callback">Pull completed callback function</param>
        /// <param name="asyncState">Context</param>
        /// <returns>Asynchronous call status information.</returns>
        /// <exception cref="FdiNothingToDoException">The list of dataitems to read is empty.</exception>
        /// <exception cref="FdiMaxAgeInvalidException">MaxAge is negative.</exception>
        /// <exception cref="FdiNotSupportedException">the service is not implemented on this
        /// device. This is a mandatory service and should not to occur.</exception>
        /// <exception cref="FdiTooManyOperationsException">>the limit of the number of concurrent operations
        /// provided by this communication stack has been exceeded.</exception>
        /// <exception cref="FdiLockRequiredException">The context/session is provided, but edition of the server 
        /// is not protecting the requested attributes (lock is needed).</exception>
        /// <exception cref="FdiAlreadyLockedException">Error on locking the context/session (context already 
        /// locked or any attribute/node not lockable).</exception>
        /// <exception cref="FdiUnexpectedErrorException">An unexpected error occured inside the server.</exception>
        /// <exception cref="FdiException">When an error occurs that is related to DD and which cannot be qualified by a specific
        /// exception.</exception>
        public System.IAsyncResult BeginRead(Guid sessionId, string instanceId, EditContextReference editContext, uDTMList<ReadSpecifier> attributesToRead, bool returnInnerErrorInfo, uint maxAge, Guid transactionId, AsyncCallback callback, object asyncState)
        {
            try
            {
                ValidateSession(sessionId);
                // maxAge is unsigned, so the negative case cannot occur through this signature. An
                // empty or null attributesToRead list is not checked here either.
                return DeviceModelHandler.BeginRead(instanceId, editContext, attributesToRead, returnInnerErrorInfo, maxAge, transactionId, callback, asyncState);
            }
            catch (InvalidSessionException e)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.BeginRead Failed. Exception is  details: \n",
                  e.ToString());
                throw new FaultException<InvalidSessionException>(e, new FaultReason(e.Message));
            }
            catch (Exception ex)
            {
                Logger.LogError("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.BeginRead", ex.ToString());
                // Any failure other than the session check, including an FDI exception thrown
                // synchronously by the handler, becomes an untyped fault carrying the full
                // exception text.
                throw new FaultException(ex.ToString());
            }
        }

        /// <summary>
        /// Subscribe request to subscribe to group of device variables.
        /// </summary>
        /// <remarks>
        /// On return, call "PollRequestStatus" with the transactionId returned to poll the status 
        /// of the request until completion. 
        /// </remarks>
        /// <param name="sessionId">The session's identifier</param>
        /// <param name="instanceId">The package instance Id.</param>
        /// <param name="subscriptionId">The subscription Id to which add the values to monitor.</param>
        /// <param name="monitoredItemsToAdd">List of attributes to subscribed to (attribute, requested datatype and requested update rate).</param>
        /// <param name="returnInnerErrorInfo">True if extended per variable error information is requested, false if not.</param>
        /// <param name="callback">Pull completed callback function</param>
        /// <param name="asyncState">Context</param>
        /// <returns>Asynchronous call status information.</returns>
        /// <exception cref="FdiNothingToDoException">The list of device variables to subscribe to is empty.</exception>
        /// <exception cref="FdiNotSupportedException">the service is not implemented on this
        /// device. This is a mandatory service and should not to occur.</exception>
        /// <exception cref="FdiInvalidSubscriptionIdException">The subscription id specified does not exist.</exception>
        /// <exception cref="FdiTooManyOperationsException">>the limit of the number of concurrent operations
        /// provided by this communication stack has been exceeded.</exception>
        /// <exception cref="FdiInvalidNodeException">One of the provided Nodes is not valid in the DD context.</exception>
        /// <exception cref="FdiUnexpectedErrorException">An unexpected error occured inside the server.</exception>
        /// <exception cref="FdiException">When an error occurs that is related to DD and which cannot be qualified by a specific
        /// exception.</exception>
        public System.IAsyncResult BeginSubscribe(Guid sessionId, string instanceId, SubscriptionId subscriptionId, uDTMList<MonitoredItemSpecifier> monitoredItemsToAdd, bool returnInnerErrorInfo, AsyncCallback callback, object asyncState)
        {
            try
            {
                ValidateSession(sessionId);
                // The subscriptionId and the items to add are forwarded unchecked. Duplicates or
                // an empty list are left to the handler.
                return DeviceModelHandler.BeginSubscribe(instanceId, subscriptionId, monitoredItemsToAdd, returnInnerErrorInfo, callback, asyncState);
            }
            catch (InvalidSessionException e)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.BeginSubscribe Failed. Exception is  details: \n",
                  e.ToString());
                throw new FaultException<InvalidSessionException>(e, new FaultReason(e.Message));
            }
            catch (Exception ex)
            {
                Logger.LogError("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.BeginSubscribe", ex.ToString());
                throw new FaultException(ex.ToString());
            }
        }

        /// <summary>
        /// Removes device variables that are monitored by a subscription. 
        /// </summary>
        /// <remarks>
        /// On return, call "PollRequestStatus" with the transactionId returned to poll the status 
        /// of the request until completion. 
        /// </remarks>
        /// <param name="sessionId">The session's identifier</param>
        /// <param name="instanceId">The package instance Id.</param>
        /// <param name="subscriptionId">The subscription Id on which to remove the monitored variables.</param>
        /// <param name="monitoredItemIds">List of ids of monitored items to remove from the subscription.</param>
        /// <param name="callback">Pull completed callback function</param>
        /// <param name="asyncState">Context</param>
        /// <returns>Asynchronous call status information.</returns>
        /// <exception cref="FdiNothingToDoException">The list of monitored items is empty.</exception>
        /// <exception cref="FdiNotSupportedException">the service is not implemented on this
        /// device. This is a mandatory service and should not to occur.</exception>
        /// <exception cref="FdiInvalidSubscriptionIdException">The subscription id specified does not exist 
        /// or is not valid for this device.</exception>
        /// <exception cref="FdiTooManyOperationsException">>the limit of the number of concurrent operations
        /// provided by this communication stack has been exceeded.</exception>
        /// <exception cref="FdiUnexpectedErrorException">An unexpected error occured inside the server.</exception>
        /// <exception cref="FdiException">When an error occurs that is related to DD and which cannot be qualified by a specific
        /// exception.</exception>
        public System.IAsyncResult BeginUnsubscribe(Guid sessionId, string instanceId, SubscriptionId subscriptionId, uDTMList<MonitoredItemId> monitoredItemIds, AsyncCallback callback, object asyncState)
        {
            try
            {
                ValidateSession(sessionId);
                // The list of monitored item ids is not inspected here. An empty list is forwarded
                // as it is.
                return DeviceModelHandler.BeginUnsubscribe(instanceId, subscriptionId, monitoredItemIds, callback, asyncState);
            }
            catch (InvalidSessionException e)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.BeginUnsubscribe Failed. Exception is  details: \n",
                  e.ToString());
                throw new FaultException<InvalidSessionException>(e, new FaultReason(e.Message));
            }
            catch (Exception ex)
            {
                Logger.LogError("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.BeginUnsubscribe", ex.ToString());
                throw new FaultException(ex.ToString());
            }
        }

        /// <summary>
        /// Starts an asynchronous write operation.
        /// </summary>
        /// <remarks>
        /// On return, call "PollRequestStatus" with the transactionId returned to poll the status 
        /// of the reguest until completion. 
        /// </remarks>
        /// <param name="sessionId">The session's identifier</param>
        /// <param name="instanceId">The package instance Id.</param>
        /// <param name="editContext">The edit context where this action takes place.</param>
        /// <param name="variablesToWrite">List of device variables and values to write</param>
        /// <param name="returnInnerErrorInfo">True if extended per variable error information is requested; false if not.</param>
        /// <param name="transactionId">Transaction id for this write request. Use that id to poll status.</param>
        /// <param name="callback">Pull completed callback function</param>
        /// <param name="asyncState">Context</param>
        /// <returns>Asynchronous call status information.</returns>
        /// <exception cref="FdiNothingToDoException">The list of device variables to write is empty.</exception>
        /// <exception cref="FdiNotSupportedException">the service is not implemented on this
        /// device. This is a mandatory service and should not to occur.</exception>
        /// <exception cref="FdiTooManyOperationsException">>the limit of the number of concurrent operations
        /// provided by this communication stack has been exceeded.</exception>
        /// <exception cref="FdiLockRequiredException">The context is provided, but edition of the server is not protecting the
        /// requested attributes (lock is needed).</exception>
        /// <exception cref="FdiAlreadyLockedException">Error on locking the context (context already locked or any attribute/node
        /// not lockable).</exception>
        /// <exception cref="FdiUnexpectedErrorException">An unexpected error occured inside the server.</exception>
        /// <exception cref="FdiException">When an error occurs that is related to DD and which cannot be qualified by a specific
        /// exception.</exception>
        public System.IAsyncResult BeginWrite(Guid sessionId, string instanceId, EditContextReference editContext, uDTMList<WriteSpecifier> variablesToWrite, bool returnInnerErrorInfo, Guid transactionId, AsyncCallback callback, object asyncState)
        {
            try
            {
                ValidateSession(sessionId);
                // variablesToWrite and transactionId go to the handler unchanged. The same
                // transactionId is what CancelWrite expects later.
                return DeviceModelHandler.BeginWrite(instanceId, editContext, variablesToWrite, returnInnerErrorInfo, transactionId, callback, asyncState);
            }
            catch (InvalidSessionException e)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.BeginWrite Failed. Exception is  details: \n",
                  e.ToString());
                throw new FaultException<InvalidSessionException>(e, new FaultReason(e.Message));
            }
            catch (Exception ex)
            {
                Logger.LogError("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.BeginWrite", ex.ToString());
                throw new FaultException(ex.ToString());
            }
        }

        #region 6.2009 :: 11-2010

        /// <summary>
        /// Starts an asynchronous create edit context operation.
        /// </summary>
        /// <remarks>
        /// On return, call "PollRequestStatus" with the transactionId returned to poll the status 
        /// of the request until completion. 
        /// </remarks>
        /// <param name="sessionId"></param>
        /// <param name="instanceId"></param>
        /// <param name="parentEditContext"></param>
        /// <param name="callback"></param>
        /// <param name="asyncState"></param>
        /// <returns></returns>
        /// <exception cref="FdiUnexpectedErrorException">An unexpected error occured inside the server.</exception>
        /// <exception cref="FdiException">When an error occurs that is related to DD and which cannot be qualified by a specific
        /// exception.</exception>
        public System.IAsyncResult BeginCreateEditContext(Guid sessionId, string instanceId, EditContextReference parentEditContext, AsyncCallback callback, object asyncState)
        {
            try
            {
                ValidateSession(sessionId);
                // parentEditContext is forwarded as given. How contexts nest is up to the handler.
                return DeviceModelHandler.BeginCreateEditContext(instanceId, parentEditContext, callback, asyncState);
            }
            catch (InvalidSessionException e)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.BeginCreateEditContext Failed. Exception is  details: \n",
                  e.ToString());
                throw new FaultException<InvalidSessionException>(e, new FaultReason(e.Message));
            }
            catch (Exception ex)
            {
                Logger.LogError("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.BeginCreateEditContext", ex.ToString());
                throw new FaultException(ex.ToString());
            }
        }

        /// <summary>
        /// Starts an asynchronous close edit context operation.
        /// </summary>
        /// <remarks>
        /// On return, call "PollRequestStatus" with the transactionId returned to poll the status 
        /// of the request until completion. This method discards all changes in the context without applying them.
        /// </remarks>
        /// <param name="sessionId"></param>
        /// <param name="instanceId"></param>
        /// <param name="editContext"></param>
        /// <param name="callback"></param>
        /// <param name="asyncState"></param>
        /// <returns></returns>
        /// <exception cref="FdiUnexpectedErrorException">An unexpected error occured inside the server.</exception>
        /// <exception cref="FdiException">When an error occurs that is related to DD and which cannot be qualified by a specific
        /// exception.</exception>
        public System.IAsyncResult BeginCloseEditContext(Guid sessionId, string instanceId, EditContextReference editContext, AsyncCallback callback, object asyncState)
        {
            try
            {
                ValidateSession(sessionId);
                // Closing discards the context's changes, per the remarks above. Nothing here
                // commits first.
                return DeviceModelHandler.BeginCloseEditContext(instanceId, editContext, callback, asyncState);
            }
            catch (InvalidSessionException e)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.BeginCloseEditContext Failed. Exception is  details: \n",
                  e.ToString());
                throw new FaultException<InvalidSessionException>(e, new FaultReason(e.Message));
            }
            catch (Exception ex)
            {
                Logger.LogError("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.BeginCloseEditContext", ex.ToString());
                throw new FaultException(ex.ToString());
            }
        }

        /// <summary>
        /// Starts an asynchronous Upload operation.
        /// </summary>
        /// <remarks>
        /// On return, call "PollRequestStatus" with the transactionId returned to poll the status 
        /// of the request until completion. The result of the Upload will concern only the device variables 
        /// carried by this edit context.
        /// </remarks>
        /// <param name="sessionId"></param>
        /// <param name="instanceId"></param>
        /// <param name="editContext"></param>
        /// <param name="callback"></param>
        /// <param name="asyncState"></param>
        /// <returns></returns>
        /// <exception cref="FdiUnexpectedErrorException">An unexpected error occured inside the server.</exception>
        /// <exception cref="FdiLockRequiredException">A mandatory lock wasn't set before when calling this method.</exception>
        /// <exception cref="FdiAlreadyLockedException">Error on locking the context (context already locked or any attribute/node
        /// not lockable).</exception>
        /// <exception cref="FdiException">When an error occurs that is related to DD and which cannot be qualified by a specific
        /// exception.</exception>
        public System.IAsyncResult BeginUpload(Guid sessionId, string instanceId, EditContextReference editContext, AsyncCallback callback, object asyncState)
        {
            try
            {
                ValidateSession(sessionId);
                // Upload works only on the variables carried by editContext. Lock failures surface
                // later, from EndUpload, as typed faults.
                return DeviceModelHandler.BeginUpload(instanceId, editContext, callback, asyncState);
            }
            catch (InvalidSessionException e)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.BeginUpload Failed. Exception is  details: \n",
                  e.ToString());
                throw new FaultException<InvalidSessionException>(e, new FaultReason(e.Message));
            }
            catch (Exception ex)
            {
                Logger.LogError("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.BeginUpload", ex.ToString());
                throw new FaultException(ex.ToString());
            }
        }

        /// <summary>
        /// Starts an asynchronous Download operation.
        /// </summary>
        /// <remarks>
        /// On return, call "PollRequestStatus" with the transactionId returned to poll the status 
        /// of the request until completion. The result of the Download will concern only the device variables 
        /// carried by this edit context.
        /// </remarks>
        /// <param name="sessionId"></param>
        /// <param name="instanceId"></param>
        /// <param name="editContext"></param>
        /// <param name="callback"></param>
        /// <param name="asyncState"></param>
        /// <returns></returns>
        /// <exception cref="FdiUnexpectedErrorException">An unexpected error occured inside the server.</exception>
        /// <exception cref="FdiLockRequiredException">A mandatory lock wasn't set before when calling this method.</exception>
        /// <exception cref="FdiAlreadyLockedException">Error on locking the context (context already locked or any attribute/node
        /// not lockable).</exception>
        /// <exception cref="FdiException">When an error occurs that is related to DD and which cannot be qualified by a specific
        /// exception.</exception>
        public System.IAsyncResult BeginDownload(Guid sessionId, string instanceId, EditContextReference editContext, AsyncCallback callback, object asyncState)
        {
            try
            {
                ValidateSession(sessionId);
                // Download follows the same shape as upload. The lock faults listed above are
                // mapped only in EndDownload.
                return DeviceModelHandler.BeginDownload(instanceId, editContext, callback, asyncState);
            }
            catch (InvalidSessionException e)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.BeginDownload Failed. Exception is  details: \n",
                  e.ToString());
                throw new FaultException<InvalidSessionException>(e, new FaultReason(e.Message));
            }
            catch (Exception ex)
            {
                Logger.LogError("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.BeginDownload", ex.ToString());
                throw new FaultException(ex.ToString());
            }
        }

        /// <summary>
        /// Starts an asynchronous invalidate device parameters operation.
        /// </summary>
        /// <remarks>
        /// This method cleans devices variables cache (discards all values stored). 
        /// On return, call "PollRequestStatus" with the transactionId returned to poll the status 
        /// of the request until completion. 
        /// </remarks>
        /// <param name="sessionId"></param>
        /// <param name="instanceId"></param>
        /// <param name="callback"></param>
        /// <param name="asyncState"></param>
        /// <returns></returns>
        /// <exception cref="FdiUnexpectedErrorException">An unexpected error occured inside the server.</exception>
        /// <exception cref="FdiException">When an error occurs that is related to DD and which cannot be qualified by a specific
        /// exception.</exception>
        public System.IAsyncResult BeginInvalidateDeviceParameters(Guid sessionId, string instanceId, AsyncCallback callback, object asyncState)
        {
            try
            {
                ValidateSession(sessionId);
                // Only the instance id is needed. Invalidation applies to the whole instance's
                // variable cache, not to one edit context.
                return DeviceModelHandler.BeginInvalidateDeviceParameters(instanceId, callback, asyncState);
            }
            catch (InvalidSessionException e)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.BeginInvalidateDeviceParameters Failed. Exception is  details: \n",
                  e.ToString());
                throw new FaultException<InvalidSessionException>(e, new FaultReason(e.Message));
            }
            catch (Exception ex)
            {
                Logger.LogError("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.BeginInvalidateDeviceParameters", ex.ToString());
                throw new FaultException(ex.ToString());
            }
        }

        /// <summary>
        /// Starts an asynchronous commit edit context operation.
        /// </summary>
        /// <remarks>
        /// On return, call "PollRequestStatus" with the transactionId returned to poll the status 
        /// of the request until completion. 
        /// </remarks>
        /// <param name="sessionId"></param>
        /// <param name="instanceId"></param>
        /// <param name="editContext"></param>
        /// <param name="applyChanges"></param>
        /// <param name="callback"></param>
        /// <param name="asyncState"></param>
        /// <returns></returns>
        /// <exception cref="FdiUnexpectedErrorException">An unexpected error occured inside the server.</exception>
        /// <exception cref="FdiException">When an error occurs that is related to DD and which cannot be qualified by a specific
        /// exception.</exception>
        public System.IAsyncResult BeginCommitEditContext(Guid sessionId, string instanceId, EditContextReference editContext, bool applyChanges, AsyncCallback callback, object asyncState)
        {
            try
            {
                ValidateSession(sessionId);
                // applyChanges is forwarded untouched. The handler decides whether the context's
                // changes are applied or dropped.
                return DeviceModelHandler.BeginCommitEditContext(instanceId, editContext, applyChanges, callback, asyncState);
            }
            catch (InvalidSessionException e)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.BeginCommitEditContext Failed. Exception is  details: \n",
                  e.ToString());
                throw new FaultException<InvalidSessionException>(e, new FaultReason(e.Message));
            }
            catch (Exception ex)
            {
                Logger.LogError("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.BeginCommitEditContext", ex.ToString());
                throw new FaultException(ex.ToString());
            }
        }

        /// <summary>
        /// Starts an asynchronous get list of templates operation.
        /// </summary>
        /// <remarks>
        /// On return, call "PollRequestStatus" with the transactionId returned to poll the status 
        /// of the request until completion. 
        /// </remarks>
        /// <param name="sessionId"></param>
        /// <param name="instanceId"></param>
        /// <param name="callback"></param>
        /// <param name="asyncState"></param>
        /// <returns></returns>
        /// <exception cref="FdiUnexpectedErrorException">An unexpected error occured inside the server.</exception>
        /// <exception cref="FdiLockRequiredException">A mandatory lock wasn't set before when calling this method.</exception>
        /// <exception cref="FdiAlreadyLockedException">Error on locking the context (context already locked or any attribute/node
        /// not lockable).</exception>
        /// <exception cref="FdiException">When an error occurs that is related to DD and which cannot be qualified by a specific
        /// exception.</exception>
        public System.IAsyncResult BeginGetListOfTemplates(Guid sessionId, string instanceId, AsyncCallback callback, object asyncState)
        {
            try
            {
                ValidateSession(sessionId);
                // The template list belongs to the package instance, so neither an edit context
                // nor a node is passed.
                return DeviceModelHandler.BeginGetListOfTemplates(instanceId, callback, asyncState);
            }
            catch (InvalidSessionException e)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.BeginGetListOfTemplates Failed. Exception is  details: \n",
                  e.ToString());
                throw new FaultException<InvalidSessionException>(e, new FaultReason(e.Message));
            }
            catch (Exception ex)
            {
                Logger.LogError("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.BeginGetListOfTemplates", ex.ToString());
                throw new FaultException(ex.ToString());
            }
        }

        /// <summary>
        /// Starts an asynchronous apply values of template operation.
        /// </summary>
        /// <remarks>
        /// On return, call "PollRequestStatus" with the transactionId returned to poll the status 
        /// of the request until completion. 
        /// </remarks>
        /// <param name="sessionId"></param>
        /// <param name="instanceId"></param>
        /// <param name="templateName"></param>
        /// <param name="callback"></param>
        /// <param name="asyncState"></param>
        /// <returns></returns>
        /// <exception cref="FdiUnexpectedErrorException">An unexpected error occured inside the server.</exception>
        /// <exception cref="FdiLockRequiredException">A mandatory lock wasn't set before when calling this method.</exception>
        /// <exception cref="FdiAlreadyLockedException">Error on locking the context (context already locked or any attribute/node
        /// not lockable).</exception>
        /// <exception cref="FdiException">When an error occurs that is related to DD and which cannot be qualified by a specific
        /// exception.</exception>
        public System.IAsyncResult BeginApplyValuesOfTemplate(Guid sessionId, string instanceId, string templateName, AsyncCallback callback, object asyncState)
        {
            try
            {
                ValidateSession(sessionId);
                // templateName is not checked for null or empty here. An unknown name is reported
                // by the handler, through EndApplyValuesOfTemplate.
                return DeviceModelHandler.BeginApplyValuesOfTemplate(instanceId, templateName, callback, asyncState);
            }
            catch (InvalidSessionException e)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.BeginApplyValuesOfTemplate Failed. Exception is  details: \n",
                  e.ToString());
                throw new FaultException<InvalidSessionException>(e, new FaultReason(e.Message));
            }
            catch (Exception ex)
            {
                Logger.LogError("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.BeginApplyValuesOfTemplate", ex.ToString());
                throw new FaultException(ex.ToString());
            }
        }

        #endregion

        #region 6.2009

        /// <summary>
        /// Cancel an operation in progress.
        /// </summary>
        /// <param name="instanceId">The package instance Id.</param>
        /// <param name="transactionId">Identifiant of the request to cancel. This identifier is given at the call of 
        /// the past request.</param>
        /// <exception cref="FdiNotSupportedException">the service is not implemented on this
        /// device. This is a mandatory service and should not to occur.</exception>
        public void CancelBrowse(string instanceId, Guid transactionId)
        {
            // The Cancel methods take no session id, so no session check runs. Only instanceId and
            // transactionId are passed on for the handler to resolve.
            try
            {
                DeviceModelHandler.CancelBrowse(instanceId, transactionId);
            }
            catch (InvalidInstanceIdException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.CancelBrowse Failed! Exception is  ",
                  ex.Message);
                // An unknown instance id is the only case with its own fault type. Every other
                // failure is flattened to its message.
                throw new FaultException<InvalidInstanceIdException>(ex, new FaultReason(ex.Message));
            }
            catch (Exception ex)
            {
                // Only ex.Message is logged, so the stack trace of an unexpected cancel failure is
                // kept neither in the log nor in the fault.
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.CancelBrowse Failed! Exception is  ",
                                ex.Message);
                throw new FaultException(ex.Message);
            }
        }

        /// <summary>
        /// Cancel an operation in progress.
        /// </summary>
        /// <param name="instanceId">The package instance Id.</param>
        /// <param name="transactionId">Identifiant of the request to cancel. This identifier is given at the call of 
        /// the past request.</param>
        /// <exception cref="FdiNotSupportedException">the service is not implemented on this
        /// device. This is a mandatory service and should not to occur.</exception>
        public void CancelInvokeAction(string instanceId, Guid transactionId)
        {
            try
            {
                // transactionId has to be the one the client chose for the action being cancelled.
                DeviceModelHandler.CancelInvokeAction(instanceId, transactionId);
            }
            catch (InvalidInstanceIdException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.CancelInvokeAction Failed! Exception is  ",
                  ex.Message);
                throw new FaultException<InvalidInstanceIdException>(ex, new FaultReason(ex.Message));
            }
            catch (Exception ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.CancelInvokeAction Failed! Exception is  ",
                                ex.Message);
                throw new FaultException(ex.Message);
            }
        }

        /// <summary>
        /// Cancel an operation in progress.
        /// </summary>
        /// <param name="instanceId">The package instance Id.</param>
        /// <param name="transactionId">Identifiant of the request to cancel. This identifier is given at the call of 
        /// the past request.</param>
        /// <exception cref="FdiNotSupportedException">the service is not implemented on this
        /// device. This is a mandatory service and should not to occur.</exception>
        public void CancelRead(string instanceId, Guid transactionId)
        {
            try
            {
                // This cancels a read started with BeginRead, identified by the transactionId
                // given there.
                DeviceModelHandler.CancelRead(instanceId, transactionId);
            }
            catch (InvalidInstanceIdException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.CancelRead Failed! Exception is  ",
                  ex.Message);
                throw new FaultException<InvalidInstanceIdException>(ex, new FaultReason(ex.Message));
            }
            catch (Exception ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.CancelRead Failed! Exception is  ",
                                ex.Message);
                throw new FaultException(ex.Message);
            }
        }

        /// <summary>
        /// Cancel an operation in progress.
        /// </summary>
        /// <param name="instanceId">The package instance Id.</param>
        /// <param name="transactionId">Identifiant of the request to cancel. This identifier is given at the call of 
        /// the past request.</param>
        /// <exception cref="FdiNotSupportedException">the service is not implemented on this
        /// device. This is a mandatory service and should not to occur.</exception>
        public void CancelWrite(string instanceId, Guid transactionId)
        {
            try
            {
                // This cancels a write started with BeginWrite, identified by the transactionId
                // given there.
                DeviceModelHandler.CancelWrite(instanceId, transactionId);
            }
            catch (InvalidInstanceIdException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.CancelWrite Failed! Exception is  ",
                  ex.Message);
                throw new FaultException<InvalidInstanceIdException>(ex, new FaultReason(ex.Message));
            }
            catch (Exception ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.CancelWrite Failed! Exception is  ",
                                ex.Message);
                throw new FaultException(ex.Message);
            }
        }


        /// <summary>
        /// Retrieve results of a pull operation.
        /// </summary>
        /// <param name="asyncResult">Context of the pull operation.</param>
        /// <returns>Browse results. The format of the Browse results is independent of the resource description format used. 
        /// The host could choose to create a device dependant XML or any other format. It shall be understandable by the XSLT (or other) delivered 
        /// with the resource description to make graphical representation. That format choose by the host is hence not limited in our specification.
        /// </returns>
        /// <exception cref="FdiInvalidNodeException">One of the provided Nodes is not valid in the DD context.</exception>
        /// <exception cref="FdiUnexpectedErrorException">An unexpected error occured inside the server.</exception>
        /// <exception cref="FdiException">When an error occurs that is related to DD and which cannot be qualified by a specific
        /// exception.</exception>
        public uFDI.Infrastructure.Datatypes.uDTMList<uFDI.Infrastructure.DeviceAccess.BrowseResult> EndBrowse(System.IAsyncResult asyncResult)
        {
            try
            {
                // End methods do no session check. The IAsyncResult from the matching Begin call
                // is all that identifies the operation.
                return DeviceModelHandler.EndBrowse(asyncResult);
            }
            catch (FdiInvalidNodeException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndBrowse :: Exception is ",
                  ex.ToString());
                // The fault reason carries ex.ToString(), so the reason text includes the stack
                // trace. The typed detail is the exception object itself.
                throw new FaultException<FdiInvalidNodeException>(ex, new FaultReason(ex.ToString()));
            }
            catch (FdiUnexpectedErrorException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndBrowse :: Exception is ",
                  ex.ToString());
                throw new FaultException<FdiUnexpectedErrorException>(ex, new FaultReason(ex.ToString()));
            }
            catch (FdiException ex)
            {
                // If the specific types caught above derive from FdiException, they must stay
                // above this catch. Otherwise C# reports them as unreachable.
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndBrowse :: Exception is ",
                  ex.ToString());
                throw new FaultException<FdiException>(ex, new FaultReason(ex.ToString()));
            }
            catch (Exception ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndBrowse :: Exception is ",
                                ex.ToString());
                // Anything that is not an FDI exception reaches the client as an untyped fault
                // with the full exception text.
                throw new FaultException(ex.ToString());
            }
        }

        /// <summary>
        /// Retrieve results of a pull operation.
        /// </summary>
        /// <param name="asyncResult">Context of the pull operation.</param>
        /// <returns>Subscription data for the create subscription operation.</returns>
        /// <exception cref="FdiMaxAgeInvalidException">MaxAge value is negative.</exception>
        /// <exception cref="FdiUnexpectedErrorException">An unexpected error occured inside the server.</exception>
        /// <exception cref="FdiException">When an error occurs that is related to DD and which cannot be qualified by a specific
        /// exception.</exception>

        public SubscriptionData EndCreateSubscription(IAsyncResult asyncResult)
        {
            try
            {
                // Log entries from this method carry the DeviceModelServicesDispatcher prefix
                // instead of this class's name, so search logs under that prefix.
                return DeviceModelHandler.EndCreateSubscription(asyncResult);
            }
            catch (FdiMaxAgeInvalidException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.ServiceHandler.DeviceModelServicesDispatcher.EndCreateSubscription :: Exception is ",
                  ex.ToString());
                // FdiMaxAgeInvalidException is mapped here even though the request carries an
                // update rate, not a max age. The handler decides when it is raised.
                throw new FaultException<FdiMaxAgeInvalidException>(ex, new FaultReason(ex.ToString()));
            }
            catch (uFDI.Infrastructure.FdiUnexpectedErrorException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.ServiceHandler.DeviceModelServicesDispatcher.EndCreateSubscription :: Exception is ",
                  ex.ToString());
                throw new FaultException<FdiUnexpectedErrorException>(ex, new FaultReason(ex.ToString()));
            }
            catch (uFDI.Infrastructure.FdiException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.ServiceHandler.DeviceModelServicesDispatcher.EndCreateSubscription :: Exception is ",
                  ex.ToString());
                throw new FaultException<FdiException>(ex, new FaultReason(ex.ToString()));
            }
            catch (System.Exception ex)
            {
                // Unlike the FDI cases above, an unexpected failure here is logged as an error,
                // not as fatal.
                Logger.LogError("uFdiDtm.Host.ServiceHandler.DeviceModelServicesDispatcher.EndCreateSubscription",
                  ex.ToString());
                throw new FaultException(ex.ToString());
            }
        }

        /// <summary>
        /// Retrieve results of a pull operation.
        /// </summary>
        /// <param name="asyncResult">Context of the pull operation.</param>
        /// <exception cref="FdiUnexpectedErrorException">An unexpected error occured inside the server.</exception>
        /// <exception cref="FdiInvalidSubscriptionIdException">The subscription id specified does not exist 
        /// or is not valid for this device.</exception>
        /// <exception cref="FdiException">When an error occurs that is related to DD and which cannot be qualified by a specific
        /// exception.</exception>
        public void EndDeleteSubscription(IAsyncResult asyncResult)
        {
            try
            {
                // Nothing is returned. Success is signalled only by the absence of a fault.
                DeviceModelHandler.EndDeleteSubscription(asyncResult);
            }
            catch (FdiUnexpectedErrorException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndDeleteSubscription :: Exception is ",
                  ex.ToString());
                // FdiUnexpectedErrorException is caught before FdiInvalidSubscriptionIdException.
                // Both are checked before FdiException, whichever derives from it.
                throw new FaultException<FdiUnexpectedErrorException>(ex, new FaultReason(ex.ToString()));
            }
            catch (FdiInvalidSubscriptionIdException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndDeleteSubscription :: Exception is ",
                  ex.ToString());
                throw new FaultException<FdiInvalidSubscriptionIdException>(ex, new FaultReason(ex.ToString()));
            }
            catch (FdiException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndDeleteSubscription :: Exception is ",
                  ex.ToString());
                throw new FaultException<FdiException>(ex, new FaultReason(ex.ToString()));
            }
            catch (System.Exception ex)
            {
                Logger.LogError("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndDeleteSubscription", ex.ToString());
                throw new FaultException(ex.ToString());
            }
        }

        /// <summary>
        /// Retrieve results of a pull operation.
        /// </summary>
        /// <param name="asyncResult">Context of the pull operation.</param>
        /// <returns>Action results in the form of one datatype, which will be one of the options 
        /// specified for the generic action datatype.</returns>
        /// <exception cref="FdiLockRequiredException">The context is provided, but edition of the server is not protecting the requested attributes (lock is needed).</exception>
        /// <exception cref="FdiAlreadyLockedException">Error on locking the context (context already locked or any attribute/node not lockable).</exception>
        /// <exception cref="FdiUnexpectedErrorException">An unexpected error occured inside the server.</exception>
        /// <exception cref="FdiException">When an error occurs that is related to DD and which cannot be qualified by a specific
        /// exception.</exception>
        public DataValue EndInvokeAction(IAsyncResult asyncResult)
        {
            try
            {
                // The result is one DataValue, whose concrete shape depends on the invoked action.
                return DeviceModelHandler.EndInvokeAction(asyncResult);
            }
            catch (uFDI.Infrastructure.FdiLockRequiredException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndInvokeAction Exception is ", ex.ToString());
                // From here on, the fault reasons carry only ex.Message, while the logs keep
                // ex.ToString().
                throw new FaultException<FdiLockRequiredException>(ex, new FaultReason(ex.Message));
            }
            catch (uFDI.Infrastructure.FdiAlreadyLockedException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndInvokeAction Exception is ", ex.ToString());
                throw new FaultException<FdiAlreadyLockedException>(ex, new FaultReason(ex.Message));
            }
            catch (uFDI.Infrastructure.FdiUnexpectedErrorException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndInvokeAction Exception is ", ex.ToString());
                throw new FaultException<FdiUnexpectedErrorException>(ex, new FaultReason(ex.Message));
            }
            catch (uFDI.Infrastructure.FdiException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndInvokeAction Exception is ", ex.ToString());
                throw new FaultException<FdiException>(ex, new FaultReason(ex.Message));
            }
            catch (System.Exception ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndInvokeAction Exception is ", ex.ToString());
                // The client receives the message only. The full text, stack included, stays in
                // the log.
                throw new FaultException(ex.Message);
            }
        }

        /// <summary>
        /// Retrieve results of a pull operation.
        /// </summary>
        /// <param name="asyncResult">Context of the pull operation.</param>
        /// <returns>Results corresponding to the attribute list in the read operation.</returns>
        /// <exception cref="FdiNothingToDoException">The list of dataitems to read is empty.</exception>
        /// <exception cref="FdiMaxAgeInvalidException">MaxAge is negative.</exception>
        /// <exception cref="FdiLockRequiredException">The context is provided, but edition of the server 
        /// is not protecting the requested attributes (lock is needed).</exception>
        /// <exception cref="FdiAlreadyLockedException">Error on locking the context (context already 
        /// locked or any attribute/node not lockable).</exception>
        /// <exception cref="FdiUnexpectedErrorException">An unexpected error occured inside the server.</exception>
        /// <exception cref="FdiException">When an error occurs that is related to DD and which cannot be qualified by a specific
        /// exception.</exception>
        public uDTMList<ReadResult> EndRead(IAsyncResult asyncResult)
        {
            try
            {
                // Several exceptions documented for BeginRead (nothing to do, invalid max age, not
                // supported, too many operations) are only mapped to typed faults here, after the
                // read has run.
                return DeviceModelHandler.EndRead(asyncResult);
            }
            catch (FdiNothingToDoException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndRead Exception is ",
                  ex.ToString());
                throw new FaultException<FdiNothingToDoException>(ex, new FaultReason(ex.Message));
            }
            catch (FdiMaxAgeInvalidException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndRead Exception is ",
                  ex.ToString());
                throw new FaultException<FdiMaxAgeInvalidException>(ex, new FaultReason(ex.Message));
            }
            catch (FdiNotSupportedException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndRead Exception is ",
                  ex.ToString());
                throw new FaultException<FdiNotSupportedException>(ex, new FaultReason(ex.Message));
            }
            catch (FdiTooManyOperationsException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndRead Exception is ",
                  ex.ToString());
                // Too many concurrent operations is reported at End time. The client learns about
                // it only after polling to completion.
                throw new FaultException<FdiTooManyOperationsException>(ex, new FaultReason(ex.Message));
            }
            catch (FdiException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndRead Exception is ",
                  ex.ToString());
                // Any FDI exception without its own catch above reaches the client as
                // FaultException<FdiException>.
                throw new FaultException<FdiException>(ex, new FaultReason(ex.Message));
            }
            catch (System.Exception ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndRead",
                  ex.ToString());
                throw new FaultException(ex.Message);
            }
        }

        /// <summary>
        /// Retrieve results of a pull operation.
        /// </summary>
        /// <param name="asyncResult">Context of the pull operation.</param>
        /// <returns>Subscription results corresponding to the device variables specified in the subscribe operation.</returns>
        /// <exception cref="FdiInvalidSubscriptionIdException">The subscription id specified does not exist.</exception>
        /// <exception cref="FdiTooManySubscriptionsException">The server's limit of the number of subscriptions has been reached.</exception>
        /// <exception cref="FdiInvalidNodeException">One of the provided Nodes is not valid in the DD context.</exception>
        /// <exception cref="FdiUnexpectedErrorException">An unexpected error occured inside the server.</exception>
        /// <exception cref="FdiNothingToDoException">Conditional formal error: list of variables to add was empty.</exception>
        /// <exception cref="FdiException">When an error occurs that is related to DD and which cannot be qualified by a specific
        /// exception.</exception>
        public uDTMList<SubscribeResult> EndSubscribe(IAsyncResult asyncResult)
        {
            try
            {
                // An empty list of items to add is reported here as FdiNothingToDoException, not
                // when the request is made.
                return DeviceModelHandler.EndSubscribe(asyncResult);
            }
            catch (FdiInvalidSubscriptionIdException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndSubscribe Exception is ",
                  ex.ToString());
                throw new FaultException<FdiInvalidSubscriptionIdException>(ex, new FaultReason(ex.Message));
            }
            catch (FdiTooManySubscriptionsException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndSubscribe Exception is ",
                  ex.ToString());
                // The subscription limit of the server surfaces only here, with its own fault
                // type.
                throw new FaultException<FdiTooManySubscriptionsException>(ex, new FaultReason(ex.Message));
            }
            catch (FdiInvalidNodeException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndSubscribe Exception is ",
                  ex.ToString());
                throw new FaultException<FdiInvalidNodeException>(ex, new FaultReason(ex.Message));
            }
            catch (FdiUnexpectedErrorException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndSubscribe Exception is ",
                  ex.ToString());
                throw new FaultException<FdiUnexpectedErrorException>(ex, new FaultReason(ex.Message));
            }
            catch (FdiNothingToDoException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndSubscribe Exception is ",
                  ex.ToString());
                throw new FaultException<FdiNothingToDoException>(ex, new FaultReason(ex.Message));
            }
            catch (FdiException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndSubscribe Exception is ",
                  ex.ToString());
                throw new FaultException<FdiException>(ex, new FaultReason(ex.Message));
            }
            catch (System.Exception ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndSubscribe Exception is ",
                  ex.ToString());
                throw new FaultException(ex.Message);
            }
        }

        /// <summary>
        /// Retrieve results of a pull operation.
        /// </summary>
        /// <param name="asyncResult">Context of the pull operation.</param>
        /// <returns>Unsubscribe results corresponding to the monitored items specified in the unsubscribe operation.</returns>
        /// <exception cref="FdiInvalidSubscriptionIdException">The subscription id specified does not exist.</exception>
        /// <exception cref="FdiUnexpectedErrorException">An unexpected error occured inside the server.</exception>
        /// <exception cref="FdiInvalidNodeException">One of the provided Nodes is not valid in the DD context.</exception>
        /// <exception cref="FdiException">When an error occurs that is related to DD and which cannot be qualified by a specific
        /// exception.</exception>
        public uDTMList<UnsubscribeResult> EndUnsubscribe(IAsyncResult asyncResult)
        {
            try
            {
                // The results are per monitored item. A failure for a single item is carried in
                // the list rather than thrown.
                return DeviceModelHandler.EndUnsubscribe(asyncResult);
            }
            catch (FdiInvalidSubscriptionIdException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndUnsubscribe Exception is ",
                  ex.ToString());
                throw new FaultException<FdiInvalidSubscriptionIdException>(ex, new FaultReason(ex.Message));
            }
            catch (FdiUnexpectedErrorException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndUnsubscribe Exception is ",
                  ex.ToString());
                throw new FaultException<FdiUnexpectedErrorException>(ex, new FaultReason(ex.Message));
            }
            catch (FdiInvalidNodeException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndUnsubscribe Exception is ",
                  ex.ToString());
                throw new FaultException<FdiInvalidNodeException>(ex, new FaultReason(ex.Message));
            }
            catch (FdiException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndUnsubscribe Exception is ",
                  ex.ToString());
                throw new FaultException<FdiException>(ex, new FaultReason(ex.Message));
            }
            catch (System.Exception ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndUnsubscribe Exception is ",
                  ex.ToString());
                throw new FaultException(ex.Message);
            }
        }

        /// <summary>
        /// Retrieve results of a pull operation.
        /// </summary>
        /// <param name="asyncResult">Context of the pull operation.</param>
        /// <returns>Results corresponding to the device variables that where specified to write operation.</returns>
        /// <exception cref="FdiNothingToDoException">The list of device variables to write is empty.</exception>
        /// <exception cref="FdiLockRequiredException">The context is provided, but edition of the server is not protecting the
        /// requested attributes (lock is needed).</exception>
        /// <exception cref="FdiAlreadyLockedException">Error on locking the context (context already locked or any attribute/node
        /// not lockable).</exception>
        /// <exception cref="FdiTooManyOperationsException">>the limit of the number of concurrent operations
        /// provided by this communication stack has been exceeded.</exception>
        /// <exception cref="FdiUnexpectedErrorException">An unexpected error occured inside the server.</exception>
        /// <exception cref="FdiException">When an error occurs that is related to DD and which cannot be qualified by a specific
        /// exception.</exception>
        public uDTMList<WriteResult> EndWrite(IAsyncResult asyncResult)
        {
            try
            {
                // From here on, this method logs only ex.Message at each catch, so no stack traces
                // are written for write failures.
                return DeviceModelHandler.EndWrite(asyncResult);
            }
            catch (FdiNothingToDoException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndWrite Exception is ",
                  ex.Message);
                throw new FaultException<FdiNothingToDoException>(ex, new FaultReason(ex.Message));
            }
            catch (FdiAlreadyLockedException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndWrite Exception is ",
                  ex.Message);
                // FdiAlreadyLockedException is caught before FdiLockRequiredException. Each keeps
                // its own fault type, so the order only matters if one derives from the other.
                throw new FaultException<FdiAlreadyLockedException>(ex, new FaultReason(ex.Message));
            }
            catch (FdiLockRequiredException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndWrite Exception is ",
                  ex.Message);
                throw new FaultException<FdiLockRequiredException>(ex, new FaultReason(ex.Message));
            }
            catch (FdiTooManyOperationsException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndWrite Exception is ",
                  ex.Message);
                throw new FaultException<FdiTooManyOperationsException>(ex, new FaultReason(ex.Message));
            }
            catch (FdiUnexpectedErrorException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndWrite Exception is ",
                  ex.Message);
                throw new FaultException<FdiUnexpectedErrorException>(ex, new FaultReason(ex.Message));
            }
            catch (FdiException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndWrite Exception is ",
                  ex.Message);
                throw new FaultException<FdiException>(ex, new FaultReason(ex.Message));
            }
            catch (System.Exception ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndWrite Exception is ",
                  ex.Message);
                throw new FaultException(ex.Message);
            }
        }

        #region 6.2009 :: 11-2010

        /// <summary>
        /// Retrieve results of a pull operation.
        /// </summary>
        /// <param name="asyncResult">Context of the pull operation.</param>
        /// <returns></returns>
        /// <exception cref="FdiUnexpectedErrorException">An unexpected error occured inside the server.</exception>
        /// <exception cref="FdiException">When an error occurs that is related to DD and which cannot be qualified by a specific
        /// exception.</exception>
        public EditContextReference EndCreateEditContext(IAsyncResult asyncResult)
        {
            try
            {
                // The returned EditContextReference is what the edit-context calls need afterwards
                // (read, write, upload, download, commit and close).
                return DeviceModelHandler.EndCreateEditContext(asyncResult);
            }
            catch (FdiUnexpectedErrorException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndCreateEditContext Exception is ",
                   ex.ToString());
                throw new FaultException<FdiUnexpectedErrorException>(ex, new FaultReason(ex.Message));
            }
            catch (FdiException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndCreateEditContext Exception is ",
                  ex.ToString());
                throw new FaultException<FdiException>(ex, new FaultReason(ex.Message));
            }
            catch (EnableCommunicationException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndCreateEditContext Exception is ",
                  ex.ToString());
                // A communication-enable failure while the context is created gets its own fault
                // type, separate from FDI errors.
                throw new FaultException<EnableCommunicationException>(ex, new FaultReason(ex.Message));
            }
            catch (System.Exception ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndCreateEditContext Exception is ",
                                ex.ToString());
                throw new FaultException(ex.Message);
            }
        }

        /// <summary>
        /// Retrieve results of a pull operation.
        /// </summary>
        /// <param name="asyncResult">Context of the pull operation.</param>
        /// <returns></returns>
        /// <exception cref="FdiUnexpectedErrorException">An unexpected error occured inside the server.</exception>
        /// <exception cref="FdiException">When an error occurs that is related to DD and which cannot be qualified by a specific
        /// exception.</exception>
        public CommitResult EndCommitEditContext(IAsyncResult asyncResult)
        {
            try
            {
                // The CommitResult is passed on as the handler returns it. Partial success is not
                // turned into a fault here.
                return DeviceModelHandler.EndCommitEditContext(asyncResult);
            }
            catch (FdiUnexpectedErrorException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndCommitEditContext Exception is ",
                                ex.ToString());
                throw new FaultException<FdiUnexpectedErrorException>(ex, new FaultReason(ex.Message));
            }
            catch (FdiException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndCommitEditContext Exception is ",
                  ex.ToString());
                throw new FaultException<FdiException>(ex, new FaultReason(ex.Message));
            }
            catch (System.Exception ex)
            {
                // Unexpected failures are logged with the message only, unlike the two FDI cases
                // above, which log ToString().
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndCommitEditContext Exception is ",
                                ex.Message);
                throw new FaultException(ex.Message);
            }
        }

        /// <summary>
        /// Retrieve results of a pull operation.
        /// </summary>
        /// <param name="asyncResult">Context of the pull operation.</param>
        /// <returns></returns>
        /// <exception cref="FdiUnexpectedErrorException">An unexpected error occured inside the server.</exception>
        /// <exception cref="FdiException">When an error occurs that is related to DD and which cannot be qualified by a specific
        /// exception.</exception>
        public void EndCloseEditContext(IAsyncResult asyncResult)
        {
            try
            {
                // Nothing is returned. Success is only the absence of a fault.
                DeviceModelHandler.EndCloseEditContext(asyncResult);
            }
            catch (FdiUnexpectedErrorException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndCloseEditContext Exception is ",
                                ex.ToString());
                throw new FaultException<FdiUnexpectedErrorException>(ex, new FaultReason(ex.Message));
            }
            catch (FdiException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndCloseEditContext Exception is ",
                  ex.ToString());
                throw new FaultException<FdiException>(ex, new FaultReason(ex.Message));
            }
            catch (System.Exception ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndCloseEditContext Exception is ",
                                ex.ToString());
                throw new FaultException(ex.Message);
            }
        }

        /// <summary>
        /// Retrieve results of a pull operation.
        /// </summary>
        /// <param name="asyncResult">Context of the pull operation.</param>
        /// <returns></returns>
        /// <exception cref="FdiLockRequiredException">The context is provided, but edition of the server is not protecting the requested attributes (lock is needed).</exception>
        /// <exception cref="FdiAlreadyLockedException">Error on locking the context (context already locked or any attribute/node not lockable).</exception>
        /// <exception cref="FdiUnexpectedErrorException">An unexpected error occured inside the server.</exception>
        /// <exception cref="FdiException">When an error occurs that is related to DD and which cannot be qualified by a specific
        /// exception.</exception>
        public UploadResult EndUpload(IAsyncResult asyncResult)
        {
            try
            {
                // The UploadResult concerns only the variables carried by the edit context given
                // to BeginUpload.
                return DeviceModelHandler.EndUpload(asyncResult);
            }
            catch (FdiLockRequiredException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndUpload Exception is ",
                    ex.ToString());
                // A missing lock is reported at End time. The upload request itself was accepted
                // without it.
                throw new FaultException<FdiLockRequiredException>(ex, new FaultReason(ex.Message));
            }
            catch (FdiAlreadyLockedException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndUpload Exception is ",
                    ex.ToString());
                throw new FaultException<FdiAlreadyLockedException>(ex, new FaultReason(ex.Message));
            }
            catch (FdiUnexpectedErrorException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndUpload Exception is ",
                    ex.ToString());
                throw new FaultException<FdiUnexpectedErrorException>(ex, new FaultReason(ex.Message));
            }
            catch (FdiException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndUpload Exception is ",
                    ex.ToString());
                throw new FaultException<FdiException>(ex, new FaultReason(ex.Message));
            }
            catch (System.Exception ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndUpload Exception is ",
                    ex.ToString());
                throw new FaultException(ex.Message);
            }
        }

        /// <summary>
        /// Retrieve results of a pull operation.
        /// </summary>
        /// <param name="asyncResult">Context of the pull operation.</param>
        /// <returns></returns>
        /// <exception cref="FdiLockRequiredException">The context is provided, but edition of the server is not protecting the requested attributes (lock is needed).</exception>
        /// <exception cref="FdiAlreadyLockedException">Error on locking the context (context already locked or any attribute/node not lockable).</exception>
        /// <exception cref="FdiUnexpectedErrorException">An unexpected error occured inside the server.</exception>
        /// <exception cref="FdiException">When an error occurs that is related to DD and which cannot be qualified by a specific
        /// exception.</exception>
        public DownloadResult EndDownload(IAsyncResult asyncResult)
        {
            try
            {
                // The DownloadResult concerns only the variables carried by the edit context given
                // to BeginDownload.
                return DeviceModelHandler.EndDownload(asyncResult);
            }
            catch (FdiLockRequiredException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndDownload Exception is ",
                   ex.ToString());
                throw new FaultException<FdiLockRequiredException>(ex, new FaultReason(ex.Message));
            }
            catch (FdiAlreadyLockedException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndDownload Exception is ",
                   ex.ToString());
                throw new FaultException<FdiAlreadyLockedException>(ex, new FaultReason(ex.Message));
            }
            catch (FdiUnexpectedErrorException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndDownload Exception is ",
                   ex.ToString());
                throw new FaultException<FdiUnexpectedErrorException>(ex, new FaultReason(ex.Message));
            }
            catch (FdiException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndDownload Exception is ",
                   ex.ToString());
                throw new FaultException<FdiException>(ex, new FaultReason(ex.Message));
            }
            catch (System.Exception ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndDownload Exception is ",
                  ex.ToString());
                throw new FaultException(ex.Message);
            }
        }

        /// <summary>
        /// Retrieve results of a pull operation.
        /// </summary>
        /// <param name="asyncResult">Context of the pull operation.</param>
        /// <returns></returns>
        /// <exception cref="FdiUnexpectedErrorException">An unexpected error occured inside the server.</exception>
        /// <exception cref="FdiException">When an error occurs that is related to DD and which cannot be qualified by a specific
        /// exception.</exception>
        public void EndInvalidateDeviceParameters(IAsyncResult asyncResult)
        {
            try
            {
                // Once this returns without a fault, cached values are gone, and the next read
                // with a small maxAge has to go to the device.
                DeviceModelHandler.EndInvalidateDeviceParameters(asyncResult);
            }
            catch (FdiUnexpectedErrorException ex)
            {
                // Only the message is logged for every case in this method, so stack traces of
                // invalidation failures are not kept.
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndInvalidateDeviceParameters Exception is ",
                                ex.Message);
                throw new FaultException<FdiUnexpectedErrorException>(ex, new FaultReason(ex.Message));
            }
            catch (FdiException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndInvalidateDeviceParameters Exception is ",
                                ex.Message);
                throw new FaultException<FdiException>(ex, new FaultReason(ex.Message));
            }
            catch (System.Exception ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndInvalidateDeviceParameters Exception is ",
                                ex.Message);
                throw new FaultException(ex.Message);
            }
        }

        #endregion

        /// <summary>
        /// Send action response.
        /// </summary>
        /// <param name="sessionId"></param>
        /// <param name="instanceId"></param>
        /// <param name="transactionId"></param>
        /// <param name="response"></param>
        public void SendActionResponse(Guid sessionId, string instanceId, Guid transactionId, ActionResponseInfo response)
        {
            try
            {
                // The call is synchronous. It returns once the handler has taken the response for
                // the given transactionId.
                ValidateSession(sessionId);
                DeviceModelHandler.SendActionResponse(instanceId, transactionId, response);
            }
            catch (InvalidSessionException e)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.SendActionResponse Failed. Exception is  details: \n",
                  e.ToString());
                throw new FaultException<InvalidSessionException>(e, new FaultReason(e.Message));
            }
            catch (Exception ex)
            {
                // A handler failure, for example an unknown transactionId, reaches the client only
                // as fault text.
                Logger.LogError("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.SendActionResponse", ex.ToString());
                throw new FaultException(ex.ToString());
            }
        }

        /// <summary>
        /// Send up/download response.
        /// </summary>
        /// <param name="sessionId"></param>
        /// <param name="instanceId"></param>
        /// <param name="transactionId"></param>
        /// <param name="response"></param>
        public void SendUpDownloadDialogResponse(Guid sessionId, string instanceId, Guid transactionId, DialogResponse response)
        {
            try
            {
                ValidateSession(sessionId);
                // Answers a dialog raised during up/download for the given transactionId. The call
                // is synchronous, like SendActionResponse.
                DeviceModelHandler.SendUpDownloadDialogResponse(instanceId, transactionId, response);
            }
            catch (InvalidSessionException e)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.SendUpDownloadDialogResponse Failed. Exception is  details: \n",
                  e.ToString());
                throw new FaultException<InvalidSessionException>(e, new FaultReason(e.Message));
            }
            catch (Exception ex)
            {
                Logger.LogError("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.SendUpDownloadDialogResponse", ex.ToString());
                throw new FaultException(ex.ToString());
            }
        }

        /// <summary>
        /// Retrieve results of a pull operation.
        /// </summary>
        /// <param name="asyncResult">Context of the pull operation.</param>
        /// <returns>List of templates</returns>
        /// <exception cref="FdiUnexpectedErrorException">An unexpected error occured inside the server.</exception>
        /// <exception cref="FdiLockRequiredException">The context is provided, but edition of the server is not protecting the requested attributes (lock is needed).</exception>
        /// <exception cref="FdiAlreadyLockedException">Error on locking the context (context already locked or any attribute/node not lockable).</exception>
        /// <exception cref="FdiException">When an error occurs that is related to DD and which cannot be qualified by a specific
        /// exception.</exception>
        public IEnumerable<Template> EndGetListOfTemplates(IAsyncResult asyncResult)
        {
            try
            {
                // The result is an IEnumerable. If the handler returns a lazily evaluated
                // sequence, it is enumerated during serialization after this method has returned,
                // and errors raised then bypass these catches.
                return DeviceModelHandler.EndGetListOfTemplates(asyncResult);
            }
            catch (FdiLockRequiredException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndGetListOfTemplates Exception is ",
                    ex.ToString());
                throw new FaultException<FdiLockRequiredException>(ex, new FaultReason(ex.Message));
            }
            catch (FdiAlreadyLockedException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndGetListOfTemplates Exception is ",
                    ex.ToString());
                throw new FaultException<FdiAlreadyLockedException>(ex, new FaultReason(ex.Message));
            }
            catch (FdiUnexpectedErrorException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndGetListOfTemplates Exception is ",
                   ex.ToString());
                throw new FaultException<FdiUnexpectedErrorException>(ex, new FaultReason(ex.Message));
            }
            catch (FdiException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndGetListOfTemplates Exception is ",
                   ex.ToString());
                throw new FaultException<FdiException>(ex, new FaultReason(ex.Message));
            }
            catch (System.Exception ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndGetListOfTemplates Exception is ",
                   ex.ToString());
                throw new FaultException(ex.Message);
            }
        }

        /// <summary>
        /// Retrieve results of a pull operation.
        /// </summary>
        /// <param name="asyncResult">Context of the pull operation.</param>
        /// <exception cref="FdiUnexpectedErrorException">An unexpected error occured inside the server.</exception>
        /// <exception cref="FdiLockRequiredException">The context is provided, but edition of the server is not protecting the requested attributes (lock is needed).</exception>
        /// <exception cref="FdiAlreadyLockedException">Error on locking the context (context already locked or any attribute/node not lockable).</exception>
        /// <exception cref="FdiException">When an error occurs that is related to DD and which cannot be qualified by a specific
        /// exception.</exception>
        public void EndApplyValuesOfTemplate(IAsyncResult asyncResult)
        {
            try
            {
                // Lock faults are mapped the same way as for upload and download, but here
                // FdiUnexpectedErrorException is checked first.
                DeviceModelHandler.EndApplyValuesOfTemplate(asyncResult);
            }
            catch (FdiUnexpectedErrorException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndApplyValuesOfTemplate Exception is ",
                   ex.ToString());
                throw new FaultException<FdiUnexpectedErrorException>(ex, new FaultReason(ex.Message));
            }
            catch (FdiLockRequiredException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndApplyValuesOfTemplate Exception is ",
                   ex.ToString());
                throw new FaultException<FdiLockRequiredException>(ex, new FaultReason(ex.Message));
            }
            catch (FdiAlreadyLockedException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndApplyValuesOfTemplate Exception is ",
                   ex.ToString());
                throw new FaultException<FdiAlreadyLockedException>(ex, new FaultReason(ex.Message));
            }
            catch (FdiException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndApplyValuesOfTemplate Exception is ",
                  ex.ToString());
                throw new FaultException<FdiException>(ex, new FaultReason(ex.Message));
            }
            catch (System.Exception ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndApplyValuesOfTemplate Exception is ",
                  ex.ToString());
                throw new FaultException(ex.Message);
            }
        }

        #region Get Set parameter by name

        /// <summary>
        /// Starts an asynchronous get parameter operation.
        /// </summary>
        /// <remarks>
        /// On return, call "PollRequestStatus" with the transactionId returned to poll the status 
        /// of the request until completion.
        /// </remarks>
        /// <param name="sessionId">The session's identifier</param>
        /// <param name="instanceId">The package instance Id.</param>
        /// <param name="editContext">The edit context where this action takes place.</param>
        /// <param name="paramFilter">Specify information filtering for parameters, that server will return.</param>
        /// <param name="callback">Pull completed callback function</param>
        /// <param name="asyncState">Context</param>
        /// <returns>Asynchronous call status information.</returns>
        /// <exception cref="FdiUnexpectedErrorException">An unexpected error occured inside the server.</exception>
        /// <exception cref="FdiException">When an error occurs that is related to DD and which cannot be qualified by a specific
        /// exception.</exception>
        public System.IAsyncResult BeginGetParameter(Guid sessionId, string instanceId, EditContextReference editContext, ParameterFilter paramFilter, AsyncCallback callback, object asyncState)
        {
            try
            {
                ValidateSession(sessionId);
                // paramFilter is forwarded as given. A null filter is passed to the handler
                // unchanged.
                return DeviceModelHandler.BeginGetParameter(instanceId, editContext, paramFilter, callback, asyncState);
            }
            catch (InvalidSessionException e)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.BeginGetParameter Failed. Exception is  details: \n",
                  e.ToString());
                throw new FaultException<InvalidSessionException>(e, new FaultReason(e.Message));
            }
            catch (Exception ex)
            {
                Logger.LogError("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.BeginGetParameter", ex.ToString());
                throw new FaultException(ex.ToString());
            }
        }

        /// <summary>
        /// Retrieve results of a get parameter operation.
        /// </summary>
        /// <param name="asyncResult">Context of the pull operation.</param>
        /// <returns>Results corresponding to the attribute list in the get parameter operation.</returns>
        /// <exception cref="FdiUnexpectedErrorException">An unexpected error occured inside the server.</exception>
        /// <exception cref="FdiException">When an error occurs that is related to DD and which cannot be qualified by a specific
        /// exception.</exception>
        public IEnumerable<FdiParameter> EndGetParameter(IAsyncResult asyncResult)
        {
            try
            {
                // This is an IEnumerable result, so the same deferred-enumeration caveat as
                // EndGetListOfTemplates applies.
                return DeviceModelHandler.EndGetParameter(asyncResult);
            }
            catch (FdiUnexpectedErrorException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndGetParameter Exception is ",
                                ex.ToString());
                throw new FaultException<FdiUnexpectedErrorException>(ex, new FaultReason(ex.Message));
            }
            catch (FdiException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndGetParameter Exception is ",
                 ex.ToString());
                throw new FaultException<FdiException>(ex, new FaultReason(ex.Message));
            }
            catch (System.Exception ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndGetParameter Exception is ",
                                ex.ToString());
                throw new FaultException(ex.Message);
            }
        }

        /// <summary>
        /// Starts an asynchronous set parameter operation.
        /// </summary>
        /// <remarks>
        /// On return, call "PollRequestStatus" with the transactionId returned to poll the status 
        /// of the request until completion.
        /// </remarks>
        /// <param name="sessionId">The session's identifier</param>
        /// <param name="instanceId">The package instance Id.</param>
        /// <param name="parameters">List of parameters to set.</param>
        /// <param name="callback">Pull completed callback function</param>
        /// <param name="asyncState">Context</param>
        /// <returns>Asynchronous call status information.</returns>
        /// <exception cref="FdiUnexpectedErrorException">An unexpected error occured inside the server.</exception>
        /// <exception cref="FdiException">When an error occurs that is related to DD and which cannot be qualified by a specific
        /// exception.</exception>
        public System.IAsyncResult BeginSetParameter(Guid sessionId, string instanceId, IEnumerable<FdiParameter> parameters, AsyncCallback callback, object asyncState)
        {
            try
            {
                ValidateSession(sessionId);
                // The parameters are not copied or validated here. An empty or null sequence is
                // forwarded as it is.
                return DeviceModelHandler.BeginSetParameter(instanceId, parameters, callback, asyncState);
            }
            catch (InvalidSessionException e)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.BeginSetParameter Failed. Exception is  details: \n",
                  e.ToString());
                throw new FaultException<InvalidSessionException>(e, new FaultReason(e.Message));
            }
            catch (Exception ex)
            {
                Logger.LogError("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.BeginSetParameter", ex.ToString());
                throw new FaultException(ex.ToString());
            }
        }

        /// <summary>
        /// Retrieve results of a set parameter operation.
        /// </summary>
        /// <param name="asyncResult">Context of the pull operation.</param>
        /// <returns>Results corresponding to the attribute list in the get parameter operation.</returns>
        /// <exception cref="FdiNothingToDoException">The list of dataitems to read is empty.</exception>
        /// <exception cref="FdiUnexpectedErrorException">An unexpected error occured inside the server.</exception>
        /// <exception cref="FdiException">When an error occurs that is related to DD and which cannot be qualified by a specific
        /// exception.</exception>
        public IEnumerable<SetParameterResult> EndSetParameter(IAsyncResult asyncResult)
        {
            try
            {
                // Results are per parameter, so a failing parameter usually appears in the list
                // rather than as a fault. Only errors the handler throws become faults.
                return DeviceModelHandler.EndSetParameter(asyncResult);
            }
            catch (FdiUnexpectedErrorException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndSetParameter Exception is ",
                                ex.ToString());
                throw new FaultException<FdiUnexpectedErrorException>(ex, new FaultReason(ex.Message));
            }
            catch (FdiException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndSetParameter Exception is ",
                 ex.ToString());
                throw new FaultException<FdiException>(ex, new FaultReason(ex.Message));
            }
            catch (System.Exception ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndSetParameter Exception is ",
                                ex.ToString());
                throw new FaultException(ex.Message);
            }
        }
        #endregion
        /// <summary>
        /// Cancel an operation in progress.
        /// </summary>
        /// <param name="instanceId">The package instance Id.</param>
        /// <param name="transactionId">Identifiant of the request to cancel. This identifier is given at the call of 
        /// the past request.</param>
        /// <exception cref="FdiNotSupportedException">the service is not implemented on this
        /// device. This is a mandatory service and should not to occur.</exception>
        public void Cancel(string instanceId, Guid transactionId)
        {
            try
            {
                // This general cancel is independent of the operation kind. Like the specific
                // Cancel methods, it takes no session id and does no session check.
                DeviceModelHandler.Cancel(instanceId, transactionId);
            }
            catch (InvalidInstanceIdException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.Cancel Failed! Exception is  ",
                  ex.Message);
                throw new FaultException<InvalidInstanceIdException>(ex, new FaultReason(ex.Message));
            }
            catch (Exception ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.Cancel Failed! Exception is  ",
                                ex.Message);
                throw new FaultException(ex.Message);
            }
        }
        #endregion


        #region Catalog

        /// <summary>
        /// Get Catalogs's list asynchronous request
        /// </summary>
        /// <param name="sessionId">unique Id for the session</param>
        /// <param name="pkgRepositoryPath">path of the repository that contains the package</param>
        /// <param name="callback">Pull completed callback function</param>
        /// <param name="asyncState">Context</param>
        /// <returns>Asynchronous call status information.</returns>
        /// <exception cref="FdiUnexpectedErrorException">An unexpected error occured inside the server.</exception>
        public IAsyncResult BeginGetCatalogs(Guid sessionId, string pkgRepositoryPath, AsyncCallback callback, object asyncState)
        {
            try
            {
                ValidateSession(sessionId);
                // Catalog calls are not bound to a package instance. Only the repository path is
                // forwarded.
                return DeviceModelHandler.BeginGetCatalogs(pkgRepositoryPath, callback, asyncState);
            }
            catch (InvalidSessionException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.BeginGetCatalogs Failed Exception is  ", ex.ToString());
                throw new FaultException<InvalidSessionException>(ex, new FaultReason(ex.Message));
            }
            catch (Exception ex)
            {
                // This log prefix names ServiceHandler rather than DeviceModelService.
                Logger.LogError("uFdiDtm.Host.ServiceHandler.FdiDeviceModelService.BeginGetCatalogs", ex.ToString());
                throw new FaultException(ex.ToString());
            }

        }
        /// <summary>
        /// Retrieve results of a pull operation.
        /// </summary>
        /// <param name="asyncResult">Context of the pull operation.</param>
        /// <returns>A Dictionnary that contains the list of Catalog's item available in the repository</returns>
        /// <exception cref="FdiUnexpectedErrorException">An unexpected error occured inside the server.</exception> 
        public IEnumerable<CatalogItem> EndGetCatalogs(IAsyncResult asyncResult)
        {
            try
            {
                // Every failure, typed or not, is flattened into one untyped fault with the full
                // exception text.
                return DeviceModelHandler.EndGetCatalogs(asyncResult);
            }
            catch (Exception ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndGetCatalogs :: Exception is ", ex.ToString());
                throw new FaultException(ex.ToString());
            }
        }

        /// <summary>
        /// The method returns type of Catalog that corresponding to the package Id.
        /// </summary>
        /// <param name="packageId">Unique package Id </param>
        /// <param name="pkgRepositoryPath">path of the repository that contains the package</param>
        /// <returns>Catalog for package created or null if corresponding package doesn't exist</returns>
        public CatalogItem GetCatalog(Guid sessionId, string packageId, string pkgRepositoryPath)
        {
            try
            {
                ValidateSession(sessionId);
                // The call is synchronous. A null result, meaning no matching package, is passed
                // through to the client unchanged.
                return DeviceModelHandler.GetCatalog(packageId, pkgRepositoryPath);
            }
            catch (InvalidSessionException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.GetCatalog Failed Exception is  ", ex.ToString());
                // In this method the fault reason carries ToString(), unlike most Begin methods,
                // whose session fault uses the message.
                throw new FaultException<InvalidSessionException>(ex, new FaultReason(ex.ToString()));
            }
            catch (InvalidInstanceIdException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.GetCatalog Failed Exception is  ", ex.ToString());
                throw new FaultException<InvalidInstanceIdException>(ex, new FaultReason(ex.ToString()));
            }
            catch (Exception ex)
            {
                Logger.LogError("uFdiDtm.Host.ServiceDispatcher.FdiDeviceModelService.GetCatalog", ex.ToString());
                throw new FaultException(ex.ToString());
            }
        }

        /// <summary>
        /// The method returns asynchronous request.
        /// </summary>
        /// <param name="sessionId">unique Id for the session</param>
        /// <param name="uuid">unique uuid for request</param>
        /// <param name="packageId">unique id for package</param>
        /// <param name="pkgRepositoryPath">path of the repository that contains the package</param>
        /// <param name="callback">Pull completed callback function</param>
        /// <param name="asyncObject">Context</param>
        /// <returns>Asynchronous call status.</returns>
        public IAsyncResult BeginGetUipStream(Guid sessionId, Guid uuid, string packageId, string pkgRepositoryPath, AsyncCallback callback, object asyncObject)
        {
            try
            {
                ValidateSession(sessionId);
                // uuid identifies this request to the handler. It is separate from sessionId and
                // is not checked here.
                return DeviceModelHandler.BeginGetUipStream(uuid, packageId, pkgRepositoryPath, callback, asyncObject);
            }
            catch (InvalidSessionException ex)
            {
                Logger.LogError("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.BeginGetUipStream Failed. \n Exception is  ", ex.ToString());
                throw new FaultException<InvalidSessionException>(ex, new FaultReason(ex.ToString()));
            }
            catch (InvalidInstanceIdException ex)
            {
                Logger.LogError("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.BeginGetUipStream Failed. \n", ex.ToString());
                throw new FaultException<InvalidInstanceIdException>(ex, new FaultReason(ex.ToString()));
            }
            catch (Exception ex)
            {
                Logger.LogError("uFdiDtm.Host.ServiceDispatcher.FdiDeviceModelService.BeginGetUipStream Failed", ex.ToString());
                throw new FaultException(ex.ToString());
            }

        }

        /// <summary>
        /// Retrieve results of a pull operation.
        /// </summary>
        /// <param name="asyncResult">Context of the pull operation.</param>
        /// <returns>A BinaryData that stores information about UIP </returns>
        public UipDownloadResult EndGetUipStream(IAsyncResult asyncResult)
        {
            try
            {
                // The UipDownloadResult is returned as the handler builds it. Its size is bounded
                // only by the raised MaxItemsInObjectGraph and the binding's own limits.
                return DeviceModelHandler.EndGetUipStream(asyncResult);
            }
            catch (InvalidInstanceIdException ex)
            {
                Logger.LogError("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndGetUipStream Failed. \n", ex.ToString());
                throw new FaultException<InvalidInstanceIdException>(ex, new FaultReason(ex.ToString()));
            }
            catch (Exception ex)
            {
                Logger.LogError("uFdiDtm.Host.ServiceDispatcher.FdiDeviceModelService.EndGetUipStream Failed", ex.ToString());
                throw new FaultException(ex.ToString());
            }

        }

        /// <summary>
        /// The method Introduces a custom UIP package
        /// </summary>
        /// <param name="uipPackageFile">FDIX file of UIP package</param>
        /// <param name="errorMessage">error message</param>
        /// <returns>Asynchronous call status.</returns>
        public Guid IntroduceCustomUipPackage(string uipPackageFile, out string errorMessage)
        {
            // Stays Guid.Empty when the handler throws, so callers can detect failure from the
            // return value alone.
            Guid retVal = Guid.Empty;
            try
            {
                // No session id and no session check. The out parameter is assigned here on
                // success and in the catch on failure, which satisfies C#'s definite-assignment
                // rule.
                retVal = DeviceModelHandler.IntroduceCustomUipPackage(uipPackageFile, out errorMessage);
            }
            catch (Exception ex)
            {
                // The log keeps only the message, while errorMessage gets the full ToString()
                // text.
                Logger.LogError("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.IntroduceCustomUipPackage", ex.Message);
                errorMessage = ex.ToString();
            }
            // This method never raises a fault. Failure is reported only through Guid.Empty and
            // errorMessage.
            return retVal;
        }
        #endregion


        #region PACKAGE API

        /// <summary>
        /// Asynchronous ExitDirectAccess request. 
        /// </summary>
        /// <remarks>
        /// On return, call "PollRequestStatus" with FDISessionManager.DIRECT_ACCESS_SERVICE to check the service progression.
        /// </remarks>
        /// <param name="sessionId">The session's Id</param>
        /// <param name="instanceId">The package instance Id.</param>
        /// <param name="invalidateCache">If true, the cache of the devices variables data should be cleaned when completed.</param>
        /// <param name="callback">Asynchronous request callback</param>
        /// <param name="asyncState">Context</param>
        /// <returns></returns>
        /// <exception cref="FdiInvalidStateException">If a direct access session with the current configuration is not initialized 
        /// (InitDirectAcces is not called or ExitDirectAccess is called twice).</exception>
        public IAsyncResult BeginExitDirectAccess(Guid sessionId, string instanceId, bool invalidateCache, AsyncCallback callback, object asyncState)
        {
            try
            {
                ValidateSession(sessionId);
                // Success only means the exit request was accepted. Progress is polled as
                // described in the remarks.
                return DeviceModelHandler.BeginExitDirectAccess(instanceId, invalidateCache, callback, asyncState);
            }
            catch (InvalidInstanceIdException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.BeginExitDirectAccess Exception  is ", ex.Message);
                // The fault reason is a fixed sentence, not ex.Message, so the client sees the
                // same text for every unknown instance id.
                throw new FaultException<InvalidInstanceIdException>(ex, new FaultReason("There was no package instance corresponding to the instance ID provided."));
            }
            catch (InvalidSessionException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.BeginExitDirectAccess Exception  is ", ex.Message);
                throw new FaultException<InvalidSessionException>(ex, new FaultReason(ex.Message));
            }
            catch (FdiInvalidStateException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.BeginExitDirectAccess Exception  is ", ex.Message);
                // No FaultReason is given, so the client sees the library's default reason text
                // instead of ex.Message.
                throw new FaultException<FdiInvalidStateException>(ex);
            }
            catch (System.Exception ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.BeginExitDirectAccess Exception  is ", ex.Message);
                // Unlike BeginInitDirectAccess, unexpected failures here are wrapped into a typed
                // uFdiDtmHostException fault carrying the full exception text.
                throw new FaultException<uFdiDtmHostException>(new uFdiDtmHostException(ex.ToString()));
            }
        }

        /// <summary>
        /// Asynchronous InitDirectAccess request. 
        /// </summary>
        /// <remarks>
        /// On return, call "PollRequestStatus" with FDISessionManager.DIRECT_ACCESS_SERVICE to check the service progression.
        /// </remarks>
        /// <param name="sessionId">The session's Id</param>
        /// <param name="instanceId">The package instance Id.</param>
        /// <param name="context">Context object</param>
        /// <param name="callback">Asynchronous request callback</param>
        /// <param name="asyncState">Asynchronous context</param>
        /// <returns></returns>
        /// <exception cref="FdiInvalidStateException">If a direct access session with the current configuration is already initialized</exception>
        public IAsyncResult BeginInitDirectAccess(Guid sessionId, string instanceId, string context, AsyncCallback callback, object asyncState)
        {
            try
            {
                ValidateSession(sessionId);
                // context is an opaque string for the handler. It is not parsed or validated here.
                return DeviceModelHandler.BeginInitDirectAccess(instanceId, context, callback, asyncState);
            }
            catch (InvalidInstanceIdException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.BeginInitDirectAccess Exception is  ", ex.Message);
                throw new FaultException<InvalidInstanceIdException>(ex, new FaultReason("There was no package instance corresponding to the instance ID provided."));
            }
            catch (InvalidSessionException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.BeginInitDirectAccess Exception is  ", ex.Message);
                throw new FaultException<InvalidSessionException>(ex, new FaultReason(ex.Message));
            }
            catch (FdiInvalidStateException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.BeginInitDirectAccess Exception is  ", ex.Message);
                throw new FaultException<FdiInvalidStateException>(ex);
            }
            catch (System.Exception ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.BeginInitDirectAccess Exception is  ", ex.Message);
                // Unexpected failures here become an untyped fault with the message only.
                throw new FaultException(ex.Message);
            }
        }

        /// <summary>
        /// Asynchronous Transfer request. 
        /// </summary>
        /// <remarks>
        /// On return, call "PollRequestStatus" with FDISessionManager.DIRECT_ACCESS_SERVICE to check the service progression.
        /// </remarks>
        /// <param name="sessionId">The session's Id</param>
        /// <param name="instanceId">The package instance Id.</param>
        /// <param name="sendData">A byte array containing the request or command that shall be transferred to the device.</param>
        /// <param name="callback">Asynchronous request callback</param>
        /// <param name="asyncState">Asynchronous context</param>
        /// <returns></returns>
        /// <exception cref="FdiInvalidStateException">If a direct access session with the current configuration is not initialized 
        /// (InitDirectAccess is not called or ExitDirectAccess is called twice).</exception>
        /// <exception cref="FdiLockRequiredException">If some attributes were requested for a device with FdiDeviceLocking = FDI_DEVICE_OBJECTS.</exception>
        public IAsyncResult BeginTransfer(Guid sessionId, string instanceId, string sendData, AsyncCallback callback, object asyncState)
        {
            try
            {
                ValidateSession(sessionId);
                // sendData is a string at this boundary. Any encoding of the device command is the
                // handler's business.
                return DeviceModelHandler.BeginTransfer(instanceId, sendData, callback, asyncState);
            }
            catch (InvalidInstanceIdException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.BeginTransfer Exception is  ", ex.Message);
                throw new FaultException<InvalidInstanceIdException>(ex, new FaultReason("There was no package instance corresponding to the instance ID provided."));
            }
            catch (InvalidSessionException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.BeginTransfer Exception is  ", ex.Message);
                throw new FaultException<InvalidSessionException>(ex, new FaultReason(ex.Message));
            }
            catch (FdiInvalidStateException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.BeginTransfer Exception is  ", ex.Message);
                throw new FaultException<FdiInvalidStateException>(ex, new FaultReason(ex.Message));
            }
            catch (FdiLockRequiredException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.BeginTransfer Exception is  ", ex.Message);
                // A missing device lock can already be reported when the transfer is requested,
                // not only in EndTransfer.
                throw new FaultException<FdiLockRequiredException>(ex, new FaultReason(ex.Message));
            }
            catch (System.Exception ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.BeginTransfer Exception is  ", ex.Message);
                throw new FaultException(ex.Message);
            }
        }

        /// <summary>
        /// End and retrieve results of ExitDirectAccess operation.
        /// </summary>
        /// <param name="asyncResult">Context of the asynchronous ExitDirectAccess request.</param>
        /// <exception cref="FdiInvalidStateException">If a direct access session with the current configuration is not initialized 
        /// (InitDirectAccess is not called or ExitDirectAccess is called twice)</exception>
        public void EndExitDirectAccess(IAsyncResult asyncResult)
        {
            try
            {
                // There is no session check here, so an InvalidSessionException caught below can
                // only come from the handler.
                DeviceModelHandler.EndExitDirectAccess(asyncResult);
            }
            catch (InvalidInstanceIdException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndExitDirectAccess Exception is  ", ex.Message);
                throw new FaultException<InvalidInstanceIdException>(ex, new FaultReason("There was no package instance corresponding to the instance ID provided."));
            }
            catch (InvalidSessionException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndExitDirectAccess Exception is  ", ex.Message);
                throw new FaultException<InvalidSessionException>(ex, new FaultReason(ex.Message));
            }
            catch (FdiInvalidStateException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndExitDirectAccess Exception is  ", ex.Message);
                throw new FaultException<FdiInvalidStateException>(ex, new FaultReason("Client tried an operation or service call that could not be performed in current system state."));
            }
            catch (FdiAlreadyLockedException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndExitDirectAccess Exception is  ", ex.Message);
                throw new FaultException<FdiAlreadyLockedException>(ex, new FaultReason("Client tried to acquire lock on a device already locked"));
            }
            catch (uFdiDtmHostException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndExitDirectAccess Exception is  ", ex.Message);
                // uFdiDtmHostException is caught before FdiLockRequiredException. That compiles
                // only because neither derives from the other in the direction that would make the
                // later catch unreachable.
                throw new FaultException<uFdiDtmHostException>(ex, new FaultReason(ex.Message));
            }
            catch (FdiLockRequiredException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndExitDirectAccess Exception is  ", ex.Message);
                throw new FaultException<FdiLockRequiredException>(ex, new FaultReason(ex.Message));
            }
            catch (System.Exception ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndExitDirectAccess Exception is  ", ex.Message);
                throw new FaultException(ex.Message);
            }
        }

        /// <summary>
        /// End and retrieve results of InitDirectAccess operation.
        /// </summary>
        /// <param name="asyncResult">Context of the asynchronous InitDirectAccess request.</param>
        /// <exception cref="FdiAlreadyLockedException">If some attributes were requested and could not be the locked</exception>
        /// <exception cref="FdiLockRequiredException">If some attributes were requested for a device with FdiDeviceLocking = FDI_DEVICE_OBJECTS. 
        /// It is needed, to make a regular locking of the device.</exception>
        /// <exception cref="FdiInvalidStateException">If a direct access session with the current configuration is already initialized</exception>
        public void EndInitDirectAccess(IAsyncResult asyncResult)
        {
            try
            {
                // The fault reasons below are fixed sentences, so the client never sees the
                // handler's own message text for these cases.
                DeviceModelHandler.EndInitDirectAccess(asyncResult);
            }
            catch (InvalidInstanceIdException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndInitDirectAccess Exception is  ", ex.Message);
                throw new FaultException<InvalidInstanceIdException>(ex, new FaultReason("There was no package instance corresponding to the instance ID provided."));
            }
            catch (FdiAlreadyLockedException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndInitDirectAccess Exception is  ", ex.Message);
                throw new FaultException<FdiAlreadyLockedException>(ex, new FaultReason("Client tried to access a service or node already locked by other call(s)"));
            }
            catch (FdiLockRequiredException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndInitDirectAccess Exception is  ", ex.Message);
                // The fixed reason states the rule: a lock has to be obtained before direct access
                // is initialized.
                throw new FaultException<FdiLockRequiredException>(ex, new FaultReason("Lock shall be obtained before initialize direct access."));
            }
            catch (InvalidSessionException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndInitDirectAccess Exception is  ", ex.Message);
                throw new FaultException<InvalidSessionException>(ex, new FaultReason("There is no running session with the provided SessionID."));
            }
            catch (FdiInvalidStateException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndInitDirectAccess Exception is  ", ex.Message);
                throw new FaultException<FdiInvalidStateException>(ex, new FaultReason("Client tried an operation or service call that could not be performed in the current system state."));
            }
            catch (uFdiDtmHostException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndInitDirectAccess Exception is  ", ex.Message);
                throw new FaultException<uFdiDtmHostException>(ex, new FaultReason("Unexpected or unrecognized exception occurred in uFdiDtmHost Server application."));
            }
            catch (System.Exception ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndInitDirectAccess Exception is  ", ex.Message);
                throw new FaultException(ex.Message);
            }
        }

        /// <summary>
        /// End and retrieve results of Transfer operation.
        /// </summary>
        /// <param name="asyncResult">Context of the asynchronous Transfer request.</param>
        /// <returns>an array of bytes containing the device's response to the command.</returns>
        /// <exception cref="FdiInvalidStateException">If a direct access session with the current configuration is not initialized 
        /// (InitDirectAccess is not called or ExitDirectAccess is called twice)</exception>
        /// <exception cref="FdiLockRequiredException">If some attributes were requested for a device with FdiDeviceLocking = FDI_DEVICE_OBJECTS</exception>
        public string EndTransfer(IAsyncResult asyncResult)
        {
            try
            {
                // The returned string is the device's reply as the handler produced it. No
                // conversion happens here.
                return DeviceModelHandler.EndTransfer(asyncResult);
            }
            catch (InvalidInstanceIdException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndTransfer Exception is  ", ex.Message);
                throw new FaultException<InvalidInstanceIdException>(ex, new FaultReason("There was no package instance corresponding to the instance ID provided."));
            }
            catch (FdiLockRequiredException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndTransfer Exception is  ", ex.Message);
                throw new FaultException<FdiLockRequiredException>(ex, new FaultReason("Client application tried to access a service or node that must be locked before."));
            }
            catch (ArgumentNullException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndTransfer Exception is  ", ex.Message);
                // A null argument inside the transfer gets a typed ArgumentNullException fault.
                // This is the only place in this class that maps it.
                throw new FaultException<ArgumentNullException>(ex, new FaultReason("Request contained an empty argument or an argument not evaluable."));
            }
            catch (InvalidSessionException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndTransfer Exception is  ", ex.Message);
                throw new FaultException<InvalidSessionException>(ex, new FaultReason("There is no running session with the provided SessionId."));
            }
            catch (FdiInvalidStateException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndTransfer Exception is  ", ex.Message);
                throw new FaultException<FdiInvalidStateException>(ex, new FaultReason("The client application tried to access a service or command that could not be performed in the current system state."));
            }
            catch (uFdiDtmHostException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndTransfer Exception is  ", ex.Message);
                throw new FaultException<uFdiDtmHostException>(ex, new FaultReason("An unexpected or unrecognized error occurred inside uFdiDtmHost server application."));
            }
            catch (System.Exception ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndTransfer Exception is  ", ex.Message);
                throw new FaultException(ex.Message);
            }
        }
        #endregion



        #region PACKAGE API

        /// <summary>
        /// Cancel the edit mode of the package
        /// </summary>
        /// <param name="sessionId"></param>
        /// <param name="instanceId"></param>
        /// <param name="node"></param>
        /// <param name="callback"></param>
        /// <param name="asyncState"></param>
        /// <returns></returns>
        /// <exception cref="FdiInvalidStateException">If a direct access session with the current configuration is already initialized</exception>
        public System.IAsyncResult BeginAbortEditMode(Guid sessionId, string instanceId, NodeSpecifier node, AsyncCallback callback, object asyncState)
        {
            try
            {
                ValidateSession(sessionId);
                // FDI exceptions thrown while the request is made are not typed here. Only the
                // session check yields a typed fault.
                return DeviceModelHandler.BeginAbortEditMode(instanceId, node, callback, asyncState);
            }
            catch (InvalidSessionException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.BeginAbortEditMode Exception  is ", ex.Message);
                throw new FaultException<InvalidSessionException>(ex, new FaultReason(ex.Message));
            }
            catch (System.Exception ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.BeginAbortEditMode Exception  is ", ex.Message);
                // The log keeps only the message, but the client gets the full ToString() text.
                throw new FaultException(ex.ToString());
            }
        }

        /// <summary>
        /// Put the package into edit mode.
        /// </summary>
        /// <param name="sessionId"></param>
        /// <param name="instanceId"></param>
        /// <param name="node"></param>
        /// <param name="context"></param>
        /// <param name="callback"></param>
        /// <param name="asyncState"></param>
        /// <returns></returns>
        /// <exception cref="FdiInvalidStateException">If a direct access session with the current configuration is already initialized</exception>
        public System.IAsyncResult BeginEnterEditMode(Guid sessionId, string instanceId, NodeSpecifier node, string context, AsyncCallback callback, object asyncState)
        {
            try
            {
                ValidateSession(sessionId);
                // context is forwarded unchanged together with the node being put into edit mode.
                return DeviceModelHandler.BeginEnterEditMode(instanceId, node, context, callback, asyncState);
            }
            catch (InvalidSessionException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.BeginEnterEditMode Exception  is ", ex.Message);
                throw new FaultException<InvalidSessionException>(ex, new FaultReason(ex.Message));
            }
            catch (System.Exception ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.BeginEnterEditMode Exception  is ", ex.Message);
                throw new FaultException(ex.ToString());
            }
        }

        /// <summary>
        /// Exit the active edit mode of the Package.
        /// </summary>
        /// <param name="sessionId"></param>
        /// <param name="instanceId"></param>
        /// <param name="node"></param>
        /// <param name="callback"></param>
        /// <param name="asyncState"></param>
        /// <returns></returns>
        /// <exception cref="FdiInvalidStateException">If a direct access session with the current configuration is already initialized</exception>
        public System.IAsyncResult BeginExitEditMode(Guid sessionId, string instanceId, NodeSpecifier node, AsyncCallback callback, object asyncState)
        {
            try
            {
                ValidateSession(sessionId);
                // The node should match the one given when edit mode was entered. That is not
                // checked here.
                return DeviceModelHandler.BeginExitEditMode(instanceId, node, callback, asyncState);
            }
            catch (InvalidSessionException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.BeginExitEditMode Exception  is ", ex.Message);
                throw new FaultException<InvalidSessionException>(ex, new FaultReason(ex.Message));
            }
            catch (System.Exception ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.BeginExitEditMode Exception  is ", ex.Message);
                throw new FaultException(ex.ToString());
            }
        }

        /// <summary>
        /// Release the lock for given node
        /// </summary>
        /// <param name="sessionId"></param>
        /// <param name="instanceId"></param>
        /// <param name="node"></param>
        /// <param name="callback"></param>
        /// <param name="asyncState"></param>
        /// <returns></returns>
        public System.IAsyncResult BeginExitLock(Guid sessionId, string instanceId, NodeSpecifier node, AsyncCallback callback, object asyncState)
        {
            try
            {
                ValidateSession(sessionId);
                // Releasing a lock for an unknown instance yields a typed
                // InvalidInstanceIdException fault.
                return DeviceModelHandler.BeginExitLock(instanceId, node, callback, asyncState);
            }
            catch (InvalidInstanceIdException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.BeginExitLock Exception  is ", ex.ToString());
                throw new FaultException<InvalidInstanceIdException>(ex, new FaultReason("There was no package instance corresponding to the instance ID provided."));
            }
            catch (InvalidSessionException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.BeginExitLock Exception  is ", ex.ToString());
                throw new FaultException<InvalidSessionException>(ex, new FaultReason(ex.Message));
            }
            catch (System.Exception ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.BeginExitLock Exception  is ", ex.ToString());
                throw new FaultException(ex.ToString());
            }
        }

        /// <summary>
        /// Initialize lock for given node
        /// </summary>
        /// <param name="sessionId"></param>
        /// <param name="instanceId"></param>
        /// <param name="node"></param>
        /// <param name="context"></param>
        /// <param name="callback"></param>
        /// <param name="asyncState"></param>
        /// <returns></returns>
        public System.IAsyncResult BeginInitLock(Guid sessionId, string instanceId, NodeSpecifier node, string context, AsyncCallback callback, object asyncState)
        {
            try
            {
                ValidateSession(sessionId);
                // context is forwarded unchanged. Lock conflicts surface only in EndInitLock.
                return DeviceModelHandler.BeginInitLock(instanceId, node, context, callback, asyncState);
            }
            catch (InvalidInstanceIdException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.BeginInitLock Exception  is ", ex.ToString());
                throw new FaultException<InvalidInstanceIdException>(ex, new FaultReason("There was no package instance corresponding to the instance ID provided."));
            }
            catch (InvalidSessionException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.BeginInitLock Exception  is ", ex.ToString());
                throw new FaultException<InvalidSessionException>(ex, new FaultReason(ex.Message));
            }
            catch (System.Exception ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.BeginInitLock Exception  is ", ex.ToString());
                throw new FaultException(ex.ToString());
            }
        }
        /// <summary>
        /// End and retrieve results of BeginAbortEditMode operation
        /// </summary>
        /// <param name="asyncResult"></param>
        /// <returns></returns>
        public void EndAbortEditMode(IAsyncResult asyncResult)
        {
            try
            {
                // Only uFdiDtmHostException keeps its type. FDI errors from the handler arrive as
                // untyped fault text.
                DeviceModelHandler.EndAbortEditMode(asyncResult);
            }
            catch (uFdiDtmHostException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndAbortEditMode Exception  is ", ex.Message);
                throw new FaultException<uFdiDtmHostException>(ex, new FaultReason(ex.Message));
            }
            catch (System.Exception ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndAbortEditMode Exception  is ", ex.Message);
                throw new FaultException(ex.ToString());
            }
        }

        /// <summary>
        /// End and retrieve results of BeginEnterEditMode operation
        /// </summary>
        /// <param name="asyncResult"></param>
        public void EndEnterEditMode(IAsyncResult asyncResult)
        {
            try
            {
                DeviceModelHandler.EndEnterEditMode(asyncResult);
            }
            catch (uFdiDtmHostException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndEnterEditMode Exception  is ", ex.Message);
                // No FaultReason is given here, unlike EndAbortEditMode and EndExitEditMode, so
                // the library's default reason text is used.
                throw new FaultException<uFdiDtmHostException>(ex);
            }
            catch (System.Exception ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndEnterEditMode Exception  is ", ex.Message);
                throw new FaultException(ex.ToString());
            }
        }

        /// <summary>
        /// End and retrieve results of EndExitEditMode operation
        /// </summary>
        /// <param name="asyncResult"></param>
        public void EndExitEditMode(IAsyncResult asyncResult)
        {
            try
            {
                // The fault mapping is the same as in EndAbortEditMode.
                DeviceModelHandler.EndExitEditMode(asyncResult);
            }
            catch (uFdiDtmHostException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndExitEditMode Exception  is ", ex.Message);
                throw new FaultException<uFdiDtmHostException>(ex, new FaultReason(ex.Message));
            }
            catch (System.Exception ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndExitEditMode Exception  is ", ex.Message);
                throw new FaultException(ex.ToString());
            }
        }


        /// <summary>
        /// Release the lock for given node
        /// </summary>
        /// <param name="asyncResult"></param>
        /// <exception cref="FdiInvalidStateException">If the device is currently not locked by this session (and no error should be returned)</exception>
        /// <exception cref="InvalidInstanceIdException">Package instance coresponding to <paramref>instanceId</paramref> doesn not exist in the session</exception>
        public void EndExitLock(IAsyncResult asyncResult)
        {
            try
            {
                // Per the docs above, releasing a lock this session does not hold raises
                // FdiInvalidStateException, which keeps its own fault type.
                DeviceModelHandler.EndExitLock(asyncResult);
            }
            catch (InvalidInstanceIdException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndExitLock Exception is is ", ex.ToString());
                // The reasons in the lock End methods carry ToString(), stack trace included.
                throw new FaultException<InvalidInstanceIdException>(ex, new FaultReason(ex.ToString()));
            }
            catch (FdiInvalidStateException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndExitLock Exception is is ", ex.ToString());
                throw new FaultException<FdiInvalidStateException>(ex, new FaultReason(ex.ToString()));
            }
            catch (uFdiDtmHostException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndExitLock Exception is is ", ex.ToString());
                throw new FaultException<uFdiDtmHostException>(ex, new FaultReason(ex.ToString()));
            }
            catch (System.Exception ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndExitLock Exception is is ", ex.ToString());
                throw new FaultException(ex.ToString());
            }
        }

        /// <summary>
        /// End Initialize lock for given node
        /// </summary>
        /// <param name="asyncResult"></param>
        /// <exception cref="InvalidInstanceIdException">Package instance coresponding to <paramref>instanceId</paramref> doesn not exist in the session</exception>
        /// <exception cref="FdiAlreadyLockedException">Client tried to access a service or node already locked by other call(s)</exception>
        /// <exception cref="FdiInvalidStateException">The device is currently not locked by this session. Error should be returned.. Client tried an operation or service call that could not be performed in current system state</exception>
        /// <exception cref="FdiNotSupportedException">Client tried an operation or service call that could not be performed in current system state</exception>
        public void EndInitLock(IAsyncResult asyncResult)
        {
            try
            {
                // FdiNotSupportedException is checked first, for devices that do not support
                // locking.
                DeviceModelHandler.EndInitLock(asyncResult);
            }
            catch (FdiNotSupportedException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndInitLock Exception is is ", ex.ToString());
                throw new FaultException<FdiNotSupportedException>(ex, new FaultReason(ex.ToString()));
            }
            catch (InvalidInstanceIdException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndInitLock Exception is is ", ex.ToString());
                throw new FaultException<InvalidInstanceIdException>(ex, new FaultReason(ex.ToString()));
            }
            catch (FdiAlreadyLockedException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndInitLock Exception is is ", ex.ToString());
                // Another caller already holding the lock is reported with its own fault type, so
                // clients can retry or give up.
                throw new FaultException<FdiAlreadyLockedException>(ex, new FaultReason(ex.ToString()));
            }
            catch (FdiInvalidStateException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndInitLock Exception is is ", ex.ToString());
                throw new FaultException<FdiInvalidStateException>(ex, new FaultReason(ex.ToString()));
            }
            catch (uFdiDtmHostException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndInitLock Exception is is ", ex.ToString());
                throw new FaultException<uFdiDtmHostException>(ex, new FaultReason(ex.ToString()));
            }
            catch (System.Exception ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndInitLock Exception is is ", ex.ToString());
                throw new FaultException(ex.ToString());
            }
        }


        /// <summary>
        /// Asynchronous EnableCommunication request. 
        /// </summary>
        /// <param name="sessionId">The session's Id</param>
        /// <param name="instanceId">The package instance Id.</param>
        /// <param name="callback">Asynchronous request callback</param>
        /// <param name="asyncState">Context</param>
        public System.IAsyncResult BeginEnableCommunication(Guid sessionId, string instanceId, AsyncCallback callback, object asyncState)
        {
            try
            {
                ValidateSession(sessionId);
                // Enabling communication is asynchronous. The bool result comes from
                // EndEnableCommunication.
                return DeviceModelHandler.BeginEnableCommunication(instanceId, callback, asyncState);
            }
            catch (InvalidSessionException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.BeginEnableCommunication Failed Exception is  ", ex.ToString());
                throw new FaultException<InvalidSessionException>(ex, new FaultReason(ex.Message));
            }
            catch (InvalidInstanceIdException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.BeginEnableCommunication Failed Exception is  ", ex.ToString());
                // An unknown instance id is already detected while the request is made, and gets a
                // typed fault.
                throw new FaultException<InvalidInstanceIdException>(ex, new FaultReason(ex.Message));
            }
            catch (Exception ex)
            {
                Logger.LogError("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.BeginEnableCommunication", ex.ToString());
                throw new FaultException(ex.Message);
            }
        }
        /// <summary>
        /// End and retrieve results of EnableCommunication operation
        /// </summary>
        /// <param name="asyncResult"></param>
        /// <returns></returns>
        /// <exception cref="EnableCommunicationException">DtmService returns failure code as Enabling communication was not successfull.</exception>
        public bool EndEnableCommunication(IAsyncResult asyncResult)
        {
            try
            {
                // The bool is returned as the handler gives it. Failures it reports by exception
                // become EnableCommunicationException faults.
                return DeviceModelHandler.EndEnableCommunication(asyncResult);
            }
            catch (EnableCommunicationException ex)
            {
                // Logged at error level rather than fatal, unlike the instance-id case below.
                Logger.LogError("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndEnableCommunication", ex.ToString());
                throw new FaultException<EnableCommunicationException>(ex, new FaultReason(ex.Message));
            }
            catch (InvalidInstanceIdException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndEnableCommunication Failed. Exception is  ", ex.ToString());
                throw new FaultException<InvalidInstanceIdException>(ex, new FaultReason(ex.Message));
            }
            catch (Exception ex)
            {
                Logger.LogError("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndEnableCommunication", ex.ToString());
                throw new FaultException(ex.Message);
            }
        }
        /// <summary>
        /// Asynchronous DisableCommunication request. 
        /// </summary>
        /// <param name="sessionId">The session's Id</param>
        /// <param name="instanceId">The package instance Id.</param>
        /// <param name="disableReason">An enum value to specify the disabling reason.</param>
        /// <param name="callback">Asynchronous request callback</param>
        /// <param name="asyncState">Context</param>
        public System.IAsyncResult BeginDisableCommunication(Guid sessionId, string instanceId, DisableReason disableReason, AsyncCallback callback, object asyncState)
        {
            try
            {
                ValidateSession(sessionId);
                // disableReason is forwarded unchanged. The handler decides what each reason
                // implies.
                return DeviceModelHandler.BeginDisableCommunication(instanceId, disableReason, callback, asyncState);
            }
            catch (InvalidSessionException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.BeginDisableCommunication Failed Exception is  ", ex.ToString());
                throw new FaultException<InvalidSessionException>(ex, new FaultReason(ex.Message));
            }
            catch (InvalidInstanceIdException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.BeginDisableCommunication Failed Exception is  ", ex.ToString());
                throw new FaultException<InvalidInstanceIdException>(ex, new FaultReason(ex.Message));
            }
            catch (Exception ex)
            {
                Logger.LogError("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.BeginDisableCommunication", ex.ToString());
                throw new FaultException(ex.Message);
            }
        }
        /// <summary>
        /// End and retrieve results of DisableCommunication operation
        /// </summary>
        /// <param name="asyncResult"></param>
        public bool EndDisableCommunication(IAsyncResult asyncResult)
        {
            try
            {
                return DeviceModelHandler.EndDisableCommunication(asyncResult);
            }
            catch (InvalidInstanceIdException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndDisableCommunication Failed. Exception is  ", ex.ToString());
                // No FaultReason is given, so the client sees the library's default reason text
                // for an unknown instance.
                throw new FaultException<InvalidInstanceIdException>(ex);
            }
            catch (Exception ex)
            {
                Logger.LogError("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndDisableCommunication", ex.ToString());
                throw new FaultException(ex.Message);
            }
        }

        /// <summary>
        /// Check that physical device and expected device type matches
        /// </summary>
        /// <param name="sessionId">Unique request Id</param>
        /// <param name="instanceId">Package instance Id</param>
        /// <param name="callback"></param>
        /// <param name="asyncState"></param>
        /// <returns></returns>
        public System.IAsyncResult BeginValidateDeviceType(Guid sessionId, string instanceId, AsyncCallback callback, object asyncState)
        {
            try
            {
                ValidateSession(sessionId);
                // Only the instance id is needed. The handler compares the connected device with
                // the expected type.
                return DeviceModelHandler.BeginValidateDeviceType(instanceId, callback, asyncState);
            }
            catch (InvalidSessionException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.BeginValidateDeviceType Failed Exception is  ", ex.ToString());
                throw new FaultException<InvalidSessionException>(ex, new FaultReason(ex.Message));
            }
            catch (Exception ex)
            {
                Logger.LogError("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.BeginValidateDeviceType", ex.ToString());
                throw new FaultException(ex.Message);
            }
        }

        /// <summary>
        /// Check that physical device and expected device type matches
        /// </summary>
        /// <param name="asyncResult"></param>
        /// <returns>Expected DeviceTypeId</returns>
        public string EndValidateDeviceType(IAsyncResult asyncResult)
        {
            try
            {
                // The returned string is the expected DeviceTypeId, per the docs above. A mismatch
                // is reported by the handler through an FdiException fault.
                return DeviceModelHandler.EndValidateDeviceType(asyncResult);
            }
            catch (InvalidInstanceIdException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndValidateDeviceType Failed Exception is  ", ex.ToString());
                throw new FaultException<InvalidInstanceIdException>(ex, new FaultReason(ex.Message));
            }
            catch (FdiException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndValidateDeviceType Exception is ", ex.Message);
                // The log keeps only the message here, while the instance-id case above logs
                // ToString().
                throw new FaultException<FdiException>(ex, new FaultReason(ex.Message));
            }
            catch (Exception ex)
            {
                Logger.LogError("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndValidateDeviceType", ex.ToString());
                throw new FaultException(ex.Message);
            }
        }
        #endregion



        #region 2.0 DTM ONLY

        /// <summary>
        /// Asynchronous request to load package with individual description (recent DeviceTypeResourceDescription) saved in the memory.
        /// </summary>
        /// <remarks>
        /// On return, call "PollRequestStatus" with that FDISessionManager.PACKAGE_INSTANCE_SERVICE to check the service 
        /// progression and to get final result.
        /// </remarks>
        /// <param name="sessionId">The session's Id</param>
        /// <param name="loadPackageInfo"> Contains input data for the LoadPackageInstance</param>
        /// <param name="callback">Asynchronous request callback</param>
        /// <param name="asyncState">Context</param>
        /// <returns>Asynchronous call status information.</returns>
        public IAsyncResult BeginLoadPackageInstance(Guid sessionId, LoadPackageInfo loadPackageInfo, AsyncCallback callback, object asyncState)
        {
            try
            {
                // The session is checked before the callback relay is built. An invalid session
                // never reaches the handler.
                ValidateSession(sessionId);
                // A new relay is made per load request, so each loaded instance calls back through
                // the channel of the client that loaded it.
                PackageInstanceCallbackService packageInstanceCallback = new PackageInstanceCallbackService();
                // OperationContext.Current is bound to the thread of this WCF call and is null on
                // the handler's worker threads. The callback channel therefore has to be captured
                // here, before the handler takes over.
                packageInstanceCallback.DmsServiceCallabck = OperationContext.Current.GetCallbackChannel<IFdiDeviceModelServiceCallback>();
                // The relay is handed to the handler. It is the only route by which transactions
                // and notifications for this instance reach the client.
                return DeviceModelHandler.BeginLoadPackageInstance(loadPackageInfo, packageInstanceCallback, callback, asyncState);
            }
            catch (InvalidSessionException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.BeginLoadPackageInstance Exception  is ", ex.Message);
                throw new FaultException<InvalidSessionException>(ex, new FaultReason(ex.Message));
            }
            catch (Exception ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.BeginLoadPackageInstance", ex.Message);
                // Every non-session failure, including a failed callback-channel lookup on a
                // non-duplex channel, reaches the client as LoadPackageFailedException.
                throw new FaultException<LoadPackageFailedException>(new LoadPackageFailedException(ex.ToString()));
            }
        }

        /// <summary>
        /// End and retrieve results of LoadPackageInstance operation.
        /// </summary>
        /// <param name="asyncResult">Context of the asynchronous LoadPackageInstance request.</param>
        /// <exception cref="LoadPackageFailedException">If an error occured in the DTM Server</exception>
        /// <exception cref="InvalidDeviceTypeException">If correct device description matching given device cannot be found/located</exception>
        /// <exception cref="InvalidLicenseException">If authorization to allow LoadPackageInstance request with the provided parameters is missing</exception>
        public PackageInstanceInfo EndLoadPackageInstance(IAsyncResult asyncResult)
        {
            try
            {
                // The PackageInstanceInfo returned here identifies the loaded instance for all
                // later instance-based calls.
                return DeviceModelHandler.EndLoadPackageInstance(asyncResult);
            }
            catch (LoadPackageFailedException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndLoadPackageInstance Exception is ", ex.Message);
                throw new FaultException<LoadPackageFailedException>(ex, new FaultReason(ex.Message));
            }
            catch (InvalidDeviceTypeException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndLoadPackageInstance Exception is ", ex.Message);
                throw new FaultException<InvalidDeviceTypeException>(ex, new FaultReason(ex.Message));
            }
            catch (InvalidLicenseException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndLoadPackageInstance Exception is ", ex.Message);
                throw new FaultException<InvalidLicenseException>(ex, new FaultReason(ex.Message));
            }
            catch (uFdiDtmHostException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndLoadPackageInstance Exception is ", ex.Message);
                throw new FaultException<uFdiDtmHostException>(ex, new FaultReason(ex.Message));
            }
            // catch any others exception
            catch (Exception ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndLoadPackageInstance Exception is ", ex.Message);
                // Unrecognized failures are wrapped into LoadPackageFailedException with the
                // message as both detail text and reason.
                throw new FaultException<LoadPackageFailedException>(new LoadPackageFailedException(ex.Message), ex.Message);
            }
        }

        /// <summary>
        /// Asynchronous request to unload package and clean up session.
        /// </summary>
        /// <remarks>
        /// On return, call "PollRequestStatus" with that FDISessionManager.PACKAGE_INSTANCE_SERVICE 
        /// to check the service progression and to get final result.
        /// </remarks>
        /// <param name="sessionId">The session's Id</param>
        /// <param name="packageId">The package instance Id. To unload all package instances use FdiConstants.GLOBAL_PACKAGE_ID.</param>
        /// <param name="callback">Asynchronous request callback</param>
        /// <param name="asyncState">Context</param>
        /// <returns>Asynchronous call status.</returns>
        public IAsyncResult BeginUnloadPackageInstance(Guid sessionId, string packageId, AsyncCallback callback, object asyncState)
        {
            try
            {
                ValidateSession(sessionId);
                // packageId is forwarded as given. The docs above name the value that unloads all
                // instances.
                return DeviceModelHandler.BeginUnloadPackageInstance(packageId, callback, asyncState);
            }
            catch (InvalidSessionException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.BeginUnloadPackageInstance Exception  is ", ex.Message);
                throw new FaultException<InvalidSessionException>(ex, new FaultReason(ex.Message));
            }
            catch (Exception ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.BeginUnloadPackageInstance", ex.Message);
                // Every non-session failure is wrapped into UnloadPackageFailedException with the
                // full exception text.
                throw new FaultException<UnloadPackageFailedException>(new UnloadPackageFailedException(ex.ToString()));
            }
        }

        /// <summary>
        /// End and retrieve results of UnloadPackageInstance operation.
        /// </summary>
        /// <param name="asyncResult">Context of the asynchronous UnloadPackageInstance request.</param>
        /// <exception cref="UnloadPackageFailedException">If an error occured during unloading and could not be otherwise specified.</exception>
        public void EndUnloadPackageInstance(IAsyncResult asyncResult)
        {
            try
            {
                // Nothing is returned. Success is only the absence of a fault.
                DeviceModelHandler.EndUnloadPackageInstance(asyncResult);
            }
            catch (UnloadPackageFailedException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndUnloadPackageInstance Exception is ", ex.Message);
                throw new FaultException<UnloadPackageFailedException>(ex, new FaultReason(ex.Message));
            }
            catch (uFdiDtmHostException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndUnloadPackageInstance Exception is ", ex.Message);
                throw new FaultException<uFdiDtmHostException>(ex, new FaultReason(ex.Message));
            }
            catch (Exception ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndUnloadPackageInstance Exception is ", ex.Message);
                throw new FaultException(ex.Message);
            }
        }

        #region Property

        /// <summary>
        /// Sets Tracelevel.
        /// </summary>
        public TraceEventTypes Tracelevel
        {
            set
            {
                // There is no try block. After Dispose the handler is null, and this throws
                // NullReferenceException straight to the caller instead of a fault.
                DeviceModelHandler.Tracelevel = value;
            }
        }

        #endregion


        /// <summary>
        /// Get the Device variants of package instance asynchronous request. 
        /// </summary>
        /// <remarks>
        /// Call "PollRequestStatus" with that FDISessionManager.PACKAGE_INSTANCE_SERVICE to check the service 
        /// progression and to get final result.
        /// Note that the end method in the UFDISessionManager is different to the one in FdiDeviceModelServiceDispatch. 
        /// </remarks>
        /// <param name="sessionId">The session's Id</param>
        /// <param name="loadPackageInfo">Contains input data for the package whose variants are requested.</param>
        /// <param name="callback">Asynchronous request callback</param>
        /// <param name="asyncState">Context</param>
        /// <returns>Asynchronous call status information.</returns>
        public IAsyncResult BeginGetDeviceVariants(Guid sessionId, LoadPackageInfo loadPackageInfo, AsyncCallback callback, object asyncState)
        {
            try
            {
                // There is no catch for InvalidSessionException in this method, so a failed
                // session check arrives as an untyped fault with its message.
                ValidateSession(sessionId);
                return DeviceModelHandler.BeginGetDeviceVariants(loadPackageInfo, callback, asyncState);
            }
            catch (GetDeviceVariantException ex)
            {
                // GetDeviceVariantException keeps its fault type even when it is thrown while the
                // request is made.
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.BeginGetDeviceVariants Exception  is ", ex.Message);
                throw new FaultException<GetDeviceVariantException>(ex, new FaultReason(ex.Message));
            }
            //catch any others exception
            catch (Exception ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.BeginGetDeviceVariants Failed. Exception is ",
                  ex.Message);
                throw new FaultException(ex.Message);
            }
        }

        /// <summary>
        /// End and retrieve results of EndGetDeviceVariants operation.
        /// </summary>
        /// <param name="asyncResult">Context of the asynchronous GetDeviceVariants request.</param>
        public ComponentFolder EndGetDeviceVariants(IAsyncResult asyncResult)
        {
            try
            {
                // The returned ComponentFolder holds the variants. Nothing is loaded by this call.
                return DeviceModelHandler.EndGetDeviceVariants(asyncResult);
            }
            catch (GetDeviceVariantException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndGetDeviceVariants Exception is ", ex.Message);
                throw new FaultException<GetDeviceVariantException>(ex, new FaultReason(ex.Message));
            }
            catch (uFdiDtmHostException ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndGetDeviceVariants Exception is ", ex.Message);
                throw new FaultException<uFdiDtmHostException>(ex, new FaultReason(ex.Message));
            }
            //catch any others exception
            catch (Exception ex)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService.EndGetDeviceVariants Exception is ", ex.Message);
                // Unrecognized failures reach the client typed as LoadPackageFailedException, the
                // same type used for package loading.
                throw new FaultException<LoadPackageFailedException>(new LoadPackageFailedException(ex.Message), ex.Message);
            }
        }

        #endregion

        #endregion

        #region Private

        /// <summary>
        /// Check if the session item is valid, otherwise return an exception
        /// </summary>
        /// <param name="sessionId"></param>
        private void ValidateSession(Guid sessionId)
        {
            // This only checks that the id is registered with the server's session manager. It
            // does not refresh the session's active time. Before the server is initialized,
            // GetSessionManager returns null, and the resulting exception ends up in each caller's
            // generic catch.
            if (UFdiDtmHostServer.GetSessionManager().GetSession(sessionId) == null)
            {
                Logger.LogFatal("uFdiDtm.Host.DeviceModelService.FdiDeviceModelService::ValidateSession: No session has been started for this client Session id is ", sessionId.ToString());
                // Every caller catches this type and turns it into a typed fault. Changing the
                // exception type would route invalid sessions into the generic catches.
                throw new InvalidSessionException("No session has been started for this client");
            }
        }

        #endregion

        #region IDispose Pattern

        /// <summary>
        /// Releases the device model handler.
        /// </summary>
        public void Dispose()
        {
            // WCF calls Dispose when the per-session instance is released, so this runs once per
            // client channel.
            Dispose(true);
        }

        /// <summary>
        /// Releases the device model handler and trims the process working set.
        /// </summary>
        /// <param name="disposing"></param>
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The null check goes through the locked property, so a second Dispose call finds
                // null and only repeats the collection and trim below.
                if (DeviceModelHandler != null)
                {
                    // Disposing the handler ends this session's operations. Any call still in
                    // flight afterwards sees a null handler.
                    _DeviceModelHandler.Dispose();
                    // Cleared so that later calls fail on the null check path instead of using a
                    // disposed handler.
                    _DeviceModelHandler = null;
                }

                // A full collection, followed by waiting for finalizers, lets objects released by
                // the handler be reclaimed before the working set is trimmed.
                System.GC.Collect();
                // The trim below affects the whole process, every session included, not just this
                // instance. Passing -1 for both sizes asks Windows to remove as many pages as
                // possible, and they are faulted back in on next use. The return value is ignored.
                System.GC.WaitForPendingFinalizers();

                //Force memory to be freed
                SetProcessWorkingSetSize(GetCurrentProcess(), -1, -1);
            }
        }

        /// <summary>
        /// SetProcessWorkingSetSize takes SIZE_T sizes; -1 for both is the documented request to
        /// empty the working set.
        /// </summary>
        [DllImport("KERNEL32.DLL", EntryPoint = "SetProcessWorkingSetSize", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool SetProcessWorkingSetSize(IntPtr pProcess,
                                                        int dwMinimumWorkingSetSize, int dwMaximumWorkingSetSize);

        /// <summary>
        /// The handle returned is a pseudo-handle for the current process. It never needs closing.
        /// </summary>
        [DllImport("KERNEL32.DLL", EntryPoint = "GetCurrentProcess", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr GetCurrentProcess();

        #endregion
    }
}
