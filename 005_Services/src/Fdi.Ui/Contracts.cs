global using StatusCode = uFDI.Infrastructure.DeviceAccess.StatusCode;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using Fdi.Ui.DataModel;
using Fdi.Ui.DefaultDeviceWindowFactory;
using Fdi.Ui.Presentation;
using Fdi.Ui.View;
using Fdi.Ui.ViewModel;
using Fdi.Ui.ViewModel.Layout;
using uFDI.Infrastructure.Dtm.Ui;
using uFDI.Infrastructure.Frame;
using FdiContext = Fdi.Ui.ViewModel.DeviceContext;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Fdi.Ui.Tests")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Fdi.Ui.View2")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("AIR20H.Ui.Tests")]

namespace Fdi.Ui
{
    /// <summary>Kinds of layout content that the rendering settings treat alike.</summary>
    public enum ContentType { Parameter, Action, Plugin, Text }

    /// <summary>How a child menu or content is rendered inside its parent menu.</summary>
    public enum RenderingOption
    {
        None,
        Allowed,
        Default,
        DefaultWhenParentInWindowElseLinkToDisplayOnModelessWindow,
        LinkToDisplayOnModalWindow,
        LinkToDisplayOnModelessWindow
    }

    /// <summary>Keys of the localized resources the view factory provides.</summary>
    public static class ResourceKey
    {
        public const string OkTextKey = "RES_OK";
        public const string AbortTextKey = "RES_ABORT";
        public const string NextTextKey = "RES_NEXT";
        public const string PendingActionHelpIconKey = "PendingActionHelpIcon";
        public const string StatusText_Bad_TypeMismatchKey = "StatusText_Bad_TypeMismatch";
        public const string SelectWaveform = "RES_SELECT_WAVEFORM";
        public const string GraphXAxisHeader = "RES_X";
        public const string GraphYAxisHeader = "RES_Y";
        public const string GraphKeyPointXAxisHeader = "RES_KEYPOINT_X";
        public const string GraphKeyPointYAxisHeader = "RES_KEYPOINT_Y";
        public const string EditGraphText = "RES_EDIT_GRAPH_TEXT";
        public const string GraphKeyPointsHeader = "RES_KEYPOINTS_TEXT";
    }

    /// <summary>Where a device window is shown in the host.</summary>
    public enum Overlay { PopupOverlay }

    public enum UipStatus { None, Created, Operational, Deactivating, Deactivated, Disposed }

    /// <summary>
    /// Rendering rules of a device profile: the styles of root menus and how child menus and contents are rendered per parent style.
    /// </summary>
    public sealed class UidLayoutSettings
    {
        public UidLayoutSettings(IDictionary<Regex, MenuStyleT> rootMenusDefaultStyles, IDictionary<MenuStyleT, MenuRenderingSettings> menuRenderingSettings)
        {
            RootMenusDefaultStyles = rootMenusDefaultStyles;
            MenuRenderingSettings = menuRenderingSettings;
        }

        /// <summary>The rules for HART devices: root menus are trees; windows, dialogs and tables open in windows.</summary>
        public static UidLayoutSettings HartLayoutSettings { get; } = CreateHartLayoutSettings();

        public IDictionary<Regex, MenuStyleT> RootMenusDefaultStyles { get; }

        public IDictionary<MenuStyleT, MenuRenderingSettings> MenuRenderingSettings { get; }

        private static UidLayoutSettings CreateHartLayoutSettings()
        {
            var menus = new Dictionary<MenuStyleT, RenderingOption>
            {
                { MenuStyleT.Menu, RenderingOption.Allowed },
                { MenuStyleT.Window, RenderingOption.LinkToDisplayOnModelessWindow },
                { MenuStyleT.Dialog, RenderingOption.LinkToDisplayOnModalWindow },
                { MenuStyleT.EditDisplay, RenderingOption.LinkToDisplayOnModalWindow },
                { MenuStyleT.Table, RenderingOption.LinkToDisplayOnModelessWindow },
                { MenuStyleT.Page, RenderingOption.Allowed },
                { MenuStyleT.Group, RenderingOption.Allowed },
                { MenuStyleT.Collection, RenderingOption.Default },
                { MenuStyleT.Record, RenderingOption.Default },
                { MenuStyleT.ItemArray, RenderingOption.Default }
            };
            var contents = new Dictionary<ContentType, RenderingOption>
            {
                { ContentType.Action, RenderingOption.Allowed },
                { ContentType.Plugin, RenderingOption.Allowed },
                { ContentType.Text, RenderingOption.Allowed },
                { ContentType.Parameter, RenderingOption.Allowed }
            };
            var inMenu = new MenuRenderingSettings(MenuStyleT.Window, MenuStyleT.Menu, menus, contents);
            return new UidLayoutSettings(
                new Dictionary<Regex, MenuStyleT> { { new Regex("_root_menu$"), MenuStyleT.Menu } },
                new Dictionary<MenuStyleT, MenuRenderingSettings> { { MenuStyleT.Menu, inMenu } });
        }
    }

    /// <summary>
    /// The UI of one device instance: renders its menus and runs their actions.
    /// </summary>
    public interface IDeviceInstanceUiManager
    {
        /// <summary>
        /// Starts rendering the menu at nodePath; completes when its layout is shown.
        /// </summary>
        IAsyncResult BeginCreateUidRenderer(string nodePath, IEditContext editContext, Context context, TraceEventTypes traceLevel, AsyncCallback callback, object asyncState);

        /// <summary>
        /// Returns the renderer (a FrameworkElement to host); throws if its layout could not be rendered.
        /// </summary>
        IUidRenderer EndCreateUidRenderer(IAsyncResult asyncResult);

        /// <summary>Shows the engine's windows; the charts hide while one of its overlays is shown.</summary>
        IDeviceWindowFactory WindowFactory { get; }
    }

    /// <summary>
    /// What the host gives the device instance UI manager.
    /// </summary>
    public interface IDeviceInstanceUiManagerClientSite
    {
        ITrace Trace { get; }

        /// <summary>Shows the engine's windows: details, pending actions, message boxes.</summary>
        IDeviceWindowFactory WindowFactory { get; }

        /// <summary>Opens the UIP a layout item names.</summary>
        void OpenPlugin(PluginT plugin, Context context);
    }

    /// <summary>A running UIP.</summary>
    public interface IUipInfo
    {
        InvokeId InvokeId { get; }
        Guid FunctionId { get; }
        string Title { get; }
        bool IsModal { get; }
        TraceEventTypes TraceLevel { get; set; }
        UipStatus Status { get; }
        event EventHandler StatusChanged;
        event EventHandler UipCrashed;
    }

    /// <summary>Receives the status and progress of a UI.</summary>
    public interface IStatusUi
    {
        void ShowStatus(StatusCode statusCode, params string[] arguments);
        void ShowStatus(string statusText);
        void UpdateProgress(bool isIndeteminante, int percentage);
        event EventHandler ProgressCancelRequested;
    }

    /// <summary>
    /// A window the device window factory shows.
    /// </summary>
    public interface IDeviceWindowBase
    {
        bool ShowOkApplyCancel { get; set; }
        string Title { get; set; }
        object ToolTip { get; set; }
        bool Activate();
        IAsyncResult BeginClose(AsyncCallback callback, object asyncState);
        void EndClose(IAsyncResult asyncResult);
        event EventHandler<EventArgs> Cancelled;
        event EventHandler Closed;
    }

    /// <summary>A device window working in an edit context.</summary>
    public interface IEddWindowBase : IDeviceWindowBase, IStatusUi
    {
        IEditContext EditContext { get; }
    }

    /// <summary>
    /// Shows the device related windows of the engine.
    /// </summary>
    public interface IDeviceWindowFactory
    {
        /// <summary>Shows content in a device window; OK/Apply/Cancel commit or discard its edit context.</summary>
        IEddWindowBase CreateDeviceWindow(FrameworkElement content, IEditContext editContext, string title, bool isModal, bool showOkApplyCancel);

        IAsyncResult BeginShowMessageBox(MessageBoxKind messageBoxKind, MessageBoxImage image, MessageBoxButton button, IEditContext editContext, object[] args, AsyncCallback callback, object asyncState);
        MessageBoxResult EndShowMessageBox(IAsyncResult asyncResult);

        IAsyncResult BeginUipWindowOpened(IRemoteUipWindow uipWindow, AsyncCallback callback, object asyncState);
        void EndUipWindowOpened(IAsyncResult asyncResult);
        IAsyncResult BeginUipWindowClosed(IRemoteUipWindow uipWindow, AsyncCallback callback, object asyncState);
        void EndUipWindowClosed(IAsyncResult asyncResult);

        /// <summary>A device window is to be shown (content set) or hidden (content null) as an overlay of the host.</summary>
        event Action<Guid, FrameworkElement, Overlay, bool> OverlayEventHandlerCallback;

        /// <summary>The host is to block its own input (true) or free it (false) while a window commits.</summary>
        event Action<bool> PopupBusyChanged;
    }

    /// <summary>The window of a UIP running in its host process.</summary>
    public interface IRemoteUipWindow
    {
        IntPtr WindowHandle { get; }
        IUipInfo UipInfo { get; }
    }
}

namespace Fdi.Ui.Presentation
{
    public enum MessageBoxKind { FailedToInitializeMenu }

    /// <summary>
    /// A rendered menu, as the host sees it.
    /// </summary>
    public interface IUidRenderer
    {
        FrameworkElement MenuTreeView { get; }
        bool IsModal { get; }
        TraceEventTypes TraceLevel { get; set; }
        IStatusUi StatusUi { get; set; }
        IRootMenuViewModel RootMenuViewModel { get; }
        ILayoutViewModelBase LayoutViewModel { get; }
        IAsyncResult BeginClose(bool uiCancelled, AsyncCallback callback, object asyncState);
        void EndClose(IAsyncResult asyncResult);
        event UnhandledExceptionEventHandler UnhandledException;
    }

    /// <summary>
    /// The state a renderer shares with its view models.
    /// </summary>
    internal interface IUidRendererState
    {
        Context Context { get; }
        ITrace Trace { get; }
        RegionInfo CurrentCountry { get; }
        CultureInfo CurrentCulture { get; }
        LocalizedResources LocalizedResources { get; }
        ViewsFactory ViewFactory { get; }
        DeviceInstanceUiManager DeviceInstanceUiManager { get; }
        UidSettings UidSettings { get; }
        UidLayoutSettings LayoutSettings { get; }
        bool Specialist { get; }
        bool ValidateUidInput { get; }
        bool IsUiEnabled { get; set; }
        System.Windows.Threading.Dispatcher Dispatcher { get; }
        void OpenDetailsWindow(FdiContext callerDeviceContext, MenuLayoutViewModelBase parentViewModel, MenuReferenceT menuReference, bool isModal);
        void OpenSingleLayoutItemWindow(SingleLayoutItemViewModel singleLayoutItemViewModel, FdiContext callerDeviceContext, MenuLayoutViewModelBase parentViewModel);
        void DisplayWindow(MenuReferenceT menuReference, MenuLayoutViewModelBase parentMenuLayoutViewModel);
        void ShowMessageBox(MessageBoxKind messageBoxKind, params object[] args);
        MenuActionController GetMenuActionController(MenuLayoutViewModelBase menuLayoutViewModel, FdiContext deviceContext);
        bool RemoveMenuActionController(string nodepath, FdiContext deviceContext);
        void RaiseUnhandledExceptionEvent(object sender, UnhandledExceptionEventArgs e);
    }
}

namespace Fdi.Ui.View
{
    /// <summary>A tab control the view factory makes for page layouts.</summary>
    public interface ITabView
    {
    }

}
