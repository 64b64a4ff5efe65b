using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Charts;

/// <summary>One data series: a name, its values, and optionally an explicit legend colour.</summary>
/// <seealso cref="Chart"/>
/// <seealso cref="ChartTheme.Palette"/>
public sealed class ChartSeries
{
    /// <summary>Creates a series.</summary>
    /// <param name="name">Legend name.</param>
    /// <param name="values">One value per category; <see cref="double.NaN"/> leaves a gap.</param>
    /// <param name="color">Explicit colour, or <see langword="null"/> for the palette.</param>
    public ChartSeries(string name, IEnumerable<double> values, PdfColor? color = null)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(values);
        Name = name;
        // The input is copied into an array. Infinities are rejected; NaN is allowed as a gap.
        Values = Finite(values.ToArray(), nameof(values));
        Color = color;
    }

    /// <summary>Series name, shown in the legend.</summary>
    public string Name { get; }

    /// <summary>One value per category, in order. <see cref="double.NaN"/> leaves a gap.</summary>
    public IReadOnlyList<double> Values { get; }

    /// <summary>Explicit colour; <see langword="null"/> takes the next palette colour.</summary>
    public PdfColor? Color { get; }

    /// <summary>
    /// Numeric x per point for scatter. <see langword="null"/> plots against the category order.
    /// </summary>
    public IReadOnlyList<double>? X { get; init => field = value is null ? null : Finite(value.ToArray(), nameof(X)); }

    /// <summary>Per-point sizes for bubble charts.</summary>
    public IReadOnlyList<double>? Sizes { get => field; init => field = value is null ? null : Finite(value.ToArray(), nameof(Sizes)); }

    /// <summary>Per-series override of the chart type, so one plot can mix bars with a line or scatter points.</summary>
    public IChartKind? Kind { get; init; }

    /// <summary>Plot this series against the chart's right-hand value axis instead of the left.</summary>
    public bool SecondaryAxis { get; init; }

    /// <summary>Forces a marker shape on this series' points.</summary>
    public MarkerShape? Marker { get; init; }

    /// <summary>On/off stroke lengths in points for this series' line; <see langword="null"/> for solid.</summary>
    public IReadOnlyList<double>? Dash { get; init; }

    /// <summary>Per-series line width in points, overriding the theme.</summary>
    public double? LineWidth { get; init; }

    /// <summary>Lower bound per point, <see cref="double.NaN"/> for none.</summary>
    public IReadOnlyList<double>? Low { get; init => field = value is null ? null : Finite(value.ToArray(), nameof(Low)); }

    /// <summary>Upper bound per point, <see cref="double.NaN"/> for none.</summary>
    public IReadOnlyList<double>? High { get; init => field = value is null ? null : Finite(value.ToArray(), nameof(High)); }

    /// <summary>Optional body start per point for candlesticks.</summary>
    public IReadOnlyList<double>? Open { get; init => field = value is null ? null : Finite(value.ToArray(), nameof(Open)); }

    /// <summary>Symmetric error above each value (and below, unless <see cref="ErrorMinus"/> is set).</summary>
    public IReadOnlyList<double>? ErrorPlus
    {
        get;
        // Lengths must be finite or NaN, and not negative. NaN passes the sign check because NaN <
        // 0 is false.
        init => field = value is null ? null : NonNegative(Finite(value.ToArray(), nameof(ErrorPlus)), nameof(ErrorPlus));
    }

    /// <summary>Error below each value when it differs from <see cref="ErrorPlus"/>.</summary>
    public IReadOnlyList<double>? ErrorMinus
    {
        get;
        init => field = value is null ? null : NonNegative(Finite(value.ToArray(), nameof(ErrorMinus)), nameof(ErrorMinus));
    }

    /// <summary>Precomputed whisker statistics for each point.</summary>
    public IReadOnlyList<BoxStatistics>? Boxes { get; init; }

    /// <summary>Value at <paramref name="index"/>, or <see cref="double.NaN"/> past the end (a gap).</summary>
    public double ValueAt(int index) => index >= 0 && index < Values.Count ? Values[index] : double.NaN;

    /// <summary>Numeric x at <paramref name="index"/>: the attached <see cref="X"/> if any, else the index itself.</summary>
    public double XAt(int index) => X is { } x ? (index >= 0 && index < x.Count ? x[index] : double.NaN) : index;

    /// <summary>Low at <paramref name="index"/>, or <see cref="double.NaN"/>.</summary>
    public double LowAt(int index) => At(Low, index);

    /// <summary>High at <paramref name="index"/>, or <see cref="double.NaN"/>.</summary>
    public double HighAt(int index) => At(High, index);

    /// <summary>Open at <paramref name="index"/>, or <see cref="double.NaN"/>.</summary>
    public double OpenAt(int index) => At(Open, index);

    /// <summary>Lower and upper error bounds at <paramref name="index"/>, symmetric when <see cref="ErrorMinus"/> is unset.</summary>
    public (double Lower, double Upper)? ErrorAt(int index)
    {
        // With ErrorMinus unset, the lower error mirrors the upper. NaN lengths count as 0. The
        // result is null when the value is a gap or both lengths are 0. Example: value 10, plus 2,
        // no minus gives (8, 12).
        var value = ValueAt(index);
        var plus = At(ErrorPlus, index);
        var minus = ErrorMinus is null ? plus : At(ErrorMinus, index);
        plus = double.IsFinite(plus) ? plus : 0;
        minus = double.IsFinite(minus) ? minus : 0;
        return double.IsFinite(value) && (plus > 0 || minus > 0) ? (value - minus, value + plus) : null;
    }

    /// <summary>
    /// Copies every option and replaces only the colour. A new property must be added here and in
    /// WithErrors, or copies will drop it. Lists pass through init again, so they are revalidated
    /// and copied.
    /// </summary>
    internal ChartSeries With(PdfColor color) => new(Name, Values, color)
    {
        X = X, Sizes = Sizes, Kind = Kind, SecondaryAxis = SecondaryAxis, Marker = Marker, Dash = Dash, LineWidth = LineWidth,
        Low = Low, High = High, Open = Open, ErrorPlus = ErrorPlus, ErrorMinus = ErrorMinus, Boxes = Boxes,
    };

    internal ChartSeries WithErrors(IReadOnlyList<double>? plus, IReadOnlyList<double>? minus) => new(Name, Values, Color)
    {
        X = X, Sizes = Sizes, Kind = Kind, SecondaryAxis = SecondaryAxis, Marker = Marker, Dash = Dash, LineWidth = LineWidth,
        Low = Low, High = High, Open = Open, ErrorPlus = plus, ErrorMinus = minus, Boxes = Boxes,
    };

    /// <summary>
    /// The longest of Values, Low, High, Open and Boxes. X, Sizes and error lists never extend the
    /// point count.
    /// </summary>
    internal int PointCount => Math.Max(
        Math.Max(Values.Count, Low?.Count ?? 0),
        Math.Max(High?.Count ?? 0, Math.Max(Open?.Count ?? 0, Boxes?.Count ?? 0)));

    /// <summary>
    /// Spans values, bounds, open, error bars and valid box whiskers. It is null when none of these
    /// is finite.
    /// </summary>
    internal (double Min, double Max)? Extent()
    {
        var min = double.PositiveInfinity;
        var max = double.NegativeInfinity;
        void Add(double v)
        {
            if (!double.IsFinite(v)) return;
            min = Math.Min(min, v);
            max = Math.Max(max, v);
        }
        for (var i = 0; i < PointCount; i++)
        {
            Add(ValueAt(i));
            Add(LowAt(i));
            Add(HighAt(i));
            Add(OpenAt(i));
            if (ErrorAt(i) is var (lower, upper)) { Add(lower); Add(upper); }
            if (Boxes is { } boxes && i < boxes.Count && boxes[i] is { IsValid: true } box) { Add(box.Min); Add(box.Max); }
        }
        return double.IsFinite(min) ? (min, max) : null;
    }

    private static double At(IReadOnlyList<double>? list, int index) =>
        list is not null && index >= 0 && index < list.Count ? list[index] : double.NaN;

    private static double[] NonNegative(double[] values, string name)
    {
        foreach (var value in values)
            if (value < 0) throw new ArgumentException("Error bar lengths must not be negative.", name);
        return values;
    }

    private static double[] Finite(double[] values, string name)
    {
        foreach (var value in values)
            if (double.IsInfinity(value))
                throw new ArgumentException("Chart values must be finite numbers, or NaN for a gap.", name);
        return values;
    }
}
