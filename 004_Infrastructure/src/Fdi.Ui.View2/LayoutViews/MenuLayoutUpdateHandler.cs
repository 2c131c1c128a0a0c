/*
 * Adapts the layout update steps of LayoutUpdateHandlerBase to a WPF Panel. The menu layout view
 * model creates each child view model and view, views go into the panel's children at a given
 * index, and removed children are handed back to the view model. The base gets the current layout
 * and the items rendered last time.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Fdi.Ui.ViewModel;

namespace Fdi.Ui.View.LayoutViews
{
  /// <summary>
  /// Renders the items of a layout (display, window, dialog, group) into a panel.
  /// </summary>
  public class MenuLayoutUpdateHandler : LayoutUpdateHandlerBase
  {
    private readonly Panel _panel;
    private readonly IMenuLayoutViewModel _viewModel;

    public MenuLayoutUpdateHandler(Panel panel, IMenuLayoutViewModel viewModel, IEnumerable<RenderedItem> renderedItems)
      : base(viewModel.CurrentLayout, renderedItems)
    {
      _panel = panel;
      _viewModel = viewModel;
    }

    protected override void CreateChildViewModelAndView(object layoutItem, out IViewModelBase viewModel, out UIElement view)
    {
      _viewModel.CreateChildViewModelAndView(layoutItem, out viewModel, out view);
    }

    protected override void InsertView(int index, UIElement view)
    {
      _panel.Children.Insert(index, view);
    }

    protected override void RemoveChild(RenderedItem renderedItem)
    {
      // An item without a view still has its view model released.
      if (renderedItem.View != null)
        _panel.Children.Remove(renderedItem.View);
      _viewModel.RemoveChildViewModel(renderedItem.ViewModel);
    }
  }
}
