using Garrarix.Pdf.Document;
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Layout;

/// <summary>Builder for body/header/footer content; the positioned half of the element tree.</summary>
public interface IContent
{
    /// <summary>
    /// Every styling argument is nullable; the RichText overload below takes the same set.
    /// </summary>
    IContent Text(string text, Length? size = null, Align? align = null, bool? bold = null, bool? italic = null,
        PdfColor? color = null, double? lineHeight = null, Length? spaceBefore = null, Length? spaceAfter = null,
        string? cls = null, int? maxLines = null);

    /// <summary>Rich text with inline spans (highlight, super/subscript, icons, links).</summary>
    IContent Text(RichText text, Length? size = null, Align? align = null, bool? bold = null, bool? italic = null,
        PdfColor? color = null, double? lineHeight = null, Length? spaceBefore = null, Length? spaceAfter = null,
        string? cls = null, int? maxLines = null);

    /// <summary>A heading that is numbered (e.g. "1.2.3 Title"), added to the table of contents, and repeated as
    /// a running header — set <paramref name="toc"/>/<paramref name="numbered"/> false to opt out.</summary>
    IContent Heading(int level, string text, Align? align = null, PdfColor? color = null, string? cls = null,
        bool numbered = true, bool toc = true, string? tocTitle = null);

    /// <summary>A heading with rich text ("Part <sub>2</sub>", an inline style …): the plain text collects
    /// into the TOC entry, destinations and (by default) the running header.</summary>
    IContent Heading(int level, RichText text, Align? align = null, PdfColor? color = null, string? cls = null,
        bool numbered = true, bool toc = true, string? tocTitle = null);
    /// <summary>A figure or table caption: "Figure 1 - …" with its own counter, added to the matching list.</summary>
    /// <param name="anchor">Whether the caption is an entry (an anchor) of the <see cref="ListOf"/> of its kind.</param>
    IContent Caption(CaptionKind kind, string text, Align? align = null, string? cls = null, bool anchor = true,
        string? listTitle = null);
    /// <summary>Switch heading numbering to appendix style (A, A.1, A.1.1, …) from here on.</summary>
    IContent Appendix();
    /// <summary>A table of contents; <paramref name="scope"/> picks whole-document or per-chapter (a child document).</summary>
    IContent TableOfContents(int depth = 3, string? title = null, bool leader = true, bool links = true,
        TocScope scope = TocScope.Document);

    /// <summary>A list of collected captions (kind figures/tables/listings), placed where it is called.</summary>
    IContent ListOf(CaptionKind kind, string? title = null, bool leader = true, bool links = true);

    /// <summary>An alphabetical index of the lemmas inserted with the text, placed where it is called.</summary>
    IContent Index(string? title = null, bool leader = true);

    /// <summary>
    /// Height is a bare double, unlike the Length-typed spaceBefore and spaceAfter arguments
    /// elsewhere.
    /// </summary>
    IContent Space(double height);

    /// <summary>
    /// split defaults to BoxSplit.None, so a box only breaks across pages when the caller passes
    /// another BoxSplit value.
    /// </summary>
    IContent Box(Action<IContent> content, Length? padding = null, PdfColor? fill = null, PdfColor? stroke = null,
        double? strokeWidth = null, double? radius = null, Length? spaceBefore = null, Length? spaceAfter = null,
        string? cls = null, BoxSplit split = BoxSplit.None);

    /// <summary>Atomic content with a required background <paramref name="background"/> — a solid fill, a
    /// <see cref="PdfGradient"/>, or a pattern — drawn over its padded box, on all sides.</summary>
    IContent Container(Action<IContent> content, Garrarix.Pdf.Graphics.PdfBrush background, Length padding = default,
        double radius = 0, double opacity = 1, Length? spaceBefore = null, Length? spaceAfter = null);

    /// <summary>Narrow the content width by <paramref name="left"/> points for the block — a quote, a
    /// pull-quote, a callout aside.</summary>
    IContent Indent(double left, Action<IContent> content);
    /// <param name="left">How far to indent from the left content edge.</param>
    IContent Indent(Length left, Action<IContent> content);

    /// <summary>
    /// The wrapped content is treated as one unit when pages break.
    /// </summary>
    IContent KeepTogether(Action<IContent> content);

    // ----- tables, grids, canvas, raw element -----------------------------

    /// <summary>A table composed of explicit <see cref="ICell"/> rows; see the surface for cell modifiers.</summary>
    IContent Table(Action<ITable> table, Length? spaceBefore = null, Length? spaceAfter = null);
    /// <summary>A table bound to a materialised <paramref name="rows"/> collection.</summary>
    IContent Table<T>(IEnumerable<T> rows, Action<ITable<T>> table, Length? spaceBefore = null, Length? spaceAfter = null);
    /// <summary>A table bound to a streaming <paramref name="rows"/> sequence (one pass, or the engine buffers).</summary>
    IContent Table<T>(IAsyncEnumerable<T> rows, Action<ITable<T>> table, Length? spaceBefore = null, Length? spaceAfter = null);

    /// <summary>A CSS-grid-style table: <paramref name="columns"/> is a CSS track list (<c>"1fr 120cm auto"</c>,
    /// <c>"repeat(6, 1fr)"</c>); cells are placed in row-major order with optional spans
    /// (<see cref="ICell.ColSpan(int)"/>/<see cref="ICell.RowSpan(int)"/>) — or explicitly on the surface.</summary>
    IContent Grid(string columns, Action<IGrid> cells, Length columnGap = default, Length rowGap = default);

    /// <summary>Freehand vector drawing: <paramref name="draw"/> gets a viewport-mapped canvas over an
    /// (<paramref name="height"/> × available-width) box, in y-down points. Not splittable.</summary>
    IContent Canvas(double height, Action<PdfCanvas, Size> draw);

    // ----- T8 escape hatches ------------------------------------------------------------------

    /// <summary>Add a pre-built layout element (escape hatch; <see cref="ImageContent.Image"/> for raster images).</summary>
    IContent Add(IElement element);

    /// <summary>Escape hatch: add a pre-built block. Unlike <see cref="Add(IElement)"/> this is *splittable* —
    /// the block measures/splits/draws itself with the per-page width handed in.</summary>
    IContent Add(IBlock block);

    // ----- T5 flow composition: anchored placements, columns, first-fit -------------------------

    // Anchored placements are LAYERS now (document-ordered paint stack): the placement methods live
    // on ILayer; IContent gets thin wrappers that add the layer in flow order.

    IContent Place(Anchor anchor, Action<IContent> content, Length? width = null);
    /// <summary>
    /// Offset is x right, y down from the top left of the content area, and anchor says which point
    /// of the placed box sits there.
    /// </summary>
    IContent Place(Anchor anchor, (Length X, Length Y) offset, Action<IContent> content, Length? width = null);
    /// <summary>
    /// There is no width argument here, so the width of the placed box comes from the content area.
    /// </summary>
    IContent Place((Length X, Length Y) at, Action<IContent> content);
    /// <summary>
    /// Raw-double form of the point placement; X, Y and width are bare numbers, not Length.
    /// </summary>
    IContent Place((double X, double Y) at, double width, Action<IContent> content);
    /// <summary>
    /// Same as the overload with an anchor, but without one; the point is the placed box's
    /// reference corner.
    /// </summary>
    IContent Place((Length X, Length Y) at, Length width, Action<IContent> content);
    /// <param name="anchor">The corner/edge of the placed box that sits at the offset point.</param>
    /// <param name="offset">x right, y down, from the content area's top left (written in the flow as it reads).</param>
    /// <param name="width">The box width (a <see cref="Length"/> or a fraction: 50%, 66.7%); unset = the
    /// content area's width. The height is what the content needs within that width.</param>
    IContent Place(Anchor anchor, (Length X, Length Y) offset, Length width, Action<IContent> content);

    /// <summary>Break the page; the next content starts on a fresh page with <paramref name="master"/>
    /// (or the current master).</summary>
    IContent PageBreak(string? master = null);

    /// <summary>Content produced per page, with the page's <see cref="PageInfo"/>.</summary>
    IContent Dynamic(Action<IContent, PageInfo> content);
    /// <summary>Layer art shown on the page where this point of the flow lands.</summary>
    IContent OnThisPage(Action<ILayer> layer);

    // ----- identity, links, tagging -------------------------------------------------------------

    IContent Id(string id);
    /// <summary>
    /// The handle returned here is what LinkTo, LinkArea, Connect, Draw and the relative Place
    /// overloads take as their target.
    /// </summary>
    IContent Ref(out ElementRef element);
    IContent Alt(string text);
    IContent Link(string uri, string? description = null);
    IContent LinkTo(ElementRef target, string? description = null);
    /// <summary>
    /// The rectangle is given in raw doubles, not Length, so it cannot take fractions or other
    /// units.
    /// </summary>
    IContent LinkArea(double x, double y, double width, double height, ElementRef target, string? description = null);
    IContent LinkArea(double x, double y, double width, double height, Uri uri, string? description = null);
    /// <summary>
    /// Same as Link(string, string?), but the description is rich text.
    /// </summary>
    IContent Link(string uri, RichText description);
    IContent LinkTo(ElementRef target, RichText description);
    IContent Artifact();
    IContent Layer(string name);

    // ----- transforms and block properties ------------------------------------------------------

    IContent Transform(string transform, string? origin = null, bool backfaceVisible = true);
    /// <summary>
    /// All angles default to 0 and perspective to 0, so a call that only passes origin leaves the
    /// geometry unchanged.
    /// </summary>
    IContent Transform(double rotateX = 0, double rotateY = 0, double rotate = 0, double perspective = 0,
        string? origin = null, bool backfaceVisible = true);
    /// <summary>
    /// Applies to the element just added, like the other block-property calls in this group.
    /// </summary>
    IContent Opacity(double opacity);
    IContent MinHeight(double height);
    /// <summary>
    /// keep defaults to true, so a bare call ties this element to the next one.
    /// </summary>
    IContent KeepWithNext(bool keep = true);
    IContent Perspective(double distance, string? origin = null, bool preserve3D = false);

    // ----- placements relative to other elements ------------------------------------------------

    IContent Place(ElementRef relativeTo, AnchorPoint anchor, Action<IContent> content, Length? width = null,
        AnchorBox box = AnchorBox.Border, TargetFragment fragment = TargetFragment.First,
        bool clampToPage = false, ZOrder zOrder = ZOrder.InFront, bool avoid = false);
    /// <summary>
    /// Offset is measured from anchor on the target box, and origin picks which point of the placed
    /// box lands there.
    /// </summary>
    IContent Place(ElementRef relativeTo, AnchorPoint anchor, (Length X, Length Y) offset, AnchorPoint origin,
        Action<IContent> content, Length? width = null, AnchorBox box = AnchorBox.Border,
        TargetFragment fragment = TargetFragment.First, bool clampToPage = false,
        ZOrder zOrder = ZOrder.InFront, bool avoid = false);
    /// <summary>
    /// When an anchor is left null, the endpoint on that target is not fixed by the caller.
    /// </summary>
    IContent Connect(ElementRef from, ElementRef to, AnchorPoint? fromAnchor = null, AnchorPoint? toAnchor = null,
        PdfPen? pen = null, ConnectorArrow arrow = ConnectorArrow.End,
        ConnectorRouting routing = ConnectorRouting.Straight, AnchorBox box = AnchorBox.Border,
        ZOrder zOrder = ZOrder.InFront, TargetFragment fragment = TargetFragment.First);
    /// <summary>
    /// Unlike Place and Connect, which default to the first fragment of the target, Draw defaults
    /// to TargetFragment.Every and runs once for each fragment.
    /// </summary>
    IContent Draw(ElementRef after, Action<PdfCanvas, LayoutFragment> draw, TargetFragment fragment = TargetFragment.Every,
        ZOrder zOrder = ZOrder.InFront);
    /// <summary>
    /// The multi-target form has no fragment selector; the callback gets every target's fragments
    /// together in one list.
    /// </summary>
    IContent Draw(IReadOnlyList<ElementRef> after, Action<PdfCanvas, IReadOnlyList<LayoutFragment>> draw,
        ZOrder zOrder = ZOrder.InFront);

    // ----- columns, floats, shapes --------------------------------------------------------------

    IContent Columns(int count, Action<IContent> content, bool balance = true, PdfColor? rule = null,
        double ruleWidth = 0.5, bool verticalJustify = false);
    /// <summary>
    /// Gap as a bare double; the overload without a gap leaves the gap to the implementation.
    /// </summary>
    IContent Columns(int count, double gap, Action<IContent> content, bool balance = true, PdfColor? rule = null,
        double ruleWidth = 0.5, bool verticalJustify = false);
    /// <summary>
    /// Gap as a Length. A rule line is drawn only when rule is set; ruleWidth alone draws nothing.
    /// </summary>
    IContent Columns(int count, Length gap, Action<IContent> content, bool balance = true, PdfColor? rule = null,
        double ruleWidth = 0.5, bool verticalJustify = false);
    /// <summary>
    /// Content that spans every column of the surrounding Columns block.
    /// </summary>
    IContent SpanColumns(Action<IContent> content);
    /// <summary>A grid of <paramref name="columns"/> tracks that draws no line for its empty cells, where the
    /// content is a composed document's; any other content gets a plain <see cref="Grid"/>.</summary>
    internal void ColumnsGrid(string columns, Action<IGrid> cells, Length columnGap = default, Length rowGap = default) =>
        Garrarix.Pdf.Layout.Engine.ContentBuilder.ColumnsGrid(this, columns, cells, columnGap, rowGap);
    /// <summary>A float the content after it wraps around, its outline given as corners (fractions of its box):
    /// <see cref="Float(Side,double,IReadOnlyList{ValueTuple{double,double}},Action{IContent},Length?)"/>.</summary>
    internal IContent FloatBefore(Side side, double width, double gap, IReadOnlyList<(double X, double Y)> outline,
        Action<IContent> content) => Float(side, width, outline, content, gap);
    /// <summary>A rectangular float the content after it wraps around:
    /// <see cref="Float(Side,double,Action{IContent},Length?,FloatShape)"/>.</summary>
    internal IContent FloatBefore(Side side, double width, double gap, Action<IContent> content) =>
        Float(side, width, content, gap);
    IContent Float(Side side, double width, Action<IContent> content, Length? gap = null,
        FloatShape shape = FloatShape.Rectangle);
    /// <summary>
    /// The outline overload has no shape argument; the polygon is the shape.
    /// </summary>
    IContent Float(Side side, double width, IReadOnlyList<(double X, double Y)> outline, Action<IContent> content,
        Length? gap = null);
    /// <summary>
    /// outline and tail are only read for the kinds that need them; the PdfPath overload below
    /// takes neither.
    /// </summary>
    IContent Shape(ShapeKind kind, double width, double height, Action<IContent> content, PdfColor? fill = null,
        PdfColor? stroke = null, double strokeWidth = 1, Length? padding = null,
        IReadOnlyList<(double X, double Y)>? outline = null, (double X, double Y)? tail = null);
    IContent Shape(PdfPath path, double width, double height, Action<IContent> content, PdfColor? fill = null,
        PdfColor? stroke = null, double strokeWidth = 1, Length? padding = null);
    IContent Backdrop(Action<IContent> content, TextBackdrop kind = TextBackdrop.Auto, PdfColor? color = null,
        double opacity = 0.7, Length? padding = null);

    // ----- structured blocks --------------------------------------------------------------------

    IContent Notice(NoticeLevel level, Action<IContent> content, string? signalWord = null,
        Action<IContent>? symbol = null);
    /// <summary>
    /// start sets the number of the first step, so a list can go on from an earlier one.
    /// </summary>
    IContent Steps(Action<ISteps> steps, int start = 1, double? pictureWidth = null);
    IContent Endnotes(string? title = null, int level = 2);
    IContent Rotate(double degrees, Action<IContent> content, double? width = null);
    /// <summary>
    /// lines is how many text lines the initial cap spans, 3 by default.
    /// </summary>
    IContent DropCap(string text, int lines = 3, Align? align = null, string? cls = null, string? capCls = null);

    /// <summary>Break the page and continue on the requested <paramref name="side"/>, inserting a blank page as
    /// needed; <paramref name="suppressMasterContent"/> suppresses folio, background, header and footer on that
    /// blank page. This default supports only <see cref="BreakTo.Any"/>.</summary>
    IContent PageBreak(BreakTo side, string? master = null, bool suppressMasterContent = false) {
        // Every side except BreakTo.Any throws here, so an implementation that supports right-hand
        // or left-hand breaks must override this member.
        if (side != BreakTo.Any)
            throw new NotSupportedException($"{GetType().Name} does not support page breaks to a right-hand or left-hand page.");
        // Under BreakTo.Any no blank page is inserted, so suppressMasterContent has no page to act
        // on and is not passed on.
        return PageBreak(master);
    }
    /// <summary>Add a blank page with the given page <paramref name="master"/>.</summary>
    /// <param name="suppressMasterContent">Suppress folio as well as background/footer/header on the blank page.</param>
    IContent BlankPage(string? master = null, bool suppressMasterContent = false) {
        // The default always throws; only implementations that override it can add blank pages.
        throw new NotSupportedException($"{GetType().Name} does not support blank pages.");
    }

    /// <summary>Emit artifact marked content of the given <paramref name="type"/>.</summary>
    IContent Artifact(LayerArtifact type) { throw new NotSupportedException($"{GetType().Name} does not support artifact types."); }
    /// <summary>Narrow the content area (<see cref="IMasterBuilder.Margin"/>) for following text.</summary>
    IContent Margins(Length? left = null, Length? right = null) {
        // The default always throws; callers on an implementation that does not override it must
        // narrow the width with Indent instead.
        throw new NotSupportedException($"{GetType().Name} does not support margins.");
    }
    /// <summary>The padding of a wrapping element on each side.</summary>
    IContent Padding(Length top, Length right, Length bottom, Length left) {
        // The default always throws; Box and Container only take one padding for every side.
        throw new NotSupportedException($"{GetType().Name} does not support padding per side.");
    }
    /// <summary>The line style of column-gap rules (the rule colour of
    /// <see cref="Columns(int,Action{IContent},bool,PdfColor?,double,bool)"/> must also be set).</summary>
    IContent ColumnRuleStyle(BorderStyle style) {
        // The default always throws. An override only has a visible effect when Columns was given
        // a rule colour.
        throw new NotSupportedException($"{GetType().Name} does not support column rule styles.");
    }
    /// <summary>Lay out <paramref name="choices"/> (candidate blocks, e.g. detailed text vs. condensed text):
    /// measure each at the available width and place the first that fits in <paramref name="height"/>; if none
    /// fits, the last choice shows truncated. Aligned per <paramref name="align"/>.</summary>
    IContent FirstFit(double height, IReadOnlyList<Action<IContent>> choices, VerticalAlign align = VerticalAlign.Top) {
        // The default always throws; callers cannot fall back to FirstFit on builders that do not
        // override it.
        throw new NotSupportedException($"{GetType().Name} does not support FirstFit.");
    }
}
