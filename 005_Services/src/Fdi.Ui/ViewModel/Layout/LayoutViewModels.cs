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
        internal UidLayoutContext(int nestingLevel, bool isModal, bool isReview, bool isInTable, bool isMenuDisplay)
        {
            this.NestingLevel = nestingLevel;
            this.IsModal = isModal;
            this.IsReview = isReview;
            this.IsInTable = isInTable;
            this.IsMenuDisplay = isMenuDisplay;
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
        private readonly IUidRendererState _RendererState;
        private bool _IsVisible = true;

        protected LayoutViewModelBase(DeviceContext deviceContext, MenuLayoutViewModelBase parent, UidLayoutContext layoutContext, IUidRendererState rendererState)
            : base(rendererState)
        {
            this._RendererState = rendererState;
            this.DeviceContext = deviceContext;
            this.Parent = parent;
            this.LayoutContext = layoutContext;
            this.ReviewAttributeAggregator = new ReviewAttributeAggregator(parent?.ReviewAttributeAggregator);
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
            get => this._IsVisible;
            set
            {
                this._IsVisible = value;
                this.OnPropertyChanged("IsVisible");
                this.OnPropertyChanged("Visibility");
            }
        }

        public Visibility Visibility => this.IsVisible ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>Reads the layout anew; the update arrives through the layout subscription.</summary>
        public abstract void ForceLayoutUpdate();

        internal void UpdateLayoutAndRaiseLayoutUpdatedEvent(MenuT updatedLayout)
        {
            this.Update(updatedLayout);
            this.RaiseLayoutUpdatedEvent();
        }

        protected virtual void RaiseLayoutUpdatedEvent() => this.LayoutUpdated?.Invoke(this, EventArgs.Empty);

        protected MenuRenderingSettings GetRenderingSettings(MenuStyleT parentStyle)
        {
            var settings = this._RendererState.LayoutSettings.MenuRenderingSettings;
            return settings.TryGetValue(parentStyle, out MenuRenderingSettings found) ? found : settings.Values.First();
        }

        protected RenderingOption GetChildMenuRenderingOption(MenuStyleT parentStyle, MenuStyleT? childStyle)
        {
            if (childStyle == null)
            {
                return RenderingOption.Default;
            }

            return this.GetRenderingSettings(parentStyle).ChildMenuRenderingOptions.TryGetValue(childStyle.Value, out RenderingOption option) ? option : RenderingOption.None;
        }

        protected MenuStyleT GetDefaultChildMenuStyle(MenuStyleT parentStyle, bool hasParameter)
        {
            MenuRenderingSettings settings = this.GetRenderingSettings(parentStyle);
            return hasParameter ? settings.DefaultStyleOfChildMenu : settings.DefaultStyleOfEmptyChildMenu;
        }

        protected ContentType? GetContentType(object item)
        {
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
            return this.GetRenderingSettings(parentStyle).ChildContentRenderingOptions.TryGetValue(contentType, out RenderingOption option) ? option : RenderingOption.None;
        }

        protected override void Dispose(bool disposing)
        {
            ((IDisposable)this.ReviewAttributeAggregator).Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// A menu rendered as a layout (display, window, dialog): its items become parameter, menu and action view models.
    /// </summary>
    internal class MenuLayoutViewModel : MenuLayoutViewModelBase, IMenuLayoutViewModel, IMenuItemViewModel
    {
        private readonly IUidRendererState _RendererState;
        private readonly ObservableCollection<IViewModelBase> _Children = new ObservableCollection<IViewModelBase>();
        private DisplayOptions _DisplayOptions;

        internal MenuLayoutViewModel(IUidRendererState rendererState, DeviceContext deviceContext, UidLayoutContext layoutContext, MenuLayoutViewModelBase parentViewModel, MenuT menu, bool review, uint layoutSubscriptionHandle)
            : base(rendererState, deviceContext, parentViewModel, layoutContext, menu, review, layoutSubscriptionHandle, false)
        {
            this._RendererState = rendererState;
        }

        internal MenuLayoutViewModel(IUidRendererState rendererState, DeviceContext deviceContext, UidLayoutContext layoutContext, MenuLayoutViewModelBase parentViewModel, MenuReferenceT menuReference)
            : base(rendererState, deviceContext, parentViewModel, layoutContext, menuReference, false)
        {
            this._RendererState = rendererState;
        }

        /// <summary>
        /// Runs the init actions of the menu; its layout is shown from then on.
        /// </summary>
        internal void InitializeMenu(Action<bool> continuation) => this.InitializeUsage(continuation);

        #region IMenuItemViewModel (the parent of the layout's actions)

        MenuItemKind IMenuItemViewModel.MenuItemKind => MenuItemKind.Layout;

        ICommand IMenuItemViewModel.ItemSelectedCommand => new DelegateCommand(parameter => this.ForceLayoutUpdate());

        DisplayOptions IMenuItemViewModel.DisplayOptions
        {
            get => this._DisplayOptions;
            set => this._DisplayOptions = value;
        }

        void IMenuItemViewModel.InitializeUsage(Action<bool> continuation) => this.InitializeUsage(continuation);

        void IMenuItemViewModel.UninitializeUsage(Action continuation) => this.UninitializeUsage(continuation);

        /// <summary>Selecting a shown layout reads it anew.</summary>
        void IMenuItemViewModel.ItemSelected() => this.ForceLayoutUpdate();

        #endregion

        public void CreateChildViewModelAndView(object newLayoutItem, out IViewModelBase viewModel, out UIElement view)
        {
            MenuStyleT style = this.CurrentLayout != null && this.CurrentLayout.StyleSpecified ? this.CurrentLayout.Style : MenuStyleT.Window;
            switch (newLayoutItem)
            {
                case ParameterT parameter:
                    var parameterViewModel = ParameterViewModelBase.CreateParameterViewModel(this._RendererState, this.DeviceContext, parameter, this, false);
                    viewModel = parameterViewModel;
                    view = this._RendererState.ViewFactory.CreateUidParameterView(parameterViewModel);
                    break;
                case MenuReferenceT menuReference when menuReference.StyleSpecified && menuReference.Style == MenuStyleT.Table:
                    var table = new TableViewModel(this._RendererState, this.DeviceContext, this.LayoutContext, this, menuReference);
                    viewModel = table;
                    view = this._RendererState.ViewFactory.CreateUidTableView(table);
                    break;
                case MenuReferenceT menuReference when menuReference.StyleSpecified && menuReference.Style == MenuStyleT.Group:
                    var group = new MenuLayoutViewModel(this._RendererState, this.DeviceContext, this.LayoutContext, this, menuReference);
                    viewModel = group;
                    view = this._RendererState.ViewFactory.CreateUidGroupView(group);
                    break;
                case MenuReferenceT menuReference:
                    var menu = new InLayoutMenuViewModel(this._RendererState, this.DeviceContext, this, this.LayoutContext, menuReference);
                    viewModel = menu;
                    view = this._RendererState.ViewFactory.CreateInLayoutMenuView(menu);
                    break;
                case ActionT action when this.GetContentRenderingOption(style, ContentType.Action) != RenderingOption.None:
                    var actionViewModel = new ActionMenuItemViewModel(this._RendererState, this.DeviceContext, this, action);
                    viewModel = actionViewModel;
                    view = this._RendererState.ViewFactory.CreateInLayoutMenuItemView(actionViewModel);
                    break;
                case PluginT plugin when this.GetContentRenderingOption(style, ContentType.Plugin) != RenderingOption.None:
                    var pluginViewModel = new PlugInMenuItemViewModel(this._RendererState, plugin);
                    viewModel = pluginViewModel;
                    view = this._RendererState.ViewFactory.CreateUidPluginView(pluginViewModel);
                    break;
                case string text when this.GetContentRenderingOption(style, ContentType.Text) != RenderingOption.None:
                    var textViewModel = new SingleLayoutItemViewModel(this._RendererState, this, text, this.LayoutContext.IsModal);
                    viewModel = textViewModel;
                    view = this._RendererState.ViewFactory.CreateUidTextView(textViewModel);
                    break;
                default:
                    viewModel = null;
                    view = null;
                    return;
            }

            this._Children.Add(viewModel);
        }

        public void RemoveChildViewModel(IViewModelBase viewModel)
        {
            if (this._Children.Remove(viewModel))
            {
                this.DisposeObject(viewModel);
            }
        }

        protected override void Dispose(bool disposing)
        {
            foreach (IViewModelBase child in this._Children.ToList())
            {
                this.DisposeObject(child);
            }

            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// The root menu tree of a renderer, or one of its sub menu items.
    /// </summary>
    internal sealed class RootMenuViewModel : MenuLayoutViewModelBase, IRootMenuViewModel
    {
        private readonly IUidRendererState _RendererState;
        private readonly ObservableCollection<IMenuItemViewModel> _Children = new ObservableCollection<IMenuItemViewModel>();
        private DisplayOptions _DisplayOptions;

        internal RootMenuViewModel(IUidRendererState rendererState, uFDI.Infrastructure.Frame.IEditContext editContext, IDeviceWindowFactory windowFactory,
            DeviceContext deviceContext, UidLayoutContext layoutContext, MenuT menu, bool review, uint layoutSubscriptionHandle)
            : base(rendererState, deviceContext, null, layoutContext, menu, review, layoutSubscriptionHandle, true)
        {
            this._RendererState = rendererState;
            this.MenuItemKind = MenuItemKind.SubMenu;
            this.Children = new ReadOnlyObservableCollection<IMenuItemViewModel>(this._Children);
            this.ItemSelectedCommand = new DelegateCommand(parameter => this.ItemSelected());
        }

        private RootMenuViewModel(IUidRendererState rendererState, RootMenuViewModel parent, MenuReferenceT menuReference)
            : base(rendererState, parent.DeviceContext, parent, parent.LayoutContext, menuReference, true)
        {
            this._RendererState = rendererState;
            this.Children = new ReadOnlyObservableCollection<IMenuItemViewModel>(this._Children);
            this.ItemSelectedCommand = new DelegateCommand(parameter => this.ItemSelected());
            switch (menuReference.StyleSpecified ? menuReference.Style : MenuStyleT.Page)
            {
                case MenuStyleT.Menu: this.MenuItemKind = MenuItemKind.SubMenu; break;
                case MenuStyleT.Window: this.MenuItemKind = MenuItemKind.FloatingWindow; break;
                case MenuStyleT.Dialog:
                case MenuStyleT.EditDisplay: this.MenuItemKind = MenuItemKind.Dialog; break;
                default: this.MenuItemKind = MenuItemKind.Layout; break;
            }
        }

        public MenuItemKind MenuItemKind { get; }

        public ICommand ItemSelectedCommand { get; }

        public ReadOnlyObservableCollection<IMenuItemViewModel> Children { get; }

        public DisplayOptions DisplayOptions
        {
            get => this._DisplayOptions;
            set
            {
                this._DisplayOptions = value;
                this.OnPropertyChanged("DisplayOptions");
            }
        }

        public void CreateChildViewModelAndView(object newLayoutItem, out IMenuItemViewModel viewModel, out UIElement view)
        {
            switch (newLayoutItem)
            {
                case MenuReferenceT menuReference:
                    viewModel = new RootMenuViewModel(this._RendererState, this, menuReference);
                    break;
                case ActionT action:
                    viewModel = new ActionMenuItemViewModel(this._RendererState, this.DeviceContext, this, action);
                    break;
                case PluginT plugin:
                    viewModel = new PlugInMenuItemViewModel(this._RendererState, plugin);
                    break;
                default:
                    viewModel = null;
                    view = null;
                    return;
            }

            this._Children.Add(viewModel);
            view = this._RendererState.ViewFactory.CreateRootMenuItemView(viewModel);
        }

        void IMenuItemViewModel.InitializeUsage(Action<bool> continuation) => this.InitializeUsage(continuation);

        void IMenuItemViewModel.UninitializeUsage(Action continuation) => this.UninitializeUsage(continuation);

        /// <summary>
        /// Opens the menu as its kind says: a window, a dialog, or the renderer's layout area.
        /// </summary>
        public void ItemSelected()
        {
            switch (this.MenuItemKind)
            {
                case MenuItemKind.FloatingWindow:
                    this._RendererState.OpenDetailsWindow(this.DeviceContext, this.Parent, this.MenuReference, false);
                    break;
                case MenuItemKind.Dialog:
                    this._RendererState.OpenDetailsWindow(this.DeviceContext, this.Parent, this.MenuReference, true);
                    break;
                case MenuItemKind.Layout:
                    this._RendererState.DisplayWindow(this.MenuReference, this.Parent);
                    break;
            }
        }

        protected override void Dispose(bool disposing)
        {
            foreach (IMenuItemViewModel child in this._Children.ToList())
            {
                this.DisposeObject(child);
            }

            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// A menu of table style: its items are the rows.
    /// </summary>
    internal sealed class TableViewModel : MenuLayoutViewModel, ITableViewModel
    {
        private readonly IUidRendererState _RendererState;
        private readonly ObservableCollection<IViewModelBase> _Rows = new ObservableCollection<IViewModelBase>();

        internal TableViewModel(IUidRendererState rendererState, DeviceContext deviceContext, UidLayoutContext layoutContext, MenuLayoutViewModelBase parentViewModel,
            MenuT menu, bool review, uint layoutSubscriptionHandle, bool isReadOnly, bool isTransposed, bool isEmbedded)
            : base(rendererState, deviceContext, layoutContext, parentViewModel, menu, review, layoutSubscriptionHandle)
        {
            this._RendererState = rendererState;
            this.IsReadOnly = isReadOnly;
            this.IsTransposed = isTransposed;
            this.IsEmbedded = isEmbedded;
            this.Rows = new ReadOnlyObservableCollection<IViewModelBase>(this._Rows);
            this.CreateRows(menu);
            this.InitializeUsage(succeeded => { });
        }

        internal TableViewModel(IUidRendererState rendererState, DeviceContext deviceContext, UidLayoutContext layoutContext, MenuLayoutViewModelBase parentViewModel, MenuReferenceT menuReference)
            : base(rendererState, deviceContext, layoutContext, parentViewModel, menuReference)
        {
            this._RendererState = rendererState;
            this.IsEmbedded = true;
            this.Rows = new ReadOnlyObservableCollection<IViewModelBase>(this._Rows);
            this.InitializeUsage(succeeded => { });
        }

        public ReadOnlyObservableCollection<IViewModelBase> Rows { get; }

        public bool IsReadOnly { get; }

        public bool IsTransposed { get; }

        public bool IsEmbedded { get; }

        internal override void Update(object updatedLayout)
        {
            base.Update(updatedLayout);
            if (updatedLayout is MenuT menu)
            {
                this.CreateRows(menu);
            }
        }

        /// <summary>
        /// Makes a row per parameter or record of the table; parameters of existing rows take the new values.
        /// </summary>
        private void CreateRows(MenuT menu)
        {
            if (this._Rows == null)
            {
                return;
            }

            object[] items = menu.ItemList ?? new object[0];
            if (this._Rows.Count == items.Length)
            {
                for (int i = 0; i < items.Length; i++)
                {
                    (this._Rows[i] as ViewModelBase)?.Update(items[i]);
                }

                return;
            }

            foreach (IViewModelBase row in this._Rows.ToList())
            {
                this.DisposeObject(row);
            }

            this._Rows.Clear();
            foreach (object item in items)
            {
                if (item is ParameterT parameter)
                {
                    this._Rows.Add(ParameterViewModelBase.CreateParameterViewModel(this._RendererState, this.DeviceContext, parameter, this, false));
                }
                else if (item is MenuReferenceT record)
                {
                    this._Rows.Add(new InLayoutMenuViewModel(this._RendererState, this.DeviceContext, this, this.LayoutContext, record));
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            foreach (IViewModelBase row in this._Rows.ToList())
            {
                this.DisposeObject(row);
            }

            this.UninitializeUsage(() => { });
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// A single layout item (a table, a parameter in a menu) shown in a window of its own when selected; a text item of a layout is shown in place.
    /// </summary>
    internal sealed class SingleLayoutItemViewModel : ViewModelBase, IMenuItemViewModel, ISingleLayoutItemWindowViewModel, ITextViewModel
    {
        private readonly IUidRendererState _RendererState;
        private readonly MenuLayoutViewModelBase _Parent;
        private DisplayOptions _DisplayOptions;

        internal SingleLayoutItemViewModel(IUidRendererState rendererState, MenuLayoutViewModelBase parent, object layoutItem, bool displayAsModal)
            : base(rendererState)
        {
            this._RendererState = rendererState;
            this._Parent = parent;
            this.LayoutItem = layoutItem;
            this.DisplayAsModal = displayAsModal;
            this.ItemSelectedCommand = new DelegateCommand(parameter => this.ItemSelected());
            this.Update(layoutItem);
            if (layoutItem is string text)
            {
                this.Label = text;
            }
        }

        public object LayoutItem { get; }

        public bool DisplayAsModal { get; }

        public MenuItemKind MenuItemKind => this.DisplayAsModal ? MenuItemKind.Dialog : MenuItemKind.Window;

        public ICommand ItemSelectedCommand { get; }

        public DisplayOptions DisplayOptions
        {
            get => this._DisplayOptions;
            set
            {
                this._DisplayOptions = value;
                this.OnPropertyChanged("DisplayOptions");
            }
        }

        public void InitializeUsage(Action<bool> continuation) => continuation(true);

        public void UninitializeUsage(Action continuation) => continuation();

        public void ItemSelected() => this._RendererState.OpenSingleLayoutItemWindow(this, this._Parent.DeviceContext, this._Parent);
    }

    /// <summary>
    /// A UIP named in a menu; selecting it asks the host to open it.
    /// </summary>
    internal sealed class PlugInMenuItemViewModel : ViewModelBase, IMenuItemViewModel, IPluginViewModel
    {
        private readonly IUidRendererState _RendererState;
        private readonly PluginT _Plugin;
        private DisplayOptions _DisplayOptions;

        internal PlugInMenuItemViewModel(IUidRendererState rendererState, PluginT plugin)
            : base(rendererState)
        {
            this._RendererState = rendererState;
            this._Plugin = plugin;
            this.ItemSelectedCommand = new DelegateCommand(parameter => this.ItemSelected());
            this.Update(plugin);
        }

        public MenuItemKind MenuItemKind => MenuItemKind.Action;

        public ICommand ItemSelectedCommand { get; }

        public DisplayOptions DisplayOptions
        {
            get => this._DisplayOptions;
            set
            {
                this._DisplayOptions = value;
                this.OnPropertyChanged("DisplayOptions");
            }
        }

        public void InitializeUsage(Action<bool> continuation) => continuation(true);

        public void UninitializeUsage(Action continuation) => continuation();

        public void ItemSelected() => this._RendererState.DeviceInstanceUiManager.ClientSite.OpenPlugin(this._Plugin, this._RendererState.Context);
    }
}
