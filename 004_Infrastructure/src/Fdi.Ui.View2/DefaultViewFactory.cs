using System.Collections;
using System.Globalization;
using System.Resources;
using System.Windows;
using Fdi.Ui.View.Charts;
using Fdi.Ui.View.ContentViews;
using Fdi.Ui.View.LayoutViews;
using Fdi.Ui.View.PendingAction;
using Fdi.Ui.ViewModel;

namespace Fdi.Ui.View
{
  /// <summary>
  /// The default views of the UI engine. ViewsFactory.GetDefaultViewFactory loads this assembly and creates this factory.
  /// </summary>
  public class DefaultViewFactory : ViewsFactory
  {
    #region Public Methods

    /// <summary>
    /// Fills the localized resources with the strings of the culture: the Russian ones, or the default ones for any other culture.
    /// </summary>
    public override void SetLocalizedResources(LocalizedResources localizesResources, CultureInfo currentCulture)
    {
      // The manager is already chosen by language, so its neutral set is read. The two true flags
      // load the set if needed and fall back to parent cultures.
      var resourceSet = GetResourceManager(currentCulture).GetResourceSet(CultureInfo.InvariantCulture, true, true);
      foreach (DictionaryEntry entry in resourceSet)
      {
        // Assigning through the indexer replaces any entry already held under the same key.
        localizesResources[entry.Key] = entry.Value;
      }

      // The input requests show a type mismatch under the engine's key.
      localizesResources[ResourceKey.StatusText_Bad_TypeMismatchKey] = resourceSet.GetString("RES_FDISTATUSCODE_BAD_TYPEMISMATCH");
    }

    public override FrameworkElement CreateRootMenuView(IRootMenuViewModel viewModel)
    {
      return new RootMenuView(viewModel);
    }

    public override FrameworkElement CreateRootMenuItemView(IMenuItemViewModel viewModel)
    {
      return new RootMenuItemView(viewModel);
    }

    public override FrameworkElement CreateUidLayoutView(IMenuLayoutViewModel viewModel)
    {
      return new LayoutView(viewModel);
    }

    public override FrameworkElement CreateInLayoutMenuView(IInLayoutMenuViewModel viewModel)
    {
      return new InLayoutMenuView(viewModel);
    }

    /// <summary>
    /// Creates the view of an item of a menu inside a layout; an item that is a menu itself gets a menu view.
    /// </summary>
    public override FrameworkElement CreateInLayoutMenuItemView(IMenuItemViewModel viewModel)
    {
      // This check must come before the plain item view. A nested menu is also a menu item and
      // would otherwise get an item view.
      var inLayoutMenuViewModel = viewModel as IInLayoutMenuViewModel;
      if (inLayoutMenuViewModel != null)
      {
        return new InLayoutMenuView(inLayoutMenuViewModel);
      }

      return new InLayoutMenuItemView(viewModel);
    }

    public override FrameworkElement CreateUidPluginView(IPluginViewModel viewModel)
    {
      return new PluginView(viewModel);
    }

    public override FrameworkElement CreateUidTextView(ITextViewModel viewModel)
    {
      return new TextView(viewModel);
    }

    public override FrameworkElement CreateUidGroupView(IMenuLayoutViewModel viewModel)
    {
      return new GroupView(viewModel);
    }

    /// <summary>
    /// Creates a gauge for a chart of gauge type, an axis chart for the others; both read their texts for the chart's culture.
    /// </summary>
    public override FrameworkElement CreateUidChartView(IChartViewModel viewModel)
    {
      // Only the gauge type gets a gauge. Every other chart type gets the axis chart.
      if (viewModel.Type == ChartTypeT.Gauge)
      {
        return new GaugeControlView(viewModel, GetResourceManager(viewModel.CurrentCulture));
      }

      return new AxisLineChart(viewModel, GetResourceManager(viewModel.CurrentCulture));
    }

    public override FrameworkElement CreateUidGraphView(IGraphViewModel viewModel)
    {
      return new GraphView(viewModel);
    }

    public override FrameworkElement CreateUidParameterView(IParameterViewModelBase viewModel)
    {
      return new ParameterView(viewModel);
    }

    public override FrameworkElement CreateUidTableView(ITableViewModel viewModel)
    {
      return new TableView(viewModel);
    }

    public override FrameworkElement CreatePendingActionView(IPendingActionViewModel viewModel)
    {
      return new PendingActionView(viewModel);
    }

    public override FrameworkElement CreateSingleLayoutItemWindowView(ISingleLayoutItemWindowViewModel viewModel)
    {
      return new SingleLayoutItemWindowView(viewModel);
    }

    #endregion Public Methods

    /// <summary>
    /// The strings of the views for a culture: the Russian ones, or the default ones.
    /// </summary>
    internal static ResourceManager GetResourceManager(CultureInfo culture)
    {
      // Any culture with language "ru" (ru-RU, ru-UA, ...) gets the Russian strings. Every other
      // culture gets the default resources.
      return culture.TwoLetterISOLanguageName == "ru" ? Resources.Resources_RU.ResourceManager : Properties.Resources.ResourceManager;
    }
  }
}
