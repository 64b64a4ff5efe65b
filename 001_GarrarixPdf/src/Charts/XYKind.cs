namespace Garrarix.Pdf.Charts;

using Garrarix.Pdf.Graphics;

/// <summary>
/// XY scatters (<see cref="ChartKinds.ScatterMarkers"/>, <see cref="ChartKinds.ScatterLine"/>) and
/// bubbles (<see cref="ChartKinds.Bubble"/>) — measured positions per value rather than
/// categories: each point is placed by its own X on the chart's horizontal scale and by its value
/// on the series' value scale.
///
/// <para>Three layers per series, drawn in this order: each <em>scatter-line</em> run strokes
/// first (under its markers and their error bars, so both read over the stroke), then the error
/// bars, then the markers — a constant-size dot of the series' symbol for the scatter kinds, or
/// translucent circles ∝ √size per point for <see cref="ChartKinds.Bubble"/>s, scaled against a
/// twelfth of the smaller plot dimension.</para>
/// </summary>
internal sealed class XYKind(XYMode mode) : IChartKind
{
    /// <inheritdoc />
    public bool UsesAxes => true;

    /// <inheritdoc />
    public bool LegendByCategory => false;

    /// <inheritdoc />
    public string Name => mode switch
    {
        XYMode.Line => "scatter-line",
        XYMode.Bubble => "bubble",
        _ => "scatter"
    };

    /// <inheritdoc />
    public bool NumericX => true;

    /// <inheritdoc />
    /// <remarks>Only the runs are lines; a plain scatter's legend swatch is its markers.</remarks>
    public bool LegendAsLine => mode == XYMode.Line;

    /// <inheritdoc />
    public (double Min, double Max) ValueRange(Chart chart) => ChartKind.DataRange(chart, false);

    /// <inheritdoc />
    public void Draw(ChartContext context)
    {
        var canvas = context.Canvas;
        var theme = context.Theme;

        // The largest finite positive size among the drawn series sets the scale, or 1 when there
        // is none. Every bubble's size/largest is therefore at most 1.
        var largest = mode == XYMode.Bubble ? context.SeriesIndices.SelectMany(s => context.Chart.Series[s].Sizes ?? []).Where(v => double.IsFinite(v) && v > 0).DefaultIfEmpty(1).Max() : 1.0;
        // Unit is a twelfth of the smaller plot side, at least 2. A 300×240 plot gives 20, and a
        // size of 25 against a largest of 100 gives a radius of 20·√0.25 = 10.
        var unit = Math.Max(2, Math.Min(context.Plot.Width, context.Plot.Height) / 12);

        foreach (var index in context.SeriesIndices)
        {
            var style = context.StyleOf(index);
            var points = Points(context, index);

            // 1. The connecting run first, so its own markers paint over it.

            if (mode == XYMode.Line && points.Count > 1 && style.LineWidth > 0)
            {
                canvas.SaveState()
                      .SetStrokeColor(style.Color)
                      .SetLineWidth(style.LineWidth)
                      .SetLineJoin(PdfLineJoin.Round)
                      .SetLineCap(PdfLineCap.Round);

                // A dash pattern made only of zeros is not a valid PDF dash array, so such a
                // pattern leaves the line solid.
                if (style.Dash.Count > 0 && style.Dash.Any(d => d > 0))

                    canvas.SetDash([.. style.Dash], phase: 0);

                // The points come sorted by X, so a straight run through them reads left to right.

                LinePath.Append(canvas, points.Select(p => (p.X, p.Y)).ToList(), LineShape.Straight);

                canvas.Stroke()
                      .RestoreState();
            }

            // 2. Error bars beneath the markers, so the dots read over them.

            foreach (var point in points)

                ErrorBars.Draw(context, index, point.Index, point.X, cap: 2.5);

            // 3. Markers: per-point translucent circles ∝ √size for bubbles, constant-size dots of
            //    the series' symbol otherwise.

            foreach (var point in points)
            {
                double size;
                var sizes = context.Chart.Series[index].Sizes;

                if (mode == XYMode.Bubble)

                    size = sizes is not null && point.Index < sizes.Count && sizes[point.Index] > 0 ? sizes[point.Index] : 0;

                else
                    size = 0;

                if (mode == XYMode.Bubble)
                {
                    var radius = unit * Math.Sqrt(size / largest);

                    if (radius > 0)
                    {
                        // The fill and the outline use separate states so the 0.6 opacity never
                        // reaches the outline. Overlaps show through while the edges stay solid.
                        canvas.SaveState()
                              .SetOpacity(0.6)
                              .SetFillColor(style.Color)
                              .Circle(point.X, point.Y, radius)
                              .Fill()
                              .RestoreState();

                        canvas.SaveState()
                              .SetStrokeColor(style.Color)
                              .SetLineWidth(0.75)
                              .Circle(point.X, point.Y, radius)
                              .Stroke()
                              .RestoreState();
                    }
                }
                else if (mode == XYMode.Line || theme.MarkerRadius > 0)
                {
                    var symbol = style.Marker == MarkerShape.Circle && mode == XYMode.Line ? MarkerShape.Circle : style.Marker;

                    // The radius is at least 1.5, so scatter-line points stay visible when the
                    // theme sets no marker radius. A plain scatter with radius 0 draws none.
                    context.Marker(symbol, point.X, point.Y, Math.Max(theme.MarkerRadius, 1.5), style.Color);
                }
            }
        }
    }

    /// <inheritdoc />
    public void DrawLabels(ChartContext context)
    {
        // The offset above the point uses the same 1.5 minimum as the markers, so labels clear the
        // dots.
        var gap = context.Theme.Spacing / 2.0;

        foreach (var index in context.SeriesIndices)

            foreach (var (x, y, i) in Points(context, index))

                context.Text(context.FormatValue(context.Chart.Series[index].Values[i], index), x, y + Math.Max(context.Theme.MarkerRadius, 1.5) + gap, ChartTextAnchor.Middle);
    }

    /// <summary>
    /// The series' plottable points (both X and value finite) mapped into the plot, with the index
    /// of the value each came from, ordered by their raw X and then by that index.
    /// </summary>
    private static List<(double X, double Y, int Index)> Points(ChartContext context, int index)
    {
        var series = context.Chart.Series[index];
        var scale = context.ScaleFor(index);
        var horizontal = context.X;

        var points = new List<(double X, double Y, int Index, double Raw)>();

        for (var i = 0; i < series.Values.Count; i++)
        {
            var x = series.XAt(i);
            var y = series.Values[i];

            // A point needs both a finite X and a finite value. It keeps its original index so
            // sizes, error bars and labels still line up.
            if (double.IsFinite(x) && double.IsFinite(y))

                points.Add((horizontal.Map(x), scale.Map(y), i, x));
        }

        // Equal X values are ordered by source index, so the run order is deterministic.
        return [.. points.OrderBy(p => p.Raw).ThenBy(p => p.Index).Select(p => (p.X, p.Y, p.Index))];
    }
}
