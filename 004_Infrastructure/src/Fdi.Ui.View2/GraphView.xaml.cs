/*
 * Draws a graph view model's visible waveforms on a ChartDirector XYChart, shown through a
 * WinForms chart viewer hosted inside this WPF control, and rebuilds that chart from scratch
 * whenever the model changes. The constructor sets the license, a placeholder chart and the
 * view-model hooks. The first GraphUpdated subscribes to each waveform, its vertical axis and its
 * data points, and the change handlers all lead back to CreateChart. CreateChart sizes a new
 * XYChart from the control, gives the first waveform the chart's main y axis and gives later ones
 * left-side axes that are shared by axis label, then hands the chart to the viewer. While overlays
 * are open, a bitmap snapshot of the viewer can stand in for the hosted control, and Dispose
 * removes the subscriptions and clears the collections the view holds.
 */
using ChartDirector;
using Fdi.Ui.Common;
using Fdi.Ui.View.Charts;
using Fdi.Ui.View.Charts.AxisChart;
using Fdi.Ui.View.Charts.ChartConstants;
using Fdi.Ui.ViewModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using w = System.Windows.Forms;

namespace Fdi.Ui.View
{
    /// <summary>
    /// Interaction logic for GraphView.xaml
    /// </summary>
    public partial class GraphView : ContentControl, IDisposable
    {
        private readonly IGraphViewModel _viewModel;
        /// <summary>
        /// Set after the first GraphUpdated, so the waveform subscriptions in
        /// ProcessInitialGraphLayoutUpdate are made only once.
        /// </summary>
        private bool _graphInitialized = false;
        /// <summary>
        /// Replaced by a new instance on every CreateChart; layers, axes and marks are always added
        /// to whichever instance is current.
        /// </summary>
        private XYChart _XYChart;

        /// <summary>
        /// Running palette index passed by ref to Palette.GetLineColor; reset to 0 at the start of
        /// each CreateChart so waveforms get the same default colors on every rebuild.
        /// </summary>
        private int _defaultLineColorIndex;
        /// <summary>
        /// X values of the line layer built most recently: the waveform's point X values followed
        /// by the entries of _XYPointsCollection, rebuilt by CreateXAxis.
        /// </summary>
        private double[] _XDataset;
        /// <summary>
        /// Largest XyDataPoints count seen by CreateWaveformDataPlot; it only grows, and
        /// DataPoint_PropertyChanged compares its notification counter against it.
        /// </summary>
        private int _xyDataPointCount;
        /// <summary>
        /// Left offset of the plot area in pixels. It starts at 5 and grows by 60 for each y axis
        /// placed on the left, so the axes stack side by side. Example: after the main axis it is
        /// 65, and after one added axis it is 125.
        /// </summary>
        private int _YAxisoffsetCount = 5;
        /// <summary>
        /// Last axis view model that raised a property change, assigned by both axis handlers.
        /// </summary>
        private IAxisViewModel _AxisViewModel;
        /// <summary>
        /// True until the first non-null waveform of a CreateChart pass has been drawn; CreateYAxis
        /// and OnYAxisRangeUpdate also read it.
        /// </summary>
        private bool _IsFirstItem = true;
        /// <summary>
        /// Set by the first CreateChart; until then data-point notifications only advance
        /// _ListCount.
        /// </summary>
        private bool _IsInitialized;
        /// <summary>
        /// Counts data-point notifications between rebuilds; see DataPoint_PropertyChanged.
        /// </summary>
        private int _ListCount;
        /// <summary>
        /// Number of overlays currently open, kept alongside the ids in _InvokeIdCollection.
        /// </summary>
        private int _OverlayCount;
        /// <summary>
        /// Left axis reused by waveforms that have no vertical axis view model; it is kept across
        /// passes.
        /// </summary>
        private Axis _AutoYaxis;
        /// <summary>
        /// Auto axes added in the current pass; CreateChart resets it, so the first axis-less
        /// waveform of a pass adds a new axis and later ones reuse that one.
        /// </summary>
        private int _AutoYAxisCount;
        /// <summary>
        /// While false, CreateChart pushes each later waveform's vertical axis range into the
        /// viewer; CreateChart sets it true at the end of every pass.
        /// </summary>
        private bool _IsYaxisLimitInitialize;
        /// <summary>
        /// While false, the next UpdateSingleSourceLayer sets the viewer's "y" range from the first
        /// waveform's vertical axis.
        /// </summary>
        private bool _IsFirstYaxisInitialize;
        /// <summary>
        /// Maps an axis label to its chart axis for the current pass, so waveforms with the same
        /// label share one axis; emptied at the start of each CreateChart.
        /// </summary>
        private ObservableCollection<CustomTuple<String, Axis>> _YAxislabelCollection;
        /// <summary>
        /// Ids of overlays reported as shown and not yet hidden.
        /// </summary>
        private List<Guid> _InvokeIdCollection;
        /// <summary>
        /// Extra X values appended to each line layer's X data; CreateChart refills it with just
        /// the horizontal axis maximum whenever one is set.
        /// </summary>
        private ObservableCollection<double> _XYPointsCollection;

        /// <summary>
        /// Localized captions, set once in the constructor.
        /// </summary>
        public string SelectWaveformText { get; private set; }

        public string XText { get; private set; }

        public string YText { get; private set; }
        public string KeyPointXText { get; private set; }

        public string KeyPointYText { get; private set; }
        public string EditGraphText { get; private set; }
        public string KeyPointsText { get; private set; }

        /// <summary>
        /// Initializes a new instance of the GraphView class.
        /// </summary>
        /// <param name="viewModel">The view model of the graph.</param>
        public GraphView(IGraphViewModel viewModel)
        {
            // Applied before InitializeComponent, so the elements created from the markup inherit
            // the view model's culture.
            XmlLanguage lang = XmlLanguage.GetLanguage(viewModel.CurrentCulture.Name);
            this.SetValue(FrameworkElement.LanguageProperty, lang);

            this.InitializeComponent();
            this.DataContext = viewModel;
            this.InitializeLocalizedText(viewModel);



            _InvokeIdCollection = new List<Guid>();
            // The initial viewport shows the rightmost fifth of the range: width 0.2 and left 1 -
            // 0.2 = 0.8.
            chartViewer.ViewPortWidth = 0.2;
            chartViewer.ViewPortLeft = 1 - chartViewer.ViewPortWidth;

            _viewModel = viewModel;
            // The header text binds to the Label property of the DataContext set above.
            _graphHeader.SetBinding(TextBlock.TextProperty, new Binding("Label"));

            // The ChartDirector license code is read from an embedded resource and set before any
            // chart is built.
            Assembly asm = Assembly.GetExecutingAssembly();
            if (asm != null)
            {
                using (Stream stream = asm.GetManifestResourceStream("Fdi.Ui.View.Charts.License.txt"))
                {
                    Chart.setLicenseCode(new StreamReader(stream).ReadToEnd());
                }
            }
            // CreateChart and CreateXAxis read these collections on every pass, so they must exist
            // before the first chart.
            if (this._YAxislabelCollection == null)
                _YAxislabelCollection = new ObservableCollection<CustomTuple<String, Axis>>();

            if (this._XYPointsCollection == null)
                _XYPointsCollection = new ObservableCollection<double>();

            // The hosted chart stays hidden until winformHost_Loaded shows it.
            winformHost.Visibility = Visibility.Hidden;

            // Placeholder 500×250 chart, so the viewer has something to show before CreateChart
            // builds one sized from the control.
            _XYChart = new XYChart(500, 250);
            _XYChart.setPlotArea(_YAxisoffsetCount, 10, _XYChart.getWidth() - (_YAxisoffsetCount + 60), _XYChart.getHeight() - 70);
            // GraphUpdated triggers the one-time waveform subscription, and a replaced
            // HorizontalAxis rebuilds the chart.
            _viewModel.GraphUpdated += this.OnGraphUpdated;
            _viewModel.PropertyChanged += new PropertyChangedEventHandler(this.OnGraphPropertyChanged);
            // Overlay notifications switch between the live chart and a snapshot; see
            // OnOverlayEventHandler.
            if (viewModel.DeviceUiInstanceManager != null && viewModel.DeviceUiInstanceManager.WindowFactory != null)
                viewModel.DeviceUiInstanceManager.WindowFactory.OverlayEventHandlerCallback += OnOverlayEventHandler;

            // Zooming and panning in the viewer lead back to CreateChart through this handler.
            chartViewer.ViewPortChanged += ChartViewer_ViewPortChanged;
            chartViewer.Chart = _XYChart;
        }

        private void OnGraphUpdated(object sender, EventArgs e)
        {
            // Later GraphUpdated events are ignored, because running the layout again would
            // subscribe every handler a second time.
            if (this._graphInitialized)
            {
                return;
            }

            this.ProcessInitialGraphLayoutUpdate();
            this._graphInitialized = true;
        }

        private void ChartViewer_ViewPortChanged(object sender, WinViewPortEventArgs e)
        {
            // The chart is rebuilt only when the viewer reports that the chart needs updating.
            if (e.NeedUpdateChart) CreateChart();
        }

        private void InitializeLocalizedText(IGraphViewModel viewModel)
        {
            // Each caption is looked up through Localizer with the view model and a resource key.
            this.SelectWaveformText = Localizer.GetLocalizedString(viewModel, ResourceKey.SelectWaveform);
            this.XText = Localizer.GetLocalizedString(viewModel, ResourceKey.GraphXAxisHeader);
            this.YText = Localizer.GetLocalizedString(viewModel, ResourceKey.GraphYAxisHeader);
            this.KeyPointXText = Localizer.GetLocalizedString(viewModel, ResourceKey.GraphKeyPointXAxisHeader);
            this.KeyPointYText = Localizer.GetLocalizedString(viewModel, ResourceKey.GraphKeyPointYAxisHeader);
            this.EditGraphText = Localizer.GetLocalizedString(viewModel, ResourceKey.EditGraphText);
            this.KeyPointsText = Localizer.GetLocalizedString(viewModel, ResourceKey.GraphKeyPointsHeader);
        }

        private void OnGraphPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a replaced HorizontalAxis rebuilds here; changes inside the axis arrive through
            // HorizontalAxis_PropertyChanged instead.
            if (e.PropertyName == "HorizontalAxis")
            {
                CreateChart();
            }
        }

        private void ProcessInitialGraphLayoutUpdate()
        {

            // Subscribes each visible waveform's vertical axis, data points and the waveform
            // itself, so that their changes lead to CreateChart.
            foreach (var waveform in _viewModel.VisibleWaveforms)
            {

                if (waveform != null)
                {
                    if (waveform.VerticalAxis != null)
                    {
                        waveform.VerticalAxis.PropertyChanged += VerticalAxis_PropertyChanged;
                    }

                    if (waveform.XyDataPoints != null)
                    {
                        foreach (var datapoint in waveform.XyDataPoints)
                        {
                            datapoint.PropertyChanged += new PropertyChangedEventHandler(this.DataPoint_PropertyChanged);
                        }
                    }
                    waveform.PropertyChanged += new PropertyChangedEventHandler(this.WaveForm_PropertyChanged);
                }
            }

            // The collection is subscribed after the loop, so adds, removes and replacements then
            // rebuild through OnWaveformsCollectionChanged.
            if (_viewModel.VisibleWaveforms != null)
                _viewModel.VisibleWaveforms.CollectionChanged += OnWaveformsCollectionChanged;
            this.CreateChart();
        }
        /// <summary>
        /// Creates the ChartDirector XYChart representation of the graph.
        /// </summary>
        public void CreateChart()
        {
            // Every pass starts from a fresh XYChart, so the color index, left offset, auto-axis
            // count and first-item flag are reset first and all layers are built again.
            _defaultLineColorIndex = 0;
            _YAxisoffsetCount = 5;
            // The chart size follows the control: 210 px narrower with the axis offset also
            // subtracted, and 60 px shorter. Example: a 1000×500 control gives 1000 - 210 - 5 =
            // 785 by 440.
            _XYChart = new XYChart((int)this.ActualWidth - 210 - _YAxisoffsetCount, (int)this.ActualHeight - 60);
            _XYChart.setClipping();
            // The plot starts at x=5, y=20 and leaves 60 px on the right and 70 px at the bottom;
            // UpdateSingleSourceLayer and CreateYAxis move it right as axes are added.
            _XYChart.setPlotArea(_YAxisoffsetCount, 20, _XYChart.getWidth() - (_YAxisoffsetCount + 60), _XYChart.getHeight() - 70);
            _AutoYAxisCount = 0;
            _IsFirstItem = true;

            // The axes stored in the map belonged to the discarded chart, so the map is emptied.
            ClearYAxisCollection();

            if (_viewModel.HorizontalAxis != null)
            {
                // When the horizontal axis has a maximum, it becomes the single extra X value that
                // CreateXAxis appends to each line layer. Example: maximum 10 and points at 0..9
                // give X data ending in 10.
                if (_viewModel.HorizontalAxis.Maximum.HasValue && _XYPointsCollection != null)
                {
                    _XYPointsCollection.Clear();
                    _XYPointsCollection.Add(_viewModel.HorizontalAxis.Maximum.Value);
                }
            }

            // The first non-null waveform uses the chart's own y axis; each later one gets a
            // shared or newly added left axis from CreateYAxis.
            foreach (IWaveformViewModel waveForm in _viewModel.VisibleWaveforms)
            {
                if (waveForm != null)
                {
                    if (_IsFirstItem)
                    {
                        UpdateSingleSourceLayer(waveForm);
                        _IsFirstItem = false;
                    }
                    else
                    {
                        Axis waveformYAxis = CreateYAxis(waveForm);

                        // The color comes from the waveform's LineColor, or else from the next
                        // palette default through the shared index.
                        var lineColor = Palette.GetLineColor(waveForm.LineColor, ref _defaultLineColorIndex);

                        var waveFormUiInfo = new WaveformUiInfo
                        {
                            Color = lineColor,
                            YAxis = waveformYAxis
                        };

                        // Tag keeps the first WaveformUiInfo ever assigned; later passes draw with
                        // the fresh local one, and WaveForm_PropertyChanged only checks that some
                        // Tag is present.
                        if (waveForm.Tag == null) waveForm.Tag = waveFormUiInfo;
                        UpdateWaveformDataPlot(waveForm, waveFormUiInfo);
                        UpdateWaveformKeyPointsPlot(waveForm, waveFormUiInfo);
                        // Ranges for later axes are pushed on the first pass, since the flag
                        // starts false, and again after a collection change, a vertical axis
                        // change or a zoom reset.
                        if (!_IsYaxisLimitInitialize)
                        {
                            // The axis label serves as the viewer's axis id, matching the id given
                            // to syncLinearAxisWithViewPort in CreateYAxis; a null or empty label
                            // falls back to "y".
                            OnYAxisRangeUpdate(waveForm.VerticalAxis?.AxisLabel, waveForm.VerticalAxis);
                        }
                    }
                }
            }
            // Marks the ranges as applied, so rebuilds caused by data or viewport changes leave
            // them alone.
            _IsYaxisLimitInitialize = true;
            chartViewer.Chart = _XYChart;
            _IsInitialized = true;
        }

        private void ClearYAxisCollection()
        {
            // The map is null after Dispose, in which case nothing is cleared.
            if (_YAxislabelCollection != null && _YAxislabelCollection.Count > 0)
            {
                _YAxislabelCollection.Clear();
            }
        }

        private void UpdateSingleSourceLayer(IWaveformViewModel waveForm)
        {
            if (waveForm == null) return;
            // Reserves 60 px left of the plot for the main y axis: the offset 5 becomes 65, and
            // the plot width becomes chart width - 85.
            _YAxisoffsetCount = _YAxisoffsetCount + 60;
            _XYChart.setPlotArea(_YAxisoffsetCount, 20, _XYChart.getWidth() - (_YAxisoffsetCount + 20), _XYChart.getHeight() - 70);
            var lineColor = Palette.GetLineColor(waveForm.LineColor, ref _defaultLineColorIndex);
            var waveFormInfo = new WaveformUiInfo
            {
                Color = lineColor,
                YAxis = _XYChart.yAxis()
            };
            if (waveForm.Tag == null) waveForm.Tag = waveFormInfo;
            UpdateWaveformKeyPointsPlot(waveForm, waveFormInfo);
            UpdateWaveformDataPlot(waveForm, waveFormInfo);

            // Registers the main axis under the waveform's label, so later waveforms with the same
            // label reuse it instead of adding their own.
            if (waveForm.VerticalAxis != null && this._YAxislabelCollection != null)
            {
                if (this._YAxislabelCollection.Count == 0)
                    this._YAxislabelCollection.Add(new CustomTuple<string, Axis>(waveForm.VerticalAxis.AxisLabel, _XYChart.yAxis()));
                else
                {
                    var availAxis = _YAxislabelCollection.Where(whr => whr.Item1 == waveForm.VerticalAxis?.AxisLabel).FirstOrDefault();
                    if (availAxis == null)
                        this._YAxislabelCollection.Add(new CustomTuple<string, Axis>(waveForm.VerticalAxis?.AxisLabel, _XYChart.yAxis()));
                }
            }

            _XYChart.yAxis().setTitle(waveForm.VerticalAxis?.AxisLabel, "Arial", 9).setAlignment(Chart.Left);

            // The main range goes to the viewer under the id "y" only once after
            // _IsFirstYaxisInitialize has been cleared.
            if (!_IsFirstYaxisInitialize)
            {
                OnYAxisRangeUpdate("y", waveForm.VerticalAxis);
                _IsFirstYaxisInitialize = true;
            }
            // Binds the main y axis to the viewer's "y" range on every pass, so the current zoom
            // and pan carry into the new chart.
            chartViewer.syncLinearAxisWithViewPort("y", _XYChart.yAxis());
            // Rounding is turned off so the axis ends stay at the viewport values instead of
            // widening to round numbers.
            _XYChart.yAxis().setRounding(false, false);
        }

        private void UpdateWaveformDataPlot(IWaveformViewModel waveformToAdd, WaveformUiInfo waveformUiInfo)
        {
            // Line and Scatter both become a line layer, Horizontal and Vertical draw marks on the
            // y or x axis, and any other type draws nothing.
            switch (waveformToAdd.WaveformType)
            {
                case WaveformType.Line:
                case WaveformType.Scatter:
                    this.UpdateXyLayer(waveformToAdd, waveformUiInfo);
                    break;

                case WaveformType.Horizontal:
                    this.UpdateHorizontalWaveform(waveformToAdd, waveformUiInfo);
                    break;

                case WaveformType.Vertical:
                    this.UpdateVerticalWaveform(waveformToAdd, waveformUiInfo);
                    break;


            }
        }

        private void UpdateWaveformKeyPointsPlot(IWaveformViewModel waveformToAdd, WaveformUiInfo waveformUiInfo)
        {
            // Nothing is drawn when KeyPoints is null.
            if (waveformToAdd.KeyPoints != null)
            {
                // A WaveformUiInfo created in this pass has no series yet, so a new layer is
                // added; an existing series instead gets the Y values added as another data set.
                if (waveformUiInfo.KeyPointsSeries == null)
                {
                    // Null key points are dropped, so the X and Y arrays stay the same length.
                    var keyPointsList = waveformToAdd.KeyPoints.Where(keyPoint => keyPoint != null).ToList();
                    LineLayer keyPoints = _XYChart.addLineLayer();
                    keyPoints.setUseYAxis(waveformUiInfo.YAxis);
                    keyPoints.setXData(keyPointsList.Select(keyPoint => keyPoint.X).ToArray());
                    // Packs the color as 0xRRGGBB, ChartDirector's integer color, or uses 1 when
                    // there is no color. Example: R=255, G=128, B=0 gives 0xFF8000.
                    int keyPointsColor = waveformUiInfo.Color == null ? 1 : (waveformUiInfo.Color.Color.R << 16) | (waveformUiInfo.Color.Color.G << 8) | waveformUiInfo.Color.Color.B;
                    keyPoints.addDataSet(keyPointsList.Select(keyPoint => keyPoint.Y).ToArray(), keyPointsColor, waveformToAdd.Name);
                    waveformUiInfo.KeyPointsSeries = keyPoints;
                }
                else
                {
                    int index = 0;

                    double[] keyPointsYArray = new double[waveformToAdd.KeyPoints.Count()];

                    foreach (IWaveformCoordinateViewModel waveformCoordinate in waveformToAdd.KeyPoints)
                    {
                        if (waveformCoordinate != null)
                        {
                            keyPointsYArray[index] = waveformCoordinate.Y;
                            index++;
                        }
                    }

                    waveformUiInfo.KeyPointsSeries.addDataSet(keyPointsYArray);
                }
            }
        }

        private Layer CreateWaveformDataPlot(IWaveformViewModel waveForm, WaveformUiInfo waveformUiInfo)
        {
            int indexAdd = 0;
            double[] dataSet = new double[waveForm.XyDataPoints.Count()];
            int xyPointsCount = waveForm.XyDataPoints.Count();
            // Tracks the largest point count across waveforms; DataPoint_PropertyChanged waits for
            // that many notifications before rebuilding.
            if (this._xyDataPointCount < xyPointsCount)
            {
                this._xyDataPointCount = xyPointsCount;
            }

            foreach (var item in waveForm.XyDataPoints)
            {
                if (item != null)
                {
                    dataSet[indexAdd] = item.Y;
                    indexAdd++;
                }
            }
            // CreateXAxis must run before setXData, because it rebuilds _XDataset from this
            // waveform's X values.
            CreateXAxis(waveForm);
            LineLayer lineLayer = _XYChart.addLineLayer();
            lineLayer.setUseYAxis(waveformUiInfo.YAxis);

            lineLayer.setLineWidth(1);
            // The X data holds the point X values plus the extra values from _XYPointsCollection,
            // so it can be longer than the Y data set.
            lineLayer.setXData(_XDataset);
            int colorRGBinInt = 1;
            if (waveformUiInfo.Color != null)
            {
                // Builds the same 0xRRGGBB value by writing each channel as two hex digits and
                // parsing the string. Example: R=16, G=32, B=48 gives "102030", which is 0x102030.
                colorRGBinInt = int.Parse(waveformUiInfo.Color.Color.R.ToString("X2") + waveformUiInfo.Color.Color.G.ToString("X2") + waveformUiInfo.Color.Color.B.ToString("X2"), NumberStyles.HexNumber);
            }
            lineLayer.addDataSet(dataSet, colorRGBinInt, waveForm.Name);

            return lineLayer;
        }

        private void winformHost_Loaded(object sender, RoutedEventArgs e)
        {
            // Shows the hosted WinForms chart once its host has loaded.
            winformHost.Visibility = Visibility.Visible;
        }
        private void DataPoint_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Rebuilds on a Y change only once the count equals the largest point count, then
            // restarts the count. Example: with 100 points, the first 100 notifications raise the
            // count to 100, and a Y change at the 101st rebuilds.
            if (_IsInitialized && e.PropertyName == "Y" && (_ListCount == this._xyDataPointCount))
            {
                CreateChart();
                _ListCount = 0;
            }
            else
            {
                _ListCount++;
            }
        }

        private void OnWaveformsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Add, Remove and Replace clear both range flags so the rebuilt chart applies every
            // axis range again; Move and Reset are ignored.
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                case NotifyCollectionChangedAction.Remove:
                case NotifyCollectionChangedAction.Replace:
                    this._IsYaxisLimitInitialize = false;
                    this._IsFirstYaxisInitialize = false;
                    this.CreateChart();
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Handles the waveform update event to refresh the ChartDirector XYChart.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The PropertyChangedEventArgs.</param>
        private void WaveForm_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            IWaveformViewModel waveForm = sender as IWaveformViewModel;
            if (waveForm == null || e == null)
            {
                return;
            }
            // Changes are ignored until CreateChart has stored a WaveformUiInfo in the waveform's
            // Tag.
            var uiWaveForm = waveForm.Tag as WaveformUiInfo;
            if (uiWaveForm == null)
            {
                return;
            }

            // Any of these properties rebuilds the whole chart; all other property names are
            // ignored.
            switch (e.PropertyName)
            {
                case "LineColor":
                case "KeyPoints":
                case "WaveformType":
                case "XyDataPoints":
                case "Y":
                case "X":
                case "VerticalAxis":
                    CreateChart();
                    break;

                default:
                    break;
            }
        }

        private void UpdateVerticalWaveform(IWaveformViewModel waveForm, WaveformUiInfo waveformUiInfo)
        {

            // Each X element becomes a vertical mark line on the x axis at its current value.
            foreach (IWaveformElementViewModel element in waveForm.X)
            {
                if (element != null)
                {
                    double XValue = element.CurrentValue;
                    // The color is read from the WaveformUiInfo kept in Tag, not from the
                    // parameter.
                    var uiWaveForm = waveForm.Tag as WaveformUiInfo;
                    int XcolorRGBinInt = 1;
                    if (uiWaveForm != null && uiWaveForm.Color != null)
                    {
                        XcolorRGBinInt = int.Parse(uiWaveForm.Color.Color.R.ToString("X2") + uiWaveForm.Color.Color.G.ToString("X2") + uiWaveForm.Color.Color.B.ToString("X2"), NumberStyles.HexNumber);
                    }
                    _XYChart.xAxis().addMark(XValue, XcolorRGBinInt).setLineWidth(1);
                    // The element's Tag records that the change handler is attached, so later
                    // rebuilds do not attach it again.
                    if (element.Tag == null || (bool)element.Tag == false)
                    {
                        element.Tag = true;
                        // The closure keeps the value drawn last; a CurrentValue notification
                        // rebuilds only when the value differs, and it stores the new value first
                        // so the same value does not rebuild twice.
                        element.PropertyChanged += new PropertyChangedEventHandler((s, e) =>
                        {
                            if (e.PropertyName == "CurrentValue" && XValue != element.CurrentValue)
                            {
                                XValue = element.CurrentValue;
                                CreateChart();
                            }
                        });
                    }
                }
            }

        }

        private void UpdateHorizontalWaveform(IWaveformViewModel waveform, WaveformUiInfo waveformUiInfo)
        {
            // Same as UpdateVerticalWaveform, but for Y elements: each becomes a horizontal mark
            // on the chart's main y axis, not on the waveform's own axis.
            foreach (IWaveformElementViewModel element in waveform.Y)
            {
                if (element != null)
                {
                    double YValue = element.CurrentValue;
                    var uiWaveForm = waveform.Tag as WaveformUiInfo;
                    int YcolorRGBinInt = 1;
                    if (uiWaveForm != null && uiWaveForm.Color != null)
                    {
                        YcolorRGBinInt = int.Parse(uiWaveForm.Color.Color.R.ToString("X2") + uiWaveForm.Color.Color.G.ToString("X2") + uiWaveForm.Color.Color.B.ToString("X2"), NumberStyles.HexNumber);
                    }
                    _XYChart.yAxis().addMark(YValue, YcolorRGBinInt).setLineWidth(1);

                    if (element.Tag == null || (bool)element.Tag == false)
                    {
                        element.Tag = true;
                        element.PropertyChanged += new PropertyChangedEventHandler((s, e) =>
                        {
                            if (e.PropertyName == "CurrentValue" && YValue != element.CurrentValue)
                            {
                                YValue = element.CurrentValue;
                                CreateChart();
                            }
                        });
                    }
                }
            }
        }

        private void UpdateXyLayer(IWaveformViewModel waveform, WaveformUiInfo waveformUiInfo)
        {
            if (waveform.XyDataPoints != null)
            {
                // A WaveformUiInfo created in this pass has no DataSeries, so a new line layer is
                // made; an existing layer instead gets the Y values added as another data set.
                if (waveformUiInfo.DataSeries == null)
                {
                    waveformUiInfo.DataSeries = this.CreateWaveformDataPlot(waveform, waveformUiInfo);
                }
                else
                {
                    // Returns without drawing when DataSeries is not a Layer.
                    var scatterLayer = waveformUiInfo.DataSeries as Layer;
                    if (scatterLayer == null)
                    {
                        return;
                    }
                    int index = 0;

                    double[] array = new double[waveform.XyDataPoints.Count()];

                    foreach (IWaveformCoordinateViewModel waveformCoordinate in waveform.XyDataPoints)
                    {
                        if (waveformCoordinate != null)
                        {
                            array[index] = waveformCoordinate.Y;
                            index++;
                        }
                    }


                    scatterLayer.addDataSet(array);
                }

            }
            else
            {
                // With no points, the stored layer reference is dropped, so a later pass starts a
                // new layer.
                if (waveformUiInfo.DataSeries != null)
                {
                    if (waveformUiInfo.DataSeries is Layer)
                    {
                        waveformUiInfo.DataSeries = null;
                    }
                }
            }
        }

        private void CreateXAxis(IWaveformViewModel waveform)
        {
            // Sized for every data point plus the extra X values. Example: 50 points and a
            // horizontal maximum give 51 slots, the last one holding the maximum.
            _XDataset = new double[waveform.XyDataPoints.Count() + this._XYPointsCollection.Count()];
            // Without a horizontal axis, the array keeps its zeros and no title is set.
            if (this._viewModel.HorizontalAxis != null)
            {
                // Removing the handler before adding it keeps exactly one subscription, however
                // often this runs.
                this._viewModel.HorizontalAxis.PropertyChanged -= this.HorizontalAxis_PropertyChanged;
                this._viewModel.HorizontalAxis.PropertyChanged += this.HorizontalAxis_PropertyChanged;

                var index = 0;
                foreach (var item in waveform.XyDataPoints)
                {
                    if (item != null)
                    {
                        this._XDataset[index] = item.X;
                        index++;
                    }
                }
                foreach (var item in this._XYPointsCollection)
                {
                    this._XDataset[index] = item;
                    index++;
                }
                _XYChart.xAxis().setTitle(_viewModel.HorizontalAxis.AxisLabel, "Arial", 9);
            }

        }

        private void HorizontalAxis_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            this._AxisViewModel = sender as IAxisViewModel;

            // Only Minimum and Maximum rebuild the chart; a new Maximum becomes the extra X value
            // in CreateChart.
            switch (e.PropertyName)
            {
                case "Minimum":
                case "Maximum":
                    CreateChart();
                    break;
            }

        }

        private void VerticalAxis_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            this._AxisViewModel = sender as IAxisViewModel;

            // Any property change on a vertical axis clears both range flags, so the rebuilt chart
            // applies the axis limits again.
            this._IsYaxisLimitInitialize = false;
            this._IsFirstYaxisInitialize = false;
            CreateChart();
        }

        private Axis CreateYAxis(IWaveformViewModel waveform)
        {
            Axis waveformYAxis = null;
            // This branch needs an auto axis from an earlier call; the first axis-less waveform
            // ever goes through the label branch below, which stores its axis in _AutoYaxis.
            if (waveform.VerticalAxis == null && _AutoYaxis != null)
            {
                if (this._AutoYAxisCount == 0)
                {
                    // The first axis-less waveform of a pass adds a new left axis, uses the
                    // waveform name as its viewer id and shifts the plot 60 px; later ones in the
                    // pass get the stored axis.
                    Axis YAxis = _XYChart.addAxis(Chart.Left, this._YAxisoffsetCount);
                    _AutoYaxis = YAxis;
                    chartViewer.syncLinearAxisWithViewPort(waveform.Name, YAxis);
                    this._YAxisoffsetCount = this._YAxisoffsetCount + 60;
                    _XYChart.setPlotArea(_YAxisoffsetCount, 20, _XYChart.getWidth() - (_YAxisoffsetCount + 20), _XYChart.getHeight() - 70);
                    this._AutoYAxisCount++;
                }
                return _AutoYaxis;
            }
            else
            {
                if (this._YAxislabelCollection != null)
                {
                    // Looks for an axis already made for the same label in this pass; labels are
                    // compared as strings, and null labels match each other.
                    var availAxis = _YAxislabelCollection.Where(whr => whr.Item1 == waveform.VerticalAxis?.AxisLabel).FirstOrDefault();
                    if (availAxis == null)
                    {
                        // CreateChart only calls this method after the first waveform, so
                        // _IsFirstItem is false there and a new left axis is added at the current
                        // offset.
                        if (!this._IsFirstItem)
                        {
                            waveformYAxis = _XYChart.addAxis(Chart.Left, this._YAxisoffsetCount);
                        }

                        // The new axis is registered under its label, even when the label is null.
                        this._YAxislabelCollection.Add(new CustomTuple<string, Axis>(waveform.VerticalAxis?.AxisLabel, waveformYAxis));

                        if (waveform.VerticalAxis != null && this._IsFirstItem == false)
                        {
                            waveformYAxis.setTitle(waveform.VerticalAxis.AxisLabel, "Arial", 9).setAlignment(Chart.Left);

                            chartViewer.syncLinearAxisWithViewPort(waveform.VerticalAxis.AxisLabel, waveformYAxis);
                            // Each added axis moves the plot 60 px to the right. Example: the
                            // offset grows from 65 to 125, and the plot area is set again to start
                            // there, 20 px from the right edge.
                            this._YAxisoffsetCount = this._YAxisoffsetCount + 60;
                            _XYChart.setPlotArea(_YAxisoffsetCount, 20, _XYChart.getWidth() - (_YAxisoffsetCount + 20), _XYChart.getHeight() - 70);
                        }
                        else if (waveform.VerticalAxis != null && this._IsFirstItem == true)
                        {
                            _XYChart.yAxis().setRounding(false, false);
                            this._IsFirstItem = false;
                        }
                        else
                        {
                            _AutoYaxis = waveformYAxis;
                        }
                    }
                    else
                    {
                        // A matching label reuses that axis; if the axis stored for it is null,
                        // the method returns null.
                        if (availAxis.Item2 != null)
                        {
                            waveformYAxis = availAxis.Item2;
                        }
                    }
                }
                else
                {
                    // When the map is null, as after Dispose, each waveform gets its own new axis.
                    waveformYAxis = _XYChart.addAxis(Chart.Left, this._YAxisoffsetCount);
                    this._YAxisoffsetCount = this._YAxisoffsetCount + 60;
                    _XYChart.setPlotArea(_YAxisoffsetCount, 20, _XYChart.getWidth() - (_YAxisoffsetCount + 20), _XYChart.getHeight() - 70);
                }
            }
            return waveformYAxis;
        }

        private void OnYAxisRangeUpdate(string axis, IAxisViewModel verticalAxis)
        {
            // A null or empty axis id falls back to the main "y" id.
            if (string.IsNullOrEmpty(axis))
                axis = "y";

            // The range defaults to 0–100. A minimum sets the start, and a maximum replaces 100
            // only when a minimum is present and below it. Example: min 5 and max 3 give 5 to 100,
            // and max 50 with no minimum gives 0 to 100.
            double startValue = 0;
            double endValue = 100;

            if (verticalAxis != null)
            {
                if (verticalAxis.Minimum != null)
                {
                    startValue = (double)verticalAxis.Minimum;
                    if (verticalAxis.Maximum != null && verticalAxis.Minimum < verticalAxis.Maximum)
                        endValue = (double)verticalAxis.Maximum;
                }
                // While the first waveform is being drawn, the main y axis also takes this axis
                // label as its title.
                if (this._IsFirstItem)
                    this._XYChart.yAxis().setTitle(verticalAxis.AxisLabel, "Arial", 9).setAlignment(Chart.Left);

            }
            // The range is set on the viewer under the given id, and the viewer is then asked to
            // update its view port and chart.
            chartViewer.setFullRange(axis, startValue, endValue);
            chartViewer.updateViewPort(true, false);
        }

        /// <summary>
        /// Counts open overlays by id. Showing one swaps the hosted control for a snapshot, since a
        /// hosted WinForms window draws above WPF content; hiding the last one clears the snapshot
        /// and shows the host again.
        /// </summary>
        private void OnOverlayEventHandler(Guid invokeId, object value, Overlay overlay, bool visibility)
        {
            if (!visibility)
            {
                if (this._OverlayCount > 0)
                {
                    // Ids not recorded as shown are ignored, so a repeated hide does not lower the
                    // count twice.
                    if (this._InvokeIdCollection != null && this._InvokeIdCollection.Contains(invokeId))
                    {
                        this._InvokeIdCollection?.Remove(invokeId);
                        this._OverlayCount--;
                        // The host comes back only when the count reaches zero and the viewer
                        // reports itself not visible.
                        if (!this.chartViewer.Visible && this._OverlayCount == 0)
                        {
                            TempImage.Source = null;
                            TempImage.Visibility = Visibility.Hidden;
                            winformHost.Visibility = Visibility.Visible;
                        }
                    }
                }
            }
            else
            {
                // A snapshot is taken only while the viewer reports itself visible.
                if (this.chartViewer.Visible)
                {
                    TempImage.Source = this.GetScreenInt();
                    TempImage.Visibility = Visibility.Visible;
                    this.winformHost.Visibility = Visibility.Hidden;
                }

                // Each shown overlay is counted, even when no snapshot was taken.
                this._InvokeIdCollection?.Add(invokeId);
                this._OverlayCount++;
            }

        }
        /// <summary>
        /// Captures the viewer's client area into a frozen WPF bitmap: PrintWindow draws the window
        /// into a GDI bitmap, the bitmap handle is converted to a BitmapSource, and the handle is
        /// deleted in finally because GetHbitmap creates a GDI object the caller must free.
        /// </summary>
        public BitmapSource GetScreenInt()
        {
            System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(this.chartViewer.ClientRectangle.Width,
                this.chartViewer.ClientRectangle.Height);

            System.Drawing.Graphics hdcBitmap = System.Drawing.Graphics.FromImage(bmp);
            // Flags 0 asks PrintWindow for the whole window, not only the client area.
            PrintWindow(this.chartViewer.Handle, hdcBitmap.GetHdc(), 0);
            hdcBitmap.ReleaseHdc();
            hdcBitmap.Flush();
            hdcBitmap.Dispose();

            IntPtr hBitmap = bmp.GetHbitmap();
            BitmapSource bmpSource;
            try
            {
                bmpSource = Imaging.CreateBitmapSourceFromHBitmap(
                    hBitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            }
            finally
            {
                DeleteObject(hBitmap);
            }
            // Freezing makes the bitmap read-only and usable from other threads.
            bmpSource.Freeze();

            bmp.Dispose();
            bmp = null;
            return bmpSource;
        }



        /// <summary>
        /// Win32 imports used by GetScreenInt.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool PrintWindow(IntPtr hwnd, IntPtr hDC, uint nFlags);

        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        private void OnBtnZoomOutClicked(object sender, RoutedEventArgs e)
        {

            // The four toggles act like a radio group: checking one sets the viewer's mouse mode
            // and unchecks the others, while unchecking does nothing.
            var toggle = sender as ToggleButton;
            if (toggle.IsChecked == true)
            {
                this.chartViewer.MouseUsage = WinChartMouseUsage.ZoomOut;
                this.chartViewer.ZoomDirection = WinChartDirection.HorizontalVertical;
                this.chartViewer.ScrollDirection = WinChartDirection.HorizontalVertical;

                btnZmIn.IsChecked = false;
                btnZmReset.IsChecked = false;
                btnPanning.IsChecked = false;
            }
        }

        private void OnBtnResetClicked(object sender, RoutedEventArgs e)
        {
            var toggle = sender as ToggleButton;
            if (toggle.IsChecked == true)
            {
                // Shows the full range on both axes and clears both range flags, so the next
                // rebuild applies the axis limits again, then rebinds the main axes before
                // updating the view port.
                this.chartViewer.MouseUsage = WinChartMouseUsage.Default;
                this.chartViewer.ViewPortWidth = 1;
                this.chartViewer.ViewPortHeight = 1;
                this.chartViewer.ViewPortLeft = 0;
                this.chartViewer.ViewPortTop = 0;
                this._IsFirstYaxisInitialize = false;
                this._IsYaxisLimitInitialize = false;
                chartViewer.syncLinearAxisWithViewPort("x", _XYChart.xAxis());
                chartViewer.syncLinearAxisWithViewPort("y", _XYChart.yAxis());
                chartViewer.updateViewPort(true, false);

                btnPanning.IsChecked = false;
                btnZmIn.IsChecked = false;
                btnZmOut.IsChecked = false;
                // The reset toggle unchecks itself, so it behaves like a push button.
                btnZmReset.IsChecked = false;
            }
        }

        private void OnBtnZoomInClicked(object sender, RoutedEventArgs e)
        {
            var toggle = sender as ToggleButton;
            if (toggle.IsChecked == true)
            {
                this.chartViewer.MouseUsage = WinChartMouseUsage.ZoomIn;
                this.chartViewer.ZoomDirection = WinChartDirection.HorizontalVertical;
                this.chartViewer.ScrollDirection = WinChartDirection.HorizontalVertical;

                btnZmOut.IsChecked = false;
                btnZmReset.IsChecked = false;
                btnPanning.IsChecked = false;

            }
        }

        private void onBtnPanEnabled(object sender, RoutedEventArgs e)
        {
            var toggle = sender as ToggleButton;
            if (toggle.IsChecked == true)
            {
                // Dragging scrolls the view in both directions, with a hand cursor.
                this.chartViewer.MouseUsage = WinChartMouseUsage.ScrollOnDrag;
                this.chartViewer.ScrollCursor = System.Windows.Forms.Cursors.Hand;
                this.chartViewer.ZoomDirection = WinChartDirection.HorizontalVertical;
                this.chartViewer.ScrollDirection = WinChartDirection.HorizontalVertical;

                btnZmOut.IsChecked = false;
                btnZmReset.IsChecked = false;
                btnZmIn.IsChecked = false;
            }
        }

        /// <summary>
        /// Cleans up the UI when the view is no longer used.
        /// </summary>
        public void Dispose()
        {
            // All cleanup happens in UninitializeGraph.
            this.UninitializeGraph();
        }

        private void UninitializeGraph()
        {
            {
                // The view-model and waveform handlers are removed only when VisibleWaveforms is
                // not null; the overlay ids, viewport handler and horizontal axis handler below
                // are handled in any case.
                if (this._viewModel.VisibleWaveforms != null)
                {

                    // Removing a newly built delegate works because delegates for the same method
                    // and target compare equal.
                    this._viewModel.PropertyChanged -= new PropertyChangedEventHandler(this.OnGraphPropertyChanged);
                    this._viewModel.GraphUpdated -= this.OnGraphUpdated;
                    if (this._viewModel.DeviceUiInstanceManager != null && this._viewModel.DeviceUiInstanceManager.WindowFactory != null)
                        this._viewModel.DeviceUiInstanceManager.WindowFactory.OverlayEventHandlerCallback -= OnOverlayEventHandler;
                    this._viewModel.VisibleWaveforms.CollectionChanged -= OnWaveformsCollectionChanged;
                    foreach (var waveForm in this._viewModel.VisibleWaveforms)
                    {
                        if (waveForm != null)
                        {
                            if (waveForm.VerticalAxis != null)
                            {
                                waveForm.VerticalAxis.PropertyChanged -= VerticalAxis_PropertyChanged;
                            }

                            if (waveForm.XyDataPoints != null)
                            {
                                foreach (var datapoint in waveForm.XyDataPoints)
                                {
                                    datapoint.PropertyChanged -= this.DataPoint_PropertyChanged;
                                }
                            }

                            // Each X and Y element of the waveform is disposed along with the
                            // view.
                            if (waveForm.X != null)
                            {
                                foreach (var waveformElementX in waveForm.X)
                                {
                                    waveformElementX.Dispose();
                                }
                            }

                            if (waveForm.Y != null)
                            {
                                foreach (var waveformElementY in waveForm.Y)
                                {
                                    waveformElementY.Dispose();
                                }
                            }

                            waveForm.PropertyChanged -= this.WaveForm_PropertyChanged;
                            // The shared collections are cleared and set to null at the first
                            // waveform that has a WaveformUiInfo, and that info loses its
                            // key-point series and axis.
                            var uiWaveForm = waveForm.Tag as WaveformUiInfo;
                            if (uiWaveForm != null)
                            {
                                if (_YAxislabelCollection != null)
                                {
                                    this._YAxislabelCollection.Clear();
                                    this._YAxislabelCollection = null;
                                }
                                if (_XYPointsCollection != null)
                                {
                                    this._XYPointsCollection.Clear();
                                    this._XYPointsCollection = null;
                                }
                                uiWaveForm.KeyPointsSeries = null;
                                uiWaveForm.YAxis = null;
                                this._defaultLineColorIndex = 0;
                            }
                        }
                    }

                }
                if (this._InvokeIdCollection != null)
                {
                    this._InvokeIdCollection.Clear();
                    this._InvokeIdCollection = null;
                }
                chartViewer.ViewPortChanged -= ChartViewer_ViewPortChanged;
                if (this._viewModel.HorizontalAxis != null)
                    this._viewModel.HorizontalAxis.PropertyChanged -= this.HorizontalAxis_PropertyChanged;
            }
        }
    }
}
