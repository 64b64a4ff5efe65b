namespace Garrarix.Pdf.Charts;

/// <summary>
/// The behavior of one <see cref="ChartKind"/>. A new chart type is one implementation of this
/// interface.
/// </summary>
/// <remarks>
/// The interface exposes the small set of decisions the kinds differ by, and no drawing
/// primitive of its own. The context (<see cref="ChartContext"/>) carries the canvas, the
/// geometry, the theme and the resolved scales, and a kind draws with it.
/// </remarks>
public interface IChartKind
{
    /// <summary>The kind's name.</summary>
    string Name => "custom";

    /// <summary>True when the kind is horizontal.</summary>
    bool Horizontal => false;

    /// <summary>True when the kind is numeric on both axes.</summary>
    bool NumericX => false;

    /// <summary>True when the widget fills its whole plot.</summary>
    bool FillsPlot => false;

    /// <summary>True when the kind's legend is drawn.</summary>
    bool ShowsLegend => true;

    /// <summary>True when the legend swatches are drawn as lines.</summary>
    bool LegendAsLine => false;

    /// <summary>True when the kind uses both axes.</summary>
    bool UsesAxes { get; }

    /// <summary>True when the legend names the categories rather than the series.</summary>
    bool LegendByCategory { get; }

    /// <summary>
    /// The pair the kind's <em>value</em> scale is fitted between.
    /// </summary>
    (double Min, double Max) ValueRange(Chart chart);

    /// <summary>
    /// The pair the kind's <em>horizontal</em> scale is fitted between for a
    /// <see cref="NumericX"/> kind — the x data range by default.
    /// </summary>
    (double Minimum, double Maximum) XRange(Chart chart) => ChartKind.XDataRange(chart);

    /// <summary>
    /// Draws the kind's own glyphs.
    /// </summary>
    void Draw(ChartContext context);

    /// <summary>
    /// Draws the kind's labels, after <see cref="Draw"/>. The default draws nothing.
    /// </summary>
    void DrawLabels(ChartContext context)
    {
    }

    /// <summary>
    /// How the widget's own numbers are written, as a .NET format string, or null for the
    /// default.
    /// </summary>
    string? ValueFormat => null;

    /// <summary>
    /// Where within the painting pass the kind draws; 2 by default.
    /// </summary>
    int DrawOrder => 2;
}
