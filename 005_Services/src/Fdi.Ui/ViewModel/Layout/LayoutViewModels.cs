/*
 * Builds the view-model tree for the renderer's layouts and menus. LayoutViewModelBase holds what
 * every node shares: device context, parent, layout context, and a review aggregator chained to
 * the parent's. It also looks up rendering rules in the renderer's settings by the parent's menu
 * style. MenuLayoutViewModel and RootMenuViewModel turn each new layout item into a child view
 * model and its view, keep the children they created, and dispose them on removal or on their own
 * disposal. TableViewModel adds rows that are updated or rebuilt on each layout update.
 * SingleLayoutItemViewModel and PlugInMenuItemViewModel are leaf items that, when selected, only
 * ask the renderer or host to open something.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Fdi.Ui.Common;
using Fdi.Ui.DataModel;
using Fdi.Ui.Presentation;
using Fdi.Ui.ViewModel.Content;

namespace Fdi.Ui.ViewModel.Layout
{
    /// <summary>
    /// Where a layout is rendered: its nesting, whether modal, in review, inside a table, or a menu display of an action.
    /// </summary>
    internal sealed class UidLayoutContext
    {
        /// <summary>
        /// Plain value holder; the constructors in this file hand the parent's instance to children
        /// unchanged, so none of them raises NestingLevel.
        /// </summary>
        internal UidLayoutContext(int nestingLevel, bool isModal, bool isReview, bool isInTable, bool isMenuDisplay)
        {
            NestingLevel = nestingLevel;
            IsModal = isModal;
            IsReview = isReview;
            IsInTable = isInTable;
            IsMenuDisplay = isMenuDisplay;
        }

        internal int NestingLevel { get; }
        internal bool IsModal { get; }
        internal bool IsReview { get; }
        internal bool IsInTable { get; }
        internal bool IsMenuDisplay { get; }
    }

    /// <summary>
    /// Base of the view models of a layout (menu) node: visibility, layout updates and the rendering rules of its children.
    /// </summary>
    internal abstract class LayoutViewModelBase : ViewModelBase, ILayoutViewModelBase
    {
        private readonly IUidRendererState _rendererState;
        /// <summary>
        /// Starts visible; only the setter changes it.
        /// </summary>
        private bool _isVisible = true;

        protected LayoutViewModelBase(DeviceContext deviceContext, MenuLayoutViewModelBase parent, UidLayoutContext layoutContext, IUidRendererState rendererState)
            : base(rendererState)
        {
            _rendererState = rendererState;
            DeviceContext = deviceContext;
            Parent = parent;
            LayoutContext = layoutContext;
            // Chained to the parent's aggregator; a root has no parent and starts a chain of one.
            ReviewAttributeAggregator = new ReviewAttributeAggregator(parent?.ReviewAttributeAggregator);
        }

        public event EventHandler LayoutUpdated;

        internal DeviceContext DeviceContext { get; }

        internal MenuLayoutViewModelBase Parent { get; }

        internal UidLayoutContext LayoutContext { get; }

        internal ReviewAttributeAggregator ReviewAttributeAggregator { get; }

        public abstract AccessT Access { get; }
        public abstract bool InvokePostEditActions { get; set; }
        public abstract bool InvokeExitActions { get; set; }
        public abstract string NodePath { get; }
        public abstract bool IsEnabled { get; }
        public abstract MenuT CurrentLayout { get; }
        public abstract MenuReferenceT MenuReference { get; }

        public bool IsVisible
        {
            get => _isVisible;
            set
            {
                // Both names are raised because Visibility is computed from IsVisible and changes
                // with it.
                _isVisible = value;
                OnPropertyChanged("IsVisible");
                OnPropertyChanged("Visibility");
            }
        }

        public Visibility Visibility => IsVisible ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>Reads the layout anew; the update arrives through the layout subscription.</summary>
        public abstract void ForceLayoutUpdate();

        internal void UpdateLayoutAndRaiseLayoutUpdatedEvent(MenuT updatedLayout)
        {
            // Update runs before LayoutUpdated is raised, so handlers run after the new layout has
            // been applied.
            Update(updatedLayout);
            RaiseLayoutUpdatedEvent();
        }

        protected virtual void RaiseLayoutUpdatedEvent() => LayoutUpdated?.Invoke(this, EventArgs.Empty);

        protected MenuRenderingSettings GetRenderingSettings(MenuStyleT parentStyle)
        {
            var settings = _rendererState.LayoutSettings.MenuRenderingSettings;
            // A style with no entry falls back to the first entry the collection enumerates; an
            // empty collection makes First throw InvalidOperationException.
            return settings.TryGetValue(parentStyle, out MenuRenderingSettings found) ? found : settings.Values.First();
        }

        protected RenderingOption GetChildMenuRenderingOption(MenuStyleT parentStyle, MenuStyleT? childStyle)
        {
            // No child style gives Default, whereas a style missing from the parent's table gives
            // None; for example, an unstyled child reference gets Default and one of an unlisted
            // style gets None.
            if (childStyle == null)
            {
                return RenderingOption.Default;
            }

            return GetRenderingSettings(parentStyle).ChildMenuRenderingOptions.TryGetValue(childStyle.Value, out RenderingOption option) ? option : RenderingOption.None;
        }

        protected MenuStyleT GetDefaultChildMenuStyle(MenuStyleT parentStyle, bool hasParameter)
        {
            MenuRenderingSettings settings = GetRenderingSettings(parentStyle);
            // hasParameter chooses between the default style for a child menu that has parameters
            // and the one for an empty child menu.
            return hasParameter ? settings.DefaultStyleOfChildMenu : settings.DefaultStyleOfEmptyChildMenu;
        }

        protected ContentType? GetContentType(object item)
        {
            // Only these four item types have a content type; menu references and anything else
            // give null.
            switch (item)
            {
                case ParameterT _: return ContentType.Parameter;
                case ActionT _: return ContentType.Action;
                case PluginT _: return ContentType.Plugin;
                case string _: return ContentType.Text;
                default: return null;
            }
        }

        protected RenderingOption GetContentRenderingOption(MenuStyleT parentStyle, ContentType contentType)
        {
            // A content type missing from the parent style's table gives None, which
            // MenuLayoutViewModel treats as creating no child.
            return GetRenderingSettings(parentStyle).ChildContentRenderingOptions.TryGetValue(contentType, out RenderingOption option) ? option : RenderingOption.None;
        }

        protected override void Dispose(bool disposing)
        {
            ((IDisposable)ReviewAttributeAggregator).Dispose();
            // The aggregator is disposed before the base class runs its own disposal.
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// A menu rendered as a layout (display, window, dialog): its items become parameter, menu and action view models.
    /// </summary>
    internal class MenuLayoutViewModel : MenuLayoutViewModelBase, IMenuLayoutViewModel, IMenuItemViewModel
    {
        private readonly IUidRendererState _rendererState;
        /// <summary>
        /// Children this layout created; only these are disposed by RemoveChildViewModel and
        /// Dispose.
        /// </summary>
        private readonly ObservableCollection<IViewModelBase> _children = new ObservableCollection<IViewModelBase>();
        /// <summary>
        /// Stored without change notification, unlike DisplayOptions on RootMenuViewModel.
        /// </summary>
        private DisplayOptions _displayOptions;

        internal MenuLayoutViewModel(IUidRendererState rendererState, DeviceContext deviceContext, UidLayoutContext layoutContext, MenuLayoutViewModelBase parentViewModel, MenuT menu, bool review, uint layoutSubscriptionHandle)
            : base(rendererState, deviceContext, parentViewModel, layoutContext, menu, review, layoutSubscriptionHandle, false)
        {
            _rendererState = rendererState;
        }

        /// <summary>
        /// Built from a menu reference only, unlike the constructor above, which takes a menu, a
        /// review flag and a subscription handle.
        /// </summary>
        internal MenuLayoutViewModel(IUidRendererState rendererState, DeviceContext deviceContext, UidLayoutContext layoutContext, MenuLayoutViewModelBase parentViewModel, MenuReferenceT menuReference)
            : base(rendererState, deviceContext, parentViewModel, layoutContext, menuReference, false)
        {
            _rendererState = rendererState;
        }

        /// <summary>
        /// Runs the init actions of the menu; its layout is shown from then on.
        /// </summary>
        internal void InitializeMenu(Action<bool> continuation) => InitializeUsage(continuation);

        #region IMenuItemViewModel (the parent of the layout's actions)

        MenuItemKind IMenuItemViewModel.MenuItemKind => MenuItemKind.Layout;

        /// <summary>
        /// A new command is created on each read; running it reads the layout anew, as ItemSelected
        /// does.
        /// </summary>
        ICommand IMenuItemViewModel.ItemSelectedCommand => new DelegateCommand(parameter => ForceLayoutUpdate());

        DisplayOptions IMenuItemViewModel.DisplayOptions
        {
            get => _displayOptions;
            set => _displayOptions = value;
        }

        void IMenuItemViewModel.InitializeUsage(Action<bool> continuation) => InitializeUsage(continuation);

        void IMenuItemViewModel.UninitializeUsage(Action continuation) => UninitializeUsage(continuation);

        /// <summary>Selecting a shown layout reads it anew.</summary>
        void IMenuItemViewModel.ItemSelected() => ForceLayoutUpdate();

        #endregion

        public void CreateChildViewModelAndView(object newLayoutItem, out IViewModelBase viewModel, out UIElement view)
        {
            // Rendering rules are looked up by this layout's style, taken as Window when no layout
            // is known yet or the layout states no style.
            MenuStyleT style = CurrentLayout != null && CurrentLayout.StyleSpecified ? CurrentLayout.Style : MenuStyleT.Window;
            // Order matters: the two guarded MenuReferenceT cases must come before the unguarded
            // one, which takes every other reference; a Page or unstyled reference, for instance,
            // becomes an in-layout menu.
            switch (newLayoutItem)
            {
                // Parameters and menu references always get a child, whereas actions, plugins and
                // text get one only when the style's content option is not None.
                case ParameterT parameter:
                    var parameterViewModel = ParameterViewModelBase.CreateParameterViewModel(_rendererState, DeviceContext, parameter, this, false);
                    viewModel = parameterViewModel;
                    view = _rendererState.ViewFactory.CreateUidParameterView(parameterViewModel);
                    break;
                case MenuReferenceT menuReference when menuReference.StyleSpecified && menuReference.Style == MenuStyleT.Table:
                    var table = new TableViewModel(_rendererState, DeviceContext, LayoutContext, this, menuReference);
                    viewModel = table;
                    view = _rendererState.ViewFactory.CreateUidTableView(table);
                    break;
                case MenuReferenceT menuReference when menuReference.StyleSpecified && menuReference.Style == MenuStyleT.Group:
                    var group = new MenuLayoutViewModel(_rendererState, DeviceContext, LayoutContext, this, menuReference);
                    viewModel = group;
                    view = _rendererState.ViewFactory.CreateUidGroupView(group);
                    break;
                case MenuReferenceT menuReference:
                    var menu = new InLayoutMenuViewModel(_rendererState, DeviceContext, this, LayoutContext, menuReference);
                    viewModel = menu;
                    view = _rendererState.ViewFactory.CreateInLayoutMenuView(menu);
                    break;
                case ActionT action when GetContentRenderingOption(style, ContentType.Action) != RenderingOption.None:
                    var actionViewModel = new ActionMenuItemViewModel(_rendererState, DeviceContext, this, action);
                    viewModel = actionViewModel;
                    view = _rendererState.ViewFactory.CreateInLayoutMenuItemView(actionViewModel);
                    break;
                case PluginT plugin when GetContentRenderingOption(style, ContentType.Plugin) != RenderingOption.None:
                    var pluginViewModel = new PlugInMenuItemViewModel(_rendererState, plugin);
                    viewModel = pluginViewModel;
                    view = _rendererState.ViewFactory.CreateUidPluginView(pluginViewModel);
                    break;
                case string text when GetContentRenderingOption(style, ContentType.Text) != RenderingOption.None:
                    var textViewModel = new SingleLayoutItemViewModel(_rendererState, this, text, LayoutContext.IsModal);
                    viewModel = textViewModel;
                    view = _rendererState.ViewFactory.CreateUidTextView(textViewModel);
                    break;
                default:
                    // An item that is not rendered returns nulls and is not tracked, so a later
                    // RemoveChildViewModel for it does nothing.
                    viewModel = null;
                    view = null;
                    return;
            }

            _children.Add(viewModel);
        }

        public void RemoveChildViewModel(IViewModelBase viewModel)
        {
            // Remove returns false for a view model this layout did not create, and such a view
            // model is not disposed here.
            if (_children.Remove(viewModel))
            {
                DisposeObject(viewModel);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Iterates a snapshot, so disposing children does not enumerate the live collection.
            foreach (IViewModelBase child in _children.ToList())
            {
                DisposeObject(child);
            }

            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// The root menu tree of a renderer, or one of its sub menu items.
    /// </summary>
    internal sealed class RootMenuViewModel : MenuLayoutViewModelBase, IRootMenuViewModel
    {
        private readonly IUidRendererState _rendererState;
        private readonly ObservableCollection<IMenuItemViewModel> _children = new ObservableCollection<IMenuItemViewModel>();
        private DisplayOptions _displayOptions;

        internal RootMenuViewModel(IUidRendererState rendererState, uFDI.Infrastructure.Frame.IEditContext editContext, IDeviceWindowFactory windowFactory,
            DeviceContext deviceContext, UidLayoutContext layoutContext, MenuT menu, bool review, uint layoutSubscriptionHandle)
            : base(rendererState, deviceContext, null, layoutContext, menu, review, layoutSubscriptionHandle, true)
        {
            _rendererState = rendererState;
            // The root has no parent and is of kind SubMenu, which ItemSelected leaves without
            // action.
            MenuItemKind = MenuItemKind.SubMenu;
            Children = new ReadOnlyObservableCollection<IMenuItemViewModel>(_children);
            ItemSelectedCommand = new DelegateCommand(parameter => ItemSelected());
        }

        /// <summary>
        /// A child item created by CreateChildViewModelAndView; it shares the parent's device and
        /// layout contexts.
        /// </summary>
        private RootMenuViewModel(IUidRendererState rendererState, RootMenuViewModel parent, MenuReferenceT menuReference)
            : base(rendererState, parent.DeviceContext, parent, parent.LayoutContext, menuReference, true)
        {
            _rendererState = rendererState;
            Children = new ReadOnlyObservableCollection<IMenuItemViewModel>(_children);
            ItemSelectedCommand = new DelegateCommand(parameter => ItemSelected());
            // An unstyled reference counts as Page and falls to the default. Menu maps to SubMenu,
            // Window to FloatingWindow, Dialog or EditDisplay to Dialog, and anything else to
            // Layout.
            switch (menuReference.StyleSpecified ? menuReference.Style : MenuStyleT.Page)
            {
                case MenuStyleT.Menu: MenuItemKind = MenuItemKind.SubMenu; break;
                case MenuStyleT.Window: MenuItemKind = MenuItemKind.FloatingWindow; break;
                case MenuStyleT.Dialog:
                case MenuStyleT.EditDisplay: MenuItemKind = MenuItemKind.Dialog; break;
                default: MenuItemKind = MenuItemKind.Layout; break;
            }
        }

        public MenuItemKind MenuItemKind { get; }

        public ICommand ItemSelectedCommand { get; }

        public ReadOnlyObservableCollection<IMenuItemViewModel> Children { get; }

        public DisplayOptions DisplayOptions
        {
            get => _displayOptions;
            set
            {
                _displayOptions = value;
                OnPropertyChanged("DisplayOptions");
            }
        }

        public void CreateChildViewModelAndView(object newLayoutItem, out IMenuItemViewModel viewModel, out UIElement view)
        {
            // Menu references become nested RootMenuViewModels, so the whole tree is made of this
            // class; text and other items give nulls and are not tracked.
            switch (newLayoutItem)
            {
                case MenuReferenceT menuReference:
                    viewModel = new RootMenuViewModel(_rendererState, this, menuReference);
                    break;
                case ActionT action:
                    viewModel = new ActionMenuItemViewModel(_rendererState, DeviceContext, this, action);
                    break;
                case PluginT plugin:
                    viewModel = new PlugInMenuItemViewModel(_rendererState, plugin);
                    break;
                default:
                    viewModel = null;
                    view = null;
                    return;
            }

            _children.Add(viewModel);
            view = _rendererState.ViewFactory.CreateRootMenuItemView(viewModel);
        }

        void IMenuItemViewModel.InitializeUsage(Action<bool> continuation) => InitializeUsage(continuation);

        void IMenuItemViewModel.UninitializeUsage(Action continuation) => UninitializeUsage(continuation);

        /// <summary>
        /// Opens the menu as its kind says: a window, a dialog, or the renderer's layout area.
        /// </summary>
        public void ItemSelected()
        {
            // Parent is the menu that holds this item. Dialog differs from FloatingWindow only in
            // the last argument being true, and SubMenu matches no case, so nothing is opened for
            // it.
            switch (MenuItemKind)
            {
                case MenuItemKind.FloatingWindow:
                    _rendererState.OpenDetailsWindow(DeviceContext, Parent, MenuReference, false);
                    break;
                case MenuItemKind.Dialog:
                    _rendererState.OpenDetailsWindow(DeviceContext, Parent, MenuReference, true);
                    break;
                case MenuItemKind.Layout:
                    _rendererState.DisplayWindow(MenuReference, Parent);
                    break;
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Iterates a snapshot, so disposing children does not enumerate the live collection.
            foreach (IMenuItemViewModel child in _children.ToList())
            {
                DisposeObject(child);
            }

            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// A menu of table style: its items are the rows.
    /// </summary>
    internal sealed class TableViewModel : MenuLayoutViewModel, ITableViewModel
    {
        private readonly IUidRendererState _rendererState;
        /// <summary>
        /// One view model per parameter or record item of the table, in item order.
        /// </summary>
        private readonly ObservableCollection<IViewModelBase> _rows = new ObservableCollection<IViewModelBase>();

        internal TableViewModel(IUidRendererState rendererState, DeviceContext deviceContext, UidLayoutContext layoutContext, MenuLayoutViewModelBase parentViewModel,
            MenuT menu, bool review, uint layoutSubscriptionHandle, bool isReadOnly, bool isTransposed, bool isEmbedded)
            : base(rendererState, deviceContext, layoutContext, parentViewModel, menu, review, layoutSubscriptionHandle)
        {
            _rendererState = rendererState;
            IsReadOnly = isReadOnly;
            IsTransposed = isTransposed;
            IsEmbedded = isEmbedded;
            Rows = new ReadOnlyObservableCollection<IViewModelBase>(_rows);
            // Rows are built from the given menu at once; InitializeUsage is then started with a
            // continuation that ignores its result.
            CreateRows(menu);
            InitializeUsage(succeeded => { });
        }

        internal TableViewModel(IUidRendererState rendererState, DeviceContext deviceContext, UidLayoutContext layoutContext, MenuLayoutViewModelBase parentViewModel, MenuReferenceT menuReference)
            : base(rendererState, deviceContext, layoutContext, parentViewModel, menuReference)
        {
            _rendererState = rendererState;
            // Built from a reference only, so there are no rows until Update delivers a MenuT;
            // such a table is always embedded and never read-only or transposed.
            IsEmbedded = true;
            Rows = new ReadOnlyObservableCollection<IViewModelBase>(_rows);
            InitializeUsage(succeeded => { });
        }

        public ReadOnlyObservableCollection<IViewModelBase> Rows { get; }

        public bool IsReadOnly { get; }

        public bool IsTransposed { get; }

        public bool IsEmbedded { get; }

        internal override void Update(object updatedLayout)
        {
            // The base update runs first, so the new layout is applied before the rows follow it.
            base.Update(updatedLayout);
            if (updatedLayout is MenuT menu)
            {
                CreateRows(menu);
            }
        }

        /// <summary>
        /// Makes a row per parameter or record of the table; parameters of existing rows take the new values.
        /// </summary>
        private void CreateRows(MenuT menu)
        {
            if (_rows == null)
            {
                return;
            }

            // A missing item list counts as empty; if rows exist, they are then disposed and none
            // are made.
            object[] items = menu.ItemList ?? new object[0];
            // Same count: rows keep their view models and take the item at the same index. For
            // example, 3 rows and 3 items update rows 0 to 2 in place.
            if (_rows.Count == items.Length)
            {
                for (int i = 0; i < items.Length; i++)
                {
                    (_rows[i] as ViewModelBase)?.Update(items[i]);
                }

                return;
            }

            // Count changed: every row is disposed and the list is rebuilt from scratch.
            foreach (IViewModelBase row in _rows.ToList())
            {
                DisposeObject(row);
            }

            _rows.Clear();
            // Only parameters and menu references give rows and other items are skipped, so the
            // row count can stay below the item count; every later update then takes the rebuild
            // path.
            foreach (object item in items)
            {
                if (item is ParameterT parameter)
                {
                    _rows.Add(ParameterViewModelBase.CreateParameterViewModel(_rendererState, DeviceContext, parameter, this, false));
                }
                else if (item is MenuReferenceT record)
                {
                    _rows.Add(new InLayoutMenuViewModel(_rendererState, DeviceContext, this, LayoutContext, record));
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            foreach (IViewModelBase row in _rows.ToList())
            {
                DisposeObject(row);
            }

            // Rows are disposed before usage is undone, and the base disposal comes last.
            UninitializeUsage(() => { });
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// A single layout item (a table, a parameter in a menu) shown in a window of its own when selected; a text item of a layout is shown in place.
    /// </summary>
    internal sealed class SingleLayoutItemViewModel : ViewModelBase, IMenuItemViewModel, ISingleLayoutItemWindowViewModel, ITextViewModel
    {
        private readonly IUidRendererState _rendererState;
        private readonly MenuLayoutViewModelBase _parent;
        private DisplayOptions _displayOptions;

        internal SingleLayoutItemViewModel(IUidRendererState rendererState, MenuLayoutViewModelBase parent, object layoutItem, bool displayAsModal)
            : base(rendererState)
        {
            _rendererState = rendererState;
            _parent = parent;
            LayoutItem = layoutItem;
            // Chooses the kind: Dialog when true, Window otherwise.
            DisplayAsModal = displayAsModal;
            ItemSelectedCommand = new DelegateCommand(parameter => ItemSelected());
            Update(layoutItem);
            // For a text item the label is the text itself.
            if (layoutItem is string text)
            {
                Label = text;
            }
        }

        public object LayoutItem { get; }

        public bool DisplayAsModal { get; }

        public MenuItemKind MenuItemKind => DisplayAsModal ? MenuItemKind.Dialog : MenuItemKind.Window;

        public ICommand ItemSelectedCommand { get; }

        public DisplayOptions DisplayOptions
        {
            get => _displayOptions;
            set
            {
                _displayOptions = value;
                OnPropertyChanged("DisplayOptions");
            }
        }

        /// <summary>
        /// Nothing to set up: both usage calls complete at once, initialization with success.
        /// </summary>
        public void InitializeUsage(Action<bool> continuation) => continuation(true);

        public void UninitializeUsage(Action continuation) => continuation();

        /// <summary>
        /// Opens with the parent's device context, so a parent must have been given.
        /// </summary>
        public void ItemSelected() => _rendererState.OpenSingleLayoutItemWindow(this, _parent.DeviceContext, _parent);
    }

    /// <summary>
    /// A UIP named in a menu; selecting it asks the host to open it.
    /// </summary>
    internal sealed class PlugInMenuItemViewModel : ViewModelBase, IMenuItemViewModel, IPluginViewModel
    {
        private readonly IUidRendererState _rendererState;
        private readonly PluginT _plugin;
        private DisplayOptions _displayOptions;

        internal PlugInMenuItemViewModel(IUidRendererState rendererState, PluginT plugin)
            : base(rendererState)
        {
            _rendererState = rendererState;
            _plugin = plugin;
            ItemSelectedCommand = new DelegateCommand(parameter => ItemSelected());
            Update(plugin);
        }

        /// <summary>
        /// Listed as an action-kind item, but selecting it opens the plugin rather than running a
        /// device action.
        /// </summary>
        public MenuItemKind MenuItemKind => MenuItemKind.Action;

        public ICommand ItemSelectedCommand { get; }

        public DisplayOptions DisplayOptions
        {
            get => _displayOptions;
            set
            {
                _displayOptions = value;
                OnPropertyChanged("DisplayOptions");
            }
        }

        /// <summary>
        /// Nothing to set up: both usage calls complete at once, initialization with success.
        /// </summary>
        public void InitializeUsage(Action<bool> continuation) => continuation(true);

        public void UninitializeUsage(Action continuation) => continuation();

        /// <summary>
        /// The host's client site opens the plugin in the renderer's current context.
        /// </summary>
        public void ItemSelected() => _rendererState.DeviceInstanceUiManager.ClientSite.OpenPlugin(_plugin, _rendererState.Context);
    }
}
