// Stand-in for the chart control (System.Windows.Forms.DataVisualization.Charting): Debian's Mono
// build of it is hollow and no package serves it. It holds only the members the program calls,
// draws the series, strip lines, text annotations and the ends of the axis ranges, and then raises
// PostPaint. Grid, ticks, markers, legend, cursor selection and scroll bar are kept, not drawn.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace System.Windows.Forms.DataVisualization.Charting
{
    public enum ChartDashStyle { Solid, Dash, Dot }
    public enum AxisEnabled { False }
    public enum AxisType { Primary }
    public enum DateTimeIntervalType { Auto }
    public enum SeriesChartType { Line }
    public enum ChartValueType { DateTime }
    public enum MarkerStyle { Circle }
    public enum ChartElementType { Nothing, DataPoint }

    public class Chart : Control
    {
        public Chart()
        {
            ChartAreas = new ChartAreaCollection(this);
            DoubleBuffered = true;
            ResizeRedraw = true;
        }

        public ChartAreaCollection ChartAreas { get; private set; }
        public Collection<Series> Series { get; } = new Collection<Series>();
        public Collection<Annotation> Annotations { get; } = new Collection<Annotation>();
        public Color BorderlineColor { get; set; }

        /// <summary>Raised after the chart is drawn, with the Graphics it was drawn on.</summary>
        public event EventHandler<ChartPaintEventArgs> PostPaint;

        /// <summary>
        /// Finds a plotted point within 5 px of (x, y) in the first chart area; the result's
        /// element type is Nothing when there is none.
        /// </summary>
        public HitTestResult HitTest(int x, int y)
        {
            HitTestResult result = new HitTestResult();
            if (ChartAreas.Count == 0) return result;
            Func<double, float> toX = ChartAreas[0].AxisX.Mapper();
            Func<double, float> toY = ChartAreas[0].AxisY.Mapper();
            foreach (Series series in Series)
                for (int i = 0; i < series.Points.Count; i++)
                {
                    DataPoint point = series.Points[i];
                    if (Math.Abs(toX(point.XValue) - x) > 5 || Math.Abs(toY(point.YValues[0]) - y) > 5) continue;
                    result.ChartElementType = ChartElementType.DataPoint;
                    result.Series = series;
                    result.PointIndex = i;
                    return result;
                }
            return result;
        }

        /// <summary>
        /// Draws each chart area's series and strip lines inside its plot area, the ends of its X
        /// and Y ranges, the text annotations at their anchors, and then raises PostPaint.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            foreach (ChartArea area in ChartAreas)
            {
                Axis ax = area.AxisX, ay = area.AxisY;
                double xMin = ax.Minimum, xMax = ax.Maximum, yMin = ay.Minimum, yMax = ay.Maximum;
                if (double.IsNaN(xMin) || double.IsNaN(xMax) || double.IsNaN(yMin) || double.IsNaN(yMax)) continue;
                Func<double, float> toX = ax.Mapper(), toY = ay.Mapper();
                RectangleF plot = area.PlotRectangle();
                GraphicsState state = g.Save();
                g.IntersectClip(plot);
                foreach (Series series in Series)
                {
                    // Only the points in the X range and their neighbours are drawn, so a deep
                    // zoom keeps the pixel positions small.
                    List<PointF> line = new List<PointF>();
                    Collection<DataPoint> points = series.Points;
                    for (int i = 0; i < points.Count; i++)
                    {
                        bool afterStart = i + 1 == points.Count || points[i + 1].XValue >= xMin;
                        bool beforeEnd = i == 0 || points[i - 1].XValue <= xMax;
                        if (afterStart && beforeEnd) line.Add(new PointF(toX(points[i].XValue), toY(points[i].YValues[0])));
                    }
                    if (line.Count < 2) continue;
                    using (Pen pen = new Pen(series.Color, series.BorderWidth))
                        g.DrawLines(pen, line.ToArray());
                }
                foreach (StripLine strip in ax.StripLines)
                    using (Pen pen = strip.CreatePen())
                        g.DrawLine(pen, toX(strip.IntervalOffset), plot.Top, toX(strip.IntervalOffset), plot.Bottom);
                foreach (StripLine strip in ay.StripLines)
                    using (Pen pen = strip.CreatePen())
                        g.DrawLine(pen, plot.Left, toY(strip.IntervalOffset), plot.Right, toY(strip.IntervalOffset));
                g.Restore(state);
                string format = ax.LabelStyle.Format;
                DrawLabel(g, ax.LabelStyle, DateTime.FromOADate(xMin).ToString(format), plot.Left, plot.Bottom, false);
                DrawLabel(g, ax.LabelStyle, DateTime.FromOADate(xMax).ToString(format), plot.Right, plot.Bottom, true);
                DrawLabel(g, ay.LabelStyle, yMax.ToString("0.##"), plot.Left + 2, plot.Top, false);
                DrawLabel(g, ay.LabelStyle, yMin.ToString("0.##"), plot.Left + 2, plot.Bottom - Font.Height, false);
            }
            foreach (Annotation annotation in Annotations)
            {
                TextAnnotation text = annotation as TextAnnotation;
                if (text == null) continue;
                Font font = text.Font ?? Font;
                float x = text.AxisX.Mapper()(text.AnchorX) + (float)text.AnchorOffsetX;
                float y = text.AxisY.Mapper()(text.AnchorY) + (float)text.AnchorOffsetY;
                SizeF size = g.MeasureString(text.Text, font);
                using (SolidBrush back = new SolidBrush(text.BackColor))
                    g.FillRectangle(back, x, y, size.Width, size.Height);
                using (SolidBrush fore = new SolidBrush(text.ForeColor))
                    g.DrawString(text.Text, font, fore, x, y);
            }
            base.OnPaint(e);
            if (PostPaint != null) PostPaint(this, new ChartPaintEventArgs(g));
        }

        /// <summary>Writes an axis label at (x, y), its right edge there when alignRight is set.</summary>
        private void DrawLabel(Graphics g, LabelStyle style, string text, float x, float y, bool alignRight)
        {
            Font font = style.Font ?? Font;
            if (alignRight) x -= g.MeasureString(text, font).Width;
            using (SolidBrush brush = new SolidBrush(style.ForeColor))
                g.DrawString(text, font, brush, x, y);
        }
    }

    /// <summary>The chart's areas; an added area learns its chart, whose size and series it uses.</summary>
    public class ChartAreaCollection : Collection<ChartArea>
    {
        private readonly Chart _chart;

        internal ChartAreaCollection(Chart chart)
        {
            _chart = chart;
        }

        protected override void InsertItem(int index, ChartArea item)
        {
            item.Chart = _chart;
            base.InsertItem(index, item);
        }
    }

    public class ChartArea
    {
        public ChartArea(string name)
        {
            Name = name;
            AxisX = new Axis(this, false);
            AxisY = new Axis(this, true);
            AxisY2 = new Axis(this, true);
        }

        public string Name { get; private set; }
        public Color BackColor { get; set; }
        public Color BorderColor { get; set; }
        public ChartDashStyle BorderDashStyle { get; set; }
        public Axis AxisX { get; private set; }
        public Axis AxisY { get; private set; }
        public Axis AxisY2 { get; private set; }
        public Cursor CursorX { get; } = new Cursor();

        /// <summary>The area's place in percent of the chart.</summary>
        public ElementPosition Position { get; set; } = new ElementPosition(0, 0, 100, 100);

        /// <summary>The plot's place in percent of the area.</summary>
        public ElementPosition InnerPlotPosition { get; set; } = new ElementPosition(0, 0, 100, 100);

        internal Chart Chart { get; set; }

        /// <summary>The plot area in the chart's client pixels.</summary>
        internal RectangleF PlotRectangle()
        {
            return InnerPlotPosition.Within(Position.Within(Chart.ClientRectangle));
        }
    }

    /// <summary>A rectangle given in percent of the one that holds it.</summary>
    public class ElementPosition
    {
        public ElementPosition(float x, float y, float width, float height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public float X { get; set; }
        public float Y { get; set; }
        public float Width { get; set; }
        public float Height { get; set; }

        /// <summary>This position laid over the given rectangle, in its units.</summary>
        internal RectangleF Within(RectangleF outer)
        {
            return new RectangleF(outer.X + outer.Width * X / 100, outer.Y + outer.Height * Y / 100, outer.Width * Width / 100, outer.Height * Height / 100);
        }
    }

    public class Axis
    {
        private readonly ChartArea _area;
        private readonly bool _vertical;
        private double _minimum = double.NaN;
        private double _maximum = double.NaN;

        internal Axis(ChartArea area, bool vertical)
        {
            _area = area;
            _vertical = vertical;
        }

        public string Title { get; set; }
        public Color TitleForeColor { get; set; }
        public StringAlignment TitleAlignment { get; set; }
        public LabelStyle LabelStyle { get; } = new LabelStyle();
        public Color LineColor { get; set; }
        public Grid MajorGrid { get; } = new Grid();
        public TickMark MajorTickMark { get; } = new TickMark();
        public TickMark MinorTickMark { get; } = new TickMark();
        public AxisScrollBar ScrollBar { get; } = new AxisScrollBar();
        public DateTimeIntervalType IntervalType { get; set; }
        public double Interval { get; set; }
        public AxisEnabled Enabled { get; set; }
        public Collection<StripLine> StripLines { get; } = new Collection<StripLine>();

        /// <summary>The lower limit; NaN sets it automatic, and it then reads as the data's lowest value.</summary>
        public double Minimum
        {
            get { return double.IsNaN(_minimum) ? DataLimit(true) : _minimum; }
            set { _minimum = value; Redraw(); }
        }

        /// <summary>The upper limit; NaN sets it automatic, and it then reads as the data's highest value.</summary>
        public double Maximum
        {
            get { return double.IsNaN(_maximum) ? DataLimit(false) : _maximum; }
            set { _maximum = value; Redraw(); }
        }

        /// <summary>The axis value at a pixel of the plot area, linear between the current limits.</summary>
        public double PixelPositionToValue(double position)
        {
            double min = Minimum, max = Maximum;
            RectangleF plot = _area.PlotRectangle();
            double share = _vertical ? (plot.Bottom - position) / plot.Height : (position - plot.Left) / plot.Width;
            return min + share * (max - min);
        }

        /// <summary>Maps axis values to pixels of the plot area, with the limits read once.</summary>
        internal Func<double, float> Mapper()
        {
            double min = Minimum, max = Maximum;
            double span = max > min ? max - min : 1;
            RectangleF plot = _area.PlotRectangle();
            if (_vertical) return v => (float)(plot.Bottom - (v - min) / span * plot.Height);
            return v => (float)(plot.Left + (v - min) / span * plot.Width);
        }

        /// <summary>The lowest or highest value of all the chart's points on this axis, NaN with none.</summary>
        private double DataLimit(bool lowest)
        {
            double limit = double.NaN;
            if (_area.Chart == null) return limit;
            foreach (Series series in _area.Chart.Series)
                foreach (DataPoint point in series.Points)
                {
                    double v = _vertical ? point.YValues[0] : point.XValue;
                    if (double.IsNaN(limit) || (lowest ? v < limit : v > limit)) limit = v;
                }
            return limit;
        }

        private void Redraw()
        {
            if (_area.Chart != null) _area.Chart.Invalidate();
        }
    }

    public class LabelStyle
    {
        public Color ForeColor { get; set; }
        public string Format { get; set; } = "";
        public Font Font { get; set; }
    }

    public class Grid
    {
        public Color LineColor { get; set; }
        public ChartDashStyle LineDashStyle { get; set; }
    }

    public class TickMark : Grid
    {
    }

    public class AxisScrollBar
    {
        public bool Enabled { get; set; }
    }

    public class Cursor
    {
        public bool IsUserEnabled { get; set; }
        public bool IsUserSelectionEnabled { get; set; }
    }

    public class StripLine
    {
        public double Interval { get; set; }
        public double IntervalOffset { get; set; }
        public double StripWidth { get; set; }
        public Color BorderColor { get; set; }
        public ChartDashStyle BorderDashStyle { get; set; }
        public int BorderWidth { get; set; } = 1;

        /// <summary>Holds nothing to release.</summary>
        public void Dispose()
        {
        }

        /// <summary>A dashed pen in the border's colour and width.</summary>
        internal Pen CreatePen()
        {
            Pen pen = new Pen(BorderColor, BorderWidth);
            pen.DashStyle = DashStyle.Dash;
            return pen;
        }
    }

    public class Series
    {
        public Series(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
        public SeriesChartType ChartType { get; set; }
        public Color Color { get; set; }
        public int BorderWidth { get; set; } = 1;
        public ChartValueType XValueType { get; set; }
        public AxisType YAxisType { get; set; }
        public string ChartArea { get; set; }
        public string LegendText { get; set; }
        public MarkerStyle MarkerStyle { get; set; }
        public int MarkerSize { get; set; }
        public Color MarkerColor { get; set; }
        public Color MarkerBorderColor { get; set; }
        public DataPointCollection Points { get; } = new DataPointCollection();
    }

    public class DataPointCollection : Collection<DataPoint>
    {
        /// <summary>Adds a point with the time stored as an OLE date.</summary>
        public void AddXY(DateTime x, double y)
        {
            Add(new DataPoint(x.ToOADate(), y));
        }
    }

    public class DataPoint
    {
        internal DataPoint(double x, double y)
        {
            XValue = x;
            YValues = new double[] { y };
        }

        public double XValue { get; private set; }
        public double[] YValues { get; private set; }

        /// <summary>Holds nothing to release.</summary>
        public void Dispose()
        {
        }
    }

    public class Annotation
    {
        public Font Font { get; set; }
        public Color ForeColor { get; set; }
        public Color BackColor { get; set; }
        public ContentAlignment Alignment { get; set; }
        public bool AllowMoving { get; set; }
        public Axis AxisX { get; set; }
        public Axis AxisY { get; set; }

        /// <summary>The anchor in axis values.</summary>
        public double AnchorX { get; set; }
        public double AnchorY { get; set; }
        public DataPoint AnchorDataPoint { get; set; }

        /// <summary>The shift from the anchor in pixels.</summary>
        public double AnchorOffsetX { get; set; }
        public double AnchorOffsetY { get; set; }
    }

    public class TextAnnotation : Annotation
    {
        public string Text { get; set; }
    }

    public class HitTestResult
    {
        public ChartElementType ChartElementType { get; internal set; }
        public Series Series { get; internal set; }
        public int PointIndex { get; internal set; } = -1;
    }

    public class ChartPaintEventArgs : EventArgs
    {
        internal ChartPaintEventArgs(Graphics graphics)
        {
            ChartGraphics = new ChartGraphics(graphics);
        }

        public ChartGraphics ChartGraphics { get; private set; }
    }

    public class ChartGraphics
    {
        internal ChartGraphics(Graphics graphics)
        {
            Graphics = graphics;
        }

        public Graphics Graphics { get; private set; }
    }
}
