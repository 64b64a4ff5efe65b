namespace Garrarix.Pdf.Charts;

using System;
using System.Globalization;

/// <summary>Axis options: an explicit range, tick count, labels, gridlines.</summary>
public sealed record ChartAxis
{
    /// <summary>The largest number of ticks an axis may carry.</summary>
    public const int MaxTickCount = 50;

    /// <summary>
    /// These initialisers are the defaults when an object initialiser omits a property: 5 ticks,
    /// invariant culture, gridlines on, axis shown.
    /// </summary>
    private readonly int tickCount = 5;
    private readonly CultureInfo culture = CultureInfo.InvariantCulture;
    private readonly bool gridlines = true;
    private readonly bool visible = true;
    private readonly string? title;

    /// <summary>The axis title.</summary>
    public string? Title
    {
        get => title;
        init => title = value;
    }

    /// <summary>The lower end of the axis, or <see langword="null"/> to fit the data.</summary>
    public double? Min
    {
        get => min;
        // NaN or an infinity throws, and null stays null so the axis fits the data.
        init => min = FiniteOrNull(value, "Min");
    }

    /// <summary>The upper end of the axis, or <see langword="null"/> to fit the data.</summary>
    public double? Max
    {
        get => max;
        init => max = FiniteOrNull(value, "Max");
    }

    /// <summary>How many ticks the axis aims for (1 to 50).</summary>
    public int TickCount
    {
        get => tickCount;
        // Out-of-range counts are clamped, not rejected: 0 becomes 1 and 80 becomes 50.
        init => tickCount = Math.Clamp(value, 1, MaxTickCount);
    }

    /// <summary>How the axis interprets its numbers.</summary>
    public ChartAxisType Type
    {
        get => type;
        init => type = value;
    }

    /// <summary>The number format, or <see langword="null"/> for the theme default.</summary>
    public string? Format
    {
        get => format;
        init => format = value;
    }

    /// <summary>The culture the labels are written in.</summary>
    public CultureInfo Culture
    {
        get => culture;
        init => culture = value;
    }

    /// <summary>Whether gridlines are drawn from the ticks across the plot.</summary>
    public bool Gridlines
    {
        get => gridlines;
        init => gridlines = value;
    }

    /// <summary>Whether the axis and its ticks are drawn.</summary>
    public bool Visible
    {
        get => visible;
        init => visible = value;
    }

    /// <summary>
    /// With no initialiser, Type is the zero value of ChartAxisType, and Format, Min and Max are
    /// null.
    /// </summary>
    private readonly ChartAxisType type;
    private readonly string? format;
    private readonly double? min;
    private readonly double? max;

    /// <summary>Renders <paramref name="value"/> as the axis does, with no theme default.</summary>
    /// <param name="value">The value on this axis.</param>
    /// <returns>The label.</returns>
    public string Label(double value)
        => Label(value, null);

    /// <summary>Renders <paramref name="value"/> as the axis does.</summary>
    /// <param name="value">The value on this axis.</param>
    /// <param name="theme">The theme that supplies the default format, or <see langword="null"/>.</param>
    /// <returns>The label.</returns>
    public string Label(double value, ChartTheme? theme)
    {
        if (Type == ChartAxisType.Date)
        {
            // A date axis holds whole days since the epoch - out-of-range input clamps to
            // that range instead of throwing.
            double days = Math.Round(value);
            // Clamping to the DateOnly day range before the int cast means any out-of-range value
            // becomes the first or last representable date.
            DateOnly date = DateOnly.FromDayNumber((int)Math.Clamp(days,
                DateOnly.MinValue.DayNumber, DateOnly.MaxValue.DayNumber));
            // The format comes from the axis first, then the theme's date format, then the
            // year-month-day pattern.
            return date.ToString(Format ?? theme?.DateFormat ?? "yyyy-MM-dd", Culture);
        }
        double number = value + 0.0; // normalises negative zero to 0
        // Without that normalisation, -0.0 would print as "-0". The format lookup follows the same
        // order as dates: axis, then theme, then "G".
        return number.ToString(Format ?? theme?.NumberFormat ?? "G", Culture);
    }

    private static double? FiniteOrNull(double? value, string name)
    {
        if (value is { } number && !double.IsFinite(number))
        {
            throw new ArgumentOutOfRangeException(name, number, "An axis end must be a finite number.");
        }
        return value;
    }
}
