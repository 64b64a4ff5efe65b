namespace Garrarix.Pdf.Text;

/// <summary>An item of the Knuth and Plass line-breaking problem: a box of content, a glue that may stretch or shrink, or a penalty for breaking.</summary>
public readonly record struct ParagraphItem : IEquatable<ParagraphItem>
{
    /// <summary>The cost that forbids a break, and that a break may not afford either.</summary>
    public const double Forbidden = 10000d;

    /// <summary>The cost that forces a break, so that only a break here may end a line.</summary>
    public const double Forced = -10000d;

    private readonly ParagraphItemKind _kind;

    private readonly double _width;
    private readonly double _stretch;
    private readonly double _shrink;
    private readonly double _cost;
    private readonly bool _flagged;

    /// <summary>
    /// Items come only from Box, Glue and Penalty, which check their values; a box has no stretch,
    /// shrink or cost, and only a penalty is ever flagged.
    /// </summary>
    private ParagraphItem(ParagraphItemKind kind, double width, double stretch, double shrink, double cost, bool flagged)
    {
        _kind = kind;
        _width = width;
        _stretch = stretch;
        _shrink = shrink;
        _cost = cost;
        _flagged = flagged;
    }

    /// <summary>What this item is.</summary>
    public ParagraphItemKind Kind => _kind;

    /// <summary>The width of a box, or of a penalty that is taken when its break is taken.</summary>
    public double Width => _width;

    /// <summary>How much a glue may be stretched past its width.</summary>
    public double Stretch => _stretch;

    /// <summary>How much a glue may be shrunk below its width.</summary>
    public double Shrink => _shrink;

    /// <summary>
    /// The cost of a penalty. At least <see cref="Forbidden"/> forbids the break and at most <see cref="Forced"/>
    /// forces it.
    /// </summary>
    public double Cost => _cost;

    /// <summary>Whether a break here is the first of two over a hyphen, and so taxes a second in a row.</summary>
    public bool Flagged => _flagged;

    /// <summary>A box of the given width.</summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="width"/> is not finite.</exception>
    public static ParagraphItem Box(double width) => new(ParagraphItemKind.Box, Finite(width, nameof(width)), 0, 0, 0, false);

    /// <summary>
    /// A glue of the given width, which may stretch by <paramref name="stretch"/> or shrink by
    /// <paramref name="shrink"/> when a line is made of its box.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="stretch"/> or <paramref name="shrink"/> is negative, or the width is not finite.</exception>
    public static ParagraphItem Glue(double width, double stretch, double shrink)
    {
        // Written as a negated test so NaN is rejected as well as a negative. Infinite stretch is
        // allowed, and End relies on it for its last glue.
        if (!(stretch >= 0)) throw new ArgumentOutOfRangeException(nameof(stretch), stretch, "Stretch is zero or more.");
        // Shrink must be finite as well, because a glue cannot be shrunk by an unbounded amount.
        if (!(shrink >= 0) || double.IsInfinity(shrink)) throw new ArgumentOutOfRangeException(nameof(shrink), shrink, "Shrink is a finite number, zero or more.");
        return new ParagraphItem(ParagraphItemKind.Glue, Finite(width, nameof(width)), stretch, shrink, 0, false);
    }

    /// <summary>
    /// A point where a line may be broken, of the given width, and of the given cost if the break is taken. A cost of
    /// <see cref="Forbidden"/> or more forbids it, one of <see cref="Forced"/> or less forces it.
    /// </summary>
    /// <remarks>
    /// <paramref name="flagged"/> marks the break that falls inside a word over a hyphen, which taxes a line that
    /// breaks over a hyphen after one that broke over one already.
    /// </remarks>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="width"/> is not finite, or <paramref name="cost"/> is <see cref="double.NaN"/>.</exception>
    public static ParagraphItem Penalty(double width, double cost, bool flagged = false)
        => new(ParagraphItemKind.Penalty, Finite(width, nameof(width)), 0, 0, cost is double.NaN ? throw new ArgumentOutOfRangeException(nameof(cost)) : cost, flagged);

    /// <summary>The items that end a paragraph: a glue that stretches unboundedly, and the forced break it leads into.</summary>
    public static IReadOnlyList<ParagraphItem> End { get; } =
    [
        Glue(0, double.PositiveInfinity, 0),
        Penalty(0, Forced),
    ];

    /// <summary>
    /// Every width passes through here, so NaN and infinities never reach the sums of a line's
    /// width.
    /// </summary>
    private static double Finite(double value, string name)
        => double.IsFinite(value) ? value : throw new ArgumentOutOfRangeException(name, value, "The value must be finite.");
}
