using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Markup;
using Fdi.Ui.ViewModel;

namespace Fdi.Ui.View.LayoutViews
{
  /// <summary>
  /// Interaction logic for LayoutView.xaml: a menu shown as a layout (display, window, dialog), its items one below the other.
  /// </summary>
  public partial class LayoutView : UserControl
  {
    private readonly IMenuLayoutViewModel _viewModel;
    private IEnumerable<LayoutUpdateHandlerBase.RenderedItem> _renderedItems = new LayoutUpdateHandlerBase.RenderedItem[0];

    public LayoutView(IMenuLayoutViewModel viewModel)
    {
      _viewModel = viewModel;
      // Language is set before the XAML is loaded, so its elements inherit the view model's
      // culture.
      SetValue(LanguageProperty, XmlLanguage.GetLanguage(((ViewModelBase)viewModel).CurrentCulture.Name));

      InitializeComponent();
      DataContext = viewModel;

      viewModel.LayoutUpdated += (sender, args) => ProcessLayoutUpdate();
    }

    private void ProcessLayoutUpdate()
    {
      // Until a layout is present nothing is rendered, and earlier views stay.
      if (_viewModel.CurrentLayout == null)
        return;

      _renderedItems = new MenuLayoutUpdateHandler(LayoutItemsPanel, _viewModel, _renderedItems).Execute();
    }
  }
}
