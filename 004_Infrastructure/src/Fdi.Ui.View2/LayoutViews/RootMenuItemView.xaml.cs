/*
 * Shows one menu view model as a tree-view item header and picks the header template from the root
 * menu's MenuItemKind. Only when the view model also implements IRootMenuViewModel does the item
 * subscribe to layout updates and property changes and bind its Visibility. Otherwise it only ever
 * shows the action template. On each submenu layout update, the items rendered last time go to
 * RootMenuUpdateHandler, and the item keeps what it returns, so each update builds on the previous
 * result. Selecting the item calls the view model's ItemSelected.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using Fdi.Ui.ViewModel;

namespace Fdi.Ui.View.LayoutViews
{
  /// <summary>
  /// Interaction logic for RootMenuItemView.xaml
  /// </summary>
  public partial class RootMenuItemView : TreeViewItem
  {
    public static readonly DependencyProperty OpenInNewWindowIconImageSourceProperty =
      DependencyProperty.Register("OpenInNewWindowIconImageSource", typeof(ImageSource), typeof(RootMenuItemView), new UIPropertyMetadata(null));

    public ImageSource OpenInNewWindowIconImageSource
    {
      get { return (ImageSource)GetValue(OpenInNewWindowIconImageSourceProperty); }
      set { SetValue(OpenInNewWindowIconImageSourceProperty, value); }
    }

    private readonly IMenuItemViewModel _viewModel;

    private readonly IRootMenuViewModel _rootMenuViewModel;
    private IEnumerable<LayoutUpdateHandlerBase.RenderedItem> _renderedItems;

    public RootMenuItemView(IMenuItemViewModel viewModel)
    {
      // Styles keyed on a type apply only to that exact type, so the TreeViewItem style is
      // referenced explicitly to keep the theme look on this subclass.
      SetResourceReference(StyleProperty, typeof(TreeViewItem));

      _viewModel = viewModel;
      _rootMenuViewModel = viewModel as IRootMenuViewModel;
      if (_rootMenuViewModel != null)
      {
        _rootMenuViewModel.LayoutUpdated +=
          (sender, args) =>
          {
            ProcessLayoutUpdate();
          };

        _rootMenuViewModel.PropertyChanged += OnViewModelPropertyChanged;

        // An empty array means the first submenu update starts with no previously rendered items.
        _renderedItems = new LayoutUpdateHandlerBase.RenderedItem[0];

        SetBinding(VisibilityProperty, "Visibility");
      }

      InitializeComponent();
      this.Header = _viewModel;
      DataContext = this.Header;

      // This runs after InitializeComponent so that resources declared in the XAML are reachable
      // through FindResource.
      HeaderTemplate = SelectTemplate();
    }

    private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs args)
    {
      if (args.PropertyName == "MenuItemKind")
      {
        HeaderTemplate = SelectTemplate();
      }
    }

    private DataTemplate SelectTemplate()
    {
      if (_rootMenuViewModel != null)
      {
        // A floating window uses the window template, a submenu uses the menu template, and a
        // non-focusable item uses its own template; any other kind, or a view model that is not a
        // root menu, falls back to the action template.
        if (_rootMenuViewModel.MenuItemKind == MenuItemKind.FloatingWindow)
        {
          return FindResource("DataTemplateForSubMenusOfStyleWindow") as DataTemplate;
        }
        if (_rootMenuViewModel.MenuItemKind == MenuItemKind.SubMenu)
        {
          return FindResource("DataTemplateForSubMenusOfStyleMenu") as DataTemplate;
        }
        if (_rootMenuViewModel.MenuItemKind == MenuItemKind.NonFocusableMenuItem)
        {
          return FindResource("DataTemplateForNonFocusableMenuItems") as DataTemplate;
        }
      }
      return FindResource("DataTemplateForActionTreeViewItem") as DataTemplate;
    }

    private void ProcessLayoutUpdate()
    {
      // Without a current layout, the existing children are left as they are.
      if (_rootMenuViewModel.CurrentLayout == null)
      {
        return;
      }

      if (_rootMenuViewModel.MenuItemKind == MenuItemKind.SubMenu)
      {
        var handler = new RootMenuUpdateHandler(this, _rootMenuViewModel, _renderedItems);
        _renderedItems = handler.Execute();
        return;
      }
      // Any kind other than SubMenu drops all children and resets the rendered list, so a later
      // switch back to SubMenu rebuilds from nothing.
      Items.Clear();
      _renderedItems = new LayoutUpdateHandlerBase.RenderedItem[0];
    }

    protected override void OnSelected(RoutedEventArgs e)
    {
      _viewModel.ItemSelected();
    }
  }
}
