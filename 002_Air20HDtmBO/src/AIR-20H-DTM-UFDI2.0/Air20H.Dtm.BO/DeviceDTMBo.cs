/*
 * Acts as the COM-registered business object of a HART device DTM. It connects any number of DTM
 * user interface instances to the FDI service held by the device model. Each UI instance registers
 * a connector under its invoke id. UI requests arrive as serialized strings and are deserialized
 * into FDI data contracts, then forwarded as Begin/End calls. Each completion callback wraps the
 * result or error in an FdiResponse and broadcasts it, serialized, to every registered connector.
 * Pending Browse, Read, Write and InvokeAction operations are tracked for Cancel, and
 * subscriptions are tracked so service data-change events reach the UIs. Save, Load, Export and
 * Import pack DtmInfo, protocol-implementation fields and the offline parameter set into one list
 * stored under "PersistenceData".
 */
namespace AIR20H.Bo.DTMBO
{
    using AIR20H.Bo.DTMBO.DeviceModel;
    using Jigfdt;
    using Jigfdt.fdt100;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Text;
    using uDTM.Common;
    using uDTM.Common.DataContracts;
    using uDTM.Core;
    using uDTM.Core2;
    using uDTM.DataTypes;
    using uDTM.Hart;
    using uDTMBase.Common;
    using uDTMBase.DeviceDtm;
    using uDTMBase.DeviceDtm.DeviceModel;
    using uFDI.Infrastructure.Datatypes;
    using uFDI.Infrastructure.DeviceAccess;
    using uFdiDtm.Common;
    using uFdiDtm.Common.Utility;
    using uFdiDtm.DataContracts;
    using uFdiDtm.DataContracts.ActionManagement;
    using uFdiDtm.DataContracts.Catalog;
    using uFdiDtm.DataContracts.PackageInstanceManagement;
    using Microsoft.Win32;
    using uDTM.Hart.Core.DataTypes;

    /// <summary>Device DTM business object class</summary>
    [ComVisible(true)]
    [Guid("0175f76c-eb58-4378-8b24-94dc92ae4753")]
    [ProgId("ZALVORIO Res-AIR20H.BO.V10")]
    [ClassInterface(ClassInterfaceType.None)]
    public class DeviceDtmBo : UDeviceDtm, IUDtmUIConnector2
    {
        /// <summary>The activex map2</summary>
        private IDictionary<string, IUDtmBOConnector2> _ActiveXMap2;

        /// <summary>The data change callback map</summary>
        private Dictionary<SubscriptionId, DataChangeCallback> _DataChangeCallbackMap;

        /// <summary>The invoke id map</summary>
        private IDictionary<string, IAsyncResult> _InvokeIdMap;

        /// <summary>The device model
        /// </summary>
        private DeviceDtmBOModel _DeviceModel;

        /// <summary>The about function
        /// </summary>
        private Function _AboutFunction;

        /// <summary>Initializes a new instance of the <see cref="DeviceDtmBo" /> class.</summary>
        public DeviceDtmBo()
        {
            // The assembly's full path is split into directory and file name. InitializeLogger
            // reads Logging.Config from this directory, and LoadPersistedData later recombines the
            // two parts to locate the package, although by then the values come from the persisted
            // DtmInfo.
            var dtmPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
            this._DtmInfo.Path = System.IO.Path.GetDirectoryName(dtmPath);
            this._DtmInfo.AssemblyName = System.IO.Path.GetFileName(dtmPath);
            // This is the ProgId of the UI component the frame hosts for this DTM. It differs from
            // this class's own ProgId attribute only in the UI versus BO segment, so renaming one
            // side means checking the other.
            this._DtmInfo.ActivexProgId = "ZALVORIO Res-AIR20H.UI.V10";
            // The device type id is the class's Guid attribute value as a string, so it always
            // matches the COM class id under which ComRegister writes the categories.
            this._DtmInfo.DtmDevTypeID = typeof(DeviceDtmBo).GUID.ToString();
            // Shared application data for all users is used, and the path ends with a separator so
            // callers can append file names directly.
            this._DtmInfo.AppDataPath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), @"ZALVORIO" + "\\AIR-20H-DTM" + "\\");
            // Both the UI registration calls and the asynchronous completion callbacks on other
            // threads touch the connector map and the pending-operation map, which is why they are
            // concurrent dictionaries. The subscription callback map is a plain Dictionary.
            this._ActiveXMap2 = new ConcurrentDictionary<string, IUDtmBOConnector2>();
            this._InvokeIdMap = new ConcurrentDictionary<string, IAsyncResult>();
            // This map holds one entry per subscription created through CreateSubscription.
            // OnServiceClientDataChanged forwards a change event only when its subscription id is
            // found here.
            this._DataChangeCallbackMap = new Dictionary<SubscriptionId, DataChangeCallback>();
        }

        /// <summary>Initializes the logger.</summary>
        protected override void InitializeLogger()
        {
            // Log files go to the per-user local application data folder, while the logging
            // configuration file is read from beside the assembly using the Path set in the
            // constructor or loaded from persisted DtmInfo.
            string logpath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
            string configFile = System.IO.Path.Combine(this._DtmInfo.Path, "Logging.Config");
            this._Log = new Logger("uDTM", logpath, configFile);
        }


        /// <summary>Prepares to releasecommunication.</summary>
        /// <returns>
        /// The release communicaion status.
        /// </returns>
        public override bool PrepareToReleaseCommunication()
        {
            this._Log.Info("DeviceDtmBo (+) PrepareToReleaseCommunication");
            // The flag is set by InvokeAction before the service call and cleared in that call's
            // completion or failure path. While a method or action runs, communication cannot be
            // released, and the frame gets false.
            if (this._DeviceModel.IsActionInProgress)
            {
                this._Log.Error("DeviceDtmBo::PrepareToReleaseCommunication:Failed to release communication, Method/Action in progress");
                return false;
            }

            // The registered UI is asked through a CloseCommRequested event carrying the text
            // "True". A false result vetoes the release, so the base release runs only after both
            // this check and the action check pass.
            if (!this.NotifyDtmEvent(EventTypes.CloseCommRequested, true.ToString()))
            {
                this._Log.Error("DeviceDtmBo::PrepareToReleaseCommunication:Failed to release communication, UI Component rejects the release communication");
                return false;
            }

            this._Log.Info("DeviceDtmBo :: PrepareToReleaseCommunication: Returning boolean value ");
            return base.PrepareToReleaseCommunication();
        }

        /// <summary>Sets the language.</summary>
        /// <param name="languageId">The language id.</param>
        /// <returns>
        /// status of the language set function
        /// </returns>
        public override bool SetLanguage(int languageId)
        {
            // The language is stored on the device model before the base call.
            // OnDeviceModelInitialized compares it with the Russian language code to pick the
            // Maintenance and About labels.
            this._DeviceModel.LanguageId = languageId;
            return base.SetLanguage(languageId);
        }

        /// <summary>Called when [device model initialized].</summary>
        private void OnDeviceModelInitialized()
        {
            // Every link of the package and function chain must be non-null, otherwise no group
            // function is pruned and no Maintenance function is added. This handler runs when the
            // device model raises its initialized event, after InitializeDtmFunctions has built
            // both lists.
            if (this._DeviceModel.PackageInfo != null && this._DeviceModel.PackageInfo.InstanceInfo != null && this._DeviceModel.PackageInfo.InstanceInfo.EntryPoints != null && this._DtmFunctions != null && this._DtmFunctions.Functions != null && this._DtmFunctions.Functions.StandardFunctionList != null)
            {
                // The two group functions are located by FDT application id rather than by
                // function id. Find returns null when a group is already gone, and removing null
                // from a list of reference types just returns false.
                var onlineGroupFunction = this._DtmFunctions.Functions.StandardFunctionList.Find(x => x.ApplicationId.ApplicationId.Equals(FdtApplicationIds.FdtApDTMDevice));
                var offlineGroupFunction = this._DtmFunctions.Functions.StandardFunctionList.Find(x => x.ApplicationId.ApplicationId.Equals(FdtApplicationIds.FdtApDTMOffline));
                // With no entry points at all, both the online and offline menu groups are
                // dropped. The later checks would reach the same result, because HasOnlineMenu
                // returns false for an empty list and neither offline path can match.
                if (this._DeviceModel.PackageInfo.InstanceInfo.EntryPoints.Count() == 0)
                {
                    this._DtmFunctions.Functions.StandardFunctionList.Remove(onlineGroupFunction);
                    this._DtmFunctions.Functions.StandardFunctionList.Remove(offlineGroupFunction);
                }

                // The online group survives only if at least one of the six online root menu paths
                // checked by HasOnlineMenu is present.
                if (!this.HasOnlineMenu(this._DeviceModel.PackageInfo.InstanceInfo.EntryPoints))
                {
                    this._DtmFunctions.Functions.StandardFunctionList.Remove(onlineGroupFunction);
                }

                // The offline group survives if either the standard or the legacy offline root
                // menu is present. For example, entry points containing only "/root_menu" keep the
                // online group and remove the offline group.
                if (!this._DeviceModel.PackageInfo.InstanceInfo.EntryPoints.Any(x => x.RootMenuPath.Equals("/offline_root_menu")))
                {
                    if (!this._DeviceModel.PackageInfo.InstanceInfo.EntryPoints.Any(x => x.RootMenuPath.Equals("/Legacy_offline_root_menu")))
                    {
                        this._DtmFunctions.Functions.StandardFunctionList.Remove(offlineGroupFunction);
                    }
                }

                // A maintenance root menu entry point causes an extra Maintenance function to be
                // added. The same path also counts as an online menu in HasOnlineMenu.
                var maintenanceEntryPoint = this._DeviceModel.PackageInfo.InstanceInfo.EntryPoints.Where(x => x.RootMenuPath.Equals("/maintenance_root_menu")).FirstOrDefault();

                if (maintenanceEntryPoint != null)
                {
                    var functionLabel = Strings.ENMaintenance;
                    // The numeric language id is compared as its decimal string. On a match, the
                    // Maintenance label and the About label are both switched to the Russian
                    // texts. This relies on _AboutFunction already having been created by
                    // InitializeDtmFunctions.
                    if (this._DeviceModel.LanguageId.ToString().Equals(Strings.RussionLanguageCode))
                    {
                        functionLabel = Strings.RUMaintenance;
                        this._AboutFunction.Label = Strings.RUAbout;
                    }

                    // Function id 999 is online-only, has a GUI, is resizable and is not
                    // printable. Its id is distinct from the 1230 to 1232 ids used in
                    // InitializeDtmFunctions.
                    var maintenanceFunction = new Function() { Name = "Maintenance", Label = functionLabel, Help = "Help text for Maintenance", HasGUI = BooleanType.btTrue, FunctionId = 999, Resizable = BooleanType.btTrue, Printable = BooleanType.btFalse, Status = new uDTM.Common.DataContracts.Status() { Enabled = BooleanType.btTrue }, OperationMode = OperationMode.Online };

                    // The function is appended only when the function list exists, and each raise
                    // of the initialized event appends another instance.
                    if (this._DtmFunctions.Functions.FunctionList != null)
                    {
                        this._DtmFunctions.Functions.FunctionList.Add(maintenanceFunction);
                    }
                }
            }
        }

        /// <summary>Determines whether the entry points hold an online root menu.</summary>
        /// <param name="entryPoints">The entry points.</param>
        /// <returns>true if one of the online root menus is an entry point</returns>
        private bool HasOnlineMenu(IEnumerable<EntryPoint> entryPoints)
        {
            // A null or empty sequence means no online menu. Count() enumerates the whole sequence
            // to decide emptiness.
            if (entryPoints == null || entryPoints.Count() == 0)
            {
                return false;
            }

            // A single matching entry point among the six online root menu paths is enough to
            // return true, and the order of the checks does not change the result. string.Equals
            // is ordinal and case-sensitive, so "/Root_Menu" does not match.
            if (entryPoints.Any(x => x.RootMenuPath.Equals("/process_variables_root_menu")))
            {
                return true;
            }

            if (entryPoints.Any(x => x.RootMenuPath.Equals("/maintenance_root_menu")))
            {
                return true;
            }

            if (entryPoints.Any(x => x.RootMenuPath.Equals("/diagnostic_root_menu")))
            {
                return true;
            }

            if (entryPoints.Any(x => x.RootMenuPath.Equals("/device_root_menu")))
            {
                return true;
            }

            if (entryPoints.Any(x => x.RootMenuPath.Equals("/Legacy_root_menu")))
            {
                return true;
            }

            if (entryPoints.Any(x => x.RootMenuPath.Equals("/root_menu")))
            {
                return true;
            }

            // None of the six online root menu paths matched. The offline-only paths
            // "/offline_root_menu" and "/Legacy_offline_root_menu" lead here and give false.
            return false;
        }

        /// <summary>This method will be called when DTM is registered.</summary>
        /// <param name="key">The key.</param>
        [ComRegisterFunction]
        public static void ComRegister(string key)
        {
            // The registration key arrives as a full registry path starting with the hive name.
            // Stripping that prefix gives a path relative to Registry.ClassesRoot, which the
            // following OpenSubKey call needs.
            StringBuilder sb = new StringBuilder(key);
            sb.Replace(@"HKEY_CLASSES_ROOT\", "");

            // The Implemented Categories subkey under the class key is opened writable. Each
            // category is then created as a child key whose default value holds a readable
            // description.
            RegistryKey rkSubkey = Registry.ClassesRoot.OpenSubKey(sb.ToString() + "\\Implemented Categories", true);

            //mandatory category implementation
            RegistryKey rSubKey = rkSubkey.CreateSubKey("{036D1490-387B-11D4-86E1-00E0987270B9}", RegistryKeyPermissionCheck.ReadWriteSubTree);
            // Writing with an empty value name sets the key's default value, here the category
            // description text.
            rSubKey.SetValue(string.Empty, "FDT DTM");
            rSubKey.Close();

            // A second fixed category key is created the same way, with its own description.
            rSubKey = rkSubkey.CreateSubKey("{036D1491-387B-11D4-86E1-00E0987270B9}", RegistryKeyPermissionCheck.ReadWriteSubTree);
            rSubKey.SetValue(string.Empty, "FDT DTM Device");
            rSubKey.Close();

            //Hart DTM category implementation

            var hartCategoryId = EnumUtility.GetEnumDescription(BusProtocols.HART);
            // The HART category key name is the description attribute of BusProtocols.HART read
            // through EnumUtility. Its default value is the enum member name, so the protocol
            // category follows the enum definition.
            rSubKey = rkSubkey.CreateSubKey(hartCategoryId, RegistryKeyPermissionCheck.ReadWriteSubTree);
            rSubKey.SetValue(string.Empty, BusProtocols.HART.ToString());
            rSubKey.Close();
            // The parent Implemented Categories key is closed only after all three child keys have
            // been written and closed.
            rkSubkey.Close();
        }

        /// <summary>This method will be called when DTM is unregistered.</summary>
        /// <param name="key">The key.</param>
        [ComUnregisterFunction]
        public static void ComUnregister(string key)
        {
            StringBuilder sb = new StringBuilder(key);
            sb.Replace(@"HKEY_CLASSES_ROOT\", "");
            // The class key is opened writable and closed immediately. The null-conditional close
            // tolerates a key that no longer exists.
            RegistryKey rkSubkey = Registry.ClassesRoot.OpenSubKey(sb.ToString(), true);
            rkSubkey?.Close();
            // The whole class key tree is deleted, including the Implemented Categories entries
            // written by ComRegister.
            Registry.ClassesRoot.DeleteSubKeyTree(sb.ToString());
        }

        /// <summary>Gets the protocol specific device DTM implementation.</summary>
        /// <param name="protocol">The protocol.</param>
        /// <returns>
        /// The Device DTM Implementation object.
        /// </returns>
        protected override UDeviceDtmImpl GetProtocolSpecificDeviceDtmImpln(Protocols protocol)
        {
            this._Log.Info("DeviceDtmBo (+) GetProtocolSpecificDeviceDtmImpln");
            UDeviceDtmImpl deviceDtmImpln = null;
            // Only the HART protocol produces an implementation. Any other protocol value returns
            // null.
            if (protocol == Protocols.HART)
            {
                // The implementation receives the current DtmInfo, device model, package and
                // logger. LoadPersistedData therefore creates the device model and loads the
                // package before calling this method.
                deviceDtmImpln = new UHartDeviceDtmImpln(
                                            this._DtmInfo, 
                                            this._FrameInfo, 
                                            this._ParentDtmnfo,
                                            this._DeviceModel, 
                                            this._FdtContainer, 
                                            this._Package, 
                                            this._Log, 
                                            this);
                // The channel configuration file name is set as a side effect of choosing the HART
                // implementation.
                this._ChannelConfigurationFile = "HartDtmChannels.xml";
            }

            this._Log.Info("DeviceDtmBo :: GetProtocolSpecificDeviceDtmImpln: Returning Device DtmImpl");
            return deviceDtmImpln;
        }

        #region FDT 2.0 DTM Initialization methods

        /// <summary>Initializes the dynamic menu.</summary>
        protected override void InitializeDtmFunctions()
        {
            this._DtmFunctions = new FdtDtmFunctions();
            Functions lFunctions = new Functions();
            lFunctions.Label = "Functions";
            lFunctions.Name = "Functions";
            lFunctions.Help = string.Empty;

            // The About function (id 1230) is offered online and offline. It is kept in a field so
            // OnDeviceModelInitialized can relabel it for Russian.
            this._AboutFunction = new Function() { Name = "About", Label = "About", Help = "Help text for About", HasGUI = BooleanType.btTrue, FunctionId = 1230, Resizable = BooleanType.btTrue, Printable = BooleanType.btFalse, Status = new uDTM.Common.DataContracts.Status() { Enabled = BooleanType.btTrue }, OperationMode = OperationMode.Both };
            // The online group (id 1231) is tagged with the device application id and the offline
            // group (id 1232) with the offline application id. OnDeviceModelInitialized later
            // finds and prunes these groups by those application ids.
            StandardFunction onlineFunction = new StandardFunction() { Name = "OnlineMenuGroup", Help = " text for Configuration", FunctionId = 1231, PrintableStandardFunction = BooleanType.btFalse, OperationMode = OperationMode.Online, Status = new uDTM.Common.DataContracts.Status() { Enabled = BooleanType.btTrue }, ApplicationId = new FdtApplicationId() { ApplicationId = FdtApplicationIds.FdtApDTMDevice } };
            StandardFunction offlineFunction = new StandardFunction() { Name = "OfflineMenuGroup", Help = " text for Configuration", FunctionId = 1232, PrintableStandardFunction = BooleanType.btFalse, OperationMode = OperationMode.Offline, Status = new uDTM.Common.DataContracts.Status() { Enabled = BooleanType.btTrue }, ApplicationId = new FdtApplicationId() { ApplicationId = FdtApplicationIds.FdtApDTMOffline } };
            // The function container is created again here, and the instance assigned on the first
            // line of the method is discarded.
            this._DtmFunctions = new FdtDtmFunctions();
            this._DtmFunctions.Functions = new Functions()
            {
                Name = "ExFuns1",
                Label = "External Functions",
                Help = "Help text for External Functions 1"
            };

            this._DtmFunctions.Functions.StandardFunctionList = new List<StandardFunction>();
            this._DtmFunctions.Functions.StandardFunctionList.Add(onlineFunction);
            this._DtmFunctions.Functions.StandardFunctionList.Add(offlineFunction);
            this._DtmFunctions.Functions.FunctionList = new List<Function>();
            this._DtmFunctions.Functions.FunctionList.Add(this._AboutFunction);
            // The default ids must match the functions built above: 1230 is About, 1232 is the
            // offline group and 1231 is the online group. Changing a function id means updating
            // these three values too.
            this._DtmFunctions.DefaultFunctionId = 1230;
            this._DtmFunctions.OfflinedefaultFunctionId = 1232;
            this._DtmFunctions.OnlinedefaultFunctionId = 1231;
        }

        /// <summary>Creates the device model.</summary>
        /// <returns>
        /// Device Model
        /// </returns>
        protected override IUDeviceDtmBOModel CreateDeviceModel()
        {
            // This instance is passed for both of the first two constructor parameters, and the
            // language id from DtmInfo is cast to int.
            this._DeviceModel = new DeviceDtmBOModel(this, this, this._DtmInfo, (int)this._DtmInfo.LanguageID, this._Log);
            // The model's initialized event and the three FDI service events are wired here and
            // unhooked in Dispose. Every call creates a new model and hooks these handlers on it.
            this._DeviceModel.OnDeviceModelInitialized += this.OnDeviceModelInitialized;
            this._DeviceModel.FdiService.DataChanged += this.OnServiceClientDataChanged;
            this._DeviceModel.FdiService.OnHandleActionRequest += this.OnHandleActionRequested;
            this._DeviceModel.FdiService.OnWarningMessageDialog += this.OnWarningMessageDialog;
            return this._DeviceModel;
        }

        /// <summary>Gets the data to persist.</summary>
        /// <returns>
        /// The collection of data to be persisted.
        /// </returns>
        private List<PersistantStorage> GetDataToPersist()
        {
            List<PersistantStorage> deviceDTMConfigFields = new List<PersistantStorage>();

            // The clone lets UserInfo be cleared for persistence without touching the live
            // _DtmInfo. As a result, a DtmInfo restored by Load has no user information.
            DtmInfo dtmInfo = this._DtmInfo.Clone();
            dtmInfo.UserInfo = null;
            string dtmInfoXML = Serializer<DtmInfo>.Serialize(dtmInfo);

            // A failed serialization aborts the whole collection with null. Both Save overloads
            // then write an empty list under "PersistenceData".
            if (dtmInfoXML == null)
            {
                this._Log.Error(string.Format("DeviceDtmBo::GetDataToPersist: Failed to serialize the DtmInfo. "));
                return null;
            }

            deviceDTMConfigFields.Add(new PersistantStorage { Key = @"DtmInfo", Value = dtmInfoXML });

            // Add DTM Impl custom fields
            if (!this._DeviceDtmImpl.Save(ref deviceDTMConfigFields))
            {
                // The protocol implementation adds its own fields to the same list through the ref
                // parameter. A false return discards everything collected so far.
                this._Log.Error("DeviceDtmBo::GetDataToPersist: Result is null");
                return null;
            }

            // The empty string is passed to BeginGetParameters and the completion callback does
            // nothing. The calling thread blocks on the wait handle until the device model has the
            // parameter set, and EndGetParameters then returns it.
            IAsyncResult result = this._DeviceModel.BeginGetParameters(string.Empty, callback => { }, null);
            result.AsyncWaitHandle.WaitOne();

            // The offline parameter set is serialized with the data contract serializer. The outer
            // list uses the generic Serializer, so the two layers use different formats.
            string diOfflineData = uFdiDtm.Common.Utility.DataContractSerializer<DtmVariables>.Serialize(this._DeviceModel.EndGetParameters(result));

            if (diOfflineData == null)
            {
                this._Log.Error(string.Format("DeviceDtmBo::GetDataToPersist: Failed to serialize the Offline Dataset information. "));
                return null;
            }

            // The resulting list holds DtmInfo first, then the implementation's fields, then
            // OfflineData. Load looks entries up by key, so the order itself does not matter.
            deviceDTMConfigFields.Add(new PersistantStorage { Key = @"OfflineData", Value = diOfflineData });

            return deviceDTMConfigFields;
        }
        #endregion DTM Initialization methods

        #region FDT 2.0 DTM Persistence methods

        /// <summary>Saves the device dtm instance specific data to the Stream.</summary>
        /// <param name="pStream">The stream.</param>
        /// <param name="fClearDirty">if set to <c>true</c> [f clear dirty].</param>
        public override void Save(UCOMIStream pStream, bool fClearDirty)
        {
            this._Log.Info("DeviceDtmBo:: (+) Save (UCOMIStream pStream, bool fClearDirty)");
            if (pStream == null)
            {
                this._Log.Error("DeviceDtmBo:: (-) Save(UCOMIStream pStream, bool fClearDirty): Failed to save the data. pStream object is null");
                return;
            }

            // The write manager wraps the COM stream and the clear-dirty flag. It is disposed when
            // the using block ends, including on the early return after a failed write.
            using (WritePersistManager writePersistManager = new WritePersistManager(pStream, fClearDirty, this._Log))
            {
                List<PersistantStorage> deviceDTMConfigFields = this.GetDataToPersist();
                if (deviceDTMConfigFields == null)
                {
                    // A null result from GetDataToPersist is replaced with an empty list, so the
                    // "PersistenceData" key is still written.
                    deviceDTMConfigFields = new List<PersistantStorage>();
                }
                string data = Serializer<List<PersistantStorage>>.Serialize(deviceDTMConfigFields);

                // The whole persisted state goes under the single key "PersistenceData". Both Load
                // overloads read this same key back.
                bool isSuccessful = writePersistManager.Write("PersistenceData", data);
                if (!isSuccessful)
                {
                    this._Log.Error("DeviceDtmBo:: (-) Save(UCOMIStream pStream, bool fClearDirty): Failed to save the dtm instance data to the stream");
                    return;
                }

                if (isSuccessful)
                {
                    // The implementation's OnParameterChanged runs only after the write has
                    // succeeded.
                    this._DeviceDtmImpl.OnParameterChanged();
                }
            }

            this._Log.Info("DeviceDtmBo:: (-) Save(UCOMIStream pStream, bool fClearDirty): Success");
        }

        /// <summary>Saves to the persistant storage.</summary>
        /// <param name="pPropBag">The p property bag.</param>
        /// <param name="fClearDirty">if set to <c>true</c> [f clear dirty].</param>
        /// <param name="fSaveAllProperties">if set to <c>true</c> [f save all properties].</param>
        public override void Save(Jigfdt.COMInterop.UCOMIPropertyBag pPropBag, bool fClearDirty, bool fSaveAllProperties)
        {
            this._Log.Info("DeviceDtmBo:: (+) Save(UCOMIPropertyBag pPropBag, bool fClearDirty, bool fSaveAllProperties)");
            if (pPropBag == null)
            {
                this._Log.Error("DeviceDtmBo:: (-) Save(UCOMIPropertyBag pPropBag, bool fClearDirty, bool fSaveAllProperties): Failed to save the data. pPropBag object is null");
                return;
            }

            // This overload does the same as the stream one, but targets a property bag and passes
            // fSaveAllProperties through to the write manager.
            using (WritePersistManager writePersistManager = new WritePersistManager(pPropBag, fClearDirty, fSaveAllProperties, this._Log))
            {
                List<PersistantStorage> deviceDTMConfigFields = this.GetDataToPersist();
                if (deviceDTMConfigFields == null)
                {
                    deviceDTMConfigFields = new List<PersistantStorage>();
                }
                string data = Serializer<List<PersistantStorage>>.Serialize(deviceDTMConfigFields);

                // The key name must stay "PersistenceData" to match the property bag Load
                // overload.
                bool isSuccessful = writePersistManager.Write("PersistenceData", data);
                if (!isSuccessful)
                {
                    this._Log.Error("DeviceDtmBo:: (-) SaveSave(UCOMIPropertyBag pPropBag, bool fClearDirty, bool fSaveAllProperties): Failed to save the dtm instance data to the Propertybag stream");
                    return;
                }

                if (isSuccessful)
                {
                    // As in the stream variant, OnParameterChanged is called only after a
                    // successful write.
                    this._DeviceDtmImpl.OnParameterChanged();
                }
            }

            this._Log.Info("DeviceDtmBo:: (-) SaveSave(UCOMIPropertyBag pPropBag, bool fClearDirty, bool fSaveAllProperties): Success");
        }

        /// <summary>Loads device dtm instance specific data from the Stream.</summary>
        /// <param name="pStream">The stream.</param>
        public override void Load(UCOMIStream pStream)
        {
            // The logger is initialized first because Load can be the first call on a fresh
            // instance, and every step below logs.
            this.InitializeLogger();

            this._Log.Info("DeviceDtmBo::(+) Load(UCOMIStream pStream)");

            if (pStream == null)
            {
                this._Log.Error("DeviceDtmBo::Load(UCOMIStream pStream) (-) Failed: pStream is NULL.");
                return;
            }

            List<PersistantStorage> persistantStorageMap = null;
            using (ReadPersistManager readPersistManager = new ReadPersistManager(pStream, this._Log))
            {
                object data = null;
                // A missing or unreadable "PersistenceData" entry ends Load with only a logged
                // error. The DTM then has no device model or implementation from this call.
                if (!readPersistManager.Read("PersistenceData", ref data))
                {
                    this._Log.Error("DeviceDtmBo::Load(UCOMIStream pStream) (-) Failed: Failed to get the date from the stream");
                    return;
                }

                // Trim('\0') removes leading and trailing NUL characters from the string read from
                // the stream before XML deserialization. The property bag overload does not trim.
                persistantStorageMap = Serializer<List<PersistantStorage>>.Deserialize(((string)data).Trim('\0'));
            }

            // A map without a DtmInfo entry is rejected here. LoadPersistedData repeats the same
            // check because both Load overloads call it.
            PersistantStorage dtmInfoField = persistantStorageMap.Find(K => K.Key.Equals(@"DtmInfo"));
            if (dtmInfoField == null)
            {
                this._Log.Error("DeviceDtmBo::Load(UCOMIStream pStream) (-) Failed: Failed to get Dtm Info from the stream");
                return;
            }

            this.LoadPersistedData(persistantStorageMap); 

            this._Log.Info("DeviceDtmBo::Load(UCOMIStream pStream): Success");
        }

        /// <summary>Loads the persisted data.</summary>
        /// <param name="persistantStorageMap">The persistant storage map.</param>
        private void LoadPersistedData(List<PersistantStorage> persistantStorageMap)
        {
            PersistantStorage dtmInfoField = persistantStorageMap.Find(K => K.Key.Equals(@"DtmInfo"));
            if (dtmInfoField == null)
            {
                this._Log.Error("DeviceDtmBo::Load (-) Failed: Failed to get Dtm Info from the stream or Property Bag");
                return;
            }

            // The persisted DtmInfo replaces the one built in the constructor. From here on, Path,
            // AssemblyName, Protocol and LanguageID come from the saved data.
            this._DtmInfo = Serializer<DtmInfo>.Deserialize(dtmInfoField.Value.ToString());
            // Two fields share the name _DeviceModel. CreateDeviceModel assigns this class's
            // private field, and its return value is stored in the base class field, so both refer
            // to the same new model.
            base._DeviceModel = this.CreateDeviceModel();
            // The package is located by recombining the persisted Path and AssemblyName and is
            // loaded before the implementation is created, because the implementation's
            // constructor receives _Package.
            this._Package = new FdtDtmPackage(System.IO.Path.Combine(this._DtmInfo.Path, this._DtmInfo.AssemblyName), this._Log);
            this._Package.Load();
            // The implementation is chosen by the persisted protocol. For a non-HART protocol this
            // returns null.
            this._DeviceDtmImpl = this.GetProtocolSpecificDeviceDtmImpln(this._DtmInfo.Protocol);
            this._DeviceDtmImpl.IsInterpreterDtm = this._IsInterpreterDtm;
            // The implementation reads its own fields from the same map that held DtmInfo and
            // OfflineData.
            this._DeviceDtmImpl.Load(persistantStorageMap);

            // OfflineData is optional here. Its absence is only logged, unlike Import, which fails
            // without it.
            PersistantStorage offlineDataField = persistantStorageMap.Find(K => K.Key.Equals(@"OfflineData"));

            if (offlineDataField == null)
            {
                this._Log.Info("DeviceDtmBo::Load:offlineData not available in the persisted stream or property bag object");
            }
            else
            {                
                var diOfflineData = uFdiDtm.Common.Utility.DataContractSerializer<DtmVariables>.Deserialize(offlineDataField.Value.ToString());
                // Offline values are applied only once the device model has package instance
                // information. Otherwise the deserialized set is silently skipped.
                if (this._DeviceModel.PackageInfo != null && this._DeviceModel.PackageInfo.InstanceInfo != null)
                {
                    // The callbacks are no-ops, and EndSetParameters blocks until the set
                    // completes. An exception is logged, and loading continues with whatever
                    // values the model already held.
                    IAsyncResult asyncResult = this._DeviceModel.BeginSetParameters(diOfflineData, error => { }, callback => { }, null);

                    try
                    {
                        this._DeviceModel.EndSetParameters(asyncResult);
                    }
                    catch (Exception exception)
                    {
                        this._Log.Error(string.Format("DeviceDtmBo::Load: Persisted data for the offline is failed to set to the instance data set. \n {0}", exception.ToString()));
                    }
                }
            }

            // The state machine is set to offline regardless of whether the offline data was
            // applied.
            this._DtmInfo.StateMachine = DTMState.OffLine;
        }

        /// <summary>Loads the specified Device DTM Instance from the UCOMIPropertyBag.</summary>
        /// <param name="pPropBag">The p property bag.</param>
        /// <param name="pErrorLog">The p error log.</param>
        public override void Load(Jigfdt.COMInterop.UCOMIPropertyBag pPropBag, Jigfdt.COMInterop.UCOMIErrorLog pErrorLog)
        {
            this.InitializeLogger();
            this._Log.Info("DeviceDtmBo::Load(UCOMIPropertyBag pPropBag, UCOMIErrorLog pErrorLog):(+) Load ");

            // A null property bag returns without logging an error, unlike the stream overload.
            if (pPropBag == null)
            {
                return;
            }

            List<PersistantStorage> persistantStorageMap = null;
            using (ReadPersistManager readPersistManager = new ReadPersistManager(pPropBag, pErrorLog, this._Log))
            {
                object data = null;
                if (!readPersistManager.Read("PersistenceData", ref data))
                {
                    this._Log.Error("UDeviceDtm::Load(UCOMIPropertyBag pPropBag, UCOMIErrorLog pErrorLog): Reading PersistenceData from UCOMIPropertyBag Failed");
                    return;
                }

                // The string is deserialized without trimming NUL characters, unlike the stream
                // path.
                persistantStorageMap = Serializer<List<PersistantStorage>>.Deserialize((string)data);
            }

            PersistantStorage dtmInfoField = persistantStorageMap.Find(K => K.Key.Equals(@"DtmInfo"));
            if (dtmInfoField == null)
            {
                this._Log.Error("DeviceDtmBo::Load(UCOMIPropertyBag pPropBag, UCOMIErrorLog pErrorLog) (-) Failed: Failed to get Dtm Info from the UCOMIPropertyBag");
                return;
            }

            // Both Load overloads converge here, so any change to restore order belongs in
            // LoadPersistedData.
            this.LoadPersistedData(persistantStorageMap);
            this._Log.Info("DeviceDtmBo::Load(UCOMIPropertyBag pPropBag, UCOMIErrorLog pErrorLog) (-) Success");
        }
        #endregion DTM Persistence methods

        #region uDTM 1.0 DTM Import Export methods
        /// <summary>Exports the specified stream.</summary>
        /// <param name="stream">The stream.</param>
        /// <returns>
        /// The status of the export method
        /// </returns>
        public override bool Export(UCOMIStream stream)
        {
            this._Log.Info("DeviceDtmBo:: (+) Export (UCOMIStream stream)");
            bool result = false;
            if (stream == null)
            {
                this._Log.Error("DeviceDtmBo:: (-) Export (UCOMIStream stream): Failed to export dtm instance data,stream object is null");
                return result;
            }

            // Passing false as the clear-dirty flag means an export is not treated as a save of
            // the instance.
            using (WritePersistManager writePersistManager = new WritePersistManager(stream, false, this._Log))
            {
                List<PersistantStorage> lexportPropertyFields = new List<PersistantStorage>();

                // dtm impl fields
                if (this._DeviceDtmImpl != null)
                {
                    result = this._DeviceDtmImpl.Export(ref lexportPropertyFields);
                    if (!result)
                    {
                        this._Log.Error(string.Format("DeviceDtmBo::Export (-):  Failed to write to the stream"));
                        return result;
                    }
                }

                // offlinedata
                IAsyncResult offlineResult = this._DeviceModel.BeginGetParameters(string.Empty, callback => { }, null);
                offlineResult.AsyncWaitHandle.WaitOne();
                string diOfflineData = uFdiDtm.Common.Utility.DataContractSerializer<DtmVariables>.Serialize(this._DeviceModel.EndGetParameters(offlineResult));

                lexportPropertyFields.Add(new PersistantStorage { Key = @"OfflineData", Value = diOfflineData });

                string data = Serializer<List<PersistantStorage>>.Serialize(lexportPropertyFields);
                // The overall result is the result of writing the single "PersistenceData" key.
                result = writePersistManager.Write("PersistenceData", data);
                if (!result)
                {
                    this._Log.Error(string.Format("DeviceDtmBo::Export (-):  Failed to write to the stream"));
                    return result;
                }
            }

            this._Log.Info(string.Format("DeviceDtmBo::Export (-): Returning {0}", result));
            return result;
        }

        /// <summary>Imports the specified stream.</summary>
        /// <param name="stream">The stream.</param>
        /// <returns>
        /// The status of the import method
        /// </returns>
        public override bool Import(UCOMIStream stream)
        {
            this._Log.Info("DeviceDtmBo:: (+) Import (UCOMIStream stream)");
            bool result = false;
            if (stream == null)
            {
                this._Log.Error("DeviceDtmBo:: (-) Import (UCOMIStream stream): Failed to import dtm instance data,stream object is null");
                return result;
            }

            List<PersistantStorage> persistedFields = null;

            using (ReadPersistManager readPersistManager = new ReadPersistManager(stream, this._Log))
            {
                object data = null;
                // A failed read returns false before the implementation or the offline data is
                // touched.
                result = readPersistManager.Read("PersistenceData", ref data);
                if (!result)
                {
                    this._Log.Error("DeviceDtmBo:: (-) Import (UCOMIStream stream): Failed to import dtm instance data,persistance data is null");
                    return false;
                }

                persistedFields = Serializer<List<PersistantStorage>>.Deserialize((string)data);

                // dtm impl fields
                if (this._DeviceDtmImpl != null)
                {
                    // The implementation imports its fields before the offline data is checked. A
                    // later failure therefore leaves these fields already applied.
                    result = this._DeviceDtmImpl.Import(persistedFields);
                    if (!result)
                    {
                        this._Log.Error("DeviceDtmBo:: (-) Import (UCOMIStream stream): Failed to import dtm instance data");
                        return false;
                    }
                }

                // The null-conditional lookup turns a missing OfflineData entry into null, which
                // makes Import return false.
                data = persistedFields.Find(K => K.Key.Equals(@"OfflineData"))?.Value;

                if (data == null)
                {
                    this._Log.Error("DeviceDtmBo::(-) Import: Reading OfflineData from Stream Persist Failed ");
                    return false;
                }

                var diOfflineData = uFdiDtm.Common.Utility.DataContractSerializer<DtmVariables>.Deserialize(data.ToString());

                // Import applies the offline set without the PackageInfo check that
                // LoadPersistedData makes, and waits for completion in EndSetParameters.
                IAsyncResult asyncResult = this._DeviceModel.BeginSetParameters(diOfflineData, error => { }, callback => { }, null);
                try
                {
                    this._DeviceModel.EndSetParameters(asyncResult);
                }
                catch (Exception exception)
                {
                    this._Log.Error(string.Format("DeviceDtmBo::(-) Import:Failed to set Offline parameters to the dtm instance data set. \n{0}", exception.ToString()));
                    // A failed parameter set turns the result to false, but the implementation
                    // fields imported above stay in place.
                    result = false;
                }
            }

            this._Log.LeaveBlockMessage(string.Format("DeviceDtmBo::Import : Returning {0}", result));
            return result;
        }
        #endregion uDTM 1.0 DTM Import Export methods

        #region uDTM 1.0 DTM Life Cycle Methods

        /// <summary>Will be called when users selects "Abort" from CF or when the application crashes</summary>
        /// <param name="communicationReference">The communication reference.</param>
        public override void OnAbort(string communicationReference)
        {
            try
            {
                // The base abort runs first. Communication is then disabled asynchronously, and
                // OnAbort returns without waiting. Failures in the completion callback and in
                // starting the call are both only logged.
                base.OnAbort(communicationReference);
                this._DeviceModel.BeginDisableCommunication(result =>
                {
                    try
                    {
                        this._DeviceModel.EndDisableCommunication(result);
                    }
                    catch (Exception exception)
                    {
                        this._Log.Error(string.Format("uFDIDTM::OnAbort:Error in Disable Commmunication to disconnect DMS server connection Exception is {0}", exception.ToString()));
                    }
                }, null);
            }
            catch (Exception exception)
            {
                this._Log.Error(string.Format("uFDIDTM::OnAbort:Error in Disable Commmunication to disconnect DMS server connection Exception is {0}", exception.ToString()));
            }
        }
        #endregion uDTM 1.0 DTM Life Cycle Methods

        #region uDTM2.0-ActiveXConnector Methods

        /// <summary>A new instance of the DTM-UI has been created and afterwards the IDTMUIConnector interface is provided with a reference to its own interface IUDtmBOConnector2</summary>
        /// <param name="invokeId">String that identifies the requesting DTM-UI instance</param>
        /// <param name="uDTMBOConnector">BO reference to the DTM-UI connector</param>
        public void OnActiveXInit(string invokeId, IUDtmBOConnector2 uDTMBOConnector)
        {
            this._Log.Info("DeviceDtmBo (+) OnActiveXInit");
            // Re-initialization with an existing invoke id replaces the connector, so each invoke
            // id maps to exactly one UI connector.
            if (this._ActiveXMap2.ContainsKey(invokeId))
            {
                this._ActiveXMap2[invokeId] = uDTMBOConnector;
            }
            else 
            {
                this._ActiveXMap2.Add(invokeId, uDTMBOConnector);
            }

            if (this._DeviceDtmImpl != null)
            {
                // The data set lock is only probed. If it cannot be taken, this new UI alone is
                // told the data set is inactive for edit. If it is taken, it is released
                // immediately.
                if (!this._DeviceDtmImpl.LockDataSet())
                {
                    uDTMBOConnector.NotifyUI(DataSetStatus.InActiveForEdit.ToString());
                }
                else
                {
                    this._DeviceDtmImpl.UnlockDataSet();
                }
            }

            // When the DTM is disabled, a health status query starts so the status bar can show
            // the device state to the new UI.
            if (this._DtmInfo.StateMachine == DTMState.Disabled)
            {
                this.UpdateDeviceStatus();
            }

            this._Log.Info("DeviceDtmBo (-) OnActiveXInit");
        }

        /// <summary>This method will be called during the destruction of the DTM-UI</summary>
        /// <param name="invokeId">String that identifies the DTM-UI which called this method</param>
        public void OnActiveXRelease2(string invokeId)
        {
            this._Log.Info("DeviceDtmBo (+) OnActiveXRelease2");
            // Removing the connector stops this UI from receiving responses, data changes and
            // action notifications.
            if (this._ActiveXMap2.ContainsKey(invokeId))
            {
                this._ActiveXMap2.Remove(invokeId);
            }

            this._Log.Info("DeviceDtmBo (-) OnActiveXRelease2");
        }

        /// <summary>Invokes when UI need to know about the PackageInstanceInfo to load entrypoint</summary>
        /// <returns>Xml string that contains the Entry Point to load</returns>
        public string GetPackageInstanceInfo()
        {
            // The UI uses the serialized package info to find the entry point to load. A null
            // PackageInfo is passed to the serializer as is.
            return uFdiDtm.Common.Utility.DataContractSerializer<uFdiDtm.Common.PackageInfo>.Serialize(this._DeviceModel.PackageInfo);
        }      

        #endregion

        #region Fdi methods

        /// <summary>Cancels the current running invoke id operation
        /// </summary>
        /// <param name="invokeId">The invoke id.</param>
        public void Cancel(string invokeId)
        {
            this._Log.Info("DeviceDtmBo (+) Cancel");
            // Only Browse, Read, Write and InvokeAction register their operation under the invoke
            // id, and each removes it when its callback finishes. Cancel therefore succeeds only
            // for those four while they are pending.
            if (string.IsNullOrEmpty(invokeId))
            {
                this._Log.Error("DeviceDtmBo::Cancel : invokeId is NULL or Empty.");
                return;
            }

            if (this._InvokeIdMap == null || !this._InvokeIdMap.ContainsKey(invokeId))
            {
                this._Log.Error(string.Format("DeviceDtmBo::Cancel : InvokeId Map is null, Map does not contain the InvokeId {0}", invokeId));
                return;
            }

            try
            {
                IAsyncResult operation = this._InvokeIdMap[invokeId];
                // The instance id falls back to null when the package or instance info is missing.
                // The stored IAsyncResult identifies which operation the service should cancel.
                this._DeviceModel.FdiService.Cancel(this._DeviceModel.PackageInfo == null ? null : this._DeviceModel.PackageInfo.InstanceInfo == null ? null : this._DeviceModel.PackageInfo.InstanceInfo.InstanceId, operation);
            }
            catch (Exception exception)
            {
                this._Log.Exception(string.Format("DeviceDtmBo::Cancel:Exception occured. Additional Info : {0}", exception.Message), exception);
            }

            this._Log.Info("DeviceDtmBo (-) Cancel");
        }

        /// <summary>Browses the specified instance identifier.</summary>
        /// <param name="instanceId">The instance identifier.</param>
        /// <param name="invokeId">The invoke identifier.</param>
        /// <param name="editContextReference">The edit context reference.</param>
        /// <param name="nodeToBrowse">The node to browse.</param>
        public void Browse(string instanceId, string invokeId, string editContextReference, string nodeToBrowse)
        {
            this._Log.Info("DeviceDtmBo (+) Browse - Invoke Id {invokeId}");
            // Both inputs are deserialized outside the try block. A failure here propagates to the
            // caller instead of producing an FdiResponse.
            var structuralNode = uFdiDtm.Common.Utility.DataContractSerializer<NodeSpecifier>.Deserialize(nodeToBrowse);
            var editContext = uFdiDtm.Common.Utility.DataContractSerializer<EditContextReference>.Deserialize(editContextReference);
            try
            {
                // The completion callback builds a response tagged with the invoke id and type,
                // ends the operation, and broadcasts the result to all UIs.
                IAsyncResult operation = this._DeviceModel.FdiService.BeginBrowse(instanceId, editContext, structuralNode, result =>
                {
                    FdiResponse fdiResponse = new FdiResponse()
                    {
                        InvokeId = invokeId,
                        ResponseType = FdiResponseTypes.Browse
                    };

                    try
                    {
                        AsyncOperation browseOperation = result as AsyncOperation;
                        if (browseOperation != null)
                        {
                            // A cancelled operation throws here, so the cancellation reaches the
                            // UI as an error response through the catch block.
                            browseOperation.ThrowIfCancellationRequested();
                        }

                        fdiResponse.ResponseData = this._DeviceModel.FdiService.EndBrowse(result);
                        this.InvokeUiResponse(fdiResponse);
                    }
                    catch (Exception exception)
                    {
                        this._Log.Exception("DeviceDtmBo::Browse:Failed to browse the request,  Exception Occured {ex.Message}", exception);
                        fdiResponse.IsErrorResponse = true;
                        fdiResponse.ErrorCode = exception.ToErrorCode();
                        // The error response carries the inner exception's message, or null when
                        // there is none. The error code is derived from the outer exception.
                        fdiResponse.ResponseData = exception == null ? null : exception.InnerException == null ? null : exception.InnerException.Message;
                        this.InvokeUiResponse(fdiResponse);
                    }
                    finally
                    {
                        // The pending entry is removed whatever the outcome, so a later Cancel
                        // with this invoke id finds nothing.
                        this._InvokeIdMap.Remove(invokeId);
                    }
                }, null);

                // The operation is registered after BeginBrowse returns, which lets Cancel find it
                // by invoke id.
                this._InvokeIdMap.Add(invokeId, operation);
            }
            catch (Exception exception)
            {
                // A synchronous failure when starting the browse sends an error response
                // immediately. Nothing is registered in the pending-operation map.
                this._Log.Exception("DeviceDtmBo::Browse:Failed to browse the request,  Exception Occured {ex.Message}", exception);
                FdiResponse fdiResponse = new FdiResponse()
                {
                    InvokeId = invokeId,
                    ResponseType = FdiResponseTypes.Browse,
                    IsErrorResponse = true,
                    ErrorCode = exception.ToErrorCode(),
                    ResponseData = exception == null ? null : exception.InnerException == null ? null : exception.InnerException.Message
                };

                this.InvokeUiResponse(fdiResponse);
            }

            this._Log.Info("DeviceDtmBo (-) Browse");
        }

        /// <summary>Reads the specified instance identifier.</summary>
        /// <param name="instanceId">The instance identifier.</param>
        /// <param name="invokeId">The invoke identifier.</param>
        /// <param name="editContextReference">The edit context reference.</param>
        /// <param name="attributesToRead">The attributes to read.</param>
        /// <param name="returnInnerErrorInfo">if set to <c>true</c> [return inner error information].</param>
        /// <param name="maxAge">The maximum age.</param>
        public void Read(string instanceId, string invokeId, string editContextReference, string attributesToRead, bool returnInnerErrorInfo, uint maxAge)
        {
            this._Log.Info("DeviceDtmBo (+) Read - Invoke Id {invokeId}");
            EditContextReference editContext = uFdiDtm.Common.Utility.DataContractSerializer<EditContextReference>.Deserialize(editContextReference);
            // Read specifiers arrive as a serialized list. Like the edit context, they are
            // deserialized before the try block.
            var readSpecifiers = uFdiDtm.Common.Utility.DataContractSerializer<uDTMList<ReadSpecifier>>.Deserialize(attributesToRead);
            try
            {
                // The returnInnerErrorInfo flag and maxAge are passed unchanged to the service.
                IAsyncResult operation = this._DeviceModel.FdiService.BeginRead(instanceId, editContext, readSpecifiers, returnInnerErrorInfo, maxAge, result =>
                {
                    FdiResponse fdiResponse = new FdiResponse()
                    {
                        InvokeId = invokeId,
                        ResponseType = FdiResponseTypes.Read
                    };

                    try
                    {
                        AsyncOperation readOperation = result as AsyncOperation;
                        if (readOperation != null)
                        {
                            readOperation.ThrowIfCancellationRequested();
                        }

                        // The read result becomes the response data directly and is serialized
                        // again as part of the FdiResponse.
                        fdiResponse.ResponseData = this._DeviceModel.FdiService.EndRead(result);
                        this.InvokeUiResponse(fdiResponse);
                    }
                    catch (Exception exception)
                    {
                        this._Log.Exception("DeviceDtmBo::Read:Failed to read the request,  Exception Occured {ex.Message}", exception);
                        fdiResponse.IsErrorResponse = true;
                        fdiResponse.ErrorCode = exception.ToErrorCode();
                        fdiResponse.ResponseData = exception == null ? null : exception.InnerException == null ? null : exception.InnerException.Message;
                        this.InvokeUiResponse(fdiResponse);
                    }
                    finally
                    {
                        // The pending entry is cleared whether the read succeeded, failed or was
                        // cancelled.
                        this._InvokeIdMap.Remove(invokeId);
                    }
                }, null);

                // Registering the operation makes the read cancellable through Cancel.
                this._InvokeIdMap.Add(invokeId, operation);
            }
            catch (Exception exception)
            {
                this._Log.Exception("DeviceDtmBo::Read:Failed to read the request,  Exception Occured {ex.Message}", exception);
                FdiResponse fdiResponse = new FdiResponse()
                {
                    InvokeId = invokeId,
                    ResponseType = FdiResponseTypes.Read,
                    IsErrorResponse = true,
                    ErrorCode = exception.ToErrorCode(),
                    ResponseData = exception == null ? null : exception.InnerException == null ? null : exception.InnerException.Message
                };
                this.InvokeUiResponse(fdiResponse);
            }

            this._Log.Info("DeviceDtmBo (-) Read");
        }

        /// <summary>Writes the specified instance identifier.</summary>
        /// <param name="instanceId">The instance identifier.</param>
        /// <param name="invokeId">The invoke identifier.</param>
        /// <param name="editContextReference">The edit context reference.</param>
        /// <param name="variablesToWrite">The variables to write.</param>
        /// <param name="returnInnerErrorInfo">if set to <c>true</c> [return inner error information].</param>
        public void Write(string instanceId, string invokeId, string editContextReference, string variablesToWrite, bool returnInnerErrorInfo)
        {
            this._Log.Info("DeviceDtmBo (+) Write - Invoke Id {invokeId}");
            EditContextReference editContext = uFdiDtm.Common.Utility.DataContractSerializer<EditContextReference>.Deserialize(editContextReference);
            var writeSpecifiers = uFdiDtm.Common.Utility.DataContractSerializer<uDTMList<WriteSpecifier>>.Deserialize(variablesToWrite);
            try
            {
                // Write follows the same pattern as Read, but without maxAge.
                IAsyncResult operation = this._DeviceModel.FdiService.BeginWrite(instanceId, editContext, writeSpecifiers, returnInnerErrorInfo, result =>
                {
                    FdiResponse fdiResponse = new FdiResponse()
                    {
                        InvokeId = invokeId,
                        ResponseType = FdiResponseTypes.Write
                    };

                    try
                    {
                        AsyncOperation writeOperation = result as AsyncOperation;
                        if (writeOperation != null)
                        {
                            writeOperation.ThrowIfCancellationRequested();
                        }

                        var writeResult = this._DeviceModel.FdiService.EndWrite(result);
                        // A null write result still sends a response to the UI, with no data and
                        // without the error flag set.
                        if (writeResult == null)
                        {
                            this._Log.Error("DeviceDtmBo::Write : writeResult is NULL.");
                            this.InvokeUiResponse(fdiResponse);
                            return;
                        }

                        fdiResponse.ResponseData = writeResult;
                        this.InvokeUiResponse(fdiResponse);
                    }
                    catch (Exception exception)
                    {
                        this._Log.Exception("DeviceDtmBo::Write:Failed to write the request, Exception Occured {ex.Message}", exception);
                        fdiResponse.IsErrorResponse = true;
                        fdiResponse.ErrorCode = exception.ToErrorCode();
                        fdiResponse.ResponseData = exception == null ? null : exception.InnerException == null ? null : exception.InnerException.Message;
                        this.InvokeUiResponse(fdiResponse);
                    }
                    finally
                    {
                        this._InvokeIdMap.Remove(invokeId);
                    }
                }, null);

                // Registering the operation makes the write cancellable while it is pending.
                this._InvokeIdMap.Add(invokeId, operation);
            }
            catch (Exception exception)
            {
                this._Log.Exception("DeviceDtmBo::Write:Failed to write the request, Exception Occured {ex.Message}", exception);
                FdiResponse fdiResponse = new FdiResponse()
                {
                    InvokeId = invokeId,
                    ResponseType = FdiResponseTypes.Write,
                    IsErrorResponse = true,
                    ErrorCode = exception.ToErrorCode(),
                    ResponseData = exception == null ? null : exception.InnerException == null ? null : exception.InnerException.Message
                };
                this.InvokeUiResponse(fdiResponse);
            }

            this._Log.Info("DeviceDtmBo (-) Write");
        }

        /// <summary>Creates the subscription.</summary>
        /// <param name="instanceId">The instance identifier.</param>
        /// <param name="invokeId">The invoke identifier.</param>
        /// <param name="editContextReference">The edit context reference.</param>
        /// <param name="requestedUpdateRate">The requested update rate.</param>
        public void CreateSubscription(string instanceId, string invokeId, string editContextReference, uint requestedUpdateRate)
        {
            this._Log.Info("DeviceDtmBo (+) CreateSubscription - Invoke Id {invokeId}");
            EditContextReference editContext = uFdiDtm.Common.Utility.DataContractSerializer<EditContextReference>.Deserialize(editContextReference);

            try
            {
                // Subscription creation is not added to the pending-operation map, so Cancel
                // cannot reach it.
                this._DeviceModel.FdiService.BeginCreateSubscription(instanceId, editContext, requestedUpdateRate, result =>
                {
                    FdiResponse fdiResponse = new FdiResponse()
                    {
                        InvokeId = invokeId,
                        ResponseType = FdiResponseTypes.CreateSubscription
                    };

                    try
                    {
                        AsyncOperation createSubscriptionOperation = result as AsyncOperation;
                        if (createSubscriptionOperation != null)
                        {
                            createSubscriptionOperation.ThrowIfCancellationRequested();
                        }

                        var subscriptionData = this._DeviceModel.FdiService.EndCreateSubscription(result);
                        // A null subscription result sends an empty, non-error response, and no
                        // data-change routing is set up.
                        if (subscriptionData == null)
                        {
                            this._Log.Error("DeviceDtmBo::CreateSubscription : subscriptionData is NULL.");
                            this.InvokeUiResponse(fdiResponse);
                            return;
                        }

                        // Mapping the new subscription id to OnDataChangedCallback is what lets
                        // OnServiceClientDataChanged forward this subscription's changes. An id
                        // already in the map is left unchanged.
                        if (!this._DataChangeCallbackMap.ContainsKey(subscriptionData.SubscriptionId))
                        {
                            this._DataChangeCallbackMap.Add(subscriptionData.SubscriptionId, this.OnDataChangedCallback);
                        }

                        fdiResponse.ResponseData = subscriptionData;
                        this.InvokeUiResponse(fdiResponse);
                    }
                    catch (Exception exception)
                    {
                        this._Log.Exception("DeviceDtmBo::CreateSubscription:Failed to create subscription, Exception Occured {ex.Message}", exception);
                        fdiResponse.IsErrorResponse = true;
                        fdiResponse.ErrorCode = exception.ToErrorCode();
                        fdiResponse.ResponseData = exception == null ? null : exception.InnerException == null ? null : exception.InnerException.Message;
                        this.InvokeUiResponse(fdiResponse);
                    }
                }, null);
            }
            catch (Exception exception)
            {
                this._Log.Exception("DeviceDtmBo::CreateSubscription:Failed to create subscription, Exception Occured {ex.Message}", exception);
                FdiResponse fdiResponse = new FdiResponse()
                {
                    InvokeId = invokeId,
                    ResponseType = FdiResponseTypes.CreateSubscription,
                    IsErrorResponse = true,
                    ErrorCode = exception.ToErrorCode(),
                    ResponseData = exception == null ? null : exception.InnerException == null ? null : exception.InnerException.Message
                };
                this.InvokeUiResponse(fdiResponse);
            }

            this._Log.Info("DeviceDtmBo (-) CreateSubscription");
        }

        /// <summary>Deletes the subscription.</summary>
        /// <param name="instanceId">The instance identifier.</param>
        /// <param name="invokeId">The invoke identifier.</param>
        /// <param name="subscriptionId">The subscription identifier.</param>
        public void DeleteSubscription(string instanceId, string invokeId, string subscriptionId)
        {
            this._Log.Info("DeviceDtmBo (+) DeleteSubscription - Invoke Id {invokeId}");
            // The subscription id string is deserialized once and reused both for the service call
            // and for removing the callback mapping.
            var subscriptionID = uFdiDtm.Common.Utility.DataContractSerializer<SubscriptionId>.Deserialize(subscriptionId);
            try
            {
                this._DeviceModel.FdiService.BeginDeleteSubscription(instanceId, subscriptionID, result =>
                {
                    FdiResponse fdiResponse = new FdiResponse()
                    {
                        InvokeId = invokeId,
                        ResponseType = FdiResponseTypes.DeleteSubscription
                    };

                    try
                    {
                        AsyncOperation deleteSubscriptionOperation = result as AsyncOperation;
                        if (deleteSubscriptionOperation != null)
                        {
                            deleteSubscriptionOperation.ThrowIfCancellationRequested();
                        }

                        this._DeviceModel.FdiService.EndDeleteSubscription(result);
                        // The callback mapping is removed only after EndDeleteSubscription
                        // succeeds. If it throws, the mapping stays, and later change events for
                        // that id are still forwarded.
                        if (this._DataChangeCallbackMap.ContainsKey(subscriptionID))
                        {
                            this._DataChangeCallbackMap.Remove(subscriptionID);
                        }

                        this.InvokeUiResponse(fdiResponse);
                    }
                    catch (Exception exception)
                    {
                        this._Log.Exception("DeviceDtmBo::DeleteSubscription:Failed to delete subscription, Exception Occured {ex.Message}", exception);
                        fdiResponse.IsErrorResponse = true;
                        fdiResponse.ErrorCode = exception.ToErrorCode();
                        fdiResponse.ResponseData = exception == null ? null : exception.InnerException == null ? null : exception.InnerException.Message;
                        this.InvokeUiResponse(fdiResponse);
                    }
                }, null);
            }
            catch (Exception exception)
            {
                this._Log.Exception("DeviceDtmBo::DeleteSubscription:Failed to delete subscription, Exception Occured {ex.Message}", exception);
                FdiResponse fdiResponse = new FdiResponse()
                {
                    InvokeId = invokeId,
                    ResponseType = FdiResponseTypes.DeleteSubscription,
                    IsErrorResponse = true,
                    ErrorCode = exception.ToErrorCode(),
                    ResponseData = exception == null ? null : exception.InnerException == null ? null : exception.InnerException.Message
                };
                this.InvokeUiResponse(fdiResponse);
            }

            this._Log.Info("DeviceDtmBo (-) DeleteSubscription");
        }

        /// <summary>Subscribes the specified instance identifier.</summary>
        /// <param name="instanceId">The instance identifier.</param>
        /// <param name="invokeId">The invoke identifier.</param>
        /// <param name="subscriptionId">The subscription identifier.</param>
        /// <param name="monitoredItemsToAdd">The monitored items to add.</param>
        /// <param name="returnInnerErrorInfo">if set to <c>true</c> [return inner error information].</param>
        public void Subscribe(string instanceId, string invokeId, string subscriptionId, string monitoredItemsToAdd, bool returnInnerErrorInfo)
        {
            this._Log.Info("DeviceDtmBo (+) Subscribe - Invoke Id {invokeId}");
            var subscriptionID = uFdiDtm.Common.Utility.DataContractSerializer<SubscriptionId>.Deserialize(subscriptionId);
            var monitoredItems = uFdiDtm.Common.Utility.DataContractSerializer<uDTMList<MonitoredItemSpecifier>>.Deserialize(monitoredItemsToAdd);
            try
            {
                // Monitored items are added to an existing subscription. Changes for them arrive
                // through the callback registered in CreateSubscription.
                this._DeviceModel.FdiService.BeginSubscribe(instanceId, subscriptionID, monitoredItems, returnInnerErrorInfo, result =>
                {
                    FdiResponse fdiResponse = new FdiResponse()
                    {
                        InvokeId = invokeId,
                        ResponseType = FdiResponseTypes.Subscribe
                    };

                    try
                    {
                        AsyncOperation subscribeOperation = result as AsyncOperation;
                        if (subscribeOperation != null)
                        {
                            subscribeOperation.ThrowIfCancellationRequested();
                        }

                        // The subscribe result becomes the response data unchanged.
                        fdiResponse.ResponseData = this._DeviceModel.FdiService.EndSubscribe(result);
                        this.InvokeUiResponse(fdiResponse);
                    }
                    catch (Exception exception)
                    {
                        this._Log.Exception("DeviceDtmBo::Subscribe:Failed to subscribe the items, Exception Occured {ex.Message}", exception);
                        fdiResponse.IsErrorResponse = true;
                        fdiResponse.ErrorCode = exception.ToErrorCode();
                        fdiResponse.ResponseData = exception == null ? null : exception.InnerException == null ? null : exception.InnerException.Message;
                        this.InvokeUiResponse(fdiResponse);
                    }
                }, null);
            }
            catch (Exception exception)
            {
                this._Log.Exception("DeviceDtmBo::Subscribe:Failed to subscribe the items, Exception Occured {ex.Message}", exception);
                FdiResponse fdiResponse = new FdiResponse()
                {
                    InvokeId = invokeId,
                    ResponseType = FdiResponseTypes.Subscribe,
                    IsErrorResponse = true,
                    ErrorCode = exception.ToErrorCode(),
                    ResponseData = exception == null ? null : exception.InnerException == null ? null : exception.InnerException.Message
                };
                this.InvokeUiResponse(fdiResponse);
            }

            this._Log.Info("DeviceDtmBo (-) DeleteSubscription");
        }

        /// <summary>Unsubscribes the specified instance identifier.</summary>
        /// <param name="instanceId">The instance identifier.</param>
        /// <param name="invokeId">The invoke identifier.</param>
        /// <param name="subscriptionId">The subscription identifier.</param>
        /// <param name="monitoredItemIds">The monitored item ids.</param>
        public void Unsubscribe(string instanceId, string invokeId, string subscriptionId, string monitoredItemIds)
        {
            this._Log.Info("DeviceDtmBo (+) Unsubscribe - Invoke Id {invokeId}");
            var subscriptionID = uFdiDtm.Common.Utility.DataContractSerializer<SubscriptionId>.Deserialize(subscriptionId);
            var itemIds = uFdiDtm.Common.Utility.DataContractSerializer<uDTMList<MonitoredItemId>>.Deserialize(monitoredItemIds);
            try
            {
                // Unsubscribe removes monitored items but leaves the subscription and its callback
                // mapping in place. DeleteSubscription removes the mapping.
                this._DeviceModel.FdiService.BeginUnsubscribe(instanceId, subscriptionID, itemIds, result =>
                {
                    FdiResponse fdiResponse = new FdiResponse()
                    {
                        InvokeId = invokeId,
                        ResponseType = FdiResponseTypes.Unsubscribe
                    };

                    try
                    {
                        AsyncOperation unsubscribeOperation = result as AsyncOperation;
                        if (unsubscribeOperation != null)
                        {
                            unsubscribeOperation.ThrowIfCancellationRequested();
                        }

                        // The unsubscribe result becomes the response data unchanged.
                        fdiResponse.ResponseData = this._DeviceModel.FdiService.EndUnsubscribe(result);
                        this.InvokeUiResponse(fdiResponse);
                    }
                    catch (Exception exception)
                    {
                        this._Log.Exception("DeviceDtmBo::Unsubscribe:Failed to unsubscribe the items, Exception Occured {ex.Message}", exception);
                        fdiResponse.IsErrorResponse = true;
                        fdiResponse.ErrorCode = exception.ToErrorCode();
                        fdiResponse.ResponseData = exception == null ? null : exception.InnerException == null ? null : exception.InnerException.Message;
                        this.InvokeUiResponse(fdiResponse);
                    }
                }, null);
            }
            catch (Exception exception)
            {
                this._Log.Exception("DeviceDtmBo::Unsubscribe:Failed to unsubscribe the items, Exception Occured {ex.Message}", exception);
                FdiResponse fdiResponse = new FdiResponse()
                {
                    InvokeId = invokeId,
                    ResponseType = FdiResponseTypes.Unsubscribe,
                    IsErrorResponse = true,
                    ErrorCode = exception.ToErrorCode(),
                    ResponseData = exception == null ? null : exception.InnerException == null ? null : exception.InnerException.Message
                };
                this.InvokeUiResponse(fdiResponse);
            }

            this._Log.Info("DeviceDtmBo (-) Unsubscribe");
        }

        /// <summary>Creates the edit context.</summary>
        /// <param name="instanceId">The instance identifier.</param>
        /// <param name="invokeId">The invoke identifier.</param>
        /// <param name="parentEditContext">The parent edit context.</param>
        public void CreateEditContext(string instanceId, string invokeId, string parentEditContext)
        {
            this._Log.Info("DeviceDtmBo (+) CreateEditContext - Invoke Id {invokeId}");
            var parentContext = uFdiDtm.Common.Utility.DataContractSerializer<EditContextReference>.Deserialize(parentEditContext);
            try
            {
                // The parent edit context is passed to the service as given, and the new context
                // reference is returned to the UI in the response.
                this._DeviceModel.FdiService.BeginCreateEditContext(instanceId, parentContext, result =>
                {
                    FdiResponse fdiResponse = new FdiResponse()
                    {
                        InvokeId = invokeId,
                        ResponseType = FdiResponseTypes.CreateEditContext
                    };

                    try
                    {
                        AsyncOperation createEditContextOperation = result as AsyncOperation;
                        if (createEditContextOperation != null)
                        {
                            createEditContextOperation.ThrowIfCancellationRequested();
                        }

                        // The created edit context becomes the response data that the UI uses in
                        // later Read, Write and Commit calls.
                        fdiResponse.ResponseData = this._DeviceModel.FdiService.EndCreateEditContext(result);
                        this.InvokeUiResponse(fdiResponse);
                    }
                    catch (Exception exception)
                    {
                        this._Log.Exception("DeviceDtmBo::CreateEditContext:Failed to create editContext, Exception Occured {ex.Message}", exception);
                        fdiResponse.IsErrorResponse = true;
                        fdiResponse.ErrorCode = exception.ToErrorCode();
                        fdiResponse.ResponseData = exception == null ? null : exception.InnerException == null ? null : exception.InnerException.Message;
                        this.InvokeUiResponse(fdiResponse);
                    }
                }, null);
            }
            catch (Exception exception)
            {
                this._Log.Exception("DeviceDtmBo::CreateEditContext:Failed to create editContext, Exception Occured {ex.Message}", exception);
                FdiResponse fdiResponse = new FdiResponse()
                {
                    InvokeId = invokeId,
                    ResponseType = FdiResponseTypes.CreateEditContext,
                    IsErrorResponse = true,
                    ErrorCode = exception.ToErrorCode(),
                    ResponseData = exception == null ? null : exception.InnerException == null ? null : exception.InnerException.Message
                };
                this.InvokeUiResponse(fdiResponse);
            }

            this._Log.Info("DeviceDtmBo (-) CreateEditContext");
        }

        /// <summary>Closes the edit context.</summary>
        /// <param name="instanceId">The instance identifier.</param>
        /// <param name="invokeId">The invoke identifier.</param>
        /// <param name="editContext">The edit context.</param>
        public void CloseEditContext(string instanceId, string invokeId, string editContext)
        {
            this._Log.Info("DeviceDtmBo (+) CloseEditContext - Invoke Id {invokeId}");
            var editContextReference = uFdiDtm.Common.Utility.DataContractSerializer<EditContextReference>.Deserialize(editContext);
            try
            {
                this._DeviceModel.FdiService.BeginCloseEditContext(instanceId, editContextReference, result =>
                {
                    FdiResponse fdiResponse = new FdiResponse()
                    {
                        InvokeId = invokeId,
                        ResponseType = FdiResponseTypes.CloseEditContext
                    };

                    try
                    {
                        AsyncOperation closeEditContextOperation = result as AsyncOperation;
                        if (closeEditContextOperation != null)
                        {
                            closeEditContextOperation.ThrowIfCancellationRequested();
                        }

                        // Closing returns no data, so a successful response carries only the
                        // invoke id and type.
                        this._DeviceModel.FdiService.EndCloseEditContext(result);
                        this.InvokeUiResponse(fdiResponse);
                    }
                    catch (Exception exception)
                    {
                        this._Log.Exception("DeviceDtmBo::CloseEditContext:Failed to close editContext, Exception Occured {ex.Message}", exception);
                        fdiResponse.IsErrorResponse = true;
                        fdiResponse.ErrorCode = exception.ToErrorCode();
                        fdiResponse.ResponseData = exception == null ? null : exception.InnerException == null ? null : exception.InnerException.Message;
                        this.InvokeUiResponse(fdiResponse);
                    }
                }, null);
            }
            catch (Exception exception)
            {
                this._Log.Exception("DeviceDtmBo::CloseEditContext:Failed to close editContext, Exception Occured {ex.Message}", exception);
                FdiResponse fdiResponse = new FdiResponse()
                {
                    InvokeId = invokeId,
                    ResponseType = FdiResponseTypes.CloseEditContext,
                    IsErrorResponse = true,
                    ErrorCode = exception.ToErrorCode(),
                    ResponseData = exception == null ? null : exception.InnerException == null ? null : exception.InnerException.Message
                };
                this.InvokeUiResponse(fdiResponse);
            }

            this._Log.Info("DeviceDtmBo (-) CloseEditContext");
        }

        /// <summary>Commits the edit context.</summary>
        /// <param name="instanceId">The instance identifier.</param>
        /// <param name="invokeId">The invoke identifier.</param>
        /// <param name="editContext">The edit context.</param>
        /// <param name="applyChanges">if set to <c>true</c> [apply changes].</param>
        public void CommitEditContext(string instanceId, string invokeId, string editContext, bool applyChanges)
        {
            this._Log.Info("DeviceDtmBo (+) CommitEditContext - Invoke Id {invokeId}");
            FdiResponse response = new FdiResponse()
            {
                InvokeId = invokeId,
                ResponseType = FdiResponseTypes.CommitEditContext
            };

            // The DTM data set is locked before the commit starts. If the lock cannot be taken,
            // the UI gets an ObjectAlreadyInUse error and no service call is made.
            if (!this._DeviceDtmImpl.LockDataSet())
            {
                this._Log.Error("DeviceDtmBo::CommitEditContext:Failed to lock the Dtm dataset, commit values failed");
                response.IsErrorResponse = true;
                response.ErrorCode = ErrorCode.ObjectAlreadyInUse;
                response.ResponseData = string.Empty;
                this.InvokeUiResponse(response);
                 return;
            }

            var dataSetContext = uFdiDtm.Common.Utility.DataContractSerializer<EditContextReference>.Deserialize(editContext);
            try
            {
                this._DeviceModel.FdiService.BeginCommitEditContext(instanceId, dataSetContext, applyChanges, result =>
                {
                    // The completion work is moved onto a separate delegate invocation.
                    // EndCommitEditContext, the error dialog and the unlock then run there instead
                    // of on the service's callback thread.
                    new Action(() =>
                    {
                        try
                        {
                            AsyncOperation commitEditContextOperation = result as AsyncOperation;
                            if (commitEditContextOperation != null)
                            {
                                commitEditContextOperation.ThrowIfCancellationRequested();
                            }

                            var commitResult = this._DeviceModel.FdiService.EndCommitEditContext(result);
                            // A null commit result sends a response without data or the error
                            // flag. The finally block still releases the lock.
                            if (commitResult == null)
                            {
                                this._Log.Error("DeviceDtmBo::CommitEditContext : commitResult is NULL.");
                                this.InvokeUiResponse(response);
                                return;
                            }

                            // Any result other than Good shows a modal-style user message titled
                            // with the device name that lists the failed parameters. The commit
                            // result is still sent to the UI afterwards.
                            if (commitResult.ResultCode != uFDI.Infrastructure.DeviceAccess.StatusCode.Good)
                            {
                                FDTUserMessage fdtUserMessage = new FDTUserMessage
                                {
                                    Title = this._DeviceModel.PackageInfo.CatalogItem.GetDeviceName(),

                                    TextLine = new List<TextLine>(new[] { new TextLine { String = this.ToFailedParameterString(commitResult.FailedParameters.ToList()) } }),
                                    MessageButtons = MessageButtons.btOK,
                                    MessageType = MessageType.mtErrorOperation,
                                    ResultMessage = ResultMessage.rmCancel
                                };                              
                                string message = Serializer<FDTUserMessage>.Serialize(fdtUserMessage);
                                this.ShowUserDialog(message);
                            }

                            response.ResponseData = commitResult;
                            this.InvokeUiResponse(response);
                        }
                        catch (Exception exception)
                        {
                            this._Log.Exception("DeviceDtmBo::CommitEditContext:Failed to commit the requested editContext Item, Exception Occured {ex.Message}", exception);
                            response.IsErrorResponse = true;
                            response.ErrorCode = exception.ToErrorCode();
                            response.ResponseData = exception == null ? null : exception.InnerException == null ? null : exception.InnerException.Message;
                            this.InvokeUiResponse(response);
                        }
                        finally
                        {
                            // The unlock in finally covers success, a null result, a non-Good
                            // result and exceptions. Together with the unlock in the outer catch,
                            // the lock taken above is released on every path after
                            // BeginCommitEditContext.
                            this._DeviceDtmImpl.UnlockDataSet();
                        }
                    }).BeginInvoke(null, null);
                }, null);
            }
            catch (Exception exception)
            {
                this._Log.Exception("DeviceDtmBo::CommitEditContext:Failed to commit the requested editContext Item, Exception Occured {ex.Message}", exception);
                // A synchronous failure starting the commit releases the lock here, because the
                // completion callback that would otherwise release it never runs.
                this._DeviceDtmImpl.UnlockDataSet();
                response.IsErrorResponse = true;
                response.ErrorCode = exception.ToErrorCode();
                response.ResponseData = exception == null ? null : exception.InnerException == null ? null : exception.InnerException.Message;
                this.InvokeUiResponse(response);
            }

            this._Log.Info("DeviceDtmBo (-) CommitEditContext");
        }

        /// <summary>Exits the lock.</summary>
        /// <param name="instanceId">The instance identifier.</param>
        /// <param name="invokeId">The invoke identifier.</param>
        /// <param name="node">The node.</param>
        public void ExitLock(string instanceId, string invokeId, string node)
        {
            this._Log.Info("DeviceDtmBo (+) ExitLock - Invoke Id {invokeId}");
            var structuralNode = uFdiDtm.Common.Utility.DataContractSerializer<NodeSpecifier>.Deserialize(node);
            try
            {
                // ExitLock and InitLock skip the cancellation check used by the other operations
                // and are not registered for Cancel.
                this._DeviceModel.FdiService.BeginExitLock(instanceId, structuralNode, result =>
                {
                    FdiResponse fdiResponse = new FdiResponse()
                    {
                        InvokeId = invokeId,
                        ResponseType = FdiResponseTypes.ExitLock
                    };

                    try
                    {
                        // Ending the lock release returns no data, so a successful response has
                        // only the invoke id and type.
                        this._DeviceModel.FdiService.EndExitLock(result);
                        this.InvokeUiResponse(fdiResponse);
                    }
                    catch (Exception exception)
                    {
                        this._Log.Exception("DeviceDtmBo::ExitLock:Failed to Exit the lock requested, Exception Occured {ex.Message}", exception);
                        fdiResponse.IsErrorResponse = true;
                        fdiResponse.ErrorCode = exception.ToErrorCode();
                        fdiResponse.ResponseData = exception == null ? null : exception.InnerException == null ? null : exception.InnerException.Message;
                        this.InvokeUiResponse(fdiResponse);
                    }
                }, null);
            }
            catch (Exception exception)
            {
                this._Log.Exception("DeviceDtmBo::ExitLock:Failed to Exit the lock requested, Exception Occured {ex.Message}", exception);
                FdiResponse fdiResponse = new FdiResponse()
                {
                    InvokeId = invokeId,
                    ResponseType = FdiResponseTypes.ExitLock,
                    IsErrorResponse = true,
                    ErrorCode = exception.ToErrorCode(),
                    ResponseData = exception == null ? null : exception.InnerException == null ? null : exception.InnerException.Message
                };
                this.InvokeUiResponse(fdiResponse);
            }

            this._Log.Info("DeviceDtmBo (-) ExitLock");
        }

        /// <summary>Inits the lock.</summary>
        /// <param name="instanceId">The instance identifier.</param>
        /// <param name="invokeId">The invoke identifier.</param>
        /// <param name="node">The node.</param>
        /// <param name="context">The context.</param>
        public void InitLock(string instanceId, string invokeId, string node, string context)
        {
            this._Log.Info("DeviceDtmBo (+) InitLock - Invoke Id {invokeId}");
            var structuralNode = uFdiDtm.Common.Utility.DataContractSerializer<NodeSpecifier>.Deserialize(node);
            try
            {
                // The context string is passed to the service unchanged together with the locked
                // node.
                this._DeviceModel.FdiService.BeginInitLock(instanceId, structuralNode, context, result =>
                {
                    FdiResponse fdiResponse = new FdiResponse()
                    {
                        InvokeId = invokeId,
                        ResponseType = FdiResponseTypes.InitLock
                    };

                    try
                    {
                        // A successful lock produces a data-less response. A failure becomes an
                        // error response.
                        this._DeviceModel.FdiService.EndInitLock(result);
                        this.InvokeUiResponse(fdiResponse);
                    }
                    catch (Exception exception)
                    {
                        this._Log.Exception("DeviceDtmBo::InitLock:Failed to Init the lock requested, Exception Occured  {ex.Message}", exception);
                        fdiResponse.IsErrorResponse = true;
                        fdiResponse.ErrorCode = exception.ToErrorCode();
                        fdiResponse.ResponseData = exception == null ? null : exception.InnerException == null ? null : exception.InnerException.Message;
                        this.InvokeUiResponse(fdiResponse);
                    }
                }, null);
            }
            catch (Exception exception)
            {
                this._Log.Exception("DeviceDtmBo::InitLock:Failed to Init the lock requested, Exception Occured  {ex.Message}", exception);
                FdiResponse fdiResponse = new FdiResponse()
                {
                    InvokeId = invokeId,
                    ResponseType = FdiResponseTypes.InitLock,
                    IsErrorResponse = true,
                    ErrorCode = exception.ToErrorCode(),
                    ResponseData = exception == null ? null : exception.InnerException == null ? null : exception.InnerException.Message
                };
                this.InvokeUiResponse(fdiResponse);
            }

            this._Log.Info("DeviceDtmBo (-) InitLock");
        }

        /// <summary>Exits the direct access.</summary>
        /// <param name="instanceId">The instance identifier.</param>
        /// <param name="invokeId">The invoke identifier.</param>
        /// <param name="invalidateCache">if set to <c>true</c> [invalidate cache].</param>
        public void ExitDirectAccess(string instanceId, string invokeId, bool invalidateCache)
        {
            this._Log.Info("DeviceDtmBo (+) ExitDirectAccess - Invoke Id {invokeId}");
            try
            {
                // The invalidateCache flag is passed through when direct access ends.
                this._DeviceModel.FdiService.BeginExitDirectAccess(instanceId, invalidateCache, result =>
                {
                    FdiResponse fdiResponse = new FdiResponse()
                    {
                        InvokeId = invokeId,
                        ResponseType = FdiResponseTypes.ExitDirectAccess
                    };

                    try
                    {
                        this._DeviceModel.FdiService.EndExitDirectAccess(result);
                        this.InvokeUiResponse(fdiResponse);
                    }
                    catch (Exception exception)
                    {
                        this._Log.Exception("DeviceDtmBo::ExitDirectAccess:Failed to exit the Direct access request, ExceptionOccured {ex.Message}", exception);
                        fdiResponse.IsErrorResponse = true;
                        fdiResponse.ErrorCode = exception.ToErrorCode();
                        fdiResponse.ResponseData = exception == null ? null : exception.InnerException == null ? null : exception.InnerException.Message;
                        this.InvokeUiResponse(fdiResponse);
                    }
                }, null);
            }
            catch (Exception exception)
            {
                this._Log.Exception("DeviceDtmBo::ExitDirectAccess:Failed to exit the Direct access request, ExceptionOccured {ex.Message}", exception);
                FdiResponse fdiResponse = new FdiResponse()
                {
                    InvokeId = invokeId,
                    ResponseType = FdiResponseTypes.ExitDirectAccess,
                    IsErrorResponse = true,
                    ErrorCode = exception.ToErrorCode(),
                    ResponseData = exception == null ? null : exception.InnerException == null ? null : exception.InnerException.Message
                };
                this.InvokeUiResponse(fdiResponse);
            }

            this._Log.Info("DeviceDtmBo (-) ExitDirectAccess");
        }

        /// <summary>Inits the direct access.</summary>
        /// <param name="instanceId">The instance identifier.</param>
        /// <param name="invokeId">The invoke identifier.</param>
        /// <param name="context">The context.</param>
        public void InitDirectAccess(string instanceId, string invokeId, string context)
        {
            this._Log.Info("DeviceDtmBo (+) InitDirectAccess - Invoke Id {invokeId}");
            try
            {
                // Direct access is entered with the given context string. Transfer can then
                // exchange raw data.
                this._DeviceModel.FdiService.BeginInitDirectAccess(instanceId, context, result =>
                {
                    FdiResponse fdiResponse = new FdiResponse()
                    {
                        InvokeId = invokeId,
                        ResponseType = FdiResponseTypes.InitDirectAccess
                    };

                    try
                    {
                        this._DeviceModel.FdiService.EndInitDirectAccess(result);
                        this.InvokeUiResponse(fdiResponse);
                    }
                    catch (Exception exception)
                    {
                        this._Log.Exception("DeviceDtmBo::InitDirectAccess:Failed to Init the Direct access request, ExceptionOccured {ex.Message}", exception);
                        fdiResponse.IsErrorResponse = true;
                        fdiResponse.ErrorCode = exception.ToErrorCode();
                        fdiResponse.ResponseData = exception == null ? null : exception.InnerException == null ? null : exception.InnerException.Message;
                        this.InvokeUiResponse(fdiResponse);
                    }
                }, null);
            }
            catch (Exception exception)
            {
                this._Log.Exception("DeviceDtmBo::InitDirectAccess:Failed to Init the Direct access request, ExceptionOccured {ex.Message}", exception);
                FdiResponse fdiResponse = new FdiResponse()
                {
                    InvokeId = invokeId,
                    ResponseType = FdiResponseTypes.InitDirectAccess,
                    IsErrorResponse = true,
                    ErrorCode = exception.ToErrorCode(),
                    ResponseData = exception == null ? null : exception.InnerException == null ? null : exception.InnerException.Message
                };
                this.InvokeUiResponse(fdiResponse);
            }

            this._Log.Info("DeviceDtmBo (-) InitDirectAccess");
        }     
        #endregion Fdi methods

        /// <summary>Releases the communication on a worker thread and waits for the result.</summary>
        /// <returns>The release communication status.</returns>
        public override bool ReleaseCommunication()
        {
            // The base release runs on a thread pool thread via the delegate's BeginInvoke, while
            // this thread blocks in EndInvoke. The caller gets the same result as a direct call,
            // and any exception from the base is rethrown by EndInvoke.
            Func<bool> releaseCommunication = () => base.ReleaseCommunication();
            IAsyncResult asyncResult = releaseCommunication.BeginInvoke(null, null);
            return releaseCommunication.EndInvoke(asyncResult);
        }

        #region Extra Fdi methods

        /// <summary>Transfers the specified instance identifier</summary>
        /// <param name="instanceId">The instance identifier</param>
        /// <param name="invokeId">The invoke identifier</param>
        /// <param name="sendData">The send data</param>
        public void Transfer(string instanceId, string invokeId, string sendData)
        {
            this._Log.Info("DeviceDtmBo (+) Transfer - Invoke Id {invokeId}");

            try
            {
                // The send data is passed through as a string, and the service's reply becomes the
                // response data.
                this._DeviceModel.FdiService.BeginTransfer(instanceId, sendData, result =>
                {
                    FdiResponse fdiResponse = new FdiResponse()
                    {
                        InvokeId = invokeId,
                        ResponseType = FdiResponseTypes.Transfer
                    };

                    try
                    {
                        fdiResponse.ResponseData = this._DeviceModel.FdiService.EndTransfer(result);
                        this.InvokeUiResponse(fdiResponse);
                    }
                    catch (Exception exception)
                    {
                        this._Log.Exception("DeviceDtmBo::Transfer:Failed to Transfer the Direct access  request,  Exception Occured {ex.Message}", exception);
                        fdiResponse.IsErrorResponse = true;
                        fdiResponse.ErrorCode = exception.ToErrorCode();
                        fdiResponse.ResponseData = exception == null ? null : exception.InnerException == null ? null : exception.InnerException.Message;
                        this.InvokeUiResponse(fdiResponse);
                    }
                }, null);
            }
            catch (Exception exception)
            {
                this._Log.Exception("DeviceDtmBo::Transfer:Failed to Transfer the Direct access  request,  Exception Occured {ex.Message}", exception);
                FdiResponse fdiResponse = new FdiResponse()
                {
                    InvokeId = invokeId,
                    ResponseType = FdiResponseTypes.Transfer,
                    IsErrorResponse = true,
                    ErrorCode = exception.ToErrorCode(),
                    ResponseData = exception == null ? null : exception.InnerException == null ? null : exception.InnerException.Message
                };
                this.InvokeUiResponse(fdiResponse);
            }

            this._Log.Info("DeviceDtmBo (-) Transfer");
        }
        #endregion

        #region FDI Action and UI protocol

        /// <summary>Invokes the action.</summary>
        /// <param name="invokeId">The invoke id.</param>
        /// <param name="instanceId">The instance identifier.</param>
        /// <param name="editContext">The edit context.</param>
        /// <param name="invokeActionId">The invoke action identifier.</param>
        /// <param name="node">The node.</param>
        public void InvokeAction(string invokeId, string instanceId, string editContext, Guid invokeActionId, string node)
        {
            this._Log.Info("DeviceDtmBo (+) InvokeAction - Invoke Id {invokeId}");
            var context = uFdiDtm.Common.Utility.DataContractSerializer<EditContextReference>.Deserialize(editContext);
            var structuralNode = uFdiDtm.Common.Utility.DataContractSerializer<NodeSpecifier>.Deserialize(node);

            if (this._DeviceModel != null)
            {
                // The in-progress flag is set and every UI is notified before the service call.
                // This blocks PrepareToReleaseCommunication until the action ends.
                this._DeviceModel.IsActionInProgress = true;
                this.InvokeActionNotification(true);
            }

            try
            {
                // When the service is null, no call is made and the operation stays null. The
                // check below then turns this into a thrown CommunicationException.
                IAsyncResult operation = this._DeviceModel.FdiService == null ? null : this._DeviceModel.FdiService.BeginInvokeAction(instanceId, context, invokeActionId, structuralNode, result =>
                {
                    FdiResponse fdiResponse = new FdiResponse()
                    {
                        InvokeId = invokeId,
                        ResponseType = FdiResponseTypes.InvokeAction
                    };

                    try
                    {
                        AsyncOperation invokeActionOperation = result as AsyncOperation;
                        if (invokeActionOperation != null)
                        {
                            invokeActionOperation.ThrowIfCancellationRequested();
                        }

                        fdiResponse.ResponseData = this._DeviceModel.FdiService.EndInvokeAction(result);
                        this.InvokeUiResponse(fdiResponse);
                    }
                    catch (Exception exception)
                    {
                        this._Log.Exception("DeviceDtmBo::InvokeAction:Failed to invoke the requested action, Exception Occured {ex.Message}", exception);
                        fdiResponse.IsErrorResponse = true;
                        fdiResponse.ErrorCode = exception.ToErrorCode();
                        fdiResponse.ResponseData = exception == null ? null : exception.InnerException == null ? null : exception.InnerException.Message;
                        this.InvokeUiResponse(fdiResponse);
                    }
                    finally
                    {
                        // The pending entry is removed, and the in-progress flag is cleared and
                        // announced to the UIs, on every completion path.
                        this._InvokeIdMap.Remove(invokeId);
                        if (this._DeviceModel != null)
                        {
                            this._DeviceModel.IsActionInProgress = false;
                            this.InvokeActionNotification(false);
                        }
                    }
                }, null);
                // Throwing here sends control to the catch block, which clears the flag and
                // reports the error to the UI instead of registering a null operation.
                if (operation == null) throw new System.ServiceModel.CommunicationException("DeviceDtmBo::InvokeAction: Service Client proxy is null");
                this._InvokeIdMap.Add(invokeId, operation);
            }
            catch (Exception exception)
            {
                this._Log.Exception("DeviceDtmBo::Transfer:Failed to Transfer the Direct access  request,  Exception Occured {ex.Message}", exception);
                if (this._DeviceModel != null)
                {
                    // A synchronous failure clears the in-progress flag and notifies the UIs that
                    // the action ended, since no completion callback will run.
                    this._DeviceModel.IsActionInProgress = false;
                    this.InvokeActionNotification(false);
                }

                FdiResponse fdiResponse = new FdiResponse()
                {
                    InvokeId = invokeId,
                    ResponseType = FdiResponseTypes.InvokeAction,
                    IsErrorResponse = true,
                    ErrorCode = exception.ToErrorCode(),
                    ResponseData = exception == null ? null : exception.InnerException == null ? null : exception.InnerException.Message
                };
                this.InvokeUiResponse(fdiResponse);
            }

            this._Log.Info("DeviceDtmBo (-) InvokeAction");
        }

        /// <summary>Sends the action response.</summary>
        /// <param name="instanceId">The instance identifier.</param>
        /// <param name="invokeId">The invoke id.</param>
        /// <param name="transactionId">The transaction identifier.</param>
        /// <param name="response">The response.</param>
        public void SendActionResponse(string instanceId, string invokeId, Guid transactionId, string response)
        {
            this._Log.Info("DeviceDtmBo (+) SendActionResponse - Invoke Id {invokeId}");
            // A missing instance id or response text returns without sending any response to the
            // UI.
            if (string.IsNullOrEmpty(instanceId) || string.IsNullOrEmpty(response))
            {
                this._Log.Error("DeviceDtmBo::SendActionResponse : instanceId is NULL or Empty or response is null.");
                return;
            }

            FdiResponse fdiResponse = new FdiResponse()
            {
                InvokeId = invokeId,
                ResponseType = FdiResponseTypes.SendActionResponse
            };

            try
            {
                ActionResponseInfo actionResponse = uFdiDtm.Common.Utility.DataContractSerializer<ActionResponseInfo>.Deserialize(response);
                // Unlike the other operations, this call is synchronous, and the UI response is
                // sent only after it returns.
                this._DeviceModel.FdiService.SendActionResponse(instanceId, transactionId, actionResponse);
                this.InvokeUiResponse(fdiResponse);
            }
            catch (Exception exception)
            {
                this._Log.Exception("DeviceDtmBo::SendActionResponse:Failed to send the actionresponse, Exception Occured {ex.Message}", exception);
                fdiResponse.IsErrorResponse = true;
                fdiResponse.ErrorCode = exception.ToErrorCode();
                fdiResponse.ResponseData = exception == null ? null : exception.InnerException == null ? null : exception.InnerException.Message;
                this.InvokeUiResponse(fdiResponse);
            }

            this._Log.Info("DeviceDtmBo (-) SendActionResponse");
        }

        /// <summary>Gets the package stream.</summary>
        /// <param name="invokeId">The invoke id</param>
        /// <param name="uuid">The uuid.</param>
        /// <param name="packageId">The package identifier.</param>
        /// <param name="packagePath">The package path.</param>
        public void GetUipPackageStream(string invokeId, Guid uuid, string packageId, string packagePath)
        {
            this._Log.Info("DeviceDtmBo (+) GetUipPackageStream - Invoke Id {invokeId} - UUID - {uuid} - PackageId - {packageId}");
            try
            {
                // The UIP package is requested by UUID, package id and path. The completion
                // callback serializes the download result for the UI.
                this._DeviceModel.FdiService.BeginGetUipPackageStream(uuid, packageId, packagePath, result =>
                {
                    FdiResponse fdiResponse = new FdiResponse()
                    {
                        InvokeId = invokeId,
                        ResponseType = FdiResponseTypes.UipDownloadResult
                    };

                    try
                    {
                        var uipDownloadResult = this._DeviceModel.FdiService.EndGetUipPackageStream(result);
                        // A null download result sends a response with no data and without the
                        // error flag.
                        if (uipDownloadResult == null)
                        {
                            this._Log.Error("DeviceDtmBo::GetUipPackageStream : result is NULL.");
                            this.InvokeUiResponse(fdiResponse);
                            return;
                        }

                        // The runtime types of the result, its Style and its UipStream are handed
                        // to the serializer as known types, so derived types can be serialized. A
                        // null Style or UipStream throws and becomes an error response.
                        List<Type> objectTypes = new List<Type>
                        {
                            uipDownloadResult.GetType(), 
                            uipDownloadResult.Style.GetType(), 
                            uipDownloadResult.UipStream.GetType() 
                        };

                        fdiResponse.ResponseData = uFdiDtm.Common.Utility.DataContractSerializer<UipDownloadResult>.Serialize(uipDownloadResult, objectTypes);
                        this.InvokeUiResponse(fdiResponse);
                    }
                    catch (Exception exception)
                    {
                        this._Log.Exception("DeviceDtmBo::GetUipPackageStream:Failed to invoke the requested action, Exception Occured {ex.Message}", exception);
                        fdiResponse.IsErrorResponse = true;
                        fdiResponse.ErrorCode = exception.ToErrorCode();
                        fdiResponse.ResponseData = exception == null ? null : exception.InnerException == null ? null : exception.InnerException.Message;
                        this.InvokeUiResponse(fdiResponse);
                    }
                }, null);
            }
            catch (Exception exception)
            {
                this._Log.Exception("DeviceDtmBo::GetUipPackageStream:Failed to invoke the requested action, Exception Occured {ex.Message}", exception);
                FdiResponse fdiResponse = new FdiResponse()
                {
                    InvokeId = invokeId,
                    ResponseType = FdiResponseTypes.UipDownloadResult,
                    IsErrorResponse = true,
                    ErrorCode = exception.ToErrorCode(),
                    ResponseData = exception == null ? null : exception.InnerException == null ? null : exception.InnerException.Message
                };
                this.InvokeUiResponse(fdiResponse);
            }
        }

        #endregion FDI Action and UI protocol       

        #region Event Subscription methods

        /// <summary> Invokes the UI response.
        /// </summary>
        /// <param name="response">The response.</param>
        private void InvokeUiResponse(FdiResponse response)
        {
            // After Dispose the connector map is null, and responses are dropped with a logged
            // error.
            if (this._ActiveXMap2 == null)
            {
                this._Log.Error("DeviceDtmBo::InvokeUiResponse:Failed to invoke the response, No User interface is running");
                return;
            }

            // The response is serialized once and sent to every registered connector. Responses
            // are therefore not addressed to a single UI instance, and receivers see the invoke id
            // inside the data.
            var responseData = uFdiDtm.Common.Utility.DataContractSerializer<FdiResponse>.Serialize(response);
            foreach (var boConnector in this._ActiveXMap2.Values)
            {
                if (boConnector == null)
                {
                    this._Log.Error("DeviceDtmBo::InvokeUiResponse : boConnector is NULL.");
                    continue;
                }

                boConnector.NotifyUI(responseData);
            }
        }

        /// <summary>Called when [data changed callback].</summary>
        /// <param name="subscriptionId">The subscription identifier.</param>
        /// <param name="values">The values.</param>
        private void OnDataChangedCallback(SubscriptionId subscriptionId, uDTMList<ChangeNotificationData> values)
        {
            this._Log.Info("DeviceDtmBo (+) OnDataChangedCallback - SubscriptionId {subscriptionId.Id}");
            if (this._ActiveXMap2 == null)
            {
                this._Log.Error("DeviceDtmBo::OnInstanceDataChangeCallback:Failed to invoke the data change callback, No User interface is running");
                return;
            }

            uDTMList<ChangeNotificationData> changeNotificationData = new uDTMList<ChangeNotificationData>();                       
            // Null entries are dropped, and the remaining entries are copied into a new list that
            // is sent on.
            foreach (var data in values)
            {
                if (data == null)
                {
                    continue;
                }

                // The three listed bad status codes are rewritten to Good in place on the
                // notification objects before they are forwarded. All other status codes reach the
                // UI unchanged.
                if (data.StatusCode == uFDI.Infrastructure.DeviceAccess.StatusCode.BadDeviceNotCommissioned ||
                    data.StatusCode == uFDI.Infrastructure.DeviceAccess.StatusCode.BadCommunicationError ||
                    data.StatusCode == uFDI.Infrastructure.DeviceAccess.StatusCode.BadKeyboardEntryMode)
                {
                    data.StatusCode = uFDI.Infrastructure.DeviceAccess.StatusCode.Good;
                }

                changeNotificationData.Add(data);
            }
                       
            // The subscription id and the filtered values travel together as one serialized
            // DataChangeNotifications object.
            string notifications = uFdiDtm.Common.Utility.DataContractSerializer<DataChangeNotifications>.Serialize(new DataChangeNotifications { SubscriptionId = subscriptionId, Values = changeNotificationData });
            foreach (var boConnector in this._ActiveXMap2.Values)
            {
                if (boConnector == null)
                {
                    this._Log.Error("DeviceDtmBo::OnDataChangedCallback : boConnector is NULL.");
                    continue;
                }

                // Data changes are sent as an OnDataChanged DTM event, not through the FdiResponse
                // path.
                boConnector.NotifyDtmEvent(EventTypes2.OnDataChanged, notifications);
            }            
        }

        /// <summary>Called when [warning message dialog].</summary>
        /// <param name="messageText">The message text.</param>
        /// <param name="details">The details.</param>
        protected void OnWarningMessageDialog(string messageText, string details)
        {
            if (this._ActiveXMap2 == null)
            {
                this._Log.Error("DeviceDtmBo::OnWarningMessageDialog:Failed to invoke the Warning Message dialog, No User interface is running");
                return;
            }

            // The message text and details are serialized together and broadcast to every UI as an
            // OnWarningMessageDialog event.
            string msg = uFdiDtm.Common.Utility.DataContractSerializer<WarningMessageDialogData>.Serialize(new WarningMessageDialogData { MessageText = messageText, Details = details });
            foreach (var boConnector in this._ActiveXMap2.Values)
            {
                if (boConnector == null)
                {
                    this._Log.Error("DeviceDtmBo::OnWarningMessageDialog : boConnector is NULL.");
                    continue;
                }

                boConnector.NotifyDtmEvent(EventTypes2.OnWarningMessageDialog, msg);
            }

            this._Log.Info("DeviceDtmBo (-) OnWarningMessageDialog");
        }

        /// <summary>Called when [service client data changed].</summary>
        /// <param name="subscriptionId">The subscription identifier.</param>
        /// <param name="values">The values.</param>
        private void OnServiceClientDataChanged(SubscriptionId subscriptionId, uDTMList<ChangeNotificationData> values)
        {
            // Only subscriptions created through CreateSubscription and not yet deleted are
            // forwarded. Events for unknown ids are dropped.
            if (this._DataChangeCallbackMap != null && this._DataChangeCallbackMap.ContainsKey(subscriptionId))
            {
                DataChangeCallback dataChangeCallback = this._DataChangeCallbackMap[subscriptionId];
                if (dataChangeCallback != null)
                {
                    // The callback is started asynchronously with BeginInvoke, so this handler
                    // returns to the service without waiting for the UIs to be notified.
                    dataChangeCallback.BeginInvoke(subscriptionId, values, null, null);
                }
            }
        }

        /// <summary>Called when handle action requested
        /// </summary>
        /// <param name="sender">sender object</param>
        /// <param name="args">event args - action details</param>
        private void OnHandleActionRequested(object sender, BuiltinArgs args)
        {
            this._Log.Info("DeviceDtmBo (+) OnHandleActionRequested");
            // The action request arguments are serialized and broadcast to every UI as an
            // OnHandleActionRequested event.
            string msg = uFdiDtm.Common.Utility.DataContractSerializer<BuiltinArgs>.Serialize(args);
            foreach (var boConnector in this._ActiveXMap2.Values)
            {
                if (boConnector == null)
                {
                    this._Log.Error("DeviceDtmBo::OnHandleActionRequested : boConnector is NULL.");
                    continue;
                }

                boConnector.NotifyDtmEvent(EventTypes2.OnHandleActionRequested, msg);
            }

            this._Log.Info("DeviceDtmBo (+) OnHandleActionRequested");
        }

        /// <summary>string representation Failed parameters</summary>
        /// <param name="failedParameters">failed parameter list</param>
        /// <returns>failed parameter string</returns>
        private string ToFailedParameterString(List<FailedParameter> failedParameters)
        {
            string writeFailed = string.Empty;
            string validateFailed = string.Empty;

            foreach (FailedParameter failedParameter in failedParameters)
            {
                // BadOutOfRange entries go into the write-failed list with label and name only.
                // Every other non-Good entry goes into the validation list with its status and
                // error message, and Good entries are skipped.
                if (failedParameter.StatusCode == uFDI.Infrastructure.DeviceAccess.StatusCode.BadOutOfRange)
                {
                    writeFailed += string.Format("{0} ({1})\n", failedParameter.Label, failedParameter.Name);
                }
                else if (failedParameter.StatusCode != uFDI.Infrastructure.DeviceAccess.StatusCode.Good)
                {
                    validateFailed += string.Format("\n{0} ({1}) {2}: {3}\n", failedParameter.Label, failedParameter.Name, failedParameter.StatusCode.ToString(), failedParameter.ErrorMessage);
                }
            }

            string message = string.Empty;

            // Validation failures come first, then a header and the write failures. For example,
            // Span (s1) with another bad status and message "x", plus Temp (t1) with
            // BadOutOfRange, gives "\nSpan (s1) status: x\n" followed by the header and "Temp
            // (t1)\n". If every entry is Good, the result is empty.
            if (validateFailed != string.Empty)
            { 
                message += validateFailed;
            }

            if (writeFailed != string.Empty)
            {
                message += "\nWrite for some parameters are failed or aborted:\n\n";
                message += writeFailed;
            }

            return message;
        }

        /// <summary>updated the device status</summary>
        private void UpdateDeviceStatus()
        {
            // The health query needs package instance info for the instance id and needs the FDI
            // service. Without either, only an error is logged.
            if (this._DeviceModel == null || this._DeviceModel.PackageInfo == null || this._DeviceModel.PackageInfo.InstanceInfo == null)
            {
                this._Log.Error("DeviceDtmBo::UpdateDeviceStatus:Failed to update the devicestatus, PackageInfo or InstanceInfo is null");
                return;
            }

            if (this._DeviceModel.FdiService == null)
            {
                this._Log.Error("DeviceDtmBo::UpdateDeviceStatus:Failed to update the devicestatus, Service Client proxy is null");
                return;
            }

            try
            {
                // The health status action node is first locked with the context
                // "GetHealthStatus". The action is then invoked on that node, and the lock is
                // released at the end.
                NodeSpecifier node = new NodeSpecifier(@"/ActionSet/GetHealthStatus", true);
                this._DeviceModel.FdiService.BeginInitLock(this._DeviceModel.PackageInfo.InstanceInfo.InstanceId, node, @"GetHealthStatus", result =>
                {
                    try
                    {
                        this._DeviceModel.FdiService.EndInitLock(result);
                    }
                    catch (Exception exception)
                    {
                        this._Log.Exception("DeviceDtmBo::UpdateDeviceStatus:Exception occured in EndInitLock", exception);
                    }

                    // The action is invoked even when EndInitLock failed, because that failure is
                    // only logged.
                    try
                    {
                        // The action runs against the online parameters with an empty action id. A
                        // non-null returned value is shown as status bar text.
                        this._DeviceModel.FdiService.BeginInvokeAction(this._DeviceModel.PackageInfo.InstanceInfo.InstanceId, EditContextReference.OnlineParameters, Guid.Empty, node, resultCallback =>
                        {
                            try
                            {
                                var healthStatus = this._DeviceModel.FdiService.EndInvokeAction(resultCallback);
                                if (healthStatus != null && healthStatus.Value != null)
                                {
                                    this.NotifyStatusbarInfo(StatusBarEventTypes.ShowText, healthStatus.Value.ToString());
                                }
                            }
                            catch (Exception exception)
                            {
                                this._Log.Exception("DeviceDtmBo::UpdateDeviceStatus:Exception occured in EndInvokeAction", exception);
                            }

                            // The lock is released after the action completes, whether or not
                            // reading the health status succeeded.
                            this.DeviceStatusExitLock(node);
                        }, null);
                    }
                    catch (Exception exception)
                    {
                        this._Log.Exception("DeviceDtmBo::UpdateDeviceStatus:Exception occured in BeginInvokeAction", exception);
                        // If the action cannot even be started, the lock is released here instead.
                        this.DeviceStatusExitLock(node);
                    }
                }, null);
            }
            catch (Exception exception)
            {
                this._Log.Exception("DeviceDtmBo::UpdateDeviceStatus:Exception occured in BeginInitLock", exception);
            }
        }

        /// <summary>device status exit lock
        /// </summary>
        /// <param name="node">node to exit from lock</param>
        private void DeviceStatusExitLock(NodeSpecifier node)
        {
            try
            {
                // This releases the health status lock taken in UpdateDeviceStatus. Failures to
                // start or to finish the release are only logged.
                this._DeviceModel.FdiService.BeginExitLock(this._DeviceModel.PackageInfo.InstanceInfo.InstanceId, node, asyncResult =>
                {
                    try
                    {
                        this._DeviceModel.FdiService.EndExitLock(asyncResult);
                    }
                    catch (Exception exception)
                    {
                        this._Log.Exception("DeviceDtmBo::UpdateDeviceStatus:Exception occured in EndExitLock", exception);
                    }
                }, null);
            }
            catch (Exception exception)
            {
                this._Log.Exception("DeviceDtmBo::UpdateDeviceStatus:Exception occured in BeginExitLock", exception);
            }
        }

        /// <summary>
        /// This method will be called during the destruction of the DTM-Backend.
        /// </summary>
        /// <param name="isDisposable">flag to whether dispose all resource or not</param>
        protected override void Dispose(bool isDisposable)
        {
            if (isDisposable)
            {
                // Each map is cleared and then set to null. Methods that check these maps for null
                // afterwards only log an error instead of notifying UIs.
                if (this._ActiveXMap2 != null)
                {
                    this._ActiveXMap2.Clear();
                    this._ActiveXMap2 = null;
                }

                if (this._DataChangeCallbackMap != null)
                {
                    this._DataChangeCallbackMap.Clear();
                    this._DataChangeCallbackMap = null;
                }

                if (this._InvokeIdMap != null)
                {
                    this._InvokeIdMap.Clear();
                    this._InvokeIdMap = null;
                }

                // All four event handlers hooked in CreateDeviceModel are unhooked, so the service
                // and model stop calling into this instance.
                if (this._DeviceModel != null)
                {
                    if (this._DeviceModel.FdiService != null)
                    {
                        this._DeviceModel.FdiService.DataChanged -= this.OnServiceClientDataChanged;
                        this._DeviceModel.FdiService.OnHandleActionRequest -= this.OnHandleActionRequested;
                        this._DeviceModel.FdiService.OnWarningMessageDialog -= this.OnWarningMessageDialog;
                    }

                    this._DeviceModel.OnDeviceModelInitialized -= this.OnDeviceModelInitialized;
                }

                this._DeviceModel = null;
            }

            // The base dispose runs whether or not isDisposable is true.
            base.Dispose(isDisposable);
        }
        #endregion Event Subscription methods

        #region Local methods

        /// <summary>Invokes the action notification
        /// </summary>
        /// <param name="response">send response</param>
        private void InvokeActionNotification(bool response)
        {
            // The in-progress flag is broadcast to every registered UI as an
            // InvokeActionInProgress event. InvokeAction sends true when an action starts and
            // false when it ends or fails.
            foreach (var boConnector in this._ActiveXMap2.Values)
            {
                if (boConnector == null)
                {
                    this._Log.Error("DeviceDtmBo::InvokeActionNotification: boConnector is NULL.");
                    continue;
                }

                boConnector.NotifyDtmEvent(EventTypes2.InvokeActionInProgress, response);
            }
        }
        #endregion Local methods
    }
}
