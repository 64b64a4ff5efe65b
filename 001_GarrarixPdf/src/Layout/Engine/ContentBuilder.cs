/*
 * Records a document's flow as an ordered list of layout nodes, and runs each nested content
 * callback through Build so its nodes become that node's children. Most IContent and IPageBuilder
 * members are explicit interface forwards to a private Add… method. That method checks its
 * arguments at once, so a bad value throws on the caller's declaration line, and then appends one
 * node; notices and steps append several. Modifier calls such as Id, Alt, Link, Opacity, Padding,
 * Margins and KeepWithNext add nothing and change the node added just before them, so they must
 * directly follow it. Point lengths are stored as numbers, while em and percent lengths go into
 * separate Relative properties to be resolved at layout. Page settings such as size, margins,
 * frames, panels and print marks go into properties and not into the node list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>
/// Records the nodes that <c>Document.Content</c> and the page topics
/// describe. The nodes are measured and drawn later, once the fonts and the
/// page size are known; the builder itself does not compute anything.
/// </summary>
internal sealed class ContentBuilder : IPageBuilder, IContent
{
    /// <summary>Point size a paragraph starts with.</summary>
    internal const double DefaultFontSize = 10;

    /// <summary>Line height as a fraction of the font size.</summary>
    internal const double DefaultLineHeight = 1.25;

    /// <summary>Default gap between a float's box and the text beside it.</summary>
    internal const double FloatGap = 8;

    /// <summary>Default space between a shape's area and the wrapped content.</summary>
    internal const double ShapePadding = 4;

    /// <summary>Default space between a text box and its background.</summary>
    internal const double BackdropPadding = 6;

    /// <summary>Default print-shop frames: a thin hairline offset from the trim box.</summary>
    internal static readonly double DefaultFoldMargin = Units.Mm(6);

    /// <summary>Default gap to the legal-technical frame on every panel.</summary>
    internal const double FrameGap = 12;

    /// <summary>Sample cap for converting a path's curves into a wrap outline.</summary>
    internal const int MaxOutlinePoints = 256;

    /// <summary>Most verbs (move, line, curve or close) a path shape accepts.</summary>
    internal const int MaxPathSegments = 4096;

    /// <summary>Most choices a <see cref="IContent.FirstFit"/> block takes.</summary>
    internal const int MaxFitChoices = 256;

    /// <summary>Most columns <see cref="IPageBuilder.Columns(int, double, Action{IContent}, bool, PdfColor?, double, bool)"/> takes.</summary>
    internal const int MaxColumns = 12;

    /// <summary>Default space between two columns.</summary>
    internal const double DefaultColumnGap = 12;

    /// <summary>
    /// The recorded list, exposed read-only. Build returns this same list, so a child builder's
    /// nodes become the children of the node that wraps them and never appear in the parent's list.
    /// </summary>
    public IReadOnlyList<Node> Nodes => _nodes;

    /// <summary>The nodes, in the order they were declared.</summary>
    private readonly List<Node> _nodes = new();

    /// <summary>The most recent node, or null when none has been recorded yet.</summary>
    internal Node? LastNode => _nodes.Count == 0 ? null : _nodes[^1];

    /// <summary>The language the text at the end of this tree is in; inherits.</summary>
    internal void LangOfLast(string lang)
    {
        // Only a text node takes the language. After any other kind of node, or with no nodes at
        // all, the call does nothing and raises no error. The two record `with` copies keep every
        // other style property as it was.
        if (LastNode is TextNode text)
            text.Style = text.Style with { Direct = text.Style.Direct with { Lang = lang } };
    }

    /// <summary>The first-line indent of the paragraph at the end of this tree; inherits.</summary>
    internal void TextIndentOfLast(Length? indent, bool? first)
    {
        // Returns silently when the last node is not text, like LangOfLast.
        if (LastNode is not TextNode text) return;
        StyleProps p = text.Style.Direct;
        // A point indent is stored as a number and clears any relative indent, and an em or
        // percent indent does the reverse, so at most one of the two is set. IndentFirst becomes
        // true only when first is exactly true; a length with a null first resets it to false.
        if (indent is { } l)
            p = l.Unit == LengthUnit.Points
                ? p with { TextIndent = Finite(l.Value, "indent"), RelativeTextIndent = null, IndentFirst = first == true }
                : p with { RelativeTextIndent = l.Check("indent"), TextIndent = null, IndentFirst = first == true };
        else if (first is { } f)
            p = p with { IndentFirst = f };
        // Without a length, a non-null first only changes IndentFirst. With both arguments null, p
        // is unchanged and the same style is written back.
        text.Style = text.Style with { Direct = p };
    }

    /// <summary>The highlight under the text at the end of this tree; inherits.</summary>
    internal void HighlightOfLast(PdfColor color)
    {
        // Puts the highlight colour on the last text node's direct style; any other last node is
        // left alone.
        if (LastNode is TextNode text)
            text.Style = text.Style with { Direct = text.Style.Direct with { Highlight = color } };
    }

    /// <summary>Drops the nodes recorded from this position on, for a failed KeepTogether.</summary>
    internal void TrimTo(int count)
    {
        // Cuts the tail so the list is count nodes long again; a count at or above the current
        // length changes nothing. For example, with five nodes TrimTo(3) removes the last two.
        if (count < _nodes.Count) _nodes.RemoveRange(count, _nodes.Count - count);
    }

    /// <summary>
    /// Declares the document's flow from a <c>Document.Content</c> callback:
    /// <c>doc.Content(f => { f.Text(…); f.Table(t => …); })</c>. The nodes the
    /// builder records, in order. Page sizing and margins are declared beside
    /// the body with <c>doc.Page(p => …)</c>.
    /// </summary>
    public static IReadOnlyList<Node> Build(Action<IContent> content)
    {
        // A null callback throws here, before a builder is made.
        ArgumentNullException.ThrowIfNull(content);
        // A fresh builder per call, so nested content gets its own node list. Only that list is
        // returned; page settings made on this builder are not.
        ContentBuilder builder = new();
        // Runs the caller's declarations at once, so any argument check inside them throws out of
        // Build.
        content(builder);
        return builder.Nodes;
    }

    /// <summary>Writes running text, from one style to a whole book chapter.</summary>
    private ContentBuilder AddText(
        IReadOnlyList<TextSpan> spans, Length? size, Align? align, bool? bold, bool? italic,
        PdfColor? color, double? lineHeight, Length? spaceBefore, Length? spaceAfter, string? cls,
        int? maxLines = null, TextShrink? shrink = null)
    {
        // Each length is split by unit. A point length lands in the absolute property after its
        // check, and any other unit lands in the Relative one, so only one of each pair is ever
        // set. For example, size 12 pt gives Size 12 with no RelativeSize, while a 1.5 em size
        // gives RelativeSize 1.5 em with no Size. A null argument leaves both halves unset in the
        // direct style.
        StyleProps text = new()
        {
            Size = size is { Unit: LengthUnit.Points } s ? Positive(s.Value, "size") : null,
            RelativeSize = size is { Unit: not LengthUnit.Points } r ? PositiveLength(r, "size") : null,
            Align = align is { } a ? CheckAlign(a) : null,
            Bold = bold,
            Italic = italic,
            Color = color,
            LineHeight = lineHeight is { } lh ? Positive(lh, "lineHeight") : null,
            SpaceBefore = Absolute(spaceBefore, "spaceBefore"),
            SpaceAfter = Absolute(spaceAfter, "spaceAfter"),
            RelativeSpaceBefore = Relative(spaceBefore, "spaceBefore"),
            RelativeSpaceAfter = Relative(spaceAfter, "spaceAfter")
        };
        // The style request has no tag, so the paragraph is styled only by its checked classes and
        // these direct properties; the node's label is "Text".
        _nodes.Add(new TextNode(spans, new StyleRequest(null, StyleSheet.CheckClasses(cls, nameof(cls)), text), "Text")
        {
            // A cap below one throws, and null leaves the paragraph without a line cap. Shrink is
            // stored as given.
            MaxLines = CheckMaxLines(maxLines),
            Shrink = shrink
        });
        return this;
    }

    /// <summary>A paragraph that shrinks to fit, starting from a fixed size.</summary>
    internal ContentBuilder AddShrunkText(
        string text, double size, TextShrink shrink, Align? align, bool bold, PdfColor? color, int? maxLines) =>
        AddText(
            Plain(text),
            size,
            align,
            bold,
            null,
            color,
            null,
            null,
            null,
            null,
            maxLines,
            shrink);

    /// <summary>Throws for a line cap below one; null means no cap.</summary>
    internal static int? CheckMaxLines(int? maxLines)
    {
        // Zero and negative caps throw; the exception carries the rejected value.
        if (maxLines is { } n && n < 1)
            throw new ArgumentOutOfRangeException(nameof(maxLines), maxLines,
                "A paragraph takes at least one line.");
        return maxLines;
    }

    /// <summary>A plain paragraph with a fixed family, size and line height, for measuring.</summary>
    internal ContentBuilder AddMeasuredText(
        string text, FontFamily family, double size, double lineHeight, bool underline,
        string? chain = null)
    {
        // Pins every property the sheet could otherwise supply: no classes, left alignment,
        // regular weight, no strike, no hyphenation and no spacing. The block therefore depends
        // only on the family, chain, size, line height and underline given. Size and line height
        // must be positive and finite.
        StyleProps paragraph = new()
        {
            Family = family,
            Chain = chain,
            Size = Positive(size, nameof(size)),
            LineHeight = Positive(lineHeight, nameof(lineHeight)),
            Bold = false,
            Italic = false,
            Underline = underline,
            Strike = false,
            Align = Align.Left,
            Hyphenate = false,
            SpaceBefore = 0,
            SpaceAfter = 0
        };
        // No tag and no classes, so only the pinned direct properties style this node.
        _nodes.Add(new TextNode(Plain(text), new StyleRequest(null, null, paragraph), "Text"));
        return this;
    }

    /// <summary>Numbers itself, collects its text for a contents list, and can carry its own metadata.</summary>
    private ContentBuilder AddHeading(
        int level, IReadOnlyList<TextSpan> spans, Align? align, PdfColor? color, string? cls,
        bool numbered = true, bool toc = true, string? tocTitle = null)
    {
        // Levels outside 1 to 6 throw. This matches the h1 to h6 tags built below.
        if (level is < 1 or > 6)
            throw new ArgumentOutOfRangeException(nameof(level), level, "A heading level is between 1 and 6.");
        // Only the alignment and colour are direct. Everything else comes from the heading tag and
        // any classes.
        StyleProps direct = new()
        {
            Align = align is { } a ? CheckAlign(a) : null,
            Color = color
        };
        // The invariant culture keeps the tag independent of the thread's culture: level 3 gives
        // "h3".
        string tag = "h" + level.ToString(CultureInfo.InvariantCulture);
        _nodes.Add(new TextNode(
            spans,
            new StyleRequest(tag, StyleSheet.CheckClasses(cls, nameof(cls)), direct),
            "Heading")
        {
            // A blank or whitespace tocTitle is stored as null. Numbered and InToc come straight
            // from the flags.
            HeadingLevel = level,
            Numbered = numbered,
            InToc = toc,
            TocTitle = string.IsNullOrWhiteSpace(tocTitle) ? null : tocTitle
        });
        return this;
    }

    /// <summary>
    /// Captions share one fixed tag, "caption", and carry their kind on the node. The list flag is
    /// stored as InToc, and a blank listTitle becomes null, as with headings.
    /// </summary>
    private ContentBuilder AddCaption(
        CaptionKind kind, string text, Align? align, string? cls,
        bool list, string? listTitle)
    {
        // The result is discarded; the call is there only to throw for a kind outside the enum's
        // declared members.
        _ = Defined(kind, nameof(kind));
        StyleProps direct = new()
        {
            Align = align is { } a ? CheckAlign(a) : null
        };
        _nodes.Add(new TextNode(
            Plain(text),
            new StyleRequest("caption", StyleSheet.CheckClasses(cls, nameof(cls)), direct),
            "Caption")
        {
            Caption = kind,
            InToc = list,
            TocTitle = string.IsNullOrWhiteSpace(listTitle) ? null : listTitle
        });
        return this;
    }

    /// <summary>
    /// Contents lists, caption lists and indexes all become the same node type; the TocSpec's kind
    /// tells them apart.
    /// </summary>
    private ContentBuilder AddToc(TocSpec spec)
    {
        _nodes.Add(new TocNode(spec));
        return this;
    }

    /// <summary>Wraps a plain string as one span.</summary>
    private static IReadOnlyList<TextSpan> Plain(string text)
    {
        // Null text throws. An empty string still gives one span.
        ArgumentNullException.ThrowIfNull(text);
        // A one-element list; the four nulls leave the span's other fields unset.
        return [new TextSpan(text, null, null, null, null)];
    }

    /// <summary>
    /// A point indent must be finite and zero or more. The children are built at once from the
    /// callback.
    /// </summary>
    private ContentBuilder AddIndent(double left, Action<IContent> content)
    {
        double indent = NonNegative(left, nameof(left));
        _nodes.Add(new IndentNode(indent, Build(content)));
        return this;
    }

    /// <summary>Indented by font size (<c>Ems(2)</c>) or by page widths (<c>Percent(5)</c>).</summary>
    private ContentBuilder AddIndent(Length left, Action<IContent> content)
    {
        // Points go to the numeric overload above. A relative indent records 0 points plus
        // RelativeLeft for layout, so Ems(2) gives an IndentNode of 0 with RelativeLeft 2 em.
        if (left.Unit == LengthUnit.Points) return AddIndent(left.Value, content);
        Length indent = left.Check(nameof(left));
        _nodes.Add(new IndentNode(0, Build(content)) { RelativeLeft = indent });
        return this;
    }

    /// <summary>
    /// Unlike Box, a container takes a brush background and an opacity, and it sets its fields on
    /// the node directly instead of through a style request.
    /// </summary>
    private ContentBuilder AddContainer(
        Action<IContent> content, PdfBrush background, Length padding,
        double radius, double opacity, Length? spaceBefore, Length? spaceAfter)
    {
        // The background has no default; null throws.
        ArgumentNullException.ThrowIfNull(background);
        // Written as a negated range test so that NaN fails too, since NaN >= 0 is false.
        if (!(opacity >= 0 && opacity <= 1))
            throw new ArgumentOutOfRangeException(nameof(opacity), opacity, "The opacity is between 0 and 1.");
        // A point padding becomes uniform insets, and point spaces become numbers. A missing or
        // relative length gives 0 here and sets the Relative property below instead, so padding 1
        // em gives zero insets and RelativePadding 1 em.
        _nodes.Add(new ContainerNode(
            Build(content), background,
            Insets.All(Absolute(padding, nameof(padding)) ?? 0),
            NonNegative(radius, nameof(radius)), opacity,
            Absolute(spaceBefore, nameof(spaceBefore)) ?? 0,
            Absolute(spaceAfter, nameof(spaceAfter)) ?? 0)
        {
            RelativePadding = Relative(padding, nameof(padding)),
            RelativeSpaceBefore = Relative(spaceBefore, nameof(spaceBefore)),
            RelativeSpaceAfter = Relative(spaceAfter, nameof(spaceAfter))
        });
        return this;
    }

    /// <summary>
    /// A vertical gap in points; it takes no relative lengths.
    /// </summary>
    private ContentBuilder AddSpace(double height)
    {
        // Zero is allowed; negative, NaN and infinite heights throw.
        _nodes.Add(new SpaceNode(NonNegative(height, nameof(height))));
        return this;
    }

    /// <summary>Boxes its content, optionally with padding, fill, stroke and a corner radius.</summary>
    private ContentBuilder AddBox(
        Action<IContent> content, Length? padding, PdfColor? fill, PdfColor? stroke,
        double? strokeWidth, double? radius, Length? spaceBefore, Length? spaceAfter, string? cls,
        BoxSplit split)
    {
        // An undefined split value, such as one cast from a number with no member, throws before
        // anything is built.
        if (!Enum.IsDefined(split))
            throw new ArgumentOutOfRangeException(nameof(split), split, "Unknown box split.");
        // Stroke width and radius may be zero but not negative or infinite, and null leaves them
        // to the classes.
        StyleProps direct = new()
        {
            // A padding length in points stays a fixed value; an em or
            // percent one resolves per box in the measure.
            Padding = Absolute(padding, nameof(padding)),
            RelativePadding = Relative(padding, nameof(padding)),
            Fill = fill,
            Stroke = stroke,
            StrokeWidth = strokeWidth is { } w ? NonNegative(w, nameof(strokeWidth)) : null,
            Radius = radius is { } r ? NonNegative(r, nameof(radius)) : null,
            SpaceBefore = Absolute(spaceBefore, nameof(spaceBefore)),
            SpaceAfter = Absolute(spaceAfter, nameof(spaceAfter)),
            RelativeSpaceBefore = Relative(spaceBefore, nameof(spaceBefore)),
            RelativeSpaceAfter = Relative(spaceAfter, nameof(spaceAfter))
        };
        // The content is built in its own builder, so its nodes live inside the box node and not
        // in this list.
        _nodes.Add(new BoxNode(
            Build(content), new StyleRequest(null, StyleSheet.CheckClasses(cls, nameof(cls)), direct), "Box")
        {
            Split = split
        });
        return this;
    }

    private ContentBuilder AddKeepTogether(Action<IContent> content)
    {
        // A KeepTogether is an unstyled BoxNode with IsKeepTogether set. MinHeight and Padding use
        // that flag to refuse it, and PaddingSides skips it.
        _nodes.Add(new BoxNode(Build(content), StyleRequest.None, "KeepTogether") { IsKeepTogether = true });
        return this;
    }

    /// <summary>
    /// A table whose cells hold any content, headers kept on every page a
    /// table that flows across, an automatic or fixed column width each.
    /// </summary>
    private ContentBuilder AddTable(Action<ITable> table, Length? spaceBefore, Length? spaceAfter)
    {
        // The callback fills the builder; only its finished Spec is kept.
        ArgumentNullException.ThrowIfNull(table);
        TableBuilder builder = new();
        table(builder);
        return AddTableSpec(builder.Spec, spaceBefore, spaceAfter, "Table");
    }

    /// <summary>A typed overload: the builder's <c>Column&lt;T&gt;</c> reads from each row.</summary>
    private ContentBuilder AddTable<T>(
        IEnumerable<T> rows, Action<ITable<T>> table, Length? spaceBefore, Length? spaceAfter)
    {
        // Both the rows and the callback are required, and each row is handed to the typed
        // builder.
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(table);
        TableBuilder<T> builder = new(rows);
        table(builder);
        return AddTableSpec(builder.Spec, spaceBefore, spaceAfter, "Table");
    }

    /// <summary>An async row source; a builder with pending rows is registered to have them read.</summary>
    private ContentBuilder AddTable<T>(
        IAsyncEnumerable<T> rows, Action<ITable<T>> table, Length? spaceBefore, Length? spaceAfter)
    {
        // Same checks as the synchronous overload.
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(table);
        TableBuilder<T> builder = new(rows);
        table(builder);
        // Rows still to be read from the async source are handed to AsyncRows. The table spec is
        // recorded now either way.
        if (builder.HasPending) AsyncRows.Register(builder);
        return AddTableSpec(builder.Spec, spaceBefore, spaceAfter, "Table");
    }

    /// <summary>A grid without the empty-cell line when the content is this builder; any other content gets a plain grid.</summary>
    internal static void ColumnsGrid(
        IContent content, string columns, Action<IGrid> cells, Length columnGap = default, Length rowGap = default)
    {
        // Only this builder can turn off the empty-cell line. Any other IContent gets the public
        // Grid call with that call's own default.
        if (content is ContentBuilder builder)
            builder.AddGrid(columns, cells, columnGap, rowGap, emptyCellLine: false);
        else
            content.Grid(columns, cells, columnGap, rowGap);
    }

    /// <summary>Lays content out in grid tracks, without table rules or cell padding.</summary>
    private ContentBuilder AddGrid(
        string columns, Action<IGrid> cells, Length columnGap, Length rowGap,
        bool emptyCellLine = true)
    {
        // Both the track string and the callback must be non-null.
        ArgumentNullException.ThrowIfNull(columns);
        ArgumentNullException.ThrowIfNull(cells);
        GridBuilder builder = new();
        // The tracks are parsed before the cells callback runs, so a bad columns string throws
        // without running it. Point gaps become numbers and relative gaps are kept aside, just as
        // with spacing on text.
        TableSpec spec = new()
        {
            // Parsed at declaration to fail fast.
            Tracks = Tracks.Parse(columns, nameof(columns)),
            // The same lengths Text's spaces take: points, ems or a page
            // percentage.
            GapX = Absolute(columnGap, nameof(columnGap)) ?? 0,
            GapY = Absolute(rowGap, nameof(rowGap)) ?? 0,
            RelativeGapX = Relative(columnGap, nameof(columnGap)),
            RelativeGapY = Relative(rowGap, nameof(rowGap)),
            // No rules around cells: a grid is a layout, not a table.
            Lines = TableLines.None,
            PaddingX = 0,
            PaddingY = 0,
            GridCells = builder.Cells,
            EmptyCellLine = emptyCellLine
        };
        // Justify, alignment, minimum height, box filling and classes are read only after the
        // callback, because the callback sets them on the builder.
        cells(builder);
        spec.Justify = builder.Justify;
        spec.Align = builder.Align;
        spec.MinHeight = builder.MinHeight;
        spec.FillsBox = builder.FillsBox;
        spec.Classes = builder.Classes;
        // No spacing arguments are passed, so a grid always gets 0 space before and after it.
        return AddTableSpec(spec, null, null, "Grid");
    }

    /// <summary>
    /// Shared by tables and grids. The name labels the node, either "Table" or "Grid".
    /// </summary>
    private ContentBuilder AddTableSpec(TableSpec spec, Length? spaceBefore, Length? spaceAfter, string name)
    {
        // Points stay fixed; em and percent lengths resolve when laid out.
        spec.SpaceBefore = Absolute(spaceBefore, nameof(spaceBefore)) ?? 0;
        // A relative space gives 0 here, and its length goes to the Relative property on the next
        // lines.
        spec.SpaceAfter = Absolute(spaceAfter, nameof(spaceAfter)) ?? 0;
        spec.RelativeSpaceBefore = Relative(spaceBefore, nameof(spaceBefore));
        spec.RelativeSpaceAfter = Relative(spaceAfter, nameof(spaceAfter));
        // The spec object itself goes into the node, after the spacing fields are written onto it.
        _nodes.Add(new TableNode(spec, name));
        return this;
    }

    /// <summary>Vector artwork drawn within a height reserved in the flow.</summary>
    private ContentBuilder AddCanvas(double height, Action<PdfCanvas, Size> draw)
    {
        // The draw callback is required. It is stored here and called later.
        ArgumentNullException.ThrowIfNull(draw);
        // The element reserves the given height, zero or more, in the flow. The draw callback
        // receives a canvas and a Size.
        _nodes.Add(new ElementNode(new CanvasElement(NonNegative(height, nameof(height)), draw), "Canvas"));
        return this;
    }

    private ContentBuilder AddElement(IElement element)
    {
        // Null throws before the element's type is read for the label.
        ArgumentNullException.ThrowIfNull(element);
        // The node is labelled with the element's runtime class name, so an element of a class
        // named Badge is labelled "Badge".
        _nodes.Add(new ElementNode(element, element.GetType().Name));
        return this;
    }

    /// <summary>The Place node just added, when it is anchored outside the body.</summary>
    internal PlaceNode LastPlace(string method)
    {
        // Accepts only a PlaceNode as the very last node, and only one whose placement is not in
        // the body. An empty list, any other node kind, or an in-body placement all throw.
        if (_nodes.Count <= 0
            || _nodes[^1] is not PlaceNode node
            || node.Placement is not { InBody: false })
        {
            // The message names the calling method, so the error points at the call that came too
            // late.
            throw new InvalidOperationException(method + " sets how the content placed just before it with "
                + "Place(anchor, …) or Place((x, y), …) sits in the flow. Call it right after such a Place.");
        }
        // Returns the node itself, so the caller can change it in place.
        return node;
    }

    /// <summary>Adds an element under a given name.</summary>
    internal ContentBuilder AddNamedElement(IElement element, string name)
    {
        // Unlike AddElement, the label comes from the caller and not from the element's type.
        _nodes.Add(new ElementNode(element, name));
        return this;
    }

    private ContentBuilder AddBlock(IBlock block)
    {
        // A null block throws before its Build is called.
        ArgumentNullException.ThrowIfNull(block);
        // The block writes into this builder, so it may add any number of nodes at this level
        // instead of one wrapped node.
        block.Build(this);
        return this;
    }

    internal ContentBuilder AddPlace(Placement placement, Action<IContent> content)
    {
        // AfterFrames records whether any page frame was declared on this builder before this
        // Place. A frame declared later does not change it, so the order of Frame and Place calls
        // matters.
        _nodes.Add(new PlaceNode(placement, Build(content), "Place")
        {
            AfterFrames = PageFrames.Count > 0
        });
        return this;
    }

    /// <summary>Newspaper columns, optionally balanced and ruled.</summary>
    private ContentBuilder AddColumns(
        int count, double gap, Action<IContent> content, bool balance,
        PdfColor? rule, double ruleWidth, bool verticalJustify)
    {
        // From 1 to MaxColumns (12) columns. Gap and rule width must be finite and zero or more.
        ArgumentOutOfRangeException.ThrowIfLessThan(count, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(count, MaxColumns);
        _nodes.Add(new ColumnsNode(count, NonNegative(gap, nameof(gap)), balance, rule,
            NonNegative(ruleWidth, nameof(ruleWidth)), Build(content))
        {
            // VerticalJustify is set after construction, since the constructor does not take it.
            VerticalJustify = verticalJustify
        });
        return this;
    }

    /// <summary>A gap in points goes to the overload above; an em or percent gap resolves at layout.</summary>
    private ContentBuilder AddColumns(
        int count, Length gap, Action<IContent> content, bool balance,
        PdfColor? rule, double ruleWidth, bool verticalJustify)
    {
        // A point gap uses the numeric overload. Otherwise the node stores gap 0 and keeps the
        // length in RelativeGap, so a 1 em gap gives gap 0 with RelativeGap 1 em.
        if (gap.Unit == LengthUnit.Points)
            return AddColumns(count, gap.Value, content, balance, rule, ruleWidth, verticalJustify);
        // The count is checked again here because this path never reaches the other overload.
        ArgumentOutOfRangeException.ThrowIfLessThan(count, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(count, MaxColumns);
        // The relative gap is checked before any node is built.
        Length relative = gap.Check(nameof(gap));
        _nodes.Add(new ColumnsNode(count, 0, balance, rule, NonNegative(ruleWidth, nameof(ruleWidth)),
            Build(content))
        {
            VerticalJustify = verticalJustify,
            RelativeGap = relative
        });
        return this;
    }

    /// <summary>Points, checked to be zero or more; null when the length is missing or relative.</summary>
    internal static double? Absolute(Length? length, string name) =>
        length is { Unit: LengthUnit.Points } l ? NonNegative(l.Value, name) : null;

    /// <summary>An em or percent length, checked; null when there is none to say.</summary>
    internal static Length? Relative(Length? length, string name) =>
        length is { Unit: not LengthUnit.Points } l ? l.Check(name) : null;

    /// <summary>
    /// Content that spans all columns; its nodes are built in their own list.
    /// </summary>
    private ContentBuilder AddSpanColumns(Action<IContent> content)
    {
        _nodes.Add(new SpanColumnsNode(Build(content)));
        return this;
    }

    /// <summary>A float beside the text, rectangular or of another shape.</summary>
    private ContentBuilder AddFloat(Side side, double width, Action<IContent> content, Length? gap, FloatShape shape)
    {
        // A polygon needs corners, and this overload has no parameter for them, so it is refused
        // with a pointer to the outline overload.
        if (shape == FloatShape.Polygon)
            throw new ArgumentException(
                "A polygon float needs its corners: use the overload with outline:, such as "
                + "f.Float(Side.Left, 60.Mm(), [(0, 0), (1, 1), (0, 1)], fl => ...).",
                nameof(shape));
        // The width must be positive. A missing gap takes FloatGap (8 pt), a point gap keeps its
        // value, and a relative gap gives 0 here with the length kept in RelativeGap. Side and
        // shape must be declared members.
        _nodes.Add(new FloatNode(Defined(side, nameof(side)), Positive(width, nameof(width)),
            Points(gap, nameof(gap), FloatGap), Defined(shape, nameof(shape)), Build(content))
        {
            RelativeGap = Relative(gap, nameof(gap))
        });
        return this;
    }

    /// <summary>A polygon float, its corners given as fractions of the box.</summary>
    private ContentBuilder AddFloat(
        Side side, double width, IReadOnlyList<(double X, double Y)> outline, Action<IContent> content,
        Length? gap)
    {
        (double X, double Y)[] corners = CheckOutline(outline, nameof(outline));
        // The shape is fixed to Polygon, and the checked copy of the outline made by CheckOutline
        // is stored.
        _nodes.Add(new FloatNode(Defined(side, nameof(side)), Positive(width, nameof(width)),
            Points(gap, nameof(gap), FloatGap), FloatShape.Polygon, Build(content))
        {
            Outline = corners,
            RelativeGap = Relative(gap, nameof(gap))
        });
        return this;
    }

    /// <summary>Resolves an optional <see cref="Length"/> in points, with a named default when there is none.</summary>
    private static double Points(Length? length, string name, double fallback) =>
        length is null ? fallback : Absolute(length, name) ?? 0;

    /// <summary>At least three and at most <see cref="MaxOutlinePoints"/> corners, each within the box.</summary>
    internal static (double X, double Y)[] CheckOutline(IReadOnlyList<(double X, double Y)> outline, string name)
    {
        // Null throws an ArgumentNullException under the caller's parameter name.
        ArgumentNullException.ThrowIfNull(outline, name);
        // Fewer than three corners cannot enclose an area.
        if (outline.Count < 3)
            throw new ArgumentException("A polygon outline has at least three corners.", name);
        // More than MaxOutlinePoints (256) corners throws.
        if (outline.Count > MaxOutlinePoints)
            throw new ArgumentException($"A polygon outline has at most {MaxOutlinePoints} corners.", name);
        (double X, double Y)[] corners = outline.ToArray();
        // Each corner is a fraction of the box: both coordinates finite and within 0 to 1. So
        // (0.5, 1) passes, while (1.2, 0) and (NaN, 0) throw.
        foreach ((double x, double y) in corners)
        {
            if (!double.IsFinite(x) || !double.IsFinite(y) || x < 0 || x > 1 || y < 0 || y > 1)
                throw new ArgumentException(
                    $"The corners of a polygon outline are fractions of the box, from 0 to 1; ({x}, {y}) is not.",
                    name);
        }
        // Returns the array copy, so later changes to the caller's list do not reach the node.
        return corners;
    }

    /// <summary>
    /// Built-in shape kinds. Path shapes take the PdfPath overload below.
    /// </summary>
    private ContentBuilder AddShape(
        ShapeKind kind, double width, double height, Action<IContent> content, PdfColor? fill, PdfColor? stroke,
        double strokeWidth, Length? padding, IReadOnlyList<(double X, double Y)>? outline,
        (double Side, double Along)? tail)
    {
        // The kind must be a declared member before it is compared.
        _ = Defined(kind, nameof(kind));
        // Path has no outline in this overload, so it throws and points to the PdfPath overload.
        if (kind == ShapeKind.Path) throw new ArgumentException(
            "A path shape needs its outline: use the overload that takes a PdfPath, such as "
            + "c.Shape(cloud, 80.Mm(), 50.Mm(), s => ...).",
            nameof(kind));
        (double X, double Y)[]? corners = kind == ShapeKind.Polygon
            ? CheckOutline(outline!, nameof(outline)) : null;
        (double Side, double Along) trail = tail ?? ShapeNode.DefaultTail;
        // Only a polygon checks and stores an outline; for other kinds the outline argument is
        // ignored and Outline stays null. A polygon with a null outline throws from CheckOutline.
        // A missing tail takes ShapeNode.DefaultTail, and both tail numbers must be finite. Width
        // and height must lie in (0, 14400].
        _nodes.Add(new ShapeNode(kind, Extent(width, nameof(width)), Extent(height, nameof(height)), Build(content))
        {
            // A missing padding takes ShapePadding (4 pt), and a relative one gives 0 plus
            // RelativePadding.
            Fill = fill,
            Stroke = stroke,
            StrokeWidth = NonNegative(strokeWidth, nameof(strokeWidth)),
            Padding = Points(padding, nameof(padding), ShapePadding),
            RelativePadding = Relative(padding, nameof(padding)),
            Outline = corners,
            Tail = (Finite(trail.Side, nameof(tail)), Finite(trail.Along, nameof(tail)))
        });
        return this;
    }

    /// <summary>
    /// Wraps the content in an arbitrary path, scaled to the width and height given.
    /// </summary>
    private ContentBuilder AddShape(PdfPath path, double width, double height, Action<IContent> content,
        PdfColor? fill, PdfColor? stroke, double strokeWidth, Length? padding)
    {
        // The path is required before its verbs are counted.
        ArgumentNullException.ThrowIfNull(path);
        // More than 4096 verbs throws before any contour work is done.
        if (path.Verbs.Length > MaxPathSegments) throw new ArgumentException(
            $"The path of a shape has at most {MaxPathSegments} segments; this one has {path.Verbs.Length}.",
            nameof(path));
        // The contours are computed here, so a path with no area fails on the caller's line. They
        // are then stored with the node.
        List<(double X, double Y)[]> contours = Outlines.Contours(path);
        // No contours means an empty path or one whose bounds are a line or a point.
        if (contours.Count == 0) throw new ArgumentException(
            "The path of a shape needs an area: it is empty, or its bounds are a line or a point.",
            nameof(path));
        // Stored as kind Path with both the path and its contours. There is no polygon outline and
        // no tail.
        _nodes.Add(new ShapeNode(ShapeKind.Path, Extent(width, nameof(width)), Extent(height, nameof(height)),
            Build(content))
        {
            Fill = fill,
            Stroke = stroke,
            StrokeWidth = NonNegative(strokeWidth, nameof(strokeWidth)),
            Padding = Points(padding, nameof(padding), ShapePadding),
            RelativePadding = Relative(padding, nameof(padding)),
            Path = path,
            Contours = contours
        });
        return this;
    }

    /// <summary>
    /// A background behind a block of text, of a declared kind.
    /// </summary>
    private ContentBuilder AddBackdrop(
        Action<IContent> content, TextBackdrop kind, PdfColor? color, double opacity, Length? padding)
    {
        // The content is required here, before the kind and opacity are checked.
        ArgumentNullException.ThrowIfNull(content);
        _ = Defined(kind, nameof(kind));
        // The negated range test also rejects NaN opacity.
        if (!(opacity >= 0 && opacity <= 1))
            throw new ArgumentOutOfRangeException(
                nameof(opacity), opacity, "The opacity is between 0 and 1.");
        // A missing padding takes BackdropPadding (6 pt), and a relative one gives 0 plus
        // RelativePadding. The colour may be null.
        _nodes.Add(new BackdropNode(kind, Build(content))
        {
            Color = color,
            Opacity = opacity,
            Padding = Points(padding, nameof(padding), BackdropPadding),
            RelativePadding = Relative(padding, nameof(padding))
        });
        return this;
    }

    /// <summary>
    /// The level must be declared. The signal word and symbol are optional.
    /// </summary>
    private ContentBuilder AddNotice(
        NoticeLevel level, Action<IContent> content, string? signalWord, Action<IContent>? symbol)
    {
        ArgumentNullException.ThrowIfNull(content);
        _ = Defined(level, nameof(level));
        // EditorialBlocks.Notice returns the nodes, and each is appended at this level in order,
        // so a notice can add more than one node.
        foreach (Node node in EditorialBlocks.Notice(level, content, signalWord, symbol))
            _nodes.Add(node);
        return this;
    }

    /// <summary>
    /// The start number and picture width are handed to a StepsBuilder before the callback runs.
    /// </summary>
    private ContentBuilder AddSteps(Action<ISteps> steps, int start, double? pictureWidth)
    {
        ArgumentNullException.ThrowIfNull(steps);
        // The start may be 0 but not negative.
        ArgumentOutOfRangeException.ThrowIfNegative(start);
        // A given picture width must be positive and finite; null is passed on as null.
        var builder = new StepsBuilder(start, pictureWidth is { } pw ? Positive(pw, nameof(pictureWidth)) : null);
        steps(builder);
        // The steps builder's nodes are appended in order at this level, not wrapped in one node.
        _nodes.AddRange(builder.Nodes);
        return this;
    }

    /// <summary>
    /// An endnotes block with an optional title and a heading level.
    /// </summary>
    private ContentBuilder AddEndnotes(string? title, int level)
    {
        // Level 1 to 6, as with headings. A blank title is stored as null.
        ArgumentOutOfRangeException.ThrowIfLessThan(level, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(level, 6);
        _nodes.Add(new EndnotesNode(string.IsNullOrWhiteSpace(title) ? null : title, level));
        return this;
    }

    /// <summary>The frame offset from the trim box, defaulting to <see cref="DefaultFoldMargin"/>.</summary>
    internal static FoldSpec CheckFold(FoldKind kind, double? margin, bool guides) =>
        new(Defined(kind, nameof(kind)), margin is { } m ? NonNegative(m, nameof(margin)) : DefaultFoldMargin, guides);

    /// <summary>Records the choices; none may hold content the document structure reads.</summary>
    private ContentBuilder AddFirstFit(double height, IReadOnlyList<Action<IContent>> choices, VerticalAlign align)
    {
        // Null choices throw before the other checks.
        ArgumentNullException.ThrowIfNull(choices);
        // Height must be positive and finite; the alignment must be a declared member.
        height = Positive(height, nameof(height));
        align = Defined(align, nameof(align));
        // Zero choices, or more than MaxFitChoices (256), throw.
        if (choices.Count is > MaxFitChoices or 0) throw new ArgumentOutOfRangeException(
            nameof(choices), choices.Count,
            $"FirstFit takes from 1 to {MaxFitChoices} choices.");
        // Every choice is built and scanned before anything is appended, so a rejected choice
        // leaves this builder unchanged.
        var nodes = new List<IReadOnlyList<Node>>(choices.Count);
        foreach (Action<IContent> choice in choices)
        {
            IReadOnlyList<Node> built = Build(choice);
            // Scans the built nodes for content that the document structure reads; any such
            // content rejects the whole call.
            StructureContent found = StructureCheck.Find(built);
            if (found != StructureContent.None)
                throw new ArgumentException(
                    "A choice of FirstFit holds " + StructureCheck.Describe(found)
                    + "; the document structure reads these before the layout picks a choice."
                    + " Add them outside FirstFit.",
                    nameof(choices));
            nodes.Add(built);
        }
        // One node holds the height, each choice's own node list in the given order, and the
        // alignment.
        _nodes.Add(new FirstFitNode(height, nodes, align));
        return this;
    }

    /// <summary>
    /// Degrees may be any finite value, and negative values are allowed. A given width must be
    /// positive.
    /// </summary>
    private ContentBuilder AddRotate(double degrees, Action<IContent> content, double? width)
    {
        _nodes.Add(new RotateNode(
            Finite(degrees, nameof(degrees)),
            width is { } w ? Positive(w, nameof(width)) : null,
            Build(content)));
        return this;
    }

    private ContentBuilder AddDropCap(string text, int lines, Align? align, string? cls, string? capCls)
    {
        // Null text throws first, then lines must be 2 to 10 inclusive.
        ArgumentNullException.ThrowIfNull(text);
        ArgumentOutOfRangeException.ThrowIfLessThan(lines, 2);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(lines, 10);
        // Checked up front: the shared measure turns bad input into internal
        // errors, and declaration-time arguments belong on the caller's line.
        if (text.Length == 0 || char.IsWhiteSpace(text[0]))
            throw new ArgumentException(
                "A drop cap paragraph starts with the letter that becomes the cap, not with white space.",
                nameof(text));
        // Whole first text element, not char 0: a surrogate pair is one letter
        // here too, and a split pair draws a "?" cap.
        string cap = text[..StringInfo.GetNextTextElementLength(text)];
        // The paragraph takes only the alignment and its classes. The cap gets the fixed
        // "drop-cap" tag, its own classes and no direct properties.
        StyleProps direct = new()
        {
            Align = align is { } a ? CheckAlign(a) : null
        };
        var paragraph = new StyleRequest(null, StyleSheet.CheckClasses(cls, nameof(cls)), direct);
        var capStyle = new StyleRequest("drop-cap", StyleSheet.CheckClasses(capCls, nameof(capCls)), StyleProps.None);
        // The text after the cap becomes the body span, so "Once upon" gives cap "O" and body "nce
        // upon". A one-letter text leaves an empty body span.
        _nodes.Add(new DropCapNode(cap, Plain(text[cap.Length..]), paragraph, lines, capStyle));
        return this;
    }

    /// <summary>Content built at layout time, with the layout's fonts at hand.</summary>
    internal ContentBuilder AddWithFonts(Action<IContent, LayoutFonts> content)
    {
        // The callback is required.
        ArgumentNullException.ThrowIfNull(content);
        // Wrapped as a DynamicNode whose callback ignores the PageInfo argument and passes the
        // fonts on.
        _nodes.Add(new DynamicNode((c, _, fonts) => content(c, fonts)));
        return this;
    }

    private ContentBuilder AddDynamic(Action<IContent, PageInfo> content)
    {
        // The callback is stored and run later, with the page's information.
        ArgumentNullException.ThrowIfNull(content);
        _nodes.Add(new DynamicNode(content));
        return this;
    }

    private ContentBuilder AddOnThisPage(Action<ILayer> layer)
    {
        // The layer is built now by LayerBuilder, and its items are stored in the node.
        _nodes.Add(new OnThisPageNode(LayerBuilder.Build(layer)));
        return this;
    }

    /// <summary>A layer for the first page only, labelled with what sets it.</summary>
    internal ContentBuilder AddOnFirstPage(Action<ILayer> layer, string what)
    {
        // FirstPageOnly holds the text naming what set the layer.
        _nodes.Add(new OnThisPageNode(LayerBuilder.Build(layer)) { FirstPageOnly = what });
        return this;
    }

    /// <summary>Names the element added just before it.</summary>
    private ContentBuilder Tag(ElementRef element)
    {
        // Names always attach to the node added just before, so an empty list throws.
        if (_nodes.Count == 0)
            throw new InvalidOperationException(
                "Id and Ref name the element added just before them; add an element first,"
                + " such as f.Table(…).Id(\"totals\").");
        // A relative node has no box of its own. Only a relative placement can be named, and its
        // name goes into its spec's Refs; any other relative spec throws.
        if (_nodes[^1] is RelativeNode pipe)
        {
            if (pipe.Spec is not RelativePlaceSpec place)
                throw new InvalidOperationException(
                    pipe.Describe() + " draws but has no box of its own, so it cannot be named."
                    + " Name the elements it refers to instead.");
            place.Refs.Add(element);
            return this;
        }
        (_nodes[^1].Refs ??= []).Add(element);
        // Otherwise the name is added to the last node's Refs, which is created on first use, so
        // one node can carry several names.
        return this;
    }

    /// <summary>
    /// A named reference built from the id; Tag attaches it to the last node.
    /// </summary>
    private ContentBuilder AddId(string id) => Tag(ElementRef.Named(id));

    private ContentBuilder AddAlt(string text)
    {
        // Null, empty or whitespace alt text throws.
        ArgumentException.ThrowIfNullOrWhiteSpace(text);
        Node node = LastBoxed(nameof(IContent.Alt));
        node.AltText = text;
        // Alt and Artifact exclude each other: Alt clears IsArtifact and Artifact clears AltText,
        // so whichever is called last wins.
        node.IsArtifact = false;
        return this;
    }

    private ContentBuilder AddLink(LinkSpec link)
    {
        // The modifier named in any error follows the link: no Uri means an element target,
        // reported as LinkTo.
        Node node = LastBoxed(link.Uri is null ? nameof(IContent.LinkTo) : nameof(IContent.Link));
        node.Hyperlink = link;
        // A linked node with no name yet gets an anonymous one built from its description. A node
        // already named keeps its names and gets no extra.
        if (node.Refs is not { Count: > 0 }) Tag(ElementRef.Anonymous(node.Describe()));
        return this;
    }

    /// <summary>An exact rectangle of the page, given top-left in page points.</summary>
    private ContentBuilder AddLinkArea(double x, double y, double width, double height, LinkSpec link)
    {
        // x and y must be finite and may be negative; width and height must be positive.
        var area = new Rect(
            Finite(x, nameof(x)), Finite(y, nameof(y)),
            Positive(width, nameof(width)), Positive(height, nameof(height)));

        // The area goes on the last boxed node, whose AreaLinks list is created on first use, so a
        // node may carry several areas.
        Node node = LastBoxed(nameof(IContent.LinkArea));
        (node.AreaLinks ??= []).Add(new AreaLink(area, link));
        // Same anonymous naming as AddLink, so an unnamed node gets one name even after several
        // areas.
        if (node.Refs is not { Count: > 0 }) Tag(ElementRef.Anonymous(node.Describe()));
        return this;
    }

    private ContentBuilder AddArtifact()
    {
        // The last node must have a box, as with Alt.
        Node node = LastBoxed(nameof(IContent.Artifact));
        // Marks the node as decoration and drops any alt text set before.
        node.IsArtifact = true;
        node.AltText = null;
        return this;
    }

    /// <summary>Names a connector, drawing or fragment element as a specific artifact type.</summary>
    private ContentBuilder AddArtifactType(LayerArtifact type)
    {
        // Applies only to a relative node. Its spec is marked with the type and with the layer its
        // spec holds at this moment.
        if (_nodes is { Count: > 0 } nodes && nodes[^1] is RelativeNode pipe)
        {
            pipe.Spec.Mark(type, pipe.Spec.Layer);
            return this;
        }
        // A boxed node throws and points to Artifact() without a type.
        if (_nodes is { Count: > 0 } owner && owner[^1] is not RelativeNode)
            throw new InvalidOperationException(
                owner[^1].Describe() + " has a box of its own, so it is part of the reading order or "
                + "plain decoration: an artifact type applies to a connector, a drawing or content "
                + "placed next to an element. Call Artifact() to mark the element as decoration.");
        // Reached only when the list is empty.
        throw new InvalidOperationException(
            "Artifact(type) applies to the connector, drawing or placement added just before it; "
            + "add one first, such as f.Connect(\"a\", \"b\").Artifact(LayerArtifact.Layout).");
    }

    /// <summary>Puts the element just added into a named optional content layer.</summary>
    private ContentBuilder AddLayer(string name)
    {
        // A null name throws before the last node is inspected.
        ArgumentNullException.ThrowIfNull(name);
        // A relative node has no box, so the checked layer name goes on its spec.
        if (_nodes is { Count: >= 1 } nodes && nodes[^1] is RelativeNode pipe)
        {
            pipe.Spec.Layer = ContentLayers.CheckName(name, nameof(name));
            return this;
        }
        // Any other last node must have a box; its Layer takes the checked name.
        LastBoxed(nameof(IContent.Layer)).Layer = ContentLayers.CheckName(name, nameof(name));
        return this;
    }

    /// <summary>The node just added, for the modifiers that need its box; a relative pipe never has one.</summary>
    private Node LastBoxed(string modifier)
    {
        // Modifiers need a prior element, and the message shows the chaining form.
        if (_nodes.Count == 0)
            throw new InvalidOperationException(
                modifier + " applies to the element added just before it; add an element first,"
                + " such as f.Box(…)." + modifier + "(…).");
        // Relative nodes draw without a box of their own, so box modifiers cannot apply to them.
        if (_nodes[^1] is RelativeNode pipe)
            throw new InvalidOperationException(
                pipe.Describe() + " draws but has no box of its own, so " + modifier
                + " cannot apply to it. Transform the content you place instead.");
        // Returns the node itself, so callers change it in place.
        return _nodes[^1];
    }

    private ContentBuilder AddTransform(string? css, double rotateX, double rotateY, double rotate, double perspective, string? origin, bool backfaceVisible)
    {
        // Create runs before LastBoxed, so any error it raises comes before the missing-element
        // one.
        TransformSpec spec = TransformSpec.Create(css, rotateX, rotateY, rotate, perspective, origin, backfaceVisible);
        LastBoxed(nameof(IContent.Transform)).Transform = spec;
        return this;
    }

    /// <summary>Fades the element and its content to <paramref name="opacity"/>, a 0-to-1 fraction.</summary>
    private ContentBuilder AddOpacity(double opacity)
    {
        // The negated range test also rejects NaN.
        if (!(opacity >= 0 && opacity <= 1))
            throw new ArgumentOutOfRangeException(
                nameof(opacity), opacity, "The opacity is between 0 and 1.");
        // The opacity covers the element and its content.
        LastBoxed(nameof(IContent.Opacity)).PaintOpacity = opacity;
        return this;
    }

    /// <summary>A floor on the box height, in points.</summary>
    private ContentBuilder AddMinHeight(double height)
    {
        // Rejects negative values, NaN (through the negated test) and positive infinity; zero is
        // allowed.
        if (!(height >= 0) || double.IsPositiveInfinity(height))
            throw new ArgumentOutOfRangeException(
                nameof(height), height, "The height is zero or more and finite.");
        // Only a real Box qualifies. A KeepTogether is also a BoxNode but is refused by its flag.
        if (LastBoxed(nameof(IContent.MinHeight)) is not BoxNode box || box.IsKeepTogether)
            throw new InvalidOperationException(
                nameof(IContent.MinHeight) + " applies to a box; the element before it is "
                + _nodes[^1].Describe() + ". Wrap the content in f.Box(…) first.");
        // The value is in points and is set directly on the node, not in its style.
        box.MinHeight = height;
        return this;
    }

    private ContentBuilder AddMargins(Length? left, Length? right)
    {
        // Both margins are checked before the last node is looked up, so a bad length throws even
        // when no element exists.
        Length? l = left?.Check(nameof(left), false);
        Length? r = right?.Check(nameof(right), false);
        // The node must have a box, and relative nodes are excluded.
        Node box = LastBoxed(nameof(IContent.Margins));
        // Spaces, breaks and appendix markers have no box to inset.
        if (box is SpaceNode or PageBreakNode or AppendixNode)
            throw new InvalidOperationException(
                box.Describe() + " has no box, so " + nameof(IContent.Margins)
                + " cannot apply to it. Set the margins on the block before it, or on a box around both.");
        // A side left null keeps the node's existing margin, so Margins(left: 1 em) followed by
        // Margins(right: 2 em) ends with both. With both null the node is unchanged.
        if (l is not null || r is not null)
            box.Margins = new BlockMargins(l ?? box.Margins?.Left, r ?? box.Margins?.Right);
        return this;
    }

    /// <summary>Sets the margins on the nodes added from <paramref name="from"/> on.</summary>
    internal void MarginsSince(int from, Length? left, Length? right)
    {
        // Returns with no change for a start outside the list or when neither side is given.
        if (from < 0 || from >= _nodes.Count || (left is null && right is null)) return;
        // More than one node: they share one set of margins.
        if (from < _nodes.Count - 1)
        {
            // Nodes from `from` to the end move into one IndentNode of 0 points, and the margins
            // below go on that wrapper. With five nodes and from 2, nodes 2 to 4 become one
            // wrapper and the list holds three nodes.
            List<Node> block = _nodes.GetRange(from, _nodes.Count - from);
            _nodes.RemoveRange(from, block.Count);
            _nodes.Add(new IndentNode(0, block));
        }
        // A single boxless node is skipped quietly here, where AddMargins would throw. A wrapper
        // made above is an IndentNode, so it is never skipped.
        if (_nodes[^1] is RelativeNode or SpaceNode or PageBreakNode or AppendixNode) return;
        // Applies to the last node, which is either the wrapper or the single original node.
        AddMargins(left, right);
    }

    private ContentBuilder AddColumnRuleStyle(BorderStyle style)
    {
        // An undefined style throws before the node is checked.
        if (!Enum.IsDefined(style))
            throw new ArgumentOutOfRangeException(nameof(style), style, "Not a defined border style.");
        // The last node must be a ColumnsNode; the message says "nothing" when the list is empty.
        if (_nodes is not { Count: > 0 } || _nodes[^1] is not ColumnsNode columns)
            throw new InvalidOperationException(
                nameof(IContent.ColumnRuleStyle) + " applies to columns; the element before it is "
                + (_nodes.Count == 0 ? "nothing" : _nodes[^1].Describe()) + ". Add f.Columns(…) first.");
        // Set on the existing node, after Columns has built it.
        columns.RuleStyle = style;
        return this;
    }

    private ContentBuilder AddPadding(
        Length top, Length right, Length bottom, Length left)
    {
        (Length t, Length r, Length b, Length l) = (
            top.Check(nameof(top)), right.Check(nameof(right)),
            bottom.Check(nameof(bottom)), left.Check(nameof(left)));
        // All four sides are checked first. The last node must be a Box, and a KeepTogether is
        // refused.
        if (LastBoxed(nameof(IContent.Padding)) is not BoxNode box || box.IsKeepTogether)
            throw new InvalidOperationException(
                nameof(IContent.Padding) + " applies to a box; the element before it is "
                + _nodes[^1].Describe() + ". Wrap the content in f.Box(…) first.");
        // The four sides replace the direct side paddings. The uniform Padding and RelativePadding
        // that Box set stay in the record as they were.
        box.Style = box.Style with
        {
            Direct = box.Style.Direct with
            {
                PaddingTop = t,
                PaddingRight = r,
                PaddingBottom = b,
                PaddingLeft = l
            }
        };
        return this;
    }

    /// <summary>Only the sides given change; the rest of each box keeps its own.</summary>
    internal void PaddingSides(Length? top, Length? right, Length? bottom, Length? left)
    {
        // `a ?? b ?? c ?? d` is null only when all four are null, so nothing given means no
        // change.
        if ((top ?? right ?? bottom ?? left) is null) return;
        // Unlike AddPadding, this returns quietly when the last node is not a plain box.
        if (_nodes is not { Count: > 0 } || _nodes[^1] is not BoxNode { IsKeepTogether: false } box)
            return;   // not a box, or a KeepTogether wrapper
        // Each side given is checked and replaces that side; a null side keeps the direct value
        // already on the box.
        StyleProps direct = box.Style.Direct;
        box.Style = box.Style with
        {
            Direct = direct with
            {
                PaddingTop = top is { } t ? t.Check(nameof(top)) : direct.PaddingTop,
                PaddingRight = right is { } r ? r.Check(nameof(right)) : direct.PaddingRight,
                PaddingBottom = bottom is { } b ? b.Check(nameof(bottom)) : direct.PaddingBottom,
                PaddingLeft = left is { } l ? l.Check(nameof(left)) : direct.PaddingLeft
            }
        };
    }

    private ContentBuilder AddKeepWithNext(bool keep)
    {
        // Only a paragraph, heading or caption (a TextNode) takes the flag. The message differs
        // for an empty list and for another node kind.
        if (LastNode is not TextNode text)
            throw new InvalidOperationException(
                LastNode is null
                    ? nameof(IContent.KeepWithNext) + " applies to the paragraph, heading or caption added before it;"
                      + " nothing was added yet."
                    : nameof(IContent.KeepWithNext) + " applies to a paragraph, heading or caption; the element before it is "
                      + LastNode.Describe() + ". Wrap other content in f.KeepTogether(…) with the block after it instead.");
        // Stored in the direct style; passing false clears an earlier true.
        text.Style = text.Style with { Direct = text.Style.Direct with { KeepWithNext = keep } };
        return this;
    }

    private ContentBuilder AddPerspective(double distance, string? origin, bool preserve3D)
    {
        // Create runs before the lookup, so its errors come first.
        SceneSpec spec = SceneSpec.Create(distance, origin, preserve3D);
        LastBoxed(nameof(IContent.Perspective)).Scene = spec;
        return this;
    }

    /// <summary>Names the element just added, and hands it back for positioning calls.</summary>
    private ContentBuilder AddRef(out ElementRef element)
    {
        // The anonymous name is built from the last node's description, or "element" when there is
        // none. Tag then throws for an empty list anyway.
        element = ElementRef.Anonymous(_nodes.Count > 0 ? _nodes[^1].Describe() : "element");
        return Tag(element);
    }

    /// <summary>Records a placement, connector or drawing relative to named elements.</summary>
    private ContentBuilder AddRelative(RelativeSpec spec)
    {
        // No checks here; the specs are checked by RelativePlace, Connector and Drawing.
        _nodes.Add(new RelativeNode(spec));
        return this;
    }

    /// <summary>Checked here so the caller's declaration line carries any failure, not a later internal one.</summary>
    internal static RelativePlaceSpec RelativePlace(
        ElementRef relativeTo, AnchorPoint anchor, (Length X, Length Y) offset, AnchorPoint origin,
        Action<IContent> content, Length? width, AnchorBox box, TargetFragment fragment, bool clampToPage, ZOrder zOrder,
        bool avoid = false)
    {
        // The target and the content are required.
        ArgumentNullException.ThrowIfNull(relativeTo);
        ArgumentNullException.ThrowIfNull(content);
        // The content is built at once. The offsets are checked, and a width must be a positive
        // length in any unit. The box, fragment and z-order must be declared members, and avoid
        // defaults to false.
        return new RelativePlaceSpec(
            relativeTo,
            anchor,
            offset.X.Check(nameof(offset), false),
            offset.Y.Check(nameof(offset), false),
            origin,
            Build(content),
            width is { } wa ? PositiveLength(wa, nameof(width)) : null,
            Defined(box, nameof(box)),
            Defined(fragment, nameof(fragment)),
            clampToPage, Defined(zOrder, nameof(zOrder)))
        {
            Avoid = avoid
        };
    }

    /// <summary>Both endpoints are stored as given.</summary>
    internal static ConnectSpec Connector(
        ElementRef from, ElementRef to, AnchorPoint? fromAnchor, AnchorPoint? toAnchor,
        PdfPen pen, ConnectorArrow arrow, ConnectorRouting routing, AnchorBox box, ZOrder zOrder,
        TargetFragment fragment = TargetFragment.First)
    {
        // Both endpoints are required.
        ArgumentNullException.ThrowIfNull(from);
        ArgumentNullException.ThrowIfNull(to);
        // The anchors may be null. The arrow, routing, box, z-order and fragment must be declared
        // members.
        return new ConnectSpec(from, to, fromAnchor, toAnchor, pen,
            Defined(arrow, nameof(arrow)), Defined(routing, nameof(routing)),
            Defined(box, nameof(box)), Defined(zOrder, nameof(zOrder)))
        {
            // Fragment is set after construction and defaults to First.
            Fragment = Defined(fragment, nameof(fragment))
        };
    }

    /// <summary>The draw callback and the named element are both stored as given.</summary>
    internal static DrawSpec Drawing(
        ElementRef after, Action<PdfCanvas, LayoutFragment> draw, TargetFragment fragment, ZOrder zOrder)
    {
        // Both the target and the callback are required.
        ArgumentNullException.ThrowIfNull(after);
        ArgumentNullException.ThrowIfNull(draw);
        // The fragment and z-order must be declared members.
        return new DrawSpec(after, draw, Defined(fragment, nameof(fragment)), Defined(zOrder, nameof(zOrder)));
    }

    /// <summary>One callback over several elements.</summary>
    internal static DrawManySpec Drawing(
        IReadOnlyList<ElementRef> after, Action<PdfCanvas, IReadOnlyList<LayoutFragment>> draw, ZOrder zOrder)
    {
        // The list and the callback are required.
        ArgumentNullException.ThrowIfNull(after);
        ArgumentNullException.ThrowIfNull(draw);
        // An empty list throws, because the callback needs at least one fragment.
        if (after.Count == 0)
            throw new ArgumentException("Name at least one element to draw after.", nameof(after));
        // Each entry is checked, and a null one throws under the name "after".
        foreach (ElementRef element in after) ArgumentNullException.ThrowIfNull(element, nameof(after));
        // A new collection of the names is stored, so later edits to the caller's list do not
        // reach the spec.
        return new DrawManySpec([.. after], draw, Defined(zOrder, nameof(zOrder)));
    }

    /// <summary>Throws for an enum value outside its declared members, and returns it otherwise.</summary>
    internal static T Defined<T>(T value, string name) where T : struct, Enum
    {
        // Fails for a value cast from a number with no member, such as (Side)99.
        if (!Enum.IsDefined(value))
            throw new ArgumentOutOfRangeException(name, value, "Unknown " + typeof(T).Name + " value.");
        // Returns the value unchanged, so calls can wrap arguments inline.
        return value;
    }

    /// <summary>
    /// Offsets and a width all in points give a fixed placement; any em or
    /// percent length records a relative placement instead, resolved at
    /// layout.
    /// </summary>
    internal static Placement AnchorAt(
        Anchor anchor, Length x, Length y, Length? width)
    {
        // One relative length is enough to make the whole placement relative. An x in points with
        // a y in percent still goes to RelativeAnchor.
        if (x.Unit != LengthUnit.Points || y.Unit != LengthUnit.Points || width is { Unit: not LengthUnit.Points })
            return RelativeAnchor(anchor, x, y, width);
        // Everything is in points, so the values are unwrapped for the numeric overload.
        return AnchorAt(
            anchor,
            x.Value,
            y.Value,
            width is { Unit: LengthUnit.Points } wa ? wa.Value : null);
    }

    /// <summary>A point-based position, or a relative one (<c>Percent</c>, <c>Ems</c>).</summary>
    internal static Placement PositionAt(Length x, Length y, Length? width)
    {
        // Same rule for body positions: any em or percent length makes the whole position
        // relative.
        if (x.Unit != LengthUnit.Points || y.Unit != LengthUnit.Points || width is { Unit: not LengthUnit.Points })
            return RelativePosition(x, y, width);
        // Everything is in points, so the numeric overload takes the values.
        return PositionAt(x.Value, y.Value, width is { Unit: LengthUnit.Points } wa ? wa.Value : null);
    }

    /// <summary>Offsets from a corner or edge, in absolute points.</summary>
    internal static Placement AnchorAt(
        Anchor anchor, double x, double y, double? width)
    {
        // The anchor is passed on unchanged.
        Anchor resolved = anchor;
        // Offsets must be finite and may be negative.
        double left = Finite(x, "offset");
        double top = Finite(y, "offset");
        // False: this placement is anchored outside the body, which LastPlace requires.
        bool inBody = false;
        // A given width must be positive and finite; null means no width.
        double? at = width is { } w ? Positive(w, nameof(width)) : null;

        return new Placement(
            resolved, left, top, inBody, at);
    }

    /// <summary>Records the unresolved lengths of a body position, resolved at layout.</summary>
    private static Placement RelativePosition(Length x, Length y, Length? width)
    {
        // Each length is checked and the result discarded; Lengths below keep the values as given.
        x.Check("at", false);
        y.Check("at", false);
        // A given width must be finite and positive, and its unit a declared member.
        if (width is { } w) CheckWidth(w);
        // The numeric offsets are 0, and the width slot is 0 when a width exists and null when
        // not. The real values resolve from Lengths at layout.
        return new Placement(default, 0, 0, IsPosition: true, width is null ? null : 0)
        {
            Lengths = (x, y, width)
        };
    }

    /// <summary>An anchored placement with em or percent lengths, resolved at layout.</summary>
    private static Placement RelativeAnchor(Anchor anchor, Length x, Length y, Length? width)
    {
        // Same checks as RelativePosition.
        x.Check("offset", false);
        y.Check("offset", false);
        if (width is { } w) CheckWidth(w);
        // The anchor is checked here.
        Anchor resolved = Defined(anchor, nameof(anchor));
        // Like RelativePosition, but anchored, with IsPosition false.
        return new Placement(resolved, 0, 0, IsPosition: false, width is null ? null : 0)
        {
            Lengths = (x, y, width)
        };
    }

    private static void CheckWidth(Length width)
    {
        // Checks the same things as PositiveLength but returns nothing. A zero, negative, NaN or
        // infinite value, or an undefined unit, throws.
        if (!double.IsFinite(width.Value) || width.Value <= 0 || !Enum.IsDefined(width.Unit))
            throw new ArgumentOutOfRangeException(
                nameof(width), width.Value, "The width must be a finite number greater than zero.");
    }

    /// <summary>From the top-left corner of the content area, overlaying the normal flow.</summary>
    internal static Placement PositionAt(double x, double y, double? width)
    {
        Anchor resolved = default;   // from the top-left corner
        // Offsets must be finite and may be negative.
        double left = Finite(x, "at");
        double top = Finite(y, "at");
        // True, unlike AnchorAt's false, so this placement is in the body.
        bool inBody = true;
        double? at = width is { } w ? Positive(w, nameof(width)) : null;

        return new Placement(
            resolved, left, top, inBody, at);
    }

    /// <summary>Running text, from a plain string or rich text.</summary>
    IContent IContent.Text(string text, Length? size, Align? align, bool? bold, bool? italic, PdfColor? color, double? lineHeight, Length? spaceBefore, Length? spaceAfter, string? cls, int? maxLines) =>
        AddText(Plain(text), size, align, bold, italic, color, lineHeight, spaceBefore, spaceAfter, cls, maxLines);
    /// <summary>
    /// Rich text passes its spans through unchanged; the string overload wraps its text with Plain.
    /// </summary>
    IContent IContent.Text(RichText text, Length? size, Align? align, bool? bold, bool? italic, PdfColor? color, double? lineHeight, Length? spaceBefore, Length? spaceAfter, string? cls, int? maxLines) =>
        AddText(text.Spans, size, align, bold, italic, color, lineHeight, spaceBefore, spaceAfter, cls, maxLines);
    /// <summary>
    /// String headings become one plain span.
    /// </summary>
    IContent IContent.Heading(int level, string text, Align? align, PdfColor? color, string? cls, bool numbered, bool toc, string? tocTitle) =>
        AddHeading(level, Plain(text), align, color, cls, numbered, toc, tocTitle);
    IContent IContent.Heading(int level, RichText text, Align? align, PdfColor? color, string? cls, bool numbered, bool toc, string? tocTitle) =>
        AddHeading(level, text.Spans, align, color, cls, numbered, toc, tocTitle);
    /// <summary>
    /// The interface's anchor flag becomes AddCaption's list flag.
    /// </summary>
    IContent IContent.Caption(CaptionKind kind, string text, Align? align, string? cls, bool anchor, string? listTitle) =>
        AddCaption(kind, text, align, cls, anchor, listTitle);
    /// <summary>
    /// Adds a marker node with no arguments.
    /// </summary>
    IContent IContent.Appendix()
    {
        _nodes.Add(new AppendixNode());
        return this;
    }

    /// <summary>
    /// A contents list built from headings.
    /// </summary>
    IContent IContent.TableOfContents(int depth, string title, bool leader, bool links, TocScope scope)
    {
        // The depth must be 1 to 6, the heading levels.
        ArgumentOutOfRangeException.ThrowIfLessThan(depth, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(depth, 6);
        // Contents use TocKind.Contents with the given depth and scope, and pass
        // CaptionKind.Figure as their caption kind.
        return AddToc(new TocSpec(TocKind.Contents, depth, Defined(scope, nameof(scope)),
            CaptionKind.Figure, title, leader, links));
    }

    /// <summary>
    /// A list of captions covers the whole document with depth 0, and the kind must be a declared
    /// member.
    /// </summary>
    IContent IContent.ListOf(CaptionKind kind, string? title, bool leader, bool links) =>
        AddToc(new TocSpec(TocKind.Captions, 0, TocScope.Document, Defined(kind, nameof(kind)),
            title, leader, links));

    /// <summary>
    /// An index uses depth 0 and document scope, and passes links as false whatever the caller
    /// wants.
    /// </summary>
    IContent IContent.Index(string title, bool leader) =>
        AddToc(new TocSpec(TocKind.Index, 0, TocScope.Document, CaptionKind.Figure, title, leader, false));

    /// <summary>
    /// Forwards to AddSpace, which checks the height.
    /// </summary>
    IContent IContent.Space(double height) => AddSpace(height);

    /// <summary>
    /// Forwards all box options, split included.
    /// </summary>
    IContent IContent.Box(
        Action<IContent> content, Length? padding, PdfColor? fill, PdfColor? stroke, double? strokeWidth,
        double? radius, Length? spaceBefore, Length? spaceAfter, string? cls, BoxSplit split) =>
        AddBox(content, padding, fill, stroke, strokeWidth, radius, spaceBefore, spaceAfter, cls, split);

    /// <summary>
    /// An unstyled box that keeps its content together.
    /// </summary>
    IContent IContent.KeepTogether(Action<IContent> content) => AddKeepTogether(content);

    /// <summary>
    /// Point indent; the Length overload below also accepts em and percent.
    /// </summary>
    IContent IContent.Indent(double left, Action<IContent> content) => AddIndent(left, content);

    IContent IContent.Indent(Length left, Action<IContent> content) => AddIndent(left, content);

    /// <summary>
    /// Container forward; the opacity and brush are checked there.
    /// </summary>
    IContent IContent.Container(
        Action<IContent> content, PdfBrush background, Length padding, double radius, double opacity,
        Length? spaceBefore, Length? spaceAfter) =>
        AddContainer(content, background, padding, radius, opacity, spaceBefore, spaceAfter);

    /// <summary>
    /// Forwards to AddCanvas.
    /// </summary>
    IContent IContent.Canvas(double height, Action<PdfCanvas, Size> draw) => AddCanvas(height, draw);

    /// <summary>
    /// Untyped table.
    /// </summary>
    IContent IContent.Table(Action<ITable> table, Length? spaceBefore, Length? spaceAfter) =>
        AddTable(table, spaceBefore, spaceAfter);

    /// <summary>
    /// Typed table from a synchronous sequence.
    /// </summary>
    IContent IContent.Table<T>(IEnumerable<T> rows, Action<ITable<T>> table, Length? spaceBefore, Length? spaceAfter) =>
        AddTable(rows, table, spaceBefore, spaceAfter);

    /// <summary>
    /// Typed table from an async sequence.
    /// </summary>
    IContent IContent.Table<T>(IAsyncEnumerable<T> rows, Action<ITable<T>> table, Length? spaceBefore, Length? spaceAfter) =>
        AddTable(rows, table, spaceBefore, spaceAfter);

    /// <summary>
    /// The public grid keeps emptyCellLine at its default of true.
    /// </summary>
    IContent IContent.Grid(string columns, Action<IGrid> cells, Length columnGap, Length rowGap) =>
        AddGrid(columns, cells, columnGap, rowGap);

    /// <summary>
    /// The element's type name becomes its label.
    /// </summary>
    IContent IContent.Add(IElement element) => AddElement(element);

    /// <summary>
    /// The block adds its own nodes here.
    /// </summary>
    IContent IContent.Add(IBlock block) => AddBlock(block);

    /// <summary>
    /// With no offset, the placement sits on the anchor at 0, 0 points.
    /// </summary>
    IContent IContent.Place(Anchor anchor, Action<IContent> content, Length? width) =>
        AddPlace(AnchorAt(anchor, 0, 0, width), content);

    /// <summary>
    /// Length offsets may make the placement relative.
    /// </summary>
    IContent IContent.Place(Anchor anchor, (Length X, Length Y) offset, Action<IContent> content, Length? width) =>
        AddPlace(AnchorAt(anchor, offset.X, offset.Y, width), content);

    /// <summary>
    /// A body position without a width.
    /// </summary>
    IContent IContent.Place((Length X, Length Y) at, Action<IContent> content) =>
        AddPlace(PositionAt(at.X, at.Y, null), content);

    /// <summary>
    /// A numeric position with a width, always in points.
    /// </summary>
    IContent IContent.Place((double X, double Y) at, double width, Action<IContent> content) =>
        AddPlace(PositionAt(at.X, at.Y, width), content);

    /// <summary>
    /// A position with a Length width, which may be relative.
    /// </summary>
    IContent IContent.Place((Length X, Length Y) at, Length width, Action<IContent> content) =>
        AddPlace(PositionAt(at.X, at.Y, width), content);

    /// <summary>
    /// An anchored placement with a required width.
    /// </summary>
    IContent IContent.Place(
        Anchor anchor,
        (Length X, Length Y) offset,
        Length width,
        Action<IContent> content) => AddPlace(AnchorAt(anchor, offset.X, offset.Y, width), content);

    /// <summary>
    /// Breaks to the next page and keeps the master's content; the master name is not checked here.
    /// </summary>
    IContent IContent.PageBreak(string? master)
    {
        _nodes.Add(new PageBreakNode(master, BreakTo.Next, false));
        return this;
    }

    /// <summary>
    /// Only declared BreakTo values pass.
    /// </summary>
    IContent IContent.PageBreak(BreakTo side, string? master, bool suppressMasterContent)
    {
        // The side is checked before the node is made.
        if (!Enum.IsDefined(side))
            throw new ArgumentOutOfRangeException(
                nameof(side), side, "side must be BreakTo.Next, BreakTo.Right or BreakTo.Left.");
        _nodes.Add(new PageBreakNode(master, side, suppressMasterContent));
        return this;
    }

    /// <summary>Like a master break, but starts a section (IPageBuilder.SectionBreak).</summary>
    internal ContentBuilder SectionBreak(BreakTo side, string? master, bool suppressMasterContent)
    {
        // Same checks as PageBreak.
        if (!Enum.IsDefined(side))
            throw new ArgumentOutOfRangeException(
                nameof(side), side, "side must be BreakTo.Next, BreakTo.Right or BreakTo.Left.");
        // The only difference from PageBreak is NewSection.
        _nodes.Add(new PageBreakNode(master, side, suppressMasterContent) { NewSection = true });
        return this;
    }

    /// <summary>
    /// A blank page with an optional master; no arguments are checked.
    /// </summary>
    IContent IContent.BlankPage(string? master, bool suppressMasterContent)
    {
        // The master name and the suppression flag are stored as given.
        _nodes.Add(new BlankPageNode(master, suppressMasterContent));
        return this;
    }

    /// <summary>
    /// Forwards to AddDynamic.
    /// </summary>
    IContent IContent.Dynamic(Action<IContent, PageInfo> content) => AddDynamic(content);

    /// <summary>
    /// Forwards to AddOnThisPage.
    /// </summary>
    IContent IContent.OnThisPage(Action<ILayer> layer) => AddOnThisPage(layer);

    /// <summary>
    /// Names the last element.
    /// </summary>
    IContent IContent.Id(string id) => AddId(id);

    /// <summary>
    /// Hands back an anonymous name for the last element.
    /// </summary>
    IContent IContent.Ref(out ElementRef element) => AddRef(out element);

    /// <summary>
    /// Alt text on the last boxed element.
    /// </summary>
    IContent IContent.Alt(string text) => AddAlt(text);

    /// <summary>
    /// External link on the last boxed element.
    /// </summary>
    IContent IContent.Link(string uri, string? description) =>
        AddLink(LinkSpec.ToUri(uri, description));

    /// <summary>
    /// Internal link to a named element.
    /// </summary>
    IContent IContent.LinkTo(ElementRef target, string? description) =>
        AddLink(LinkSpec.ToElement(target, description));

    /// <summary>
    /// Area link to an element.
    /// </summary>
    IContent IContent.LinkArea(double x, double y, double width, double height, ElementRef target, string? description) =>
        AddLinkArea(x, y, width, height, LinkSpec.ToElement(target, description));

    /// <summary>
    /// A null Uri throws while the argument is built, before any area value is checked. The Uri's
    /// OriginalString is what gets stored.
    /// </summary>
    IContent IContent.LinkArea(double x, double y, double width, double height, Uri uri, string? description) =>
        AddLinkArea(x, y, width, height, LinkSpec.ToUri((uri ?? throw new ArgumentNullException(nameof(uri))).OriginalString, description));

    /// <summary>
    /// Link whose description is rich text.
    /// </summary>
    IContent IContent.Link(string uri, RichText description) =>
        AddLink(LinkSpec.ToUri(uri, description));

    /// <summary>
    /// Element link with a rich-text description.
    /// </summary>
    IContent IContent.LinkTo(ElementRef target, RichText description) =>
        AddLink(LinkSpec.ToElement(target, description));

    /// <summary>
    /// Artifact without a type, for a boxed node.
    /// </summary>
    IContent IContent.Artifact() => AddArtifact();

    /// <summary>
    /// Artifact with a type, for a relative node.
    /// </summary>
    IContent IContent.Artifact(LayerArtifact type) => AddArtifactType(type);

    /// <summary>
    /// Layer for the last element.
    /// </summary>
    IContent IContent.Layer(string name) => AddLayer(name);

    /// <summary>
    /// Opacity for the last element.
    /// </summary>
    IContent IContent.Opacity(double opacity) => AddOpacity(opacity);

    /// <summary>
    /// Minimum height for a box.
    /// </summary>
    IContent IContent.MinHeight(double height) => AddMinHeight(height);

    /// <summary>
    /// Keep-with-next flag for a text node.
    /// </summary>
    IContent IContent.KeepWithNext(bool keep) => AddKeepWithNext(keep);

    /// <summary>
    /// Side margins for the last element.
    /// </summary>
    IContent IContent.Margins(Length? left, Length? right) => AddMargins(left, right);

    /// <summary>
    /// All four paddings for a box.
    /// </summary>
    IContent IContent.Padding(Length top, Length right, Length bottom, Length left) =>
        AddPadding(top, right, bottom, left);

    /// <summary>
    /// Rule style for the last columns node.
    /// </summary>
    IContent IContent.ColumnRuleStyle(BorderStyle style) => AddColumnRuleStyle(style);

    /// <summary>
    /// A CSS-style transform string. Null throws, and the numeric rotations are passed as zero.
    /// </summary>
    IContent IContent.Transform(string transform, string origin, bool backfaceVisible)
    {
        ArgumentNullException.ThrowIfNull(transform);
        return AddTransform(transform, 0, 0, 0, 0, origin, backfaceVisible);
    }

    /// <summary>
    /// Numeric rotations and perspective, with no CSS string.
    /// </summary>
    IContent IContent.Transform(
        double rotateX, double rotateY, double rotate, double perspective, string origin, bool backfaceVisible) =>
        AddTransform(null, rotateX, rotateY, rotate, perspective, origin, backfaceVisible);

    /// <summary>
    /// Perspective set on the last element.
    /// </summary>
    IContent IContent.Perspective(double distance, string origin, bool preserve3D) =>
        AddPerspective(distance, origin, preserve3D);

    /// <summary>
    /// Passes the anchor as both the anchor and the origin, with zero offsets in both directions.
    /// </summary>
    IContent IContent.Place(
        ElementRef relativeTo, AnchorPoint anchor, Action<IContent> content,
        Length? width, AnchorBox box, TargetFragment fragment, bool clampToPage, ZOrder zOrder, bool avoid) =>
        AddRelative(RelativePlace(relativeTo, anchor, ((Length) 0, (Length) 0), anchor,
            content, width, box, fragment, clampToPage, zOrder, avoid));

    /// <summary>
    /// Full form, with offset and origin given separately.
    /// </summary>
    IContent IContent.Place(
        ElementRef relativeTo, AnchorPoint anchor, (Length X, Length Y) offset, AnchorPoint origin,
        Action<IContent> content, Length? width, AnchorBox box, TargetFragment fragment, bool clampToPage,
        ZOrder zOrder, bool avoid) =>
        AddRelative(RelativePlace(relativeTo, anchor, offset, origin, content, width, box, fragment,
            clampToPage, zOrder, avoid));

    /// <summary>
    /// Connector between two named elements.
    /// </summary>
    IContent IContent.Connect(
        ElementRef from, ElementRef to, AnchorPoint? fromAnchor, AnchorPoint? toAnchor, PdfPen pen,
        ConnectorArrow arrow, ConnectorRouting routing, AnchorBox box, ZOrder zOrder, TargetFragment fragment) =>
        AddRelative(Connector(from, to, fromAnchor, toAnchor, pen, arrow, routing, box, zOrder, fragment));

    /// <summary>
    /// Drawing after a single element.
    /// </summary>
    IContent IContent.Draw(
        ElementRef after, Action<PdfCanvas, LayoutFragment> draw, TargetFragment fragment, ZOrder zOrder) =>
        AddRelative(Drawing(after, draw, fragment, zOrder));

    /// <summary>
    /// Drawing after several elements.
    /// </summary>
    IContent IContent.Draw(
        IReadOnlyList<ElementRef> after, Action<PdfCanvas, IReadOnlyList<LayoutFragment>> draw, ZOrder zOrder) =>
        AddRelative(Drawing(after, draw, zOrder));

    /// <summary>
    /// No gap given, so DefaultColumnGap (12 pt) is used.
    /// </summary>
    IContent IContent.Columns(int count, Action<IContent> content, bool balance, PdfColor? rule, double ruleWidth, bool verticalJustify) =>
        AddColumns(count, DefaultColumnGap, content, balance, rule, ruleWidth, verticalJustify);

    /// <summary>
    /// Numeric gap.
    /// </summary>
    IContent IContent.Columns(int count, double gap, Action<IContent> content, bool balance, PdfColor? rule, double ruleWidth, bool verticalJustify) =>
        AddColumns(count, gap, content, balance, rule, ruleWidth, verticalJustify);

    /// <summary>
    /// Length gap, which may be relative.
    /// </summary>
    IContent IContent.Columns(int count, Length gap, Action<IContent> content, bool balance, PdfColor? rule, double ruleWidth, bool verticalJustify) =>
        AddColumns(count, gap, content, balance, rule, ruleWidth, verticalJustify);

    /// <summary>
    /// Content that spans all columns.
    /// </summary>
    IContent IContent.SpanColumns(Action<IContent> content) => AddSpanColumns(content);

    /// <summary>
    /// Rectangular or other non-polygon float.
    /// </summary>
    IContent IContent.Float(Side side, double width, Action<IContent> content, Length? gap, FloatShape shape) =>
        AddFloat(side, width, content, gap, shape);

    /// <summary>
    /// Polygon float from an outline.
    /// </summary>
    IContent IContent.Float(Side side, double width, IReadOnlyList<(double X, double Y)> outline,
        Action<IContent> content, Length? gap) =>
        AddFloat(side, width, outline, content, gap);

    /// <summary>
    /// Built-in shape kind.
    /// </summary>
    IContent IContent.Shape(
        ShapeKind kind, double width, double height, Action<IContent> content, PdfColor? fill, PdfColor? stroke,
        double strokeWidth, Length? padding, IReadOnlyList<(double X, double Y)>? outline, (double X, double Y)? tail) =>
        AddShape(kind, width, height, content, fill, stroke, strokeWidth, padding, outline, tail);

    /// <summary>
    /// Shape from a path.
    /// </summary>
    IContent IContent.Shape(
        PdfPath path, double width, double height, Action<IContent> content,
        PdfColor? fill, PdfColor? stroke, double strokeWidth, Length? padding) =>
        AddShape(path, width, height, content, fill, stroke, strokeWidth, padding);

    /// <summary>
    /// Backdrop forward.
    /// </summary>
    IContent IContent.Backdrop(
        Action<IContent> content, TextBackdrop kind, PdfColor? color, double opacity, Length? padding) =>
        AddBackdrop(content, kind, color, opacity, padding);

    /// <summary>
    /// Notice forward.
    /// </summary>
    IContent IContent.Notice(
        NoticeLevel level, Action<IContent> content, string? signalWord, Action<IContent>? symbol) =>
        AddNotice(level, content, signalWord, symbol);

    /// <summary>
    /// Steps forward.
    /// </summary>
    IContent IContent.Steps(Action<ISteps> steps, int start, double? pictureWidth) =>
        AddSteps(steps, start, pictureWidth);

    /// <summary>
    /// Endnotes forward.
    /// </summary>
    IContent IContent.Endnotes(string? title, int level) => AddEndnotes(title, level);

    /// <summary>
    /// Rotate forward.
    /// </summary>
    IContent IContent.Rotate(double degrees, Action<IContent> content, double? width) =>
        AddRotate(degrees, content, width);

    /// <summary>
    /// Drop cap forward.
    /// </summary>
    IContent IContent.DropCap(string text, int lines, Align? align, string? cls, string? capCls) =>
        AddDropCap(text, lines, align, cls, capCls);

    IContent IContent.FirstFit(double height, IReadOnlyList<Action<IContent>> choices, VerticalAlign align)
    {
        // The choices are checked and built in AddFirstFit.
        return AddFirstFit(height, choices, align);
    }

    // IPageBuilder: one page's topic, described declaratively. Elements are
    // shared with the Content builder via IElement, IBlock and LayerBuilder.

    IPageBuilder IPageBuilder.Size(PageSize size)
    {
        // Stored as given; no value is checked here.
        PageSize = size;
        return this;
    }

    IPageBuilder IPageBuilder.Margin(double all)
    {
        // One value for all four sides, checked by Margins.Check.
        PageMargins = Margins.Uniform(Margins.Check(all, nameof(all)));
        return this;
    }

    IPageBuilder IPageBuilder.Margin(
        double? top, double? right, double? bottom, double? left, double? x, double? y)
    {
        // Starts from the margins set so far, or the default Margins when none are set, so With
        // builds on earlier calls.
        PageMargins = (PageMargins ?? default).With(top, right, bottom, left, x, y);
        return this;
    }

    IPageBuilder IPageBuilder.Background(PdfColor color)
    {
        // A later call replaces the colour.
        PageBackground = color;
        return this;
    }

    IPageBuilder IPageBuilder.Background(Action<ILayer> layer)
    {
        // Each call appends, so two Background(layer) calls both keep their items, in declaration
        // order.
        PageLayers.AddRange(LayerBuilder.Build(layer));
        return this;
    }

    IPageBuilder IPageBuilder.Overflow(Overflow mode)
    {
        // An undefined mode throws before it is stored.
        if (!Enum.IsDefined(mode)) throw new ArgumentOutOfRangeException(nameof(mode), mode,
            "Unknown overflow mode.");
        PageOverflow = mode;
        return this;
    }

    /// <summary>Running text on a page topic.</summary>
    IPageBuilder IPageBuilder.Text(
        string text, Length? size, Align? align, bool? bold, bool? italic, PdfColor? color, double? lineHeight,
        Length? spaceBefore, Length? spaceAfter, string? cls, int? maxLines) =>
        AddText(Plain(text), size, align, bold, italic, color, lineHeight, spaceBefore, spaceAfter, cls, maxLines);
    /// <summary>
    /// Page topics share the content builder's Add methods, so text on a page gets the same checks
    /// and node kinds as text in the flow.
    /// </summary>
    IPageBuilder IPageBuilder.Text(
        RichText text, Length? size, Align? align, bool? bold, bool? italic, PdfColor? color, double? lineHeight,
        Length? spaceBefore, Length? spaceAfter, string? cls, int? maxLines) =>
        AddText(text.Spans, size, align, bold, italic, color, lineHeight, spaceBefore, spaceAfter, cls, maxLines);

    /// <summary>
    /// Heading on a page topic, same as in the flow.
    /// </summary>
    IPageBuilder IPageBuilder.Heading(int level, string text, Align? align, PdfColor? color, string? cls, bool numbered, bool toc, string? tocTitle) =>
        AddHeading(level, Plain(text), align, color, cls, numbered, toc, tocTitle);
    IPageBuilder IPageBuilder.Heading(int level, RichText text, Align? align, PdfColor? color, string? cls, bool numbered, bool toc, string? tocTitle) =>
        AddHeading(level, text.Spans, align, color, cls, numbered, toc, tocTitle);

    /// <summary>
    /// Space on a page topic.
    /// </summary>
    IPageBuilder IPageBuilder.Space(double height) => AddSpace(height);

    /// <summary>
    /// Box on a page topic.
    /// </summary>
    IPageBuilder IPageBuilder.Box(
        Action<IContent> content, Length? padding, PdfColor? fill, PdfColor? stroke, double? strokeWidth,
        double? radius, Length? spaceBefore, Length? spaceAfter, string? cls, BoxSplit split) =>
        AddBox(content, padding, fill, stroke, strokeWidth, radius, spaceBefore, spaceAfter, cls, split);

    /// <summary>
    /// KeepTogether on a page topic.
    /// </summary>
    IPageBuilder IPageBuilder.KeepTogether(Action<IContent> content) => AddKeepTogether(content);

    IPageBuilder IPageBuilder.Indent(double left, Action<IContent> content) => AddIndent(left, content);

    IPageBuilder IPageBuilder.Indent(Length left, Action<IContent> content) => AddIndent(left, content);

    /// <summary>
    /// Container on a page topic.
    /// </summary>
    IPageBuilder IPageBuilder.Container(
        Action<IContent> content, PdfBrush background, Length padding, double radius, double opacity,
        Length? spaceBefore, Length? spaceAfter) =>
        AddContainer(content, background, padding, radius, opacity, spaceBefore, spaceAfter);

    /// <summary>
    /// Canvas on a page topic.
    /// </summary>
    IPageBuilder IPageBuilder.Canvas(double height, Action<PdfCanvas, Size> draw) => AddCanvas(height, draw);

    /// <summary>
    /// Tables on a page topic use the same builders.
    /// </summary>
    IPageBuilder IPageBuilder.Table(Action<ITable> table, Length? spaceBefore, Length? spaceAfter) =>
        AddTable(table, spaceBefore, spaceAfter);

    IPageBuilder IPageBuilder.Table<T>(IEnumerable<T> rows, Action<ITable<T>> table, Length? spaceBefore, Length? spaceAfter) =>
        AddTable(rows, table, spaceBefore, spaceAfter);

    IPageBuilder IPageBuilder.Table<T>(IAsyncEnumerable<T> rows, Action<ITable<T>> table, Length? spaceBefore, Length? spaceAfter) =>
        AddTable(rows, table, spaceBefore, spaceAfter);

    /// <summary>
    /// Grid with the empty-cell line on by default.
    /// </summary>
    IPageBuilder IPageBuilder.Grid(string columns, Action<IGrid> cells, Length columnGap, Length rowGap) =>
        AddGrid(columns, cells, columnGap, rowGap);

    IPageBuilder IPageBuilder.Add(IElement element) => AddElement(element);

    IPageBuilder IPageBuilder.Add(IBlock block) => AddBlock(block);

    /// <summary>
    /// Page-topic placements follow the same anchor and position rules.
    /// </summary>
    IPageBuilder IPageBuilder.Place(Anchor anchor, Action<IContent> content, Length? width) =>
        AddPlace(AnchorAt(anchor, 0, 0, width), content);

    IPageBuilder IPageBuilder.Place(Anchor anchor, (Length X, Length Y) offset, Action<IContent> content, Length? width) =>
        AddPlace(AnchorAt(anchor, offset.X, offset.Y, width), content);

    IPageBuilder IPageBuilder.Place((Length X, Length Y) at, Action<IContent> content) =>
        AddPlace(PositionAt(at.X, at.Y, null), content);

    IPageBuilder IPageBuilder.Place((double X, double Y) at, double width, Action<IContent> content) =>
        AddPlace(PositionAt(at.X, at.Y, width), content);

    IPageBuilder IPageBuilder.Place((Length X, Length Y) at, Length width, Action<IContent> content) =>
        AddPlace(PositionAt(at.X, at.Y, width), content);

    IPageBuilder IPageBuilder.Place(
        Anchor anchor,
        (Length X, Length Y) offset,
        Length width,
        Action<IContent> content) => AddPlace(AnchorAt(anchor, offset.X, offset.Y, width), content);

    /// <summary>
    /// Dynamic content on a page topic.
    /// </summary>
    IPageBuilder IPageBuilder.Dynamic(Action<IContent, PageInfo> content) => AddDynamic(content);

    /// <summary>
    /// One-page layer from a page topic.
    /// </summary>
    IPageBuilder IPageBuilder.OnThisPage(Action<ILayer> layer) => AddOnThisPage(layer);

    /// <summary>
    /// Name forwards.
    /// </summary>
    IPageBuilder IPageBuilder.Id(string id) => AddId(id);

    IPageBuilder IPageBuilder.Ref(out ElementRef element) => AddRef(out element);

    IPageBuilder IPageBuilder.Alt(string text) => AddAlt(text);

    /// <summary>
    /// Link forwards match the IContent ones.
    /// </summary>
    IPageBuilder IPageBuilder.Link(string uri, string? description) =>
        AddLink(LinkSpec.ToUri(uri, description));

    IPageBuilder IPageBuilder.LinkTo(ElementRef target, string? description) =>
        AddLink(LinkSpec.ToElement(target, description));

    IPageBuilder IPageBuilder.LinkArea(double x, double y, double width, double height, ElementRef target, string? description) =>
        AddLinkArea(x, y, width, height, LinkSpec.ToElement(target, description));

    /// <summary>
    /// A null Uri throws before the area is checked.
    /// </summary>
    IPageBuilder IPageBuilder.LinkArea(double x, double y, double width, double height, Uri uri, string? description) =>
        AddLinkArea(x, y, width, height, LinkSpec.ToUri((uri ?? throw new ArgumentNullException(nameof(uri))).OriginalString, description));

    IPageBuilder IPageBuilder.Link(string uri, RichText description) =>
        AddLink(LinkSpec.ToUri(uri, description));

    IPageBuilder IPageBuilder.LinkTo(ElementRef target, RichText description) =>
        AddLink(LinkSpec.ToElement(target, description));

    /// <summary>
    /// Modifier forwards behave as they do for IContent.
    /// </summary>
    IPageBuilder IPageBuilder.Artifact() => AddArtifact();

    IPageBuilder IPageBuilder.Layer(string name) => AddLayer(name);

    IPageBuilder IPageBuilder.Opacity(double opacity) => AddOpacity(opacity);

    IPageBuilder IPageBuilder.MinHeight(double height) => AddMinHeight(height);

    IPageBuilder IPageBuilder.KeepWithNext(bool keep) => AddKeepWithNext(keep);

    IPageBuilder IPageBuilder.Margins(Length? left, Length? right) => AddMargins(left, right);

    IPageBuilder IPageBuilder.Padding(Length top, Length right, Length bottom, Length left) =>
        AddPadding(top, right, bottom, left);

    IPageBuilder IPageBuilder.ColumnRuleStyle(BorderStyle style) => AddColumnRuleStyle(style);

    /// <summary>
    /// Null string throws; rotations zero.
    /// </summary>
    IPageBuilder IPageBuilder.Transform(string transform, string origin, bool backfaceVisible)
    {
        ArgumentNullException.ThrowIfNull(transform);
        return AddTransform(transform, 0, 0, 0, 0, origin, backfaceVisible);
    }

    IPageBuilder IPageBuilder.Transform(
        double rotateX, double rotateY, double rotate, double perspective, string origin, bool backfaceVisible) =>
        AddTransform(null, rotateX, rotateY, rotate, perspective, origin, backfaceVisible);

    IPageBuilder IPageBuilder.Perspective(double distance, string origin, bool preserve3D) =>
        AddPerspective(distance, origin, preserve3D);

    /// <summary>
    /// Default column gap of 12 pt.
    /// </summary>
    IPageBuilder IPageBuilder.Columns(int count, Action<IContent> content, bool balance, PdfColor? rule, double ruleWidth, bool verticalJustify) =>
        AddColumns(count, DefaultColumnGap, content, balance, rule, ruleWidth, verticalJustify);

    IPageBuilder IPageBuilder.Columns(int count, double gap, Action<IContent> content, bool balance, PdfColor? rule, double ruleWidth, bool verticalJustify) =>
        AddColumns(count, gap, content, balance, rule, ruleWidth, verticalJustify);

    IPageBuilder IPageBuilder.Columns(int count, Length gap, Action<IContent> content, bool balance, PdfColor? rule, double ruleWidth, bool verticalJustify) =>
        AddColumns(count, gap, content, balance, rule, ruleWidth, verticalJustify);

    /// <summary>
    /// Float forwards.
    /// </summary>
    IPageBuilder IPageBuilder.Float(Side side, double width, Action<IContent> content, Length? gap, FloatShape shape) =>
        AddFloat(side, width, content, gap, shape);

    IPageBuilder IPageBuilder.Float(Side side, double width, IReadOnlyList<(double X, double Y)> outline,
        Action<IContent> content, Length? gap) =>
        AddFloat(side, width, outline, content, gap);

    /// <summary>
    /// Shape forwards.
    /// </summary>
    IPageBuilder IPageBuilder.Shape(
        ShapeKind kind, double width, double height, Action<IContent> content, PdfColor? fill, PdfColor? stroke,
        double strokeWidth, Length? padding, IReadOnlyList<(double X, double Y)>? outline, (double X, double Y)? tail) =>
        AddShape(kind, width, height, content, fill, stroke, strokeWidth, padding, outline, tail);

    IPageBuilder IPageBuilder.Shape(
        PdfPath path, double width, double height, Action<IContent> content,
        PdfColor? fill, PdfColor? stroke, double strokeWidth, Length? padding) =>
        AddShape(path, width, height, content, fill, stroke, strokeWidth, padding);

    /// <summary>
    /// Backdrop, notice, steps and endnotes forward unchanged.
    /// </summary>
    IPageBuilder IPageBuilder.Backdrop(
        Action<IContent> content, TextBackdrop kind, PdfColor? color, double opacity, Length? padding) =>
        AddBackdrop(content, kind, color, opacity, padding);

    IPageBuilder IPageBuilder.Notice(
        NoticeLevel level, Action<IContent> content, string? signalWord, Action<IContent>? symbol) =>
        AddNotice(level, content, signalWord, symbol);

    IPageBuilder IPageBuilder.Steps(Action<ISteps> steps, int start, double? pictureWidth) =>
        AddSteps(steps, start, pictureWidth);

    IPageBuilder IPageBuilder.Endnotes(string? title, int level) => AddEndnotes(title, level);

    /// <summary>
    /// A frame tied to a panel number instead of a page position.
    /// </summary>
    IPageBuilder IPageBuilder.Frame(string story, int panel, int columns, Length? gap)
    {
        // The story must not be blank, the panel must be at least 1, and columns must be 1 to
        // MaxColumns.
        ArgumentException.ThrowIfNullOrWhiteSpace(story);
        ArgumentOutOfRangeException.ThrowIfLessThan(panel, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(columns, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(columns, MaxColumns);
        // Frames are appended, so several frames of one story are kept in declaration order. A
        // missing gap takes FrameGap (12 pt).
        PageFrames.Add(new FrameSpec(
            story, 0, 0, 1, 1, columns, FrameGapOf(gap)) { Panel = panel });
        return this;
    }

    IPageBuilder IPageBuilder.Fold(FoldKind kind, double? margin, bool guides)
    {
        // The kind must be declared, and a missing margin takes DefaultFoldMargin. A later call
        // replaces the fold.
        PageFold = CheckFold(kind, margin, guides);
        return this;
    }

    IPageBuilder IPageBuilder.Panel(int panel, Action<IContent> content)
    {
        // The panel number must be 1 or more; no upper limit is checked here.
        ArgumentOutOfRangeException.ThrowIfLessThan(panel, 1);
        // The content is built now. Panels are appended, and a repeated panel number is not
        // refused here.
        PagePanels.Add(new PanelSpec(panel, Build(content)));
        return this;
    }

    /// <summary>
    /// Rotate on a page topic.
    /// </summary>
    IPageBuilder IPageBuilder.Rotate(double degrees, Action<IContent> content, double? width) =>
        AddRotate(degrees, content, width);

    /// <summary>
    /// Drop cap on a page topic.
    /// </summary>
    IPageBuilder IPageBuilder.DropCap(
        string text, int lines, Align? align, string? cls, string? capCls) =>
        AddDropCap(text, lines, align, cls, capCls);

    /// <summary>Placed in points from the page's top-left; the text flows through it.</summary>
    IPageBuilder IPageBuilder.Frame(string story, (double X, double Y) at, double width, double height, int columns, Length? gap)
    {
        // Same story and column checks as the panel frame.
        ArgumentException.ThrowIfNullOrWhiteSpace(story);
        ArgumentOutOfRangeException.ThrowIfLessThan(columns, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(columns, MaxColumns);
        // x and y must be finite, and width and height positive. A missing gap takes FrameGap.
        PageFrames.Add(new FrameSpec(
            story,
            Finite(at.X, nameof(at)),
            Finite(at.Y, nameof(at)),
            Positive(width, nameof(width)),
            Positive(height, nameof(height)), columns, FrameGapOf(gap)));
        return this;
    }

    /// <summary>
    /// The `with` copy sets InBody to true on whatever PositionAt returned, whether in points or
    /// relative.
    /// </summary>
    IPageBuilder IPageBuilder.PlaceInBody((Length X, Length Y) at, Length width, Action<IContent> content) =>
        AddPlace(PositionAt(at.X, at.Y, width) with { InBody = true }, content);

    /// <summary>A frame for a story, placed and sized by lengths, with up to <c>MaxColumns</c> columns.</summary>
    IPageBuilder IPageBuilder.Frame(string story, (Length X, Length Y) at, Length width, Length? height, int columns, Length? gap)
    {
        // Same story and column checks as the other frames.
        ArgumentException.ThrowIfNullOrWhiteSpace(story);
        ArgumentOutOfRangeException.ThrowIfLessThan(columns, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(columns, MaxColumns);
        // The position lengths are checked. The width must be positive, and the height is optional
        // but positive when given.
        PageFrames.Add(new FrameSpec(
            story, at.X.Check(nameof(at), false), at.Y.Check(nameof(at), false),
            PositiveLength(width, nameof(width)), height is { } h ? PositiveLength(h, nameof(height)) : null,
            columns, FrameGapOf(gap)));
        return this;
    }

    /// <summary>The gap between frame columns; null takes <see cref="FrameGap"/>.</summary>
    private static Length FrameGapOf(Length? gap) =>
        gap is { } g ? g.Check(nameof(gap)) : FrameGap;

    /// <summary>A positive length in any unit, for measures like the panel height or the column gap.</summary>
    private static Length PositiveLength(Length length, string name)
    {
        // Zero, negative, NaN and infinite values fail, and so does an undefined unit.
        if (!double.IsFinite(length.Value) || length.Value <= 0 || !Enum.IsDefined(length.Unit))
            throw new ArgumentOutOfRangeException(
                name, length.Value, "The length must be a finite number greater than zero.");
        return length;
    }

    IPageBuilder IPageBuilder.Boxes(
        double bleed, bool cropMarks, bool registrationMarks, bool colorBars, string? slug)
    {
        // A later call replaces the marks.
        PageMarks = Marks(bleed, cropMarks, registrationMarks, colorBars, slug);
        return this;
    }

    internal static PrintMarksSpec Marks(
        double bleed, bool cropMarks, bool registrationMarks, bool colorBars, string? slug) =>
        new(NonNegative(bleed, nameof(bleed)), cropMarks, registrationMarks,
            colorBars, string.IsNullOrWhiteSpace(slug) ? null : slug);

    internal static double Positive(double value, string name)
    {
        // NaN and the infinities fail IsFinite; zero fails the second test.
        if (!double.IsFinite(value) || value <= 0)
            throw new ArgumentOutOfRangeException(
                name, value, "The value must be a positive finite number.");
        return value;
    }

    /// <summary>A positive extent no larger than the largest page, 14400 points (200 inches).</summary>
    internal static double Extent(double value, string name)
    {
        // The upper bound is 14400 points, the largest page size.
        const double max = 14400;
        if (!double.IsFinite(value) || value <= 0 || value > max)
            throw new ArgumentOutOfRangeException(
                name, value, $"The value must be a positive number of at most {max} pt, the largest page size.");
        return value;
    }

    internal static double NonNegative(double value, string name)
    {
        // Negative zero passes, since -0.0 < 0 is false; NaN and infinities fail.
        if (!double.IsFinite(value) || value < 0)
            throw new ArgumentOutOfRangeException(
                name, value, "The value must be a finite number, zero or more.");
        return value;
    }

    internal static Align CheckAlign(Align align)
    {
        // Only declared alignment values pass.
        if (!Enum.IsDefined(align))
            throw new ArgumentOutOfRangeException(nameof(align), align, "Unknown alignment.");
        return align;
    }

    internal static double Finite(double value, string name)
    {
        // NaN and both infinities throw; any finite value, including a negative one, passes.
        if (!double.IsFinite(value))
            throw new ArgumentOutOfRangeException(
                name, value, "The value must be a finite number.");
        return value;
    }

    /// <summary>Side bands and other midpage setup, in the order it was declared.</summary>
    public List<LayerItem> PageLayers { get; } = [];

    /// <summary>The frames the page's stories flow through.</summary>
    public List<FrameSpec> PageFrames { get; } = [];

    /// <summary>Each panel's own block of content.</summary>
    public List<PanelSpec> PagePanels { get; } = [];

    /// <summary>
    /// Null until Size is called.
    /// </summary>
    public PageSize? PageSize { get; private set; }

    /// <summary>
    /// Null until a Margin call sets it; the per-side Margin builds on it.
    /// </summary>
    public Margins? PageMargins { get; private set; }

    /// <summary>
    /// Null until Background(colour) is called.
    /// </summary>
    public PdfColor? PageBackground { get; private set; }

    /// <summary>
    /// The enum's default value until Overflow sets it.
    /// </summary>
    public Overflow PageOverflow { get; private set; }

    /// <summary>
    /// Null until Boxes is called.
    /// </summary>
    public PrintMarksSpec? PageMarks { get; private set; }

    /// <summary>
    /// Null until Fold is called.
    /// </summary>
    public FoldSpec? PageFold { get; private set; }
}
