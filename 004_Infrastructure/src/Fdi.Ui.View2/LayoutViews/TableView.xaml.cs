using System.Windows.Controls;
using System.Windows.Markup;
using Fdi.Ui.ViewModel;

namespace Fdi.Ui.View.LayoutViews
{
  /// <summary>
  /// Interaction logic for TableView.xaml: a menu of table style, a row per parameter or record.
  /// </summary>
  public partial class TableView : UserControl
  {
    public TableView(ITableViewModel viewModel)
    {
      var viewModelBase = (ViewModelBase)viewModel;
      SetValue(LanguageProperty, XmlLanguage.GetLanguage(viewModelBase.CurrentCulture.Name));

      InitializeComponent();
      DataContext = viewModel;

      // The headers are set after InitializeComponent because the columns exist only once the XAML
      // is loaded.
      LabelColumn.Header = viewModelBase.LocalizedResources["RES_TABLE_HEADER_LABEL"];
      ValueColumn.Header = viewModelBase.LocalizedResources["RES_TABLE_HEADER_VALUE"];
      UnitsColumn.Header = viewModelBase.LocalizedResources["RES_TABLE_HEADER_UNITS"];
    }
  }
}
