namespace Garrarix.Pdf.Charts;

/// <summary>Chart-kind factory: share, rank, and trend questions are real geometries, not colour dressing (rule 1).</summary>
/// <remarks>
/// One reading question, one geometry:
/// <list type="bullet">
/// <item><description><b>Compare</b> — <see cref="Column"/>, <see cref="HorizontalBar"/>.</description></item>
/// <item><description><b>Share</b> — <see cref="StackedColumn"/> / <see cref="StackedHorizontalBar"/> (composition across the whole), <see cref="PercentColumn"/>.</description></item>
/// <item><description><b>Trend</b> — <see cref="Line"/>, <see cref="Area"/>; <b>correlation</b> — <see cref="Scatter"/>.</description></item>
/// </list>
/// </remarks>
public static class ChartKind
{
    /// <summary>
    /// Column chart.
    /// </summary>
    public static IChartKind Column { get; } = new BarKind(StackMode.None, horizontal: false);

    /// <summary>
    /// Stacked-column chart.
    /// </summary>
    public static IChartKind StackedColumn { get; } = new BarKind(StackMode.Stacked, horizontal: false);

    /// <summary>
    /// Percent-column chart.
    /// </summary>
    public static IChartKind PercentColumn { get; } = new BarKind(StackMode.Percent, horizontal: false);

    /// <summary>
    /// Horizontal-bar chart.
    /// </summary>
    public static IChartKind HorizontalBar { get; } = new BarKind(StackMode.None, horizontal: true);

    /// <summary>
    /// Stacked-horizontal-bar chart.
    /// </summary>
    public static IChartKind StackedHorizontalBar { get; } = new BarKind(StackMode.Stacked, horizontal: true);

    /// <summary>
    /// Percent-horizontal-bar chart.
    /// </summary>
    public static IChartKind PercentHorizontalBar { get; } = new BarKind(StackMode.Percent, horizontal: true);

    /// <summary>
    /// Line chart.
    /// </summary>
    public static IChartKind Line { get; } = new LineKind(LineShape.Straight, StackMode.None, area: false);

    /// <summary>
    /// Step-line chart.
    /// </summary>
    public static IChartKind StepLine { get; } = new LineKind(LineShape.Step, StackMode.None, area: false);

    /// <summary>
    /// Spline chart.
    /// </summary>
    public static IChartKind Spline { get; } = new LineKind(LineShape.Spline, StackMode.None, area: false);

    /// <summary>
    /// Area chart.
    /// </summary>
    public static IChartKind Area { get; } = new LineKind(LineShape.Straight, StackMode.None, area: true);

    /// <summary>
    /// Stacked-area chart.
    /// </summary>
    public static IChartKind StackedArea { get; } = new LineKind(LineShape.Straight, StackMode.Stacked, area: true);

    /// <summary>
    /// Percent-area chart.
    /// </summary>
    public static IChartKind PercentArea { get; } = new LineKind(LineShape.Straight, StackMode.Percent, area: true);

    /// <summary>
    /// Scatter chart.
    /// </summary>
    public static IChartKind Scatter { get; } = new XYKind(XYMode.Points);

    /// <summary>
    /// Scatter-line chart.
    /// </summary>
    public static IChartKind ScatterLine { get; } = new XYKind(XYMode.Line);

    /// <summary>
    /// Bubble chart.
    /// </summary>
    public static IChartKind Bubble { get; } = new XYKind(XYMode.Bubble);

    /// <summary>
    /// Combo chart.
    /// </summary>
    public static IChartKind Combo { get; } = new ComboKind(Column);

    /// <summary>
    /// Pie chart.
    /// </summary>
    public static IChartKind Pie { get; } = new PieKind(0, half: false);

    /// <summary>
    /// Donut chart.
    /// </summary>
    public static IChartKind Donut { get; } = new PieKind(0.55, half: false);

    /// <summary>
    /// Half donut chart.
    /// </summary>
    public static IChartKind HalfDonut { get; } = new PieKind(0.55, half: true);

    /// <summary>
    /// Gauge chart.
    /// </summary>
    public static IChartKind Gauge { get; } = new GaugeKind();

    /// <summary>
    /// Heatmap chart.
    /// </summary>
    public static IChartKind Heatmap { get; } = new HeatmapKind();

    /// <summary>
    /// Waterfall chart.
    /// </summary>
    public static IChartKind Waterfall { get; } = new WaterfallKind();

    /// <summary>
    /// Radar chart.
    /// </summary>
    public static IChartKind Radar { get; } = new RadarKind();

    /// <summary>
    /// Funnel chart.
    /// </summary>
    public static IChartKind Funnel { get; } = new FunnelKind();

    /// <summary>
    /// Range chart.
    /// </summary>
    public static IChartKind Range { get; } = new RangeKind();

    /// <summary>
    /// Candlestick chart.
    /// </summary>
    public static IChartKind Candlestick { get; } = new CandlestickKind(ohlc: false);

    /// <summary>
    /// Ohlc chart.
    /// </summary>
    public static IChartKind Ohlc { get; } = new CandlestickKind(ohlc: true);

    /// <summary>
    /// Box-plot chart.
    /// </summary>
    public static IChartKind BoxPlot { get; } = new BoxPlotKind();

    /// <summary>
    /// Histogram chart.
    /// </summary>
    public static IChartKind Histogram { get; } = new BarKind(StackMode.None, horizontal: false, gap: 0, name: "histogram");

    /// <summary>
    /// Polar-area chart.
    /// </summary>
    public static IChartKind PolarArea { get; } = new PolarAreaKind();

    /// <summary>
    /// Sunburst chart.
    /// </summary>
    public static IChartKind Sunburst { get; } = new SunburstKind();

    /// <summary>
    /// Treemap chart.
    /// </summary>
    public static IChartKind Treemap { get; } = new TreemapKind();

    /// <summary>
    /// Sankey chart.
    /// </summary>
    public static IChartKind Sankey { get; } = new SankeyKind();

    /// <summary>
    /// Gantt chart.
    /// </summary>
    public static IChartKind Gantt { get; } = new GanttKind();

    /// <summary>
    /// Bullet chart.
    /// </summary>
    public static IChartKind Bullet { get; } = new BulletKind();

    /// <summary>
    /// Kpi chart.
    /// </summary>
    public static IChartKind Kpi { get; } = new KpiKind();

    /// <summary>
    /// Small-multiples chart.
    /// </summary>
    public static IChartKind SmallMultiples { get; } = new SmallMultiplesKind(Column);

    /// <summary>All named kinds (CLI lookup).</summary>
    public static IReadOnlyDictionary<string, IChartKind> ByName { get; } = new Dictionary<string, IChartKind>(
        StringComparer.OrdinalIgnoreCase)
    {
        ["column"] = Column,
        ["stacked-column"] = StackedColumn,
        ["percent-column"] = PercentColumn,
        ["bar"] = HorizontalBar,
        ["stacked-bar"] = StackedHorizontalBar,
        ["percent-bar"] = PercentHorizontalBar,
        ["line"] = Line,
        ["step-line"] = StepLine,
        ["spline"] = Spline,
        ["area"] = Area,
        ["stacked-area"] = StackedArea,
        ["percent-area"] = PercentArea,
        ["scatter"] = Scatter,
        ["scatter-line"] = ScatterLine,
        ["bubble"] = Bubble,
        ["combo"] = Combo,
        ["pie"] = Pie,
        ["donut"] = Donut,
        ["half-donut"] = HalfDonut,
        ["gauge"] = Gauge,
        ["heatmap"] = Heatmap,
        ["waterfall"] = Waterfall,
        ["radar"] = Radar,
        ["funnel"] = Funnel,
        ["range"] = Range,
        ["candlestick"] = Candlestick,
        ["ohlc"] = Ohlc,
        ["box-plot"] = BoxPlot,
        ["histogram"] = Histogram,
        ["polar-area"] = PolarArea,
        ["sunburst"] = Sunburst,
        ["treemap"] = Treemap,
        ["sankey"] = Sankey,
        ["gantt"] = Gantt,
        ["bullet"] = Bullet,
        ["kpi"] = Kpi,
        ["small-multiples"] = SmallMultiples,
    };

    /// <summary>
    /// Lift a non-axes kind into small multiples, using it as the per-panel chart.
    /// A column chart's small multiple is the column/bar small multiple itself.
    /// </summary>
    public static IChartKind SmallMultiplesOf(IChartKind kind)
    {
        // Column maps to the shared SmallMultiples instance by reference, so only that exact
        // property value matches. A kind that is already small multiples comes back unchanged
        // instead of being nested.
        ArgumentNullException.ThrowIfNull(kind);
        return ReferenceEquals(kind, Column) ? SmallMultiples
            : kind is SmallMultiplesKind ? kind
            : new SmallMultiplesKind(kind);
    }

    /// <summary>Resolve a kind by CLI name.</summary>
    /// <exception cref="ArgumentException">The name is unknown.</exception>
    public static IChartKind FromName(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        // Lookup ignores case through the dictionary's comparer, and surrounding whitespace is
        // trimmed, so " Stacked-Column " resolves. A null name throws ArgumentNullException rather
        // than the documented ArgumentException.
        if (!ByName.TryGetValue(name.Trim(), out var kind))
        {
            // The message keeps the caller's untrimmed name and lists every key, so adding an
            // entry to ByName is enough to advertise it.
            throw new ArgumentException(
                $"Unknown chart kind '{name}'; use one of {string.Join(", ", ByName.Keys)}.", nameof(name));
        }
        return kind;
    }

    /// <summary>Value extent over all series, anchored at zero when <paramref name="includeZero"/> is set.</summary>
    public static (double Low, double High) DataRange(Chart chart, bool includeZero)
    {
        ArgumentNullException.ThrowIfNull(chart);
        // OfType keeps only non-null extents, so a series that reports none neither widens nor
        // narrows the range.
        var extents = chart.Series.Select(s => s.Extent()).OfType<(double Low, double High)>().ToList();
        if (extents.Count == 0)
        {
            // With no extent at all the range falls back to 0..1, so the value scale never gets a
            // zero span.
            return (0, 1);
        }
        var low = extents.Min(e => e.Low);
        var high = extents.Max(e => e.High);
        // Anchoring at zero only widens toward it: 3..8 becomes 0..8, -5..-2 becomes -5..0, and
        // -2..6 is unchanged.
        return includeZero ? (Math.Min(0, low), Math.Max(0, high)) : (low, high);
    }

    /// <summary>The x extent over all points, numeric or temporal.</summary>
    public static (double Low, double High) XDataRange(Chart chart)
    {
        ArgumentNullException.ThrowIfNull(chart);
        // An x position counts only where its value is finite, so a gap in the data also drops its
        // x. X positions that are themselves not finite are filtered next.
        var xs = chart.Series.SelectMany(s => s.Values.Select((v, i) => double.IsFinite(v) ? s.XAt(i) : double.NaN))
            .Where(double.IsFinite).ToList();
        // No usable point gives the same 0..1 fallback as DataRange.
        return xs.Count == 0 ? (0, 1) : (xs.Min(), xs.Max());
    }

    /// <summary>Stacked extent over categories, optionally normalised to 100.</summary>
    internal static (double Low, double High) StackedRange(Chart chart, bool percent)
    {
        // Both ends start at zero, so every stacked range includes the baseline even when all
        // values share one sign.
        double low = 0, high = 0;
        // The category count is the longest series; shorter series are still read at every index
        // through ValueAt.
        var categories = chart.Series.Count == 0 ? 0 : chart.Series.Max(s => s.Values.Count);
        for (var i = 0; i < categories; i++)
        {
            double neg = 0, pos = 0, total = 0;
            foreach (var s in chart.Series)
            {
                var v = s.ValueAt(i);
                if (v > 0)
                {
                    pos += v;
                }
                else if (v < 0)
                {
                    neg += v;
                }
                // NaN fails both comparisons above and adds nothing. The percent total sums
                // absolute values, so positive and negative parts together make 100.
                total += double.IsFinite(v) ? Math.Abs(v) : 0;
            }
            // A category with no non-zero finite value (total 0) stays at 0..0 instead of dividing
            // by zero.
            if (percent && total > 0)
            {
                // For example, 30 and -10 give a total of 40, so the category spans -25..75.
                var n = neg / total * 100;
                pos = pos / total * 100;
                neg = n;
            }
            low = Math.Min(low, neg);
            high = Math.Max(high, pos);
        }
        // Equal ends, as with no series or only zeros, are widened to low..low+1 so the scale has
        // a non-zero span.
        return (low, high == low ? low + 1 : high);
    }
}
