/*
 * Builds and runs the pieces behind a device's menu UI. DeviceInstanceUiManager starts a
 * UidRenderer and completes a ManualAsyncResult once the renderer reports that its initialization
 * has finished. MenuActionController counts the users of a menu, so the first user runs the init
 * and pre-edit actions and the last user runs the post-edit and exit actions, both through the
 * device context. ExceptionSafeViewsFactory wraps another views factory, traces any exception it
 * throws and returns null instead, so callers have to handle a null view. WindowManager keeps the
 * open device windows by key and brings an existing window forward instead of opening a second
 * one; when a window closes, it drops the entry and disposes the window's view model.
 */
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
        /// <summary>
        /// These are only stored here and are handed on unchanged to every UidRenderer this manager
        /// creates.
        /// </summary>
        private readonly RegionInfo _currentCountry;
        private readonly CultureInfo _currentCulture;
        private readonly UidSettings _uidSettings;

        internal DeviceInstanceUiManager(IDeviceInstanceUiManagerClientSite clientSite, ViewsFactory viewFactory, RegionInfo currentCountry, CultureInfo currentCulture, UidSettings uidSettings)
        {
            // Only the client site is checked for null; the view factory and the other arguments
            // are stored as given.
            ClientSite = clientSite ?? throw new ArgumentNullException(nameof(clientSite));
            DefaultViewFactory = viewFactory;
            _currentCountry = currentCountry;
            _currentCulture = currentCulture;
            _uidSettings = uidSettings;
        }

        internal IDeviceInstanceUiManagerClientSite ClientSite { get; }

        internal ViewsFactory DefaultViewFactory { get; }

        /// <summary>
        /// Delegates to the client site on each read, so callers get whatever factory the client
        /// site returns at that moment.
        /// </summary>
        public IDeviceWindowFactory WindowFactory => ClientSite.WindowFactory;

        /// <summary>
        /// Returns at once; the result completes only when the renderer raises
        /// InitializationCompletedEvent. The handler is attached after the constructor runs, so an
        /// event raised inside the constructor would reach no handler.
        /// </summary>
        public IAsyncResult BeginCreateUidRenderer(string nodePath, IEditContext editContext, Context context, TraceEventTypes traceLevel, AsyncCallback callback, object asyncState)
        {
            var result = new ManualAsyncResult<IUidRenderer>(callback, asyncState);
            var renderer = new UidRenderer(nodePath, editContext, this, ClientSite.Trace, false, traceLevel, context,
                _currentCountry, _currentCulture, DefaultViewFactory, _uidSettings);
            renderer.InitializationCompletedEvent += (sender, e) =>
            {
                // A null exception means success, and the renderer itself becomes the result;
                // otherwise the exception is stored for EndCreateUidRenderer.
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

        /// <summary>
        /// The cast throws InvalidCastException for any IAsyncResult that BeginCreateUidRenderer
        /// did not return. ManualAsyncResult decides what Result does before completion or after a
        /// failure.
        /// </summary>
        public IUidRenderer EndCreateUidRenderer(IAsyncResult asyncResult) => ((ManualAsyncResult<IUidRenderer>)asyncResult).Result;
    }

    /// <summary>
    /// Runs the init, pre-edit, post-edit and exit actions of a menu as it is used.
    /// </summary>
    internal sealed class MenuActionController : IDisposable
    {
        private readonly DeviceContext _deviceContext;
        private readonly IUidRendererState _rendererState;
        /// <summary>
        /// These hold the raw action arrays. Null means the list was absent, and every use treats
        /// null like an empty array.
        /// </summary>
        private ActionT[] _initActions;
        private ActionT[] _preEditActions;
        private ActionT[] _postEditActions;
        private ActionT[] _exitActions;
        /// <summary>
        /// The number of current users of the menu. InitializeUsage raises it, and undoes that on
        /// failure; UninitializeUsage lowers it, but never below zero.
        /// </summary>
        private int _usages;

        internal MenuActionController(DeviceContext deviceContext, IUidRendererState rendererState, MenuActionController parent)
        {
            _deviceContext = deviceContext;
            _rendererState = rendererState;
            // A child copies the parent's flags as they are at construction, so later changes on
            // the parent do not reach it. Without a parent, both flags are true.
            InvokePostEditActions = parent?.InvokePostEditActions ?? true;
            InvokeExitActions = parent?.InvokeExitActions ?? true;
        }

        internal bool InvokePostEditActions { get; set; }

        internal bool InvokeExitActions { get; set; }

        internal void SetActions(ActionListT initActions, ActionListT preEditActions, ActionListT postEditActions, ActionListT exitActions)
        {
            // Only the arrays are kept. Calling this again replaces all four, null included.
            _initActions = initActions?.Action;
            _preEditActions = preEditActions?.Action;
            _postEditActions = postEditActions?.Action;
            _exitActions = exitActions?.Action;
        }

        /// <summary>
        /// The first user of the menu runs its init actions, then its pre-edit actions.
        /// </summary>
        internal void InitializeUsage(Action<bool> continuation)
        {
            // Init actions come before pre-edit actions, and both run as one sequence in a single
            // ExecuteAction call.
            ActionT[] actions = (_initActions ?? new ActionT[0]).Concat(_preEditActions ?? new ActionT[0]).ToArray();
            // The post-increment counts the caller even when nothing runs. With a count of 0 and
            // no actions, the count becomes 1 and the continuation gets true, so a later
            // UninitializeUsage still balances. A second user (1 → 2) skips the actions.
            if (_usages++ > 0 || actions.Length == 0)
            {
                continuation(true);
                return;
            }

            // The label and help of the first action stand for the whole sequence.
            _deviceContext.ExecuteAction(actions[0].Label, actions[0].Help, actions, ActionType.ImplicitAction, succeeded =>
            {
                if (!succeeded)
                {
                    // A failed start undoes the count, so the menu is not seen as in use and the
                    // next user tries the actions again.
                    _usages--;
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
            // At 0, the short-circuit skips the decrement, so an unbalanced call cannot drive the
            // count negative. Otherwise the count drops, and the actions run only when it reaches
            // 0. With 2 users, the first call leaves 1 and just continues; the second leaves 0 and
            // runs the actions.
            if (_usages == 0 || --_usages > 0)
            {
                continuation();
                return;
            }

            // Post-edit actions come before exit actions. A flag set to false drops its whole
            // list.
            ActionT[] actions = (InvokePostEditActions ? _postEditActions ?? new ActionT[0] : new ActionT[0])
                .Concat(InvokeExitActions ? _exitActions ?? new ActionT[0] : new ActionT[0]).ToArray();
            if (actions.Length == 0)
            {
                continuation();
                return;
            }

            // The outcome is ignored: the continuation runs whether or not the actions succeeded,
            // and the count stays at 0.
            _deviceContext.ExecuteAction(actions[0].Label, actions[0].Help, actions, ActionType.ImplicitAction, succeeded =>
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
            if (_usages > 0)
            {
                // Forcing the count to 1 lets the single call below reach 0 and run the post-edit
                // and exit actions, however many users were left.
                _usages = 1;
                // The continuation here only traces a verbose message.
                UninitializeUsage(() => _rendererState.Trace.TraceEvent(TraceEventTypes.Verbose, "Menu released while in use."));
            }
        }
    }

    /// <summary>
    /// A views factory that reports a failing view as null instead of throwing.
    /// </summary>
    internal sealed class ExceptionSafeViewsFactory : ViewsFactory
    {
        private readonly ViewsFactory _inner;
        private readonly ITrace _trace;

        internal ExceptionSafeViewsFactory(ViewsFactory inner, ITrace trace)
        {
            _inner = inner;
            _trace = trace;
        }

        /// <summary>
        /// Any exception from the inner factory is traced at Error level, with the view model's
        /// text and the exception, and null is returned. WindowManager checks for that null.
        /// </summary>
        private T Create<T>(Func<T> create, object viewModel) where T : class
        {
            try
            {
                return create();
            }
            catch (Exception e)
            {
                _trace.TraceEvent(TraceEventTypes.Error, $"Failed to create the view of {viewModel}: {e}");
                return null;
            }
        }

        /// <summary>
        /// Setting the resources passes straight through without the guard, so exceptions from it
        /// still propagate.
        /// </summary>
        public override void SetLocalizedResources(LocalizedResources localizesResources, CultureInfo currentCulture) => _inner.SetLocalizedResources(localizesResources, currentCulture);
        public override FrameworkElement CreateRootMenuView(IRootMenuViewModel viewModel) => Create(() => _inner.CreateRootMenuView(viewModel), viewModel);
        public override FrameworkElement CreateRootMenuItemView(IMenuItemViewModel viewModel) => Create(() => _inner.CreateRootMenuItemView(viewModel), viewModel);
        public override FrameworkElement CreateUidLayoutView(IMenuLayoutViewModel viewModel) => Create(() => _inner.CreateUidLayoutView(viewModel), viewModel);
        public override FrameworkElement CreateInLayoutMenuView(IInLayoutMenuViewModel viewModel) => Create(() => _inner.CreateInLayoutMenuView(viewModel), viewModel);
        public override FrameworkElement CreateInLayoutMenuItemView(IMenuItemViewModel viewModel) => Create(() => _inner.CreateInLayoutMenuItemView(viewModel), viewModel);
        public override FrameworkElement CreateUidPluginView(IPluginViewModel viewModel) => Create(() => _inner.CreateUidPluginView(viewModel), viewModel);
        public override FrameworkElement CreateUidImageView(IImageViewModel viewModel) => Create(() => _inner.CreateUidImageView(viewModel), viewModel);
        public override FrameworkElement CreateUidTextView(ITextViewModel viewModel) => Create(() => _inner.CreateUidTextView(viewModel), viewModel);
        /// <summary>
        /// The tab view has no view model, so the layout settings are traced in its place.
        /// </summary>
        public override ITabView CreateUidTabView(UidLayoutSettings layoutSettings) => Create(() => _inner.CreateUidTabView(layoutSettings), layoutSettings);
        public override FrameworkElement CreateUidPageView(IPageViewModel viewModel) => Create(() => _inner.CreateUidPageView(viewModel), viewModel);
        public override FrameworkElement CreateUidGroupView(IMenuLayoutViewModel viewModel) => Create(() => _inner.CreateUidGroupView(viewModel), viewModel);
        public override FrameworkElement CreateUidChartView(IChartViewModel viewModel) => Create(() => _inner.CreateUidChartView(viewModel), viewModel);
        public override FrameworkElement CreateUidGraphView(IGraphViewModel viewModel) => Create(() => _inner.CreateUidGraphView(viewModel), viewModel);
        public override FrameworkElement CreateUidParameterView(IParameterViewModelBase viewModel) => Create(() => _inner.CreateUidParameterView(viewModel), viewModel);
        public override FrameworkElement CreateUidTableView(ITableViewModel viewModel) => Create(() => _inner.CreateUidTableView(viewModel), viewModel);
        public override FrameworkElement CreateUidTableItemView(IViewModelBase viewModel) => Create(() => _inner.CreateUidTableItemView(viewModel), viewModel);
        public override FrameworkElement CreateUidGridView(IGridViewModel viewModel) => Create(() => _inner.CreateUidGridView(viewModel), viewModel);
        public override FrameworkElement CreateUidActionView(IActionViewModel viewModel) => Create(() => _inner.CreateUidActionView(viewModel), viewModel);
        public override FrameworkElement CreateUidWindowButtonView(IWindowButtonViewModel viewModel) => Create(() => _inner.CreateUidWindowButtonView(viewModel), viewModel);
        public override FrameworkElement CreateUidActionAreaView(IUipActionAreaViewModel viewModel) => Create(() => _inner.CreateUidActionAreaView(viewModel), viewModel);
        public override FrameworkElement CreatePendingActionView(IPendingActionViewModel viewModel) => Create(() => _inner.CreatePendingActionView(viewModel), viewModel);
        public override FrameworkElement CreateSingleLayoutItemWindowView(ISingleLayoutItemWindowViewModel viewModel) => Create(() => _inner.CreateSingleLayoutItemWindowView(viewModel), viewModel);
    }

    /// <summary>
    /// An open device window of a renderer and the view model it shows.
    /// </summary>
    internal sealed class WindowInfo
    {
        internal WindowInfo(IEddWindowBase deviceWindow, IDisposable viewModel)
        {
            DeviceWindow = deviceWindow;
            ViewModel = viewModel;
        }

        internal IEddWindowBase DeviceWindow { get; }

        /// <summary>
        /// Settable because a details window gets its view model only in ShowDetails, after the
        /// window exists. Closed disposes whatever is set at that moment.
        /// </summary>
        internal IDisposable ViewModel { get; set; }
    }

    /// <summary>
    /// Opens the detail windows of a renderer, one per node path, and closes them with it.
    /// </summary>
    internal sealed class WindowManager
    {
        private readonly IUidRendererState _rendererState;
        /// <summary>
        /// Details windows use the menu node path as key; single-item windows use the parent node
        /// path, "/" and the label. An entry lives from Open until the window's Closed event.
        /// </summary>
        private readonly Dictionary<string, WindowInfo> _windows = new Dictionary<string, WindowInfo>();

        internal WindowManager(IUidRendererState rendererState)
        {
            _rendererState = rendererState;
        }

        /// <summary>
        /// Returns null for an unknown key instead of throwing.
        /// </summary>
        internal WindowInfo this[string nodePath] => _windows.TryGetValue(nodePath, out WindowInfo info) ? info : null;

        internal void OpenDetailsWindow(DeviceContext deviceContext, MenuLayoutViewModelBase parentViewModel, MenuReferenceT menuReference, bool isModal)
        {
            // A second request for the same node path only brings the existing window forward.
            if (this[menuReference.NodePath] is WindowInfo open)
            {
                open.DeviceWindow.Activate();
                return;
            }

            // A dialog shows OK/Apply/Cancel over the nested edit context of its window: its content is built on a device context over that one.
            var content = new ContentControl();
            // Modal windows get OK/Apply/Cancel. No view model exists yet, so null is passed, and
            // ShowDetails sets it later.
            WindowInfo window = Open(menuReference.NodePath, null, content, deviceContext, menuReference.Label, isModal, isModal);
            if (!isModal)
            {
                ShowDetails(window, content, deviceContext, parentViewModel, menuReference, false);
                return;
            }

            // The callback runs once the dialog device context is ready or has failed. By then the
            // window may have been closed, or replaced under the same path.
            new DeviceContext(_rendererState, window.DeviceWindow.EditContext, (dialogContext, e) =>
            {
                // If the entry no longer matches this window, the new context is released and
                // nothing is shown.
                if (this[menuReference.NodePath] != window)
                {
                    dialogContext.ReleaseReference();
                }
                else if (e != null)
                {
                    // The window closes before the failure message appears, and its Closed handler
                    // removes the entry.
                    window.DeviceWindow.BeginClose(null, null);
                    _rendererState.ShowMessageBox(MessageBoxKind.FailedToInitializeMenu, "'" + menuReference.Label + "'");
                }
                else
                {
                    ShowDetails(window, content, dialogContext, parentViewModel, menuReference, true);
                }
            });
        }

        private void ShowDetails(WindowInfo window, ContentControl content, DeviceContext deviceContext, MenuLayoutViewModelBase parentViewModel, MenuReferenceT menuReference, bool isModal)
        {
            // The nesting level is one more than the parent's, or 1 without a parent.
            var layoutContext = new UidLayoutContext((parentViewModel?.LayoutContext.NestingLevel ?? 0) + 1, isModal, false, false, false);
            var viewModel = new MenuLayoutViewModel(_rendererState, deviceContext, layoutContext, parentViewModel, menuReference);
            // The view model is set before the view is created, so closing the window on any later
            // failure also disposes it.
            window.ViewModel = viewModel;
            content.Content = _rendererState.ViewFactory.CreateUidLayoutView(viewModel);
            // A null view is how ExceptionSafeViewsFactory reports a failed view.
            if (content.Content == null)
            {
                window.DeviceWindow.BeginClose(null, null);
                _rendererState.ShowMessageBox(MessageBoxKind.FailedToInitializeMenu, "'" + menuReference.Label + "'");
                return;
            }

            // Only failure is handled here; on success the window stays as built.
            viewModel.InitializeMenu(succeeded =>
            {
                if (!succeeded)
                {
                    window.DeviceWindow.BeginClose(null, null);
                    _rendererState.ShowMessageBox(MessageBoxKind.FailedToInitializeMenu, "'" + menuReference.Label + "'");
                }
            });
        }

        internal void OpenSingleLayoutItemWindow(SingleLayoutItemViewModel singleLayoutItemViewModel, DeviceContext deviceContext, MenuLayoutViewModelBase parentViewModel)
        {
            // The label is part of the key, so two items with the same label under one parent
            // share a window.
            string key = parentViewModel.NodePath + "/" + singleLayoutItemViewModel.Label;
            if (this[key] is WindowInfo open)
            {
                open.DeviceWindow.Activate();
                return;
            }

            // A table shown as a link opens its own table view, disposed with the window.
            TableViewModel table = singleLayoutItemViewModel.LayoutItem is MenuReferenceT menuReference && menuReference.StyleSpecified && menuReference.Style == MenuStyleT.Table
                ? new TableViewModel(_rendererState, deviceContext, new UidLayoutContext(parentViewModel.LayoutContext.NestingLevel + 1, singleLayoutItemViewModel.DisplayAsModal, false, false, false), parentViewModel, menuReference)
                : null;
            // Only a menu reference styled as Table gets a table view, which the window then owns.
            // Every other item uses the single-item window view, and the window owns no view
            // model.
            FrameworkElement view = table != null ? _rendererState.ViewFactory.CreateUidTableView(table) : _rendererState.ViewFactory.CreateSingleLayoutItemWindowView(singleLayoutItemViewModel);
            if (view != null)
            {
                Open(key, table, view, deviceContext, singleLayoutItemViewModel.Label, singleLayoutItemViewModel.DisplayAsModal);
            }
            else
            {
                // Without a window, nothing else would dispose the table view model.
                table?.Dispose();
            }
        }

        internal void CloseAllWindows()
        {
            // A copy is iterated because each Closed handler removes its own entry from the
            // dictionary.
            foreach (WindowInfo window in _windows.Values.ToList())
            {
                window.DeviceWindow.BeginClose(null, null);
            }
        }

        internal void EnableAllWindows(bool enabled)
        {
            // OfType skips any window that is not a UIElement.
            foreach (UIElement window in _windows.Values.Select(w => w.DeviceWindow).OfType<UIElement>())
            {
                window.IsEnabled = enabled;
            }
        }

        private WindowInfo Open(string key, IDisposable viewModel, FrameworkElement view, DeviceContext deviceContext, string title, bool isModal, bool showOkApplyCancel = false)
        {
            // The window uses the edit context of the context passed in. For a modal details
            // window, that is the outer context, not the dialog context built afterwards.
            IEddWindowBase deviceWindow = _rendererState.DeviceInstanceUiManager.WindowFactory.CreateDeviceWindow(view, deviceContext.EditContext, title, isModal, showOkApplyCancel);
            var window = new WindowInfo(deviceWindow, viewModel);
            // The indexer overwrites any entry under the same key.
            _windows[key] = window;
            deviceWindow.Closed += (sender, e) =>
            {
                // Closing removes the entry and disposes whichever view model the WindowInfo holds
                // at that moment.
                _windows.Remove(key);
                window.ViewModel?.Dispose();
            };
            return window;
        }
    }
}
