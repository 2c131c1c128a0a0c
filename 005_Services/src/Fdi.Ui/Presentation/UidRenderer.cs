/*
 * Renders an EDDL menu layout for one node path as WPF content and child windows. The constructor
 * starts building a device context asynchronously. Once the context arrives, the renderer
 * subscribes to layout updates for the node path. The first usable update builds either a root
 * menu, a table or a generic layout view model and view, chosen from the menu style and the layout
 * settings, and later updates are forwarded to the view model that exists.
 * InitializationCompletedEvent reports success, or failure with an exception. BeginClose/EndClose
 * close child windows, dispose views and view models, and finish when the released device context
 * reports Uninitialized.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Globalization;
using Fdi.Ui.Common;
using Fdi.Ui.View;
using Fdi.Ui.ViewModel;
using Fdi.Ui.ViewModel.Layout;
using uFDI.Infrastructure.Frame;
using uFDI.Infrastructure.Dtm.Ui;
using Fdi.Ui.DataModel;
using Fdi.Ui.Common.Utilities;
using uFDI.Infrastructure.DeviceAccess;
using FdiContext = Fdi.Ui.ViewModel.DeviceContext;

namespace Fdi.Ui.Presentation {
    /// <summary>
    /// This class is the renderer of user interfaces from menu templates.
    /// Instances of this class can be displayed alone or instanciated and displayed from other EDDL menus Render instances.
    /// </summary>
	internal sealed class UidRenderer : ContentControl, IUidRenderer, IUidRendererState, IStatusUi, INotifyPropertyChanged {

        #region private members

        // parameters concerning initialization and locale parameters
        readonly UidLayoutSettings _layoutSettings;
        /// <summary>
        /// Every view is created through this factory. The constructor wraps the custom or default
        /// factory in ExceptionSafeViewsFactory together with the trace.
        /// </summary>
        readonly ViewsFactory _viewFactory;
        readonly string _nodePath;
        readonly DeviceInstanceUiManager _deviceInstanceUiManager;
        readonly WindowManager _windowManager;
        readonly UidSettings _uidSettings;
        /// <summary>
        /// When true, CreateRootLayoutView always takes the generic layout path whatever the menu
        /// style is, and this value is also the starting value of _isModal.
        /// </summary>
        readonly bool _isMenuDisplay;
        readonly bool _validateUidInput;

        // parameters which are modified on the dispatcher thread:
        bool _isModal;
        /// <summary>
        /// Stays null until OnDeviceContextCreated succeeds, and also stays null when
        /// initialization is skipped or context creation fails. With a null context,
        /// CloseUidRenderer runs its continuation at once instead of waiting for Uninitialized.
        /// </summary>
        FdiContext _deviceContext;
        IEditContext _editContext;
        bool _specialist;
        /// <summary>
        /// Handle returned when subscribing to root layout updates; it is passed on to every root
        /// view model created here.
        /// </summary>
        uint _rootLayoutSubscriptionHandle;
        /// <summary>
        /// The root menu view model and view are set only on the Menu style path. The layout view
        /// model and view below are set on the table and generic paths and by DisplayWindow.
        /// UpdateRootMenuViewModel prefers the root menu view model when both exist.
        /// </summary>
        RootMenuViewModel _rootMenuViewModel;
        FrameworkElement _rootMenuView;
        MenuLayoutViewModelBase _menuLayoutViewModel;
        FrameworkElement _layoutView;
        /// <summary>
        /// Holds only the newest update that arrived while the first view was being built; each
        /// later arrival overwrites the one before it.
        /// </summary>
        MenuT _pendingLayoutUpdate;

        //controlling renderer's UI initialization and closing.
        bool _initializing;
        /// <summary>
        /// Set after the first creation attempt even when it fails, so later updates are forwarded
        /// instead of starting creation again.
        /// </summary>
        bool _isInitialized;
        /// <summary>
        /// Once set by BeginClose, device layout updates are ignored, and a second BeginClose
        /// throws.
        /// </summary>
        bool _isCloseRequested;
        bool _isUiEnabled = true;

        /// <summary>
        /// Caches one controller per pair of layout node path and device context;
        /// MenuActionControllerKey defines the pair's equality.
        /// </summary>
        readonly Dictionary<MenuActionControllerKey, MenuActionController> _menuActionControllers = new Dictionary<MenuActionControllerKey, MenuActionController>();

        /// <summary>
        /// The constructor
        /// </summary>
        /// <param name="nodePath">The node path of the layout which is being created and rendered</param>
        /// <param name="context">The user interface context parameter is a user defined context - upon call of UiCreate. 
        /// The renderer cannot verify its value but can use it internally for other purposes. The main aim is for sharing an accessing method 
        /// with a DD from which you may be implementing the interface in a single host interface which can therefore use it to distinguish among contexts. 
        /// The available namespace currently allows to distinguish tables editors, online parameter views, offline parameter views (uploaded or imported).</param>
        /// <param name="currentCountry">The country name of the currenct context. Used to display currency values.</param>
        /// <param name="currentCulture">The current culture defined in the current context - Country name, Number display format, date display format, 
        /// currency settings. Entering in this enumerate enables language change, currency replacement and number presentation formats such as separator char.</param>
        /// <param name="customViewFactory">The factory which allows to use a personalized views.</param>
        /// <param name="uidSettings">
        /// Configurable UID settings. The current context is used for some UID settings. When the context changes then
        /// the UIdSettings updates with the state as specified for that context on the UIdSettings object.
        /// </param>
        /// <param name="skipInitialization">Indicates whether UI renderer should not attempt to create root view.</param>
        public UidRenderer(string nodePath, IEditContext editContext, DeviceInstanceUiManager deviceInstanceUiManager,
            ITrace trace, bool isMenuDisplay, TraceEventTypes traceLevel = TraceEventTypes.Warning,
            Context context = Context.Offline, RegionInfo currentCountry = null, CultureInfo currentCulture = null,
            ViewsFactory customViewFactory = null, UidSettings uidSettings = null, bool skipInitialization = false) {

            _nodePath = nodePath;
            _deviceInstanceUiManager = deviceInstanceUiManager;
            Trace = trace;
            TraceLevel = traceLevel;
            Context = context;
            // RegionInfo cannot be built from a neutral culture, so the UI culture name is first
            // turned into a specific culture; for example "de" becomes a specific German culture
            // whose LCID gives a region.
            CurrentCountry = currentCountry ?? new RegionInfo(CultureInfo.CreateSpecificCulture(Thread.CurrentThread.CurrentUICulture.Name).LCID);
            CurrentCulture = currentCulture ?? Thread.CurrentThread.CurrentUICulture;

            // The unwrapped factory is kept here because localized resources are looked up from
            // it, while the views themselves go through the wrapped factory.
            var defaultViewFactory = customViewFactory ?? ViewsFactory.GetDefaultViewFactory();
            _viewFactory = new ExceptionSafeViewsFactory(defaultViewFactory, Trace);
            LocalizedResources = LocalizedResourcesRespository.GetLocalizedResources(defaultViewFactory, CurrentCulture);

            _editContext = editContext;

            //local uidrenderer cfg
            _uidSettings = uidSettings;
            // Without settings the defaults are HART layout settings, specialist mode on and input
            // validation on; with settings, only the layout settings fall back to HART when they
            // are missing.
            if (_uidSettings != null) {
                _layoutSettings = _uidSettings.LayoutSettings ?? UidLayoutSettings.HartLayoutSettings;
                _validateUidInput = _uidSettings.ValidateUidInput;
                _specialist = _uidSettings.Specialist;

                // This handler is removed again at the end of CloseUidRenderer.
                _uidSettings.PropertyChanged += OnUidSettingPropertyChanged;
            }
            else {
                _layoutSettings = UidLayoutSettings.HartLayoutSettings;
                _specialist = true;
                _validateUidInput = true;
            }

            _isInitialized = false;
            _initializing = false;

            _menuLayoutViewModel = null;
            _layoutView = null;
            _isMenuDisplay = isMenuDisplay;
            // The modal flag can only grow from here: CreateRootLayoutViewModelAndView may switch
            // it on for Dialog or EditDisplay styles, and nothing switches it off.
            _isModal = isMenuDisplay;

            _windowManager = new WindowManager(this);

            // With skipInitialization, no device context is created and no layout is subscribed,
            // so InitializationCompletedEvent is not raised from this path.
            if (!skipInitialization) {
                _deviceContext = null;
                // The new context is not stored here; it is delivered to OnDeviceContextCreated,
                // which keeps it only on success.
                new FdiContext(this, editContext, OnDeviceContextCreated);
            }
        }

        /// <summary>
        /// On failure, raises the completion event with the exception and leaves _deviceContext
        /// null. On success, takes a reference before keeping the context and then subscribes to
        /// layout updates for the node path.
        /// </summary>
        private void OnDeviceContextCreated(FdiContext deviceContext, Exception ex) {
            if (ex != null) {
                RaiseInitializationCompletedEvent(this, new InitializationCompletedEventArgs(ex));
                return;
            }
            // The reference taken here is given back by ReleaseReference in CloseUidRenderer.
            deviceContext.AddReference();
            _deviceContext = deviceContext;

            _rootLayoutSubscriptionHandle = _deviceContext.LayoutSubscriptionManager.Subscribe(_nodePath, OnRootLayoutUpdate);
        }


        /// <summary>
        /// Handles every layout notification for the root node. Statuses that carry a showable
        /// layout either start creation, get parked while creation runs, or update the existing
        /// view model. A cancelled operation is ignored. Any other status disposes the layout once
        /// initialized, or closes the renderer with InitializationFailed before that.
        /// </summary>
        private void OnRootLayoutUpdate(StatusCode statusCode, MenuT updatedLayout) {
            if (_isCloseRequested) {
                return;
            }
            switch (statusCode) {
                case StatusCode.MethodCallAborted:
                case StatusCode.CommandExecuted:
                case StatusCode.CommandExecutionFailed:
                case StatusCode.UnableToDownloadObject:
                case StatusCode.Success:
                    // Example: update A starts creation, then B and C arrive before the
                    // continuation runs; _pendingLayoutUpdate ends as C, and only C is applied
                    // once creation succeeds.
                    if (_initializing) {
                        _pendingLayoutUpdate = updatedLayout;
                        return;
                    }
                    if (!_isInitialized) {
                        _initializing = true;
                        // The continuation runs synchronously on the root menu and table paths. On
                        // the generic path with a created view, it runs only after InitializeMenu
                        // reports back.
                        CreateRootLayoutView(updatedLayout, succeded => {
                            if (succeded && _pendingLayoutUpdate != null) {
                                UpdateRootMenuViewModel(_pendingLayoutUpdate);
                            }
                            _isInitialized = true;
                            _initializing = false;
                            _pendingLayoutUpdate = null;
                            if (succeded) {
                                RaiseInitializationCompletedEvent(this, new InitializationCompletedEventArgs(null));
                            }
                            else {
                                //add exception with a not so constructive message
                                var uiEngineException = _rootMenuView == null && _layoutView == null ?
                                    new UiEngineException(UiEngineErrorCode.NoViewsFactoryMenuFound) : new UiEngineException(UiEngineErrorCode.DisplayChangeFailed);
                                // The error code is NoViewsFactoryMenuFound when neither the root
                                // menu view nor the layout view is set at this point, and
                                // DisplayChangeFailed otherwise. The failure event is raised only
                                // after closing has released the device context.
                                CloseUidRenderer(() => {
                                    RaiseInitializationCompletedEvent(this, new InitializationCompletedEventArgs(uiEngineException));
                                });
                            }
                        });
                        return;
                    }
                    UpdateRootMenuViewModel(updatedLayout);
                    return;
                // A cancelled operation leaves the current views untouched.
                case StatusCode.OperationCancelled:
                    return;
                // Once initialized, only the layout view model and view are disposed, and the
                // renderer stays open; before initialization, the whole renderer closes.
                default:
                    if (_isInitialized) {
                        DisposeLayoutViewModelAndView();
                    }
                    else { 
                        CloseUidRendererAfterFailedInitialization();
                    }
                    return;
            }
        }

        /// <summary>
        /// When neither view model exists, the update is dropped.
        /// </summary>
        private void UpdateRootMenuViewModel(MenuT updatedLayout) {
            if (_rootMenuViewModel != null) {
                _rootMenuViewModel.UpdateLayoutAndRaiseLayoutUpdatedEvent(updatedLayout);
            }
            else {
                if (_menuLayoutViewModel != null) {
                    _menuLayoutViewModel.UpdateLayoutAndRaiseLayoutUpdatedEvent(updatedLayout);
                }
            }
        }

        /// <summary>
        /// Always reports InitializationFailed through the completion event. Normally the event is
        /// raised after closing finishes; if closing throws, it is raised directly here so
        /// subscribers still get a result.
        /// </summary>
        private void CloseUidRendererAfterFailedInitialization() {

            TraceError("Trying to close UID renderer after failed initialization.");

            var uidRendererCloseException = new UiEngineException(UiEngineErrorCode.InitializationFailed);

            var eventArgs = new InitializationCompletedEventArgs(uidRendererCloseException);
            try {
                CloseUidRenderer(() => {
                    RaiseInitializationCompletedEvent(this, eventArgs);
                });
            }
            catch (Exception ex) {
                TraceError("Failed to close UID renderer after failed initialization." + ex);

                RaiseInitializationCompletedEvent(this, eventArgs);
            }
        }

        /// <summary>
        /// Picks the creation path: a menu display always uses the generic layout. Otherwise the
        /// resolved style Menu builds a root menu, Table builds a table, and any other style or no
        /// style uses the generic layout.
        /// </summary>
        private void CreateRootLayoutView(MenuT layout, Action<bool> continuation) {
            if (_isMenuDisplay) {
                CreateRootLayoutViewModelAndView(layout, continuation);
                return;
            }
            var rootMenuStyle = GetRootMenuStyle(layout);
            if (rootMenuStyle == MenuStyleT.Menu) {
                CreateRootMenuLayoutViewModelAndView(layout, continuation);
                return;
            }
            else if (rootMenuStyle == MenuStyleT.Table) {
                CreateRootTableViewModelAndView(layout, continuation);
                return;
            }
            CreateRootLayoutViewModelAndView(layout, continuation);
        }

        /// <summary>
        /// An explicit style is used as it stands unless it is Page, Group, Collection, Record or
        /// ItemArray. Those styles, or a missing style, fall back to the first default-style entry
        /// whose pattern matches the node path, else null. Example: an explicit Dialog is returned
        /// as is; an explicit Group is looked up in the defaults.
        /// </summary>
        private MenuStyleT? GetRootMenuStyle(MenuT rootMenu) {
            if (rootMenu.StyleSpecified && rootMenu.Style != MenuStyleT.Page && rootMenu.Style != MenuStyleT.Group
                    && rootMenu.Style != MenuStyleT.Collection && rootMenu.Style != MenuStyleT.Record
                        && rootMenu.Style != MenuStyleT.ItemArray) {
                return rootMenu.Style;
            }
            var defaultRootStyleWithMatch = _layoutSettings.RootMenusDefaultStyles.FirstOrDefault(x => x.Key.Match(rootMenu.NodePath).Success);
            // A null Key means no entry matched.
            if (defaultRootStyleWithMatch.Key != null) {
                return defaultRootStyleWithMatch.Value;
            }
            return null;
        }

        /// <summary>
        /// This routine is called when first creating a layout and there are no data structure available for it.
        /// </summary>
        private void CreateRootMenuLayoutViewModelAndView(MenuT menuLayout, Action<bool> continuation) {
            // Success depends only on whether the factory returned a view. Content is not set on
            // this path; the view is exposed through MenuTreeView.
            var layoutViewmodelContext = new UidLayoutContext(0, false, false, false, _isMenuDisplay);
            _rootMenuViewModel = new RootMenuViewModel(this, _editContext, _deviceInstanceUiManager.WindowFactory,
                _deviceContext, layoutViewmodelContext, menuLayout, false, _rootLayoutSubscriptionHandle);

            _rootMenuView = _viewFactory.CreateRootMenuView(_rootMenuViewModel);
            continuation(_rootMenuView != null);
        }

        /// <summary>
        /// The root layout provided to UidRenderer could be either 'menu' or 'display' or none of them. 
        /// This method constructs 'layout' view and view model for any root layout.
        /// </summary>
        private void CreateRootLayoutViewModelAndView(MenuT updatedLayout, Action<bool> continuation) {
            // Example: a non-menu display with style Dialog turns modal; with style Page it stays
            // non-modal.
            _isModal = _isModal || (updatedLayout.StyleSpecified && (updatedLayout.Style == MenuStyleT.Dialog || updatedLayout.Style == MenuStyleT.EditDisplay));

            var layoutViewmodelContext = new UidLayoutContext(0, _isModal, false, false, _isMenuDisplay);
            var layoutViewModel = new MenuLayoutViewModel(this, _deviceContext, layoutViewmodelContext, null, updatedLayout, false, _rootLayoutSubscriptionHandle);
            _menuLayoutViewModel = layoutViewModel;
            _layoutView = _viewFactory.CreateUidLayoutView(layoutViewModel);
            if (_layoutView == null) {
                TraceError("Failed to create device root menu view.");
                continuation(false);
            }
            else {
                // LayoutViewModelInitializationCompleted sets Content, or disposes on failure,
                // before the creation continuation runs and reports the outcome.
                layoutViewModel.InitializeMenu(succeded => {
                    LayoutViewModelInitializationCompleted(layoutViewModel, succeded);
                    continuation(succeded);
                });
            }
        }

        /// <summary>
        /// Tables have no InitializeMenu step: Content is set at once, even to a null view, and
        /// success means only that the factory returned a view.
        /// </summary>
        private void CreateRootTableViewModelAndView(MenuT updatedLayout, Action<bool> continuation) {

            var layoutViewmodelContext = new UidLayoutContext(0, _isModal, false, true, _isMenuDisplay);
            _menuLayoutViewModel = new TableViewModel(this, _deviceContext, layoutViewmodelContext, null, updatedLayout, false, _rootLayoutSubscriptionHandle, false, false, false);
            _layoutView = _viewFactory.CreateUidTableView((TableViewModel)_menuLayoutViewModel);
            Content = _layoutView;
            continuation(_layoutView != null);
        }

        /// <summary>
        /// Settings changes may come from any thread, so handling is queued on the dispatcher. Only
        /// Specialist is tracked, and the renderer's own PropertyChanged is raised only when the
        /// value actually differs from the cached one.
        /// </summary>
        private void OnUidSettingPropertyChanged(object sender, PropertyChangedEventArgs e) {

            Dispatcher.BeginInvoke(new Action(() => {
                // A null argument is reported through UnhandledException as an
                // ArgumentNullException instead of being thrown on the dispatcher.
                if (e == null) {
                    if (UnhandledException != null) {
                        UnhandledException(this, new System.UnhandledExceptionEventArgs(new ArgumentNullException("e"), false));
                    }
                    return;
                }

                if (e.PropertyName == "Specialist") {
                    if (_specialist != _uidSettings.Specialist) {
                        _specialist = _uidSettings.Specialist;
                        OnPropertyChanged("Specialist");
                    }
                }
            }));
        }

        /// <summary>
        /// Returns early when there is no layout view model, leaving any layout view in place. Each
        /// step traces its exception and goes on, so a failing view does not stop the view model
        /// from being disposed.
        /// </summary>
        void DisposeLayoutViewModelAndView() {
            if (_menuLayoutViewModel == null) {
                return;
            }
            if (_layoutView != null) {
                try {
                    DisposeObject(_layoutView);
                    _layoutView = null;
                }
                catch (Exception ex) {
                    TraceError("Failed to dispose layout view of UID renderer. Exception: " + ex);
                }
            }
            // The field is cleared only when Dispose does not throw.
            try {
                _menuLayoutViewModel.Dispose();
                _menuLayoutViewModel = null;
            }
            catch (Exception ex) {
                TraceError("Failed to dispose layout view model of UID renderer. Exception: " + ex);
            }
        }

        /// <summary>
        /// The view model and the view are disposed independently, so a failure in one does not
        /// skip the other; views that are not IDisposable are skipped in DisposeObject.
        /// </summary>
        private void DisposeRootMenuViewModelAndView() {
            if (_rootMenuViewModel != null) {
                try {
                    _rootMenuViewModel.Dispose();
                    _rootMenuViewModel = null;
                }
                catch (Exception ex) {
                    TraceError("Failed to dispose root menu view model of UID renderer. Exception: " + ex);
                }
            }

            if (_rootMenuView != null) {
                try {
                    DisposeObject(_rootMenuView);
                    _rootMenuView = null;
                }
                catch (Exception ex) {
                    TraceError("Failed to dispose root menu view of UID renderer. Exception: " + ex);
                }
            }
        }
        #endregion

        #region IUidRenderer Members

        // see IUidRenderer
        public FrameworkElement MenuTreeView {
            get {
                // Throws when called off the renderer's dispatcher thread.
                Dispatcher.VerifyAccess();
                return _rootMenuView;
            }
        }

        /// <summary>
        /// Whether the UidRenderer is modal - e.g. if root contains elements or menu styles which should cause the renderer to behave in a modal way 
        /// (this state does not mean that the child windows will be opened as modal windows).
        /// </summary>
        public bool IsModal {
            get { return _isModal; }
        }

        /// <summary>
        /// See IUidRenderer
        /// </summary>
        public TraceEventTypes TraceLevel {
            get;
            set;
        }

        /// <summary>
        /// See IUidRenderer
        /// </summary>
        public IStatusUi StatusUi {
            get;
            set;
        }

        /// <summary>
        /// Returns root menu viewmodel. Root menu viewmodel will be null if root has layout style 'Display' or it does
        /// not have any specified styles.
        /// </summary>
        public IRootMenuViewModel RootMenuViewModel {
            get { return _rootMenuViewModel; }
        }

        public ILayoutViewModelBase LayoutViewModel {
            get { return _menuLayoutViewModel; }
        }

        /// <summary>
        /// Starts closing. It must be called on the dispatcher thread and only once. The actual
        /// close is queued with BeginInvoke, so it runs after this call returns. The returned
        /// result completes through the callback when the device context is uninitialized, or fails
        /// with the close exception.
        /// </summary>
        public IAsyncResult BeginClose(bool uiCancelled, AsyncCallback callback, object asyncState) {
            Dispatcher.VerifyAccess();

            //Don't allow second attempt to close an instance.
            if (_isCloseRequested) {
                // Set before anything else so layout updates arriving during the close are
                // ignored.
                throw new InvalidOperationException("Uidrender instance is already disposed or another closing sequence is already in proggress");
            }
            //ignore further updates from device
            _isCloseRequested = true;

            // When the UI was not cancelled, the layout view model is told to run its post-edit
            // actions.
            if (_menuLayoutViewModel != null) {
                _menuLayoutViewModel.InvokePostEditActions = !uiCancelled;
            }

            var asyncResult = new ManualAsyncResult<bool>(callback, asyncState);
            Dispatcher.BeginInvoke(new Action(() => {
                CloseUidRenderer(asyncResult);
            }));
            return asyncResult;
        }

        /// <summary>
        /// Turns the continuation style of closing into completion or failure of the async result.
        /// </summary>
        private void CloseUidRenderer(ManualAsyncResult<bool> asyncResult) {
            try {
                CloseUidRenderer(() => {
                    asyncResult.ReportCompletion(true);
                });
            }
            catch (Exception ex) {
                TraceError("Failed to close uidrender. Exception: " + ex.Message);
                asyncResult.ReportFailure(ex);
            }
        }

        /// <summary>
        /// Closes windows first, then disposes the layout and root menu view models and views, and
        /// releases the device context last. The continuation runs once the context reports
        /// Uninitialized, or at once when there is no context.
        /// </summary>
        private void CloseUidRenderer(Action continuation) {
            _windowManager.CloseAllWindows();
            DisposeLayoutViewModelAndView();
            DisposeRootMenuViewModelAndView();
            if (_deviceContext != null) {
                // The handler is attached before ReleaseReference so it is already in place if
                // releasing the reference raises Uninitialized.
                _deviceContext.Uninitialized += (s, a) => { continuation(); };
                _deviceContext.ReleaseReference();
            }
            else {
                continuation();
            }
            // Runs whether the continuation has already run or is still pending.
            if (_uidSettings != null) {
                _uidSettings.PropertyChanged -= OnUidSettingPropertyChanged;
            }
        }

        /// <summary>
        /// Blocks until the close started by BeginClose completes. The argument must be the result
        /// BeginClose returned.
        /// </summary>
        public void EndClose(IAsyncResult asyncResult) {
            var manualAsyncResult = (ManualAsyncResult<bool>)asyncResult;
            // The close is queued on the dispatcher, so blocking that thread before completion
            // would keep the close from ever running.
            if (!manualAsyncResult.IsCompleted && Dispatcher.CheckAccess()) {
                throw new InvalidOperationException("It is illegal to wait for the completion of a Uidrenderer closing sequence on UI thread.");
            }
            manualAsyncResult.AsyncWaitHandle.WaitOne();
            var result = manualAsyncResult.Result;
        }

        /// <summary>
        /// This event is raised when Host should be configured to allow unhandled exceptions.
        /// This is done by adding this event handler to Dispatcher.
        /// Dispatcher is obtained via MenuTreeView.Dispatcher property. <seealso cref="MenuTreeView"/>
        /// </summary>
        public event UnhandledExceptionEventHandler UnhandledException;

        #endregion

        #region IUidRendererState members

        /// <summary>
        /// see IUidRendererState
        /// </summary>
        public Context Context {
            get;
            private set;
        }

        /// <summary>
        /// See IUidRendererState
        /// </summary>
        public ITrace Trace {
            get;
            private set;
        }

        /// <summary>
        /// see IUidRendererState
        /// </summary>
        public RegionInfo CurrentCountry {
            get;
            private set;
        }

        /// <summary>
        /// see IUidRendererState
        /// </summary>
        public CultureInfo CurrentCulture {
            get;
            private set;
        }

        /// <summary>
        /// See IUidRendererstate
        /// </summary>
        public LocalizedResources LocalizedResources {
            get;
            private set;
        }

        /// <summary>
        /// See IUidRendererState
        /// </summary>
        ViewsFactory IUidRendererState.ViewFactory {
            get { return _viewFactory; }
        }

        /// <summary>
        /// See IUidRendererState
        /// </summary>
        DeviceInstanceUiManager IUidRendererState.DeviceInstanceUiManager {
            get { return _deviceInstanceUiManager; }
        }

        /// <summary>
        /// see IUidRendererState
        /// </summary>
        /// <value>The UID profile.</value>
        UidSettings IUidRendererState.UidSettings {
            get {
                return _uidSettings;
            }
        }

        UidLayoutSettings IUidRendererState.LayoutSettings {
            get { return _layoutSettings; }
        }

        bool IUidRendererState.Specialist {
            get { return _specialist; }
        }

        bool IUidRendererState.ValidateUidInput {
            get { return _validateUidInput; }
        }

        bool IUidRendererState.IsUiEnabled {
            get {
                return _isUiEnabled;
            }
            // Disabling applies to every window opened by the window manager as well as to this
            // control.
            set {
                _isUiEnabled = value;
                _windowManager.EnableAllWindows(value);
                IsEnabled = value;
            }
        }

        /// <summary>
        /// see IUidRendererState
        /// </summary>
        void IUidRendererState.OpenDetailsWindow(FdiContext callerDeviceContext, MenuLayoutViewModelBase parentViewModel, MenuReferenceT menuReference, bool isModal) {
            // Nothing opens when the requested menu is already the current layout under the same
            // parent.
            if (_menuLayoutViewModel != null && _menuLayoutViewModel.Parent == parentViewModel && _menuLayoutViewModel.NodePath == menuReference.NodePath) {
                return;
            }
            _windowManager.OpenDetailsWindow(callerDeviceContext, parentViewModel, menuReference, isModal);
        }

        /// <summary>
        /// see IUidRendererState
        /// </summary>
        void IUidRendererState.OpenSingleLayoutItemWindow(SingleLayoutItemViewModel singleLayoutItemViewModel, FdiContext callerDeviceContext, MenuLayoutViewModelBase parentViewModel) {
            _windowManager.OpenSingleLayoutItemWindow(singleLayoutItemViewModel, callerDeviceContext, parentViewModel);
        }

        /// <summary>
        /// See IUidRendererState.DisplayWindow
        /// </summary>
        void IUidRendererState.DisplayWindow(MenuReferenceT menuReference, MenuLayoutViewModelBase parentMenuLayoutViewModel) {

            // Replaces the content with the referenced menu. A null reference clears the content.
            // A menu already open in a window is activated there instead. Otherwise a new view
            // model and view are built, and Content is set only after the menu initializes.
            if (menuReference != null && _menuLayoutViewModel != null && _menuLayoutViewModel.Parent == parentMenuLayoutViewModel && _menuLayoutViewModel.NodePath == menuReference.NodePath) {
                return;
            }
            // The current layout is disposed before the window lookup, so the content is cleared
            // even when an existing window is activated.
            DisposeLayoutViewModelAndView();

            if (menuReference == null) {
                _layoutView = null;
                _menuLayoutViewModel = null;
                Content = null;
                return;
            }

            var windowInfo = _windowManager[menuReference.NodePath];
            if (windowInfo != null) {
                Content = null;
                windowInfo.DeviceWindow.Activate();
                return;
            }
            var layoutViewmodelContext = new UidLayoutContext(0, false, false, false, _isMenuDisplay);

            var menuViewModel = new MenuLayoutViewModel(this, _deviceContext, layoutViewmodelContext, parentMenuLayoutViewModel, menuReference);

            _menuLayoutViewModel = menuViewModel;

            // When the view cannot be created, the new view model is disposed right away and the
            // content stays empty.
            _layoutView = _viewFactory.CreateUidLayoutView(menuViewModel);
            if (_layoutView == null) {
                TraceError("Failed to create view for menu item :." + _menuLayoutViewModel.NodePath);
                Content = null;
                DisposeLayoutViewModelAndView();
            }
            else {
                menuViewModel.InitializeMenu(succeded => {
                    LayoutViewModelInitializationCompleted(menuViewModel, succeded);
                });
            }
        }

        /// <summary>
        /// Returns without action when no layout view model is current any more. On failure it
        /// shows an error box naming the menu label, then clears and disposes the layout. On
        /// success it shows the prepared layout view.
        /// </summary>
        private void LayoutViewModelInitializationCompleted(MenuLayoutViewModel menuLayoutViewModel, bool succeded) {
                        //view has been changed...
            if (_menuLayoutViewModel == null) {
                return;
            }
            if (!succeded) {
                ((IUidRendererState)this).ShowMessageBox(MessageBoxKind.FailedToInitializeMenu, "'" + menuLayoutViewModel.Label + "'");
                Content = null;
                DisposeLayoutViewModelAndView();
            }
            else {
                Content = _layoutView;
            }
        }

        /// <summary>
        /// Presents the host's message box synchronously for the caller: a nested dispatcher frame
        /// keeps pumping messages until the callback ends it. _deviceContext must be set, because
        /// its edit context is passed to the host.
        /// </summary>
        void IUidRendererState.ShowMessageBox(MessageBoxKind messageBoxKind, params object[] args) {
            var windowFactory = _deviceInstanceUiManager.WindowFactory;
            var dispatcherFrame = new DispatcherFrame();
            try {
                // When starting the box throws, the method returns without pushing the frame, so
                // it does not wait for a callback that will never come.
                windowFactory.BeginShowMessageBox(messageBoxKind, MessageBoxImage.Error, MessageBoxButton.OK, _deviceContext.EditContext, args, (asyncResult) => {
                    try {
                        windowFactory.EndShowMessageBox(asyncResult);
                    }
                    catch (Exception ex) {
                        TraceError("Host failed to show message box: " + ex.Message);
                    }
                    // The frame ends even when EndShowMessageBox throws, so the nested loop always
                    // exits once the callback runs.
                    dispatcherFrame.Continue = false;
                }, null);
            }
            catch (Exception ex) {
                TraceError("Host failed to show message box: " + ex.Message);
                return;
            }
            // Blocks here, while still handling dispatcher messages, until the callback sets
            // Continue to false.
            Dispatcher.PushFrame(dispatcherFrame);
        }

        /// <summary>
        /// Returns the cached controller for the node path and device context. Otherwise it creates
        /// one linked to the parent layout's controller, or to none for a layout without a parent,
        /// and caches it.
        /// </summary>
        MenuActionController IUidRendererState.GetMenuActionController(MenuLayoutViewModelBase menuLayoutViewModel, FdiContext deviceContext) {
            var key = new MenuActionControllerKey(menuLayoutViewModel.NodePath, deviceContext);
            if (_menuActionControllers.ContainsKey(key)) {
                return _menuActionControllers[key];
            }
            var parentMenuActionController = menuLayoutViewModel.Parent == null ? null : menuLayoutViewModel.Parent.MenuActionController;
            var menuActionController = new MenuActionController(deviceContext, this, parentMenuActionController);
            _menuActionControllers.Add(key, menuActionController);
            return menuActionController;
        }

        bool IUidRendererState.RemoveMenuActionController(string nodepath, FdiContext deviceContext) {
            var key = new MenuActionControllerKey(nodepath, deviceContext);
            // True only when a controller for the pair existed and was removed.
            return _menuActionControllers.ContainsKey(key) && _menuActionControllers.Remove(key);
        }

        public void RaiseUnhandledExceptionEvent(object sender, System.UnhandledExceptionEventArgs e) {
            if (UnhandledException != null) {
                UnhandledException(sender, e);
            }
        }

        /// <summary>
        /// Two keys are equal when their node path strings are equal and their contexts are equal
        /// by the == operator; both parts must be non-null for hashing.
        /// </summary>
        class MenuActionControllerKey : IEquatable<MenuActionControllerKey> {
            readonly string _layoutNodepath;
            private readonly FdiContext _deviceContext;
            public MenuActionControllerKey(string layoutNodePath, FdiContext deviceContext) {
                _layoutNodepath = layoutNodePath;
                _deviceContext = deviceContext;
            }

            public bool Equals(MenuActionControllerKey other) {
                return _layoutNodepath == other._layoutNodepath && _deviceContext == other._deviceContext;
            }

            public override bool Equals(object obj) {
                var other = obj as MenuActionControllerKey;
                if (other == null) {
                    return false;
                }
                return Equals(other);
            }

            public override int GetHashCode() {
                return _layoutNodepath.GetHashCode() ^ _deviceContext.GetHashCode();
            }
        }
        #endregion
        #region IStatusUi members

        /// <summary>
        /// Status calls are forwarded to StatusUi and dropped when none is set.
        /// </summary>
        void IStatusUi.ShowStatus(StatusCode statusCode, params string[] arguments) {
            if (StatusUi != null) {
                StatusUi.ShowStatus(statusCode, arguments);
            }
        }

        void IStatusUi.ShowStatus(string statusText) {
            if (StatusUi != null) {
                StatusUi.ShowStatus(statusText);
            }
        }

        void IStatusUi.UpdateProgress(bool isIndeteminante, int percentage) {
            if (StatusUi != null) {
                StatusUi.UpdateProgress(isIndeteminante, percentage);
            }
        }

        /// <summary>
        /// Handlers are attached to or detached from whichever StatusUi is set at that moment; with
        /// no StatusUi they are dropped.
        /// </summary>
        event EventHandler IStatusUi.ProgressCancelRequested {
            add {
                if (StatusUi != null) {
                    StatusUi.ProgressCancelRequested += value;
                }
            }
            remove {
                if (StatusUi != null) {
                    StatusUi.ProgressCancelRequested -= value;
                }
            }
        }

        #endregion
        /// <summary>
        /// Raised once the first layout is built or its creation fails, and also when device
        /// context creation fails.
        /// </summary>
        internal event EventHandler<InitializationCompletedEventArgs> InitializationCompletedEvent;
        private void RaiseInitializationCompletedEvent(object sender, InitializationCompletedEventArgs e) {
            if (InitializationCompletedEvent != null) {
                InitializationCompletedEvent(sender, e);
            }
        }

        /// <summary>
        /// Objects that are not IDisposable are ignored, and exceptions from Dispose are traced
        /// rather than rethrown.
        /// </summary>
        private void DisposeObject(object objectToDispose) {
            var disposable = objectToDispose as IDisposable;

            if (disposable == null) {
                return;
            }

            try {
                disposable.Dispose();
            }
            catch (Exception ex) {
                TraceError(String.Format("Failed to dispose object {0}. Exception {1}", disposable, ex));
            }
        }
        /// <summary>
        /// Messages are dropped when no trace is set; TraceLevel is not consulted here.
        /// </summary>
        private void TraceError(string message) {
            if (Trace != null) {
                Trace.TraceEvent(TraceEventTypes.Error, String.Empty, message);
            }
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName) {
            if (PropertyChanged != null) {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion

        #region IUidRendererState Members

        /// <summary>
        /// Exposed so view models can marshal work onto this renderer's dispatcher thread.
        /// </summary>
        Dispatcher IUidRendererState.Dispatcher {
            get { return Dispatcher; }
        }

        #endregion
    }
}
