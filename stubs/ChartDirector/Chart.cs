// Stand-in for ChartDirector for .NET (assembly netchartdir_cp, Advanced Software Engineering), the chart renderer
// the chart views call: Chart, BaseChart, XYChart, Axis, TextBox, Mark, Layer and LineLayer. An XYChart keeps its
// plot area, axes and layers and draws them plainly with System.Drawing. Called members only.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace ChartDirector
{
    /// <summary>Constants and helpers of the chart library.</summary>
    public static class Chart
    {
        public const double NoValue = 1.7e308;
        public const int Transparent = unchecked((int)0xff000000);
        public const int Bottom = 2;
        public const int Left = 4;
        public const int Right = 6;
        public const int Top = 8;

        internal static string LicenseCode { get; private set; }

        /// <summary>Without a licence code the charts carry the unregistered banner.</summary>
        public static void setLicenseCode(string licenseCode)
        {
            // Here any code that is non-empty after trimming removes the banner drawn in Render,
            // and the code is not otherwise checked, whereas ChartDirector checks that the code is
            // valid.
            LicenseCode = licenseCode?.Trim();
        }

        /// <summary>The part of an array from start, at most length elements.</summary>
        public static Array arraySlice(Array a, int start, int len)
        {
            start = Math.Max(0, Math.Min(start, a.Length));
            len = Math.Max(0, Math.Min(len, a.Length - start));
            Array slice = Array.CreateInstance(a.GetType().GetElementType(), len);
            Array.Copy(a, start, slice, 0, len);
            return slice;
        }

        internal static double ChartTime(DateTime time) => time.Ticks / 1e7;

        internal static bool IsValue(double value) => !double.IsNaN(value) && !double.IsInfinity(value) && value != NoValue;

        /// <summary>0xAARRGGBB, AA the transparency; -1 takes the given default.</summary>
        internal static Color ToColor(int color, Color defaultColor) =>
            color == -1 ? defaultColor : Color.FromArgb(255 - ((color >> 24) & 0xff), (color >> 16) & 0xff, (color >> 8) & 0xff, color & 0xff);
    }

    /// <summary>A chart drawn into a viewer.</summary>
    public abstract class BaseChart
    {
        protected readonly int _Width;
        protected readonly int _Height;

        protected BaseChart(int width, int height)
        {
            this._Width = Math.Max(1, width);
            this._Height = Math.Max(1, height);
        }

        public int getWidth() => this._Width;

        public int getHeight() => this._Height;

        internal void Render(Graphics graphics)
        {
            graphics.FillRectangle(Brushes.White, 0, 0, this._Width, this._Height);
            this.Draw(graphics);
            if (string.IsNullOrEmpty(Chart.LicenseCode))
            {
                using (var font = new Font("Arial", 8))
                {
                    graphics.FillRectangle(Brushes.LightYellow, 0, this._Height - 14, this._Width, 14);
                    graphics.DrawString("ChartDirector (unregistered)", font, Brushes.Black, 2, this._Height - 14);
                }
            }
        }

        protected abstract void Draw(Graphics graphics);
    }

    /// <summary>A chart of layers over an x axis and one or more y axes.</summary>
    public class XYChart : BaseChart
    {
        private readonly Axis _XAxis = new Axis(false, Chart.Bottom, 0);
        private readonly List<Axis> _YAxes = new List<Axis> { new Axis(true, Chart.Left, 0) };
        private readonly List<Layer> _Layers = new List<Layer>();
        private Color _PlotBackground = Color.White;
        private Color _PlotEdge = Color.Black;
        private bool _Clipping;

        public XYChart(int width, int height)
            : base(width, height)
        {
            this.PlotArea = new Rectangle(40, 20, Math.Max(1, this._Width - 80), Math.Max(1, this._Height - 60));
        }

        internal Rectangle PlotArea { get; private set; }

        /// <summary>
        /// The margin argument is ignored and the clip is exactly the plot area, whereas
        /// ChartDirector lets drawing extend that many pixels beyond it.
        /// </summary>
        public void setClipping(int margin = 0)
        {
            this._Clipping = true;
        }

        /// <summary>
        /// Only position, size, background and edge colour are used here. altBgColor and both grid
        /// colours are ignored, so this stub draws no grid lines, unlike ChartDirector.
        /// </summary>
        public void setPlotArea(int x, int y, int width, int height, int bgColor = Chart.Transparent, int altBgColor = -1, int edgeColor = -1,
            int hGridColor = 0xc0c0c0, int vGridColor = Chart.Transparent)
        {
            this.PlotArea = new Rectangle(x, y, Math.Max(1, width), Math.Max(1, height));
            this._PlotBackground = Chart.ToColor(bgColor, Color.White);
            this._PlotEdge = Chart.ToColor(edgeColor, Color.Black);
        }

        public Axis xAxis() => this._XAxis;

        public Axis yAxis() => this._YAxes[0];

        public Axis addAxis(int alignment, int offset)
        {
            var axis = new Axis(alignment == Chart.Left || alignment == Chart.Right, alignment, offset);
            this._YAxes.Add(axis);
            return axis;
        }

        public LineLayer addLineLayer()
        {
            var layer = new LineLayer();
            this._Layers.Add(layer);
            return layer;
        }

        /// <summary>
        /// The name is dropped here because this stub keeps no legend, while ChartDirector uses it
        /// as the data set's legend entry.
        /// </summary>
        public LineLayer addLineLayer(double[] data, int color = -1, string name = "")
        {
            LineLayer layer = this.addLineLayer();
            layer.addDataSet(data, color, name);
            return layer;
        }

        protected override void Draw(Graphics graphics)
        {
            Rectangle plot = this.PlotArea;
            using (var background = new SolidBrush(this._PlotBackground))
            {
                graphics.FillRectangle(background, plot);
            }

            this._XAxis.Layout(this._Layers.Where(l => l.HasData).SelectMany(l => l.XValues()));
            foreach (Axis axis in this._YAxes)
            {
                axis.Layout(this._Layers.Where(l => (l.YAxis ?? this.yAxis()) == axis).SelectMany(l => l.YValues()));
            }

            var state = graphics.Save();
            if (this._Clipping)
            {
                graphics.SetClip(plot);
            }

            foreach (Layer layer in this._Layers)
            {
                layer.Draw(graphics, plot, this._XAxis, layer.YAxis ?? this.yAxis());
            }

            graphics.Restore(state);
            using (var edge = new Pen(this._PlotEdge))
            {
                graphics.DrawRectangle(edge, plot);
            }

            this._XAxis.Draw(graphics, plot);
            foreach (Axis axis in this._YAxes)
            {
                axis.Draw(graphics, plot);
            }
        }
    }

    /// <summary>A text of a chart: axis titles and labels.</summary>
    public class TextBox
    {
        internal string Text;
        internal Font Font = new Font("Arial", 8);
        internal int Alignment = Chart.Left;
        internal int Width;

        /// <summary>
        /// Alignment and width are stored but never used when drawing in this stub, whereas
        /// ChartDirector applies them to the text.
        /// </summary>
        public void setAlignment(int alignment)
        {
            this.Alignment = alignment;
        }

        public void setWidth(int width)
        {
            this.Width = width;
        }
    }

    /// <summary>A line across the plot area at a value of an axis.</summary>
    public class Mark : TextBox
    {
        internal double Value;
        internal Color Color;
        internal int LineWidth = 1;

        public void setLineWidth(int width)
        {
            this.LineWidth = width;
        }
    }

    /// <summary>An axis: its scale is set, synchronized with a viewer's view port, or found from the data.</summary>
    public class Axis
    {
        private readonly bool _IsVertical;
        private readonly int _Alignment;
        private readonly int _Offset;
        private readonly List<Mark> _Marks = new List<Mark>();
        private readonly TextBox _Title = new TextBox();
        private readonly TextBox _LabelStyle = new TextBox();
        private double? _ScaleMin;
        private double? _ScaleMax;
        private string[] _Labels;
        private int _LabelStep = 1;
        private string _LabelFormat;
        private bool _IsDateScale;
        private bool _RoundMin = true;
        private bool _RoundMax = true;

        internal Axis(bool isVertical, int alignment, int offset)
        {
            this._IsVertical = isVertical;
            this._Alignment = alignment;
            this._Offset = offset;
        }

        internal bool IsVertical => this._IsVertical;

        internal double Min { get; private set; }

        internal double Max { get; private set; }

        public void setRounding(bool roundMin, bool roundMax)
        {
            this._RoundMin = roundMin;
            this._RoundMax = roundMax;
        }

        public void setLabels(string[] labels)
        {
            this._Labels = labels;
        }

        public void setLabelStep(int step)
        {
            this._LabelStep = Math.Max(1, step);
        }

        /// <summary>
        /// fontColor is ignored in this stub, so labels are always drawn in black, unlike
        /// ChartDirector, which uses the given colour.
        /// </summary>
        public void setLabelStyle(string font, double fontSize, int fontColor)
        {
            this._LabelStyle.Font = new Font(font, (float)fontSize);
        }

        public void setLabelFormat(string formatString)
        {
            this._LabelFormat = formatString;
        }

        public TextBox setTitle(string text, string font, double fontSize)
        {
            this._Title.Text = text;
            this._Title.Font = new Font(font.Replace(" Bold", string.Empty), (float)fontSize, font.EndsWith(" Bold") ? FontStyle.Bold : FontStyle.Regular);
            return this._Title;
        }

        public Mark addMark(double value, int lineColor)
        {
            var mark = new Mark { Value = value, Color = Chart.ToColor(lineColor, Color.Black) };
            this._Marks.Add(mark);
            return mark;
        }

        public void setDateScale2(DateTime lowerLimit, DateTime upperLimit, string[] labels)
        {
            this.setLinearScale(Chart.ChartTime(lowerLimit), Chart.ChartTime(upperLimit));
            this._Labels = labels;
            this._LabelStep = 1;
            this._IsDateScale = true;
        }

        internal void setLinearScale(double lowerLimit, double upperLimit)
        {
            this._ScaleMin = lowerLimit;
            this._ScaleMax = upperLimit;
            this._IsDateScale = false;
        }

        /// <summary>Sets the scale drawn: the one set, else the labels' positions, else the data's range.</summary>
        internal void Layout(IEnumerable<double> values)
        {
            if (this._ScaleMin.HasValue && this._ScaleMax.HasValue)
            {
                this.Min = this._ScaleMin.Value;
                this.Max = this._ScaleMax.Value;
            }
            else if (this._Labels != null && !this._IsVertical)
            {
                this.Min = 0;
                this.Max = Math.Max(1, this._Labels.Length - 1);
            }
            else
            {
                double[] data = values.Where(Chart.IsValue).ToArray();
                this.Min = data.Length > 0 ? data.Min() : 0;
                this.Max = data.Length > 0 ? data.Max() : 1;
                double step = Math.Pow(10, Math.Floor(Math.Log10(Math.Max(Math.Abs(this.Max - this.Min), 1e-9))));
                this.Min = this._RoundMin ? Math.Floor(this.Min / step) * step : this.Min;
                this.Max = this._RoundMax ? Math.Ceiling(this.Max / step) * step : this.Max;
            }

            if (this.Max <= this.Min)
            {
                this.Max = this.Min + 1;
            }
        }

        /// <summary>A label by the format set ("{value|hh:mm:ss}"), a date for a date scale.</summary>
        private string FormatLabel(double value)
        {
            // Only the part after '|' is kept, and it is passed to .NET's ToString, so its codes
            // are read as .NET format codes, not as ChartDirector's own format codes.
            string format = this._LabelFormat == null ? "G6" : this._LabelFormat.Substring(this._LabelFormat.IndexOf('|') + 1).TrimEnd('}');
            return this._IsDateScale ? new DateTime((long)(value * 1e7)).ToString(format) : value.ToString(format);
        }

        internal float ToPixel(double value, Rectangle plot) => this._IsVertical
            ? (float)(plot.Bottom - (value - this.Min) / (this.Max - this.Min) * plot.Height)
            : (float)(plot.Left + (value - this.Min) / (this.Max - this.Min) * plot.Width);

        internal void Draw(Graphics graphics, Rectangle plot)
        {
            float position = this._IsVertical
                ? (this._Alignment == Chart.Right ? plot.Right + this._Offset : plot.Left - this._Offset)
                : plot.Bottom + this._Offset;
            var labels = new List<KeyValuePair<double, string>>();
            if (this._Labels != null)
            {
                for (int i = 0; i < this._Labels.Length; i += this._LabelStep)
                {
                    double value = this._IsDateScale ? this.Min + (this.Max - this.Min) * i / Math.Max(1, this._Labels.Length - 1) : i;
                    labels.Add(new KeyValuePair<double, string>(value, this._Labels[i]));
                }
            }
            else
            {
                for (int i = 0; i <= 5; i++)
                {
                    double value = this.Min + (this.Max - this.Min) * i / 5;
                    labels.Add(new KeyValuePair<double, string>(value, this.FormatLabel(value)));
                }
            }

            graphics.DrawLine(Pens.Black, this._IsVertical ? position : plot.Left, this._IsVertical ? plot.Top : position,
                this._IsVertical ? position : plot.Right, this._IsVertical ? plot.Bottom : position);
            foreach (var label in labels)
            {
                float pixel = this.ToPixel(label.Key, plot);
                SizeF size = graphics.MeasureString(label.Value, this._LabelStyle.Font);
                if (this._IsVertical)
                {
                    graphics.DrawLine(Pens.Black, position - 3, pixel, position, pixel);
                    graphics.DrawString(label.Value, this._LabelStyle.Font, Brushes.Black, position - 4 - size.Width, pixel - size.Height / 2);
                }
                else
                {
                    graphics.DrawLine(Pens.Black, pixel, position, pixel, position + 3);
                    graphics.DrawString(label.Value, this._LabelStyle.Font, Brushes.Black, pixel - size.Width / 2, position + 4);
                }
            }

            foreach (Mark mark in this._Marks)
            {
                float pixel = this.ToPixel(mark.Value, plot);
                using (var pen = new Pen(mark.Color, mark.LineWidth))
                {
                    if (this._IsVertical)
                    {
                        graphics.DrawLine(pen, plot.Left, pixel, plot.Right, pixel);
                    }
                    else
                    {
                        graphics.DrawLine(pen, pixel, plot.Top, pixel, plot.Bottom);
                    }
                }
            }

            if (!string.IsNullOrEmpty(this._Title.Text))
            {
                SizeF size = graphics.MeasureString(this._Title.Text, this._Title.Font);
                if (this._IsVertical)
                {
                    graphics.DrawString(this._Title.Text, this._Title.Font, Brushes.Black, position - size.Width / 2, Math.Max(0, plot.Top - size.Height - 2));
                }
                else
                {
                    graphics.DrawString(this._Title.Text, this._Title.Font, Brushes.Black, plot.Left + (plot.Width - size.Width) / 2, position + 20);
                }
            }
        }
    }

    /// <summary>Data sets drawn against the x axis and a y axis.</summary>
    public class Layer
    {
        private readonly List<Tuple<double[], Color>> _DataSets = new List<Tuple<double[], Color>>();
        private double[] _XData;
        private int _LineWidth = 1;

        internal Axis YAxis { get; private set; }

        internal bool HasData => this._DataSets.Count > 0;

        protected bool FastLineMode { get; set; }

        public void setUseYAxis(Axis axis)
        {
            this.YAxis = axis;
        }

        public void setXData(double[] data)
        {
            this._XData = data;
        }

        public void setXData(DateTime[] data)
        {
            this._XData = data?.Select(Chart.ChartTime).ToArray();
        }

        public void setLineWidth(int width)
        {
            this._LineWidth = width;
        }

        public void addDataSet(double[] data, int color = -1, string name = "")
        {
            this._DataSets.Add(Tuple.Create(data ?? new double[0], Chart.ToColor(color, Color.Black)));
        }

        internal IEnumerable<double> XValues() => this._XData ?? Enumerable.Range(0, this._DataSets.Max(d => d.Item1.Length)).Select(i => (double)i);

        internal IEnumerable<double> YValues() => this._DataSets.SelectMany(d => d.Item1);

        /// <summary>Draws each data set as a line through its values; missing values break the line.</summary>
        internal void Draw(Graphics graphics, Rectangle plot, Axis xAxis, Axis yAxis)
        {
            foreach (var dataSet in this._DataSets)
            {
                var points = new List<PointF>();
                using (var pen = new Pen(dataSet.Item2, this._LineWidth))
                {
                    for (int i = 0; i <= dataSet.Item1.Length; i++)
                    {
                        double x = this._XData == null ? i : i < this._XData.Length ? this._XData[i] : double.NaN;
                        if (i < dataSet.Item1.Length && Chart.IsValue(dataSet.Item1[i]) && Chart.IsValue(x))
                        {
                            var point = new PointF(xAxis.ToPixel(x, plot), yAxis.ToPixel(dataSet.Item1[i], plot));
                            if (!this.FastLineMode || points.Count == 0 || (int)points[points.Count - 1].X != (int)point.X)
                            {
                                points.Add(point);
                            }

                            continue;
                        }

                        if (points.Count > 1)
                        {
                            graphics.DrawLines(pen, points.ToArray());
                        }

                        points.Clear();
                    }
                }
            }
        }
    }

    /// <summary>A layer that joins its values by lines.</summary>
    public class LineLayer : Layer
    {
        /// <summary>Draws one point per pixel column only.</summary>
        public void setFastLineMode(bool fastMode = true)
        {
            this.FastLineMode = fastMode;
        }
    }
}
