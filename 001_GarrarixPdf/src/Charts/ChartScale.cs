namespace Garrarix.Pdf.Charts;

/// <summary>
/// A value scale: maps the values between <see cref="Min"/> and <see cref="Max"/> onto the positions between
/// <see cref="Start"/> and <see cref="End"/>, with the values its ticks and gridlines stand at.
/// </summary>
public class ChartScale
{
    private protected ChartScale(double min, double max, double start, double end, IReadOnlyList<double> ticks)
    {
        Min = min;
        Max = max;
        Start = start;
        End = end;
        Ticks = ticks;
    }

    /// <summary>The value at <see cref="Start"/>.</summary>
    public double Min { get; }

    /// <summary>The value at <see cref="End"/>.</summary>
    public double Max { get; }

    /// <summary>The position <see cref="Min"/> maps to.</summary>
    public double Start { get; }

    /// <summary>The position <see cref="Max"/> maps to.</summary>
    public double End { get; }

    /// <summary>The values the ticks stand at, from the lowest.</summary>
    public IReadOnlyList<double> Ticks { get; }

    /// <summary>The position bars and areas grow from: zero, or the end of the scale nearer to it when zero is outside.</summary>
    public double Baseline => MapClamped(0);

    /// <summary>The position of <paramref name="value"/>; a value outside the scale maps outside its positions.</summary>
    public double Map(double value) => Max == Min ? (Start + End) / 2 : Start + (value - Min) / (Max - Min) * (End - Start);

    /// <summary>The position of <paramref name="value"/>, held to the ends of the scale.</summary>
    public double MapClamped(double value) => Map(Math.Clamp(value, Math.Min(Min, Max), Math.Max(Min, Max)));

    /// <summary>True when <paramref name="value"/> lies on the scale.</summary>
    public bool Contains(double value)
    {
        var tolerance = Math.Abs(Max - Min) * 1e-9;
        return value >= Math.Min(Min, Max) - tolerance && value <= Math.Max(Min, Max) + tolerance;
    }

    /// <summary>The same values and ticks, placed between other positions.</summary>
    public ChartScale WithRange(double start, double end) => new(Min, Max, start, end, Ticks);

    /// <summary>
    /// The scale of <paramref name="axis"/> for data between <paramref name="min"/> and <paramref name="max"/>, placed
    /// between <paramref name="start"/> and <paramref name="end"/> with about <paramref name="ticks"/> ticks: the axis's own
    /// ends where it fixes them, else round values around the data.
    /// </summary>
    public static ChartScale For(ChartAxis axis, double min, double max, double start, double end, int ticks)
    {
        ArgumentNullException.ThrowIfNull(axis);
        return LinearScale.Nice(min, max, start, end, ticks, axis.Min, axis.Max);
    }
}
