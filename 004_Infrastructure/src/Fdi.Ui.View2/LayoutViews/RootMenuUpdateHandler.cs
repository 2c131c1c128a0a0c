/*
 * Runs the same layout update steps as the panel handler, but on the items of an ItemsControl such
 * as the menu tree, with menu item view models that the root menu view model creates.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Fdi.Ui.ViewModel;

namespace Fdi.Ui.View.LayoutViews
{
  /// <summary>
  /// Renders the items of a root menu (or of one of its sub menus) as items of the menu tree.
  /// </summary>
  public class RootMenuUpdateHandler : LayoutUpdateHandlerBase
  {
    private readonly ItemsControl _itemsControl;
    private readonly IRootMenuViewModel _viewModel;

    public RootMenuUpdateHandler(ItemsControl itemsControl, IRootMenuViewModel viewModel, IEnumerable<RenderedItem> renderedItems)
      : base(viewModel.CurrentLayout, renderedItems)
    {
      _itemsControl = itemsControl;
      _viewModel = viewModel;
    }

    protected override void CreateChildViewModelAndView(object layoutItem, out IViewModelBase viewModel, out UIElement view)
    {
      IMenuItemViewModel menuItemViewModel;
      // The root menu view model yields an IMenuItemViewModel, so it goes into a typed local
      // before it is assigned to the base's out parameter.
      _viewModel.CreateChildViewModelAndView(layoutItem, out menuItemViewModel, out view);
      viewModel = menuItemViewModel;
    }

    protected override void InsertView(int index, UIElement view)
    {
      _itemsControl.Items.Insert(index, view);
    }

    protected override void RemoveChild(RenderedItem renderedItem)
    {
      if (renderedItem.View != null)
        _itemsControl.Items.Remove(renderedItem.View);
      // Unlike the panel handler, this disposes the removed view model instead of handing it back
      // to a parent view model.
      renderedItem.ViewModel.Dispose();
    }
  }
}
