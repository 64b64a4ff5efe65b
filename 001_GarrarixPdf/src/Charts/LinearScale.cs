namespace Garrarix.Pdf.Charts;

/// <summary>
/// A linear <see cref="ChartScale"/>, with the round steps its ticks are spaced by: 1, 2, 2.5 or 5 times a power of ten.
/// </summary>
public sealed class LinearScale : ChartScale
{
    /// <summary>The most ticks a scale places, whatever its step.</summary>
    private const int MaxTicks = 200;

    /// <summary>A scale from <paramref name="min"/> to <paramref name="max"/> placed between <paramref name="start"/> and
    /// <paramref name="end"/>, its ticks at round steps.</summary>
    public LinearScale(double min, double max, double start, double end)
        : base(min, max, start, end, TicksOf(min, max, NiceStep(Math.Abs(max - min) / 5)))
    {
    }

    private LinearScale(double min, double max, double start, double end, IReadOnlyList<double> ticks)
        : base(min, max, start, end, ticks)
    {
    }

    /// <summary>
    /// A scale over the data between <paramref name="min"/> and <paramref name="max"/> with about
    /// <paramref name="ticks"/> ticks at a round step. <paramref name="fixedMin"/> and <paramref name="fixedMax"/>, where
    /// given, are kept as the ends; otherwise, with <paramref name="pad"/>, an end is widened to the next step, and
    /// without, it stays at the data.
    /// </summary>
    public static LinearScale Nice(double min, double max, double start = 0, double end = 1, int ticks = 5,
        double? fixedMin = null, double? fixedMax = null, bool pad = true)
    {
        if (!double.IsFinite(min)) min = 0;
        if (!double.IsFinite(max)) max = min + 1;
        var low = fixedMin ?? min;
        var high = fixedMax ?? max;
        if (high < low) (low, high) = (high, low);
        if (high == low)
        {
            // A flat range widens by one unit, or by a tenth of the value, so it has a span to map.
            var widen = low == 0 ? 1 : Math.Abs(low) / 10;
            if (fixedMin is null) low -= fixedMax is null ? widen / 2 : widen;
            if (fixedMax is null) high += fixedMin is null ? widen / 2 : widen;
            if (high == low) high = low + 1;
        }

        var step = NiceStep((high - low) / Math.Max(1, ticks));
        if (pad && double.IsFinite(step) && step > 0)
        {
            // The 1e-9 tolerance keeps an end on a step from widening by a whole step.
            if (fixedMin is null) low = Math.Floor(low / step + 1e-9) * step;
            if (fixedMax is null) high = Math.Ceiling(high / step - 1e-9) * step;
        }

        return new LinearScale(low, high, start, end, TicksOf(low, high, step));
    }

    /// <summary>The round step nearest above <paramref name="raw"/>: 1, 2, 2.5 or 5 times a power of ten.</summary>
    public static double NiceStep(double raw)
    {
        if (!double.IsFinite(raw) || raw <= 0) return 1;
        var magnitude = Math.Pow(10, Math.Floor(Math.Log10(raw)));
        var fraction = raw / magnitude;
        var nice = fraction <= 1 ? 1 : fraction <= 2 ? 2 : fraction <= 2.5 ? 2.5 : fraction <= 5 ? 5 : 10;
        return nice * magnitude;
    }

    /// <summary>The multiples of <paramref name="step"/> from <paramref name="min"/> to <paramref name="max"/>.</summary>
    private static IReadOnlyList<double> TicksOf(double min, double max, double step)
    {
        var low = Math.Min(min, max);
        var high = Math.Max(min, max);
        if (!double.IsFinite(step) || step <= 0 || !double.IsFinite(low) || !double.IsFinite(high)) return [low, high];
        var ticks = new List<double>();
        var first = Math.Ceiling(low / step - 1e-9);
        for (var i = 0; i < MaxTicks; i++)
        {
            // Each tick is computed from its index rather than summed, so no rounding error builds up; a value that is
            // zero within rounding is written as zero.
            var tick = (first + i) * step;
            if (tick > high + step * 1e-9) break;
            ticks.Add(Math.Abs(tick) < step * 1e-9 ? 0 : tick);
        }

        return ticks.Count == 0 ? [low, high] : ticks;
    }
}
