using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Fdi.Ui.View.Charts;

namespace Fdi.Ui.View.GaugeControl
{
    /// <summary>A full gauge sweeps around the dial; a half gauge over its upper part, its values listed below it.</summary>
    public enum GaugeType { FullGauge, HalfGauge }

    /// <summary>A colored band of the scale, up to a limit.</summary>
    public class BandRange
    {
        public string Name { get; set; }

        /// <summary>0xRRGGBB.</summary>
        public uint Color { get; set; }

        public double Limit { get; set; }
    }

    /// <summary>The value a pointer shows, and the one it showed before.</summary>
    public class PointerValues
    {
        private double _NewValue;

        public PointerValues(double oldValue, double newValue)
        {
            this.OldValue = oldValue;
            this._NewValue = newValue;
        }

        public double OldValue { get; private set; }

        public double NewValue
        {
            get => this._NewValue;
            set
            {
                this.OldValue = this._NewValue;
                this._NewValue = value;
            }
        }
    }

    /// <summary>
    /// A circular gauge: draws its scale (ticks and labels), the bands of its limits and its dial text,
    /// and turns the pointers (paths the gauge view makes) to their values.
    /// </summary>
    public class CircularGaugeControl : ContentControl, IDisposable
    {
        public static readonly DependencyProperty GaugeTypeProperty = DependencyProperty.Register(
            "GaugeType", typeof(GaugeType), typeof(CircularGaugeControl), new FrameworkPropertyMetadata(GaugeType.FullGauge, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty LegendVisibilityProperty = DependencyProperty.Register(
            "LegendVisibility", typeof(Visibility), typeof(CircularGaugeControl), new FrameworkPropertyMetadata(Visibility.Collapsed));

        private readonly Grid _PointerLayer = new Grid();
        private ObservableCollection<BandRange> _BandRangeCollection;
        private ObservableCollection<CustomTuple<Path, PointerValues>> _CurrentValueList;
        private List<BandRange> _Bands = new List<BandRange>();
        private bool _ShowRangeIndicator;

        public CircularGaugeControl()
        {
            this.Content = this._PointerLayer;
        }

        #region Properties

        public GaugeType GaugeType
        {
            get => (GaugeType)this.GetValue(GaugeTypeProperty);
            set => this.SetValue(GaugeTypeProperty, value);
        }

        public Visibility LegendVisibility
        {
            get => (Visibility)this.GetValue(LegendVisibilityProperty);
            set => this.SetValue(LegendVisibilityProperty, value);
        }

        public double Radius { get; set; }

        public Color GaugeBackgroundColor { get; set; }

        public double MinValue { get; set; }

        public double MaxValue { get; set; }

        public double ScaleRadius { get; set; }

        public double ScaleStartAngle { get; set; }

        public double ScaleSweepAngle { get; set; }

        public double ScaleLabelRadius { get; set; }

        public Size ScaleLabelSize { get; set; }

        public double ScaleLabelFontSize { get; set; }

        public Color ScaleLabelForeground { get; set; }

        public int MajorDivisionsCount { get; set; }

        public int MinorDivisionsCount { get; set; }

        public Size MajorTickSize { get; set; }

        public Size MinorTickSize { get; set; }

        public Color MajorTickColor { get; set; }

        public Color MinorTickColor { get; set; }

        public double RangeIndicatorRadius { get; set; }

        public double RangeIndicatorThickness { get; set; }

        public double RangeExternalIndicatorRadius { get; set; }

        public double RangeExternalIndicatorThickness { get; set; }

        public double RangeIndicatorLightRadius { get; set; }

        public double RangeIndicatorLightOffset { get; set; }

        public double PointerCapRadius { get; set; }

        public double PointerLength { get; set; }

        public double PointerThickness { get; set; }

        public double ImageOffset { get; set; }

        public string DialText { get; set; }

        public double DialTextFontSize { get; set; }

        public Color DialTextColor { get; set; }

        public double DialTextOffset { get; set; }

        /// <summary>The limits whose bands the scale shows; changing them redraws the bands.</summary>
        public ObservableCollection<BandRange> BandRangeCollection
        {
            get => this._BandRangeCollection;
            set
            {
                if (this._BandRangeCollection != null)
                {
                    this._BandRangeCollection.CollectionChanged -= this.OnBandRangesChanged;
                }

                this._BandRangeCollection = value;
                if (value != null)
                {
                    value.CollectionChanged += this.OnBandRangesChanged;
                }

                this.SetDynamicColorBands();
            }
        }

        /// <summary>The pointers and their values: the pointers are shown and turned to the values.</summary>
        public ObservableCollection<CustomTuple<Path, PointerValues>> CurrentValueList
        {
            get => this._CurrentValueList;
            set
            {
                this._CurrentValueList = value;
                this.UpdatePointers();
            }
        }

        #endregion

        #region Public methods

        /// <summary>Takes the bands anew from the limits, ordered by limit, and redraws them.</summary>
        public void SetDynamicColorBands()
        {
            this._Bands = this._BandRangeCollection?.OrderBy(band => band.Limit).ToList() ?? new List<BandRange>();
            this.InvalidateVisual();
        }

        /// <summary>Draws the range indicator: the scale's arc and its bands.</summary>
        public void DrawRangeIndicator()
        {
            this._ShowRangeIndicator = true;
            this.SetDynamicColorBands();
        }

        public void Dispose()
        {
            this.BandRangeCollection = null;
            this._CurrentValueList = null;
            this._PointerLayer.Children.Clear();
        }

        #endregion

        #region Drawing

        protected override Size MeasureOverride(Size constraint)
        {
            base.MeasureOverride(constraint);
            return new Size(2 * this.Radius, 2 * this.Radius);
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            var center = new Point(this.ActualWidth / 2, this.ActualHeight / 2);
            drawingContext.DrawEllipse(new SolidColorBrush(this.GaugeBackgroundColor), new Pen(this.Foreground, 1), center, this.Radius, this.Radius);

            if (this._ShowRangeIndicator)
            {
                this.DrawArc(drawingContext, center, this.RangeIndicatorRadius, this.RangeIndicatorThickness, new SolidColorBrush(this.MajorTickColor), this.MinValue, this.MaxValue);
                double from = this.MinValue;
                foreach (BandRange band in this._Bands)
                {
                    this.DrawArc(drawingContext, center, this.RangeExternalIndicatorRadius, this.RangeExternalIndicatorThickness, ToBrush(band.Color), from, band.Limit);
                    from = band.Limit;
                }
            }

            this.DrawScale(drawingContext, center);

            if (this.RangeIndicatorLightRadius > 0 && this._CurrentValueList?.Count > 0)
            {
                double value = this._CurrentValueList[0].Item2.NewValue;
                BandRange band = this._Bands.FirstOrDefault(b => value <= b.Limit) ?? this._Bands.LastOrDefault();
                Brush light = band == null ? Brushes.Transparent : ToBrush(band.Color);
                drawingContext.DrawEllipse(light, new Pen(this.Foreground, 1), new Point(center.X, center.Y + this.RangeIndicatorLightOffset), this.RangeIndicatorLightRadius, this.RangeIndicatorLightRadius);
            }

            if (!string.IsNullOrEmpty(this.DialText))
            {
                FormattedText text = this.CreateText(this.DialText, this.DialTextFontSize, new SolidColorBrush(this.DialTextColor));
                drawingContext.DrawText(text, new Point(center.X - text.Width / 2, center.Y + this.DialTextOffset - text.Height));
            }

            drawingContext.DrawEllipse(this.Foreground, null, center, this.PointerCapRadius / 2, this.PointerCapRadius / 2);
        }

        private void DrawScale(DrawingContext drawingContext, Point center)
        {
            int majorCount = Math.Max(1, this.MajorDivisionsCount);
            int minorCount = Math.Max(1, this.MinorDivisionsCount);
            var majorPen = new Pen(new SolidColorBrush(this.MajorTickColor), this.MajorTickSize.Height);
            var minorPen = new Pen(new SolidColorBrush(this.MinorTickColor), this.MinorTickSize.Height);
            for (int major = 0; major <= majorCount; major++)
            {
                double value = this.MinValue + (this.MaxValue - this.MinValue) * major / majorCount;
                double angle = this.ToAngle(value);
                drawingContext.DrawLine(majorPen, PointAt(center, this.ScaleRadius - this.MajorTickSize.Width, angle), PointAt(center, this.ScaleRadius, angle));

                FormattedText label = this.CreateText(value.ToString("G4", this.Language.GetSpecificCulture()), this.ScaleLabelFontSize, new SolidColorBrush(this.ScaleLabelForeground));
                label.MaxTextWidth = Math.Max(1, this.ScaleLabelSize.Width);
                label.TextAlignment = TextAlignment.Center;
                Point position = PointAt(center, this.ScaleLabelRadius, angle);
                drawingContext.DrawText(label, new Point(position.X - label.MaxTextWidth / 2, position.Y - label.Height / 2));

                for (int minor = 1; major < majorCount && minor < minorCount; minor++)
                {
                    double minorAngle = angle + this.ScaleSweepAngle / majorCount * minor / minorCount;
                    drawingContext.DrawLine(minorPen, PointAt(center, this.ScaleRadius - this.MinorTickSize.Width, minorAngle), PointAt(center, this.ScaleRadius, minorAngle));
                }
            }
        }

        private void DrawArc(DrawingContext drawingContext, Point center, double radius, double thickness, Brush brush, double fromValue, double toValue)
        {
            double fromAngle = this.ToAngle(fromValue);
            double toAngle = this.ToAngle(toValue);
            if (toAngle <= fromAngle)
            {
                return;
            }

            var figure = new PathFigure { StartPoint = PointAt(center, radius, fromAngle) };
            figure.Segments.Add(new ArcSegment(PointAt(center, radius, toAngle), new Size(radius, radius), 0, toAngle - fromAngle > 180, SweepDirection.Clockwise, true));
            var geometry = new PathGeometry();
            geometry.Figures.Add(figure);
            drawingContext.DrawGeometry(null, new Pen(brush, thickness), geometry);
        }

        private void UpdatePointers()
        {
            if (this._CurrentValueList == null)
            {
                return;
            }

            foreach (CustomTuple<Path, PointerValues> pointer in this._CurrentValueList)
            {
                if (!this._PointerLayer.Children.Contains(pointer.Item1))
                {
                    this._PointerLayer.Children.Add(pointer.Item1);
                }

                RotateTransform rotation = (pointer.Item1.RenderTransform as TransformGroup)?.Children.OfType<RotateTransform>().FirstOrDefault();
                if (rotation != null)
                {
                    rotation.Angle = this.ToAngle(pointer.Item2.NewValue);
                }
            }

            this.InvalidateVisual();
        }

        /// <summary>The angle (clockwise from the right) of a value on the scale; NaN lies at the start of the scale.</summary>
        private double ToAngle(double value)
        {
            if (double.IsNaN(value) || this.MaxValue <= this.MinValue)
            {
                return this.ScaleStartAngle;
            }

            double ratio = (Math.Min(Math.Max(value, this.MinValue), this.MaxValue) - this.MinValue) / (this.MaxValue - this.MinValue);
            return this.ScaleStartAngle + ratio * this.ScaleSweepAngle;
        }

        private FormattedText CreateText(string text, double fontSize, Brush brush) =>
            new FormattedText(text, CultureInfo.CurrentUICulture, this.FlowDirection, new Typeface(this.FontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
                Math.Max(1, fontSize), brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);

        private static Point PointAt(Point center, double radius, double angle)
        {
            double radians = angle * Math.PI / 180;
            return new Point(center.X + radius * Math.Cos(radians), center.Y + radius * Math.Sin(radians));
        }

        private static Brush ToBrush(uint color) => new SolidColorBrush(Color.FromRgb((byte)(color >> 16), (byte)(color >> 8), (byte)color));

        private void OnBandRangesChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            this.SetDynamicColorBands();
        }

        #endregion
    }
}
