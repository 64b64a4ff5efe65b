namespace Garrarix.Pdf.Charts;

using Garrarix.Pdf.Graphics;

/// <summary>
/// Lines, areas, stacks, &amp; curves (<see cref="ChartKinds.Line"/>,
/// <see cref="ChartKinds.Area"/>, <see cref="ChartKinds.StackedArea"/>,
/// <see cref="ChartKinds.PercentArea"/>, <see cref="ChartKinds.Spline"/>,
/// <see cref="ChartKinds.StepLine"/>) — every series of a chart against a shared category span
/// and a shared value axis.
///
/// <para>Two passes per chart, drawn in this order across series so each series' detail
/// survives the next one's fill: the <em>areas</em> (area kinds only), then each series'
/// <em>stroke</em> with its <em>error bars</em> (unstacked lines only) and, last of all, its
/// <em>markers</em> (tinted by the series and chosen through <see cref="SeriesStyle.Marker"/>).
/// Every path goes through the single <see cref="LinePath.Append"/> mapper: the areas close to
/// <see cref="ChartScale.Baseline"/>, and a stacked kind's bands close to the running top of the
/// series below.</para>
/// </summary>
internal sealed class LineKind : IChartKind
{
    /// <summary>
    /// Set once at construction; together these three pick the shape, the stacking and whether a
    /// fill is drawn.
    /// </summary>
    private readonly LineShape shape;
    private readonly StackMode stack;
    private readonly bool area;

    /// <summary>Creates the shape/stacking/area combination for one of the line kinds.</summary>
    public LineKind(LineShape shape, StackMode stack, bool area)
    {
        this.shape = shape;
        this.stack = stack;

        this.area = area;
    }

    /// <inheritdoc />
    public bool UsesAxes => true;

    /// <inheritdoc />
    public bool LegendByCategory => false;

    /// <inheritdoc />
    public string Name => stack switch
    {
        StackMode.Stacked => "stacked-area",
        StackMode.Percent => "percent-area",
        _ when area => "area",
        _ when shape == LineShape.Step => "step-line",
        _ when shape == LineShape.Spline => "spline",
        _ => "line"
    };

    /// <inheritdoc />
    public bool LegendAsLine => !area;

    /// <inheritdoc />
    /// <remarks>The fixed percent format over the natural one: a stack normalised to 100% is the
    /// one axis a reader always wants marked out in percents.</remarks>
    public string? ValueFormat => stack == StackMode.Percent ? "0'%'" : null;

    /// <inheritdoc />
    /// <remarks>
    /// Areas go under everything: every other kind draws its strokes and marks <em>over</em> the
    /// filled bands, so a line's detail and a scatter's dots layer on top of a shared area
    /// instead of being painted out by it.
    /// </remarks>
    public int DrawOrder => area ? 0 : 2;

    /// <inheritdoc />
    /// <remarks>A stack's top is the running sum, which the raw range misses entirely.</remarks>
    public (double Min, double Max) ValueRange(Chart chart) => stack switch
    {
        StackMode.None => ChartKind.DataRange(chart, area),
        _ => ChartKind.StackedRange(chart, stack == StackMode.Percent)
    };

    /// <inheritdoc />
    public void Draw(ChartContext context)
    {
        var canvas = context.Canvas;
        var theme = context.Theme;
        // Built once and shared by both passes, so fills and strokes trace the same geometry.
        var lines = Lines(context);

        // 1. Every fill down first, so one series' area never covers another's stroke.

        if (area)

            foreach (var (index, runs) in lines)
            {
                var fill = context.SeriesColor(index);

                foreach (var (ring, bottom) in runs)

                    // A run of a single point has no area; its stroke is all there is.
                    if (ring.Count >= 2)
                    {
                        // The theme's opacity is clamped into 0..1 before use, so an out-of-range
                        // setting still yields a valid fill alpha.
                        canvas.SaveState()
                              .SetOpacity(Math.Clamp(theme.AreaOpacity, 0, 1))
                              .SetFillColor(fill);

                        // The top edge runs forward and the closing edge runs back, so together
                        // they trace one closed outline. Both use the same shape, so the two edges
                        // curve alike.
                        LinePath.Append(canvas, ring, shape);
                        LinePath.AppendReversed(canvas, bottom, shape);

                        canvas.ClosePath()
                              .Fill()
                              .RestoreState();
                    }
            }

        // 2. Strokes, error bars, and markers, series in order so each one's detail survives
        //    the next one's stroke.

        foreach (var (index, runs) in lines)
        {
            var style = context.StyleOf(index);

            foreach (var (ring, _) in runs)
            {
                // A single point cannot be stroked, and a zero width asks for no line at all.
                if (ring.Count > 1 && style.LineWidth > 0)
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

                    LinePath.Append(canvas, ring, shape);

                    canvas.Stroke()
                          .RestoreState();
                }

                // Error bars only on plain unstacked lines, one per plotted point, keyed by the
                // category under it.

                if (stack == StackMode.None && !area)

                    foreach (var (x, _) in ring)
                        ErrorBars.Draw(context, index, CategoryAt(context, x), x, cap: Math.Max(2, Math.Abs(context.Categories.BandWidth) / 8));

                // Markers when the theme asks for them, and always for a lone point, which has no
                // stroke of its own to show it.

                if (theme.MarkerRadius > 0 || ring.Count == 1)
                {
                    // Without a theme radius, a lone point falls back to the line width, and never
                    // below 1. A width of 0.5 gives a radius of 1.
                    var radius = theme.MarkerRadius > 0 ? theme.MarkerRadius : Math.Max(style.LineWidth, 1);

                    var symbol = style.Marker == MarkerShape.Circle && ring.Count == 1 ? MarkerShape.Circle : style.Marker;

                    foreach (var (x, y) in ring)

                        context.Marker(symbol, x, y, radius, style.Color);
                }
            }
        }
    }

    /// <inheritdoc />
    public void DrawLabels(ChartContext context)
    {
        // Labels sit half the theme spacing clear of the marker.
        var gap = context.Theme.Spacing / 2.0;

        foreach (var (index, runs) in Lines(context))
        {
            var series = context.Chart.Series[index];

            foreach (var (ring, _) in runs)

                foreach (var (x, y) in ring)
                {
                    // Raw cells, not the running stacked values.
                    var value = series.ValueAt(CategoryAt(context, x));

                    // A missing cell is plotted at zero in a stack but gets no label.
                    if (double.IsFinite(value))

                        context.Text(context.FormatValue(value, index), x, y + context.Theme.MarkerRadius + gap, ChartTextAnchor.Middle);
                }
        }
    }

    /// <summary>
    /// The category a plotted line x lies over — for keying per-cell attributes (error bars,
    /// value labels) off the drawn geometry.
    /// </summary>
    private static int CategoryAt(ChartContext context, double x)
    {
        var start = context.Categories.Start;

        // Line x values come from Categories.Center, so flooring the band offset recovers the
        // index. With a start of 40, a band width of 20 and x = 70, floor(1.5) gives category 1.
        return (int)Math.Floor((x - start) / context.Categories.BandWidth);
    }

    /// <summary>
    /// The chart's series visible in this frame as drawable polylines, each run paired with the
    /// line it closes against: the scale's baseline for unstacked kinds, or the running top of the
    /// series below it for stacked ones (normalised to 0–100 per cell under
    /// <see cref="StackMode.Percent"/>).
    ///
    /// <para>Unstacked, a value missing at a category breaks the stroke there — a
    /// <see cref="List{T}"/> per gap-free run — so a ragged series never invents a connecting line
    /// through the hole. Stacked, a missing value counts as zero and each series is one run.</para>
    /// </summary>
    private List<(int Series, List<(List<(double X, double Y)> Top, List<(double X, double Y)> Bottom)> Runs)> Lines(ChartContext context)
    {
        var categories = context.Categories;
        var all = context.Chart.Series;

        var result = new List<(int, List<(List<(double, double)>, List<(double, double)>)>)>();

        if (stack == StackMode.None)
        {
            foreach (var index in context.SeriesIndices)
            {
                var scale = context.ScaleFor(index);
                var runs = new List<(List<(double X, double Y)> Poly, List<(double X, double Y)> Base)>();

                // current and tops are created and cleared together, so tops is never null while
                // current is set.
                List<(double X, double Y)>? current = null, tops = null;

                for (var c = 0; c < categories.Count; c++)
                {
                    var value = all[index].ValueAt(c);

                    // Map runs even for a missing value, but the result is only used when the
                    // value is finite.
                    var at = (categories.Center(c), scale.Map(value));

                    if (double.IsFinite(value))
                    {

                        if (current is null)
                            current = [];

                        if (tops is null)
                            tops = [];


                        current.Add(at);
                        // Unstacked, each point closes against the baseline at its own x, one
                        // bottom point per top point.
                        tops.Add((categories.Center(c), scale.Baseline));
                    } 
                    else if (current is not null)
                    {
                        // A missing value ends the current run, so the stroke breaks at the hole.
                        runs.Add((current, tops!));

                        current = null;
                        tops = null;
                    }
                }

                // This closes the run that reaches the last category; otherwise it would be
                // dropped.
                if (current is not null)
                    runs.Add((current, tops!));

                result.Add((index, runs));
            }

            return result;
        }

        // Series stack per value scale; the percent totals are the absolute sums per category.
        foreach (var group in context.SeriesIndices.GroupBy(s => context.ScaleFor(s)))
        {
            var scale = group.Key;

            var indices = group.ToList();

            // Offsets start at zero, so the first series in a group closes against Map(0).
            var offsets = new double[categories.Count];
            var totals = new double[categories.Count];

            for (var c = 0; c < categories.Count; c++)

                totals[c] = indices.Sum(s => double.IsFinite(all[s].ValueAt(c)) ? Math.Abs(all[s].ValueAt(c)) : 0);

            foreach (var index in indices)
            {
                var poly = new List<(double X, double Y)>();
                var tops = new List<(double X, double Y)>();

                for (var c = 0; c < categories.Count; c++)
                {
                    var value = all[index].ValueAt(c);

                    // A missing value counts as zero, so the stacked series stays one unbroken
                    // run.
                    value = double.IsFinite(value) ? value : 0;

                    if (stack == StackMode.Percent)

                        value = totals[c] > 0 ? value / totals[c] * 100 : 0;

                    // The bottom is read before this series' value is added, so it is the running
                    // top of the series below.
                    tops.Add((categories.Center(c), scale.Map(offsets[c])));

                    offsets[c] += value;

                    poly.Add((categories.Center(c), scale.Map(offsets[c])));
                }

                // The list is empty only when there are no categories.
                result.Add((index, poly.Count is 0 ? [] : [(poly, tops)]));
            }
        }

        return result;
    }
}
