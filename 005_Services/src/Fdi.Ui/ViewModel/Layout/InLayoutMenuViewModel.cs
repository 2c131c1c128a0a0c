/*
 * Represents a menu placed inside a layout, either drawn inline with its own child items or shown
 * as a link that opens a window or dialog. When such a menu sits inside another in-layout menu,
 * UpdateMenu derives MenuItemKind from the rendering option and style. Any kind other than Menu
 * disposes and drops the inline children. Children are created one at a time through
 * CreateChildViewModelAndView. Menu references there become nested in-layout menus, or single-item
 * links for table styles. Actions, plug-ins and strings become their own item models. Selecting a
 * Window or Dialog kind opens a details window on this menu's reference.
 */
namespace Fdi.Ui.ViewModel.Layout
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Windows;
	using System.Windows.Input;

	using Fdi.Ui.Common;
	using Fdi.Ui.DataModel;
	using Fdi.Ui.Presentation;
	using uFDI.Infrastructure.DeviceAccess;
	using System.Collections.ObjectModel;

	internal sealed class InLayoutMenuViewModel : MenuLayoutViewModelBase, IInLayoutMenuViewModel
	{
		private readonly IUidRendererState _rendererState;

		private ObservableCollection<IMenuItemViewModel> _childMenuViewModels;
		
		private ReadOnlyObservableCollection<IMenuItemViewModel> _childMenuViewModelsReadonly;

		private MenuItemKind _menuItemKind;

		private DisplayOptions _displayOptions;

		internal InLayoutMenuViewModel(IUidRendererState rendererState, DeviceContext deviceContext, MenuLayoutViewModelBase parentViewModel, UidLayoutContext layoutContext, MenuReferenceT menuReference)
			: base(rendererState, deviceContext, parentViewModel, layoutContext, menuReference, true)
		{
			_rendererState = rendererState;
			ItemSelectedCommand = new DelegateCommand(parameter => ItemSelected());
			
			// The child collections are created lazily when the first supported child arrives, so
			// Children stays null for empty menus.
			_childMenuViewModelsReadonly = null;
			_childMenuViewModels = null;

			// By default, a 'menu in layout' will simply display its content.
			_menuItemKind = MenuItemKind.Menu;
		}

		protected override void Dispose(bool disposing)
		{
			// This menu owns its child view models and disposes each of them before the base
			// releases its subscription and device reference.
			if (_childMenuViewModels != null)
			{
				foreach (var childViewModel in _childMenuViewModels)
					DisposeObject(childViewModel);
			}
			base.Dispose(disposing);
		}

		internal override void Update(object updatedLayout)
		{
			var menu = updatedLayout as MenuT;
			if (menu != null)
				UpdateMenu(menu);
			base.Update(updatedLayout);
		}

		private void UpdateMenu(MenuT menu)
		{
			// Only a menu nested in another InLayoutMenuViewModel chooses its kind; otherwise the
			// kind stays as it is, Menu by default.
			if (!(Parent is InLayoutMenuViewModel))
				return;

			// A null style stands for "no style specified" when the rendering option is worked
			// out.
			var menuStyle = menu.StyleSpecified ? (MenuStyleT?)menu.Style : null;
			var renderingOption = GetChildMenuRenderingOption(MenuStyleT.Menu, menuStyle);

			if (renderingOption == RenderingOption.Allowed)
			{
				// We have a tested and exposed menuStyle so not really necessary to test again...
				// (Designed to be able to use the same code as in Pull display)...
				MenuItemKind = GetMenuItemKind(menuStyle.Value);
			}
			else if (renderingOption == RenderingOption.Default ||
			         renderingOption == RenderingOption.DefaultWhenParentInWindowElseLinkToDisplayOnModelessWindow)
			{
				// The default style depends on whether any item is a parameter; an absent item
				// list counts as having none.
				var hasParameter = menu.ItemList != null && menu.ItemList.Any(item => item is ParameterT);
				var defaultStyle = GetDefaultChildMenuStyle(MenuStyleT.Menu, hasParameter);
				MenuItemKind = GetMenuItemKind(defaultStyle);
			}
			else if (renderingOption == RenderingOption.LinkToDisplayOnModalWindow)
			{
				MenuItemKind = MenuItemKind.Dialog;
			}
			else if (renderingOption == RenderingOption.LinkToDisplayOnModelessWindow)
			{
				// Inside a modal layout context a modeless link is shown as a Dialog instead of a
				// Window.
				MenuItemKind = LayoutContext.IsModal ? MenuItemKind.Dialog : MenuItemKind.Window;
			}

			// The menu is rendered as a link
			if (MenuItemKind != MenuItemKind.Menu)
			{
				// A link shows no inline content, so existing children are disposed and Children
				// is cleared; a later CreateChildViewModelAndView would build a new collection.
				if (_childMenuViewModels != null)
				{
					foreach (var childViewModel in _childMenuViewModels)
						DisposeObject(childViewModel);
					_childMenuViewModels = null;
					Children = null;
				}
			}
		}

		/// <summary>
		/// For example, Window in a modal context gives Dialog; Window elsewhere gives Window;
		/// Dialog, EditDisplay and every other style give Dialog.
		/// </summary>
		private MenuItemKind GetMenuItemKind(MenuStyleT menuStyle)
		{
			switch (menuStyle)
			{
				case MenuStyleT.Menu:
					return MenuItemKind.Menu;
				case MenuStyleT.Window:
					return LayoutContext.IsModal ? MenuItemKind.Dialog : MenuItemKind.Window;
				case MenuStyleT.Dialog:
				case MenuStyleT.EditDisplay:
					return MenuItemKind.Dialog;
				default:
					return MenuItemKind.Dialog;
			}
		}

		public MenuItemKind MenuItemKind
		{
			get { return _menuItemKind; }
			private set
			{
				// Setting the same kind again raises no notification.
				if (_menuItemKind == value)
					return;
				_menuItemKind = value;
				OnPropertyChanged("MenuItemKind");
			}
		}
		
		public DisplayOptions DisplayOptions
		{
			get { return _displayOptions; }
			set
			{
				// Throws unless called on the thread that owns this view model.
				OwnerThread.VerifyAccess();
				_displayOptions = value;
				OnPropertyChanged("DisplayOptions");
			}
		}
		
		public ReadOnlyObservableCollection<IMenuItemViewModel> Children
		{
			get { return _childMenuViewModelsReadonly; }
			private set
			{
				if (_childMenuViewModelsReadonly == value)
					return;
				_childMenuViewModelsReadonly = value;
				OnPropertyChanged("Children");
			}
		}

		/// <summary>
		/// Create as view corresponding to an item of the view.
		/// </summary>
		/// <param name="newLayoutItem">The item to represent.</param>
		/// <param name="viewModel">The view model of the item.</param>
		/// <param name="view">The view of the item. The data context of the view is the view model.</param>
		public void CreateChildViewModelAndView(object newLayoutItem, out IMenuItemViewModel viewModel, out UIElement view)
		{
			// Unsupported items return a null model and view without creating the child
			// collection.
			viewModel = CreateMenuItemViewModelForLayoutItem(newLayoutItem);
			if (viewModel == null)
			{
				view = null;
				return;
			}
			// Children is assigned once, when the first model arrives, and that assignment raises
			// its change notification; later additions show through the wrapped collection.
			if (_childMenuViewModels == null)
			{
				_childMenuViewModels = new ObservableCollection<IMenuItemViewModel>();
				Children = new ReadOnlyObservableCollection<IMenuItemViewModel>(_childMenuViewModels);
			}
			_childMenuViewModels.Add(viewModel);

			// The view is created only after the model has joined the collection, with the model
			// as its data context.
			view = _rendererState.ViewFactory.CreateInLayoutMenuItemView(viewModel);
		}

		private IMenuItemViewModel CreateMenuItemViewModelForLayoutItem(object menuItem)
		{
			// Menu references are tried before content types; an item matching neither yields
			// null.
			var menuReference = menuItem as MenuReferenceT;
			if (menuReference != null)
				return CreateMenuViewModel(menuReference);

			var contentType = GetContentType(menuItem);
			if (contentType != null)
				return CreateContentViewModel(menuItem, contentType.Value);

			return null;
		}

		/// <summary>
		/// Create the view model of a layout item that is a menu reference.
		/// </summary>
		/// <remarks>
		/// A method item within a menu does not exist in the layout.
		/// </remarks>
		/// <param name="menuReference">The menu reference of which to create the view model.</param>
		/// <returns>The view model of the layout item.</returns>
		private IMenuItemViewModel CreateMenuViewModel(MenuReferenceT menuReference)
		{
			var menuStyle = menuReference.StyleSpecified ? (MenuStyleT?)menuReference.Style : null;
			var renderingOption = GetChildMenuRenderingOption(MenuStyleT.Menu, menuStyle);

			// A None rendering option drops the reference entirely.
			if (renderingOption == RenderingOption.None)
				return null;

			if (menuStyle == MenuStyleT.Table)
			{
				if (renderingOption == RenderingOption.LinkToDisplayOnModalWindow ||
				    renderingOption == RenderingOption.LinkToDisplayOnModelessWindow)
				{
					// Modal if either the context or the option demands it, e.g.
					// LinkToDisplayOnModelessWindow inside a modal context gives true.
					var displayAsModal = LayoutContext.IsModal || renderingOption == RenderingOption.LinkToDisplayOnModalWindow;
					return new SingleLayoutItemViewModel(_rendererState, this, menuReference, displayAsModal);
				}
			}
			// Every other reference becomes a nested in-layout menu, which subscribes to its own
			// layout through the base constructor.
			return new InLayoutMenuViewModel(_rendererState, DeviceContext, this, LayoutContext, menuReference);
		}

		private IMenuItemViewModel CreateContentViewModel(object menuItem, ContentType contentType)
		{
			var renderingOption = GetContentRenderingOption(MenuStyleT.Menu, contentType);

			// With Allowed the model is chosen by item type, and strings open modally;
			// LinkToDisplayOnModalWindow wraps any item as a modal link; every other option yields
			// null.
			switch (renderingOption)
			{
				case RenderingOption.Allowed:
					var action = menuItem as ActionT;
					if (action != null)
						return new ActionMenuItemViewModel(_rendererState, DeviceContext, this, action);
					var plugin = menuItem as PluginT;
					if (plugin != null)
						return new PlugInMenuItemViewModel(_rendererState, plugin);
					if (menuItem is string)
						return new SingleLayoutItemViewModel(_rendererState, this, menuItem, true);
					return null;
				case RenderingOption.LinkToDisplayOnModalWindow:
					return new SingleLayoutItemViewModel(_rendererState, this, menuItem, true);
				case RenderingOption.None:
					return null;
				default:
					return null;
			}
		}
		
		public void RemoveChildViewModel(IMenuItemViewModel viewModel)
		{
			// Only a model actually removed from the collection is disposed.
			if (_childMenuViewModels.Remove(viewModel))
				DisposeObject(viewModel);
		}
		
		/// <summary>
		/// The explicit implementations expose the base class's protected usage methods through
		/// IMenuItemViewModel.
		/// </summary>
		void IMenuItemViewModel.InitializeUsage(Action<bool> continuation)
		{
			InitializeUsage(continuation);
		}

		void IMenuItemViewModel.UninitializeUsage(Action continuation)
		{
			UninitializeUsage(continuation);
		}

		public void ItemSelected()
		{
			// A Menu kind shows its content inline, so selection does nothing; Window opens
			// modeless (false), Dialog opens modal (true).
			switch (_menuItemKind)
			{
				case MenuItemKind.Window:
					_rendererState.OpenDetailsWindow(DeviceContext, this, MenuReference, false);
					break;
				case MenuItemKind.Dialog:
					_rendererState.OpenDetailsWindow(DeviceContext, this, MenuReference, true);
					break;
			}
		}

		public ICommand ItemSelectedCommand { get; }
	}
}
