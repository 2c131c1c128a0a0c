/*
 * Plots live parameter values from a chart view model as line series over time, using a hosted
 * chart viewer inside a WPF content control. The view model's ChartUpdated event runs a one-time
 * setup that sizes the buffers, sets the viewport and subscribes to events. Each ChartRefreshed
 * event then queues a full rebuild of a new XYChart on the dispatcher. A rebuild writes the
 * current time and each parameter's current value into fixed-length arrays, which fill from the
 * front and then shift left by one. It slices the visible window and adds one line layer per
 * parameter, with extra Y axes for later sources. Per-parameter history lives in each parameter's
 * Tag as a double array, and axis limits are kept per axis name in LocalVerticalAxis entries.
 * Overlay events swap the native chart for a snapshot image while overlays are shown.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ChartDirector;
using Fdi.Ui;
using Fdi.Ui.DataModel;
using Fdi.Ui.View.Charts.AxisChart;
using Fdi.Ui.ViewModel;
using Microsoft.Win32;
using Axis = ChartDirector.Axis;
using Chart = ChartDirector.Chart;
using DispatcherTimer = System.Windows.Threading.DispatcherTimer;

namespace Fdi.Ui.View.Charts;

/// <summary>
///     Interaction logic for AxisLineChart.xaml
/// </summary>
public partial class AxisLineChart : ContentControl, IDisposable
{
    #region Fields

    /// <summary>
    /// Supplies the sources, parameters, cycle time, chart type and size; its events are subscribed
    /// in the constructor and removed again in Dispose.
    /// </summary>
    private readonly IChartViewModel _viewModel;
    /// <summary>
    /// Set by OnChartUpdated after InitializeChart has run, so setup happens once however often
    /// ChartUpdated fires.
    /// </summary>
    private bool _isChartInitialized;
    /// <summary>
    /// Replaced with a new chart on every draw; InitializeChart only creates a first placeholder.
    /// </summary>
    private XYChart _XYChart;
    /// <summary>
    /// One slot per sample, length _DataSize, written at _CurrentIndex in step with every
    /// parameter's value array.
    /// </summary>
    private DateTime[] _TimeStamps;
    /// <summary>
    /// The part of _TimeStamps inside the current viewport, used as X data for time-based layers.
    /// </summary>
    private DateTime[] _ViewPortTimeStamps;
    private DateTime _StartTime;
    /// <summary>
    /// Next slot to write in _TimeStamps and in every parameter buffer. It stops growing at
    /// _DataSize, after which the arrays shift instead; sweep charts wrap it back to 0 at
    /// _sweepLength.
    /// </summary>
    private ulong _CurrentIndex;
    /// <summary>
    /// Y axis shared by sources that have no vertical axis of their own.
    /// </summary>
    private Axis _AutoYaxis;
    private string[] _LabelList;
    /// <summary>
    /// Set in Dispose; both draw methods return at once when it is true, so queued refreshes do
    /// nothing afterwards.
    /// </summary>
    private bool _IsDisposing;
    /// <summary>
    /// While false, SetYAxisLimit pushes the stored limits to the viewer with setFullRange. Range
    /// changes, source add or remove, and the reset button clear it.
    /// </summary>
    private bool _IsYaxisLimitInitialize;
    private bool _IsFirstYaxisInitialize;
    /// <summary>
    /// Counts the shared automatic axes created during the current draw; reset at the start of each
    /// draw.
    /// </summary>
    private int _AutoYAxisCount;
    private ObservableCollection<Legends> _LegendCollection;
    /// <summary>
    /// Palette position passed by ref to Palette.GetLineColor. It is reset per draw so default
    /// colors are handed out in the same order on every rebuild.
    /// </summary>
    private int _DefaultLineColorIndex;
    /// <summary>
    /// Overlays currently shown; the native chart is restored only when this returns to zero.
    /// </summary>
    private int _OverlayCount;
    /// <summary>
    /// Number of sweep slots, computed in InitializeChart as Length divided by CycleTime, plus one.
    /// </summary>
    private int _sweepLength;
    /// <summary>
    /// Becomes true after the first wrap of a sweep and turns on the moving position mark.
    /// </summary>
    private bool _startSweepingData;
    private bool _isSweepChartDataInitialized;
    private string[] _SweepLabels;
    /// <summary>
    /// X position of the sweep mark; reset to 0 on wrap and advanced by one per draw.
    /// </summary>
    private double _SweepIndex;
    /// <summary>
    /// Keeps OnSystemTimeChanged from filling the gap again until the next DrawChart clears it.
    /// </summary>
    private bool _IsTimeChangedCalled;
    /// <summary>
    /// Ids of overlays opened through the overlay callback, so that a hide event can be matched to
    /// an earlier show.
    /// </summary>
    private List<Guid> _InvokeIdCollection;
    /// <summary>
    /// One entry per axis name, created lazily; SetYAxisLimit and OnRangeChanged only ever widen
    /// its limits.
    /// </summary>
    private ObservableCollection<LocalVerticalAxis> _VerticalAxisCollection;
    private ResourceManager _ResourceManager;
    /// <summary>
    /// Buffer length for strip and scope charts, giving an X range of 0 to 10000; InitializeChart
    /// replaces it for sweep charts.
    /// </summary>
    private ulong _DataSize = 10001;
    private DateTime _EndTime = DateTime.MinValue;
    /// <summary>
    /// Left pixel offset for the next added Y axis. Each extra axis adds 60 and shrinks the chart
    /// width by the same amount; every refresh restarts it at 60.
    /// </summary>
    private int _YAxisoffsetCount = 5;
    /// <summary>
    /// Maps an axis label to the axis created for it in the current chart, so sources with the same
    /// label share one axis; cleared before each rebuild.
    /// </summary>
    private ObservableCollection<CustomTuple<string, Axis>> _YAxislabelCollection = new ObservableCollection<CustomTuple<string, Axis>>();

    #endregion

    #region Constructor

    public AxisLineChart(IChartViewModel viewModel, ResourceManager resourceManager)
    {
        _ResourceManager = resourceManager;
        // The control's Language is set from the view model's culture before InitializeComponent,
        // so bindings in the loaded XAML format with that culture.
        var language = XmlLanguage.GetLanguage(viewModel.CurrentCulture.Name);
        SetValue(LanguageProperty, language);
        InitializeComponent();
        _InvokeIdCollection = new List<Guid>();
        // The host stays collapsed until winformHost_Loaded shows it.
        winformHost.Visibility = Visibility.Collapsed;
        _LegendCollection = new ObservableCollection<Legends>();
        // SystemEvents.TimeChanged is a static event, so it keeps this control referenced until
        // Dispose removes the handler.
        SystemEvents.TimeChanged += OnSystemTimeChanged;

        var assembly = Assembly.GetExecutingAssembly();
        if (assembly != null)
        {
            // The embedded license text is read and handed to the chart library before any chart
            // is built.
            using (var licenseStream = assembly.GetManifestResourceStream("Fdi.Ui.View.Charts.License.txt"))
            {
                Chart.setLicenseCode(new StreamReader(licenseStream).ReadToEnd());
            }
        }

        // Setting the view model as DataContext lets the header's "Label" binding resolve against
        // it.
        DataContext = viewModel;
        _viewModel = viewModel;
        _chartHeader.SetBinding(TextBlock.TextProperty, new Binding("Label"));
        // ChartUpdated triggers the one-time initialization; ChartRefreshed triggers every redraw.
        viewModel.ChartUpdated += OnChartUpdated;
        viewModel.ChartRefreshed += OnChartDataRefreshed;

        // The overlay callback is wired only when both the instance manager and its window factory
        // exist, and Dispose applies the same test.
        if (viewModel.DeviceUiInstanceManager != null && viewModel.DeviceUiInstanceManager.WindowFactory != null)
        {
            viewModel.DeviceUiInstanceManager.WindowFactory.OverlayEventHandlerCallback += OnOverlayEventHandler;
        }
    }

    #endregion

    #region Chart-Methods

    private void OnSystemTimeChanged(object sender, EventArgs e)
    {
        // Runs only once per clock change and only when samples exist, because it reads the
        // previous timestamp at _CurrentIndex - 1.
        if (_IsTimeChangedCalled || _CurrentIndex == 0)
        {
            return;
        }

        _IsTimeChangedCalled = true;
        var lastTimeStamp = _TimeStamps[_CurrentIndex - 1];
        // A positive gap means the clock moved forward past the last sample, and the gap is filled
        // with synthetic timestamps; otherwise the history is cleared below.
        var elapsed = DateTime.Now.Subtract(lastTimeStamp);
        if (elapsed.TotalSeconds > 0)
        {
            // Converts the gap into cycles, with CycleTime in milliseconds. For example, a 5.5 s
            // gap at a 1000 ms cycle gives 5.5, and the ulong loop runs for cycle 0 to 5, six
            // times. Only timestamps are added; parameter values are not written here.
            var missedCycles = double.Parse(elapsed.TotalSeconds.ToString()) / (_viewModel.CycleTime / 1000d);
            for (ulong cycle = 0; cycle < missedCycles; cycle++)
            {
                if (_CurrentIndex < _DataSize)
                {
                    _TimeStamps[_CurrentIndex] = _TimeStamps[_CurrentIndex - 1].AddMilliseconds(_viewModel.CycleTime);
                    _CurrentIndex++;
                }
                else
                {
                    ShiftXAxisDataPoints(_TimeStamps, _TimeStamps[_CurrentIndex - 1].AddMilliseconds(_viewModel.CycleTime));
                }

                // Keeps the window's right edge on the newest slot. For example, index 1000 of
                // 10001 slots with width 0.06 gives a left of 0.1 - 0.06 = 0.04, clamped at 0.
                chartViewer.ViewPortLeft = Math.Max(0, (double)_CurrentIndex / (_DataSize - 1) - chartViewer.ViewPortWidth);
                chartViewer.updateViewPort(true, false);
            }

            // After the catch-up, the viewport is moved right by a further 0.15 of the full range.
            chartViewer.ViewPortLeft += 0.15;
            return;
        }

        // The clock moved back, so the stored timestamps lie ahead of now and all history is
        // dropped.
        OnClearHistory(_viewModel?.Sources);
    }

    private void OnChartDataRefreshed(object sender, EventArgs e)
    {
        // BeginInvoke queues the redraw on the control's dispatcher thread. Any exception while
        // drawing is caught and discarded, so the previously assigned chart stays shown.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            try
            {
                // Every rebuild starts with a new XYChart that has no extra axes, so the axis
                // offset and the label-to-axis map are reset first.
                _YAxisoffsetCount = 60;
                _YAxislabelCollection?.Clear();
                if (_viewModel.Type == ChartTypeT.Sweep)
                {
                    DrawSweepChart();
                }
                else
                {
                    DrawChart();
                }
            }
            catch (Exception)
            {
            }
        }));
    }

    private void DrawSweepChart()
    {
        if (_IsDisposing)
        {
            return;
        }

        // Restarting the palette index means each parameter gets the same default color on every
        // rebuild.
        _DefaultLineColorIndex = 0;
        if (!_isSweepChartDataInitialized)
        {
            InitializeSweepChartData();
        }

        // Wrap: once the index reaches the sweep length, writing restarts at slot 0 and overwrites
        // older values in place, and the mark starts from 0.
        if (_CurrentIndex >= (ulong)_sweepLength)
        {
            _CurrentIndex = 0;
            _SweepIndex = 0;
            _startSweepingData = true;
        }

        // Converts viewport fractions into slot indices. For example, with range 0 to 10000, left
        // 0.5 and width 0.06, startIndex is 5000, the right edge is 5600 and noOfPoints is 601.
        var startIndex = (int)Math.Floor(chartViewer.getValueAtViewPort("x", chartViewer.ViewPortLeft));
        var noOfPoints = (int)Math.Ceiling(chartViewer.getValueAtViewPort("x", chartViewer.ViewPortLeft + chartViewer.ViewPortWidth)) - startIndex + 1;
        // The label of the slot written now is replaced with the wall-clock time, so each label
        // shows when its slot was last filled.
        _SweepLabels[_CurrentIndex] = DateTime.Now.ToString("HH:mm:ss");

        // The width leaves 100 px plus the space already reserved for extra Y axes; the height
        // leaves 30 px.
        _XYChart = new XYChart((int)ActualWidth - 100 - _YAxisoffsetCount, (int)ActualHeight - 30);
        _XYChart.setClipping(0);
        _XYChart.yAxis().setRounding(false, false);
        var labelsCount = GetLabelsCount();
        var isFirstSource = true;
        _AutoYAxisCount = 0;

        // The first usable source is drawn on the chart's main Y axis. Each later source gets an
        // axis from OnCreateLinearAxis, which is also stored in the source's Tag.
        foreach (var source in _viewModel.Sources)
        {
            if (source == null || source.Parameters == null || source.Parameters.Count <= 0)
            {
                continue;
            }

            if (isFirstSource)
            {
                UpdateSingleSourceLayer(source, startIndex, noOfPoints);
                isFirstSource = false;
                continue;
            }

            var axis = OnCreateLinearAxis(source);
            source.Tag = axis;
            foreach (var parameter in source.Parameters)
            {
                if (parameter != null && parameter.Value != double.NaN)
                {
                    var layer = CreateChartSeries(source, parameter, startIndex, noOfPoints);
                    layer.setUseYAxis(axis);
                    layer.setXData(_ViewPortTimeStamps);
                }
            }

            // In sweep mode later sources only recompute limits while the flag is still false, and
            // the flag is set to true right after this loop.
            if (!_IsYaxisLimitInitialize)
            {
                SetYAxisLimit(source.Name, source);
            }
        }

        _IsYaxisLimitInitialize = true;
        UpdateButtonsState();

        if (_CurrentIndex > 0 && _viewModel?.Sources?.Count > 0)
        {
            _XYChart.xAxis().setLabels(_SweepLabels);
            // Integer step between labelled slots. For example, 61 slots with 6 labels gives (61 -
            // 1) / 6 = 10, so slots 0, 10 and so on up to 60 are labelled.
            _XYChart.xAxis().setLabelStep((_sweepLength - 1) / labelsCount);
            _XYChart.xAxis().setLabelStyle("Arial", 8, 0);
            _XYChart.xAxis().setTitle(_ResourceManager.GetString("RES_TIME"), "Arial Bold", 10);
        }

        // Advancing after the layers are built means the next draw writes the following slot.
        if (_CurrentIndex < _DataSize)
        {
            _CurrentIndex++;
        }

        if (_startSweepingData)
        {
            // Draws a 2-px vertical mark at the current sweep slot, showing where the next
            // overwrite happens.
            _XYChart.xAxis().addMark(_SweepIndex, 0x00de17).setWidth(2);
            _SweepIndex++;
        }

        chartViewer.updateViewPort(true, false);
        chartViewer.Chart = _XYChart;
    }

    private void InitializeSweepChartData()
    {
        // Labels are filled in advance, starting now and one cycle apart; at a 500 ms cycle,
        // neighbouring labels can repeat because they show whole seconds only.
        var now = DateTime.Now;
        _SweepLabels = new string[_sweepLength];
        double offset = 0;
        for (var i = 0; i < _sweepLength; i++)
        {
            _SweepLabels[i] = now.AddMilliseconds(offset).ToString("HH:mm:ss");
            offset += _viewModel.CycleTime;
        }

        _isSweepChartDataInitialized = true;
    }

    private void DrawChart()
    {
        if (_IsDisposing)
        {
            return;
        }

        // Clearing the flag lets the next clock change be handled again.
        if (_IsTimeChangedCalled)
        {
            _IsTimeChangedCalled = false;
        }

        if (_CurrentIndex < _DataSize)
        {
            // The timestamp goes into the same slot that the value writers use in this draw; the
            // index is only advanced near the end.
            _TimeStamps[_CurrentIndex] = DateTime.Now;
        }
        else
        {
            ShiftXAxisDataPoints(_TimeStamps, DateTime.Now);
        }

        _DefaultLineColorIndex = 0;

        // Keep following the latest value while the view port shows the end of the data.
        if (_CurrentIndex - 1 == Math.Ceiling(chartViewer.getValueAtViewPort("x", chartViewer.ViewPortLeft + chartViewer.ViewPortWidth)))
        {
            // For example, at index 1000 with 10001 slots and width 0.06, left becomes 0.1 - 0.06
            // = 0.04, so the window covers slots 400 to 1000.
            chartViewer.ViewPortLeft = (double)_CurrentIndex / (_DataSize - 1) - chartViewer.ViewPortWidth;
        }

        var startIndex = (int)Math.Floor(chartViewer.getValueAtViewPort("x", chartViewer.ViewPortLeft));
        var noOfPoints = (int)Math.Ceiling(chartViewer.getValueAtViewPort("x", chartViewer.ViewPortLeft + chartViewer.ViewPortWidth)) - startIndex + 1;
        // The same slice feeds both the layer X data and the label range below.
        _ViewPortTimeStamps = (DateTime[])Chart.arraySlice(_TimeStamps, startIndex, noOfPoints);

        _XYChart = new XYChart((int)ActualWidth - 100 - _YAxisoffsetCount, (int)ActualHeight - 30);
        _XYChart.setClipping(0);
        _XYChart.yAxis().setRounding(false, false);
        var labelsCount = GetLabelsCount();

        _StartTime = _ViewPortTimeStamps[0];
        // The end time assumes evenly spaced cycles instead of reading the last visible timestamp.
        // For example, 601 visible points at 1000 ms give start + 600 s.
        _EndTime = _ViewPortTimeStamps[0].AddMilliseconds(_viewModel.CycleTime * Math.Max(1, _ViewPortTimeStamps.Length - 1));
        // The first pass places labels one minute apart, so with 11 labels the last one reads
        // start + 600 s.
        _LabelList = new string[labelsCount];
        for (var i = 0; i < labelsCount; i++)
        {
            _LabelList[i] = i == 0
                ? _StartTime.AddSeconds(i).ToString("HH:mm:ss")
                : _StartTime.AddSeconds(i * 60).ToString("HH:mm:ss");
        }

        // If the last minute label doesn't match the end time, the labels are spread evenly
        // instead. For example, from 10:00:00 to 10:02:30 with 6 labels the step is 150 / 5 = 30
        // s, giving 10:00:00, 10:00:30, and so on to 10:02:30.
        if (_EndTime.ToString("HH:mm:ss") != _LabelList[_LabelList.Length - 1])
        {
            var range = _EndTime.Subtract(_StartTime);
            var step = double.Parse(range.TotalSeconds.ToString()) / (labelsCount - 1);
            for (var i = 0; i < labelsCount; i++)
            {
                _LabelList[i] = i == 0
                    ? _StartTime.AddSeconds(i).ToString("HH:mm:ss")
                    : _StartTime.AddSeconds(i * step).ToString("HH:mm:ss");
            }
        }

        var isFirstSource = true;
        _AutoYAxisCount = 0;
        // Same layout as the sweep draw: the first source goes on the main axis and each later
        // source on an axis from OnCreateLinearAxis.
        foreach (var source in _viewModel.Sources)
        {
            if (source == null || source.Parameters == null || source.Parameters.Count <= 0)
            {
                continue;
            }

            if (isFirstSource)
            {
                UpdateSingleSourceLayer(source, startIndex, noOfPoints);
                isFirstSource = false;
                continue;
            }

            var axis = OnCreateLinearAxis(source);
            source.Tag = axis;
            foreach (var parameter in source.Parameters)
            {
                if (parameter != null && parameter.Value != double.NaN)
                {
                    var layer = CreateChartSeries(source, parameter, startIndex, noOfPoints);
                    layer.setUseYAxis(axis);
                    if (_viewModel.Type != ChartTypeT.Sweep)
                    {
                        // Points are placed at their recorded times rather than at slot positions.
                        layer.setXData(_ViewPortTimeStamps);
                    }
                }
            }

            // Unlike the sweep draw, limits are rechecked for every later source on every refresh.
            SetYAxisLimit(source.Name, source);
        }

        _IsYaxisLimitInitialize = true;
        UpdateButtonsState();

        if (_CurrentIndex > 0 && _viewModel?.Sources?.Count > 0)
        {
            // The date scale spans the visible window and uses the precomputed labels, formatted
            // as hours, minutes and seconds.
            _XYChart.xAxis().setDateScale2(_StartTime, _EndTime, _LabelList);
            _XYChart.xAxis().setLabelFormat("{value|hh:mm:ss}");
            _XYChart.xAxis().setLabelStyle("Arial", 8, 0);
            _XYChart.xAxis().setTitle(_ResourceManager.GetString("RES_TIME"), "Arial Bold", 10);
        }

        // Once the index reaches _DataSize it stays there, and later writes shift the arrays
        // instead.
        if (_CurrentIndex < _DataSize)
        {
            _CurrentIndex++;
        }

        // Scope charts restart their trace once the wall clock passes the computed window end; the
        // history is cleared after this draw's layers are already built.
        if (_viewModel.Type == ChartTypeT.Scope && DateTime.Now > _EndTime)
        {
            OnClearHistory(_viewModel.Sources);
        }

        chartViewer.updateViewPort(true, false);
        chartViewer.Chart = _XYChart;
    }

    private void UpdateButtonsState()
    {
        // The zoom and pan buttons are disabled while there are no sources.
        if (_viewModel.Sources?.Count == 0)
        {
            Sp_Btns.IsEnabled = false;
        }
        else if (_viewModel.Sources?.Count != 0 && !Sp_Btns.IsEnabled)
        {
            Sp_Btns.IsEnabled = true;
        }
    }

    /// <summary>
    /// The label count depends on the view model's width: 6 for Small and below, 8 for Medium, 11
    /// for larger sizes or when there is no view model. The same count sets the default window of
    /// (count - 1) * 60 slots.
    /// </summary>
    private int GetLabelsCount()
    {
        if (_viewModel == null)
        {
            return 11;
        }

        int labelsCount;
        switch (_viewModel.Width)
        {
            case SizeT.XXXSmall:
            case SizeT.XXSmall:
            case SizeT.XSmall:
            case SizeT.Small:
                labelsCount = 6;
                break;
            case SizeT.Medium:
                labelsCount = 8;
                break;
            default:
                labelsCount = 11;
                break;
        }

        return labelsCount;
    }

    private void OnChartUpdated(object sender, EventArgs e)
    {
        if (!_isChartInitialized)
        {
            // Setup needs the view model's type, length and cycle time, so it waits for the first
            // ChartUpdated event.
            InitializeChart();
            _isChartInitialized = true;
        }
    }

    private void InitializeChart()
    {
        if (_viewModel.Type == ChartTypeT.Sweep)
        {
            // Sweep buffers are exactly one sweep long. For example, Length 60000 with CycleTime
            // 1000 gives 61 slots.
            _sweepLength = (int)((double)_viewModel.Length / _viewModel.CycleTime) + 1;
            _DataSize = (ulong)_sweepLength;
        }

        LegendeItems.ItemsSource = _LegendCollection;
        // The timestamp buffer is allocated once here; parameter buffers are created lazily on
        // first draw.
        _TimeStamps = new DateTime[_DataSize];
        _XYChart = new XYChart((int)ActualWidth - 90 - _YAxisoffsetCount, (int)ActualHeight - 30);
        ((INotifyCollectionChanged)_viewModel?.Sources).CollectionChanged += OnSourcesChanged;

        // The viewer's X range is in slot indices, so all viewport fractions map onto 0 to
        // _DataSize - 1.
        chartViewer.setFullRange("x", 0, _DataSize - 1);
        // For example, 11 labels give 600 slots, and with 10001 slots the width is 600 / 10000 =
        // 0.06.
        double visibleRange = (GetLabelsCount() - 1) * 60;
        chartViewer.ViewPortWidth = visibleRange / (_DataSize - 1);
        chartViewer.ViewPortLeft = 0;
        // The full-range span here is _DataSize - 1, so with 10001 slots the limit is 10 / 10000 =
        // 0.001, which means zooming can't go below 10 slots.
        chartViewer.ZoomInWidthLimit = 10 / (chartViewer.getValueAtViewPort("x", 1) - chartViewer.getValueAtViewPort("x", 0));
        chartViewer.Chart = _XYChart;
        // The handler stops the viewport from scrolling past the newest sample.
        chartViewer.ViewPortChanged += OnViewPortChanged;

        // Range edits on a source's axis view model are forwarded to OnRangeChanged.
        foreach (var source in _viewModel?.Sources)
        {
            if (source != null && source.VerticalAxis != null)
            {
                source.VerticalAxis.PropertyChanged += VerticalAxis_PropertyChanged;
            }
        }
    }

    private void VerticalAxis_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        var axisViewModel = sender as IAxisViewModel;
        var propertyName = e.PropertyName;
        // Only changes to Minimum or Maximum affect the plotted range.
        if (propertyName == "Maximum" || propertyName == "Minimum")
        {
            OnRangeChanged(axisViewModel);
        }
    }

    private void OnRangeChanged(IAxisViewModel axisViewModel)
    {
        // Nothing is merged unless Minimum has a value, but the flag reset and viewport update
        // below run in every case.
        if (axisViewModel != null && axisViewModel.Minimum.HasValue)
        {
            // The source is matched by axis name; GetVerticalAxis returns null when no entry
            // exists yet for that name.
            var source = _viewModel.Sources.Where(whr => whr?.VerticalAxis != null && whr.VerticalAxis.Name.Equals(axisViewModel.Name)).FirstOrDefault();
            var verticalAxis = source != null ? GetVerticalAxis(source.VerticalAxis.Name) : null;

            // The stored limits only widen. A smaller Minimum is taken, and a larger Maximum is
            // taken only if it lies above Minimum.
            if (verticalAxis != null && verticalAxis.AxisMinValue > axisViewModel.Minimum.Value)
            {
                verticalAxis.AxisMinValue = axisViewModel.Minimum.Value;
            }

            if (verticalAxis != null && axisViewModel.Maximum.HasValue &&
                axisViewModel.Minimum < axisViewModel.Maximum &&
                verticalAxis.AxisMaxValue < axisViewModel.Maximum.Value)
            {
                verticalAxis.AxisMaxValue = axisViewModel.Maximum.Value;
            }
        }

        // Clearing the flag makes the next SetYAxisLimit push the merged limits to the viewer.
        _IsYaxisLimitInitialize = false;
        chartViewer.updateViewPort(true, false);
    }

    private void OnViewPortChanged(object sender, WinViewPortEventArgs e)
    {
        // If the window's right edge passes the filled part, the left edge snaps back so the
        // window ends at the newest slot. For example, index 300 of 10001 slots with width 0.06
        // gives max(0, 0.03 - 0.06) = 0.
        if (chartViewer.ViewPortLeft + chartViewer.ViewPortWidth > (double)_CurrentIndex / (_DataSize - 1))
        {
            chartViewer.ViewPortLeft = Math.Max(0, (double)_CurrentIndex / (_DataSize - 1) - chartViewer.ViewPortWidth);
            return;
        }

        chartViewer.ViewPortLeft = chartViewer.ViewPortLeft;
    }

    /// <summary>
    /// Every parameter buffer is refilled with NaN and the filled timestamps are zeroed. The index
    /// is reset last, because the clear above uses it as a length.
    /// </summary>
    private void OnClearHistory(ReadOnlyObservableCollection<IChartSourceViewModel> sources)
    {
        if (sources == null)
        {
            return;
        }

        foreach (var source in sources)
        {
            if (source == null || source.Parameters == null)
            {
                continue;
            }

            foreach (var parameter in source.Parameters)
            {
                if (parameter != null && parameter.Tag != null)
                {
                    var values = parameter.Tag as double[];
                    Array.Clear(values, 0, (int)_CurrentIndex);
                    for (ulong i = 0; i < _DataSize; i++)
                    {
                        values[i] = double.NaN;
                    }

                    parameter.Tag = values;
                }
            }
        }

        if (_TimeStamps != null)
        {
            // Only the filled part, up to the current index, is cleared.
            Array.Clear(_TimeStamps, 0, (int)_CurrentIndex);
        }

        chartViewer.updateViewPort(true, false);
        _CurrentIndex = 0;
    }

    private void OnSourcesChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        // When sources are added or removed, axis limits and first-axis setup are redone and the
        // legends are rebuilt on the next draw.
        if (e.Action == NotifyCollectionChangedAction.Add || e.Action == NotifyCollectionChangedAction.Remove)
        {
            _IsYaxisLimitInitialize = false;
            _IsFirstYaxisInitialize = false;
            _LegendCollection?.Clear();
        }
    }

    private LineLayer CreateChartSeries(IChartSourceViewModel source, IChartParameterViewModel parameter, int startIndex, int noOfPoints)
    {
        // A buffer is created on first use with every slot set to NaN, so unfilled slots hold no
        // value.
        if (parameter.Tag == null)
        {
            var initialValues = new double[_DataSize];
            for (ulong i = 0; i < _DataSize; i++)
            {
                initialValues[i] = double.NaN;
            }

            parameter.Tag = initialValues;
        }

        var values = parameter.Tag as double[];
        // The value is written at the shared index, or the buffer shifts once full, mirroring what
        // the draw methods do with the timestamps.
        if (_CurrentIndex < _DataSize)
        {
            values[_CurrentIndex] = GetParameterValue(parameter);
        }
        else
        {
            ShiftYAxisDataPoints(values, GetParameterValue(parameter));
        }

        var viewPortValues = (double[])Chart.arraySlice(values, startIndex, noOfPoints);
        // GetLineColor can advance _DefaultLineColorIndex through the ref argument.
        var lineColor = Palette.GetLineColor(source.LineColor, ref _DefaultLineColorIndex);
        var color = -1;
        if (lineColor != null)
        {
            // The brush's RGB bytes are packed into a 0xRRGGBB integer through hex text. For
            // example, R=255, G=128, B=0 gives "FF8000", which is 16744448.
            color = int.Parse(lineColor.Color.R.ToString("X2") + lineColor.Color.G.ToString("X2") + lineColor.Color.B.ToString("X2"),
                NumberStyles.HexNumber);
        }

        var layer = _XYChart.addLineLayer(viewPortValues, color);
        layer.setLineWidth(1);
        UpdateLegends(parameter, lineColor);
        return layer;
    }

    private double GetParameterValue(IChartParameterViewModel parameter)
    {
        // A disabled control records the chart library's NoValue marker instead of live data.
        if (!IsEnabled)
        {
            return Chart.NoValue;
        }

        // Only the Unchanged and Changed states give the live value; any other state records NaN.
        if (parameter.ChangeState == ChangeState.Unchanged || parameter.ChangeState == ChangeState.Changed)
        {
            return parameter.Value;
        }

        return double.NaN;
    }

    private LocalVerticalAxis GetVerticalAxis(string axisName)
    {
        // Returns a new default entry with limits 0 to 1 when no collection exists yet. Otherwise
        // it returns the entry with that name, or null.
        var verticalAxis = new LocalVerticalAxis();
        if (_VerticalAxisCollection != null)
        {
            verticalAxis = _VerticalAxisCollection.Where(whr => whr.AxisName.Equals(axisName)).FirstOrDefault();
        }

        return verticalAxis;
    }

    private void AddVerticalAxis(IAxisViewModel axisVM)
    {
        if (_VerticalAxisCollection == null)
        {
            _VerticalAxisCollection = new ObservableCollection<LocalVerticalAxis>();
        }

        // Only one entry per axis name is kept, so the initial limits come from the first axis
        // view model seen.
        if (_VerticalAxisCollection.Any(any => any.AxisName.Equals(axisVM.Name)))
        {
            return;
        }

        var verticalAxis = new LocalVerticalAxis { AxisName = axisVM.Name };
        if (axisVM.Minimum.HasValue)
        {
            verticalAxis.AxisMinValue = axisVM.Minimum;
        }

        // Maximum is copied only when it lies above Minimum; otherwise the default of 1 remains.
        if (axisVM.Maximum.HasValue && axisVM.Minimum < axisVM.Maximum)
        {
            verticalAxis.AxisMaxValue = axisVM.Maximum;
        }

        _VerticalAxisCollection.Add(verticalAxis);
    }

    private Axis OnCreateLinearAxis(IChartSourceViewModel source)
    {
        Axis axis;
        // Sources without a vertical axis share _AutoYaxis once it exists. The first such request
        // in a draw adds it at the current offset, and later ones reuse it.
        if (source.VerticalAxis == null && _AutoYaxis != null)
        {
            if (_AutoYAxisCount == 0)
            {
                var autoAxis = _XYChart.addAxis(Chart.Left, _YAxisoffsetCount);
                _AutoYaxis = autoAxis;
                chartViewer.syncLinearAxisWithViewPort(source.Name, autoAxis);
                _YAxisoffsetCount += 60;
                // The plot area starts to the right of all axes added so far. For example, with
                // offset 120 on an 800-px chart, the plot starts at x 120 and is 650 wide.
                _XYChart.setPlotArea(_YAxisoffsetCount, 20, _XYChart.getWidth() - (_YAxisoffsetCount + 30), _XYChart.getHeight() - 70,
                    0xffffff, -1, -1, Chart.Transparent, Chart.Transparent);
                _AutoYAxisCount++;
            }

            return _AutoYaxis;
        }

        if (_YAxislabelCollection != null)
        {
            // Axes are grouped by label, so sources with the same AxisLabel share one axis; a
            // source with no axis matches an entry with a null label.
            var existingAxis = _YAxislabelCollection.Where(whr => whr.Item1 == source.VerticalAxis?.AxisLabel).FirstOrDefault();
            if (existingAxis == null)
            {
                axis = _XYChart.addAxis(Chart.Left, _YAxisoffsetCount);
                _YAxislabelCollection.Add(new CustomTuple<string, Axis>(source.VerticalAxis?.AxisLabel, axis));
                if (source.VerticalAxis != null)
                {
                    axis.setTitle(source.VerticalAxis.AxisLabel, "Arial", 9).setAlignment(Chart.Left);
                    _YAxisoffsetCount += 60;
                    _XYChart.setPlotArea(_YAxisoffsetCount, 20, _XYChart.getWidth() - (_YAxisoffsetCount + 30), _XYChart.getHeight() - 70,
                        0xffffff, -1, -1, Chart.Transparent, Chart.Transparent);
                }
                else
                {
                    // An axis created for a source without a vertical axis becomes the shared
                    // automatic axis, with no title and no change to the offset.
                    _AutoYaxis = axis;
                }
            }
            else
            {
                axis = existingAxis.Item2;
            }
        }
        else
        {
            axis = _XYChart.addAxis(Chart.Left, _YAxisoffsetCount);
            _YAxisoffsetCount += 60;
            _XYChart.setPlotArea(_YAxisoffsetCount, 20, _XYChart.getWidth() - (_YAxisoffsetCount + 30), _XYChart.getHeight() - 70,
                0xffffff, -1, -1, Chart.Transparent, Chart.Transparent);
        }

        // The axis is synced with the viewport under the source's name, the same id that
        // SetYAxisLimit later uses with setFullRange.
        chartViewer.syncLinearAxisWithViewPort(source.Name, axis);
        return axis;
    }

    private void SetYAxisLimit(string axis, IChartSourceViewModel source)
    {
        if (chartViewer == null)
        {
            return;
        }

        if (source.VerticalAxis != null)
        {
            // The source's axis gets a stored limits entry before it is looked up.
            AddVerticalAxis(source.VerticalAxis);
        }

        var verticalAxis = source.VerticalAxis != null ? GetVerticalAxis(source.VerticalAxis.Name) : null;
        foreach (var parameter in source.Parameters)
        {
            var value = GetParameterValue(parameter);
            // Skipped cases: the NoValue marker, values whose text is "NaN", and sources with no
            // stored axis entry.
            if (value != double.NaN && value != Chart.NoValue && value.ToString() != "NaN" && verticalAxis != null)
            {
                var maxValue = Math.Max(value, verticalAxis.AxisMaxValue.Value);
                var minValue = Math.Min(value, verticalAxis.AxisMinValue.Value);
                // Widening adds a 5% margin of the new span. For example, limits 0 to 1 and a
                // value of 3 give max 3, margin 0.15 and a new max of 3.15, while min stays 0.
                var margin = Math.Abs(maxValue - minValue) * 0.05;
                if (maxValue != verticalAxis.AxisMaxValue.Value)
                {
                    verticalAxis.AxisMaxValue = maxValue + margin;
                    _IsYaxisLimitInitialize = false;
                }

                if (minValue != verticalAxis.AxisMinValue.Value)
                {
                    verticalAxis.AxisMinValue = minValue - margin;
                    _IsYaxisLimitInitialize = false;
                }
            }
        }

        // The viewer's range is reset only when the limits changed or a reset was requested, so
        // steady data doesn't reset the axis on every draw.
        if (!_IsYaxisLimitInitialize && verticalAxis != null)
        {
            chartViewer.setFullRange(axis, verticalAxis.AxisMinValue.Value, verticalAxis.AxisMaxValue.Value);
            chartViewer.updateViewPort(true, false);
            _IsYaxisLimitInitialize = true;
        }
    }

    private void UpdateSingleSourceLayer(IChartSourceViewModel source, int startIndex, int noOfPoints)
    {
        if (source == null)
        {
            return;
        }

        // Fixed 60-px left and right margins; any later extra axis calls setPlotArea again with
        // its own offset.
        _XYChart.setPlotArea(60, 20, _XYChart.getWidth() - 120, _XYChart.getHeight() - 70,
            0xffffff, -1, -1, Chart.Transparent, Chart.Transparent);

        foreach (var parameter in source.Parameters)
        {
            if (parameter == null)
            {
                continue;
            }

            if (parameter.Tag == null)
            {
                var initialValues = new double[_DataSize];
                for (ulong i = 0; i < _DataSize; i++)
                {
                    initialValues[i] = double.NaN;
                }

                parameter.Tag = initialValues;
            }

            var values = parameter.Tag as double[];
            if (_CurrentIndex < _DataSize)
            {
                values[_CurrentIndex] = GetParameterValue(parameter);
            }
            else
            {
                ShiftYAxisDataPoints(values, GetParameterValue(parameter));
            }

            var lineColor = Palette.GetLineColor(source.LineColor, ref _DefaultLineColorIndex);
            var color = -1;
            if (lineColor != null)
            {
                color = int.Parse(lineColor.Color.R.ToString("X2") + lineColor.Color.G.ToString("X2") + lineColor.Color.B.ToString("X2"),
                    NumberStyles.HexNumber);
            }

            var viewPortValues = (double[])Chart.arraySlice(values, startIndex, noOfPoints);
            var layer = _XYChart.addLineLayer(viewPortValues, color);
            layer.setLineWidth(1);
            // Fast line mode is used only for the first source's layers.
            layer.setFastLineMode();
            if (_viewModel.Type != ChartTypeT.Sweep)
            {
                layer.setXData(_ViewPortTimeStamps);
            }

            // The main axis is registered under this label only once, so later sources with the
            // same label reuse it through OnCreateLinearAxis.
            if (source.VerticalAxis != null && _YAxislabelCollection != null)
            {
                if (_YAxislabelCollection.Count == 0)
                {
                    _YAxislabelCollection.Add(new CustomTuple<string, Axis>(source.VerticalAxis.AxisLabel, _XYChart.yAxis()));
                    AddVerticalAxis(source.VerticalAxis);
                }
                else if (_YAxislabelCollection.Where(whr => whr.Item1 == source.VerticalAxis?.AxisLabel).FirstOrDefault() == null)
                {
                    _YAxislabelCollection.Add(new CustomTuple<string, Axis>(source.VerticalAxis?.AxisLabel, _XYChart.yAxis()));
                    AddVerticalAxis(source.VerticalAxis);
                }
            }
            else
            {
                // Without a vertical axis the main axis becomes the shared automatic axis. The
                // raised count stops OnCreateLinearAxis from adding another, so later axis-less
                // sources also plot here.
                _AutoYaxis = _XYChart.yAxis();
                _AutoYAxisCount++;
            }

            UpdateLegends(parameter, lineColor);
        }

        _XYChart.yAxis().setTitle(source.VerticalAxis?.AxisLabel, "Arial", 9).setAlignment(Chart.Left);
        // Limits are pushed under the id "y", the same id the main axis is synced under on the
        // next line.
        SetYAxisLimit("y", source);
        _IsFirstYaxisInitialize = true;
        chartViewer.syncLinearAxisWithViewPort("y", _XYChart.yAxis());
        _XYChart.yAxis().setRounding(false, false);
    }

    #endregion

    #region Button-Handlers

    private void OnBtnZoomOutClicked(object sender, RoutedEventArgs e)
    {
        // The toggle buttons act as one group: checking one sets its mouse mode and unchecks the
        // rest, while unchecking does nothing.
        if ((sender as ToggleButton).IsChecked == true)
        {
            chartViewer.MouseUsage = WinChartMouseUsage.ZoomOut;
            chartViewer.ZoomDirection = WinChartDirection.HorizontalVertical;
            chartViewer.ScrollDirection = WinChartDirection.HorizontalVertical;
            btnZmIn.IsChecked = false;
            btnZmReset.IsChecked = false;
            btnPanning.IsChecked = false;
        }
    }

    private void OnBtnResetClicked(object sender, RoutedEventArgs e)
    {
        if ((sender as ToggleButton).IsChecked != true)
        {
            return;
        }

        chartViewer.MouseUsage = WinChartMouseUsage.Default;
        double visibleRange = (GetLabelsCount() - 1) * 60;
        chartViewer.ViewPortWidth = visibleRange / (_DataSize - 1);
        // Using 1 - width places the default window at the right end of the full slot range, with
        // full vertical range.
        chartViewer.ViewPortLeft = 1 - chartViewer.ViewPortWidth;
        chartViewer.ViewPortHeight = 1;
        chartViewer.ViewPortTop = 0;

        var startIndex = (int)Math.Floor(chartViewer.getValueAtViewPort("x", chartViewer.ViewPortLeft));
        var noOfPoints = (int)Math.Ceiling(chartViewer.getValueAtViewPort("x", chartViewer.ViewPortLeft + chartViewer.ViewPortWidth)) - startIndex + 1;
        var timeStamps = (DateTime[])Chart.arraySlice(_TimeStamps, startIndex, noOfPoints);
        _StartTime = timeStamps[0];
        _EndTime = timeStamps[0].AddMilliseconds(_viewModel.CycleTime * Math.Max(1, timeStamps.Length - 1));
        // The date scale is rebuilt for the new window, using the label list from the most recent
        // DrawChart.
        _XYChart.xAxis().setDateScale2(_StartTime, _EndTime, _LabelList);

        // Both flags are cleared so axis limits are pushed again on the next draw.
        _IsFirstYaxisInitialize = false;
        _IsYaxisLimitInitialize = false;
        chartViewer.syncDateAxisWithViewPort("x", _XYChart.xAxis());
        chartViewer.syncLinearAxisWithViewPort("y", _XYChart.yAxis());
        chartViewer.updateViewPort(true, false);

        btnPanning.IsChecked = false;
        btnZmIn.IsChecked = false;
        btnZmOut.IsChecked = false;
        btnZmReset.IsChecked = false;
    }

    private void OnBtnZoomInClicked(object sender, RoutedEventArgs e)
    {
        if ((sender as ToggleButton).IsChecked == true)
        {
            chartViewer.MouseUsage = WinChartMouseUsage.ZoomIn;
            chartViewer.ZoomDirection = WinChartDirection.HorizontalVertical;
            chartViewer.ScrollDirection = WinChartDirection.HorizontalVertical;
            btnZmOut.IsChecked = false;
            btnZmReset.IsChecked = false;
            btnPanning.IsChecked = false;
        }
    }

    private void onBtnPanEnabled(object sender, RoutedEventArgs e)
    {
        if ((sender as ToggleButton).IsChecked != true)
        {
            return;
        }

        chartViewer.MouseUsage = WinChartMouseUsage.ScrollOnDrag;
        chartViewer.ScrollCursor = System.Windows.Forms.Cursors.Hand;
        // Strip charts can pan in both directions; the other types pan only vertically.
        if (_viewModel?.Type == ChartTypeT.Strip)
        {
            chartViewer.ScrollDirection = WinChartDirection.HorizontalVertical;
            chartViewer.ZoomDirection = WinChartDirection.HorizontalVertical;
        }
        else
        {
            chartViewer.ScrollDirection = WinChartDirection.Vertical;
            chartViewer.ZoomDirection = WinChartDirection.Vertical;
        }

        btnZmOut.IsChecked = false;
        btnZmReset.IsChecked = false;
        btnZmIn.IsChecked = false;
    }

    #endregion

    #region ChartHelper-Methods

    private void ShiftYAxisDataPoints(double[] data, double newValue)
    {
        // Drops the oldest entry and appends the new one at the end. For example, [1, 2, 3] with 4
        // becomes [2, 3, 4]; each call copies the whole array.
        for (var i = 1; i < data.Length; ++i) data[i - 1] = data[i];
        data[data.Length - 1] = newValue;
    }

    private void ShiftXAxisDataPoints(DateTime[] data, DateTime newValue)
    {
        for (var i = 1; i < data.Length; ++i) data[i - 1] = data[i];
        data[data.Length - 1] = newValue;
    }

    private void UpdateLegends(IChartParameterViewModel parameter, SolidColorBrush lineColor)
    {
        if (parameter == null)
        {
            return;
        }

        // A legend is keyed by parameter label plus brush text. A match only refreshes its state,
        // and a parameter with a new label or color gets a new entry.
        var result = _LegendCollection?.Where(l => l.Name.Equals(parameter.Label) &&
                                                   l.Color == lineColor.ToString()).FirstOrDefault();
        if (result != null)
        {
            if (result.ChangeState != parameter.ChangeState || result.StatusInfo != parameter.StatusInfo)
            {
                result.ChangeState = parameter.ChangeState;
                result.StatusInfo = parameter.StatusInfo;
            }
        }

        if (result == null)
        {
            _LegendCollection.Add(new Legends
            {
                Name = parameter.Label,
                Color = lineColor.ToString(),
                ChangeState = parameter.ChangeState,
                StatusInfo = parameter.StatusInfo,
                Tag = parameter
            });
        }
    }

    /// <summary>
    /// A hosted WinForms window draws above WPF content, so while an overlay is shown the chart is
    /// swapped for a still image of itself.
    /// </summary>
    private void OnOverlayEventHandler(Guid invokeId, object value, Overlay overlay, bool visibility)
    {
        if (!visibility)
        {
            // The counter never goes below zero.
            if (_OverlayCount > 0)
            {
                _OverlayCount--;
            }

            if (_InvokeIdCollection != null && _InvokeIdCollection.Contains(invokeId))
            {
                // The live chart returns only for an id seen at show time, once no overlays remain
                // and the viewer reports itself as not visible.
                if (!chartViewer.Visible && _OverlayCount == 0)
                {
                    TempImage.Source = null;
                    TempImage.Visibility = Visibility.Hidden;
                    winformHost.Visibility = Visibility.Visible;
                }

                _InvokeIdCollection?.Remove(invokeId);
            }
        }
        else
        {
            // A snapshot is taken only while the live chart is visible; the image then stands in
            // while the host is hidden.
            if (chartViewer.Visible)
            {
                TempImage.Source = GetScreenInt();
                TempImage.Visibility = Visibility.Visible;
                winformHost.Visibility = Visibility.Hidden;
            }

            _InvokeIdCollection?.Add(invokeId);
            _OverlayCount++;
        }
    }

    public BitmapSource GetScreenInt()
    {
        //   Get the region from the device.
        var bmp = new Bitmap(chartViewer.ClientRectangle.Width, chartViewer.ClientRectangle.Height);
        var gfx = Graphics.FromImage(bmp);
        var hdc = gfx.GetHdc();
        PrintWindow(chartViewer.Handle, hdc, 0);
        gfx.ReleaseHdc();
        gfx.Flush();
        gfx.Dispose();
        // GetHbitmap returns a GDI handle that the caller must free with DeleteObject; the WPF
        // source is built before that happens.
        var hBitmap = bmp.GetHbitmap();
        var imageSrc = Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero, Int32Rect.Empty,
            BitmapSizeOptions.FromEmptyOptions());
        DeleteObject(hBitmap);
        // Freezing makes the bitmap read-only and usable from other threads.
        imageSrc.Freeze();

        bmp.Dispose();
        bmp = null;
        return imageSrc;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool PrintWindow(IntPtr hwnd, IntPtr hDC, uint nFlags);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr hObject);
    #endregion

    #region IDisposable Methods

    public void Dispose()
    {
        Dispose(true);
    }

    private void winformHost_Loaded(object sender, RoutedEventArgs e)
    {
        // The host shown here is the one the constructor collapsed.
        winformHost.Visibility = Visibility.Visible;
    }

    private void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The flag is set first so that draws already queued on the dispatcher return without
            // touching the disposed viewer.
            _IsDisposing = disposing;
            if (chartViewer != null)
            {
                chartViewer.ViewPortChanged -= OnViewPortChanged;
                chartViewer.Dispose();
                chartViewer.Chart = null;
            }

            if (_viewModel != null)
            {
                _viewModel.ChartRefreshed -= OnChartDataRefreshed;
                _viewModel.ChartUpdated -= OnChartUpdated;

                ((INotifyCollectionChanged)_viewModel?.Sources).CollectionChanged -= OnSourcesChanged;

                if (_viewModel.DeviceUiInstanceManager != null && _viewModel.DeviceUiInstanceManager.WindowFactory != null)
                {
                    _viewModel.DeviceUiInstanceManager.WindowFactory.OverlayEventHandlerCallback -= OnOverlayEventHandler;
                }
                _viewModel.Dispose();
            }

            // Each source's axis PropertyChanged handler added in InitializeChart is removed.
            foreach (var chartSource in _viewModel.Sources)
            {
                if (chartSource is null || chartSource.VerticalAxis is null || chartSource.VerticalAxis is null)
                {
                    continue;
                }
                chartSource.VerticalAxis.PropertyChanged -= VerticalAxis_PropertyChanged;
            }

            if (_LegendCollection != null)
            {
                _LegendCollection.Clear();
                _LegendCollection = null;
            }

            if (_YAxislabelCollection != null)
            {
                _YAxislabelCollection.Clear();
                _YAxislabelCollection = null;
            }

            if (_InvokeIdCollection != null)
            {
                _InvokeIdCollection.Clear();
                _InvokeIdCollection = null;
            }

            if (_VerticalAxisCollection != null)
            {
                _VerticalAxisCollection.Clear();
                _VerticalAxisCollection = null;
            }

            // Removing the static TimeChanged handler releases the control's last SystemEvents
            // reference.
            SystemEvents.TimeChanged -= OnSystemTimeChanged;

            _AutoYaxis = null;
            _ViewPortTimeStamps = null;
            _TimeStamps = null;
            _LabelList = null;
            _XYChart = null;
        }
    }

    #endregion

    #region Nested Types

    /// <summary>
    /// Holds the stored limits for one named axis, starting at 0 to 1, and raises PropertyChanged
    /// on each set. SetYAxisLimit reads the limits with .Value, so they are expected to stay
    /// non-null.
    /// </summary>
    private class LocalVerticalAxis : INotifyPropertyChanged
    {
        private string _AxisName;
        private double? _AxisMinValue = 0;
        private double? _AxisMaxValue = 1;

        public string AxisName
        {
            get => _AxisName;
            set
            {
                _AxisName = value;
                OnPropertyChanged("AxisName");
            }
        }

        public double? AxisMinValue
        {
            get => _AxisMinValue;
            set
            {
                _AxisMinValue = value;
                OnPropertyChanged("AxisMinValue");
            }
        }

        public double? AxisMaxValue
        {
            get => _AxisMaxValue;
            set
            {
                _AxisMaxValue = value;
                OnPropertyChanged("AxisMaxValue");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    #endregion
}
