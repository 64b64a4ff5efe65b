using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Charts;

/// <summary>
/// A half-circle dial for one number: the series' first value against the value axis'
/// <see cref="Min"/> and <see cref="Max"/>, with <see cref="ReferenceBand"/> zones shading
/// the arc and <see cref="ReferenceLine"/> drawing ticks across it. A gauge with no zones
/// is a progress arc, which is the natural reading of a single value.
/// </summary>
internal sealed class GaugeKind : IChartKind
{
    public bool UsesAxes => false;

    public bool LegendByCategory => false;

    public string Name => "gauge";

    public bool FillsPlot => true;

    public bool ShowsLegend => false;

    /// <summary>
    /// This uses the same Range as Draw, so the reported range always matches the dial.
    /// </summary>
    public (double Min, double Max) ValueRange(Chart chart) => Range(chart, Value(chart));

    public void Draw(ChartContext context)
    {
        var chart = context.Chart;
        var theme = context.Theme;
        var canvas = context.Canvas;
        var value = Value(chart);
        var (min, max) = Range(chart, value);
        // Maps min to π (left end) and max to 0 (right end), clamped so out-of-range values pin to
        // an end. With 0..100, a value of 25 lands at 0.75π.
        double Angle(double z) => System.Math.PI * (1 - System.Math.Clamp((z - min) / (max - min), 0, 1));

        var bands = chart.Annotations.OfType<ReferenceBand>().ToList();
        // Any zone at all switches the ink from a progress arc to a needle.
        var needle = bands.Count > 0;
        var (cx, cy, outer, inner) = Geometry(context, needle);
        // The plot is too small to hold the dial.
        if (outer <= 0)
            return;
        // This is the ring's inner radius, so the ring is 35% of the outer radius thick.
        var track = outer * 0.65; // Thick enough to read as a dial once the needle is drawn over it.

        canvas.SaveState().SetFillColor(theme.GridColor);
        PieKind.Ring(canvas, cx, cy, track, outer, System.Math.PI, 0);
        canvas.Fill().RestoreState();

        // Painted after the track, so the track shows only where no zone covers the arc.
        for (var i = 0; i < bands.Count; i++)
        {
            // Default zone colors start at palette index 1, leaving index 0 for the ink.
            canvas.SaveState().SetFillColor(bands[i].Color ?? theme.ColorAt(i + 1));
            PieKind.Ring(canvas, cx, cy, track, outer, Angle(bands[i].From), Angle(bands[i].To));
            canvas.Fill().RestoreState();
        }

        var inkColor = chart.Series.Count > 0 ? context.SeriesColor(0) : theme.ColorAt(0);
        if (double.IsFinite(value))
        {
            if (!needle)
            {
                canvas.SaveState().SetFillColor(inkColor);
                // The filled arc runs from the left end to the value's angle.
                PieKind.Ring(canvas, cx, cy, track, outer, System.Math.PI, Angle(value));
                canvas.Fill().RestoreState();
            }
            else
            {
                // With zones present the ink is a needle, so every zone keeps its own color.
                var angle = Angle(value);
                // The needle stops at 95% of the radius, inside the rim, and its width and hub
                // grow with the dial.
                canvas.SaveState().SetStrokeColor(theme.TextColor).SetFillColor(theme.TextColor)
                    .SetLineWidth(System.Math.Max(1.5, outer / 40))
                    .SetLineCap(PdfLineCap.Round)
                    .MoveTo(cx, cy)
                    .LineTo(cx + outer * 0.95 * System.Math.Cos(angle), cy + outer * 0.95 * System.Math.Sin(angle))
                    .Stroke()
                    .Circle(cx, cy, System.Math.Max(2.5, outer / 18)).Fill()
                    .RestoreState();
            }
        }

        // Ticks run from just inside the track to just past the outer edge, so they cross the
        // whole band.
        foreach (var line in chart.Annotations.OfType<ReferenceLine>())
        {
            var angle = Angle(line.Value);
            canvas.SaveState().SetStrokeColor(line.Color ?? theme.TextColor).SetLineWidth(System.Math.Max(1.5, outer / 50))
                .MoveTo(cx + track * 0.92 * System.Math.Cos(angle), cy + track * 0.92 * System.Math.Sin(angle))
                .LineTo(cx + outer * 1.04 * System.Math.Cos(angle), cy + outer * 1.04 * System.Math.Sin(angle))
                .Stroke().RestoreState();
        }

        // Endpoints and the value sit on the arc's own line, clear of the plot floor.
        var size = theme.FontSize;
        var axis = chart.ValueAxis;
        // End labels are centered under the middle of the ring's thickness at each end.
        context.Text(axis.Label(min, theme), cx - (track + outer) / 2, cy - size * 1.25, ChartTextAnchor.Middle, size);
        context.Text(axis.Label(max, theme), cx + (track + outer) / 2, cy - size * 1.25, ChartTextAnchor.Middle, size);
        if (double.IsFinite(value))
        {
            // With a needle, the value sits below the hub. Without one, it sits inside the arc,
            // above the center.
            var at = needle ? cy - inner * 1.05 : cy + track * 0.18;
            // The value's font size is the Geometry's inner size, not the theme font size.
            context.Text(axis.Label(value, theme), cx, at, ChartTextAnchor.Middle, inner, theme.TextColor, true);
            // Without a legend to name the series, a lone gauge would be unlabelled entirely.
            if (!needle && string.IsNullOrEmpty(chart.Title) && chart.Series.Count > 0 && chart.Series[0].Name.Length > 0)
                context.Text(chart.Series[0].Name, cx, at - size * 1.4, ChartTextAnchor.Middle, size);
        }
    }

    /// <summary>The first value found, or NaN. An empty or NaN first series keeps the track only.</summary>
    private static double Value(Chart chart) =>
        chart.Series.Count == 0 ? double.NaN : chart.Series[0].Values.FirstOrDefault(double.IsFinite, double.NaN);

    /// <summary>The explicit axis bounds, or 0..max from the data, with 100 as the floor.</summary>
    private static (double Min, double Max) Range(Chart chart, double value)
    {
        var min = chart.ValueAxis.Min ?? 0;
        // With no explicit maximum, the scale is 0..100, unless the value exceeds 100; then it is
        // rounded up by LinearScale.Nice.
        var max = chart.ValueAxis.Max ?? (double.IsFinite(value) && value > 100 ? LinearScale.Nice(min, value).Max : 100);
        // A degenerate range widens to one unit, so Angle never divides by zero.
        return max > min ? (min, max) : (min, min + 1);
    }

    /// <summary>
    /// The dial's frame: its center, its outer radius, and the font size of the value.
    /// The arc grows into the space the bottom captions leave vacant.
    /// </summary>
    private static (double Cx, double Cy, double Outer, double Inner) Geometry(ChartContext context, bool needle)
    {
        var plot = context.Plot;
        var size = context.Theme.FontSize;
        // One caption line at 1.25 times the font size, plus spacing, is reserved under the arc.
        var caption = size * 1.25 + context.Theme.Spacing;

        var outer = System.Math.Min(plot.Width / 2, plot.Height - caption);
        // For example, outer 100 gives min(29.25, 33.3) = 29.25, never below the theme font size.
        var inner = System.Math.Max(size, System.Math.Min(outer * 0.65 * 0.45, outer / 3));
        if (needle)
        {
            // With a needle the value sits below the center, so the space under the arc
            // must clear it as well as the end captions.
            inner = System.Math.Max(size, outer * 0.25);
            // The value text below the hub needs 1.15 times its size plus spacing, or the end
            // captions' height if that is larger.
            var clearance = System.Math.Max(caption, inner * 1.15 + context.Theme.Spacing);
            outer = System.Math.Min(plot.Width / 2, plot.Height - clearance);
            // The value size is recapped at 30% of the reduced radius.
            inner = System.Math.Max(size, System.Math.Min(inner, outer * 0.30));
            caption = clearance;
        }
        // Any height the arc and captions leave over is split evenly above and below.
        return (plot.Left + plot.Width / 2, plot.Bottom + caption + System.Math.Max(0, (plot.Height - caption - outer) / 2), outer, inner);
    }
}
