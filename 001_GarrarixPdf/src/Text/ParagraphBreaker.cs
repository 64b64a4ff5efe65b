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
    /// Breaks a paragraph into lines by the total-fit method of Knuth and Plass: of every way
    /// to break it whose lines stretch or shrink within the tolerance, the one with the least
    /// demerits in total.
    /// </summary>
    /// <param name="items">The paragraph as boxes, glue and penalties; it should end with <see cref="ParagraphItem.End"/>.</param>
    /// <param name="widths">The measure of each line from the first; the last one serves every line after it.</param>
    /// <param name="options">The penalties in use; <see cref="ParagraphBreakOptions.Default"/> when null.</param>
    /// <returns>The lines, each from the item it starts at to the break that ends it.</returns>
    public static ParagraphLine[] Break(ReadOnlySpan<ParagraphItem> items, ReadOnlySpan<double> widths, ParagraphBreakOptions? options = null)
    {
        if (widths.IsEmpty)
        {
            throw new ArgumentException("At least one line width is needed.", nameof(widths));
        }
        options ??= ParagraphBreakOptions.Default;
        if (items.IsEmpty)
        {
            return [];
        }
        var sums = new Sums(items);
        var active = new List<Node> { new(-1, 0, 0, 1, 0, 0, null) };
        var best = new Node?[4];
        Node? rescue = null;
        for (var i = 0; i < items.Length; i++)
        {
            var item = items[i];
            // A break is legal at glue right after a box, and at a penalty that is not forbidden.
            var legal = item.Kind switch
            {
                ParagraphItemKind.Glue => i > 0 && items[i - 1].Kind == ParagraphItemKind.Box,
                ParagraphItemKind.Penalty => item.Cost < ParagraphItem.Forbidden,
                _ => false,
            };
            if (!legal)
            {
                continue;
            }
            var forced = item.Kind == ParagraphItemKind.Penalty && item.Cost <= ParagraphItem.Forced;
            Array.Clear(best);
            for (var a = 0; a < active.Count; a++)
            {
                var from = active[a];
                var measure = widths[Math.Min(from.Line, widths.Length - 1)];
                var ratio = Ratio(sums, items, from.Start, i, measure);
                if (ratio < -1 || forced)
                {
                    // The line is already too full, or the break is forced: nothing can follow
                    // this node past here. It is kept aside in case no line fits at all.
                    active.RemoveAt(a--);
                    if (ratio < -1 && (rescue is null || from.Demerits < rescue.Demerits || from.Position > rescue.Position))
                    {
                        rescue = from;
                    }
                    if (!forced || ratio < -1)
                    {
                        continue;
                    }
                }
                if (ratio > options.Tolerance && !forced)
                {
                    continue;
                }
                var fitness = Fitness(ratio);
                var demerits = from.Demerits + Demerits(item, items, from, ratio, options, capped: true)
                    + (Math.Abs(fitness - from.Fitness) > 1 ? options.FitnessDemerits : 0);
                if (best[fitness] is not { } known || demerits < known.Demerits)
                {
                    best[fitness] = new Node(i, NextStart(items, i), from.Line + 1, fitness, demerits, ratio, from);
                }
            }
            var added = false;
            foreach (var node in best)
            {
                if (node is not null)
                {
                    active.Add(node);
                    added = true;
                }
            }
            if (!added && active.Count == 0 && rescue is not null)
            {
                // No way of breaking fits: the overfull line from the last node left is taken,
                // and breaking goes on after it.
                var ratio = Ratio(sums, items, rescue.Start, i, widths[Math.Min(rescue.Line, widths.Length - 1)]);
                active.Add(new Node(i, NextStart(items, i), rescue.Line + 1, Fitness(ratio),
                    rescue.Demerits + Demerits(item, items, rescue, Math.Max(ratio, -1), options, capped: false), ratio, rescue));
                rescue = null;
            }
        }
        // The chosen breaking ends at the last break taken with the least demerits.
        Node? last = null;
        foreach (var node in active)
        {
            if (node.Position >= 0 && (last is null || node.Position > last.Position
                || (node.Position == last.Position && node.Demerits < last.Demerits)))
            {
                last = node;
            }
        }
        var lines = new List<ParagraphLine>();
        for (var node = last; node is { Previous: { } previous }; node = previous)
        {
            lines.Add(new ParagraphLine(previous.Start, node.Position, node.Ratio));
        }
        lines.Reverse();
        return [.. lines];
    }

    /// <summary>
    /// The adjustment ratio of the line from <paramref name="start"/> to the break at
    /// <paramref name="end"/>: how much of its stretch (positive) or shrink (negative) it uses
    /// to fill <paramref name="measure"/>.
    /// </summary>
    private static double Ratio(Sums sums, ReadOnlySpan<ParagraphItem> items, int start, int end, double measure)
    {
        var width = sums.Width[end] - sums.Width[start];
        // A penalty break adds its own width, such as a hyphen, to the line it ends.
        if (items[end].Kind == ParagraphItemKind.Penalty)
        {
            width += items[end].Width;
        }
        if (width < measure)
        {
            if (sums.Fills[end] - sums.Fills[start] > 0)
            {
                return 0;
            }
            var stretch = sums.Stretch[end] - sums.Stretch[start];
            return stretch > 0 ? (measure - width) / stretch : double.PositiveInfinity;
        }
        if (width > measure)
        {
            var shrink = sums.Shrink[end] - sums.Shrink[start];
            return shrink > 0 ? (measure - width) / shrink : double.NegativeInfinity;
        }
        return 0;
    }

    /// <summary>Where the line after a break begins: glue and penalties after it are dropped, up to the next box.</summary>
    private static int NextStart(ReadOnlySpan<ParagraphItem> items, int position)
    {
        var k = position + 1;
        while (k < items.Length && items[k].Kind != ParagraphItemKind.Box
               && !(items[k].Kind == ParagraphItemKind.Penalty && items[k].Cost <= ParagraphItem.Forced))
        {
            k++;
        }
        return k;
    }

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
