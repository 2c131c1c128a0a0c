/*
 * Serves one session's device model calls. Each Begin* runs its body as a long-running task and
 * returns that task as the IAsyncResult, and End<T> later unwraps the result or rethrows the
 * exception. Calls on an instance go through OnInstance, which looks the instance up in the
 * session's dictionary on the task thread. Calls that touch the device also go through OnDevice,
 * which runs the body inside the instance's Run under a transaction id and gives it a Work for the
 * channel, dialogs and builtin requests. Responses and cancels use Waiting, which can also find
 * instances outside this session. Dispose unloads whatever is still loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FdiPackageEngine;
using uFDI.Infrastructure;
using uFDI.Infrastructure.Datatypes;
using uFDI.Infrastructure.DeviceAccess;
using uFDI.Infrastructure.Frame;
using uFdiDtm.DataContracts;
using uFdiDtm.DataContracts.ActionManagement;
using uFdiDtm.DataContracts.Catalog;
using uFdiDtm.DataContracts.Exceptions;
using uFdiDtm.DataContracts.PackageInstanceManagement;
using uFdiDtm.DataContracts.UpDownload;
using uFdiDtm.Host.Logging;
using uFdiDtm.Implementation.Common;
using uFdiDtm.Interfaces;

namespace uFdiDtm.Implementation.ServiceHandler
{
    /// <summary>
    /// The device model services of one WCF session: the package catalog, the package instances the session
    /// loaded, and their device model, run by the package engine. Each Begin* starts its work on a thread of
    /// its own and returns it as the IAsyncResult; the matching End* returns its result or throws its exception.
    /// </summary>
    public class DeviceModelHandler : IDisposable
    {
        #region Fields

        /// <summary>
        /// Keyed by the instance id in ToGuidString form. Every access locks the dictionary itself,
        /// because Begin* bodies run on separate threads.
        /// </summary>
        private readonly Dictionary<string, PackageInstance> _Instances = new Dictionary<string, PackageInstance>();
        /// <summary>
        /// A single permit, handed to every PackageInstance that this handler creates.
        /// </summary>
        private readonly SemaphoreSlim _TransactionGate = new SemaphoreSlim(1);

        #endregion

        public TraceEventTypes Tracelevel { get; set; }

        #region Catalog

        /// <summary>Reads the catalog items of the packages in a repository folder (default: Packages beside the server).</summary>
        public IAsyncResult BeginGetCatalogs(string pkgRepositoryPath, AsyncCallback callback, object asyncState)
        {
            // ToList matters for End as well: Start infers T as List<CatalogItem>, and End casts
            // to exactly Task<List<CatalogItem>>. Returning an IEnumerable here would make
            // EndGetCatalogs throw InvalidCastException.
            return this.Start(() => Package.ReadRepository(Repository(pkgRepositoryPath)).Select(ToCatalogItem).ToList(), callback, asyncState);
        }

        public IEnumerable<CatalogItem> EndGetCatalogs(IAsyncResult asyncResult)
        {
            return End<List<CatalogItem>>(asyncResult);
        }

        /// <summary>The catalog item of a package; null when the repository has no such package.</summary>
        public CatalogItem GetCatalog(string packageId, string pkgRepositoryPath)
        {
            // Synchronous: the lookup runs on the caller's thread, not in a task.
            Package package = Package.Find(Repository(pkgRepositoryPath), packageId);
            return package == null ? null : ToCatalogItem(package);
        }

        /// <summary>Zips a UIP of a package, or gives a custom UIP package introduced before.</summary>
        public IAsyncResult BeginGetUipStream(Guid uuid, string packageId, string pkgRepositoryPath, AsyncCallback callback, object asyncObject)
        {
            return this.Start(() =>
            {
                // With a null packageId no repository lookup happens, and GetUip receives null as
                // the package. The throw expression turns a null result into the
                // InvalidInstanceIdException fault.
                var uip = Package.GetUip(packageId == null ? null : Package.Find(Repository(pkgRepositoryPath), packageId), uuid)
                    ?? throw new InvalidInstanceIdException("No UIP " + uuid + " in package " + packageId);
                // The pair's Key carries the UIP's style, start element and CPU information, and
                // its Value carries the stream.
                return new UipDownloadResult { Uuid = uuid, Style = uip.Key.Style, UipStream = uip.Value, StartElementName = uip.Key.StartElement, CpuInformation = uip.Key.Cpu };
            }, callback, asyncObject);
        }

        public UipDownloadResult EndGetUipStream(IAsyncResult asyncResult)
        {
            return End<UipDownloadResult>(asyncResult);
        }

        /// <summary>Registers a UIP package file; GetUipStream serves it under the id returned.</summary>
        public Guid IntroduceCustomUipPackage(string uipPackageFile, out string errorMessage)
        {
            // The out parameter must be assigned before a normal return; failures of
            // IntroduceCustomUip propagate as exceptions instead.
            errorMessage = null;
            return Package.IntroduceCustomUip(uipPackageFile);
        }

        /// <summary>The device variants of a package.</summary>
        public IAsyncResult BeginGetDeviceVariants(LoadPackageInfo loadPackageInfo, AsyncCallback callback, object asyncState)
        {
            return this.Start(() =>
            {
                // The ?. operators let a null loadPackageInfo reach Package.Find with a default
                // repository and a null id, instead of failing here.
                Package package = Package.Find(Repository(loadPackageInfo?.PackageRepositoryPath), loadPackageInfo?.PackageId)
                    ?? throw new GetDeviceVariantException("No package " + loadPackageInfo?.PackageId);
                // Variants is copied into a list, so the result does not keep an enumeration of
                // the package.
                return new ComponentFolder { Name = package.Model, Variants = package.Variants.ToList() };
            }, callback, asyncState);
        }

        public ComponentFolder EndGetDeviceVariants(IAsyncResult asyncResult)
        {
            return End<ComponentFolder>(asyncResult);
        }

        #endregion

        #region Package instances

        /// <summary>Loads a package of a repository for a device variant; the callback reaches the client of the instance.</summary>
        public IAsyncResult BeginLoadPackageInstance(LoadPackageInfo loadPackageInfo, IPackageInstanceCallbackService packageInstanceCallback, AsyncCallback callback, object asyncState)
        {
            return this.Start(() =>
            {
                // Repository is evaluated a second time, only to name the folder in the fault
                // message.
                Package package = Package.Find(Repository(loadPackageInfo.PackageRepositoryPath), loadPackageInfo.PackageId)
                    ?? throw new LoadPackageFailedException("No package " + loadPackageInfo.PackageId + " in " + Repository(loadPackageInfo.PackageRepositoryPath));
                // A null or empty variant skips the check and goes to DeviceModel as is. For
                // example, variant "B" against Variants {"A"} faults with
                // InvalidDeviceTypeException.
                if (!string.IsNullOrEmpty(loadPackageInfo.DeviceVariant) && !package.Variants.Contains(loadPackageInfo.DeviceVariant))
                {
                    throw new InvalidDeviceTypeException("Package " + package.Id + " has no variant " + loadPackageInfo.DeviceVariant);
                }

                // Each load gets a fresh id, so loading the same package twice yields two
                // independent instances. Each instance shares the client callback and this
                // handler's gate.
                var instance = new PackageInstance(Guid.NewGuid().ToGuidString(), new DeviceModel(package, loadPackageInfo.DeviceVariant), packageInstanceCallback, _TransactionGate);
                // The instance is stored only after construction succeeds, and it is stored under
                // the lock.
                lock (_Instances) _Instances[instance.InstanceId] = instance;
                Logger.LogInfo("uFdiDtm.Implementation.ServiceHandler.DeviceModelHandler.LoadPackageInstance", package.Id + " as " + instance.InstanceId);
                return new PackageInstanceInfo
                {
                    InstanceId = instance.InstanceId,
                    EntryPoints = package.EntryPoints.Select(e => new EntryPoint { RootMenuPath = e.Key, Label = e.Value }).ToList()
                };
            }, callback, asyncState);
        }

        public PackageInstanceInfo EndLoadPackageInstance(IAsyncResult asyncResult)
        {
            return End<PackageInstanceInfo>(asyncResult);
        }

        /// <summary>Unloads a package instance; all of them for no instance id.</summary>
        public IAsyncResult BeginUnloadPackageInstance(string packageId, AsyncCallback callback, object asyncState)
        {
            return this.Start(() =>
            {
                List<PackageInstance> unloaded;
                lock (_Instances)
                {
                    // Matches against InstanceId, despite the parameter name. An empty id selects
                    // every instance, so an id of "" unloads them all.
                    unloaded = _Instances.Values.Where(i => string.IsNullOrEmpty(packageId) || i.InstanceId == packageId).ToList();
                    // The instances leave the dictionary under the lock, so Get cannot find them.
                    // Disposal happens after the lock, so a slow shutdown does not block other
                    // lookups.
                    unloaded.ForEach(i => _Instances.Remove(i.InstanceId));
                }

                // With no instances and no id, nothing is unloaded and the call still succeeds.
                if (unloaded.Count == 0 && !string.IsNullOrEmpty(packageId)) throw new UnloadPackageFailedException("No package instance " + packageId);
                unloaded.ForEach(i => i.Dispose());
            }, callback, asyncState);
        }

        public void EndUnloadPackageInstance(IAsyncResult asyncResult)
        {
            // Start(Action) produces a Task<bool>, so every void End* unwraps it as bool.
            End<bool>(asyncResult);
        }

        /// <summary>Asks the device its type (HART command 0) and checks it against the package's; returns the package's device type id.</summary>
        public IAsyncResult BeginValidateDeviceType(string instanceId, AsyncCallback callback, object asyncState)
        {
            return this.OnDevice(instanceId, Guid.Empty, (instance, work) =>
            {
                // The device is queried through the work's channel, and the string comparison is
                // ordinal and case-sensitive.
                string expected = instance.Model.Package.DeviceTypeId, found = instance.Model.ReadDeviceTypeId(instance.Channel(work));
                return found == expected ? expected : throw new InvalidDeviceTypeException("The device is of type " + found + ", the package is for " + expected);
            }, callback, asyncState);
        }

        public string EndValidateDeviceType(IAsyncResult asyncResult)
        {
            return End<string>(asyncResult);
        }

        /// <summary>Enables the device communication of an instance; the device must answer.</summary>
        public IAsyncResult BeginEnableCommunication(string instanceId, AsyncCallback callback, object asyncState)
        {
            return this.OnInstance(instanceId, instance =>
            {
                // The flag is set before the probe, so the probe's device I/O is allowed. A failed
                // probe does not clear the flag.
                instance.CommunicationEnabled = true;
                try
                {
                    // The read result is discarded; only whether it throws decides the outcome.
                    instance.Run(Guid.Empty, work => instance.Model.ReadDeviceTypeId(instance.Channel(work)));
                }
                catch (Exception ex)
                {
                    // Every exception, including an FdiException, is rewrapped; only its message
                    // survives.
                    throw new EnableCommunicationException("The device does not answer: " + ex.Message);
                }

                return true;
            }, callback, asyncState);
        }

        public bool EndEnableCommunication(IAsyncResult asyncResult)
        {
            return End<bool>(asyncResult);
        }

        /// <summary>Disables the device communication of an instance: its device I/O fails until enabled again.</summary>
        public IAsyncResult BeginDisableCommunication(string instanceId, DisableReason disableReason, AsyncCallback callback, object asyncState)
        {
            // The assignment yields false, and the negation makes it true. So the flag ends up
            // cleared and EndDisableCommunication returns true.
            return this.OnInstance(instanceId, instance => !(instance.CommunicationEnabled = false), callback, asyncState);
        }

        public bool EndDisableCommunication(IAsyncResult asyncResult)
        {
            return End<bool>(asyncResult);
        }

        #endregion

        #region Browse, read, write

        /// <summary>The children of a node; the entry points for no node.</summary>
        public IAsyncResult BeginBrowse(string instanceId, EditContextReference editContext, NodeSpecifier nodeToBrowse, Guid transactionId, AsyncCallback callback, object asyncState)
        {
            // A null nodeToBrowse passes a null path to Browse.
            return this.OnInstance(instanceId, instance => new uDTMList<BrowseResult>(instance.Model.Browse(nodeToBrowse?.NodePath)), callback, asyncState);
        }

        public uDTMList<BrowseResult> EndBrowse(IAsyncResult asyncResult)
        {
            return End<uDTMList<BrowseResult>>(asyncResult);
        }

        /// <summary>Reads attributes of nodes; device values through transactions unless cached for less than maxAge ms.</summary>
        public IAsyncResult BeginRead(string instanceId, EditContextReference editContext, uDTMList<ReadSpecifier> attributesToRead, bool returnInnerErrorInfo, uint maxAge, Guid transactionId, AsyncCallback callback, object asyncState)
        {
            // NotEmpty runs inside the task, so an empty list surfaces when EndRead is called, not
            // when BeginRead returns. The same work's channel serves every specifier.
            return this.OnDevice(instanceId, transactionId, (instance, work) => new uDTMList<ReadResult>(
                NotEmpty(attributesToRead).Select(a => instance.Model.Read(a, editContext, maxAge, instance.Channel(work)))), callback, asyncState);
        }

        public uDTMList<ReadResult> EndRead(IAsyncResult asyncResult)
        {
            return End<uDTMList<ReadResult>>(asyncResult);
        }

        /// <summary>Writes variables: to the device in the online parameters, else into the edit context.</summary>
        public IAsyncResult BeginWrite(string instanceId, EditContextReference editContext, uDTMList<WriteSpecifier> variablesToWrite, bool returnInnerErrorInfo, Guid transactionId, AsyncCallback callback, object asyncState)
        {
            // Each specifier is written through the same work's channel, and the results keep the
            // input order.
            return this.OnDevice(instanceId, transactionId, (instance, work) => new uDTMList<WriteResult>(
                NotEmpty(variablesToWrite).Select(w => instance.Model.Write(w, editContext, instance.Channel(work)))), callback, asyncState);
        }

        public uDTMList<WriteResult> EndWrite(IAsyncResult asyncResult)
        {
            return End<uDTMList<WriteResult>>(asyncResult);
        }

        /// <summary>Forgets the cached device values of an instance.</summary>
        public IAsyncResult BeginInvalidateDeviceParameters(string instanceId, AsyncCallback callback, object asyncState)
        {
            return this.OnInstance(instanceId, instance => { instance.Model.Invalidate(); return true; }, callback, asyncState);
        }

        public void EndInvalidateDeviceParameters(IAsyncResult asyncResult)
        {
            End<bool>(asyncResult);
        }

        public void CancelBrowse(string instanceId, Guid transactionId)
        {
            this.Cancel(instanceId, transactionId);
        }

        public void CancelRead(string instanceId, Guid transactionId)
        {
            this.Cancel(instanceId, transactionId);
        }

        public void CancelWrite(string instanceId, Guid transactionId)
        {
            this.Cancel(instanceId, transactionId);
        }

        public void CancelInvokeAction(string instanceId, Guid transactionId)
        {
            this.Cancel(instanceId, transactionId);
        }

        /// <summary>Cancels the work of an instance under a transaction id: its transaction at the client, a method, a dialog.</summary>
        public void Cancel(string instanceId, Guid transactionId)
        {
            // Waiting throws InvalidInstanceIdException on the caller's thread when no instance is
            // found, because no task wraps this call.
            this.Waiting(instanceId).Cancel(transactionId);
        }

        #endregion

        #region Subscriptions

        public IAsyncResult BeginCreateSubscription(string instanceId, EditContextReference editContext, uint requestedUpdateRate, AsyncCallback callback, object asyncState)
        {
            // Subscription handling runs directly on the instance, without Run or a device
            // channel.
            return this.OnInstance(instanceId, instance => instance.CreateSubscription(editContext, requestedUpdateRate), callback, asyncState);
        }

        public SubscriptionData EndCreateSubscription(IAsyncResult asyncResult)
        {
            return End<SubscriptionData>(asyncResult);
        }

        public IAsyncResult BeginDeleteSubscription(string instanceId, SubscriptionId subscriptionId, AsyncCallback callback, object asyncState)
        {
            return this.OnInstance(instanceId, instance => { instance.DeleteSubscription(subscriptionId); return true; }, callback, asyncState);
        }

        public void EndDeleteSubscription(IAsyncResult asyncResult)
        {
            End<bool>(asyncResult);
        }

        public IAsyncResult BeginSubscribe(string instanceId, SubscriptionId subscriptionId, uDTMList<MonitoredItemSpecifier> monitoredItemsToAdd, bool returnInnerErrorInfo, AsyncCallback callback, object asyncState)
        {
            return this.OnInstance(instanceId, instance => instance.Subscribe(subscriptionId, monitoredItemsToAdd), callback, asyncState);
        }

        public uDTMList<SubscribeResult> EndSubscribe(IAsyncResult asyncResult)
        {
            return End<uDTMList<SubscribeResult>>(asyncResult);
        }

        public IAsyncResult BeginUnsubscribe(string instanceId, SubscriptionId subscriptionId, uDTMList<MonitoredItemId> monitoredItemIds, AsyncCallback callback, object asyncState)
        {
            return this.OnInstance(instanceId, instance => instance.Unsubscribe(subscriptionId, monitoredItemIds), callback, asyncState);
        }

        public uDTMList<UnsubscribeResult> EndUnsubscribe(IAsyncResult asyncResult)
        {
            return End<uDTMList<UnsubscribeResult>>(asyncResult);
        }

        #endregion

        #region Edit contexts

        /// <summary>Creates an edit context under the online or offline parameters or under another edit context.</summary>
        public IAsyncResult BeginCreateEditContext(string instanceId, EditContextReference parentEditContext, AsyncCallback callback, object asyncState)
        {
            return this.OnInstance(instanceId, instance => instance.Model.CreateContext(parentEditContext), callback, asyncState);
        }

        public EditContextReference EndCreateEditContext(IAsyncResult asyncResult)
        {
            return End<EditContextReference>(asyncResult);
        }

        /// <summary>Applies an edit context's changes to its parent (the device for the online parameters) or discards them.</summary>
        public IAsyncResult BeginCommitEditContext(string instanceId, EditContextReference editContext, bool applyChanges, AsyncCallback callback, object asyncState)
        {
            return this.OnDevice(instanceId, Guid.Empty, (instance, work) =>
            {
                // Commit gets the work's channel, because applying changes to the online
                // parameters writes to the device.
                List<FailedParameter> failed = ToFailed(instance.Model.Commit(editContext, applyChanges, instance.Channel(work)));
                // For example, zero failed parameters give Good, and one failed parameter gives
                // Bad with that parameter listed.
                return new CommitResult { ResultCode = failed.Count == 0 ? StatusCode.Good : StatusCode.Bad, FailedParameters = failed };
            }, callback, asyncState);
        }

        public CommitResult EndCommitEditContext(IAsyncResult asyncResult)
        {
            return End<CommitResult>(asyncResult);
        }

        /// <summary>Closes an edit context, discarding its changes.</summary>
        public IAsyncResult BeginCloseEditContext(string instanceId, EditContextReference editContext, AsyncCallback callback, object asyncState)
        {
            return this.OnInstance(instanceId, instance => { instance.Model.CloseContext(editContext); return true; }, callback, asyncState);
        }

        public void EndCloseEditContext(IAsyncResult asyncResult)
        {
            End<bool>(asyncResult);
        }

        #endregion

        #region Actions

        /// <summary>Runs the method at a node; its builtin requests go to the client under invokeActionId and go on at SendActionResponse.</summary>
        public IAsyncResult BeginInvokeAction(string instanceId, EditContextReference editContext, Guid invokeActionId, NodeSpecifier node, AsyncCallback callback, object asyncState)
        {
            return this.OnDevice(instanceId, invokeActionId, (instance, work) =>
            {
                try
                {
                    // Ask(work) lets the method put builtin requests to the client under this
                    // work's transaction id.
                    return instance.Model.Invoke(node?.NodePath, instance.Channel(work), instance.Ask(work));
                }
                catch (Exception ex) when (!(ex is FdiException))
                {
                    throw new FdiException(node?.NodePath + " failed: " + ex.Message);
                }
            }, callback, asyncState);
        }

        public DataValue EndInvokeAction(IAsyncResult asyncResult)
        {
            return End<DataValue>(asyncResult);
        }

        /// <summary>Answers the builtin request a method waits on.</summary>
        public void SendActionResponse(string instanceId, Guid transactionId, ActionResponseInfo response)
        {
            this.Waiting(instanceId).Respond(transactionId, response);
        }

        #endregion

        #region Upload, download, templates, parameters

        /// <summary>Reads the device's parameters into the offline dataset.</summary>
        public IAsyncResult BeginUpload(string instanceId, EditContextReference editContext, AsyncCallback callback, object asyncState)
        {
            return this.OnDevice(instanceId, Guid.Empty, (instance, work) =>
            {
                List<FailedParameter> failed = ToFailed(instance.Model.Upload(instance.Channel(work)));
                return new UploadResult { ResultCode = failed.Count == 0 ? StatusCode.Good : StatusCode.Bad, FailedParameters = failed };
            }, callback, asyncState);
        }

        public UploadResult EndUpload(IAsyncResult asyncResult)
        {
            return End<UploadResult>(asyncResult);
        }

        /// <summary>Writes the offline dataset to the device once the client agrees in the download dialog.</summary>
        public IAsyncResult BeginDownload(string instanceId, EditContextReference editContext, AsyncCallback callback, object asyncState)
        {
            return this.OnDevice(instanceId, Guid.Empty, (instance, work) =>
            {
                // The count only fills in the prompt text; for example, 12 writable variables give
                // "Download 12 parameters to the device?".
                int count = instance.Model.Variables.Count(v => v.Writable);
                // A result of 0 means the first button, "Download", was chosen; any other result
                // cancels.
                if (instance.Dialog(work, "Download " + count + " parameters to the device?", "Download", "Cancel") != 0)
                {
                    // Returns before Download, so the device is not written and FailedParameters
                    // stays unset.
                    return new DownloadResult { ResultCode = StatusCode.OperationCancelled };
                }

                List<FailedParameter> failed = ToFailed(instance.Model.Download(instance.Channel(work)));
                return new DownloadResult { ResultCode = failed.Count == 0 ? StatusCode.Good : StatusCode.Bad, FailedParameters = failed };
            }, callback, asyncState);
        }

        public DownloadResult EndDownload(IAsyncResult asyncResult)
        {
            return End<DownloadResult>(asyncResult);
        }

        /// <summary>Answers the up/download dialog a work waits on.</summary>
        public void SendUpDownloadDialogResponse(string instanceId, Guid transactionId, DialogResponse response)
        {
            this.Waiting(instanceId).Respond(transactionId, response);
        }

        public IAsyncResult BeginGetListOfTemplates(string instanceId, AsyncCallback callback, object asyncState)
        {
            // ToList makes T a List<Template>, which is the type EndGetListOfTemplates casts to.
            return this.OnInstance(instanceId, instance => instance.Model.Package.Templates.Select(t => new Template { Name = t.Name, Description = t.Description }).ToList(), callback, asyncState);
        }

        public IEnumerable<Template> EndGetListOfTemplates(IAsyncResult asyncResult)
        {
            return End<List<Template>>(asyncResult);
        }

        /// <summary>Sets the offline dataset to a template's values.</summary>
        public IAsyncResult BeginApplyValuesOfTemplate(string instanceId, string templateName, AsyncCallback callback, object asyncState)
        {
            return this.OnInstance(instanceId, instance => { instance.Model.ApplyTemplate(templateName); return true; }, callback, asyncState);
        }

        public void EndApplyValuesOfTemplate(IAsyncResult asyncResult)
        {
            End<bool>(asyncResult);
        }

        /// <summary>The parameters (all, or those the filter names) with their values in an edit context, usually the offline dataset.</summary>
        public IAsyncResult BeginGetParameter(string instanceId, EditContextReference editContext, ParameterFilter paramFilter, AsyncCallback callback, object asyncState)
        {
            // Runs as device work, because Read gets a channel. A filter with no names lets every
            // variable through.
            return this.OnDevice(instanceId, Guid.Empty, (instance, work) => instance.Model.Variables
                .Where(v => paramFilter?.Names == null || paramFilter.Names.Count == 0 || paramFilter.Names.Contains(v.Name))
                .Select(v => new FdiParameter
                {
                    Name = v.Name, Label = v.Label, Unit = v.Unit,
                    Value = v.Text(instance.Model.Read(new ReadSpecifier(new NodeSpecifier(v.Path, false), AttributeType.Value), editContext ?? EditContextReference.OfflineParameters, 0, instance.Channel(work)).Value?.Value)
                }).ToList(), callback, asyncState);
        }

        public IEnumerable<FdiParameter> EndGetParameter(IAsyncResult asyncResult)
        {
            return End<List<FdiParameter>>(asyncResult);
        }

        /// <summary>Sets parameters of the offline dataset.</summary>
        public IAsyncResult BeginSetParameter(string instanceId, IEnumerable<FdiParameter> parameters, AsyncCallback callback, object asyncState)
        {
            // A null list throws inside the task, while an empty list yields an empty result. The
            // path "/" plus Name maps, for example, "Tag" to "/Tag", and null is passed as the
            // channel.
            return this.OnInstance(instanceId, instance => (parameters ?? throw new FdiNothingToDoException("No parameters")).Select(p => new SetParameterResult
            {
                Name = p.Name,
                StatusCode = instance.Model.Write(new WriteSpecifier(new NodeSpecifier("/" + p.Name, false), new DataValue { Value = p.Value }), EditContextReference.OfflineParameters, null).StatusCode
            }).ToList(), callback, asyncState);
        }

        public IEnumerable<SetParameterResult> EndSetParameter(IAsyncResult asyncResult)
        {
            return End<List<SetParameterResult>>(asyncResult);
        }

        #endregion

        #region Direct access, locks, edit mode

        /// <summary>Starts direct access to the device; the instance must hold a lock.</summary>
        public IAsyncResult BeginInitDirectAccess(string instanceId, string context, AsyncCallback callback, object asyncState)
        {
            return this.OnInstance(instanceId, instance => { instance.Model.InitDirectAccess(); return true; }, callback, asyncState);
        }

        public void EndInitDirectAccess(IAsyncResult asyncResult)
        {
            End<bool>(asyncResult);
        }

        /// <summary>Sends a HART command frame (hex bytes: command, data) to the device; returns the response code and data in hex.</summary>
        public IAsyncResult BeginTransfer(string instanceId, string sendData, AsyncCallback callback, object asyncState)
        {
            // Transfer gets the work's channel, so the frame travels under Run with Guid.Empty as
            // the transaction id.
            return this.OnDevice(instanceId, Guid.Empty, (instance, work) => instance.Model.Transfer(sendData, instance.Channel(work)), callback, asyncState);
        }

        public string EndTransfer(IAsyncResult asyncResult)
        {
            return End<string>(asyncResult);
        }

        /// <summary>Ends direct access.</summary>
        public IAsyncResult BeginExitDirectAccess(string instanceId, bool invalidateCache, AsyncCallback callback, object asyncState)
        {
            return this.OnInstance(instanceId, instance => { instance.Model.ExitDirectAccess(invalidateCache); return true; }, callback, asyncState);
        }

        public void EndExitDirectAccess(IAsyncResult asyncResult)
        {
            End<bool>(asyncResult);
        }

        /// <summary>Locks a node ("/" is the device).</summary>
        public IAsyncResult BeginInitLock(string instanceId, NodeSpecifier node, string context, AsyncCallback callback, object asyncState)
        {
            // A null node passes a null path to Lock.
            return this.OnInstance(instanceId, instance => { instance.Model.Lock(node?.NodePath); return true; }, callback, asyncState);
        }

        public void EndInitLock(IAsyncResult asyncResult)
        {
            End<bool>(asyncResult);
        }

        /// <summary>Releases the lock of a node.</summary>
        public IAsyncResult BeginExitLock(string instanceId, NodeSpecifier node, AsyncCallback callback, object asyncState)
        {
            return this.OnInstance(instanceId, instance => { instance.Model.Unlock(node?.NodePath); return true; }, callback, asyncState);
        }

        public void EndExitLock(IAsyncResult asyncResult)
        {
            End<bool>(asyncResult);
        }

        public IAsyncResult BeginEnterEditMode(string instanceId, NodeSpecifier node, string context, AsyncCallback callback, object asyncState)
        {
            return this.EditMode(instanceId, node, true, callback, asyncState);
        }

        public void EndEnterEditMode(IAsyncResult asyncResult)
        {
            End<bool>(asyncResult);
        }

        public IAsyncResult BeginExitEditMode(string instanceId, NodeSpecifier node, AsyncCallback callback, object asyncState)
        {
            return this.EditMode(instanceId, node, false, callback, asyncState);
        }

        public void EndExitEditMode(IAsyncResult asyncResult)
        {
            End<bool>(asyncResult);
        }

        public IAsyncResult BeginAbortEditMode(string instanceId, NodeSpecifier node, AsyncCallback callback, object asyncState)
        {
            // Abort passes enter false, just like BeginExitEditMode.
            return this.EditMode(instanceId, node, false, callback, asyncState);
        }

        public void EndAbortEditMode(IAsyncResult asyncResult)
        {
            End<bool>(asyncResult);
        }

        #endregion

        /// <summary>Unloads every package instance of the session.</summary>
        public void Dispose()
        {
            lock (_Instances)
            {
                // Disposing and clearing under one lock means a concurrent Get finds either a live
                // instance or none at all.
                _Instances.Values.ToList().ForEach(i => i.Dispose());
                _Instances.Clear();
            }
        }

        #region Private

        private static string Repository(string pkgRepositoryPath)
        {
            // For example, a null or "" path gives the Packages folder inside the folder of the
            // executing assembly. Any other path is used unchanged.
            return string.IsNullOrEmpty(pkgRepositoryPath) ? Path.Combine(PathUtility.GetUFdiDtmHostPath, "Packages") : pkgRepositoryPath;
        }

        private static CatalogItem ToCatalogItem(Package package)
        {
            return new CatalogItem
            {
                PackageId = package.Id, DeviceTypeId = package.DeviceTypeId, Manufacturer = package.Manufacturer,
                DeviceModel = package.Model, Version = package.Version, PackagePath = package.Folder
            };
        }

        private static List<FailedParameter> ToFailed(List<Tuple<Node, Exception>> failed)
        {
            // DeviceModel.Status maps each node's exception to a status code, and the exception's
            // message is copied as ErrorMessage.
            return failed.Select(f => new FailedParameter { Name = f.Item1.Name, Label = f.Item1.Label, StatusCode = DeviceModel.Status(f.Item2), ErrorMessage = f.Item2.Message }).ToList();
        }

        private static T NotEmpty<T>(T list) where T : System.Collections.ICollection
        {
            // A null list and a list with Count 0 both raise FdiNothingToDoException.
            return list != null && list.Count > 0 ? list : throw new FdiNothingToDoException("Nothing to do");
        }

        private PackageInstance Get(string instanceId)
        {
            lock (_Instances)
            {
                // A null key would make TryGetValue throw ArgumentNullException. Mapping it to the
                // empty string turns it into the InvalidInstanceIdException fault instead.
                return _Instances.TryGetValue(instanceId ?? string.Empty, out PackageInstance instance) ? instance
                    : throw new InvalidInstanceIdException("No package instance " + instanceId + " in this session");
            }
        }

        /// <summary>The instance whose work a response or a cancel is for, loaded through this channel or another of the client's.</summary>
        private PackageInstance Waiting(string instanceId)
        {
            // PackageInstance.Find is tried first, so a response or a cancel sent through the
            // client's other channel reaches an instance this handler loaded. The session's own
            // dictionary is the fallback.
            return PackageInstance.Find(instanceId) ?? this.Get(instanceId);
        }

        /// <summary>Starts work on a thread of its own; the task is the IAsyncResult, with the caller's state.</summary>
        private IAsyncResult Start<T>(Func<T> work, AsyncCallback callback, object asyncState)
        {
            // asyncState becomes the task's AsyncState, so the returned IAsyncResult reports the
            // caller's state as the Begin/End pattern expects. LongRunning asks for a thread of
            // its own, since works can block while they wait for the client.
            Task<T> task = Task.Factory.StartNew(state => work(), asyncState, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            // The continuation runs after the task completes, whether it faulted or not. The
            // callback then calls End, which yields the result or the exception.
            if (callback != null) task.ContinueWith(t => callback(t), TaskContinuationOptions.ExecuteSynchronously);
            return task;
        }

        private IAsyncResult Start(Action work, AsyncCallback callback, object asyncState)
        {
            // Wraps the Action as a Func that returns true, which yields a Task<bool>.
            return this.Start(() => { work(); return true; }, callback, asyncState);
        }

        private IAsyncResult OnInstance<T>(string instanceId, Func<PackageInstance, T> work, AsyncCallback callback, object asyncState)
        {
            // Get runs inside the task, so an unknown instance id surfaces at End, not at Begin.
            return this.Start(() => work(this.Get(instanceId)), callback, asyncState);
        }

        private IAsyncResult OnDevice<T>(string instanceId, Guid transactionId, Func<PackageInstance, PackageInstance.Work, T> work, AsyncCallback callback, object asyncState)
        {
            // Run receives the transaction id that Cancel and the Send*Response calls use to reach
            // this work.
            return this.OnInstance(instanceId, instance => instance.Run(transactionId, w => work(instance, w)), callback, asyncState);
        }

        private IAsyncResult EditMode(string instanceId, NodeSpecifier node, bool enter, AsyncCallback callback, object asyncState)
        {
            return this.OnInstance(instanceId, instance =>
            {
                try
                {
                    instance.Model.EditMode(node?.NodePath, enter);
                    return true;
                }
                catch (FdiException ex)
                {
                    // Only an FdiException is rewrapped, as uFdiDtmHostException with its message.
                    // Other exceptions pass through unchanged.
                    throw new uFdiDtmHostException(ex.Message);
                }
            }, callback, asyncState);
        }

        /// <summary>The result of a work, or its exception as thrown.</summary>
        private static T End<T>(IAsyncResult asyncResult)
        {
            // The cast must match the Task<T> that Start created exactly. GetAwaiter().GetResult()
            // blocks until the task completes and then rethrows the work's own exception rather
            // than an AggregateException.
            return ((Task<T>)asyncResult).GetAwaiter().GetResult();
        }

        #endregion
    }
}
