using System.Collections.Generic;
using System.Windows.Controls;
using Fdi.Ui.ViewModel;

namespace Fdi.Ui.View.LayoutViews
{
  /// <summary>
  /// Interaction logic for GroupView.xaml: a menu of group style inside a layout, its items in a group box.
  /// </summary>
  public partial class GroupView : GroupBox
  {
    private readonly IMenuLayoutViewModel _viewModel;
    private IEnumerable<LayoutUpdateHandlerBase.RenderedItem> _renderedItems = new LayoutUpdateHandlerBase.RenderedItem[0];

    public GroupView(IMenuLayoutViewModel viewModel)
    {
      _viewModel = viewModel;

      InitializeComponent();
      DataContext = viewModel;

      // Each update is rendered against the previous result, so items still in the layout keep
      // their views.
      viewModel.LayoutUpdated += (sender, args) => ProcessLayoutUpdate();

      // The group's layout is shown once its init actions have run.
      ((IMenuItemViewModel)viewModel).InitializeUsage(succeeded => { });
    }

    private void ProcessLayoutUpdate()
    {
      // Until a layout is present nothing is rendered, and earlier views stay as they are.
      if (_viewModel.CurrentLayout == null)
        return;

      _renderedItems = new MenuLayoutUpdateHandler(LayoutItemsPanel, _viewModel, _renderedItems).Execute();
    }
  }
}
