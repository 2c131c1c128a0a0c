using System;
using System.Collections.Generic;
using uFDI.Infrastructure;
using uFDI.Infrastructure.Datatypes;
using uFDI.Infrastructure.DeviceAccess;
using uFDI.Infrastructure.Frame;
using uFdiDtm.DataContracts;
using uFdiDtm.DataContracts.ActionManagement;
using uFdiDtm.DataContracts.Catalog;
using uFdiDtm.DataContracts.PackageInstanceManagement;
using uFdiDtm.DataContracts.UpDownload;
using uFdiDtm.Interfaces;

namespace uFdiDtm.Implementation.ServiceHandler
{
    public class DeviceModelHandler : IDisposable
    {
        public TraceEventTypes Tracelevel { get; set; }

        public IAsyncResult BeginBrowse(string instanceId, EditContextReference editContext, NodeSpecifier nodeToBrowse, Guid transactionId, AsyncCallback callback, object asyncState)
        {
            throw new FdiNotSupportedException("BeginBrowse");
        }

        public IAsyncResult BeginCreateSubscription(string instanceId, EditContextReference editContext, uint requestedUpdateRate, AsyncCallback callback, object asyncState)
        {
            throw new FdiNotSupportedException("BeginCreateSubscription");
        }

        public IAsyncResult BeginDeleteSubscription(string instanceId, SubscriptionId subscriptionId, AsyncCallback callback, object asyncState)
        {
            throw new FdiNotSupportedException("BeginDeleteSubscription");
        }

        public IAsyncResult BeginInvokeAction(string instanceId, EditContextReference editContext, Guid invokeActionId, NodeSpecifier node, AsyncCallback callback, object asyncState)
        {
            throw new FdiNotSupportedException("BeginInvokeAction");
        }

        public IAsyncResult BeginRead(string instanceId, EditContextReference editContext, uDTMList<ReadSpecifier> attributesToRead, bool returnInnerErrorInfo, uint maxAge, Guid transactionId, AsyncCallback callback, object asyncState)
        {
            throw new FdiNotSupportedException("BeginRead");
        }

        public IAsyncResult BeginSubscribe(string instanceId, SubscriptionId subscriptionId, uDTMList<MonitoredItemSpecifier> monitoredItemsToAdd, bool returnInnerErrorInfo, AsyncCallback callback, object asyncState)
        {
            throw new FdiNotSupportedException("BeginSubscribe");
        }

        public IAsyncResult BeginUnsubscribe(string instanceId, SubscriptionId subscriptionId, uDTMList<MonitoredItemId> monitoredItemIds, AsyncCallback callback, object asyncState)
        {
            throw new FdiNotSupportedException("BeginUnsubscribe");
        }

        public IAsyncResult BeginWrite(string instanceId, EditContextReference editContext, uDTMList<WriteSpecifier> variablesToWrite, bool returnInnerErrorInfo, Guid transactionId, AsyncCallback callback, object asyncState)
        {
            throw new FdiNotSupportedException("BeginWrite");
        }

        public IAsyncResult BeginCreateEditContext(string instanceId, EditContextReference parentEditContext, AsyncCallback callback, object asyncState)
        {
            throw new FdiNotSupportedException("BeginCreateEditContext");
        }

        public IAsyncResult BeginCloseEditContext(string instanceId, EditContextReference editContext, AsyncCallback callback, object asyncState)
        {
            throw new FdiNotSupportedException("BeginCloseEditContext");
        }

        public IAsyncResult BeginUpload(string instanceId, EditContextReference editContext, AsyncCallback callback, object asyncState)
        {
            throw new FdiNotSupportedException("BeginUpload");
        }

        public IAsyncResult BeginDownload(string instanceId, EditContextReference editContext, AsyncCallback callback, object asyncState)
        {
            throw new FdiNotSupportedException("BeginDownload");
        }

        public IAsyncResult BeginInvalidateDeviceParameters(string instanceId, AsyncCallback callback, object asyncState)
        {
            throw new FdiNotSupportedException("BeginInvalidateDeviceParameters");
        }

        public IAsyncResult BeginCommitEditContext(string instanceId, EditContextReference editContext, bool applyChanges, AsyncCallback callback, object asyncState)
        {
            throw new FdiNotSupportedException("BeginCommitEditContext");
        }

        public IAsyncResult BeginGetListOfTemplates(string instanceId, AsyncCallback callback, object asyncState)
        {
            throw new FdiNotSupportedException("BeginGetListOfTemplates");
        }

        public IAsyncResult BeginApplyValuesOfTemplate(string instanceId, string templateName, AsyncCallback callback, object asyncState)
        {
            throw new FdiNotSupportedException("BeginApplyValuesOfTemplate");
        }

        public void CancelBrowse(string instanceId, Guid transactionId)
        {
            throw new FdiNotSupportedException("CancelBrowse");
        }

        public void CancelInvokeAction(string instanceId, Guid transactionId)
        {
            throw new FdiNotSupportedException("CancelInvokeAction");
        }

        public void CancelRead(string instanceId, Guid transactionId)
        {
            throw new FdiNotSupportedException("CancelRead");
        }

        public void CancelWrite(string instanceId, Guid transactionId)
        {
            throw new FdiNotSupportedException("CancelWrite");
        }

        public uDTMList<BrowseResult> EndBrowse(System.IAsyncResult asyncResult)
        {
            throw new FdiNotSupportedException("EndBrowse");
        }

        public SubscriptionData EndCreateSubscription(IAsyncResult asyncResult)
        {
            throw new FdiNotSupportedException("EndCreateSubscription");
        }

        public void EndDeleteSubscription(IAsyncResult asyncResult)
        {
            throw new FdiNotSupportedException("EndDeleteSubscription");
        }

        public DataValue EndInvokeAction(IAsyncResult asyncResult)
        {
            throw new FdiNotSupportedException("EndInvokeAction");
        }

        public uDTMList<ReadResult> EndRead(IAsyncResult asyncResult)
        {
            throw new FdiNotSupportedException("EndRead");
        }

        public uDTMList<SubscribeResult> EndSubscribe(IAsyncResult asyncResult)
        {
            throw new FdiNotSupportedException("EndSubscribe");
        }

        public uDTMList<UnsubscribeResult> EndUnsubscribe(IAsyncResult asyncResult)
        {
            throw new FdiNotSupportedException("EndUnsubscribe");
        }

        public uDTMList<WriteResult> EndWrite(IAsyncResult asyncResult)
        {
            throw new FdiNotSupportedException("EndWrite");
        }

        public EditContextReference EndCreateEditContext(IAsyncResult asyncResult)
        {
            throw new FdiNotSupportedException("EndCreateEditContext");
        }

        public CommitResult EndCommitEditContext(IAsyncResult asyncResult)
        {
            throw new FdiNotSupportedException("EndCommitEditContext");
        }

        public void EndCloseEditContext(IAsyncResult asyncResult)
        {
            throw new FdiNotSupportedException("EndCloseEditContext");
        }

        public UploadResult EndUpload(IAsyncResult asyncResult)
        {
            throw new FdiNotSupportedException("EndUpload");
        }

        public DownloadResult EndDownload(IAsyncResult asyncResult)
        {
            throw new FdiNotSupportedException("EndDownload");
        }

        public void EndInvalidateDeviceParameters(IAsyncResult asyncResult)
        {
            throw new FdiNotSupportedException("EndInvalidateDeviceParameters");
        }

        public void SendActionResponse(string instanceId, Guid transactionId, ActionResponseInfo response)
        {
            throw new FdiNotSupportedException("SendActionResponse");
        }

        public void SendUpDownloadDialogResponse(string instanceId, Guid transactionId, DialogResponse response)
        {
            throw new FdiNotSupportedException("SendUpDownloadDialogResponse");
        }

        public IEnumerable<Template> EndGetListOfTemplates(IAsyncResult asyncResult)
        {
            throw new FdiNotSupportedException("EndGetListOfTemplates");
        }

        public void EndApplyValuesOfTemplate(IAsyncResult asyncResult)
        {
            throw new FdiNotSupportedException("EndApplyValuesOfTemplate");
        }

        public IAsyncResult BeginGetParameter(string instanceId, EditContextReference editContext, ParameterFilter paramFilter, AsyncCallback callback, object asyncState)
        {
            throw new FdiNotSupportedException("BeginGetParameter");
        }

        public IEnumerable<FdiParameter> EndGetParameter(IAsyncResult asyncResult)
        {
            throw new FdiNotSupportedException("EndGetParameter");
        }

        public IAsyncResult BeginSetParameter(string instanceId, IEnumerable<FdiParameter> parameters, AsyncCallback callback, object asyncState)
        {
            throw new FdiNotSupportedException("BeginSetParameter");
        }

        public IEnumerable<SetParameterResult> EndSetParameter(IAsyncResult asyncResult)
        {
            throw new FdiNotSupportedException("EndSetParameter");
        }

        public void Cancel(string instanceId, Guid transactionId)
        {
            throw new FdiNotSupportedException("Cancel");
        }

        public IAsyncResult BeginGetCatalogs(string pkgRepositoryPath, AsyncCallback callback, object asyncState)
        {
            throw new FdiNotSupportedException("BeginGetCatalogs");
        }

        public IEnumerable<CatalogItem> EndGetCatalogs(IAsyncResult asyncResult)
        {
            throw new FdiNotSupportedException("EndGetCatalogs");
        }

        public CatalogItem GetCatalog(string packageId, string pkgRepositoryPath)
        {
            throw new FdiNotSupportedException("GetCatalog");
        }

        public IAsyncResult BeginGetUipStream(Guid uuid, string packageId, string pkgRepositoryPath, AsyncCallback callback, object asyncObject)
        {
            throw new FdiNotSupportedException("BeginGetUipStream");
        }

        public UipDownloadResult EndGetUipStream(IAsyncResult asyncResult)
        {
            throw new FdiNotSupportedException("EndGetUipStream");
        }

        public Guid IntroduceCustomUipPackage(string uipPackageFile, out string errorMessage)
        {
            throw new FdiNotSupportedException("IntroduceCustomUipPackage");
        }

        public IAsyncResult BeginExitDirectAccess(string instanceId, bool invalidateCache, AsyncCallback callback, object asyncState)
        {
            throw new FdiNotSupportedException("BeginExitDirectAccess");
        }

        public IAsyncResult BeginInitDirectAccess(string instanceId, string context, AsyncCallback callback, object asyncState)
        {
            throw new FdiNotSupportedException("BeginInitDirectAccess");
        }

        public IAsyncResult BeginTransfer(string instanceId, string sendData, AsyncCallback callback, object asyncState)
        {
            throw new FdiNotSupportedException("BeginTransfer");
        }

        public void EndExitDirectAccess(IAsyncResult asyncResult)
        {
            throw new FdiNotSupportedException("EndExitDirectAccess");
        }

        public void EndInitDirectAccess(IAsyncResult asyncResult)
        {
            throw new FdiNotSupportedException("EndInitDirectAccess");
        }

        public string EndTransfer(IAsyncResult asyncResult)
        {
            throw new FdiNotSupportedException("EndTransfer");
        }

        public IAsyncResult BeginAbortEditMode(string instanceId, NodeSpecifier node, AsyncCallback callback, object asyncState)
        {
            throw new FdiNotSupportedException("BeginAbortEditMode");
        }

        public IAsyncResult BeginEnterEditMode(string instanceId, NodeSpecifier node, string context, AsyncCallback callback, object asyncState)
        {
            throw new FdiNotSupportedException("BeginEnterEditMode");
        }

        public IAsyncResult BeginExitEditMode(string instanceId, NodeSpecifier node, AsyncCallback callback, object asyncState)
        {
            throw new FdiNotSupportedException("BeginExitEditMode");
        }

        public IAsyncResult BeginExitLock(string instanceId, NodeSpecifier node, AsyncCallback callback, object asyncState)
        {
            throw new FdiNotSupportedException("BeginExitLock");
        }

        public IAsyncResult BeginInitLock(string instanceId, NodeSpecifier node, string context, AsyncCallback callback, object asyncState)
        {
            throw new FdiNotSupportedException("BeginInitLock");
        }

        public void EndAbortEditMode(IAsyncResult asyncResult)
        {
            throw new FdiNotSupportedException("EndAbortEditMode");
        }

        public void EndEnterEditMode(IAsyncResult asyncResult)
        {
            throw new FdiNotSupportedException("EndEnterEditMode");
        }

        public void EndExitEditMode(IAsyncResult asyncResult)
        {
            throw new FdiNotSupportedException("EndExitEditMode");
        }

        public void EndExitLock(IAsyncResult asyncResult)
        {
            throw new FdiNotSupportedException("EndExitLock");
        }

        public void EndInitLock(IAsyncResult asyncResult)
        {
            throw new FdiNotSupportedException("EndInitLock");
        }

        public IAsyncResult BeginEnableCommunication(string instanceId, AsyncCallback callback, object asyncState)
        {
            throw new FdiNotSupportedException("BeginEnableCommunication");
        }

        public bool EndEnableCommunication(IAsyncResult asyncResult)
        {
            throw new FdiNotSupportedException("EndEnableCommunication");
        }

        public IAsyncResult BeginDisableCommunication(string instanceId, DisableReason disableReason, AsyncCallback callback, object asyncState)
        {
            throw new FdiNotSupportedException("BeginDisableCommunication");
        }

        public bool EndDisableCommunication(IAsyncResult asyncResult)
        {
            throw new FdiNotSupportedException("EndDisableCommunication");
        }

        public IAsyncResult BeginValidateDeviceType(string instanceId, AsyncCallback callback, object asyncState)
        {
            throw new FdiNotSupportedException("BeginValidateDeviceType");
        }

        public string EndValidateDeviceType(IAsyncResult asyncResult)
        {
            throw new FdiNotSupportedException("EndValidateDeviceType");
        }

        public IAsyncResult BeginLoadPackageInstance(LoadPackageInfo loadPackageInfo, IPackageInstanceCallbackService packageInstanceCallback, AsyncCallback callback, object asyncState)
        {
            throw new FdiNotSupportedException("BeginLoadPackageInstance");
        }

        public PackageInstanceInfo EndLoadPackageInstance(IAsyncResult asyncResult)
        {
            throw new FdiNotSupportedException("EndLoadPackageInstance");
        }

        public IAsyncResult BeginUnloadPackageInstance(string packageId, AsyncCallback callback, object asyncState)
        {
            throw new FdiNotSupportedException("BeginUnloadPackageInstance");
        }

        public void EndUnloadPackageInstance(IAsyncResult asyncResult)
        {
            throw new FdiNotSupportedException("EndUnloadPackageInstance");
        }

        public IAsyncResult BeginGetDeviceVariants(LoadPackageInfo loadPackageInfo, AsyncCallback callback, object asyncState)
        {
            throw new FdiNotSupportedException("BeginGetDeviceVariants");
        }

        public ComponentFolder EndGetDeviceVariants(IAsyncResult asyncResult)
        {
            throw new FdiNotSupportedException("EndGetDeviceVariants");
        }
        public void Dispose()
        {
        }
    }
}
