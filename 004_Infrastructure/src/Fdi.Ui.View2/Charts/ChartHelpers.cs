using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using ChartDirector;
using Fdi.Ui.ViewModel;

namespace Fdi.Ui.View.Charts.ChartConstants
{
    /// <summary>
    /// The colors of chart lines whose source names none, taken in turn.
    /// </summary>
    public static class DefaultLineColors
    {
        public static readonly Color[] Colors =
        {
            Color.FromRgb(0x00, 0x5A, 0xA0), Color.FromRgb(0xD2, 0x32, 0x1E), Color.FromRgb(0x28, 0x8C, 0x28),
            Color.FromRgb(0xE6, 0x8C, 0x00), Color.FromRgb(0x78, 0x3C, 0xA0), Color.FromRgb(0x00, 0x96, 0x96)
        };
    }
}

namespace Fdi.Ui.View.Charts
{
    /// <summary>
    /// A pair of values, shown by the chart views' item lists.
    /// </summary>
    public class CustomTuple<T1, T2>
    {
        public CustomTuple(T1 item1, T2 item2)
        {
            Item1 = item1;
            Item2 = item2;
        }

        public T1 Item1 { get; }

        public T2 Item2 { get; }
    }

    /// <summary>
    /// Gives the brushes of chart lines.
    /// </summary>
    public static class Palette
    {
        /// <summary>
        /// Returns the brush of a line color (0xRRGGBB); without one, the next default color.
        /// </summary>
        public static SolidColorBrush GetLineColor(uint? lineColor, ref int defaultLineColorIndex)
        {
            if (lineColor.HasValue)
            {
                return new SolidColorBrush(Color.FromRgb((byte)(lineColor.Value >> 16), (byte)(lineColor.Value >> 8), (byte)lineColor.Value));
            }

            Color color = ChartConstants.DefaultLineColors.Colors[defaultLineColorIndex % ChartConstants.DefaultLineColors.Colors.Length];
            defaultLineColorIndex++;
            return new SolidColorBrush(color);
        }
    }

    /// <summary>
    /// What a graph view keeps for a waveform: its color, y axis and layers.
    /// </summary>
    public class WaveformUiInfo
    {
        public SolidColorBrush Color { get; set; }

        public Axis YAxis { get; set; }

        public Layer KeyPointsSeries { get; set; }

        public object DataSeries { get; set; }
    }

    /// <summary>
    /// A legend entry of a gauge: a source's parameter in the color of its pointer or band.
    /// </summary>
    public class ChartSeriesDataItem : INotifyPropertyChanged, IDisposable
    {
        private readonly IChartSourceViewModel _Source;
        private readonly IChartParameterViewModel _Parameter;
        private readonly bool _ShowValue;

        public ChartSeriesDataItem(IChartSourceViewModel source, IChartParameterViewModel parameter, SolidColorBrush lineColor, bool showValue, double fontSize)
        {
            _Source = source;
            _Parameter = parameter;
            _ShowValue = showValue;
            LineColor = lineColor;
            FontSize = fontSize;
            _Parameter.PropertyChanged += OnParameterPropertyChanged;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string Label => string.IsNullOrEmpty(_Parameter.Label) ? _Source.Label : _Parameter.Label;

        public SolidColorBrush LineColor { get; }

        public double FontSize { get; }

        /// <summary>Whether the parameter's value (its pointer) is shown.</summary>
        public Visibility ValueVisibility => _ShowValue && _Parameter.IsVisible ? Visibility.Visible : Visibility.Collapsed;

        public void Dispose()
        {
            _Parameter.PropertyChanged -= OnParameterPropertyChanged;
        }

        private void OnParameterPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Label" || e.PropertyName == "IsVisible")
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(e.PropertyName == "Label" ? "Label" : "ValueVisibility"));
            }
        }
    }

    /// <summary>
    /// Looks up the localized texts of the chart views in this assembly's resources: the Russian ones, or the default ones.
    /// </summary>
    public static class Localizer
    {
        public static string GetLocalizedString(IGraphViewModel viewModel, string key)
        {
            return DefaultViewFactory.GetResourceManager(viewModel.CurrentCulture).GetString(key, viewModel.CurrentCulture) ?? key;
        }
    }
}
