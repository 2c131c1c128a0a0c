using System;
using System.Collections.Generic;
using System.ServiceModel;
using uFDI.Infrastructure;
using uFDI.Infrastructure.Datatypes;
using uFDI.Infrastructure.DeviceAccess;
using uFdiDtm.DataContracts;
using uFdiDtm.DataContracts.ActionManagement;
using uFdiDtm.DataContracts.Catalog;
using uFdiDtm.DataContracts.Communication;
using uFdiDtm.DataContracts.Exceptions;
using uFdiDtm.DataContracts.PackageInstanceManagement;
using uFdiDtm.DataContracts.UpDownload;

namespace uFdiDtm.Interfaces
{
    /// <summary>
    /// The device model services of uFdiDtm.Server: package catalog, package instances and their device model.
    /// </summary>
    /// <remarks>
    /// Mono's duplex channel hands replies to the requests in the order they were sent, so a client keeps one
    /// two-way call at a time on a channel; the Cancel* and Send*Response calls that continue or end a pending
    /// Begin* are one-way for that, and go through a second channel of the session: Mono's session channel takes
    /// no message while a call on it waits.
    /// </remarks>
    [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(IFdiDeviceModelServiceCallback))]
    public interface IFdiDeviceModelService
    {
        /// <summary>
        /// The session id is the Guid that ISessionService.Register hands out. No FaultContract is
        /// listed, so no typed fault can come back from this call.
        /// </summary>
        [OperationContract]
        void Initialize(Guid sessionId);

        /// <summary>
        /// DeviceModelHandler.BeginBrowse takes the same arguments without the session id.
        /// transactionId is the Guid that CancelBrowse must pass to stop this browse while it is
        /// pending.
        /// </summary>
        [FaultContract(typeof(InvalidSessionException))]
        [FaultContract(typeof(FdiInvalidNodeException))]
        [FaultContract(typeof(FdiUnexpectedErrorException))]
        [FaultContract(typeof(FdiException))]
        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginBrowse(Guid sessionId, string instanceId, EditContextReference editContext, NodeSpecifier nodeToBrowse, Guid transactionId, AsyncCallback callback, object asyncState);
        /// <summary>
        /// Waits for the browse to finish and rethrows its fault. It takes the IAsyncResult that
        /// BeginBrowse returned.
        /// </summary>
        uDTMList<BrowseResult> EndBrowse(IAsyncResult asyncResult);

        /// <summary>
        /// Subscribe, Unsubscribe and DeleteSubscription name a subscription by SubscriptionId, and
        /// OnDataChangeCallback reports values under one. This call creates the subscription in an
        /// edit context with the requested update rate.
        /// </summary>
        [FaultContract(typeof(InvalidSessionException))]
        [FaultContract(typeof(FdiMaxAgeInvalidException))]
        [FaultContract(typeof(FdiUnexpectedErrorException))]
        [FaultContract(typeof(FdiException))]
        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginCreateSubscription(Guid sessionId, string instanceId, EditContextReference editContext, uint requestedUpdateRate, AsyncCallback callback, object asyncState);
        SubscriptionData EndCreateSubscription(IAsyncResult asyncResult);

        /// <summary>
        /// Ends a subscription of the instance. EndDeleteSubscription returns nothing but still
        /// rethrows a fault of the work.
        /// </summary>
        [FaultContract(typeof(InvalidSessionException))]
        [FaultContract(typeof(FdiUnexpectedErrorException))]
        [FaultContract(typeof(FdiInvalidSubscriptionIdException))]
        [FaultContract(typeof(FdiException))]
        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginDeleteSubscription(Guid sessionId, string instanceId, SubscriptionId subscriptionId, AsyncCallback callback, object asyncState);
        void EndDeleteSubscription(IAsyncResult asyncResult);

        /// <summary>
        /// invokeActionId serves as the transaction id of the method run, so CancelInvokeAction and
        /// SendActionResponse for this method must pass the same Guid. In the handler, any failure
        /// that is not an FdiException comes back as FdiException, with the node path at the start
        /// of its message.
        /// </summary>
        [FaultContract(typeof(InvalidSessionException))]
        [FaultContract(typeof(FdiLockRequiredException))]
        [FaultContract(typeof(FdiAlreadyLockedException))]
        [FaultContract(typeof(FdiUnexpectedErrorException))]
        [FaultContract(typeof(FdiException))]
        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginInvokeAction(Guid sessionId, string instanceId, EditContextReference editContext, Guid invokeActionId, NodeSpecifier node, AsyncCallback callback, object asyncState);
        /// <summary>
        /// The DataValue is what the device model's Invoke returned for the method.
        /// </summary>
        DataValue EndInvokeAction(IAsyncResult asyncResult);

        /// <summary>
        /// In the handler, a null or empty attributesToRead faults with FdiNothingToDoException
        /// before any device traffic. Otherwise each ReadSpecifier yields one ReadResult, in the
        /// same order. transactionId is the Guid that CancelRead must name.
        /// </summary>
        [FaultContract(typeof(InvalidSessionException))]
        [FaultContract(typeof(FdiNothingToDoException))]
        [FaultContract(typeof(FdiMaxAgeInvalidException))]
        [FaultContract(typeof(FdiNotSupportedException))]
        [FaultContract(typeof(FdiTooManyOperationsException))]
        [FaultContract(typeof(FdiException))]
        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginRead(Guid sessionId, string instanceId, EditContextReference editContext, uDTMList<ReadSpecifier> attributesToRead, bool returnInnerErrorInfo, uint maxAge, Guid transactionId, AsyncCallback callback, object asyncState);
        uDTMList<ReadResult> EndRead(IAsyncResult asyncResult);

        /// <summary>
        /// Adds monitored items to an existing subscription. The handler passes subscriptionId and
        /// the list on to the package instance unchanged and returns what it gives back;
        /// returnInnerErrorInfo is not among the values passed on.
        /// </summary>
        [FaultContract(typeof(InvalidSessionException))]
        [FaultContract(typeof(FdiInvalidSubscriptionIdException))]
        [FaultContract(typeof(FdiTooManySubscriptionsException))]
        [FaultContract(typeof(FdiInvalidNodeException))]
        [FaultContract(typeof(FdiUnexpectedErrorException))]
        [FaultContract(typeof(FdiNothingToDoException))]
        [FaultContract(typeof(FdiException))]
        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginSubscribe(Guid sessionId, string instanceId, SubscriptionId subscriptionId, uDTMList<MonitoredItemSpecifier> monitoredItemsToAdd, bool returnInnerErrorInfo, AsyncCallback callback, object asyncState);
        uDTMList<SubscribeResult> EndSubscribe(IAsyncResult asyncResult);

        /// <summary>
        /// Removes monitored items from a subscription, named by the MonitoredItemId values the
        /// client holds; the handler forwards both arguments to the package instance.
        /// </summary>
        [FaultContract(typeof(InvalidSessionException))]
        [FaultContract(typeof(FdiInvalidSubscriptionIdException))]
        [FaultContract(typeof(FdiUnexpectedErrorException))]
        [FaultContract(typeof(FdiInvalidNodeException))]
        [FaultContract(typeof(FdiException))]
        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginUnsubscribe(Guid sessionId, string instanceId, SubscriptionId subscriptionId, uDTMList<MonitoredItemId> monitoredItemIds, AsyncCallback callback, object asyncState);
        uDTMList<UnsubscribeResult> EndUnsubscribe(IAsyncResult asyncResult);

        /// <summary>
        /// In the handler, a null or empty variablesToWrite faults with FdiNothingToDoException.
        /// Each WriteSpecifier yields one WriteResult, in order, through the instance's device
        /// channel. CancelWrite stops the call by transactionId.
        /// </summary>
        [FaultContract(typeof(InvalidSessionException))]
        [FaultContract(typeof(FdiNothingToDoException))]
        [FaultContract(typeof(FdiAlreadyLockedException))]
        [FaultContract(typeof(FdiLockRequiredException))]
        [FaultContract(typeof(FdiTooManyOperationsException))]
        [FaultContract(typeof(FdiUnexpectedErrorException))]
        [FaultContract(typeof(FdiException))]
        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginWrite(Guid sessionId, string instanceId, EditContextReference editContext, uDTMList<WriteSpecifier> variablesToWrite, bool returnInnerErrorInfo, Guid transactionId, AsyncCallback callback, object asyncState);
        uDTMList<WriteResult> EndWrite(IAsyncResult asyncResult);

        /// <summary>
        /// The EditContextReference returned is what Read, Write, CommitEditContext and
        /// CloseEditContext take later. parentEditContext selects the online or offline parameters
        /// or another edit context as the parent.
        /// </summary>
        [FaultContract(typeof(InvalidSessionException))]
        [FaultContract(typeof(FdiUnexpectedErrorException))]
        [FaultContract(typeof(FdiException))]
        [FaultContract(typeof(EnableCommunicationException))]
        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginCreateEditContext(Guid sessionId, string instanceId, EditContextReference parentEditContext, AsyncCallback callback, object asyncState);
        EditContextReference EndCreateEditContext(IAsyncResult asyncResult);

        /// <summary>
        /// Closing needs no device traffic in the handler; EndCloseEditContext only reports a
        /// fault.
        /// </summary>
        [FaultContract(typeof(InvalidSessionException))]
        [FaultContract(typeof(FdiUnexpectedErrorException))]
        [FaultContract(typeof(FdiException))]
        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginCloseEditContext(Guid sessionId, string instanceId, EditContextReference editContext, AsyncCallback callback, object asyncState);
        void EndCloseEditContext(IAsyncResult asyncResult);

        /// <summary>
        /// UploadResult has ResultCode Good when no parameter failed, and otherwise Bad, with one
        /// FailedParameter for each node whose read threw.
        /// </summary>
        [FaultContract(typeof(InvalidSessionException))]
        [FaultContract(typeof(FdiLockRequiredException))]
        [FaultContract(typeof(FdiAlreadyLockedException))]
        [FaultContract(typeof(FdiUnexpectedErrorException))]
        [FaultContract(typeof(FdiException))]
        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginUpload(Guid sessionId, string instanceId, EditContextReference editContext, AsyncCallback callback, object asyncState);
        UploadResult EndUpload(IAsyncResult asyncResult);

        /// <summary>
        /// Before anything is written, the server waits for the client's choice in a dialog, which
        /// SendUpDownloadDialogResponse delivers. A choice other than the first button yields
        /// ResultCode OperationCancelled, and nothing is written.
        /// </summary>
        [FaultContract(typeof(InvalidSessionException))]
        [FaultContract(typeof(FdiLockRequiredException))]
        [FaultContract(typeof(FdiAlreadyLockedException))]
        [FaultContract(typeof(FdiUnexpectedErrorException))]
        [FaultContract(typeof(FdiException))]
        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginDownload(Guid sessionId, string instanceId, EditContextReference editContext, AsyncCallback callback, object asyncState);
        DownloadResult EndDownload(IAsyncResult asyncResult);

        /// <summary>
        /// Drops only the cached device values of the instance and talks to no device.
        /// </summary>
        [FaultContract(typeof(InvalidSessionException))]
        [FaultContract(typeof(FdiUnexpectedErrorException))]
        [FaultContract(typeof(FdiException))]
        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginInvalidateDeviceParameters(Guid sessionId, string instanceId, AsyncCallback callback, object asyncState);
        void EndInvalidateDeviceParameters(IAsyncResult asyncResult);

        /// <summary>
        /// applyChanges false discards the context's changes. The CommitResult is Good when no
        /// parameter failed, and otherwise Bad with the failed parameters.
        /// </summary>
        [FaultContract(typeof(InvalidSessionException))]
        [FaultContract(typeof(FdiUnexpectedErrorException))]
        [FaultContract(typeof(FdiException))]
        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginCommitEditContext(Guid sessionId, string instanceId, EditContextReference editContext, bool applyChanges, AsyncCallback callback, object asyncState);
        CommitResult EndCommitEditContext(IAsyncResult asyncResult);

        /// <summary>
        /// Lists the name and description of each template the instance's package carries; no
        /// device traffic is involved.
        /// </summary>
        [FaultContract(typeof(InvalidSessionException))]
        [FaultContract(typeof(FdiLockRequiredException))]
        [FaultContract(typeof(FdiAlreadyLockedException))]
        [FaultContract(typeof(FdiUnexpectedErrorException))]
        [FaultContract(typeof(FdiException))]
        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginGetListOfTemplates(Guid sessionId, string instanceId, AsyncCallback callback, object asyncState);
        IEnumerable<Template> EndGetListOfTemplates(IAsyncResult asyncResult);

        /// <summary>
        /// templateName is one of the names EndGetListOfTemplates returned; the handler applies it
        /// to the offline dataset.
        /// </summary>
        [FaultContract(typeof(InvalidSessionException))]
        [FaultContract(typeof(FdiUnexpectedErrorException))]
        [FaultContract(typeof(FdiLockRequiredException))]
        [FaultContract(typeof(FdiAlreadyLockedException))]
        [FaultContract(typeof(FdiException))]
        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginApplyValuesOfTemplate(Guid sessionId, string instanceId, string templateName, AsyncCallback callback, object asyncState);
        void EndApplyValuesOfTemplate(IAsyncResult asyncResult);

        /// <summary>
        /// CancelBrowse, CancelInvokeAction, CancelRead, CancelWrite and Cancel all reach the same
        /// handler call, keyed by instance id and transaction id only. No session id is sent, so an
        /// instance loaded through another channel of the client can be found too.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void CancelBrowse(string instanceId, Guid transactionId);

        [OperationContract(IsOneWay = true)]
        void CancelInvokeAction(string instanceId, Guid transactionId);

        [OperationContract(IsOneWay = true)]
        void CancelRead(string instanceId, Guid transactionId);

        [OperationContract(IsOneWay = true)]
        void CancelWrite(string instanceId, Guid transactionId);

        /// <summary>
        /// transactionId must be the invokeActionId of the BeginInvokeAction whose method waits for
        /// this answer.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void SendActionResponse(Guid sessionId, string instanceId, Guid transactionId, ActionResponseInfo response);

        /// <summary>
        /// transactionId names the waiting up/download work. The DialogResponse carries the
        /// client's choice in the dialog that OnHandleUpDownloadDialogRequestCallback raised.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void SendUpDownloadDialogResponse(Guid sessionId, string instanceId, Guid transactionId, DialogResponse response);

        /// <summary>
        /// In the handler, a null filter, or one whose Names is null or empty, returns every
        /// variable of the model. Values are read as text from editContext, or from the offline
        /// parameters when editContext is null.
        /// </summary>
        [FaultContract(typeof(InvalidSessionException))]
        [FaultContract(typeof(FdiUnexpectedErrorException))]
        [FaultContract(typeof(FdiException))]
        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginGetParameter(Guid sessionId, string instanceId, EditContextReference editContext, ParameterFilter paramFilter, AsyncCallback callback, object asyncState);
        IEnumerable<FdiParameter> EndGetParameter(IAsyncResult asyncResult);

        /// <summary>
        /// Each FdiParameter is written into the offline parameters at node path "/" plus its Name;
        /// for example, Name "Tag" goes to "/Tag". One SetParameterResult comes back per input. A
        /// null list faults with FdiNothingToDoException; an empty list gives an empty result.
        /// </summary>
        [FaultContract(typeof(InvalidSessionException))]
        [FaultContract(typeof(FdiUnexpectedErrorException))]
        [FaultContract(typeof(FdiException))]
        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginSetParameter(Guid sessionId, string instanceId, IEnumerable<FdiParameter> parameters, AsyncCallback callback, object asyncState);
        IEnumerable<SetParameterResult> EndSetParameter(IAsyncResult asyncResult);

        /// <summary>
        /// Cancels whatever work of the instance waits under transactionId. Because the call is
        /// one-way, no fault reaches the client, for example when the id is unknown.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void Cancel(string instanceId, Guid transactionId);

        /// <summary>
        /// A null or empty pkgRepositoryPath means the Packages folder beside the server
        /// executable.
        /// </summary>
        [FaultContract(typeof(InvalidSessionException))]
        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginGetCatalogs(Guid sessionId, string pkgRepositoryPath, AsyncCallback callback, object asyncState);
        IEnumerable<CatalogItem> EndGetCatalogs(IAsyncResult asyncResult);

        /// <summary>
        /// A synchronous call that yields null when the repository has no package with packageId.
        /// </summary>
        [FaultContract(typeof(InvalidSessionException))]
        [FaultContract(typeof(InvalidInstanceIdException))]
        [OperationContract]
        CatalogItem GetCatalog(Guid sessionId, string packageId, string pkgRepositoryPath);

        /// <summary>
        /// The handler skips the repository lookup for a null packageId and passes no package to
        /// GetUip, so uuid alone selects the UIP. A UIP it cannot find faults with
        /// InvalidInstanceIdException.
        /// </summary>
        [FaultContract(typeof(InvalidSessionException))]
        [FaultContract(typeof(InvalidInstanceIdException))]
        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginGetUipStream(Guid sessionId, Guid uuid, string packageId, string pkgRepositoryPath, AsyncCallback callback, object asyncObject);
        UipDownloadResult EndGetUipStream(IAsyncResult asyncResult);

        /// <summary>
        /// The Guid returned is what BeginGetUipStream takes as uuid. errorMessage comes back null
        /// from the handler, and failures arrive as faults.
        /// </summary>
        [OperationContract]
        Guid IntroduceCustomUipPackage(string uipPackageFile, out string errorMessage);

        /// <summary>
        /// invalidateCache is handed to the device model when direct access ends.
        /// </summary>
        [FaultContract(typeof(InvalidInstanceIdException))]
        [FaultContract(typeof(InvalidSessionException))]
        [FaultContract(typeof(FdiInvalidStateException))]
        [FaultContract(typeof(uFdiDtmHostException))]
        [FaultContract(typeof(FdiAlreadyLockedException))]
        [FaultContract(typeof(FdiLockRequiredException))]
        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginExitDirectAccess(Guid sessionId, string instanceId, bool invalidateCache, AsyncCallback callback, object asyncState);
        void EndExitDirectAccess(IAsyncResult asyncResult);

        /// <summary>
        /// The handler hands only the instance to the device model; the contract lists
        /// FdiLockRequiredException for this call.
        /// </summary>
        [FaultContract(typeof(InvalidInstanceIdException))]
        [FaultContract(typeof(InvalidSessionException))]
        [FaultContract(typeof(FdiInvalidStateException))]
        [FaultContract(typeof(FdiAlreadyLockedException))]
        [FaultContract(typeof(FdiLockRequiredException))]
        [FaultContract(typeof(uFdiDtmHostException))]
        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginInitDirectAccess(Guid sessionId, string instanceId, string context, AsyncCallback callback, object asyncState);
        void EndInitDirectAccess(IAsyncResult asyncResult);

        /// <summary>
        /// Runs as device work through the instance's channel and returns the device's response as
        /// a string.
        /// </summary>
        [FaultContract(typeof(InvalidInstanceIdException))]
        [FaultContract(typeof(InvalidSessionException))]
        [FaultContract(typeof(FdiInvalidStateException))]
        [FaultContract(typeof(FdiLockRequiredException))]
        [FaultContract(typeof(ArgumentNullException))]
        [FaultContract(typeof(uFdiDtmHostException))]
        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginTransfer(Guid sessionId, string instanceId, string sendData, AsyncCallback callback, object asyncState);
        string EndTransfer(IAsyncResult asyncResult);

        /// <summary>
        /// In the handler, abort and exit both leave edit mode on the node. An FdiException from
        /// the device model comes back as uFdiDtmHostException, the fault listed here.
        /// </summary>
        [FaultContract(typeof(InvalidSessionException))]
        [FaultContract(typeof(uFdiDtmHostException))]
        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginAbortEditMode(Guid sessionId, string instanceId, NodeSpecifier node, AsyncCallback callback, object asyncState);
        void EndAbortEditMode(IAsyncResult asyncResult);

        /// <summary>
        /// Enters edit mode on node. As with the exit and abort calls, an FdiException of the model
        /// becomes uFdiDtmHostException.
        /// </summary>
        [FaultContract(typeof(InvalidSessionException))]
        [FaultContract(typeof(uFdiDtmHostException))]
        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginEnterEditMode(Guid sessionId, string instanceId, NodeSpecifier node, string context, AsyncCallback callback, object asyncState);
        void EndEnterEditMode(IAsyncResult asyncResult);

        /// <summary>
        /// Leaves edit mode on node through the same handler path as BeginAbortEditMode.
        /// </summary>
        [FaultContract(typeof(InvalidSessionException))]
        [FaultContract(typeof(uFdiDtmHostException))]
        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginExitEditMode(Guid sessionId, string instanceId, NodeSpecifier node, AsyncCallback callback, object asyncState);
        void EndExitEditMode(IAsyncResult asyncResult);

        /// <summary>
        /// Releases the lock on the node path; a null node is passed on as a null path.
        /// </summary>
        [FaultContract(typeof(InvalidInstanceIdException))]
        [FaultContract(typeof(InvalidSessionException))]
        [FaultContract(typeof(FdiInvalidStateException))]
        [FaultContract(typeof(uFdiDtmHostException))]
        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginExitLock(Guid sessionId, string instanceId, NodeSpecifier node, AsyncCallback callback, object asyncState);
        void EndExitLock(IAsyncResult asyncResult);

        /// <summary>
        /// Locks the node path; in the handler a null node becomes a null path.
        /// </summary>
        [FaultContract(typeof(InvalidInstanceIdException))]
        [FaultContract(typeof(InvalidSessionException))]
        [FaultContract(typeof(FdiNotSupportedException))]
        [FaultContract(typeof(FdiAlreadyLockedException))]
        [FaultContract(typeof(FdiInvalidStateException))]
        [FaultContract(typeof(uFdiDtmHostException))]
        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginInitLock(Guid sessionId, string instanceId, NodeSpecifier node, string context, AsyncCallback callback, object asyncState);
        void EndInitLock(IAsyncResult asyncResult);

        /// <summary>
        /// The handler sets the instance's communication flag before it reads the device type, so
        /// that probe can reach the device. Any failure of the probe becomes
        /// EnableCommunicationException. On success EndEnableCommunication returns true.
        /// </summary>
        [FaultContract(typeof(InvalidSessionException))]
        [FaultContract(typeof(InvalidInstanceIdException))]
        [FaultContract(typeof(EnableCommunicationException))]
        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginEnableCommunication(Guid sessionId, string instanceId, AsyncCallback callback, object asyncState);
        bool EndEnableCommunication(IAsyncResult asyncResult);

        /// <summary>
        /// EndDisableCommunication returns true once the flag is cleared. Device I/O of the
        /// instance then fails until BeginEnableCommunication.
        /// </summary>
        [FaultContract(typeof(InvalidSessionException))]
        [FaultContract(typeof(InvalidInstanceIdException))]
        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginDisableCommunication(Guid sessionId, string instanceId, DisableReason disableReason, AsyncCallback callback, object asyncState);
        bool EndDisableCommunication(IAsyncResult asyncResult);

        /// <summary>
        /// Returns the package's device type id when the device reports an equal string, and
        /// otherwise faults with InvalidDeviceTypeException, naming both ids.
        /// </summary>
        [FaultContract(typeof(InvalidSessionException))]
        [FaultContract(typeof(InvalidInstanceIdException))]
        [FaultContract(typeof(FdiException))]
        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginValidateDeviceType(Guid sessionId, string instanceId, AsyncCallback callback, object asyncState);
        string EndValidateDeviceType(IAsyncResult asyncResult);

        /// <summary>
        /// The InstanceId in the PackageInstanceInfo is an upper-case hyphenated Guid string, which
        /// every instance-level call takes. A null or empty DeviceVariant skips the variant check.
        /// </summary>
        [FaultContract(typeof(InvalidSessionException))]
        [FaultContract(typeof(LoadPackageFailedException))]
        [FaultContract(typeof(InvalidDeviceTypeException))]
        [FaultContract(typeof(InvalidLicenseException))]
        [FaultContract(typeof(uFdiDtmHostException))]
        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginLoadPackageInstance(Guid sessionId, LoadPackageInfo loadPackageInfo, AsyncCallback callback, object asyncState);
        /// <summary>
        /// EntryPoints pairs each root menu path of the package with its label.
        /// </summary>
        PackageInstanceInfo EndLoadPackageInstance(IAsyncResult asyncResult);

        /// <summary>
        /// packageId is matched against the instance ids of the session. A null or empty value
        /// unloads every instance, and an unknown id faults with UnloadPackageFailedException.
        /// </summary>
        [FaultContract(typeof(InvalidSessionException))]
        [FaultContract(typeof(UnloadPackageFailedException))]
        [FaultContract(typeof(uFdiDtmHostException))]
        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginUnloadPackageInstance(Guid sessionId, string packageId, AsyncCallback callback, object asyncState);
        void EndUnloadPackageInstance(IAsyncResult asyncResult);

        /// <summary>
        /// Lists the variants of a repository package without loading an instance; the
        /// ComponentFolder is named after the package's model.
        /// </summary>
        [FaultContract(typeof(GetDeviceVariantException))]
        [FaultContract(typeof(uFdiDtmHostException))]
        [FaultContract(typeof(LoadPackageFailedException))]
        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginGetDeviceVariants(Guid sessionId, LoadPackageInfo loadPackageInfo, AsyncCallback callback, object asyncState);
        ComponentFolder EndGetDeviceVariants(IAsyncResult asyncResult);
    }

    /// <summary>
    /// What the server asks of the client that loaded a package instance: device transactions, data changes,
    /// action requests, up/download dialogs and warnings.
    /// </summary>
    public interface IPackageInstanceCallbackService
    {
        /// <summary>
        /// callIdentifier ties this client-side transaction to the CancelTransaction that abandons
        /// it. EndTransaction hands the responses back to the waiting server work.
        /// </summary>
        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginTransaction(Guid callIdentifier, List<CSTransactionRequest> requests, AsyncCallback callback, object asyncState);
        List<CSTransactionResponse> EndTransaction(IAsyncResult asyncResult);

        [OperationContract(IsOneWay = true)]
        void CancelTransaction(Guid callIdentifier);

        /// <summary>
        /// Sent without waiting for the client; values carries the changes of the subscription
        /// named by subscriptionId.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnDataChangeCallback(SubscriptionId subscriptionId, uDTMList<ChangeNotificationData> values);

        /// <summary>
        /// The client answers the builtin request through SendActionResponse, under the
        /// invokeActionId of the running method.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnHandleActionRequestCallback(object sender, BuiltinArgs builtinArgs);

        /// <summary>
        /// The client answers through SendUpDownloadDialogResponse, passing the same transactionId.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnHandleUpDownloadDialogRequestCallback(Guid transactionId, DialogRequest dialogRequest);

        /// <summary>
        /// One-way and informational: the server expects no answer.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnWarningMessageDialogCallback(string messageText, string details);
    }

    /// <summary>
    /// The callback contract of the device model services.
    /// </summary>
    /// <remarks>
    /// Mono's WCF builds a callback contract from the callback interface's own methods only (an inherited
    /// operation fails with "Object does not match target type"), so the operations are declared here again.
    /// </remarks>
    public interface IFdiDeviceModelServiceCallback : IPackageInstanceCallbackService
    {
        /// <summary>
        /// Each operation repeats its base counterpart with new, with the same signature and
        /// attribute. A change to one operation must be made in both interfaces.
        /// </summary>
        [OperationContract(AsyncPattern = true)]
        new IAsyncResult BeginTransaction(Guid callIdentifier, List<CSTransactionRequest> requests, AsyncCallback callback, object asyncState);
        new List<CSTransactionResponse> EndTransaction(IAsyncResult asyncResult);

        [OperationContract(IsOneWay = true)]
        new void CancelTransaction(Guid callIdentifier);

        [OperationContract(IsOneWay = true)]
        new void OnDataChangeCallback(SubscriptionId subscriptionId, uDTMList<ChangeNotificationData> values);

        [OperationContract(IsOneWay = true)]
        new void OnHandleActionRequestCallback(object sender, BuiltinArgs builtinArgs);

        [OperationContract(IsOneWay = true)]
        new void OnHandleUpDownloadDialogRequestCallback(Guid transactionId, DialogRequest dialogRequest);

        [OperationContract(IsOneWay = true)]
        new void OnWarningMessageDialogCallback(string messageText, string details);
    }
}
