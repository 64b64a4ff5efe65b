/*
 * Draws a radar chart: one spoke per category, grid rings at the value scale's ticks, category
 * labels beyond the spoke ends, and for each visible series a translucent polygon with an outline
 * and optional markers. Geometry picks the largest radius that still leaves room for labels and
 * builds a linear scale from the centre out to that radius, and every ring and vertex is placed
 * through that scale. With fewer than three categories or no room left, nothing is drawn.
 */
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Charts;

internal sealed class RadarKind : IChartKind
{
    public bool UsesAxes => false;
    public bool LegendByCategory => false;
    public string Name => "radar";
    public bool FillsPlot => true;
    public bool LegendAsLine => true;

    public (double Min, double Max) ValueRange(Chart chart) => ChartKind.DataRange(chart, includeZero: true);

    public void Draw(ChartContext context)
    {
        var chart = context.Chart;
        var theme = context.Theme;
        var canvas = context.Canvas;
        // n covers both the category labels and the longest series, so no value or label is
        // dropped.
        var n = Math.Max(chart.Categories.Count, chart.Series.Count == 0
            ? 0
            : chart.Series.Max(s => s.Values.Count));
        if (n < 3)
        {
            return;
        }

        // Centre, outer radius and scale.
        var (cx, cy, r, scale) = Geometry(context, n);
        if (r <= 0)
        {
            return;
        }

        // Axis spokes, angle per category, clockwise from the top.
        double Angle(int i) => double.Pi / 2 - i * 2 * double.Pi / n;
        (double X, double Y) At(int i, double radius) => (cx + radius * Math.Cos(Angle(i)), cy + radius * Math.Sin(Angle(i)));

        // One grid ring per tick of the scale.
        canvas.SaveState().SetStrokeColor(theme.GridColor).SetLineWidth(theme.GridWidth);
        foreach (var tick in scale.Ticks)
        {
            // A tick that maps to the centre or inside it has no ring to draw.
            var radius = scale.Map(tick);
            if (radius <= 0)
            {
                continue;
            }
            // Angle(0) is π/2, so the first spoke points straight up. With n = 4 the next spoke is
            // at 0, pointing right, so spokes run clockwise.
            var (x, y) = At(0, radius);
            canvas.MoveTo(x, y);
            for (var i = 1; i < n; i++)
            {
                (x, y) = At(i, radius);
                canvas.LineTo(x, y);
            }
            // Each ring is closed on its own; rings and spokes are then stroked together in one
            // pass.
            canvas.ClosePath();
        }
        for (var i = 0; i < n; i++)
        {
            var (x, y) = At(i, r);
            canvas.MoveTo(cx, cy).LineTo(x, y);
        }
        canvas.Stroke().RestoreState();

        // One label per spoke, anchored by which side of the circle it falls on.
        var fontSize = theme.FontSize;
        for (var i = 0; i < n; i++)
        {
            var (x, y) = At(i, r + theme.Spacing);
            var horizontal = Math.Cos(Angle(i));
            // Labels whose spoke points nearly straight up or down (|cos| < 0.2) are centred.
            // Labels on the right start at the point and labels on the left end there, so text
            // always extends away from the chart.
            var anchor = Math.Abs(horizontal) < 0.2 ? ChartTextAnchor.Middle
                : horizontal > 0 ? ChartTextAnchor.Start
                : ChartTextAnchor.End;
            var sin = Math.Sin(Angle(i));
            // In the upper half the baseline sits at the point, so text lies above it. In the
            // lower half it drops a full font size, so text hangs below. Near the sides it drops
            // 0.35 of the font size to centre the text.
            var baseline = sin > 0.2 ? y
                : sin < -0.2 ? y - fontSize
                : y - fontSize * 0.35;
            context.Text(chart.Category(i), x, baseline, anchor, fontSize);
        }

        // Value labels along the first spoke, the centre and the outer ring left out.
        foreach (var tick in scale.Ticks.Skip(1).SkipLast(1))
        {
            // Labels sit at cy plus the tick's radius, which places them up the first spoke. They
            // are 1.5 smaller than the axis font but at least 4.
            context.Text(chart.ValueAxis.Label(tick, theme), cx + 2,
                cy + scale.Map(tick) + 1, ChartTextAnchor.Start,
                Math.Max(4, fontSize - 1.5));
        }

        foreach (var index in context.SeriesIndices)
        {
            var series = chart.Series[index];
            var style = context.StyleOf(index);
            // Missing values and values below the scale are pulled to the scale's minimum, so
            // every category still gets a vertex and the polygon stays closed.
            var points = Enumerable.Range(0, n).Select(i => At(i, scale.Map(Math.Max(scale.Min,
                double.IsFinite(series.ValueAt(i)) ? series.ValueAt(i) : scale.Min)))).ToList();

            // The fill and the outline use separate saved states, so the area opacity never dims
            // the outline.
            canvas.SaveState().SetOpacity(Math.Clamp(theme.AreaOpacity, 0, 1)).SetFillColor(style.Color);
            canvas.MoveTo(points[0].X, points[0].Y);
            foreach (var (x, y) in points.Skip(1))
            {
                canvas.LineTo(x, y);
            }
            canvas.ClosePath().Fill().RestoreState();

            canvas.SaveState().SetStrokeColor(style.Color).SetLineWidth(style.LineWidth)
                .SetLineJoin(PdfLineJoin.Round);
            // A dash pattern is applied only when at least one entry is positive; an empty or
            // all-zero pattern leaves the line solid.
            if (style.Dash.Count > 0 && style.Dash.Any(d => d > 0))
            {
                canvas.SetDash([.. style.Dash], 0);
            }
            canvas.MoveTo(points[0].X, points[0].Y);
            foreach (var (x, y) in points.Skip(1))
            {
                canvas.LineTo(x, y);
            }
            canvas.ClosePath().Stroke().RestoreState();

            if (theme.MarkerRadius > 0)
            {
                foreach (var (x, y) in points)
                {
                    context.Marker(style.Marker, x, y, theme.MarkerRadius, style.Color);
                }
            }
        }
    }

    private (double Cx, double Cy, double Radius, ChartScale Scale) Geometry(ChartContext context, int n)
    {
        var plot = context.Plot;
        var chart = context.Chart;
        var fontSize = context.Theme.FontSize;
        var labelSpace = Enumerable.Range(0, n).Select(i => context.TextWidth(chart.Category(i), fontSize))
            .DefaultIfEmpty(0).Max();
        // The radius is the smaller of two limits: half the width less the widest label and
        // spacing, and half the height less one font line and spacing.
        var outer = Math.Min(plot.Width / 2 - labelSpace - context.Theme.Spacing,
            plot.Height / 2 - fontSize - context.Theme.Spacing);
        var (minimum, maximum) = ValueRange(chart);
        // The floor of 0.001 keeps the scale's range non-empty when there is no room, and Draw
        // then returns because r ≤ 0. Unless the axis sets a minimum, the scale starts at 0 or at
        // the data minimum if that is lower.
        var scale = LinearScale.Nice(minimum, maximum, 0, Math.Max(outer, 0.001), chart.ValueAxis.TickCount,
            chart.ValueAxis.Min ?? Math.Min(0, minimum), chart.ValueAxis.Max, pad: false);
        return (plot.Left + plot.Width / 2, plot.Bottom + plot.Height / 2, outer, scale);
    }
}
