// Knuth-Plass optimal fit over a list of boxes, glue and penalties.
//
// Active widths are carried as prefix sums, so the width, stretch and shrink of
// a candidate line are an O(1) difference per candidate breakpoint.

namespace Garrarix.Pdf.Text;

/// <summary>Tuning for the paragraph breaker.</summary>
public sealed class ParagraphBreakOptions
{
    /// <summary>Optional, defaults to <c>2</c>.</summary>
    public double Tolerance { get; init; } = 2.0;

    /// <summary>
    /// The cost of each line, so that fewer and longer lines are preferred to more, shorter ones
    /// in the absence of other signal. Defaults to <c>10</c>.
    /// </summary>
    public double LinePenalty { get; init; } = 10.0;

    /// <summary>
    /// The extra cost of two lines ending at flagged breaks in succession, typically two
    /// hyphenated lines — so that they are not hyphenated twice on the trot. Defaults to
    /// <c>3000</c>.
    /// </summary>
    public double FlaggedDemerits { get; init; } = 3000.0;

    /// <summary>
    /// The extra cost of two adjacent lines being in very different fitness, too loose beside
    /// too tight. Defaults to <c>3000</c>.
    /// </summary>
    public double FitnessDemerits { get; init; } = 3000.0;

    /// <summary>The default options.</summary>
    public static ParagraphBreakOptions Default { get; } = new();
}

/// <summary>Knuth-Plass optimal-fit paragraph breaking.</summary>
public static class ParagraphBreaker
{
    /// <summary>
    /// The cap on the basic badness when the demerits are capped.
    /// </summary>
    private const double MaxBadness = 10000.0;

    /// <summary>
    /// Badness given to a line whose adjustment ratio is infinite, and the cap on the basic
    /// badness when the demerits are not capped.
    /// </summary>
    private const double RigidBadness = 1e15;

    /// <summary>
    /// The demerits of the line that ends at <paramref name="item"/>.
    /// </summary>
    /// <param name="item">The break point being charged, not the previous one.</param>
    /// <param name="items">The item list, for the previous break's kind and flag.</param>
    /// <param name="from">Where the line the break closes begins.</param>
    /// <param name="ratio">The adjustment the line makes if it closes at this break.</param>
    /// <param name="options">The penalties in use.</param>
    /// <param name="capped">
    /// Whether to cap the badness at <c>MaxBadness</c>; otherwise it is capped at
    /// <c>RigidBadness</c>.
    /// </param>
    private static double Demerits(
        ParagraphItem item, ReadOnlySpan<ParagraphItem> items, Node from, double ratio, ParagraphBreakOptions options, bool capped)
    {
        // Knuth-Plass demerits:
        //   for pi >= 0:   demerits = (line_penalty + badness)^2 + penalty^2
        //   for pi <= -10000 (forced break, "infinite" penalty):
        //                  demerits =  (line_penalty + badness)^2
        //   otherwise (0 > pi > -10000):
        //                  demerits =  (line_penalty + badness)^2 - penalty^2
        //   and if a flagged penalty line (e.g. a hyphenated line) was just ended,
        //   add the flagged demerits; this stops two lines in a row being broken
        //   at a hyphen.
        //
        // (badness) here is the basic badness 100 * |r|^3, capped at 10^4 when capped and at
        // 10^15 otherwise; an infinite adjustment ratio gets a badness of 10^15.
        var basic = double.IsInfinity(ratio) ? RigidBadness : 100.0 * Math.Pow(Math.Abs(ratio), 3.0);
        // The cap keeps one very loose line from dominating the sum. For example, a ratio of 10
        // gives a basic badness of 100000, capped to 10000.
        var badness = capped ? Math.Min(basic, MaxBadness) : Math.Min(basic, RigidBadness);
        var stage = options.LinePenalty + badness;
        var demerits = stage * stage;
        // Only a penalty break adds a penalty term. A break at glue pays only the line term.
        if (item.Kind == ParagraphItemKind.Penalty)
        {
            // With a cost of 50, a ratio of 1 and a line penalty of 10, the demerits are (10 +
            // 100)^2 + 50^2 = 12100 + 2500 = 14600.
            if (item.Cost >= 0.0)
            {
                demerits += item.Cost * item.Cost;
            }
            else if (item.Cost > -MaxBadness)
            {
                // A cost at or below -MaxBadness is a forced break and neither adds nor subtracts
                // a penalty term.
                demerits -= item.Cost * item.Cost;
            }

            // A flagged break after a flagged previous break costs the flagged demerits.
            if (item.Flagged && from.Position >= 0)
            {
                var previous = items[from.Position];
                if (previous.Kind == ParagraphItemKind.Penalty && previous.Flagged)
                {
                    demerits += options.FlaggedDemerits;
                }
            }
        }

        return demerits;
    }

    /// <summary>
    /// The four fitness classes, whose boundaries are fixed constants rather than the
    /// tolerance: tight, decent, loose and very loose.
    /// </summary>
    /// <param name="ratio">The line's adjustment ratio; <c>1</c> when stretched as much as allowed.</param>
    private static int Fitness(double ratio)
    {
        // The bounds are inclusive on the looser side. A ratio of exactly -0.5 or 0.5 is decent,
        // and exactly 1 is loose.
        if (ratio < -0.5)
        {
            return 0; // Tight.
        }

        if (ratio <= 0.5)
        {
            return 1; // Decent.
        }

        if (ratio <= 1.0)
        {
            return 2; // Loose.
        }

        return 3; // Very loose.
    }

    private sealed class Sums
    {
        public Sums(ReadOnlySpan<ParagraphItem> items)
        {
            // Each array has one more entry than the items, and entry 0 is zero. The total over
            // items [a, b) is then Sums[b] - Sums[a].
            Width = new double[items.Length + 1];
            Stretch = new double[items.Length + 1];
            Shrink = new double[items.Length + 1];
            Fills = new int[items.Length + 1];
            for (var k = 0; k < items.Length; k++)
            {
                var item = items[k];
                var glue = item.Kind == ParagraphItemKind.Glue;
                // Infinite stretch is counted in Fills rather than added to Stretch. The stretch
                // sums stay finite, and a line whose Fills difference is positive has unlimited
                // stretch.
                var fill = glue && double.IsPositiveInfinity(item.Stretch);
                // A penalty adds no width to the running sum, whatever its Width holds.
                Width[k + 1] = Width[k] + (item.Kind == ParagraphItemKind.Penalty ? 0.0 : item.Width);
                Stretch[k + 1] = Stretch[k] + (glue && !fill ? item.Stretch : 0.0);
                Shrink[k + 1] = Shrink[k] + (glue ? item.Shrink : 0.0);
                Fills[k + 1] = Fills[k] + (fill ? 1 : 0);
            }
        }

        public double[] Width { get; }
        public double[] Stretch { get; }
        public double[] Shrink { get; }
        public int[] Fills { get; }
    }

    private sealed record Node(
        int Position,
        int Start,
        int Line,
        int Fitness,
        double Demerits,
        double Ratio,
        Node? Previous);
}
