namespace uFdiDtm.DeviceUI
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using AIR20H.Ui;
    using AIR20H.Ui.ViewModel;
    using AIR20H.Ui.ViewModel.Commands;
    using Fdi.Ui;
    using Fdi.Ui.DataModel;
    using Fdi.Ui.DefaultDeviceWindowFactory;
    using Fdi.Ui.DefaultUipManager;
    using Fdi.Ui.Presentation;
    using uDTM.Common;
    using uDTMBase.Common;
    using uFDI.Infrastructure.DeviceAccess;
    using uFDI.Infrastructure.Dtm.Ui;
    using uFDI.Infrastructure.Frame;
    using uFdiDtm.Common;
    using uFdiDtm.DataContracts.PackageInstanceManagement;
    using uFdiDtm.DeviceUI.Model;
    using uFdiDtm.DeviceUI.ViewModel;

    /// <summary>
    /// Class:DeviceUiHost shows the root menus of a menu group and, for the selected one, the menu rendered by the Fdi.Ui engine,
    /// with Apply and Revert, the status bar and the progress view. It forwards the notifications of the Business Object to them.
    /// </summary>
    public partial class DeviceUiHost : UserControl, IDeviceInstanceUiManagerClientSite, ITrace, IDisposable
    {
        #region Private Fields

        /// <summary>
        /// Field to store the device model of the package instance
        /// </summary>
        private UiDmsHandler _UiDmsHandler;

        /// <summary>
        /// Field to store the package the DTM runs
        /// </summary>
        private PackageInfo _PackageInfo;

        /// <summary>
        /// Field to store the information about the DTM and the current user
        /// </summary>
        private DtmInfo _DtmInfo;

        /// <summary>
        /// Field to store the ILogger object.
        /// </summary>
        private ILogger _Log;

        /// <summary>
        /// Field to store the edit context manager, holding the edit context of the shown menu
        /// </summary>
        private EditContextManager _EditContextManager;

        /// <summary>
        /// Field to store the view model of the host
        /// </summary>
        private DeviceUiHostViewModel _DeviceUiHostViewModel;

        /// <summary>
        /// Field to store the Fdi.Ui engine's manager of the device instance's UI
        /// </summary>
        private IDeviceInstanceUiManager _DeviceInstanceUiManager;

        /// <summary>
        /// Field to store the device window factory showing the engine's windows
        /// </summary>
        private IDeviceWindowFactory _WindowFactory;

        /// <summary>
        /// Field to store the renderer of the shown root menu
        /// </summary>
        private IUidRenderer _UidRenderer;

        /// <summary>
        /// Field to store the culture of the DTM's language
        /// </summary>
        private CultureInfo _Culture;

        /// <summary>
        /// Field to store the windows of the engine shown as overlays, by their invoke id
        /// </summary>
        private Dictionary<Guid, FrameworkElement> _Overlays = new Dictionary<Guid, FrameworkElement>();

        /// <summary>
        /// Field to store the client site of the UIP manager, giving the startup information of the package's UIPs
        /// </summary>
        private UipClientSite _UipClientSite;

        /// <summary>
        /// Field to store the Fdi.Ui engine's UIP manager, running the UIPs in the UIP host
        /// </summary>
        private IUipManager _UipManager;

        /// <summary>
        /// Field to store the UIPs the UIP manager started
        /// </summary>
        private List<IUipInfo> _Uips = new List<IUipInfo>();

        #endregion Private Fields

        /// <summary>
        /// Initializes a new instance of the DeviceUiHost class.
        /// </summary>
        /// <param name="uiDmsHandler">The device model of the package instance</param>
        /// <param name="packageInfo">The package the DTM runs</param>
        /// <param name="dtmInfo">Information about the DTM and the current user</param>
        /// <param name="rootMenus">The root menus of the menu group to show</param>
        /// <param name="log">Holds the instance of the logger object</param>
        public DeviceUiHost(UiDmsHandler uiDmsHandler, PackageInfo packageInfo, DtmInfo dtmInfo, List<EntryPoint> rootMenus, ILogger log)
        {
            this.InitializeComponent();
            this._UiDmsHandler = uiDmsHandler;
            this._PackageInfo = packageInfo;
            this._DtmInfo = dtmInfo;
            this._Log = log;
            this._EditContextManager = new EditContextManager();
            // The status bar, Apply and Revert share the host's edit context manager, so they
            // follow whichever edit context CreateUidRenderer makes active.
            this._DeviceUiHostViewModel = new DeviceUiHostViewModel(
                rootMenus,
                new FdtStatusBarViewModel(dtmInfo, this.Dispatcher, this._EditContextManager),
                new ApplyCommand(this.Dispatcher, this._EditContextManager, log),
                new RevertCommand(this.Dispatcher, this._EditContextManager, log),
                this.IsRussian);
            this.DataContext = this._DeviceUiHostViewModel;
        }

        #region Properties

        /// <summary>
        /// Gets the trace of the engine: the DTM's log.
        /// </summary>
        public ITrace Trace
        {
            get
            {
                // The engine's trace calls land in this host's TraceEvent.
                return this;
            }
        }

        /// <summary>
        /// Gets the device window factory showing the engine's windows.
        /// </summary>
        public IDeviceWindowFactory WindowFactory
        {
            get
            {
                return this._WindowFactory;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the DTM's language is Russian.
        /// </summary>
        private bool IsRussian
        {
            get
            {
                return this._DtmInfo.LanguageID.ToString().Equals(Strings.RussionLanguageCode);
            }
        }

        #endregion Properties

        #region Public Functions

        /// <summary>
        /// Function: Creates the Fdi.Ui engine's device window factory and device instance UI manager in the DTM's language,
        /// and its UIP manager; the first root menu is shown when the host is loaded.
        /// </summary>
        /// <returns>Returns true in success and false for failure cases</returns>
        public bool Initialize()
        {
            this._Log.Info("DeviceUiHost (+) Initialize");
            try
            {
                // The language id's text is used as a culture name. A name .NET doesn't know
                // throws CultureNotFoundException, and the catch below turns that into false.
                this._Culture = new CultureInfo(this._DtmInfo.LanguageID.ToString());
                this._WindowFactory = UiEngine.CreateDefaultDeviceWindowFactory(this.ProvideEditContext, this, this._PackageInfo.CatalogItem.GetDeviceName(), this._Culture);
                this._WindowFactory.OverlayEventHandlerCallback += this.OnOverlayChanged;
                this._WindowFactory.PopupBusyChanged += this.OnPopupBusyChanged;
                this._DeviceInstanceUiManager = UiEngine.CreateDeviceInstanceUiManager(this, new UidSettings(false, UidLayoutSettings.HartLayoutSettings), new RegionInfo(this._Culture.Name), this._Culture);
                // Hooked only after the UI manager exists, because OnLoaded selects the first root
                // menu and that ends in BeginCreateUidRenderer. If Initialize fails earlier, no
                // menu is shown.
                this.Loaded += this.OnLoaded;
                this._UipClientSite = new UipClientSite(this._UiDmsHandler, this._DtmInfo, this._PackageInfo.CatalogItem.GetDeviceName(), this.Trace);
                this._UipManager = UiEngine.CreateDefaultUipManager(this._UipClientSite, this._WindowFactory);
                // The list is never pruned here, and Dispose asks to close every UIP in it.
                this._UipManager.UipCreated += (sender, e) => this._Uips.Add(e.UipInfo);
            }
            catch (Exception e)
            {
                this._Log.Exception("DeviceUiHost::Initialize: Failed to create the UI engine", e);
                return false;
            }

            this._Log.Info("DeviceUiHost (-) Initialize");
            return true;
        }

        /// <summary>
        /// Function: Shows the communication state the Business Object sent.
        /// </summary>
        /// <param name="communicationStatus">Connected, Disconnected, Disturbed, NotConnected...</param>
        public void NotifyCommunicationStatus(string communicationStatus)
        {
            this._DeviceUiHostViewModel.StatusBar.UpdateCommunicationStatus(communicationStatus);
        }

        /// <summary>
        /// Function: Shows the state of the instance dataset the Business Object sent.
        /// </summary>
        /// <param name="datasetState">The dataset state</param>
        public void NotifyDtmDatasetState(string datasetState)
        {
            this._DeviceUiHostViewModel.StatusBar.UpdateDtmDatasetState(datasetState);
        }

        /// <summary>
        /// Function: Shows the data source the Business Object sent.
        /// </summary>
        /// <param name="datasourceState">Dataset, Device, Datasetlocked or Datasetunlocked</param>
        public void NotifyDatasourceState(string datasourceState)
        {
            this._DeviceUiHostViewModel.StatusBar.UpdateDataSourceState(datasourceState);
        }

        /// <summary>
        /// Function: Shows the device health the Business Object read from the device.
        /// </summary>
        /// <param name="deviceStatus">The device health text, one of DeviceHealthConst</param>
        public void NotifyDeviceStatus(string deviceStatus)
        {
            int status;
            // For example, Good gives 5 and Failure gives 1. Diagnosisactive, any unlisted text
            // and null all give 0.
            switch (deviceStatus)
            {
                case DeviceHealthConst.Failure:
                    status = 1;
                    break;
                case DeviceHealthConst.Checkfunction:
                    status = 2;
                    break;
                case DeviceHealthConst.Outofspecification:
                    status = 3;
                    break;
                case DeviceHealthConst.Maintenancerequired:
                    status = 4;
                    break;
                case DeviceHealthConst.Good:
                    status = 5;
                    break;
                case DeviceHealthConst.Diagnosisactive:
                default:
                    status = 0;
                    break;
            }

            this._DeviceUiHostViewModel.StatusBar.UpdateDeviceStatus(status);
        }

        /// <summary>
        /// Function: Shows in the status bar whether data is exchanged with the device.
        /// </summary>
        /// <param name="inProgress">true while data is exchanged</param>
        public void NotifyCommunicationProgrss(bool inProgress)
        {
            // Queued with BeginInvoke, so it can be called from any thread and returns at once.
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                this._DeviceUiHostViewModel.StatusBar.CommunicationInProgress = inProgress ? Visibility.Visible : Visibility.Collapsed;
            }));
        }

        /// <summary>
        /// Function: Shows the warning the Business Object sent.
        /// </summary>
        /// <param name="warningDialogData">The warning's text and details</param>
        public void InvokeWarningDialogMessage(WarningMessageDialogData warningDialogData)
        {
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                // The details are appended on a new line only when they are not null or empty.
                string message = string.IsNullOrEmpty(warningDialogData.Details) ? warningDialogData.MessageText : warningDialogData.MessageText + Environment.NewLine + warningDialogData.Details;
                MessageBox.Show(message, this._PackageInfo.CatalogItem.GetDeviceName(), MessageBoxButton.OK, MessageBoxImage.Warning);
            }));
        }

        /// <summary>
        /// Function: The engine opens the UIP a layout item names: the UIP manager starts it in the UIP host, or activates it when it runs.
        /// </summary>
        /// <param name="plugin">The UIP item of the layout: the UIP's uuid and label</param>
        /// <param name="context">Online or Offline</param>
        public void OpenPlugin(PluginT plugin, Context context)
        {
            // A plugin id that is not a GUID string throws FormatException here, before anything
            // is sent.
            Guid functionId = new Guid(plugin.Id);
            // The title is stored before the open so the client site can give it when the UIP
            // starts. A later open of the same UIP overwrites it.
            this._UipClientSite.Titles[functionId] = plugin.Label;
            // A failure to open is only logged; the user gets no message from here.
            this._UipManager.BeginOpenDtmUi(functionId, context, TraceEventTypes.Warning, new RegionInfo(this._Culture.Name), this._Culture, asyncResult =>
            {
                try
                {
                    this._UipManager.EndOpenDtmUi(asyncResult);
                }
                catch (Exception e)
                {
                    this._Log.Exception("DeviceUiHost::OpenPlugin: Failed to open the UIP " + plugin.Id, e);
                }
            }, null);
        }

        /// <summary>
        /// Function: Writes the engine's trace to the DTM's log.
        /// </summary>
        /// <param name="eventType">Error, Warning, Information or Verbose</param>
        /// <param name="source">The part of the engine tracing</param>
        /// <param name="message">The message</param>
        public void TraceEvent(TraceEventTypes eventType, string source, string message)
        {
            // Only Error keeps its level; Warning, Information and Verbose are all logged as Info.
            if (eventType == TraceEventTypes.Error)
            {
                this._Log.Error(string.Format("{0}: {1}", source, message));
            }
            else
            {
                this._Log.Info(string.Format("{0}: {1}", source, message));
            }
        }

        /// <summary>
        /// Raised once the host's close has completed: the renderer's teardown got its answers.
        /// </summary>
        public event EventHandler Closed;

        /// <summary>
        /// Closes the running UIPs, the renderer and the edit context of the shown menu; Closed is raised when the renderer has closed.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
        }

        #endregion Public Functions

        #region Private functions

        /// <summary>
        /// The host is shown: shows the first root menu.
        /// </summary>
        /// <param name="sender">The host</param>
        /// <param name="e">Event arguments</param>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Loaded can be raised again when the control re-enters the visual tree. Unhooking
            // keeps a later load from reselecting the first menu.
            this.Loaded -= this.OnLoaded;
            if (this.RootMenuList.Items.Count > 0)
            {
                // Setting the index raises SelectionChanged, which shows the menu.
                this.RootMenuList.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// The user selected a root menu: shows it.
        /// </summary>
        /// <param name="sender">The list of root menus</param>
        /// <param name="e">Event arguments</param>
        private void RootMenuList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var rootMenu = this.RootMenuList.SelectedItem as EntryPoint;
            if (rootMenu != null)
            {
                this.ShowRootMenu(rootMenu);
            }
        }

        /// <summary>
        /// Shows a root menu: creates its edit context (a server call, made off the UI thread), then its renderer.
        /// </summary>
        /// <param name="rootMenu">The root menu to show</param>
        private void ShowRootMenu(EntryPoint rootMenu)
        {
            this._Log.Info("DeviceUiHost (+) ShowRootMenu " + rootMenu.RootMenuPath);
            this.CloseUidRenderer();
            this._DeviceUiHostViewModel.IsShowProgressView = true;
            // This is an exact, case-sensitive path match; every other root menu runs online.
            bool isOffline = rootMenu.RootMenuPath.Equals("/offline_root_menu") || rootMenu.RootMenuPath.Equals("/Legacy_offline_root_menu");
            // Creating the edit context is a server call, so it runs on a pool thread and the UI
            // thread stays free while it waits.
            ThreadPool.QueueUserWorkItem(state =>
            {
                EditContext editContext = null;
                try
                {
                    editContext = this.CreateEditContext(isOffline ? EditContextReference.OfflineParameters : EditContextReference.OnlineParameters);
                }
                catch (Exception e)
                {
                    // The edit context stays null. CreateUidRenderer still runs and hides the
                    // progress view.
                    this._Log.Exception("DeviceUiHost::ShowRootMenu: Failed to create the edit context of " + rootMenu.RootMenuPath, e);
                }

                this.Dispatcher.BeginInvoke((Action)(() =>
                {
                    // Back on the UI thread. With two quick selections both can arrive here, and
                    // the later one ends up as the active edit context.
                    this.CreateUidRenderer(rootMenu.RootMenuPath, editContext, isOffline ? Context.Offline : Context.Online);
                }));
            });
        }

        /// <summary>
        /// Makes the edit context the active one and renders the root menu in it; a renderer that completed after the last close is closed first,
        /// and one that completes when its edit context is no longer the active one is closed at once.
        /// </summary>
        /// <param name="rootMenuPath">The node path of the root menu</param>
        /// <param name="editContext">The edit context of the root menu, null when it could not be created</param>
        /// <param name="context">Online or Offline</param>
        private void CreateUidRenderer(string rootMenuPath, EditContext editContext, Context context)
        {
            // A renderer from an earlier selection may have completed between ShowRootMenu and
            // this call, so the shown one is closed again here.
            this.CloseUidRenderer();
            EditContext oldContext = this._EditContextManager.ActiveEditContext;
            // The new edit context becomes active before the old one is disposed, so the check in
            // the renderer callback below closes any renderer still pending for the old context.
            this._EditContextManager.ActiveEditContext = editContext;
            if (oldContext != null)
            {
                oldContext.Dispose();
            }

            // The old edit context is already disposed here, so nothing is shown until another
            // menu is selected.
            if (editContext == null)
            {
                this._DeviceUiHostViewModel.IsShowProgressView = false;
                return;
            }

            try
            {
                this._DeviceInstanceUiManager.BeginCreateUidRenderer(rootMenuPath, editContext, context, TraceEventTypes.Warning, asyncResult =>
                {
                    // The engine's callback thread is not known, so the result is taken on the UI
                    // thread, where the view model is set.
                    this.Dispatcher.BeginInvoke((Action)(() =>
                    {
                        try
                        {
                            IUidRenderer uidRenderer = this._DeviceInstanceUiManager.EndCreateUidRenderer(asyncResult);
                            // A later root menu selection or Dispose has replaced the active edit
                            // context while this renderer was being created, so it is closed
                            // without ever being shown. ActiveEditContext is null after Dispose,
                            // which also lands here.
                            if (this._EditContextManager.ActiveEditContext != editContext)
                            {
                                this.CloseUidRenderer(uidRenderer, null);
                                return;
                            }

                            this._UidRenderer = uidRenderer;
                            this._DeviceUiHostViewModel.MenuTreeView = this._UidRenderer.MenuTreeView;
                            this._DeviceUiHostViewModel.UidRenderer = this._UidRenderer;
                        }
                        catch (Exception e)
                        {
                            this._Log.Exception("DeviceUiHost::CreateUidRenderer: Failed to render " + rootMenuPath, e);
                        }
                        finally
                        {
                            this._DeviceUiHostViewModel.IsShowProgressView = false;
                        }
                    }));
                }, null);
            }
            catch (Exception e)
            {
                this._Log.Exception("DeviceUiHost::CreateUidRenderer: Failed to render " + rootMenuPath, e);
                this._DeviceUiHostViewModel.IsShowProgressView = false;
            }
        }

        /// <summary>
        /// Closes the renderer of the shown root menu.
        /// </summary>
        /// <param name="closed">Runs once the renderer has closed, or at once when none is shown</param>
        private void CloseUidRenderer(Action closed = null)
        {
            IUidRenderer uidRenderer = this._UidRenderer;
            if (uidRenderer == null)
            {
                // With no renderer shown, the continuation runs at once on the calling thread.
                closed?.Invoke();
                return;
            }

            // The field and the view model are cleared before the asynchronous close begins, so a
            // second call finds nothing and the same renderer is never closed twice.
            this._UidRenderer = null;
            this._DeviceUiHostViewModel.MenuTreeView = null;
            this._DeviceUiHostViewModel.UidRenderer = null;
            this.CloseUidRenderer(uidRenderer, closed);
        }

        /// <summary>
        /// Closes a renderer.
        /// </summary>
        /// <param name="uidRenderer">The renderer to close</param>
        /// <param name="closed">Runs once the renderer has closed</param>
        private void CloseUidRenderer(IUidRenderer uidRenderer, Action closed)
        {
            uidRenderer.BeginClose(false, asyncResult =>
            {
                try
                {
                    uidRenderer.EndClose(asyncResult);
                }
                catch (Exception e)
                {
                    this._Log.Exception("DeviceUiHost::CloseUidRenderer: Failed to close the renderer", e);
                }

                // Runs even when EndClose throws, on the thread the renderer completes its close
                // on. Closed from Dispose is therefore raised there too.
                closed?.Invoke();
            }, null);
        }

        /// <summary>
        /// Creates an edit context under a parent one, shown by this host.
        /// </summary>
        /// <param name="parentEditContext">The edit context the changes are committed to</param>
        /// <returns>The edit context</returns>
        private EditContext CreateEditContext(EditContextReference parentEditContext)
        {
            return new EditContext(this._UiDmsHandler, parentEditContext) { DeviceUiHostViewModel = this._DeviceUiHostViewModel };
        }

        /// <summary>
        /// Gives a window of the engine with OK/Apply/Cancel a nested edit context of its own.
        /// </summary>
        /// <param name="parentEditContext">The edit context of the window's menu</param>
        /// <returns>The nested edit context</returns>
        private IEditContext ProvideEditContext(IEditContext parentEditContext)
        {
            // The cast assumes the parent's device model is a UiDmsHandler; any other type throws
            // InvalidCastException. The nested context is created under the parent's edit context
            // reference.
            EditContext editContext = this.CreateEditContext(((UiDmsHandler)parentEditContext.DeviceModel).EditContextReference);
            // Null when the parent is not an EditContext.
            editContext.ParentEditContext = parentEditContext as EditContext;
            return editContext;
        }

        /// <summary>
        /// A window of the engine is to be shown or hidden over the host.
        /// </summary>
        /// <param name="invokeId">Identifies the window</param>
        /// <param name="content">The window</param>
        /// <param name="overlay">Where the window is shown</param>
        /// <param name="show">true to show, false to hide</param>
        private void OnOverlayChanged(Guid invokeId, FrameworkElement content, Overlay overlay, bool show)
        {
            FrameworkElement shown;
            // An entry with the same invoke id is removed first. Showing twice therefore replaces
            // the window, and hiding an unknown id does nothing.
            if (this._Overlays.TryGetValue(invokeId, out shown))
            {
                this.OverlayGrid.Children.Remove(shown);
                this._Overlays.Remove(invokeId);
            }

            // A show with null content only removes the previous window.
            if (show && content != null)
            {
                this.OverlayGrid.Children.Add(content);
                this._Overlays[invokeId] = content;
            }
        }

        /// <summary>
        /// A window of the engine blocks (or frees) the host's own input; the end of an Apply is reported from the thread that completes it.
        /// </summary>
        /// <param name="isBusy">true to block</param>
        private void OnPopupBusyChanged(bool isBusy)
        {
            // The busy state may come from a non-UI thread, so it is queued to the dispatcher and
            // the caller does not wait.
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                this.MainPanel.IsEnabled = !isBusy;
            }));
        }

        /// <summary>
        /// Release managed and unmanaged resources
        /// </summary>
        /// <param name="isDisposable">true to release them</param>
        private void Dispose(bool isDisposable)
        {
            if (isDisposable)
            {
                // Each close is only begun, so Dispose returns before the UIPs have closed. When
                // Initialize failed before the UIP manager existed, the list is empty and the
                // manager is never touched.
                foreach (IUipInfo uip in this._Uips)
                {
                    this._UipManager.BeginCloseDtmUi(uip.InvokeId, asyncResult =>
                    {
                        try
                        {
                            this._UipManager.EndCloseDtmUi(asyncResult);
                        }
                        catch (Exception e)
                        {
                            this._Log.Exception("DeviceUiHost::Dispose: Failed to close the UIP " + uip.FunctionId, e);
                        }
                    }, null);
                }

                // Closed follows the renderer's close. When no renderer is shown it is raised at
                // once, before the edit context below is disposed.
                this.CloseUidRenderer(() => this.Closed?.Invoke(this, EventArgs.Empty));
                EditContext editContext = this._EditContextManager.ActiveEditContext;
                // Cleared before the dispose, so a renderer whose creation completes after this
                // point fails the active-context check and is closed instead of shown.
                this._EditContextManager.ActiveEditContext = null;
                if (editContext != null)
                {
                    editContext.Dispose();
                }

                // Null when Initialize failed before creating the factory.
                if (this._WindowFactory != null)
                {
                    this._WindowFactory.OverlayEventHandlerCallback -= this.OnOverlayChanged;
                    this._WindowFactory.PopupBusyChanged -= this.OnPopupBusyChanged;
                }

                ((IDisposable)this._DeviceUiHostViewModel.ApplyCommand).Dispose();
                ((IDisposable)this._DeviceUiHostViewModel.RevertCommand).Dispose();
                this._DeviceUiHostViewModel.StatusBar.Dispose();
            }
        }

        #endregion Private functions
    }
}
