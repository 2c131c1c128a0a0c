/*
 * Builds WPF circular gauges from a chart view model. Visible sources that have parameters are
 * grouped by vertical axis, and each group gets a Grid panel holding a header and a
 * CircularGaugeControl, placed in GaugesPlaceHolder. Limit-type sources become colored band ranges
 * on their gauge; other sources become needle Paths plus a legend entry. ChartUpdated tears down
 * and rebuilds every gauge. ChartRefreshed, marshaled onto the UI thread, only rebuilds bands that
 * changed and pushes new needle values, matching gauges to groups by position. Dispose tears down,
 * unsubscribes and disposes the view model.
 */
using Fdi.Ui.View.GaugeControl;
using Fdi.Ui.ViewModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;
using Fdi.Ui.DataModel;
using System.Resources;

namespace Fdi.Ui.View.Charts
{
    public partial class GaugeControlView : ContentControl, IDisposable
    {
        /// <summary>
        /// Supplies sources, culture and Height. Its events are subscribed in the constructor and
        /// removed in Dispose, which also disposes it, so this view owns it.
        /// </summary>
        private readonly IChartViewModel _viewModel;
        /// <summary>
        /// Replaced with a fresh collection for each axis group in InitializeChart, so after a
        /// build it holds only the last group's needles. Each gauge keeps its own collection in its
        /// Tag.
        /// </summary>
        public ObservableCollection<CustomTuple<Path, PointerValues>> CollectionNeedle { get; set; }
        /// <summary>
        /// Legend data items for all gauges together. UninitializeChart disposes and clears them
        /// before each rebuild.
        /// </summary>
        private readonly List<ChartSeriesDataItem> _LegendItemsSource = new List<ChartSeriesDataItem>();
        /// <summary>
        /// Passed by ref to Palette.GetLineColor, which may advance it. It is never reset here, so
        /// it carries across rebuilds.
        /// </summary>
        private int _defaultLineColorIndex;
        /// <summary>
        /// Tells OnChartUpdated whether an existing set of gauges must be torn down first.
        /// </summary>
        private bool _initialized;
        private bool _disposed;
        /// <summary>
        /// The gauge most recently created. OnCreateShape, BuildGuageScale and
        /// GetMajorIntervalCount read it, so during InitializeChart they act on the gauge currently
        /// being built.
        /// </summary>
        private CircularGaugeControl _Gauge;
        private ItemsControl _LegendItems;
        /// <summary>
        /// Read from the "GaugeStyle" setters and reapplied to gauges created when that style
        /// cannot be found.
        /// </summary>
        private GaugeType _GaugeType;
        private Visibility _GaugeLegendVisibility;

        /// <summary>
        /// Language is set from the view model's culture before the XAML loads, so the element tree
        /// picks up that culture. Nothing is built until ChartUpdated fires.
        /// </summary>
        public GaugeControlView(IChartViewModel viewModel, ResourceManager resourceManager)
        {
            _viewModel = viewModel;
            var lang = System.Windows.Markup.XmlLanguage.GetLanguage(viewModel.CurrentCulture.Name);
            SetValue(LanguageProperty, lang);
            InitializeComponent();
            DataContext = viewModel;

            viewModel.ChartUpdated += OnChartUpdated;
            viewModel.ChartRefreshed += OnChartRefreshed;
        }

        private void OnChartUpdated(object sender, EventArgs e)
        {
            // Ignores updates that arrive after Dispose.
            if (_disposed)
                return;

            // A rebuild first clears the old panels and legend items so gauges are not stacked
            // twice.
            if (_initialized)
                UninitializeChart();

            InitializeChart();
            _initialized = true;
        }

        private void OnChartRefreshed(object sender, EventArgs e)
        {
            OnChartRefreshed();
        }

        private void OnChartRefreshed()
        {
            // No gauge or no style means no chart has been built yet, so there is nothing to
            // refresh.
            if (_Gauge == null || _Gauge.Style == null)
                return;

            // Work runs only on the UI thread. From any other thread the method queues itself
            // through BeginInvoke and returns at once.
            if (Dispatcher.CheckAccess())
            {
                if (!IsEnabled)
                    return;

                // Uses the same filter and grouping as InitializeChart so that group index N lines
                // up with the Nth gauge panel.
                var sources = _viewModel.Sources.Where(source => source.IsVisible && source.Parameters != null && source.Parameters.Count > 0);
                var sourcesGrouped = GroupSourcesByAxis(sources).ToList();
                // ToList never returns null. The real stops here are no groups at all, or a first
                // group without a source list.
                if (sourcesGrouped == null || sourcesGrouped.Count <= 0 || sourcesGrouped[0].Item2 == null)
                    return;

                // each group of sources has its own gauge, placed in this order by InitializeChart
                for (int group = 0; group < sourcesGrouped.Count && group < GaugesPlaceHolder.Children.Count; group++)
                {
                    // Each panel holds a header TextBlock and one gauge. First throws if a panel
                    // has no gauge.
                    var gauge = ((Grid)GaugesPlaceHolder.Children[group]).Children.OfType<CircularGaugeControl>().First();
                    // band Range
                    var bandRanges = sourcesGrouped[group].Item2;
                    // Collects only limit-type sources, which are drawn as band ranges rather than
                    // needles.
                    var newbandCollection = new List<IChartSourceViewModel>();
                    bandRanges.ForEach(nb =>
                    {

                        if (nb.LineType != null && ( // check type of line = { Guage Limit or Gauge limt shadow or Alarm limit or Alarm limit shadow}
                            nb.LineType == LineTypeT.LIMIT ||
                            nb.LineType == LineTypeT.LIMIT_SHADOW ||
                            nb.LineType == LineTypeT.ALARM_LIMIT ||
                            nb.LineType == LineTypeT.ALARM_LIMIT_SHADOW))
                        {
                            newbandCollection.Add(nb);
                        }
                    });

                    //checking the new band range is changed or not.
                    bool isBandRangeChanged = false;
                    // A different band count is enough to rebuild every band.
                    if (newbandCollection.Count < gauge.BandRangeCollection.Count || newbandCollection.Count > gauge.BandRangeCollection.Count)
                    {
                        isBandRangeChanged = true;
                    }
                    else
                    {
                        // With equal counts, each existing band must find a source of the same
                        // name with the same limit and color. For example, a band "A" at 50
                        // against source "A" now at 60 marks a change.
                        gauge.BandRangeCollection.ToList().ForEach(b =>
                        {
                            var bandSource = newbandCollection.Where(nb => nb.Name == b.Name).FirstOrDefault();
                            if (bandSource == null || bandSource.Parameters[0].Value != b.Limit || bandSource.LineColor.Value != b.Color)
                            {
                                isBandRangeChanged = true;
                            }
                        });
                    }
                    if (isBandRangeChanged)
                    {
                        // The collection is replaced rather than cleared, and refilled in source
                        // order.
                        gauge.BandRangeCollection = new ObservableCollection<BandRange>();
                        foreach (IChartSourceViewModel item in newbandCollection)
                        {
                            if (item.LineType != null)
                            {
                                // The switch repeats the limit-type filter, so every item of
                                // newbandCollection gets a band.
                                switch (item.LineType)
                                {
                                    case LineTypeT.LIMIT:
                                    case LineTypeT.LIMIT_SHADOW:
                                    case LineTypeT.ALARM_LIMIT:
                                    case LineTypeT.ALARM_LIMIT_SHADOW:
                                        gauge.BandRangeCollection.Add(new BandRange
                                        {
                                            Name = item.Name,
                                            Color = item.LineColor.Value,
                                            Limit = item.Parameters[0].Value
                                        });
                                        break;
                                }
                            }
                        }
                        // Band colors are recomputed from the new collection before layout is
                        // forced.
                        gauge.SetDynamicColorBands();
                        gauge.UpdateLayout();
                    }
                    //Needle
                    var needlelist = gauge.Tag as ObservableCollection<CustomTuple<Path, PointerValues>>;
                    foreach (var source in sourcesGrouped[group].Item2)
                    {
                        if (source.Tag != null && needlelist != null && needlelist.Count() > 0)
                        {
                            // OnCreateShape set source.Tag to the needle Path, so the lookup is by
                            // reference.
                            var needle = needlelist.Where(whr => whr.Item1 == source.Tag as Path).FirstOrDefault();
                            if (needle != null && needle.Item2 != null)
                            {
                                // The PointerValues entry is updated in place. OnLoadPointerValue
                                // gives NaN when there is no usable value.
                                needle.Item2.NewValue = OnLoadPointerValue(source.Parameters[0]);
                            }
                        }
                    }
                    // A new collection instance is assigned so the gauge receives a changed
                    // CurrentValueList.
                    gauge.CurrentValueList = new ObservableCollection<CustomTuple<Path, PointerValues>>(needlelist);
                    // The value list shows PointerValues that were changed in place, so its items
                    // are refreshed.
                    IC_NeedleValues.Items.Refresh();
                    gauge.Tag = needlelist;
                }
            }
            else
            {
                // Queued asynchronously. The re-entry passes the CheckAccess test and runs the
                // branch above.
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    OnChartRefreshed();
                }), new object[0]);
            }
        }

        /// <summary>
        /// Builds one panel per axis group, left to right. Each gauge is styled, scaled, given its
        /// bands and needles, and then the column count and legend are chosen from the last gauge's
        /// legend visibility.
        /// </summary>
        private void InitializeChart()
        {
            int column = 0;
            int numberOfColumns = 0;
            var sources = _viewModel.Sources.Where(source => source.IsVisible && source.Parameters != null && source.Parameters.Count > 0);
            var sourcesGrouped = GroupSourcesByAxis(sources).ToList();

            foreach (var sourceGroup in sourcesGrouped)
            {
                if (sourceGroup.Item1 != null)
                {
                    // Removing before adding keeps the handler attached once, even when the same
                    // axis survives several rebuilds.
                    sourceGroup.Item1.PropertyChanged -= AxisPropertyChanged;
                    sourceGroup.Item1.PropertyChanged += AxisPropertyChanged;
                }
                //Guage Needle
                CollectionNeedle = new ObservableCollection<CustomTuple<Path, PointerValues>>();
                var gaugePanel = CreateGaugePanel();
                var headerLabel = CreateGaugeHeader(sourceGroup, sourcesGrouped.Count());
                // _Gauge is repointed here, so the helpers called below work on this gauge.
                _Gauge = CreateGaugeControl();
                if (_Gauge != null)
                {
                    // Half gauge: a 210-degree arc starting at 165 degrees, with values shown in
                    // IC_NeedleValues and the units in its Tag. A full gauge uses a 300-degree arc
                    // from 120 degrees and shows the units as dial text. IC_NeedleValues is
                    // shared, so the last group's settings win.
                    if (_Gauge.GaugeType == GaugeType.HalfGauge)
                    {
                        _Gauge.ScaleRadius = 75;
                        _Gauge.ScaleLabelRadius = 60;
                        _Gauge.ScaleStartAngle = 165;
                        _Gauge.ScaleSweepAngle = 210;
                        IC_NeedleValues.Visibility = Visibility.Visible;
                        IC_NeedleValues.Margin = new Thickness(5, 0, 5, 5);
                        _Gauge.Margin = new Thickness(5, 20, 5, 0);
                        IC_NeedleValues.Tag = sourceGroup.Item1?.Units;
                        _Gauge.DialText = String.Empty;
                    }
                    else
                    {
                        _Gauge.ScaleSweepAngle = 300; // half Guage 210.d FullGauge 300
                        _Gauge.ScaleRadius = 78;
                        _Gauge.ScaleLabelRadius = 57;
                        _Gauge.ScaleStartAngle = 120;
                        IC_NeedleValues.Visibility = Visibility.Collapsed;
                        _Gauge.Margin = new Thickness(5, 2, 5, 2);
                        _Gauge.DialText = sourceGroup.Item1?.Units;
                    }

                    // With a legend beside or below, the gauge hugs the top-left; without one it
                    // is centered at the bottom.
                    if (_Gauge.LegendVisibility == Visibility.Visible)
                    {
                        _Gauge.HorizontalAlignment = HorizontalAlignment.Left;
                        _Gauge.VerticalAlignment = VerticalAlignment.Top;
                    }
                    else
                    {
                        _Gauge.HorizontalAlignment = HorizontalAlignment.Center;
                        _Gauge.VerticalAlignment = VerticalAlignment.Bottom;

                    }

                    // The scale is set before the lines are added.
                    BuildGuageScale(sourceGroup.Item1);
                    gaugePanel.Children.Add(headerLabel);
                    gaugePanel.Children.Add(_Gauge);
                    Grid.SetRow(headerLabel, 0);
                    Grid.SetRow(_Gauge, 1);
                    GaugesPlaceHolder.Children.Add(gaugePanel);
                    // Post-increment puts the first panel in column 0, the second in column 1, and
                    // so on.
                    Grid.SetColumn(gaugePanel, column++);
                    ++numberOfColumns;
                    // Limit-type sources become bands; every other source becomes a needle and a
                    // legend entry.
                    foreach (var source in sourceGroup.Item2)
                    {
                        if (source.LineType != null && (
                     source.LineType == LineTypeT.LIMIT ||
                     source.LineType == LineTypeT.LIMIT_SHADOW ||
                     source.LineType == LineTypeT.ALARM_LIMIT ||
                     source.LineType == LineTypeT.ALARM_LIMIT_SHADOW))
                        {
                            AddLimitLine(source, _Gauge);
                        }
                        else
                        {
                            AddDataLine(source, _Gauge);
                        }
                    }
                    // This overwrites the Tag = this set in CreateGaugeControl. OnChartRefreshed
                    // reads the needle list back from here.
                    _Gauge.Tag = CollectionNeedle;
                    _Gauge.CurrentValueList = new ObservableCollection<CustomTuple<Path, PointerValues>>(CollectionNeedle);
                    // The shared value list is bound to this group's needles, so after the loop it
                    // shows the last group's.
                    IC_NeedleValues.ItemsSource = CollectionNeedle;
                    _Gauge.DrawRangeIndicator();
                }
            }
            // Legend visible: one column per gauge and the legend is placed. Otherwise all gauges
            // share a single column.
            if (_Gauge?.LegendVisibility == Visibility.Visible)
            {
                GaugesPlaceHolder.Columns = numberOfColumns;
                UpdateLegendPlacement(numberOfColumns);
            }
            else
            {
                GaugesPlaceHolder.Columns = 1;
            }
        }
        /// <summary>
        /// A change to an axis's units or range clears the bands of the last-built gauge. When that
        /// gauge still has limit sources, the next refresh then finds a count mismatch and rebuilds
        /// the bands.
        /// </summary>
        private void AxisPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Units" || e.PropertyName == "Maximum" || e.PropertyName == "Minimum")
            {
                _Gauge?.BandRangeCollection.Clear();
            }
        }
        /// <summary>
        /// Adds a needle and a legend entry for a data source whose first parameter is visible. On
        /// Small charts the legend text is size 10.
        /// </summary>
        private void AddDataLine(IChartSourceViewModel gaugeSource, CircularGaugeControl gauge)
        {
            if (gaugeSource.Parameters == null || gaugeSource.Parameters.Count <= 0 || gaugeSource.Parameters[0].IsVisible == false)
                return;
            var legendFontSize = (_viewModel.Height == SizeT.Small) ? 10 : FontSize;
            var lineColorBrush = Palette.GetLineColor(gaugeSource.LineColor, ref _defaultLineColorIndex);
            var dataItem = new ChartSeriesDataItem(gaugeSource, gaugeSource.Parameters[0], lineColorBrush, true, legendFontSize);
            var needle = OnCreateShape(lineColorBrush, gaugeSource);
            needle.ToolTip = dataItem?.Label;
            // The needle's visibility follows the legend item's ValueVisibility, so hiding the
            // value hides the needle.
            var binding = new Binding { Source = dataItem, Path = new PropertyPath(nameof(ChartSeriesDataItem.ValueVisibility)) };
            needle.SetBinding(Grid.VisibilityProperty, binding);

            // NaN holds the needle's place until the first refresh supplies a value.
            CollectionNeedle.Add(new CustomTuple<Path, PointerValues>(needle, new PointerValues(double.NaN, double.NaN)));
            _LegendItemsSource.Add(dataItem);
        }
        /// <summary>
        /// The fixed outline is stretched to PointerLength by PointerThickness (69 by 3 with the
        /// defaults of CreateGaugeControl). The left-middle origin makes the needle pivot at its
        /// base.
        /// </summary>
        private Path OnCreateShape(SolidColorBrush lineColorBrush, IChartSourceViewModel gaugeSource)
        {
            var path = new Path
            {
                Stroke = lineColorBrush,
                StrokeThickness = 1,
                Width = _Gauge.PointerLength,
                Height = _Gauge.PointerThickness,
                Fill = lineColorBrush,
                Data = Geometry.Parse("M1,1 L1,10 156.63204,10.108758 156.63243,1.1332366 z"),
                RenderTransformOrigin = new Point(0.0, 0.5),
                RenderTransform = OnLoadtransform(_Gauge.PointerLength),
                HorizontalAlignment = HorizontalAlignment.Center,
                Stretch = System.Windows.Media.Stretch.Fill,
                Tag = 0
            };
            // Links the source to its needle for the lookup in OnChartRefreshed.
            gaugeSource.Tag = path;
            return path;
        }
        /// <summary>
        /// The rotation starts at 0 degrees. The translation shifts by half the length, for example
        /// 69 gives 34.5, and is applied after the rotation.
        /// </summary>
        private Transform OnLoadtransform(double value)
        {
            TransformGroup transformGroup = new TransformGroup();
            RotateTransform rotation = new RotateTransform();
            TranslateTransform translation = new TranslateTransform { X = value / 2 };
            transformGroup.Children.Add(rotation);
            transformGroup.Children.Add(translation);
            return transformGroup;
        }
        /// <summary>
        /// Limit sources get a band range and a legend entry but no needle.
        /// </summary>
        private void AddLimitLine(IChartSourceViewModel gaugeSource, CircularGaugeControl gauge)
        {

            if (gaugeSource.Parameters == null || gaugeSource.Parameters.Count <= 0 || gaugeSource.Parameters[0].IsVisible == false)
                return;
            var legendFontSize = (_viewModel.Height == SizeT.Small) ? 10 : FontSize;
            var lineColorBrush = Palette.GetLineColor(gaugeSource.LineColor, ref _defaultLineColorIndex);
            var dataItem = new ChartSeriesDataItem(gaugeSource, gaugeSource.Parameters[0], lineColorBrush, true, legendFontSize);

            Fdi.Ui.View.GaugeControl.BandRange range = new Fdi.Ui.View.GaugeControl.BandRange() { Name = gaugeSource.Name, Color = gaugeSource.LineColor.Value, Limit = gaugeSource.Parameters[0].Value };
            gauge.BandRangeCollection.Add(range);
            gauge.UpdateLayout();
            _LegendItemsSource.Add(dataItem);
        }
        /// <summary>
        /// Only New or Normal parameters give a value; any other state or null gives NaN. With a
        /// DisplayFormat, the value is formatted in the view model's culture and parsed back, so
        /// the needle shows what the text shows. A failed parse also gives NaN.
        /// </summary>
        private double OnLoadPointerValue(IChartParameterViewModel chartParameterViewModel)
        {
            if (chartParameterViewModel != null && chartParameterViewModel.ChangeState == ChangeState.New || chartParameterViewModel != null && chartParameterViewModel.ChangeState == ChangeState.Normal)
            {
                if (chartParameterViewModel.DisplayFormat != null)
                {
                    if (Double.TryParse(Fdi.Ui.Common.Utilities.Formatter.Printf(chartParameterViewModel.DisplayFormat, chartParameterViewModel.Value, _viewModel.CurrentCulture), out var result))
                        return result;
                }
                else
                {
                    return chartParameterViewModel.Value;
                }
            }
            return Double.NaN;
        }
        /// <summary>
        /// Creates a gauge with fixed geometry. When "GaugeStyle" resolves, its GaugeType and
        /// LegendVisibility setters are remembered in fields. Otherwise those remembered values are
        /// applied and "CloneGaugeStyle" is used instead.
        /// </summary>
        private CircularGaugeControl CreateGaugeControl()
        {
            var gauge = new CircularGaugeControl()
            {
                Tag = this,
                PointerCapRadius = 14,
                RangeIndicatorThickness = 1,
                RangeExternalIndicatorThickness = 5,
                Foreground = Brushes.Black,
                RangeIndicatorLightRadius = 0,
                RangeIndicatorLightOffset = 70,
                ScaleLabelSize = new Size(100, 15),
                ScaleLabelFontSize = 10,
                ScaleLabelForeground = Colors.Black,
                MajorTickSize = new Size(8, 2),
                MinorTickSize = new Size(4, 1),
                MajorTickColor = Colors.Black,
                MinorTickColor = Colors.Black,
                ImageOffset = -50,
                GaugeBackgroundColor = Colors.Transparent,
                PointerThickness = 3,
                DialTextFontSize = 10,
                DialTextColor = Colors.Black,
                Radius = 85,
                RangeIndicatorRadius = 77,
                RangeExternalIndicatorRadius = 77,
                DialTextOffset = 70,
                PointerLength = 69,
                BandRangeCollection = new ObservableCollection<BandRange>(),
            };

            gauge.Style = TryFindResource("GaugeStyle") as Style;
            if (gauge?.Style != null)
            {
                foreach (Setter setter in gauge.Style.Setters)
                {
                    if (setter.Property == CircularGaugeControl.GaugeTypeProperty)
                    {
                        // Setter values go through ToString and Enum.Parse, so a value that names
                        // no enum member throws here.
                        _GaugeType = (GaugeType)Enum.Parse(typeof(GaugeType), setter.Value.ToString());
                    }
                    else if (setter.Property == CircularGaugeControl.LegendVisibilityProperty)
                    {
                        _GaugeLegendVisibility = (Visibility)Enum.Parse(typeof(Visibility), setter.Value.ToString());
                    }
                }
            }
            else
            {
                gauge.GaugeType = _GaugeType;
                gauge.LegendVisibility = _GaugeLegendVisibility;
                gauge.Style = TryFindResource("CloneGaugeStyle") as Style;
            }
            return gauge;
        }
        /// <summary>
        /// Needs both bounds and Minimum &lt;= Maximum. A non-linear axis clamps bounds at or below
        /// 0 to 0.1, so min -5 and max 100 become 0.1 to 100. Division counts are set only for
        /// linear axes and invalid axes.
        /// </summary>
        private void BuildGuageScale(IAxisViewModel axis)
        {
            if (axis != null && axis.Maximum != null && axis.Minimum != null && axis.Minimum <= axis.Maximum)
            {
                var max = (double)axis.Maximum;
                var min = (double)axis.Minimum;
                min = axis.Linear ? min : min <= 0 ? 0.1 : min;
                max = axis.Linear ? max : max <= 0 ? 0.1 : max;
                _Gauge.MinValue = min;
                _Gauge.MaxValue = max;
                if (!axis.Linear) Math.Log10(_Gauge.MaxValue);
                if (axis.Linear)
                {
                    var maxTextLength = GetMaxTextLength(_Gauge.MinValue, _Gauge.MaxValue, _viewModel.CurrentCulture);
                    // A zero-width range, such as 3 to 3, gets a fixed 2 major divisions.
                    if (!(axis.Maximum == 0 && axis.Minimum == 0) && axis.Minimum != axis.Maximum)
                    {
                        _Gauge.MajorDivisionsCount = Math.Abs(GetMajorIntervalCount(maxTextLength));
                        _Gauge.MinorDivisionsCount = 5;
                    }
                    else
                    {
                        _Gauge.MajorDivisionsCount = 2;
                        _Gauge.MinorDivisionsCount = 5;
                    }
                }
            }
            else
            {
                // A missing or inverted axis falls back to a 0 to 0.1 scale, with division counts
                // sized for one-character labels.
                _Gauge.MinValue = 0;
                _Gauge.MaxValue = 0.1;
                _Gauge.MajorDivisionsCount = Math.Abs(GetMajorIntervalCount(1));
                _Gauge.MinorDivisionsCount = 5;
            }
        }
        /// <summary>
        /// Fewer major ticks for small charts or long labels. At Small height or below the result
        /// is 2. Below Middle it is 5, or 2 for labels over 5 characters. Otherwise a half gauge
        /// gets 8 or 5 and a full gauge 10 or 5.
        /// </summary>
        private int GetMajorIntervalCount(int tickLabelMaxLength)
        {
            if (_viewModel.Height <= SizeT.Small)
                return 2;
            if (_viewModel.Height < SizeT.Middle)
                return (tickLabelMaxLength <= 5 ? 5 : 2);
            if (_Gauge.GaugeType == GaugeType.HalfGauge)
                return (tickLabelMaxLength <= 5 ? 8 : 5);

            return (tickLabelMaxLength <= 5 ? 10 : 5);
        }
        /// <summary>
        /// Compares the two bounds formatted with up to 15 decimals in the given culture. For
        /// example, 5 and 250000 give lengths 1 and 6, so the result is 6 and a full gauge gets 5
        /// major divisions.
        /// </summary>
        private static int GetMaxTextLength(double value1, double value2, System.Globalization.CultureInfo cultureInfo)
        {
            var text1Length = value1.ToString("#.###############", cultureInfo).Length;
            var text2Length = value2.ToString("#.###############", cultureInfo).Length;
            return text1Length <= text2Length ? text2Length : text1Length;
        }
        /// <summary>
        /// Keeps first-appearance order and compares axes by reference. Sources without an axis
        /// each get a group of their own. For example, A(X), B(no axis), C(X) give [X: A, C] and
        /// [null: B].
        /// </summary>
        private IEnumerable<CustomTuple<IAxisViewModel, List<IChartSourceViewModel>>> GroupSourcesByAxis(IEnumerable<IChartSourceViewModel> sources)
        {
            var groups = new List<CustomTuple<IAxisViewModel, List<IChartSourceViewModel>>>();
            foreach (var source in sources)
            {
                if (source.VerticalAxis == null)
                {
                    groups.Add(new CustomTuple<IAxisViewModel, List<IChartSourceViewModel>>(null, new List<IChartSourceViewModel> { source }));
                    continue;
                }

                var group = groups.FirstOrDefault(x => x.Item1 == source.VerticalAxis);
                if (group == null)
                {
                    groups.Add(new CustomTuple<IAxisViewModel, List<IChartSourceViewModel>>(source.VerticalAxis, new List<IChartSourceViewModel> { source }));
                    continue;
                }

                group.Item2.Add(source);
            }

            return groups;
        }
        /// <summary>
        /// A group of several sources uses its axis label and help. A lone group whose single
        /// source has at most one parameter gets an empty header. Any other group uses its first
        /// source's label. Groups of several sources always have an axis, because axis-less sources
        /// are never grouped.
        /// </summary>
        private TextBlock CreateGaugeHeader(CustomTuple<IAxisViewModel, List<IChartSourceViewModel>> sourceGroup, int numberOfSourceGroups)
        {
            var header = sourceGroup?.Item2.Count > 1 ? sourceGroup.Item1.Label : numberOfSourceGroups == 1 && sourceGroup.Item2[0].Parameters.Count <= 1 ? string.Empty : sourceGroup.Item2[0].Label;
            var headerHelp = sourceGroup.Item2.Count > 1 ? sourceGroup.Item1.Help : numberOfSourceGroups == 1 && sourceGroup.Item2[0].Parameters.Count <= 1 ? string.Empty : sourceGroup.Item2[0].Help;
            var headerLabel = new TextBlock()
            {
                Text = header,
                TextTrimming = TextTrimming.CharacterEllipsis,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, 4)
            };
            // The header is collapsed only when it is empty and it is the only gauge.
            headerLabel.Visibility = string.IsNullOrEmpty(header) && numberOfSourceGroups == 1 ? Visibility.Collapsed : Visibility.Visible;
            headerLabel.ToolTip = new CustomToolTip { Content = new LabelHelpToolTipViewModel(header, headerHelp) };
            ToolTipService.SetShowOnDisabled(headerLabel, true);

            return headerLabel;
        }
        /// <summary>
        /// The header row sizes to content but never exceeds 16; the gauge takes the rest.
        /// </summary>
        private Grid CreateGaugePanel()
        {
            var gaugePanel = new Grid
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                Margin = new Thickness(2, 0, 2, 0),
                RowDefinitions =
                {
                     new RowDefinition { Height = new GridLength(1, GridUnitType.Auto), MaxHeight = 16 },
                     new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }
                }
            };
            return gaugePanel;
        }
        /// <summary>
        /// With one gauge column, the vertical legend sits to the right, spanning three rows.
        /// Otherwise the horizontal legend sits in row 2 beneath the gauges, spanning both columns.
        /// </summary>
        private void UpdateLegendPlacement(int numberOfColumnsRequired)
        {
            _LegendItems = (numberOfColumnsRequired == 1 ? FindResource("VerticalLegend") : FindResource("HorizontalLegend")) as ItemsControl;
            if (_LegendItems == null)
                return;

            _LegendItems.Margin = new Thickness(2, 8, 2, 0);
            _LegendItems.ItemsSource = _LegendItemsSource;

            if (numberOfColumnsRequired == 1)
            {
                _LegendItems.HorizontalAlignment = HorizontalAlignment.Left;
                _LegendItems.HorizontalContentAlignment = HorizontalAlignment.Left;
                _LegendItems.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(_LegendItems, 1);
                Grid.SetRow(_LegendItems, 0);
                Grid.SetRowSpan(_LegendItems, 3);
                Grid.SetColumnSpan(_LegendItems, 1);
                Grid.SetRowSpan(GaugesPlaceHolder, 2);
                Grid.SetColumnSpan(GaugesPlaceHolder, 1);
                Grid.SetColumnSpan(ControlTitle, 1);
            }
            else
            {
                _LegendItems.HorizontalAlignment = HorizontalAlignment.Center;
                Grid.SetColumn(_LegendItems, 0);
                Grid.SetRow(_LegendItems, 2);
                Grid.SetColumnSpan(_LegendItems, 2);
                Grid.SetRowSpan(_LegendItems, 1);
                Grid.SetRowSpan(GaugesPlaceHolder, 1);
                Grid.SetColumnSpan(GaugesPlaceHolder, 2);
                Grid.SetColumnSpan(ControlTitle, 2);
            }

            // The Contains check keeps the legend from being added twice across rebuilds.
            if (!ControlPlaceHolder.Children.Contains(_LegendItems))
            {
                ControlPlaceHolder.Children.Add(_LegendItems);
            }
        }
        /// <summary>
        /// Detaches the legend, disposes legend items and removes every gauge panel. _Gauge still
        /// refers to the last gauge after this.
        /// </summary>
        private void UninitializeChart()
        {
            if (_LegendItems != null)
            {
                _LegendItems.ItemsSource = null;
                _LegendItems = null;
                CollectionNeedle = null;
            }
            foreach (var legendItem in _LegendItemsSource)
            {
                legendItem.Dispose();
            }
            _LegendItemsSource?.Clear();

            if (_disposed)
            {
                this.Dispose();
            }
            GaugesPlaceHolder.Children.Clear();
            _initialized = false;
        }
        /// <summary>
        /// Repeated calls do nothing. The flag is set only at the end, so the UninitializeChart
        /// call above still clears the panels.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;

            UninitializeChart();
            
            if (_viewModel != null)
            {
                _viewModel.ChartUpdated -= OnChartUpdated;
                _viewModel.ChartRefreshed -= OnChartRefreshed;
                // This view owns the view model, so disposing the view ends it too.
                _viewModel.Dispose();
            }
            if (_Gauge != null)
            {
                _Gauge.Dispose();
                _Gauge = null;
            }
            if(_LegendItems != null)
            {
                _LegendItems = null;
            }
            _disposed = true;
        }
    }
}
