namespace Garrarix.Pdf.Charts;

/// <summary>Five-number summary: minimum, lower quartile, median, upper quartile, maximum.</summary>
/// <remarks>Quartiles use Excel's <c>PERCENTILE.INC</c> (inclusive) interpolation.</remarks>
/// <param name="Min">Smallest finite value.</param>
/// <param name="Q1">Lower quartile.</param>
/// <param name="Median">Median.</param>
/// <param name="Q3">Upper quartile.</param>
/// <param name="Max">Largest finite value.</param>
public sealed record BoxStatistics(double Min, double Q1, double Median, double Q3, double Max)
{
    /// <summary>Summarizes <paramref name="values"/>; NaN values are ignored (<see langword="null"/> when none remain) and infinities are rejected.</summary>
    public static BoxStatistics? FromValues(IEnumerable<double> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        var sorted = values.Where(static v => !double.IsNaN(v)).ToArray();
        if (sorted.Any(double.IsInfinity)) throw new ArgumentException("Chart values must be finite numbers, or NaN for a gap.", nameof(values));
        if (sorted.Length == 0) return null;
        Array.Sort(sorted);
        return new BoxStatistics(sorted[0], Quantile(sorted, 0.25), Quantile(sorted, 0.5), Quantile(sorted, 0.75), sorted[^1]);
    }

    /// <summary>
    /// The constructor accepts any numbers, and FromValues always yields this ordering because its
    /// input is sorted.
    /// </summary>
    internal bool IsValid => double.IsFinite(Min) && double.IsFinite(Max) && Min <= Q1 && Q1 <= Median && Median <= Q3 && Q3 <= Max;

    private static double Quantile(double[] sorted, double p)
    {
        // Inclusive interpolation: for 1, 2, 3, 4 and p = 0.25 the index is 0.75, so the result is
        // 1 + 0.75 × (2 − 1) = 1.75.
        var index = p * (sorted.Length - 1);
        var low = (int)Math.Floor(index);
        // Clamped so that p = 1, or a single value, reads the last element and not one past the
        // end.
        var high = Math.Min(low + 1, sorted.Length - 1);
        return sorted[low] + (index - low) * (sorted[high] - sorted[low]);
    }
}
