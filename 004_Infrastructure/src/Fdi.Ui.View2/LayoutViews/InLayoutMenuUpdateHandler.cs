/*
 * Adapts LayoutUpdateHandlerBase to a menu shown inside a layout: the base's Execute decides which
 * items to keep, add or drop, and this class places their views in the panel and lets the menu's
 * view model create and release the child view models.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Fdi.Ui.ViewModel;

namespace Fdi.Ui.View.LayoutViews
{
  /// <summary>
  /// Renders the items of a menu shown inside a layout into a panel.
  /// </summary>
  public class InLayoutMenuUpdateHandler : LayoutUpdateHandlerBase
  {
    private readonly Panel _panel;
    private readonly IInLayoutMenuViewModel _viewModel;

    public InLayoutMenuUpdateHandler(Panel panel, IInLayoutMenuViewModel viewModel, IEnumerable<RenderedItem> renderedItems)
      : base(viewModel.CurrentLayout, renderedItems)
    {
      _panel = panel;
      _viewModel = viewModel;
    }

    protected override void CreateChildViewModelAndView(object layoutItem, out IViewModelBase viewModel, out UIElement view)
    {
      IMenuItemViewModel menuItemViewModel;
      // The menu creates menu item view models; the out value is widened to the base's type.
      _viewModel.CreateChildViewModelAndView(layoutItem, out menuItemViewModel, out view);
      viewModel = menuItemViewModel;
    }

    protected override void InsertView(int index, UIElement view)
    {
      _panel.Children.Insert(index, view);
    }

    protected override void RemoveChild(RenderedItem renderedItem)
    {
      // Items rendered without a view have only their view model to release.
      if (renderedItem.View != null)
        _panel.Children.Remove(renderedItem.View);
      _viewModel.RemoveChildViewModel((IMenuItemViewModel)renderedItem.ViewModel);
    }
  }
}
