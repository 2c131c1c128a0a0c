using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Fdi.Ui.Common.Utilities;
using Fdi.Ui.DataModel;
using Fdi.Ui.Extensions;
using Fdi.Ui.View;
using Fdi.Ui.ViewModel;
using Fdi.Ui.ViewModel.Layout;
using uFDI.Infrastructure.Dtm.Ui;
using uFDI.Infrastructure.Frame;

namespace Fdi.Ui.Presentation
{
    /// <summary>
    /// The UI of one device instance: creates the renderers of its menus.
    /// </summary>
    internal sealed class DeviceInstanceUiManager : IDeviceInstanceUiManager
    {
        private readonly RegionInfo _CurrentCountry;
        private readonly CultureInfo _CurrentCulture;
        private readonly UidSettings _UidSettings;

        internal DeviceInstanceUiManager(IDeviceInstanceUiManagerClientSite clientSite, ViewsFactory viewFactory, RegionInfo currentCountry, CultureInfo currentCulture, UidSettings uidSettings)
        {
            this.ClientSite = clientSite ?? throw new ArgumentNullException(nameof(clientSite));
            this.DefaultViewFactory = viewFactory;
            this._CurrentCountry = currentCountry;
            this._CurrentCulture = currentCulture;
            this._UidSettings = uidSettings;
        }

        internal IDeviceInstanceUiManagerClientSite ClientSite { get; }

        internal ViewsFactory DefaultViewFactory { get; }

        public IDeviceWindowFactory WindowFactory => this.ClientSite.WindowFactory;

        public IAsyncResult BeginCreateUidRenderer(string nodePath, IEditContext editContext, Context context, TraceEventTypes traceLevel, AsyncCallback callback, object asyncState)
        {
            var result = new ManualAsyncResult<IUidRenderer>(callback, asyncState);
            var renderer = new UidRenderer(nodePath, editContext, this, this.ClientSite.Trace, false, traceLevel, context,
                this._CurrentCountry, this._CurrentCulture, this.DefaultViewFactory, this._UidSettings);
            renderer.InitializationCompletedEvent += (sender, e) =>
            {
                if (e.Exception == null)
                {
                    result.ReportCompletion(renderer);
                }
                else
                {
                    result.ReportFailure(e.Exception);
                }
            };
            return result;
        }

        public IUidRenderer EndCreateUidRenderer(IAsyncResult asyncResult) => ((ManualAsyncResult<IUidRenderer>)asyncResult).Result;
    }

    /// <summary>
    /// Runs the init, pre-edit, post-edit and exit actions of a menu as it is used.
    /// </summary>
    internal sealed class MenuActionController : IDisposable
    {
        private readonly DeviceContext _DeviceContext;
        private readonly IUidRendererState _RendererState;
        private ActionT[] _InitActions;
        private ActionT[] _PreEditActions;
        private ActionT[] _PostEditActions;
        private ActionT[] _ExitActions;
        private int _Usages;

        internal MenuActionController(DeviceContext deviceContext, IUidRendererState rendererState, MenuActionController parent)
        {
            this._DeviceContext = deviceContext;
            this._RendererState = rendererState;
            this.InvokePostEditActions = parent?.InvokePostEditActions ?? true;
            this.InvokeExitActions = parent?.InvokeExitActions ?? true;
        }

        internal bool InvokePostEditActions { get; set; }

        internal bool InvokeExitActions { get; set; }

        internal void SetActions(ActionListT initActions, ActionListT preEditActions, ActionListT postEditActions, ActionListT exitActions)
        {
            this._InitActions = initActions?.Action;
            this._PreEditActions = preEditActions?.Action;
            this._PostEditActions = postEditActions?.Action;
            this._ExitActions = exitActions?.Action;
        }

        /// <summary>
        /// The first user of the menu runs its init actions, then its pre-edit actions.
        /// </summary>
        internal void InitializeUsage(Action<bool> continuation)
        {
            ActionT[] actions = (this._InitActions ?? new ActionT[0]).Concat(this._PreEditActions ?? new ActionT[0]).ToArray();
            if (this._Usages++ > 0 || actions.Length == 0)
            {
                continuation(true);
                return;
            }

            this._DeviceContext.ExecuteAction(actions[0].Label, actions[0].Help, actions, ActionType.ImplicitAction, succeeded =>
            {
                if (!succeeded)
                {
                    this._Usages--;
                }

                continuation(succeeded);
                return null;
            });
        }

        /// <summary>
        /// The last user of the menu runs its post-edit and exit actions, as far as they are to be invoked.
        /// </summary>
        internal void UninitializeUsage(Action continuation)
        {
            if (this._Usages == 0 || --this._Usages > 0)
            {
                continuation();
                return;
            }

            ActionT[] actions = (this.InvokePostEditActions ? this._PostEditActions ?? new ActionT[0] : new ActionT[0])
                .Concat(this.InvokeExitActions ? this._ExitActions ?? new ActionT[0] : new ActionT[0]).ToArray();
            if (actions.Length == 0)
            {
                continuation();
                return;
            }

            this._DeviceContext.ExecuteAction(actions[0].Label, actions[0].Help, actions, ActionType.ImplicitAction, succeeded =>
            {
                continuation();
                return null;
            });
        }

        /// <summary>
        /// A menu closed while in use runs its exit actions.
        /// </summary>
        public void Dispose()
        {
            if (this._Usages > 0)
            {
                this._Usages = 1;
                this.UninitializeUsage(() => this._RendererState.Trace.TraceEvent(TraceEventTypes.Verbose, "Menu released while in use."));
            }
        }
    }

    /// <summary>
    /// A views factory that reports a failing view as null instead of throwing.
    /// </summary>
    internal sealed class ExceptionSafeViewsFactory : ViewsFactory
    {
        private readonly ViewsFactory _Inner;
        private readonly ITrace _Trace;

        internal ExceptionSafeViewsFactory(ViewsFactory inner, ITrace trace)
        {
            this._Inner = inner;
            this._Trace = trace;
        }

        private T Create<T>(Func<T> create, object viewModel) where T : class
        {
            try
            {
                return create();
            }
            catch (Exception e)
            {
                this._Trace.TraceEvent(TraceEventTypes.Error, $"Failed to create the view of {viewModel}: {e}");
                return null;
            }
        }

        public override void SetLocalizedResources(LocalizedResources localizesResources, CultureInfo currentCulture) => this._Inner.SetLocalizedResources(localizesResources, currentCulture);
        public override FrameworkElement CreateRootMenuView(IRootMenuViewModel viewModel) => this.Create(() => this._Inner.CreateRootMenuView(viewModel), viewModel);
        public override FrameworkElement CreateRootMenuItemView(IMenuItemViewModel viewModel) => this.Create(() => this._Inner.CreateRootMenuItemView(viewModel), viewModel);
        public override FrameworkElement CreateUidLayoutView(IMenuLayoutViewModel viewModel) => this.Create(() => this._Inner.CreateUidLayoutView(viewModel), viewModel);
        public override FrameworkElement CreateInLayoutMenuView(IInLayoutMenuViewModel viewModel) => this.Create(() => this._Inner.CreateInLayoutMenuView(viewModel), viewModel);
        public override FrameworkElement CreateInLayoutMenuItemView(IMenuItemViewModel viewModel) => this.Create(() => this._Inner.CreateInLayoutMenuItemView(viewModel), viewModel);
        public override FrameworkElement CreateUidPluginView(IPluginViewModel viewModel) => this.Create(() => this._Inner.CreateUidPluginView(viewModel), viewModel);
        public override FrameworkElement CreateUidImageView(IImageViewModel viewModel) => this.Create(() => this._Inner.CreateUidImageView(viewModel), viewModel);
        public override FrameworkElement CreateUidTextView(ITextViewModel viewModel) => this.Create(() => this._Inner.CreateUidTextView(viewModel), viewModel);
        public override ITabView CreateUidTabView(UidLayoutSettings layoutSettings) => this.Create(() => this._Inner.CreateUidTabView(layoutSettings), layoutSettings);
        public override FrameworkElement CreateUidPageView(IPageViewModel viewModel) => this.Create(() => this._Inner.CreateUidPageView(viewModel), viewModel);
        public override FrameworkElement CreateUidGroupView(IMenuLayoutViewModel viewModel) => this.Create(() => this._Inner.CreateUidGroupView(viewModel), viewModel);
        public override FrameworkElement CreateUidChartView(IChartViewModel viewModel) => this.Create(() => this._Inner.CreateUidChartView(viewModel), viewModel);
        public override FrameworkElement CreateUidGraphView(IGraphViewModel viewModel) => this.Create(() => this._Inner.CreateUidGraphView(viewModel), viewModel);
        public override FrameworkElement CreateUidParameterView(IParameterViewModelBase viewModel) => this.Create(() => this._Inner.CreateUidParameterView(viewModel), viewModel);
        public override FrameworkElement CreateUidTableView(ITableViewModel viewModel) => this.Create(() => this._Inner.CreateUidTableView(viewModel), viewModel);
        public override FrameworkElement CreateUidTableItemView(IViewModelBase viewModel) => this.Create(() => this._Inner.CreateUidTableItemView(viewModel), viewModel);
        public override FrameworkElement CreateUidGridView(IGridViewModel viewModel) => this.Create(() => this._Inner.CreateUidGridView(viewModel), viewModel);
        public override FrameworkElement CreateUidActionView(IActionViewModel viewModel) => this.Create(() => this._Inner.CreateUidActionView(viewModel), viewModel);
        public override FrameworkElement CreateUidWindowButtonView(IWindowButtonViewModel viewModel) => this.Create(() => this._Inner.CreateUidWindowButtonView(viewModel), viewModel);
        public override FrameworkElement CreateUidActionAreaView(IUipActionAreaViewModel viewModel) => this.Create(() => this._Inner.CreateUidActionAreaView(viewModel), viewModel);
        public override FrameworkElement CreatePendingActionView(IPendingActionViewModel viewModel) => this.Create(() => this._Inner.CreatePendingActionView(viewModel), viewModel);
        public override FrameworkElement CreateSingleLayoutItemWindowView(ISingleLayoutItemWindowViewModel viewModel) => this.Create(() => this._Inner.CreateSingleLayoutItemWindowView(viewModel), viewModel);
    }

    /// <summary>
    /// An open device window of a renderer and the view model it shows.
    /// </summary>
    internal sealed class WindowInfo
    {
        internal WindowInfo(IEddWindowBase deviceWindow, IDisposable viewModel)
        {
            this.DeviceWindow = deviceWindow;
            this.ViewModel = viewModel;
        }

        internal IEddWindowBase DeviceWindow { get; }

        internal IDisposable ViewModel { get; set; }
    }

    /// <summary>
    /// Opens the detail windows of a renderer, one per node path, and closes them with it.
    /// </summary>
    internal sealed class WindowManager
    {
        private readonly IUidRendererState _RendererState;
        private readonly Dictionary<string, WindowInfo> _Windows = new Dictionary<string, WindowInfo>();

        internal WindowManager(IUidRendererState rendererState)
        {
            this._RendererState = rendererState;
        }

        internal WindowInfo this[string nodePath] => this._Windows.TryGetValue(nodePath, out WindowInfo info) ? info : null;

        internal void OpenDetailsWindow(DeviceContext deviceContext, MenuLayoutViewModelBase parentViewModel, MenuReferenceT menuReference, bool isModal)
        {
            if (this[menuReference.NodePath] is WindowInfo open)
            {
                open.DeviceWindow.Activate();
                return;
            }

            // A dialog shows OK/Apply/Cancel over the nested edit context of its window: its content is built on a device context over that one.
            var content = new ContentControl();
            WindowInfo window = this.Open(menuReference.NodePath, null, content, deviceContext, menuReference.Label, isModal, isModal);
            if (!isModal)
            {
                this.ShowDetails(window, content, deviceContext, parentViewModel, menuReference, false);
                return;
            }

            new DeviceContext(this._RendererState, window.DeviceWindow.EditContext, (dialogContext, e) =>
            {
                if (this[menuReference.NodePath] != window)
                {
                    dialogContext.ReleaseReference();
                }
                else if (e != null)
                {
                    window.DeviceWindow.BeginClose(null, null);
                    this._RendererState.ShowMessageBox(MessageBoxKind.FailedToInitializeMenu, "'" + menuReference.Label + "'");
                }
                else
                {
                    this.ShowDetails(window, content, dialogContext, parentViewModel, menuReference, true);
                }
            });
        }

        private void ShowDetails(WindowInfo window, ContentControl content, DeviceContext deviceContext, MenuLayoutViewModelBase parentViewModel, MenuReferenceT menuReference, bool isModal)
        {
            var layoutContext = new UidLayoutContext((parentViewModel?.LayoutContext.NestingLevel ?? 0) + 1, isModal, false, false, false);
            var viewModel = new MenuLayoutViewModel(this._RendererState, deviceContext, layoutContext, parentViewModel, menuReference);
            window.ViewModel = viewModel;
            content.Content = this._RendererState.ViewFactory.CreateUidLayoutView(viewModel);
            if (content.Content == null)
            {
                window.DeviceWindow.BeginClose(null, null);
                this._RendererState.ShowMessageBox(MessageBoxKind.FailedToInitializeMenu, "'" + menuReference.Label + "'");
                return;
            }

            viewModel.InitializeMenu(succeeded =>
            {
                if (!succeeded)
                {
                    window.DeviceWindow.BeginClose(null, null);
                    this._RendererState.ShowMessageBox(MessageBoxKind.FailedToInitializeMenu, "'" + menuReference.Label + "'");
                }
            });
        }

        internal void OpenSingleLayoutItemWindow(SingleLayoutItemViewModel singleLayoutItemViewModel, DeviceContext deviceContext, MenuLayoutViewModelBase parentViewModel)
        {
            string key = parentViewModel.NodePath + "/" + singleLayoutItemViewModel.Label;
            if (this[key] is WindowInfo open)
            {
                open.DeviceWindow.Activate();
                return;
            }

            // A table shown as a link opens its own table view, disposed with the window.
            TableViewModel table = singleLayoutItemViewModel.LayoutItem is MenuReferenceT menuReference && menuReference.StyleSpecified && menuReference.Style == MenuStyleT.Table
                ? new TableViewModel(this._RendererState, deviceContext, new UidLayoutContext(parentViewModel.LayoutContext.NestingLevel + 1, singleLayoutItemViewModel.DisplayAsModal, false, false, false), parentViewModel, menuReference)
                : null;
            FrameworkElement view = table != null ? this._RendererState.ViewFactory.CreateUidTableView(table) : this._RendererState.ViewFactory.CreateSingleLayoutItemWindowView(singleLayoutItemViewModel);
            if (view != null)
            {
                this.Open(key, table, view, deviceContext, singleLayoutItemViewModel.Label, singleLayoutItemViewModel.DisplayAsModal);
            }
            else
            {
                table?.Dispose();
            }
        }

        internal void CloseAllWindows()
        {
            foreach (WindowInfo window in this._Windows.Values.ToList())
            {
                window.DeviceWindow.BeginClose(null, null);
            }
        }

        internal void EnableAllWindows(bool enabled)
        {
            foreach (UIElement window in this._Windows.Values.Select(w => w.DeviceWindow).OfType<UIElement>())
            {
                window.IsEnabled = enabled;
            }
        }

        private WindowInfo Open(string key, IDisposable viewModel, FrameworkElement view, DeviceContext deviceContext, string title, bool isModal, bool showOkApplyCancel = false)
        {
            IEddWindowBase deviceWindow = this._RendererState.DeviceInstanceUiManager.WindowFactory.CreateDeviceWindow(view, deviceContext.EditContext, title, isModal, showOkApplyCancel);
            var window = new WindowInfo(deviceWindow, viewModel);
            this._Windows[key] = window;
            deviceWindow.Closed += (sender, e) =>
            {
                this._Windows.Remove(key);
                window.ViewModel?.Dispose();
            };
            return window;
        }
    }
}
