using System.Windows.Controls;
using Fdi.Ui.ViewModel;

namespace Fdi.Ui.View.ContentViews
{
  /// <summary>
  /// Interaction logic for TextView.xaml: a text item of a layout.
  /// </summary>
  public partial class TextView : TextBlock
  {
    public TextView(ITextViewModel viewModel)
    {
      InitializeComponent();
      // The XAML bindings resolve against this view model.
      DataContext = viewModel;
    }
  }
}
