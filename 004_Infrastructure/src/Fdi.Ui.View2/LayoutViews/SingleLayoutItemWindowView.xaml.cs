using System.Windows.Controls;
using System.Windows.Markup;
using Fdi.Ui.ViewModel;

namespace Fdi.Ui.View.LayoutViews
{
  /// <summary>
  /// Interaction logic for SingleLayoutItemWindowView.xaml: a single layout item shown in a window of its own.
  /// </summary>
  public partial class SingleLayoutItemWindowView : UserControl
  {
    public SingleLayoutItemWindowView(ISingleLayoutItemWindowViewModel viewModel)
    {
      // Language is set before the XAML is loaded, so its elements inherit the view model's
      // culture.
      SetValue(LanguageProperty, XmlLanguage.GetLanguage(((ViewModelBase)viewModel).CurrentCulture.Name));

      InitializeComponent();
      DataContext = viewModel;
    }
  }
}
