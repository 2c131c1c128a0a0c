using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Fdi.Ui.ViewModel;
using Fdi.Ui.ViewModel.Content;

namespace Fdi.Ui.View.ContentViews
{
  /// <summary>
  /// Interaction logic for ParameterView.xaml: label, value and unit of a parameter; the value entered
  /// (a text, or an item of an enumeration) is written through the view model.
  /// </summary>
  public partial class ParameterView : UserControl
  {
    public ParameterView(IParameterViewModelBase viewModel)
    {
      InitializeComponent();
      DataContext = viewModel;

      // Only a ParameterViewModelBase exposes enumeration items. Any other view model, or one
      // without items, keeps the text box.
      var parameterViewModel = viewModel as ParameterViewModelBase;
      if (parameterViewModel != null && parameterViewModel.EnumerationItems != null)
      {
        ValueTextBox.Visibility = Visibility.Collapsed;
        ValueComboBox.Visibility = Visibility.Visible;
        // A read-only parameter still shows its item in the combo box, but the item cannot be
        // changed.
        ValueComboBox.IsEnabled = !parameterViewModel.IsReadOnly;
      }
    }

    private void ValueTextBox_KeyDown(object sender, KeyEventArgs e)
    {
      // Enter writes the typed text to the view model at once, without waiting for the binding's
      // own update.
      if (e.Key == Key.Enter)
        ValueTextBox.GetBindingExpression(TextBox.TextProperty).UpdateSource();
    }
  }
}
