namespace Garrarix.Pdf.Charts;

/// <summary>One histogram bin: the values in [<paramref name="From"/>, <paramref name="To"/>).</summary>
/// <param name="From">The inclusive lower edge.</param>
/// <param name="To">The exclusive upper edge (inclusive for the last bin).</param>
/// <param name="Count">How many values fell in the bin.</param>
public readonly record struct ChartBin(double From, double To, int Count);

/// <summary>Equal-width binning for histograms (and anything else that needs it).</summary>
public static class ChartBinning
{
    /// <summary>The number of bins returned, at most.</summary>
    public const int MaxBins = 1000;

    /// <summary>
    /// Bins <paramref name="values"/> into <paramref name="count"/>-ish equal-width bins over
    /// [min, max] of the finite values. With no explicit <paramref name="count"/>, a square-root
    /// rule picks a bin count of at most fifty (ceil(sqrt n)). Edges land on a nice-step
    /// grid whenever that reaches the range; otherwise bins tile [min, max] exactly. Edges are
    /// rounded to one digit finer than the bin width, so 0.30000000000000004 draws as 0.3.
    /// No finite values give no bins; when no finite bin width exists, one bin holds every
    /// finite value.
    /// </summary>
    public static IReadOnlyList<ChartBin> Bins(IEnumerable<double> values, int? count = null)
    {
        ArgumentNullException.ThrowIfNull(values);
        var finite = values.Where(double.IsFinite).ToArray();
        if (finite.Length == 0) return [];
        var desired = Math.Clamp(count ?? (int)Math.Ceiling(Math.Sqrt(finite.Length)), 1, count is null ? 50 : MaxBins);
        var min = finite.Min();
        var max = finite.Max();
        var width = double.IsFinite(max - min) && max > min
            ? LinearScale.NiceStep((max - min) / desired)
            : double.IsFinite(max - min) ? LinearScale.NiceStep(Math.Max(Math.Abs(min), 1) / 10) : double.NaN;
        // The 1e-9 tolerance stops a min lying on a grid line from dropping a whole step: 0.3 /
        // 0.1 is 2.9999999999999996, which would floor to 2.
        var start = Math.Floor(min / width + 1e-9) * width;
        if (!double.IsFinite(width) || !double.IsFinite(start) || !double.IsFinite(max - start) || width <= 0) return [new ChartBin(min, max, finite.Length)];
        // The same tolerance means a max on a grid line adds no empty bin. Equal values give zero
        // here, which is clamped to one bin.
        var bins = (int)Math.Clamp(Math.Ceiling((max - start) / width - 1e-9), 1, 1000);
        // When the cap stops the grid short of max, the width is stretched so the bins tile
        // [start, max] exactly.
        if (start + bins * width < max - width * 1e-9) width = (max - start) / bins;
        var counts = new int[bins];
        foreach (var value in finite)
            counts[Math.Clamp((int)Math.Floor((value - start) / width + 1e-9), 0, bins - 1)]++;
        // One digit finer than the width: 0.25 gives 2 decimals, 20 gives 0.
        var decimals = Math.Clamp(1 - (int)Math.Floor(Math.Log10(width)), 0, 15);
        // Adding 0 turns a rounded −0 into +0, so an edge never prints as "-0".
        return [.. Enumerable.Range(0, bins).Select(i => new ChartBin(Math.Round(start + i * width, decimals) + 0, Math.Round(start + (i + 1) * width, decimals) + 0, counts[i]))];
    }
}
