using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Fdi.Ui.ViewModel;

namespace Fdi.Ui.View.LayoutViews
{
  /// <summary>
  /// Interaction logic for InLayoutMenuView.xaml: a menu inside a layout, shown with its items in place,
  /// or as a link that opens it in a window or dialog.
  /// </summary>
  public partial class InLayoutMenuView : UserControl
  {
    private readonly IInLayoutMenuViewModel _viewModel;
    private IEnumerable<LayoutUpdateHandlerBase.RenderedItem> _renderedItems = new LayoutUpdateHandlerBase.RenderedItem[0];

    public InLayoutMenuView(IInLayoutMenuViewModel viewModel)
    {
      _viewModel = viewModel;

      InitializeComponent();
      DataContext = viewModel;
      // Visibility is set before the first update, so the initial kind shows at once.
      ShowAsMenuOrLink();

      viewModel.LayoutUpdated += (sender, args) => ProcessLayoutUpdate();
      viewModel.PropertyChanged += OnViewModelPropertyChanged;
    }

    private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs args)
    {
      // Only a change of kind switches between group box and link. The items follow at the next
      // layout update.
      if (args.PropertyName == "MenuItemKind")
        ShowAsMenuOrLink();
    }

    private void ShowAsMenuOrLink()
    {
      var showItems = _viewModel.MenuItemKind == MenuItemKind.Menu;
      MenuGroupBox.Visibility = showItems ? Visibility.Visible : Visibility.Collapsed;
      LinkButton.Visibility = showItems ? Visibility.Collapsed : Visibility.Visible;
    }

    private void ProcessLayoutUpdate()
    {
      if (_viewModel.CurrentLayout == null)
        return;

      if (_viewModel.MenuItemKind == MenuItemKind.Menu)
      {
        _renderedItems = new InLayoutMenuUpdateHandler(LayoutItemsPanel, _viewModel, _renderedItems).Execute();
        return;
      }
      // A menu shown as a link has released its items.
      LayoutItemsPanel.Children.Clear();
      // The list is reset so that the next update as a menu creates every item anew, rather than
      // matching views already removed.
      _renderedItems = new LayoutUpdateHandlerBase.RenderedItem[0];
    }
  }
}
