using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using Fdi.Ui.DataModel;

namespace Fdi.Ui.ViewModel
{
    #region Enumerations

    /// <summary>The kind of a chart, as its EDD item declares it.</summary>
    public enum ChartTypeT { Gauge, HorizontalBar, Scope, Strip, Sweep, VerticalBar }

    /// <summary>What the line of a chart source shows: data, or a (shadowed) limit or alarm limit.</summary>
    public enum LineTypeT { DATA, LIMIT, LIMIT_SHADOW, ALARM_LIMIT, ALARM_LIMIT_SHADOW }

    /// <summary>How a waveform of a graph is drawn.</summary>
    public enum WaveformType { Line, Scatter, Horizontal, Vertical }

    #endregion

    #region Chart view models

    /// <summary>
    /// A chart: its sources draw lines (strip, scope, sweep) or pointers and bands (gauge).
    /// The UID data model has no chart: the caller of CreateUidChartView hands its view model in.
    /// </summary>
    public interface IChartViewModel : IViewModelBase
    {
        CultureInfo CurrentCulture { get; }
        IDeviceInstanceUiManager DeviceUiInstanceManager { get; }
        ChartTypeT Type { get; }
        SizeT Width { get; }
        SizeT Height { get; }

        /// <summary>Milliseconds between two values of the sources.</summary>
        int CycleTime { get; }

        /// <summary>Milliseconds a sweep chart shows.</summary>
        int Length { get; }

        ReadOnlyObservableCollection<IChartSourceViewModel> Sources { get; }

        /// <summary>The sources are set up: the view builds the chart.</summary>
        event EventHandler ChartUpdated;

        /// <summary>The sources have new values: the view draws them.</summary>
        event EventHandler ChartRefreshed;
    }

    /// <summary>A source of a chart: its parameters, line and axis.</summary>
    public interface IChartSourceViewModel : IViewModelBase
    {
        string Name { get; }
        bool IsVisible { get; }
        uint? LineColor { get; }
        LineTypeT? LineType { get; }
        IAxisViewModel VerticalAxis { get; }
        ReadOnlyObservableCollection<IChartParameterViewModel> Parameters { get; }

        /// <summary>What the view keeps for the source.</summary>
        object Tag { get; set; }
    }

    /// <summary>A parameter a chart source shows.</summary>
    public interface IChartParameterViewModel : IViewModelBase
    {
        double Value { get; }
        string DisplayFormat { get; }
        bool IsVisible { get; }
        ChangeState ChangeState { get; }
        string StatusInfo { get; }

        /// <summary>What the view keeps for the parameter (its history of values).</summary>
        object Tag { get; set; }
    }

    /// <summary>An axis of a chart or graph.</summary>
    public interface IAxisViewModel : IViewModelBase
    {
        string Name { get; }
        string AxisLabel { get; }
        string Units { get; }
        double? Minimum { get; }
        double? Maximum { get; }
        bool Linear { get; }
    }

    #endregion

    #region Graph view models

    /// <summary>
    /// A graph: waveforms over a horizontal axis.
    /// The UID data model has no graph: the caller of CreateUidGraphView hands its view model in.
    /// </summary>
    public interface IGraphViewModel : IViewModelBase
    {
        CultureInfo CurrentCulture { get; }
        IDeviceInstanceUiManager DeviceUiInstanceManager { get; }
        IAxisViewModel HorizontalAxis { get; }
        ObservableCollection<IWaveformViewModel> VisibleWaveforms { get; }

        /// <summary>The waveforms are set up: the view builds the graph.</summary>
        event EventHandler GraphUpdated;
    }

    /// <summary>A waveform of a graph: points, key points, or horizontal and vertical lines.</summary>
    public interface IWaveformViewModel : IViewModelBase
    {
        string Name { get; }
        WaveformType WaveformType { get; }
        uint? LineColor { get; }
        IAxisViewModel VerticalAxis { get; }
        IEnumerable<IWaveformCoordinateViewModel> XyDataPoints { get; }
        IEnumerable<IWaveformCoordinateViewModel> KeyPoints { get; }
        IEnumerable<IWaveformElementViewModel> X { get; }
        IEnumerable<IWaveformElementViewModel> Y { get; }

        /// <summary>What the view keeps for the waveform.</summary>
        object Tag { get; set; }
    }

    /// <summary>A point of a waveform.</summary>
    public interface IWaveformCoordinateViewModel : INotifyPropertyChanged
    {
        double X { get; }
        double Y { get; }
    }

    /// <summary>The value of a horizontal or vertical waveform line.</summary>
    public interface IWaveformElementViewModel : INotifyPropertyChanged, IDisposable
    {
        double CurrentValue { get; }

        /// <summary>What the view keeps for the element.</summary>
        object Tag { get; set; }
    }

    #endregion
}
