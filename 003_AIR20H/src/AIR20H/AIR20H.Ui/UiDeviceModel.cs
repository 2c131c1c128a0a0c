namespace AIR20H.Ui
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Windows;
    using System.Windows.Controls;    

    using uFdiDtm.DeviceUI.ViewModel;
    using uFdiDtm.Common;
    using uFdiDtm.DeviceUI;
    
    using uFDI.Infrastructure.DeviceAccess;
    using uFdiDtm.Common.Utility;
    using uFdiDtm.DataContracts;
    using uFdiDtm.DataContracts.ActionManagement;
    using uFdiDtm.DataContracts.PackageInstanceManagement;   
    using uDTM.Common;
    using uDTM.DataTypes;
    using uDTMBase.Common;
    using uDTMBase.DeviceDtm;
    using uDTMBase.DeviceDtm.DeviceModel;
    using uDTM.Core2;
    using AIR20H.Ui.View;
    using AIR20H.Ui.ViewModel;
    /// <summary>
    /// Class:UIDeviceModel implements the IUDeviceDtmUIModel interface ,and implements the functionality of loading and unloading the UI.
    /// </summary>
    public class UIDeviceModel : IUDeviceDtmUIModel, IDisposable
    {
        /// <summary>
        /// Field to store IUDtmUIConnector2 interface which exposes the APIs for load view
        /// </summary>
        private IUDtmUIConnector2 _DtmUIConnector;

        /// <summary>
        /// Field to store DeviceUiHost object refered throught the UI as workspace
        /// </summary>
        private DeviceUiHost _DeviceUiHost;

        /// <summary>
        /// Field to store the ILogger object.
        /// </summary>
        private ILogger _Log;

        /// <summary>
        /// Field to store the online root menu entry points.
        /// </summary>
        private List<EntryPoint> _OnlineRootMenus;

        /// <summary>
        /// Field to store the offline root menu entry points.
        /// </summary>
        private List<EntryPoint> _OfflineRootMenus;

        /// <summary>
        /// Field to store the ProgressBar object.
        /// </summary>
        private ProgressBar _ProgressBar;

		/// <summary>
        /// Field to hold the Instance of UiDmsHandler
        /// </summary>
        private UiDmsHandler _UiDmsHandler;

        /// <summary>
        /// Gets the DeviceUiHost value.
        /// </summary>
        public DeviceUiHost DeviceUiHost
        {
            get
            {
                return this._DeviceUiHost;
            }
        }

        private string _MenuType = string.Empty;
        /// <summary>
        /// Initializes a new instance of the UIDeviceModel class.
        /// </summary>
        /// <param name="dtmUIConnector">dtmUIConnector value to be stored.</param>
        public UIDeviceModel(IUDtmUIConnector2 dtmUIConnector)
        {
            this._DtmUIConnector = dtmUIConnector;
            _OfflineRootMenus = new List<EntryPoint>();
            _OnlineRootMenus = new List<EntryPoint>();
        }

        /// <summary>
        /// This function will add the root menu blocks to the online or offline root menu lists.
        /// </summary>
        /// <param name="rootMenulist">The entry points of the package instance.</param>
        /// <param name="menu">The menu group that is being loaded.</param>
        public void AddDeviceRootMenuList(IEnumerable<EntryPoint> rootMenulist, string menu)
        {
            // _Log is assigned only by InitializeLogger, and this call sits outside the try, so
            // InitializeLogger must have run first.
            this._Log.Info("UIDeviceModel (+) AddDeviceRootMenuList");

            try
            {
                if (rootMenulist == null)
                {
                    this._Log.Error("AddDeviceRootMenuList - return");
                    return;
                }

                // The loop walks a copy, but the Where queries below enumerate rootMenulist again,
                // so the sequence must support repeated enumeration.
                foreach (EntryPoint ePoint in rootMenulist.ToList())
                {
                    if (ePoint != null)
                    {
                        // The Maintenance group keeps only the maintenance root menu and always
                        // puts it in the online list, whatever IsOnline would say.
                        if (menu == "Maintenance")
                        {
                            if (ePoint.RootMenuPath.Equals("/maintenance_root_menu"))
                            {
                                this._OnlineRootMenus.Add(ePoint);
                            }
                        }
                        else
                        {
                            // Every other group leaves the maintenance root menu out.
                            if (ePoint.RootMenuPath.Equals("/maintenance_root_menu"))
                            {
                                continue;
                            }
                            else if (ePoint.RootMenuPath.Equals("/Legacy_root_menu") || ePoint.RootMenuPath.Equals("/root_menu"))
                            {
                                // The legacy or plain root menu is skipped whenever any process
                                // variable, diagnostic or device root menu is present, so the two
                                // kinds are never listed together.
                                var processVariableEntryPoint = rootMenulist.Where(ep => ep.RootMenuPath.Equals("/process_variables_root_menu") 
                                    || ep.RootMenuPath.Equals("/diagnostic_root_menu") || ep.RootMenuPath.Equals("/device_root_menu"));

                                if (processVariableEntryPoint != null && processVariableEntryPoint.Count() > 0)
                                {
                                    continue;
                                }
                            }
                            else if (ePoint.RootMenuPath.Equals("/Legacy_offline_root_menu"))
                            {
                                // The legacy offline root menu is likewise skipped when the plain
                                // offline root menu is present.
                                var offlineProcessVariableEntryPoint = rootMenulist.Where(ep => ep.RootMenuPath.Equals("/offline_root_menu"));
                                if (offlineProcessVariableEntryPoint != null && offlineProcessVariableEntryPoint.Count() > 0)
                                {
                                    continue;
                                }
                            }

                            // Anything other than the two offline paths lands in the online list.
                            if (this.IsOnline(ePoint))
                            {
                                this._OnlineRootMenus.Add(ePoint);
                            }
                            else
                            {
                                this._OfflineRootMenus.Add(ePoint);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception ends the loop, and entries added before it remain in the lists.
                this._Log.Exception($"UIDeviceModel :: AddDeviceRootMenuList: Exception Occured {e.Message}", e);
                this._Log.Error(e.Message);
            }

            this._Log.Info("UIDeviceModel (-) AddDeviceRootMenuList");
        }

        /// <summary>
        /// Function which disables the User Interaction in the User Interface
        /// </summary>
        /// <param name="value">Boolean value to indicate whether to disable or enable </param>
        /// <returns>Returns true in success and false for failure cases</returns>
        public bool DisableUserInterface(bool value)
        {
            bool retVal = false;

            try
            {
                // BeginInvoke only queues the change, so true means it was queued, not that
                // IsEnabled has already changed.
                this._DeviceUiHost.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(() =>
                {
                    // A host loaded for the offline menu group is never disabled.
                    if(!_MenuType.Equals("OfflineMenuGroup"))
                    this._DeviceUiHost.IsEnabled = value;
                }));
                retVal = true;
            }
            catch (Exception e)
            {
                this._Log.Error(string.Format("UIDeviceModel::DisableUserInterface : Failed to disable User Interface Exception is {0}", e.Message));
            }

            return retVal;
        }

         /// <summary>
        /// Helper function to return whether the EntryPointing is Offline or not
        /// </summary>
        /// <param name="ePoint">Entry point object</param>
        /// <returns>Returns true or false based on the condition</returns>
        private bool IsOnline(EntryPoint ePoint)
        {
            if (ePoint == null)
            {
                return false;
            }

            // Only these two exact, case-sensitive paths count as offline.
            if (ePoint.RootMenuPath.Equals("/offline_root_menu") || ePoint.RootMenuPath.Equals("/Legacy_offline_root_menu"))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// This function initializes the logger with the logging config file
        /// </summary>
        public ILogger InitializeLogger()
        {
            // Logging.Config is read from the directory of this assembly, not from the working
            // directory.
            string currentPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            // The ProgressBar is created on the calling thread, and its Dispatcher is later used
            // to reach that thread from BeginLoadDeviceUI and InvokeActionNotification. So this
            // must run on the UI thread before either of them.
            _ProgressBar = new ProgressBar();
            string loggingFilePath = Path.Combine(currentPath, "Logging.Config");
            return this._Log = new Logger("uDTM", currentPath, loggingFilePath);
        }

        /// <summary>
        /// Function:Our BO calls this method when there is a parameter change
        /// </summary>
        /// <param name="data">this represents the serialized data change notifications</param>
        public void InvokeDataChangeCallback(object data)
        {
            if (data == null)
            {
                _Log.Error("UIDeviceModel :: InvokeDataChangeCallback: Data is null");
                return;
            }
            
            // The payload is the text of data.ToString(). A payload that does not deserialize is
            // logged and dropped.
            DataChangeNotifications subscriptionResult = DataContractSerializer<DataChangeNotifications>.Deserialize
                (data.ToString(), null);

            if (subscriptionResult == null)
            {
                _Log.Error("UIDeviceModel :: InvokeDataChangeCallback: subscriptionResult is null");
                return;
            }

            // Progress is signalled before values are forwarded. Either step is skipped if the
            // host or handler has not been created by a load.
            this._DeviceUiHost?.NotifyCommunicationProgrss(true);
            
            _UiDmsHandler?.InvokeDataChangeCallback(subscriptionResult.SubscriptionId, subscriptionResult.Values);
        }

        /// <summary>
        /// Function: Our BO calls this method when the ActionRequested event is triggered
        /// </summary>
        /// <param name="data">The serialized builtin arguments using which we can identify the interaction between UI and device</param>
        public void InvokeHandleActionRequest(object data)
        {
            this._Log.Info("UIDeviceModel (+) InvokeHandleActionRequest");
            if (data == null)
            {
                _Log.Error("UIDeviceModel :: InvokeHandleActionRequest: Data is null");
                return;
            }
            
            // Requests are dropped if no non-About load has created the handler yet.
            BuiltinArgs builtInArgs = DataContractSerializer<BuiltinArgs>.Deserialize(data.ToString(), null);
           
            if (builtInArgs == null)
            {
                _Log.Error("UIDeviceModel :: InvokeHandleActionRequest: builtInArgs is null");
                return;
            }

            _UiDmsHandler?.InvokeActionRequest(builtInArgs);

            this._Log.Info("UIDeviceModel (-) InvokeHandleActionRequest");
        }

        /// <summary>
        /// Function: Our BO calls this method when it wants to show the warning dialog
        /// </summary>
        /// <param name="data">data is the serialized warning dialog data</param>
        public void InvokeWarningDialogMessage(object data)
        {
            this._Log.Info("UIDeviceModel (+) InvokeWarningDialogMessage");
            if (data == null)
            {
                _Log.Error("UIDeviceModel :: InvokeWarningDialogMessage: data is null");
                return;
            }
            
            WarningMessageDialogData warningDialogData = DataContractSerializer<WarningMessageDialogData>.Deserialize(data.ToString(), null);

            if (warningDialogData == null)
            {
                _Log.Error("UIDeviceModel :: InvokeWarningDialogMessage: warningDialogData is null");
                return;
            }

            if (this._DeviceUiHost != null)
            {
                this._DeviceUiHost.InvokeWarningDialogMessage(warningDialogData);
            }

            this._Log.Info("UIDeviceModel (-) InvokeWarningDialogMessage");
        }

        /// <summary>
        /// Function: Our BO calls this method when there is a response
        /// </summary>
        /// <param name="response">response contains the response of the invoke action </param>
        public void InvokeFdiResponse(string response)
        {
            if (string.IsNullOrEmpty(response))
            {
                _Log.Error("UIDeviceModel :: InvokeDmsResponse: response is null");
                return;
            }
            // A bare "Loaded" status string is handled before any deserialization and switches the
            // view model to observer mode.
            if(response == DataSetStatus.Loaded.ToString())
            {
                this._DeviceUiHost?.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(() =>
                {
                    (this._DeviceUiHost?.DataContext as DeviceUiHostViewModelBase).IsNotObserverMode = false;
                }));
                return;
            }
            // Any other non-empty response is expected to be a serialized FdiResponse. If it does
            // not deserialize, it is logged and dropped.
            FdiResponse fdiResponse = DataContractSerializer<FdiResponse>.Deserialize(response, null);
            if (fdiResponse == null)
            {
                _Log.Error("DeviceUiHostViewModel::InvokeFdiResponse : FdiResponse is NULL ");
                return;
            }

            _UiDmsHandler?.InvokeFdiResponse(fdiResponse);
        }

        public void InvokeActionNotification(object response)
        {
            _ProgressBar.Dispatcher.BeginInvoke(new Action(() =>
            {
                bool result = false;

                // Only "true" or "false" in any letter case is acted on, and any other text is
                // ignored. A true notification sets IsNotObserverMode to false.
                if (bool.TryParse(response.ToString(), out result))
                {
                    // While an action is in progress, notifications leave the observer mode
                    // unchanged.
                    if (this._DeviceUiHost != null && _DeviceUiHost.DataContext != null && _DeviceUiHost.DataContext is DeviceUiHostViewModelBase
                        && !((DeviceUiHostViewModelBase)_DeviceUiHost.DataContext).IsActionInProgress)
                    {
                        ((DeviceUiHostViewModelBase)_DeviceUiHost.DataContext).IsNotObserverMode = !result;
                    }
                }
            }));
        }

        /// <summary>
        /// Function: Async method for loadDM
        /// </summary>
        /// <param name="invokeId">invokeId is the which shows you unique instanceId to access the load.</param>
        /// <param name="dtmInfo">information about the DTM and the current user</param>
        /// <param name="menu">the menu group to be loaded</param>
        /// <param name="loadViewCallback">its a delegate with fwLoadViewResult as parameter ,using which device ui host can continue with PCT</param>
        /// <param name="callBack">future</param>
        /// <param name="asyncState">future</param>
        /// <returns>IAsyncResult</returns>
        public IAsyncResult BeginLoadDeviceUI(string invokeId, DtmInfo dtmInfo, string menu, LoadViewCallback loadViewCallback, AsyncCallback callBack, object asyncState)
        {
            this._Log.Info("UIDeviceModel (+) BeginLoadDeviceUI");
            Func<bool> work = delegate
            {
                bool retVal = false;
                // Set before the view is built, because DisableUserInterface reads it to decide
                // whether the host may be disabled.
                this._MenuType = menu;
                // Invoke blocks the worker until the UI-thread work finishes, so retVal holds the
                // real outcome when the delegate returns.
                this._ProgressBar.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(() =>
                {
                    // The About view needs neither the DMS handler nor package info, and it is
                    // returned to the callback even if Initialize fails.
                    if (menu == "About")
                    {
                        AboutView aboutViewObject = new AboutView(this._Log, dtmInfo, _DtmUIConnector);
                        retVal = aboutViewObject.Initialize();

                        if (!retVal) 
                        {
                            this._Log.Error("UIDeviceModel::BeginLoadDeviceUI:Failed to initialize the Device UiHost, returning false.");
                        }

                        loadViewCallback(aboutViewObject);
                        return;
                    }

                    // Created on the first non-About load and reused by later loads. It is
                    // released only in Dispose.
                    if (_UiDmsHandler == null)
                    {
                        _UiDmsHandler = new UiDmsHandler(this._DtmUIConnector, _Log);
                    }

                    var packageInstanceInfo = _UiDmsHandler.DtmUIConnector.GetPackageInstanceInfo();

                    // Without package info this returns without calling loadViewCallback, and the
                    // load result stays false.
                    if (string.IsNullOrEmpty(packageInstanceInfo))
                    {
                        _Log.Error("DeviceUiHost::BeginLoadDeviceUI:Failed to initialize the view, PackageInstanceInfo is null or invalid");
                        return;
                    }

                    var packageInfo = DataContractSerializer<PackageInfo>.Deserialize(packageInstanceInfo, null);

                    // The lists are rebuilt on every load so that entry points from an earlier
                    // load do not accumulate.
                    this._OnlineRootMenus = new List<EntryPoint>();
                    this._OfflineRootMenus = new List<EntryPoint>();
                    if (packageInfo != null && packageInfo.InstanceInfo != null && packageInfo.InstanceInfo.EntryPoints != null)
                    {
                        this.AddDeviceRootMenuList(packageInfo.InstanceInfo.EntryPoints, menu);
                    }

                    // Only the offline menu group gets the offline list. Every other group,
                    // Maintenance included, gets the online list.
                    this._DeviceUiHost = new DeviceUiHost(_UiDmsHandler, packageInfo, dtmInfo, menu == MenuGroup.OfflineMenuGroup.ToString() ? this._OfflineRootMenus : this._OnlineRootMenus, this._Log);

                    // The level names are compared case-sensitively as strings. Observer and
                    // operator start with IsNotObserverMode false, and every other level starts
                    // with it true.
                    if (dtmInfo.UserInfo.FDTUserInformation.UserLevel.ToString().Equals("observer") || dtmInfo.UserInfo.FDTUserInformation.UserLevel.ToString().Equals("operator"))
                     {
                        if (this._DeviceUiHost != null)
                                    {
                                        (this._DeviceUiHost.DataContext as DeviceUiHostViewModelBase).IsNotObserverMode = false;
                                    }
                     }
                     else
                     {
                            if (this._DeviceUiHost != null)
                                    {
                                        (this._DeviceUiHost.DataContext as DeviceUiHostViewModelBase).IsNotObserverMode = true;
                                    }
                     }

                    retVal = this._DeviceUiHost.Initialize();

                    if (!retVal)
                    {
                        this._Log.Error("UIDeviceModel::BeginLoadDeviceUI:Failed to initialize the Device UiHost, returning false.");
                    }

                    // The host is handed to the callback even when Initialize failed.
                    loadViewCallback(_DeviceUiHost);
                }));
                return retVal;
            };
            this._Log.Info("UIDeviceModel (-) BeginLoadDeviceUI Returning IAsyncResult");

            // AsyncState is the delegate itself so that EndLoadDeviceUI can recover it and call
            // EndInvoke. The caller's asyncState is not passed on. Exceptions thrown by work
            // surface at EndInvoke.
            return work.BeginInvoke(callBack, work);
        }

        /// <summary>
        /// Function: Future.This call comes when BO is done with loadDM () execution
        /// </summary>
        /// <param name="asyncResult">future</param>
        /// <returns>boolean value</returns>
        public bool EndLoadDeviceUI(IAsyncResult asyncResult)
        {
            this._Log.Info("UIDeviceModel (+) EndLoadDeviceUI");
            // Any IAsyncResult not produced by BeginLoadDeviceUI carries a different state and
            // yields false.
            Func<bool> function = asyncResult.AsyncState as Func<bool>;
            if (function == null)
            {
                this._Log.Error("UIDeviceModel::EndLoadDeviceUI: result is null");
                return false;
            }

            this._Log.Info("UIDeviceModel (-) EndLoadDeviceUI  Returning bool");

            return function.EndInvoke(asyncResult);
        }

        /// <summary>
        /// Function: Our BO calls this method when he wants to unload the DeviceUI.Use this if u have any logic
        /// </summary>
        /// <param name="invokeId">invokeId is the which shows you unique instanceId to access the load.</param>
        /// <param name="callBack">future</param>
        /// <param name="asyncState">future</param>
        /// <returns>IAsyncResult</returns>
        public IAsyncResult BeginUnloadDeviceUI(Guid invokeId, AsyncCallback callBack, object asyncState)
        {
            // Unloading does no work and always reports true.
            Func<bool> work = delegate
            {
                return true;
            };

            return work.BeginInvoke(callBack, work);
        }

        /// <summary>
        /// Function: After this call the BO will destroy the reference to DeviceUiHost.
        /// </summary>
        /// <param name="asyncResult">future</param>
        /// <returns>boolean value</returns>
        public bool EndUnloadDeviceUI(IAsyncResult asyncResult)
        {
            Func<bool> function = asyncResult.AsyncState as Func<bool>;
            if (function == null)
            {
                this._Log.Error("UIDeviceModel::EndUnloadDeviceUI: result is null");
                return false;
            }

            return function.EndInvoke(asyncResult);
        }

        /// <summary>
        /// Each call returns a new connector bound to this model.
        /// </summary>
        public IUDtmBOConnector GetDtmBOConnector()
        {
            return new uFDIDTMBOConnector(this, this._Log);
        }

        public IUDtmBOConnector2 GetDtmBOConnector2()
        {
            return new uFDIDTMBOConnector(this, this._Log);
        }

        /// <summary>
        /// An instance of the Dispose.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
        }

        /// <summary>
        /// This function is used to dispose the services and External services in out modules.
        /// </summary>
        /// <param name="isDisposable">Bool value to check whether it has to be disposed or not</param>
        private void Dispose(bool isDisposable)
        {
            if (isDisposable)
            {
                // Dispose clears the menus and releases the handler but leaves DeviceUiHost alone.
                // Because _Log becomes null, members that log fail after Dispose.
                if (this._OnlineRootMenus != null)
                {
                    this._OnlineRootMenus.Clear();
                    this._OnlineRootMenus = null;
                }
                if (this._OfflineRootMenus != null)
                {
                    this._OfflineRootMenus.Clear();
                    this._OfflineRootMenus = null;
                }
                if (this._UiDmsHandler != null)
                {
                    // The handler is disposed before its reference is dropped, so a second Dispose
                    // call skips it.
                    this._UiDmsHandler.Dispose();
                    this._UiDmsHandler = null;
                }

                this._ProgressBar = null;                
                this._UiDmsHandler = null;
                this._Log = null;
            }
        }
    }
}
