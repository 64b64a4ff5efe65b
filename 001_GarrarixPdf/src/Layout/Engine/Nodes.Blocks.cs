using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>A vertical stack. <c>MinHeight</c> reserves a fixed height inside the column —
/// exact when the whole stack stays on one page, a floor when it splits or fits no one column.</summary>
internal sealed class BoxNode(
    IReadOnlyList<Node> children, StyleRequest style, string name) : Node
{
    public IReadOnlyList<Node> Children { get; } = children;

    /// <summary>
    /// Settable, unlike Children, so the style can be swapped after the node is built.
    /// </summary>
    public StyleRequest Style { get; set; } = style;

    /// <summary>The split preference — <c>None</c> is the default.</summary>
    public BoxSplit Split { get; init; }

    /// <summary>Whether the box asked to split <c>ManyPages</c> but keeps together (NonAllocatable).</summary>
    public bool IsKeepTogether { get; init; }

    /// <summary>A floor for the stack's height — the column stays at least this tall.</summary>
    public double MinHeight { get; set; }

    /// <summary>
    /// Describe reports this caller-given name, not the node type.
    /// </summary>
    private readonly string name = name;

    public override string Describe() => name;
}

/// <summary>Indents its children horizontally (block-quote).</summary>
internal sealed class IndentNode(
    double left, IReadOnlyList<Node> children) : Node
{
    /// <summary>
    /// Used only when RelativeLeft is null. Unlike the resolved relative indent, it is not clamped
    /// at zero.
    /// </summary>
    public double Left { get; } = left;

    /// <summary>The fraction-capable indent — resolved against the column width (#310).</summary>
    public Length? RelativeLeft { get; init; }

    /// <summary>The absolute indent this resolves to in a column of this width (#310).</summary>
    public double LeftIn(double width, double fontSize) => RelativeLeft is { } relative
        ? Math.Max(0, relative.ToPoints(width, fontSize))
        : Left;

    public IReadOnlyList<Node> Children { get; } = children;

    public override string Describe() => "Indent";
}

/// <summary>A paragraph.</summary>
internal sealed class ElementNode(IElement element, string name) : Node
{
    public IElement Element { get; } = element;

    private readonly string name = name;
    public override string Describe() => name;
}

/// <summary>A forced page break.</summary>
internal sealed class PageBreakNode(string? master, BreakTo to = BreakTo.Next, bool suppressMasterContent = false) : Node
{
    public string? Master { get; } = master;

    public BreakTo To { get; } = to;
    public bool SuppressMasterContent { get; } = suppressMasterContent;
    /// <summary>
    /// Whether the break forces a new section — a section with no name. Document page
    /// break (#134); a styled column/region break (#92).
    /// </summary>
    public bool NewSection { get; init; }

    /// <summary>
    /// The default target Next and a null master are left out, e.g. Master "A" with To Next gives
    /// "PageBreak(master: 'A')", and no master with Next gives plain "PageBreak".
    /// </summary>
    public override string Describe() =>
        Master is null && To == BreakTo.Next ? "PageBreak"
        : Master is not null && To == BreakTo.Next ? $"PageBreak(master: '{Master}')"
        : Master is null ? $"PageBreak(to: {To})" : $"PageBreak(to: {To}, master: '{Master}')";
}

/// <summary>Force a blank page, optionally with a different master.</summary>
internal sealed class BlankPageNode(string? master, bool suppressMasterContent) : Node
{
    public string? Master { get; } = master;
    public bool SuppressMasterContent { get; } = suppressMasterContent;

    /// <summary>
    /// A null master gives plain "BlankPage".
    /// </summary>
    public override string Describe() =>
        Master is null ? "BlankPage" : $"BlankPage(master: '{Master}')";
}

/// <summary>
/// Content derived from the final, paginated document — a table of contents. Resolved
/// by a fixpoint: the builder re-lays out until the page numbers it references settle.
/// </summary>
internal sealed class DynamicNode(
    Action<IContent, PageInfo, LayoutFonts> build) : Node
{
    /// <summary>Content that does not need the layout fonts.</summary>
    public DynamicNode(Action<IContent, PageInfo> build) : this((c, page, _) => build(c, page))
    { }

    /// <summary>
    /// The two-argument constructor wraps its callback and drops the fonts argument, so both forms
    /// are called the same way.
    /// </summary>
    public Action<IContent, PageInfo, LayoutFonts> Build { get; } = build;

    public override string Describe() => "Dynamic";
}

/// <summary>Places children at an arbitrary x — a label at a rule.</summary>
internal sealed class PlaceNode(Placement placement, IReadOnlyList<Node> children, string name = "Place") : Node
{
    /// <summary>
    /// Settable, so the placement can be changed after construction.
    /// </summary>
    public Placement Placement { get; set; } = placement;
    public IReadOnlyList<Node> Children { get; } = children;

    /// <summary>How a flow around <c>Content</c> wraps the band (#93).</summary>
    public FlowWrap Wrap { get; set; }

    /// <summary>
    /// Paint behind already-laid content instead of over it — a letterhead plate this
    /// page's runs already crossed (#309).
    /// </summary>
    public bool Behind { get; set; }

    /// <summary>Whether a flow around a band must begin BELOW the band's frames (#93).</summary>
    public bool AfterFrames { get; init; }

    private readonly string name = name;
    public override string Describe() => name;
}

/// <summary>A keep-together block that paints a background/padding behind its content.</summary>
internal sealed class ContainerNode : Node
{
    /// <summary>
    /// The relative lengths are init-only and not taken here. A node built with only these
    /// arguments keeps its point values, and Resolve returns it unchanged.
    /// </summary>
    public ContainerNode(
        IReadOnlyList<Node> children, PdfBrush? background, Insets padding, double radius,
        double opacity, double spaceBefore, double spaceAfter)
    {
        Children = children;
        Background = background;
        Padding = padding;
        Radius = radius;
        Opacity = opacity;
        SpaceBefore = spaceBefore;
        SpaceAfter = spaceAfter;
    }

    public IReadOnlyList<Node> Children { get; }

    public PdfBrush? Background { get; }

    public Insets Padding { get; }

    public double Radius { get; }

    public double Opacity { get; }

    public double SpaceBefore { get; }

    public double SpaceAfter { get; }

    // -------------------- relative lengths (#267) --------------------

    /// <summary>The fraction-capable padding — resolved against the container width (#267).</summary>
    public Length? RelativePadding { get; init; }

    /// <summary>The fraction-capable space before/after, resolved the same way (#267).</summary>
    public Length? RelativeSpaceBefore { get; init; }
    /// <summary>
    /// Each relative space resolves through RelativeLengths.Points, so a negative result becomes 0.
    /// </summary>
    public Length? RelativeSpaceAfter { get; init; }

    /// <summary>
    /// This container with its fraction-capable lengths resolved against the width it stacks
    /// in (#267) — padding and the around-space are percentages of THAT width, so a fixed
    /// container must resolve them twice: once at the content column, once at its own width.
    /// A node with no relative lengths returns itself.
    /// </summary>
    public ContainerNode Resolve(double width, double fontSize) =>
        RelativePadding is null && RelativeSpaceBefore is null && RelativeSpaceAfter is null
            ? this
            : new ContainerNode(
                Children, Background,
                RelativePadding is { } padding
                    ? Insets.All(Math.Max(0, padding.ToPoints(width, fontSize))) : Padding,
                Radius, Opacity,
                RelativeLengths.Points(RelativeSpaceBefore, SpaceBefore, width, fontSize),
                RelativeLengths.Points(RelativeSpaceAfter, SpaceAfter, width, fontSize));

    public override string Describe() => "Container";
}

/// <summary>A length's absolute points in a column of the given width (#267, #310).</summary>
internal static class RelativeLengths
{
    /// <summary>
    /// Only a resolved relative length is clamped at zero; a null one returns the point value as
    /// given. E.g. a relative that works out to -3 gives 0, but no relative with points -3 gives
    /// -3.
    /// </summary>
    public static double Points(Length? relative, double points, double width, double fontSize) =>
        relative is { } r ? Math.Max(0, r.ToPoints(width, fontSize)) : points;
}

/// <summary>Columns with balanceable groups and per-column footnotes.</summary>
internal sealed class ColumnsNode(
    int count, double gap, bool balance, PdfColor? rule, double ruleWidth,
    IReadOnlyList<Node> children) : Node
{
    /// <summary>
    /// Describe prints this count, e.g. "Columns(3)".
    /// </summary>
    public int Count { get; } = count;

    public double Gap { get; } = gap;

    /// <summary>The fraction-capable gap — resolved against the container width (#310).</summary>
    public Length? RelativeGap { get; init; }

    /// <summary>The absolute gap this resolves to in a region of this width (#310).</summary>
    public double GapIn(double width, double fontSize) => RelativeGap is { } relative
        ? Math.Max(0, relative.ToPoints(width, fontSize))
        : Gap;

    public bool Balance { get; } = balance;

    /// <summary>The RGB rule between adjacent columns, or <c>null</c> for none.</summary>
    public PdfColor? Rule { get; } = rule;

    /// <summary>The rule's stroke width, in points.</summary>
    public double RuleWidth { get; } = ruleWidth;

    /// <summary>
    /// Settable and starts at the default style; it applies only where Rule is set.
    /// </summary>
    public BorderStyle RuleStyle { get; set; }

    /// <summary>
    /// <c>Stretch</c> the row to the page's content height, spreading extra space as equal
    /// leading WITHIN the running lines — only where the row sits at that height's foot,
    /// since a short row trailing content would otherwise open a hole above the next block (#348).
    /// </summary>
    public bool VerticalJustify { get; init; }

    public IReadOnlyList<Node> Children { get; } = children;

    public override string Describe() => $"Columns({Count})";
}

/// <summary>Exits the enclosing column set and continues after it at full width (#309).</summary>
internal sealed class SpanColumnsNode(IReadOnlyList<Node> children) : Node
{
    public IReadOnlyList<Node> Children { get; } = children;

    public override string Describe() => "SpanColumns";
}

/// <summary>A float to one side, body wrapping around it (#93).</summary>
internal sealed class FloatNode(
    Side side, double width, double gap, FloatShape shape, IReadOnlyList<Node> children) : Node
{
    public Side Side { get; } = side;

    public double Width { get; } = width;

    public double Gap { get; } = gap;

    /// <summary>The fraction-capable gap — resolved against the container width (#310).</summary>
    public Length? RelativeGap { get; init; }

    /// <summary>
    /// Same rule as ColumnsNode.GapIn: the relative gap, clamped at zero, wins over Gap when
    /// present.
    /// </summary>
    public double GapIn(double width, double fontSize) => RelativeLengths.Points(RelativeGap, Gap, width, fontSize);

    /// <summary>How the body wraps around the float's own shape (#313).</summary>
    public FloatShape Shape { get; } = shape;

    /// <summary>
    /// The float's outline samples (y-fractions, width-fraction), for the profile-wrap
    /// shapes — none for <c>FloatShape.Square</c>.
    /// </summary>
    public IReadOnlyList<(double Y, double Px)>? Outline { get; init; }

    public IReadOnlyList<Node> Children { get; } = children;

    public override string Describe() => $"Float({Side})";
}

/// <summary>A drawn vector shape, with content fitted inside its own outline (#321/#324).</summary>
internal sealed class ShapeNode(
    ShapeKind kind, double width, double height, IReadOnlyList<Node> children) : Node
{
    /// <summary>The speech-bubble tail the callout draws by default (#324).</summary>
    public static readonly (double Fraction, double Reach) DefaultTail = (0.2, 1.3);

    public ShapeKind Kind { get; } = kind;

    public double Width { get; } = width;

    public double Height { get; } = height;

    public IReadOnlyList<Node> Children { get; } = children;

    public PdfColor? Fill { get; init; }

    public PdfColor? Stroke { get; init; }

    /// <summary>
    /// Defaults to 1 point, where BoxStyle falls back to 0.5.
    /// </summary>
    public double StrokeWidth { get; init; } = 1;

    /// <summary>
    /// Point padding, replaced by the resolved RelativePadding in Resolve when one is set.
    /// </summary>
    public double Padding { get; init; }

    /// <summary>The fraction-capable padding — resolved against the column width (#310).</summary>
    public Length? RelativePadding { get; init; }

    /// <summary>The outline samples (y-fractions, width-fraction) for the profile shapes.</summary>
    public IReadOnlyList<(double Y, double Px)> Outline { get; init; } = [];

    /// <summary>The callout's tail — along, and how far out its spine starts (#324).</summary>
    public (double Fraction, double Reach) Tail { get; init; } = DefaultTail;

    /// <summary>The vector drawing a Freeform fills and strokes (#321).</summary>
    public PdfPath? Path { get; init; }

    /// <summary>Ink contours (normalised) a carved shape's lines run around.</summary>
    public IReadOnlyList<(double X, double Y)[]>? Contours { get; init; }

    /// <summary>
    /// This node with its fraction padding resolved in a column of this width (#310) — a
    /// node with no fraction returns itself.
    /// </summary>
    public ShapeNode Resolve(double width, double fontSize) => RelativePadding is null
        ? this
        : new(Kind, Width, Height, Children)
        {
            Fill = Fill, Stroke = Stroke, StrokeWidth = StrokeWidth,
            Padding = RelativeLengths.Points(RelativePadding, Padding, width, fontSize),
            Outline = Outline, Tail = Tail, Path = Path, Contours = Contours,
        };

    /// <summary>
    /// Reports only the kind, e.g. "Shape(Freeform)".
    /// </summary>
    public override string Describe() => $"Shape({Kind})";
}

/// <summary>A text backdrop — a solid bar or highlighter the lines sit over (#324).</summary>
internal sealed class BackdropNode(TextBackdrop kind, IReadOnlyList<Node> children) : Node
{
    public TextBackdrop Kind { get; } = kind;

    public IReadOnlyList<Node> Children { get; } = children;

    public PdfColor? Color { get; init; }

    /// <summary>
    /// Defaults to 0.7, kept as is when Resolve rebuilds the node.
    /// </summary>
    public double Opacity { get; init; } = 0.7;

    /// <summary>
    /// Defaults to 6 points; Resolve replaces it only when RelativePadding is set.
    /// </summary>
    public double Padding { get; init; } = 6;

    /// <summary>The fraction-capable padding — resolved against the column width (#310).</summary>
    public Length? RelativePadding { get; init; }

    /// <summary>
    /// This node with its fraction padding resolved in a column of this width (#310) — a
    /// node with no fraction returns itself.
    /// </summary>
    public BackdropNode Resolve(double width, double fontSize) => RelativePadding is null
        ? this
        : new(Kind, Children)
        {
            Color = Color, Opacity = Opacity,
            Padding = RelativeLengths.Points(RelativePadding, Padding, width, fontSize),
        };

    public override string Describe() => $"Backdrop({Kind})";
}

/// <summary>Pages for the footnotes the walk deferred — one page (#56) or one per section (#141).</summary>
internal sealed class EndnotesNode(string title, int level) : Node
{
    public string Title { get; } = title;

    /// <summary>The section level — <c>0</c> renders down the ordinary title chain (#141).</summary>
    public int Level { get; } = level;

    public override string Describe() => "Endnotes";
}

/// <summary>Rotate content by a fixed angle within a reserved box (#60, #92).</summary>
internal sealed class RotateNode(
    double degrees, double? width, IReadOnlyList<Node> children) : Node
{
    public double Degrees { get; } = degrees;
    /// <summary>
    /// Null when no width is given for the reserved box.
    /// </summary>
    public double? Width { get; } = width;
    public IReadOnlyList<Node> Children { get; } = children;

    /// <summary>
    /// Up to two decimals with trailing zeros dropped, e.g. 90 gives "Rotate(90)" and 22.5 gives
    /// "Rotate(22.5)".
    /// </summary>
    public override string Describe() => $"Rotate({Degrees:0.##})";
}

/// <summary>
/// A block that renders the first alternative whose total height fits the current page (#98).
/// </summary>
internal sealed class FirstFitNode(
    double height, IReadOnlyList<IReadOnlyList<Node>> choices, VerticalAlign align) : Node
{
    public double Height { get; } = height;
    /// <summary>
    /// Tried in list order, so the first alternative is the preferred one.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<Node>> Choices { get; } = choices;
    public VerticalAlign Align { get; } = align;

    /// <summary>
    /// Shows the number of alternatives, e.g. three choices give "FirstFit(3)".
    /// </summary>
    public override string Describe() => $"FirstFit({Choices.Count})";
}

/// <summary>A dropped initial, indent-wrapped alongside its cap (#187).</summary>
internal sealed class DropCapNode(
    string cap, IReadOnlyList<TextSpan> rest, StyleRequest style, int lines,
    StyleRequest capStyle)
    : Node
{
    public string Cap { get; } = cap;

    /// <summary>
    /// This keeps its own SpaceBefore. Only Paragraph gets a copy with SpaceBefore set to 0, so the
    /// remainder adds no space of its own.
    /// </summary>
    public StyleRequest Style { get; } = style;

    /// <summary>The remainder of the opening paragraph, indent-wrapped around the cap.</summary>
    public TextNode Paragraph { get; } =
        new(rest, style with { Direct = style.Direct with { SpaceBefore = 0 } }, "Text");

    /// <summary>
    /// The number of lines the cap drops through.
    /// </summary>
    public int Lines { get; } = lines;

    public StyleRequest CapStyle { get; } = capStyle;

    /// <summary>
    /// The cap and every span's text are joined before excerpting, e.g. cap "T" with spans "he" and
    /// " end" excerpts "The end".
    /// </summary>
    public override string Describe() => $"DropCap(\"{Excerpt(Cap + string.Concat(Paragraph.Spans.Select(s => s.Text)))}\")";
}

/// <summary>What a document's first page carried, re-laid out on every later one (#113).</summary>
internal sealed class OnThisPageNode(IReadOnlyList<LayerItem> items) : Node
{
    /// <summary>
    /// Kept as given; this node holds no copy of its own.
    /// </summary>
    public IReadOnlyList<LayerItem> Items { get; } = items;

    /// <summary>The text a folio output prints on the first page instead (#277).</summary>
    public string? FirstPageOnly { get; init; }

    public override string Describe() => "OnThisPage";
}
