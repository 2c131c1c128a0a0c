using System.Windows.Controls;
using Fdi.Ui.ViewModel;

namespace Fdi.Ui.View.ContentViews
{
  /// <summary>
  /// Interaction logic for PluginView.xaml: a UIP named in a layout; pressing it opens the UIP.
  /// </summary>
  public partial class PluginView : Button
  {
    public PluginView(IPluginViewModel viewModel)
    {
      InitializeComponent();
      // The XAML bindings resolve against this view model.
      DataContext = viewModel;
    }
  }
}
