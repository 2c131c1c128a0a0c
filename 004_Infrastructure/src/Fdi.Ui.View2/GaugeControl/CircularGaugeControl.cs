/*
 * Draws a circular gauge in OnRender: the background disc, optionally the scale's arc and colored
 * bands, the major and minor ticks with their labels, a light colored by the band of the first
 * pointer's value, the dial text and a cap at the center. Each value becomes an angle through
 * ToAngle, which clamps it to MinValue..MaxValue and sweeps ScaleSweepAngle degrees clockwise from
 * ScaleStartAngle. Pointers are Path elements handed in with their values through
 * CurrentValueList; they sit in a Grid that is the control's content and are turned by setting the
 * RotateTransform in their TransformGroup. Bands come from BandRangeCollection, sorted by limit
 * into _Bands whenever the collection or its contents change. The plain layout properties do not
 * redraw by themselves, so they take effect on the next render.
 */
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

        /// <summary>
        /// Upper end of the band; the band starts at the previous band's limit, or at MinValue for
        /// the lowest one.
        /// </summary>
        public double Limit { get; set; }
    }

    /// <summary>The value a pointer shows, and the one it showed before.</summary>
    public class PointerValues
    {
        private double _NewValue;

        /// <summary>
        /// The constructor sets both values directly; only later assignments of NewValue shift the
        /// current value into OldValue.
        /// </summary>
        public PointerValues(double oldValue, double newValue)
        {
            OldValue = oldValue;
            _NewValue = newValue;
        }

        public double OldValue { get; private set; }

        public double NewValue
        {
            get => _NewValue;
            set
            {
                // Every assignment, even of the same value, moves the current value into OldValue
                // first: values 3 then 5 leave OldValue 3 and NewValue 5.
                OldValue = _NewValue;
                _NewValue = value;
            }
        }
    }

    /// <summary>
    /// A circular gauge: draws its scale (ticks and labels), the bands of its limits and its dial text,
    /// and turns the pointers (paths the gauge view makes) to their values.
    /// </summary>
    public class CircularGaugeControl : ContentControl, IDisposable
    {
        /// <summary>
        /// AffectsRender makes a change of this property schedule a new OnRender.
        /// </summary>
        public static readonly DependencyProperty GaugeTypeProperty = DependencyProperty.Register(
            "GaugeType", typeof(GaugeType), typeof(CircularGaugeControl), new FrameworkPropertyMetadata(GaugeType.FullGauge, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty LegendVisibilityProperty = DependencyProperty.Register(
            "LegendVisibility", typeof(Visibility), typeof(CircularGaugeControl), new FrameworkPropertyMetadata(Visibility.Collapsed));

        /// <summary>
        /// Set as Content in the constructor, so the pointer paths are its children and render
        /// above what OnRender draws.
        /// </summary>
        private readonly Grid _PointerLayer = new Grid();
        private ObservableCollection<BandRange> _BandRangeCollection;
        /// <summary>
        /// Only the property setter calls UpdatePointers; changes inside the collection are not
        /// observed, so the list must be assigned again to move or add pointers.
        /// </summary>
        private ObservableCollection<CustomTuple<Path, PointerValues>> _CurrentValueList;
        /// <summary>
        /// Sorted copy of the band limits; never null, empty when no collection is set.
        /// </summary>
        private List<BandRange> _Bands = new List<BandRange>();
        /// <summary>
        /// Set only by DrawRangeIndicator and never reset, so the arc and bands stay drawn from
        /// then on.
        /// </summary>
        private bool _ShowRangeIndicator;

        public CircularGaugeControl()
        {
            Content = _PointerLayer;
        }

        #region Properties

        public GaugeType GaugeType
        {
            get => (GaugeType)GetValue(GaugeTypeProperty);
            set => SetValue(GaugeTypeProperty, value);
        }

        public Visibility LegendVisibility
        {
            get => (Visibility)GetValue(LegendVisibilityProperty);
            set => SetValue(LegendVisibilityProperty, value);
        }

        /// <summary>
        /// MeasureOverride asks for a square of 2 * Radius whatever space is offered.
        /// </summary>
        public double Radius { get; set; }

        public Color GaugeBackgroundColor { get; set; }

        public double MinValue { get; set; }

        public double MaxValue { get; set; }

        public double ScaleRadius { get; set; }

        /// <summary>
        /// Degrees; 0 points right and angles grow clockwise, because PointAt adds the sine to y,
        /// which grows downward on screen.
        /// </summary>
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
            get => _BandRangeCollection;
            set
            {
                // Unsubscribing from the old collection keeps its later changes from redrawing
                // this gauge.
                if (_BandRangeCollection != null)
                {
                    _BandRangeCollection.CollectionChanged -= OnBandRangesChanged;
                }

                _BandRangeCollection = value;
                if (value != null)
                {
                    value.CollectionChanged += OnBandRangesChanged;
                }

                SetDynamicColorBands();
            }
        }

        /// <summary>The pointers and their values: the pointers are shown and turned to the values.</summary>
        public ObservableCollection<CustomTuple<Path, PointerValues>> CurrentValueList
        {
            get => _CurrentValueList;
            set
            {
                _CurrentValueList = value;
                UpdatePointers();
            }
        }

        #endregion

        #region Public methods

        /// <summary>Takes the bands anew from the limits, ordered by limit, and redraws them.</summary>
        public void SetDynamicColorBands()
        {
            // OrderBy is stable, so bands with equal limits keep their order in the collection.
            _Bands = _BandRangeCollection?.OrderBy(band => band.Limit).ToList() ?? new List<BandRange>();
            InvalidateVisual();
        }

        /// <summary>Draws the range indicator: the scale's arc and its bands.</summary>
        public void DrawRangeIndicator()
        {
            _ShowRangeIndicator = true;
            SetDynamicColorBands();
        }

        public void Dispose()
        {
            // Going through the property unsubscribes from the band collection, not just clearing
            // the field.
            BandRangeCollection = null;
            _CurrentValueList = null;
            _PointerLayer.Children.Clear();
        }

        #endregion

        #region Drawing

        protected override Size MeasureOverride(Size constraint)
        {
            base.MeasureOverride(constraint);
            return new Size(2 * Radius, 2 * Radius);
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            // The dial is centered in the arranged size, so extra space around 2 * Radius stays
            // evenly on each side.
            var center = new Point(ActualWidth / 2, ActualHeight / 2);
            drawingContext.DrawEllipse(new SolidColorBrush(GaugeBackgroundColor), new Pen(Foreground, 1), center, Radius, Radius);

            if (_ShowRangeIndicator)
            {
                DrawArc(drawingContext, center, RangeIndicatorRadius, RangeIndicatorThickness, new SolidColorBrush(MajorTickColor), MinValue, MaxValue);
                // Bands are laid end to end: with MinValue 0 and limits 30 and 70 the arcs are
                // 0-30 and 30-70, and nothing colors 70 up to MaxValue.
                double from = MinValue;
                foreach (BandRange band in _Bands)
                {
                    DrawArc(drawingContext, center, RangeExternalIndicatorRadius, RangeExternalIndicatorThickness, ToBrush(band.Color), from, band.Limit);
                    from = band.Limit;
                }
            }

            DrawScale(drawingContext, center);

            if (RangeIndicatorLightRadius > 0 && _CurrentValueList?.Count > 0)
            {
                double value = _CurrentValueList[0].Item2.NewValue;
                // Picks the first band whose limit is at or above the value, or the last band
                // above all limits: with limits 30 and 70, a value of 30 gives the first band, 50
                // and 90 the second.
                BandRange band = _Bands.FirstOrDefault(b => value <= b.Limit) ?? _Bands.LastOrDefault();
                Brush light = band == null ? Brushes.Transparent : ToBrush(band.Color);
                drawingContext.DrawEllipse(light, new Pen(Foreground, 1), new Point(center.X, center.Y + RangeIndicatorLightOffset), RangeIndicatorLightRadius, RangeIndicatorLightRadius);
            }

            if (!string.IsNullOrEmpty(DialText))
            {
                FormattedText text = CreateText(DialText, DialTextFontSize, new SolidColorBrush(DialTextColor));
                // Centered horizontally, with the text's bottom edge DialTextOffset below the
                // center.
                drawingContext.DrawText(text, new Point(center.X - text.Width / 2, center.Y + DialTextOffset - text.Height));
            }

            // Half of PointerCapRadius is used as radius, so that property acts as the cap's
            // diameter.
            drawingContext.DrawEllipse(Foreground, null, center, PointerCapRadius / 2, PointerCapRadius / 2);
        }

        private void DrawScale(DrawingContext drawingContext, Point center)
        {
            // Counts below 1 become 1 so the divisions below never divide by zero.
            int majorCount = Math.Max(1, MajorDivisionsCount);
            int minorCount = Math.Max(1, MinorDivisionsCount);
            var majorPen = new Pen(new SolidColorBrush(MajorTickColor), MajorTickSize.Height);
            var minorPen = new Pen(new SolidColorBrush(MinorTickColor), MinorTickSize.Height);
            for (int major = 0; major <= majorCount; major++)
            {
                // With MinValue 0, MaxValue 100 and 5 divisions the ticks sit at 0, 20, 40, 60, 80
                // and 100, one more tick than divisions.
                double value = MinValue + (MaxValue - MinValue) * major / majorCount;
                double angle = ToAngle(value);
                drawingContext.DrawLine(majorPen, PointAt(center, ScaleRadius - MajorTickSize.Width, angle), PointAt(center, ScaleRadius, angle));

                // Up to four significant digits in the culture of the element's Language, so
                // 0.333333 shows as 0.3333.
                FormattedText label = CreateText(value.ToString("G4", Language.GetSpecificCulture()), ScaleLabelFontSize, new SolidColorBrush(ScaleLabelForeground));
                label.MaxTextWidth = Math.Max(1, ScaleLabelSize.Width);
                label.TextAlignment = TextAlignment.Center;
                Point position = PointAt(center, ScaleLabelRadius, angle);
                // Each label is centered on its point at ScaleLabelRadius, in a box
                // ScaleLabelSize.Width wide.
                drawingContext.DrawText(label, new Point(position.X - label.MaxTextWidth / 2, position.Y - label.Height / 2));

                // Minor ticks fill only the gaps after each major tick but the last, minorCount -
                // 1 per gap: a 270° sweep with 5 majors and 4 minors puts them 13.5°, 27° and
                // 40.5° past each major.
                for (int minor = 1; major < majorCount && minor < minorCount; minor++)
                {
                    double minorAngle = angle + ScaleSweepAngle / majorCount * minor / minorCount;
                    drawingContext.DrawLine(minorPen, PointAt(center, ScaleRadius - MinorTickSize.Width, minorAngle), PointAt(center, ScaleRadius, minorAngle));
                }
            }
        }

        private void DrawArc(DrawingContext drawingContext, Point center, double radius, double thickness, Brush brush, double fromValue, double toValue)
        {
            double fromAngle = ToAngle(fromValue);
            double toAngle = ToAngle(toValue);
            // A band whose end lies at or before its start, including one clamped entirely outside
            // the scale, draws nothing.
            if (toAngle <= fromAngle)
            {
                return;
            }

            var figure = new PathFigure { StartPoint = PointAt(center, radius, fromAngle) };
            // The large-arc flag above 180° makes the arc take the long way round, clockwise like
            // ToAngle.
            figure.Segments.Add(new ArcSegment(PointAt(center, radius, toAngle), new Size(radius, radius), 0, toAngle - fromAngle > 180, SweepDirection.Clockwise, true));
            var geometry = new PathGeometry();
            geometry.Figures.Add(figure);
            drawingContext.DrawGeometry(null, new Pen(brush, thickness), geometry);
        }

        private void UpdatePointers()
        {
            if (_CurrentValueList == null)
            {
                return;
            }

            // ToList takes a copy first, since the loop removes children from the collection it is
            // filtering.
            foreach (Path stalePointer in _PointerLayer.Children.OfType<Path>().Where(path => !_CurrentValueList.Any(pointer => pointer.Item1 == path)).ToList())
            {
                _PointerLayer.Children.Remove(stalePointer);
            }

            foreach (CustomTuple<Path, PointerValues> pointer in _CurrentValueList)
            {
                if (!_PointerLayer.Children.Contains(pointer.Item1))
                {
                    _PointerLayer.Children.Add(pointer.Item1);
                }

                // Only a path whose RenderTransform is a TransformGroup holding a RotateTransform
                // is turned; its angle becomes the value's absolute angle on the scale.
                RotateTransform rotation = (pointer.Item1.RenderTransform as TransformGroup)?.Children.OfType<RotateTransform>().FirstOrDefault();
                if (rotation != null)
                {
                    rotation.Angle = ToAngle(pointer.Item2.NewValue);
                }
            }

            InvalidateVisual();
        }

        /// <summary>The angle (clockwise from the right) of a value on the scale; NaN lies at the start of the scale.</summary>
        private double ToAngle(double value)
        {
            // A NaN value, or a range that is empty or reversed, would give no usable ratio, so
            // everything lies at the start of the scale.
            if (double.IsNaN(value) || MaxValue <= MinValue)
            {
                return ScaleStartAngle;
            }

            // With MinValue 0, MaxValue 100, start 135° and sweep 270°, a value of 50 gives ratio
            // 0.5 and angle 270°; 150 clamps to ratio 1 and angle 405°.
            double ratio = (Math.Min(Math.Max(value, MinValue), MaxValue) - MinValue) / (MaxValue - MinValue);
            return ScaleStartAngle + ratio * ScaleSweepAngle;
        }

        private FormattedText CreateText(string text, double fontSize, Brush brush) =>
            new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection, new Typeface(FontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
                Math.Max(1, fontSize), brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);

        private static Point PointAt(Point center, double radius, double angle)
        {
            double radians = angle * Math.PI / 180;
            return new Point(center.X + radius * Math.Cos(radians), center.Y + radius * Math.Sin(radians));
        }

        private static Brush ToBrush(uint color) => new SolidColorBrush(Color.FromRgb((byte)(color >> 16), (byte)(color >> 8), (byte)color));

        /// <summary>
        /// Any add, remove or replace sorts the bands anew; changes to a BandRange's own properties
        /// are not observed, since it raises no events.
        /// </summary>
        private void OnBandRangesChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            SetDynamicColorBands();
        }

        #endregion
    }
}
