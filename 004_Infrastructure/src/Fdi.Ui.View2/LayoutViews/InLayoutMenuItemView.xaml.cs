using System.Windows.Controls;
using Fdi.Ui.ViewModel;

namespace Fdi.Ui.View.LayoutViews
{
  /// <summary>
  /// Interaction logic for InLayoutMenuItemView.xaml: an item of a menu inside a layout (an action, a plug-in,
  /// a layout item opened in a window); pressing it selects the item.
  /// </summary>
  public partial class InLayoutMenuItemView : Button
  {
    public InLayoutMenuItemView(IMenuItemViewModel viewModel)
    {
      InitializeComponent();
      // The XAML bindings of the button resolve against the item view model.
      DataContext = viewModel;
    }
  }
}
