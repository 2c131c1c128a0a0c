/*
 * Shows a root menu as a tree view whose items follow the view model's current layout. At
 * construction and on each LayoutUpdated event, a RootMenuUpdateHandler runs on the tree itself,
 * and the items it returns are kept for the next update.
 */
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Markup;
using Fdi.Ui.ViewModel;

namespace Fdi.Ui.View.LayoutViews
{
  /// <summary>
  /// Interaction logic for RootMenuView.xaml: the menu tree of a root menu, one RootMenuItemView per item.
  /// </summary>
  public partial class RootMenuView : TreeView
  {
    private readonly IRootMenuViewModel _viewModel;
    private IEnumerable<LayoutUpdateHandlerBase.RenderedItem> _renderedItems = new LayoutUpdateHandlerBase.RenderedItem[0];

    public RootMenuView(IRootMenuViewModel viewModel)
    {
      _viewModel = viewModel;
      SetValue(LanguageProperty, XmlLanguage.GetLanguage(((ViewModelBase)viewModel).CurrentCulture.Name));

      InitializeComponent();
      DataContext = viewModel;

      viewModel.LayoutUpdated += (sender, args) => ProcessLayoutUpdate();
      // Renders a layout that exists before the first event.
      ProcessLayoutUpdate();
    }

    private void ProcessLayoutUpdate()
    {
      // Without a layout, no handler runs and the items shown before stay.
      if (_viewModel.CurrentLayout == null)
        return;

      _renderedItems = new RootMenuUpdateHandler(this, _viewModel, _renderedItems).Execute();
    }
  }
}
