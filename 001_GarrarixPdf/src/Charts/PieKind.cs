using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Charts;

/// <summary>
/// Pie, donut, half-donut: one series carrying one slice per category, swept edge to edge.
/// <see cref="ValueAxis"/> ranges and indicator lines do not exist here, so stray geometry
/// would be silently ignored rather than an error.
/// </summary>
internal sealed class PieKind : IChartKind
{
    /// <summary>
    /// Fraction of the outer radius left hollow: the inner radius is outer * hole, so 0 gives a
    /// solid pie.
    /// </summary>
    private readonly double hole;
    private readonly bool half;

    public PieKind(double hole, bool half)
    {
        this.hole = hole;
        this.half = half;
    }

    public bool UsesAxes => false;

    public bool LegendByCategory => true;

    /// <summary>
    /// The half flag outranks the hole, so a half chart is named half-donut whatever its hole is.
    /// </summary>
    public string Name => half ? "half-donut" : hole > 0 ? "donut" : "pie";

    public bool FillsPlot => half;

    /// <summary>
    /// There is no value axis here, so the range is a fixed placeholder and never depends on the
    /// data.
    /// </summary>
    public (double Min, double Max) ValueRange(Chart chart) => (0, 1);

    public void Draw(ChartContext context) => Slices(context, (cx, cy, inner, outer, start, sweep, i) =>
    {
        var canvas = context.Canvas;
        canvas.SetFillColor(context.Theme.ColorAt(i));
        if (inner > 0)
        {
            // Outer boundary one way, inner back: a hollow wedge in one filled path, so
            // nonzero winding cannot punch its own hole in a single slice.
            Arc(canvas, cx, cy, outer, start, start - sweep, move: true);
            Arc(canvas, cx, cy, inner, start - sweep, start, move: false);
        }
        else
        {
            // Starting at the center turns the single arc into a closed wedge once the path is
            // closed.
            canvas.MoveTo(cx, cy);
            Arc(canvas, cx, cy, outer, start, start - sweep, move: false);
        }
        canvas.ClosePath().Fill();
    }, separators: true);

    public void DrawLabels(ChartContext context) => Slices(context, (cx, cy, inner, outer, start, sweep, i) =>
    {
        // The threshold is in radians, so it hides more on a half chart: about 4.8% of a full
        // circle, about 9.5% of a half.
        if (sweep < 0.3)
            return; // Too small for a readable percentage.
        var angle = start - sweep / 2;
        // Donut labels sit midway across the ring. Pie labels sit at 62% of the radius, inside the
        // wedge.
        var radius = inner > 0 ? (inner + outer) / 2 : outer * 0.62;
        // For example, a quarter-turn sweep of π/2 on a full pie gives 25; on a half chart, π/2
        // gives 50.
        var share = sweep / (half ? System.Math.PI : System.Math.PI * 2) * 100;
        // The share is rounded to a whole number, with the percent sign as a quoted literal so it
        // is not treated as a percent specifier.
        var text = share.ToString("0'%'", context.Chart.ValueAxis.Culture);
        context.Text(text, cx + radius * System.Math.Cos(angle), cy + radius * System.Math.Sin(angle) - context.Theme.DataLabelFontSize * 0.35,
            ChartTextAnchor.Middle, color: ChartPalette.TextOn(context.Theme.ColorAt(i)));
    }, separators: false);

    private void Slices(ChartContext context, System.Action<double, double, double, double, double, double, int> slice, bool separators)
    {
        var chart = context.Chart;
        if (chart.Series.Count == 0)
            return;
        var values = chart.Series[0].Values;
        // Only finite positive values count toward the total, matching the slices the loop below
        // draws.
        var total = values.Where(v => double.IsFinite(v) && v > 0).Sum();
        // When every value is zero, negative or non-finite, nothing is drawn at all.
        if (total <= 0)
            return;
        var plot = context.Plot;
        double cx, cy, outer;
        if (half)
        {
            // A half disc is only one radius tall, so height limits the radius as fully as half
            // the width does. cy then centers the half disc vertically.
            outer = System.Math.Min(plot.Width / 2, plot.Height);
            cx = plot.Left + plot.Width / 2;
            cy = plot.Bottom + (plot.Height - outer) / 2;
        }
        else
        {
            cx = plot.Left + plot.Width / 2;
            cy = plot.Bottom + plot.Height / 2;
            outer = plot.Width / 2;
        }
        var inner = outer * hole;
        var span = half ? System.Math.PI : System.Math.PI * 2;
        // Angles are in radians, counterclockwise from the right. A half chart starts at the left
        // (π) and a full one at the top (π/2), and slices sweep clockwise.
        var from = half ? System.Math.PI : System.Math.PI / 2;
        // With a single slice there is no neighbour to separate, so no separator is drawn.
        var drawn = values.Count(v => double.IsFinite(v) && v > 0);
        for (var i = 0; i < values.Count; i++)
        {
            var value = values[i];
            if (!double.IsFinite(value) || value <= 0)
                continue;
            // For example, values 1 and 3 total 4, giving sweeps of π/2 and 3π/2 on a full pie.
            var sweep = value / total * span;
            slice(cx, cy, inner, outer, from, sweep, i);
            // A one-point separator in the background color reads as the gap between slices,
            // and keeps neighbouring equal slices from merging visually.
            if (separators && drawn > 1)
            {
                // The separator overlays the leading edge of the slice just painted.
                context.Canvas.SaveState()
                    .SetStrokeColor(context.Theme.Background ?? DeviceGray.White)
                    .SetLineWidth(0.75)
                    .MoveTo(cx + inner * System.Math.Cos(from), cy + inner * System.Math.Sin(from))
                    .LineTo(cx + outer * System.Math.Cos(from), cy + outer * System.Math.Sin(from))
                    .Stroke().RestoreState();
            }
            from -= sweep;
        }
    }

    /// <summary>Sweeps clockwise in canvas space from <paramref name="from"/> to <paramref name="to"/>.</summary>
    internal static void Arc(PdfCanvas canvas, double cx, double cy, double r, double from, double to, bool move)
    {
        var start = (cx + r * System.Math.Cos(from), cy + r * System.Math.Sin(from));
        if (move)
            canvas.MoveTo(start.Item1, start.Item2);
        else
            canvas.LineTo(start.Item1, start.Item2);
        // A cubic approximates at most a quarter turn well, so the sweep is split before
        // emitting curves, and the number depends on the angle alone: the painted perimeter
        // must not shift between two renders of the same data.
        var segments = System.Math.Max(1, (int)System.Math.Ceiling(System.Math.Abs(to - from) / (System.Math.PI / 2) - 1e-9));
        // For example, a sweep of -π splits into two segments of -π/2. The 1e-9 keeps an exact
        // quarter turn at one segment.
        var step = (to - from) / segments;
        // Cubic handle length for a circular arc of this step. A quarter turn gives about 0.5523.
        // A negative step gives a negative handle, so both directions work.
        var handle = 4.0 / 3 * System.Math.Tan(step / 4);
        for (var s = 0; s < segments; s++)
        {
            var a = from + s * step;
            var b = a + step;
            canvas.CurveTo(
                cx + r * (System.Math.Cos(a) - handle * System.Math.Sin(a)),
                cy + r * (System.Math.Sin(a) + handle * System.Math.Cos(a)),
                cx + r * (System.Math.Cos(b) + handle * System.Math.Sin(b)),
                cy + r * (System.Math.Sin(b) - handle * System.Math.Cos(b)),
                cx + r * System.Math.Cos(b),
                cy + r * System.Math.Sin(b));
        }
    }

    /// <summary>Appends one annular sector, closed. The caller picks the fill color.</summary>
    internal static void Ring(PdfCanvas canvas, double cx, double cy, double inner, double outer, double from, double to)
    {
        Arc(canvas, cx, cy, outer, from, to, move: true);
        // The inner edge runs back from `to` to `from`, so the closed path encloses only the band
        // between the radii.
        Arc(canvas, cx, cy, inner, to, from, move: false);
        canvas.ClosePath();
    }
}
