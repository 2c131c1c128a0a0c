// Stand-in for ChartDirector's WinForms viewer (WinChartViewer, assembly netchartdir_cp): shows a chart and keeps the
// view port (the visible part of the full ranges of the axes) that zooming and dragging change; it raises
// ViewPortChanged for the chart to be redrawn. Called members only.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ChartDirector
{
    public enum WinChartMouseUsage { Default, ScrollOnDrag, ZoomIn, ZoomOut }

    public enum WinChartDirection { Horizontal, Vertical, HorizontalVertical }

    public delegate void WinViewPortEventHandler(object sender, WinViewPortEventArgs e);

    public class WinViewPortEventArgs : EventArgs
    {
        public WinViewPortEventArgs(bool needUpdateChart, bool needUpdateImageMap)
        {
            this.NeedUpdateChart = needUpdateChart;
            this.NeedUpdateImageMap = needUpdateImageMap;
        }

        public bool NeedUpdateChart { get; }

        public bool NeedUpdateImageMap { get; }
    }

    /// <summary>A WinForms control showing a chart and its view port.</summary>
    public class WinChartViewer : Control
    {
        private readonly Dictionary<string, KeyValuePair<double, double>> _FullRanges = new Dictionary<string, KeyValuePair<double, double>>();
        private BaseChart _Chart;
        private bool _RaisingViewPortChanged;
        private Point? _DragStart;
        private double _DragLeft;
        private double _DragTop;

        public WinChartViewer()
        {
            this.DoubleBuffered = true;
        }

        public event WinViewPortEventHandler ViewPortChanged;

        public BaseChart Chart
        {
            get => this._Chart;
            set
            {
                this._Chart = value;
                this.Invalidate();
            }
        }

        public double ViewPortLeft { get; set; }

        public double ViewPortTop { get; set; }

        public double ViewPortWidth { get; set; } = 1;

        public double ViewPortHeight { get; set; } = 1;

        public double ZoomInWidthLimit { get; set; } = 0.01;

        public WinChartMouseUsage MouseUsage { get; set; }

        public WinChartDirection ZoomDirection { get; set; }

        public WinChartDirection ScrollDirection { get; set; }

        public Cursor ScrollCursor { get; set; } = Cursors.Hand;

        public void setFullRange(string id, double minValue, double maxValue)
        {
            this._FullRanges[id] = new KeyValuePair<double, double>(minValue, maxValue);
        }

        /// <summary>The value of the full range of id at a ratio (0 to 1) of it; without a full range, the ratio.</summary>
        public double getValueAtViewPort(string id, double ratio, bool isLogScale = false)
        {
            if (!this._FullRanges.TryGetValue(id, out var range))
            {
                return ratio;
            }

            return isLogScale
                ? range.Key * Math.Pow(range.Value / range.Key, ratio)
                : range.Key + (range.Value - range.Key) * ratio;
        }

        /// <summary>Scales the axis to the visible part of the full range of id.</summary>
        public void syncLinearAxisWithViewPort(string id, Axis axis)
        {
            if (axis == null || !this._FullRanges.ContainsKey(id))
            {
                return;
            }

            if (axis.IsVertical)
            {
                axis.setLinearScale(this.getValueAtViewPort(id, 1 - this.ViewPortTop - this.ViewPortHeight), this.getValueAtViewPort(id, 1 - this.ViewPortTop));
            }
            else
            {
                axis.setLinearScale(this.getValueAtViewPort(id, this.ViewPortLeft), this.getValueAtViewPort(id, this.ViewPortLeft + this.ViewPortWidth));
            }
        }

        /// <summary>
        /// This stub scales a date axis the same linear way as syncLinearAxisWithViewPort, unlike
        /// ChartDirector, whose method gives the axis a date scale.
        /// </summary>
        public void syncDateAxisWithViewPort(string id, Axis axis)
        {
            this.syncLinearAxisWithViewPort(id, axis);
        }

        /// <summary>Raises ViewPortChanged (not again from within its handlers) and shows the chart anew.</summary>
        public void updateViewPort(bool needUpdateChart, bool needUpdateImageMap)
        {
            if (!this._RaisingViewPortChanged)
            {
                this._RaisingViewPortChanged = true;
                try
                {
                    this.ViewPortChanged?.Invoke(this, new WinViewPortEventArgs(needUpdateChart, needUpdateImageMap));
                }
                finally
                {
                    this._RaisingViewPortChanged = false;
                }
            }

            this.Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            this._Chart?.Render(e.Graphics);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (this.MouseUsage == WinChartMouseUsage.ScrollOnDrag && e.Button == MouseButtons.Left)
            {
                this._DragStart = e.Location;
                this._DragLeft = this.ViewPortLeft;
                this._DragTop = this.ViewPortTop;
                this.Cursor = this.ScrollCursor;
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (this._DragStart == null)
            {
                return;
            }

            Rectangle plot = this.PlotArea;
            if (this.ScrollDirection != WinChartDirection.Vertical)
            {
                this.ViewPortLeft = Clamp(this._DragLeft - (double)(e.X - this._DragStart.Value.X) / plot.Width * this.ViewPortWidth, 1 - this.ViewPortWidth);
            }

            if (this.ScrollDirection != WinChartDirection.Horizontal)
            {
                this.ViewPortTop = Clamp(this._DragTop - (double)(e.Y - this._DragStart.Value.Y) / plot.Height * this.ViewPortHeight, 1 - this.ViewPortHeight);
            }

            this.updateViewPort(true, false);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            this._DragStart = null;
            this.Cursor = Cursors.Default;
        }

        /// <summary>Zooms in or out by two around the clicked point.</summary>
        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            if (this.MouseUsage != WinChartMouseUsage.ZoomIn && this.MouseUsage != WinChartMouseUsage.ZoomOut)
            {
                return;
            }

            // Zooming uses a fixed factor of two here, whereas ChartDirector takes the factors
            // from its ZoomInRatio and ZoomOutRatio properties.
            double factor = this.MouseUsage == WinChartMouseUsage.ZoomIn ? 0.5 : 2;
            Rectangle plot = this.PlotArea;
            if (this.ZoomDirection != WinChartDirection.Vertical)
            {
                double center = this.ViewPortLeft + (double)(e.X - plot.Left) / plot.Width * this.ViewPortWidth;
                this.ViewPortWidth = Math.Min(1, Math.Max(this.ViewPortWidth * factor, this.ZoomInWidthLimit));
                this.ViewPortLeft = Clamp(center - this.ViewPortWidth / 2, 1 - this.ViewPortWidth);
            }

            if (this.ZoomDirection != WinChartDirection.Horizontal)
            {
                double center = this.ViewPortTop + (double)(e.Y - plot.Top) / plot.Height * this.ViewPortHeight;
                // In this stub the height shrinks with no lower limit, unlike ChartDirector, whose
                // ZoomInHeightLimit bounds the height as ZoomInWidthLimit bounds the width.
                this.ViewPortHeight = Math.Min(1, this.ViewPortHeight * factor);
                this.ViewPortTop = Clamp(center - this.ViewPortHeight / 2, 1 - this.ViewPortHeight);
            }

            this.updateViewPort(true, false);
        }

        private Rectangle PlotArea => (this._Chart as XYChart)?.PlotArea ?? this.ClientRectangle;

        private static double Clamp(double value, double max) => Math.Max(0, Math.Min(value, max));
    }
}
