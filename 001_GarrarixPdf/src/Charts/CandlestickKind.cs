/*
 * Draws and describes candlestick/OHLC, box-plot, polar-area and sunburst charts, with hierarchy
 * helpers that the sunburst uses. Each kind reports its value range, paints marks onto the context
 * canvas in category slots or angular sectors, and builds text and table summaries. Per-series
 * summaries go through FieldDescriptions, and tree summaries go through HierarchyData. When a
 * chart has no explicit hierarchy, HierarchyData.Roots turns the first series into flat nodes, so
 * the sunburst also works on plain data. Most marks wrap their style changes in
 * SaveState/RestoreState so colours and widths stay within one mark.
 */
using System.Globalization;
using System.Text;
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Charts;

/// <summary>Candlestick and OHLC financial charts.</summary>
internal sealed class CandlestickKind(bool ohlc) : IChartKind, IDescribedKind
{
    public bool UsesAxes => true;
    public bool LegendByCategory => false;
    public string Name => ohlc ? "ohlc" : "candlestick";
    public int DrawOrder => 1;

    public (double Min, double Max) ValueRange(Chart chart) => ChartKind.DataRange(chart, includeZero: false);

    public void Draw(ChartContext context)
    {
        PdfCanvas canvas = context.Canvas;
        ChartTheme theme = context.Theme;
        IReadOnlyList<int> series = context.SeriesIndices;
        // Categories form the outer loop and series the inner loop. The local position within
        // SeriesIndices, not the global series index, picks the sub-slot inside the category band.
        for (int c = 0; c < context.Categories.Count; c++)
        for (int local = 0; local < series.Count; local++)
        {
            ChartSeries s = context.Chart.Series[series[local]];
            ChartScale scale = context.ScaleFor(series[local]);
            double close = s.ValueAt(c);
            // Close is the only required value, so a missing close skips this candle while other
            // missing fields fall back below.
            if (!double.IsFinite(close))
            {
                continue;
            }

            // A missing open falls back to close, which gives a flat body.
            double open = double.IsFinite(s.OpenAt(c)) ? s.OpenAt(c) : close;
            // High is never below the body top. For example, open 10 and close 12 give a high of
            // 12 whether the recorded high is NaN or 11.
            double high = Math.Max(double.IsFinite(s.HighAt(c)) ? s.HighAt(c) : Math.Max(open, close), Math.Max(open, close));
            // This mirrors the high rule, so low is never above the body bottom.
            double low = Math.Min(double.IsFinite(s.LowAt(c)) ? s.LowAt(c) : Math.Min(open, close), Math.Min(open, close));
            // An unchanged price (close equal to open) counts as rising and takes the positive
            // colour.
            PdfColor color = close >= open ? theme.PositiveColor : theme.NegativeColor;
            (double start, double width) = FieldDescriptions.Slot(context, c, local, series.Count);
            double x = start + width / 2d;
            // The body or tick half-width is 35% of the slot, so each mark spans 70% of it. Abs
            // keeps the half-width positive whatever sign the slot width has.
            double half = Math.Abs(width) * 0.35;
            canvas.SaveState().SetStrokeColor(color).SetFillColor(color).SetLineWidth(Math.Max(0.75, theme.AxisWidth * 1.5));
            // The wick from low to high is drawn in both styles.
            canvas.MoveTo(x, scale.Map(low)).LineTo(x, scale.Map(high));
            // OHLC puts the open tick on the left and the close tick on the right, and strokes
            // both together with the wick.
            if (ohlc)
            {
                canvas.MoveTo(x - half, scale.Map(open)).LineTo(x, scale.Map(open));
                canvas.MoveTo(x, scale.Map(close)).LineTo(x + half, scale.Map(close));
                canvas.Stroke();
            }
            else
            {
                // The wick is stroked before the body is filled, so the body paints over the wick
                // between open and close.
                canvas.Stroke();
                double top = scale.Map(Math.Max(open, close));
                double bottom = scale.Map(Math.Min(open, close));
                // A 0.75-point minimum height keeps a candle visible when open equals close.
                double height = Math.Max(Math.Abs(top - bottom), 0.75);
                canvas.Rectangle(x - half, Math.Min(top, bottom), 2d * half, height).Fill();
            }

            canvas.RestoreState();
        }
    }

    public void Describe(Chart chart, ChartTheme theme, StringBuilder text) =>
        FieldDescriptions.Describe(chart, theme, text, Fields);

    public IReadOnlyList<IReadOnlyList<string>> Table(Chart chart, ChartTheme theme) =>
        FieldDescriptions.Table(chart, theme, Fields);

    /// <summary>
    /// The order of this array sets the field order in descriptions and tables. Close reads the
    /// series' main value.
    /// </summary>
    private static (string Name, Func<int, double> Value)[] Fields(ChartSeries s) =>
        [("open", s.OpenAt), ("high", s.HighAt), ("low", s.LowAt), ("close", s.ValueAt)];
}

/// <summary>Box plots from explicit quantiles, or from one value per category as a degenerate summary.</summary>
internal sealed class BoxPlotKind : IChartKind, IDescribedKind
{
    public bool UsesAxes => true;
    public bool LegendByCategory => false;
    public string Name => "box-plot";
    public int DrawOrder => 1;

    public (double Min, double Max) ValueRange(Chart chart) => ChartKind.DataRange(chart, includeZero: false);

    public void Draw(ChartContext context)
    {
        PdfCanvas canvas = context.Canvas;
        IReadOnlyList<int> series = context.SeriesIndices;
        for (int c = 0; c < context.Categories.Count; c++)
        for (int local = 0; local < series.Count; local++)
        {
            // Box returns null for a category with nothing to draw.
            BoxStatistics? box = Box(context.Chart.Series[series[local]], c);
            if (box is null)
            {
                continue;
            }

            ChartScale scale = context.ScaleFor(series[local]);
            SeriesStyle style = context.StyleOf(series[local]);
            (double start, double width) = FieldDescriptions.Slot(context, c, local, series.Count);
            double x = start + width / 2d;
            double half = Math.Abs(width) * 0.35;
            // Whisker caps are half as wide as the box.
            double cap = half / 2d;
            // The min/max guards below keep the box correct even when the scale maps Q3 below Q1.
            double min = scale.Map(box.Min), q1 = scale.Map(box.Q1), median = scale.Map(box.Median);
            double q3 = scale.Map(box.Q3), max = scale.Map(box.Max);
            // The fill uses its own state so its opacity does not affect the outline. For example,
            // an AreaOpacity of 0.3 gives 0.48, and the result is clamped to [0, 1].
            canvas.SaveState().SetOpacity(Math.Clamp((context.Theme.AreaOpacity * 1.6), 0, 1))
                .SetFillColor(style.Color).Rectangle(x - half, Math.Min(q1, q3), 2d * half, Math.Max(Math.Abs(q3 - q1), 0.5))
                .Fill().RestoreState();
            // One stroke draws the box outline, the whiskers from min to Q1 and from Q3 to max,
            // and both caps. The 0.5 minimum height keeps a degenerate box visible.
            canvas.SaveState().SetStrokeColor(style.Color).SetLineWidth(Math.Max(0.75, style.LineWidth / 2d))
                .Rectangle(x - half, Math.Min(q1, q3), 2d * half, Math.Max(Math.Abs(q3 - q1), 0.5))
                .MoveTo(x, min).LineTo(x, q1)
                .MoveTo(x, q3).LineTo(x, max)
                .MoveTo(x - cap, min).LineTo(x + cap, min)
                .MoveTo(x - cap, max).LineTo(x + cap, max)
                .Stroke().RestoreState();
            // The median is drawn last with a line at least 1.25 wide, so it stands out over the
            // outline.
            canvas.SaveState().SetStrokeColor(style.Color).SetLineWidth(Math.Max(1.25, style.LineWidth))
                .MoveTo(x - half, median).LineTo(x + half, median).Stroke().RestoreState();
        }
    }

    public void Describe(Chart chart, ChartTheme theme, StringBuilder text) =>
        FieldDescriptions.Describe(chart, theme, text, Fields);

    public IReadOnlyList<IReadOnlyList<string>> Table(Chart chart, ChartTheme theme) =>
        FieldDescriptions.Table(chart, theme, Fields);

    private static BoxStatistics? Box(ChartSeries series, int c)
    {
        IReadOnlyList<BoxStatistics?>? boxes = series.Boxes;
        // Only valid explicit quantiles are used.
        if (boxes is not null && c < boxes.Count && boxes[c] is { IsValid: true } box)
        {
            return box;
        }

        double value = series.ValueAt(c);
        // The single-value fallback applies only when the series has no Boxes list at all. A value
        // of 7 becomes a box with all five statistics equal to 7. A series that has Boxes but
        // lacks a valid entry at c gets null.
        return series.Boxes is null && double.IsFinite(value) ? new BoxStatistics(value, value, value, value, value) : null;
    }

    /// <summary>
    /// Each field recomputes the box per category and yields NaN where no box exists.
    /// </summary>
    private static (string Name, Func<int, double> Value)[] Fields(ChartSeries s) =>
    [
        ("min", c => Box(s, c)?.Min ?? double.NaN),
        ("Q1", c => Box(s, c)?.Q1 ?? double.NaN),
        ("median", c => Box(s, c)?.Median ?? double.NaN),
        ("Q3", c => Box(s, c)?.Q3 ?? double.NaN),
        ("max", c => Box(s, c)?.Max ?? double.NaN)
    ];
}

/// <summary>Polar-area rose: radius grows with the square root of value.</summary>
internal sealed class PolarAreaKind : IChartKind
{
    public bool UsesAxes => false;
    public bool LegendByCategory => true;
    public string Name => "polar-area";
    public (double Min, double Max) ValueRange(Chart chart) => ChartKind.DataRange(chart, includeZero: true);

    /// <summary>
    /// Draw and DrawLabels share the Sectors geometry so labels line up with wedges. Only Draw asks
    /// for grid circles.
    /// </summary>
    public void Draw(ChartContext context) => Sectors(context, (cx, cy, r, start, sweep, i) =>
    {
        PdfCanvas canvas = context.Canvas;
        // Each wedge is a closed path from the centre, along the arc and back.
        canvas.SetFillColor(context.Theme.ColorAt(i)).MoveTo(cx, cy);
        PieKind.Arc(canvas, cx, cy, r, start, start - sweep, move: false);
        canvas.ClosePath().Fill();
        // A separate outline in the background colour (white when the theme has none) divides
        // neighbouring wedges.
        canvas.SaveState().SetStrokeColor(context.Theme.Background ?? DeviceGray.White).SetLineWidth(0.75)
            .MoveTo(cx, cy);
        PieKind.Arc(canvas, cx, cy, r, start, start - sweep, move: false);
        canvas.ClosePath().Stroke().RestoreState();
    }, grid: true);

    public void DrawLabels(ChartContext context) => Sectors(context, (cx, cy, r, start, sweep, i) =>
    {
        // Only the first series feeds this chart.
        double value = context.Chart.Series[0].ValueAt(i);
        string label = context.Chart.ValueAxis.Label(value, context.Theme);
        double mid = start - sweep / 2d;
        // A label is shown only if the arc length at 60% of the radius fits the text and 40% of
        // the radius exceeds the font size. For example, r = 50 and sweep π/2 give about 47 points
        // of room.
        if (r * 0.6 * sweep >= context.TextWidth(label) && r * 0.4 > context.Theme.DataLabelFontSize)
        {
            // The label sits at 62% of the radius on the mid-angle. It is lowered by 0.35 of the
            // font size to centre it vertically and coloured to contrast with the wedge.
            context.Text(label, cx + r * 0.62 * Math.Cos(mid), cy + r * 0.62 * Math.Sin(mid) - context.Theme.DataLabelFontSize * 0.35,
                ChartTextAnchor.Middle, color: ChartPalette.TextOn(context.Theme.ColorAt(i)));
        }
    }, grid: false);

    private static void Sectors(ChartContext context, Action<double, double, double, double, double, int> sector, bool grid)
    {
        Chart chart = context.Chart;
        if (chart.Series.Count == 0)
        {
            return;
        }

        IReadOnlyList<double> values = chart.Series[0].Values;
        // The maximum counts only finite positive values and becomes 0 when there are none, which
        // ends drawing.
        double max = values.Where(v => double.IsFinite(v) && v > 0).DefaultIfEmpty(0).Max();
        if (values.Count == 0 || max <= 0)
        {
            return;
        }

        PdfRectangle plot = context.Plot;
        double cx = plot.Left + plot.Width / 2d;
        double cy = plot.Bottom + plot.Height / 2d;
        double radius = plot.Width / 2d;
        // The full radius stands for the nice scale's Max, not the data maximum, so the largest
        // wedge can stop short of the edge.
        LinearScale scale = LinearScale.Nice(0, max, 0, 1, 4, 0, chart.ValueAxis.Max);
        // The square root makes wedge area proportional to value, so a quarter of scale.Max
        // reaches half the radius. The clamp caps larger values at the full radius and negative
        // ratios at zero.
        double Radius(double v) => radius * Math.Sqrt(Math.Clamp(v / scale.Max, 0, 1));
        if (grid)
        {
            context.Canvas.SaveState().SetStrokeColor(context.Theme.GridColor).SetLineWidth(context.Theme.GridWidth);
            // Grid circles at the positive ticks are drawn in a single stroke.
            foreach (double tick in scale.Ticks.Where(t => t > 0))
            {
                context.Canvas.Circle(cx, cy, Radius(tick));
            }

            context.Canvas.Stroke().RestoreState();
        }

        // Every category gets an equal angle, so non-positive or NaN values leave a gap rather
        // than closing up.
        double step = 2d * Math.PI / values.Count;
        for (int i = 0; i < values.Count; i++)
        {
            if (double.IsFinite(values[i]) && values[i] > 0)
            {
                // Wedges start at twelve o'clock and run clockwise because each ends at start
                // minus sweep. With four values, the step is π/2 and index 1 starts at three
                // o'clock.
                sector(cx, cy, Radius(values[i]), double.Pi / 2d - i * step, step, i);
            }
        }
    }
}

/// <summary>Hierarchy helpers shared by hierarchical chart kinds.</summary>
internal static class HierarchyData
{
    public static IReadOnlyList<ChartNode> Roots(Chart chart)
    {
        // An explicit hierarchy wins over series data.
        if (chart.Hierarchy.Count > 0)
        {
            return chart.Hierarchy;
        }

        if (chart.Series.Count == 0)
        {
            return [];
        }

        ChartSeries series = chart.Series[0];
        List<ChartNode> nodes = [];
        // One leaf is made per index up to the larger of the category and value counts, so neither
        // extra categories nor extra values are dropped. Non-finite values become NaN.
        nodes.AddRange(Enumerable.Range(0, Math.Max(chart.Categories.Count, series.Values.Count))
            .Select(i => new ChartNode(chart.Category(i), double.IsFinite(series.ValueAt(i)) ? series.ValueAt(i) : double.NaN)));
        return nodes;
    }

    public static void Describe(Chart chart, ChartTheme theme, StringBuilder text)
    {
        // Only roots with a positive total count toward the part count, the depth and the
        // percentages.
        List<ChartNode> roots = Roots(chart).Where(n => n.Total > 0).ToList();
        double total = roots.Sum(n => n.Total);
        int depth = roots.Select(n => n.Depth).DefaultIfEmpty(0).Max();
        text.Append(CultureInfo.InvariantCulture, $" of {roots.Count} parts");
        // The reported level count is capped at 6, the same limit that the sunburst rings and
        // table rows use.
        if (depth > 1)
        {
            text.Append(CultureInfo.InvariantCulture, $" in {Math.Min(depth, 6)} levels");
        }

        text.Append('.');
        if (roots.Count > 0)
        {
            // Each root is given as a whole-number share of the total. For example, totals of 30
            // and 10 give 75% and 25%.
            text.Append(' ').Append(string.Join(", ", roots.Select(n =>
                FormattableString.Invariant($"{n.Name} {chart.ValueAxis.Label(n.Total, theme)} ({n.Total / total * 100d:0}%)")))).Append('.');
        }
    }

    public static IReadOnlyList<IReadOnlyList<string>> Table(Chart chart, ChartTheme theme)
    {
        List<IReadOnlyList<string>> rows =
            [new[] { chart.CategoryAxis.Title ?? "Part", chart.ValueAxis.Title ?? "Value" }];
        foreach (ChartNode node in Roots(chart))
        {
            Walk(node, string.Empty, 1);
        }

        return rows;

        void Walk(ChartNode node, string path, int level)
        {
            // A node with a non-positive total is skipped along with its whole subtree, and
            // recursion stops below level 6.
            if (node.Total <= 0 || level > 6)
            {
                return;
            }

            // Rows carry the full path, for example "A / B / C" for a third-level node.
            string name = path.Length == 0 ? node.Name : path + " / " + node.Name;
            rows.Add([name, chart.ValueAxis.Label(node.Total, theme)]);
            foreach (ChartNode child in node.Children)
            {
                Walk(child, name, level + 1);
            }
        }
    }

    /// <summary>
    /// A child's own colour wins. Otherwise the parent is lightened from 0.18 for the first child
    /// to 0.50 for the last, so three children get 0.18, 0.34 and 0.50. The Math.Max keeps a single
    /// child at 0.18 instead of dividing by zero.
    /// </summary>
    public static PdfColor ChildColor(ChartNode child, PdfColor parent, int index, int count) =>
        child.Color ?? ChartPalette.Lighten(parent, 0.18 + 0.32 * index / Math.Max(1, count - 1));
}

/// <summary>Concentric ring rendering of a hierarchy.</summary>
internal sealed class SunburstKind : IChartKind, IDescribedKind
{
    public bool UsesAxes => false;
    public bool LegendByCategory => false;
    public string Name => "sunburst";
    public bool ShowsLegend => false;

    /// <summary>
    /// Without axes the range is a fixed placeholder.
    /// </summary>
    public (double Min, double Max) ValueRange(Chart chart) => (0, 1);

    public void Draw(ChartContext context)
    {
        IReadOnlyList<ChartNode> roots = HierarchyData.Roots(context.Chart);
        double total = roots.Sum(n => n.Total);
        // A non-positive total also covers the case with no roots, so the Max below never runs on
        // an empty list.
        if (total <= 0)
        {
            return;
        }

        PdfRectangle p = context.Plot;
        double cx = p.Left + p.Width / 2d, cy = p.Bottom + p.Height / 2d;
        double radius = p.Width / 2d;
        int levels = Math.Clamp(roots.Max(n => n.Depth), 1, 6);
        // The hole takes 22% of the radius and the rest is split into equal rings. A radius of 100
        // with 3 levels gives a hole of 22 and rings of 26.
        double hole = radius * 0.22, ring = (radius - hole) / levels;
        double start = double.Pi / 2d;
        for (int i = 0; i < roots.Count; i++)
        {
            // Each root's angle is proportional to its share of the grand total, laid out
            // clockwise from the top.
            double sweep = roots[i].Total / total * 2d * Math.PI;
            if (sweep > 0)
            {
                Node(context, roots[i], roots[i].Color ?? context.Theme.ColorAt(i), 0, start, sweep, cx, cy, hole, ring, levels);
            }

            start -= sweep;
        }
    }

    public void Describe(Chart chart, ChartTheme theme, StringBuilder text) => HierarchyData.Describe(chart, theme, text);
    public IReadOnlyList<IReadOnlyList<string>> Table(Chart chart, ChartTheme theme) => HierarchyData.Table(chart, theme);

    private static void Node(ChartContext context, ChartNode node, PdfColor color, int level, double start, double sweep,
        double cx, double cy, double hole, double ring, int levels)
    {
        PdfCanvas canvas = context.Canvas;
        // Level 0 starts at the hole's edge, and each deeper level sits one ring further out.
        double r1 = hole + level * ring, r2 = r1 + ring;
        canvas.SaveState().SetFillColor(color);
        PieKind.Ring(canvas, cx, cy, r1, r2, start, start - sweep);
        canvas.Fill().RestoreState();
        canvas.SaveState().SetStrokeColor(context.Theme.Background ?? DeviceGray.White).SetLineWidth(0.75);
        PieKind.Ring(canvas, cx, cy, r1, r2, start, start - sweep);
        canvas.Stroke().RestoreState();
        double font = context.Theme.DataLabelFontSize;
        double mid = start - sweep / 2d, radius = (r1 + r2) / 2d;
        // A label needs a ring at least 1.3 times the font size and an arc at mid-radius longer
        // than the text width plus 4.
        if (ring >= font * 1.3 && radius * sweep >= context.TextWidth(node.Name, font) + 4)
        {
            context.Text(node.Name, cx + radius * Math.Cos(mid), cy + radius * Math.Sin(mid) - font * 0.35,
                ChartTextAnchor.Middle, font, ChartPalette.TextOn(color));
        }

        // Recursion stops at the outermost ring or at a node with nothing to split.
        if (level + 1 >= levels || node.Total <= 0)
        {
            return;
        }

        double child = start;
        List<ChartNode> children = node.Children.Where(c => c.Total > 0).ToList();
        for (int i = 0; i < children.Count; i++)
        {
            // Children divide the parent's arc by their share of the parent total. If their totals
            // add up to less than the parent's, part of the parent's arc stays empty in the next
            // ring.
            double childSweep = children[i].Total / node.Total * sweep;
            Node(context, children[i], HierarchyData.ChildColor(children[i], color, i, children.Count), level + 1, child, childSweep,
                cx, cy, hole, ring, levels);
            child -= childSweep;
        }
    }
}
