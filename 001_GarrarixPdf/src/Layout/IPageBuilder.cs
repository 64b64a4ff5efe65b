namespace Garrarix.Pdf.Layout;

using Garrarix.Pdf.Graphics;

/// <summary>Describes an individual page: its size, margins, background and content.</summary>
public interface IPageBuilder : IContent
{
  /// <summary>Sets the size of this page.</summary>
  public IPageBuilder Size(PageSize size);

  /// <summary>Sets the margin, in points, on every edge of this page.</summary>
  public IPageBuilder Margin(double all);

  /// <summary>Sets the margin of each edge separately, in points; an edge that is not given keeps its current margin.</summary>
  public IPageBuilder Margin(double? top = null, double? right = null, double? bottom = null, double? left = null, double? x = null, double? y = null);

  /// <summary>Sets the left and right margins of this page together, without touching the top and bottom margins; an edge that is not given keeps its current margin.</summary>
  public IPageBuilder Margins(Length? left = null, Length? right = null) => throw new NotSupportedException(GetType().Name + " does not support margins.");

  /// <summary>Paints a colour over this whole page.</summary>
  public IPageBuilder Background(PdfColor color);

  /// <summary>Draws anything on the far side of the content, for example a watermark or a frame.</summary>
  public IPageBuilder Background(Action<ILayer> layer);

  /// <summary>Says what is done with content that does not fit between the margins of this page.</summary>
  public IPageBuilder Overflow(Overflow mode);

  /// <summary>Adds a paragraph of text; any <see cref="Length"/> or <see cref="Align"/> left unset is taken from a class and then from the defaults.</summary>
  /// <returns>This page, so calls can be chained.</returns>
  public IPageBuilder Text(string text, Length? size = null, Align? align = null, bool? bold = null, bool? italic = null, PdfColor? color = null, double? lineHeight = null, Length? spaceBefore = null, Length? spaceAfter = null, string? cls = null, int? maxLines = null);

  /// <summary>Adds a paragraph built from spans of styled text; any <see cref="Length"/> or <see cref="Align"/> left unset is taken from a class and then from the defaults.</summary>
  /// <returns>This page, so calls can be chained.</returns>
  public IPageBuilder Text(RichText text, Length? size = null, Align? align = null, bool? bold = null, bool? italic = null, PdfColor? color = null, double? lineHeight = null, Length? spaceBefore = null, Length? spaceAfter = null, string? cls = null, int? maxLines = null);

  /// <summary>Adds a heading of the given level, 1 to 6; any <see cref="Align"/> left unset is taken from a class and then from the defaults.</summary>
  /// <param name="numbered">Whether this heading is numbered when the document numbers its headings.</param>
  /// <param name="toc">Whether this heading goes into the document's table of contents.</param>
  /// <param name="tocTitle">The text given for this heading in the table of contents, instead of <paramref name="text"/>.</param>
  /// <returns>This page, so calls can be chained.</returns>
  public IPageBuilder Heading(int level, string text, Align? align = null, PdfColor? color = null, string? cls = null, bool numbered = true, bool toc = true, string? tocTitle = null);

  /// <summary>Adds a heading of the given level, 1 to 6, whose content is built from spans of styled text; any <see cref="Align"/> left unset is taken from a class and then from the defaults.</summary>
  /// <param name="numbered">Whether this heading is numbered when the document numbers its headings.</param>
  /// <param name="toc">Whether this heading goes into the document's table of contents.</param>
  /// <param name="tocTitle">The text given for this heading in the table of contents, instead of <paramref name="text"/>.</param>
  /// <returns>This page, so calls can be chained.</returns>
  public IPageBuilder Heading(int level, RichText text, Align? align = null, PdfColor? color = null, string? cls = null, bool numbered = true, bool toc = true, string? tocTitle = null);

  /// <summary>Adds empty space between two pieces of content.</summary>
  public IPageBuilder Space(double height);

  /// <summary>Puts its content in a box the full width of this page, so it can be shaded, ruled and padded; any <see cref="Length"/> left unset is taken from a class and then from the defaults.</summary>
  public IPageBuilder Box(Action<IContent> content, Length? padding = null, PdfColor? fill = null, PdfColor? stroke = null, double? strokeWidth = null, double? radius = null, Length? spaceBefore = null, Length? spaceAfter = null, string? cls = null, BoxSplit split = BoxSplit.None);

  /// <summary>Puts its content in a box painted with the given background, padding, corner radius and opacity.</summary>
  public IPageBuilder Container(Action<IContent> content, PdfBrush background, Length padding = default, double radius = 0, double opacity = 1, Length? spaceBefore = null, Length? spaceAfter = null);

  /// <summary>Indents its content as a whole by the given distance, in points.</summary>
  public IPageBuilder Indent(double left, Action<IContent> content);

  /// <summary>Indents its content as a whole by the given distance.</summary>
  public IPageBuilder Indent(Length left, Action<IContent> content);

  /// <summary>Keeps its content on one page.</summary>
  public IPageBuilder KeepTogether(Action<IContent> content);

  /// <summary>Adds a table of rows of cells; any length option left unset is taken from a class and then from the defaults.</summary>
  public IPageBuilder Table(Action<ITable> table, Length? spaceBefore = null, Length? spaceAfter = null);

  /// <summary>Adds a table built from a collection of rows, one table row per value, in order; any length option left unset is taken from a class and then from the defaults.</summary>
  public IPageBuilder Table<T>(IEnumerable<T> rows, Action<ITable<T>> table, Length? spaceBefore = null, Length? spaceAfter = null);

  /// <summary>Adds a table built from a sequence of rows, one table row per value, in order; any length option left unset is taken from a class and then from the defaults.</summary>
  public IPageBuilder Table<T>(IAsyncEnumerable<T> rows, Action<ITable<T>> table, Length? spaceBefore = null, Length? spaceAfter = null);

  /// <summary>Adds a CSS grid whose columns are given by a <c>grid-template-columns</c> list in <paramref name="columns"/>.</summary>
  public IPageBuilder Grid(string columns, Action<IGrid> cells, Length columnGap = default, Length rowGap = default);

  /// <summary>Adds a canvas for vector art, drawn in the rectangle it is given.</summary>
  public IPageBuilder Canvas(double height, Action<PdfCanvas, Size> draw);

  /// <summary>Adds an element placed where the flow puts it.</summary>
  public IPageBuilder Add(IElement element);

  /// <summary>Adds a block placed where the flow puts it.</summary>
  public IPageBuilder Add(IBlock block);

  /// <summary>Places its content against the given side of this page, out of the flow.</summary>
  public IPageBuilder Place(Anchor anchor, Action<IContent> content, Length? width = null);

  /// <summary>Places its content against the given side of this page at the given offset, out of the flow.</summary>
  public IPageBuilder Place(Anchor anchor, (Length X, Length Y) offset, Action<IContent> content, Length? width = null);

  /// <summary>Places its content at the given position on this page, out of the flow.</summary>
  public IPageBuilder Place((Length X, Length Y) at, Action<IContent> content);

  /// <summary>Places its content at the given position on this page, in points, the given width across, out of the flow.</summary>
  public IPageBuilder Place((double X, double Y) at, double width, Action<IContent> content);

  /// <summary>Places its content at the given position on this page, the given width across, out of the flow.</summary>
  public IPageBuilder Place((Length X, Length Y) at, Length width, Action<IContent> content);

  /// <summary>Places its content against the given side of this page at the given offset, the given width across, out of the flow.</summary>
  public IPageBuilder Place(Anchor anchor, (Length X, Length Y) offset, Length width, Action<IContent> content);

  /// <summary>Adds content built from this page's information, for example a page number in a running header.</summary>
  public IPageBuilder Dynamic(Action<IContent, PageInfo> content);

  /// <summary>Draws anything on this page alone.</summary>
  public IPageBuilder OnThisPage(Action<ILayer> layer);

  /// <summary>Gives the next element an id, so other parts of the document can refer to it.</summary>
  public IPageBuilder Id(string id);

  /// <summary>Takes a reference to the next element.</summary>
  public IPageBuilder Ref(out ElementRef element);

  /// <summary>Gives the next element an alternative text, for accessibility.</summary>
  public IPageBuilder Alt(string text);

  /// <summary>Makes the next element a link to a URI, with an optional description.</summary>
  public IPageBuilder Link(string uri, string? description = null);

  /// <summary>Makes the next element a link to a URI, with a description.</summary>
  public IPageBuilder Link(string uri, RichText description);

  /// <summary>Makes the next element a link to <paramref name="target"/>, with a description.</summary>
  public IPageBuilder LinkTo(ElementRef target, RichText description);

  /// <summary>Makes the next element a link to <paramref name="target"/>, with an optional description.</summary>
  public IPageBuilder LinkTo(ElementRef target, string? description = null);

  /// <summary>Makes a <paramref name="width"/> by <paramref name="height"/> rectangle of this page, at <paramref name="x"/> and <paramref name="y"/>, a link to <paramref name="target"/>, with an optional description.</summary>
  public IPageBuilder LinkArea(double x, double y, double width, double height, ElementRef target, string? description = null);

  /// <summary>Makes a <paramref name="width"/> by <paramref name="height"/> rectangle of this page, at <paramref name="x"/> and <paramref name="y"/>, a link to a URI, with an optional description.</summary>
  public IPageBuilder LinkArea(double x, double y, double width, double height, Uri uri, string? description = null);

  /// <summary>Marks the next element as an artifact, so a screen reader ignores it; decorative borders and rules belong here.</summary>
  public IPageBuilder Artifact();

  /// <summary>Starts a named group in the page content stream, which an optional content layer in the document controls the visibility of.</summary>
  public IPageBuilder Layer(string name);

  /// <summary>Sets an element transform that applies to the next element or area.</summary>
  public IPageBuilder Transform(string transform, string? origin = null, bool backfaceVisible = true);

  /// <summary>Sets the supported CSS 3D transform properties that apply to the next element or area.</summary>
  public IPageBuilder Transform(double rotateX = 0, double rotateY = 0, double rotate = 0, double perspective = 0, string? origin = null, bool backfaceVisible = true);

  /// <summary>Sets the opacity that applies to the next element or area.</summary>
  public IPageBuilder Opacity(double opacity);

  /// <summary>Gives the next block a minimum height, in points.</summary>
  public IPageBuilder MinHeight(double height);

  /// <summary>Keeps the next block on the same page as the block after it.</summary>
  public IPageBuilder KeepWithNext(bool keep = true);

  /// <summary>Sets the perspective and 3D origin used by the next element or area.</summary>
  public IPageBuilder Perspective(double distance, string? origin = null, bool preserve3D = false);

  /// <summary>Lays its content out in <paramref name="count"/> columns; when <paramref name="balance"/> is true the columns are balanced.</summary>
  public IPageBuilder Columns(int count, Action<IContent> content, bool balance = true, PdfColor? rule = null, double ruleWidth = 0.5, bool verticalJustify = false);

  /// <summary>Lays its content out in <paramref name="count"/> columns <paramref name="gap"/> points apart; when <paramref name="balance"/> is true the columns are balanced.</summary>
  public IPageBuilder Columns(int count, double gap, Action<IContent> content, bool balance = true, PdfColor? rule = null, double ruleWidth = 0.5, bool verticalJustify = false);

  /// <summary>Lays its content out in <paramref name="count"/> columns <paramref name="gap"/> apart; when <paramref name="balance"/> is true the columns are balanced.</summary>
  public IPageBuilder Columns(int count, Length gap, Action<IContent> content, bool balance = true, PdfColor? rule = null, double ruleWidth = 0.5, bool verticalJustify = false);

  /// <summary>Floats a block of <paramref name="width"/> points against the given side of this page, with the following content wrapping beside it.</summary>
  public IPageBuilder Float(Side side, double width, Action<IContent> content, Length? gap = null, FloatShape shape = FloatShape.Rectangle);

  /// <summary>Floats a block of <paramref name="width"/> points against the given side of this page, with the following content wrapping beside the given outline.</summary>
  public IPageBuilder Float(Side side, double width, IReadOnlyList<(double X, double Y)> outline, Action<IContent> content, Length? gap = null);

  /// <summary>Lays out its content in a shape of the given kind and size, painted with an optional fill and stroke.</summary>
  public IPageBuilder Shape(ShapeKind kind, double width, double height, Action<IContent> content, PdfColor? fill = null, PdfColor? stroke = null, double strokeWidth = 1, Length? padding = null, IReadOnlyList<(double X, double Y)>? outline = null, (double X, double Y)? tail = null);

  /// <summary>Lays out its content in a box of the given size and paints the <paramref name="path"/> around it.</summary>
  public IPageBuilder Shape(PdfPath path, double width, double height, Action<IContent> content, PdfColor? fill = null, PdfColor? stroke = null, double strokeWidth = 1, Length? padding = null);

  /// <summary>Lays out its content over a backdrop of the given kind, colour and opacity.</summary>
  public Garrarix.Pdf.Layout.IPageBuilder Backdrop(Action<IContent> content, TextBackdrop kind = TextBackdrop.Auto, PdfColor? color = null, double opacity = 0.7, Length? padding = null);

  /// <summary>Adds a notice of the given level, with an optional signal word and symbol.</summary>
  public IPageBuilder Notice(NoticeLevel level, Action<IContent> content, string? signalWord = null, Action<IContent>? symbol = null);

  /// <summary>
  /// Adds a sequence of steps built by the given action, numbered from start, which is 1 unless
  /// asked otherwise, with an optional picture width; unlike the members below, it has no default
  /// body, so every page builder must provide it.
  /// </summary>
  public IPageBuilder Steps(Action<ISteps> steps, int start = 1, double? pictureWidth = null);

  /// <summary>Adds the endnotes collected so far, with an optional title heading of the given level.</summary>
  public IPageBuilder Endnotes(string? title = null, int level = 2);

  /// <summary>Lays out its content rotated by the given angle, in degrees, with an optional width.</summary>
  public Garrarix.Pdf.Layout.IPageBuilder Rotate(double degrees, Action<IContent> content, double? width = null);

  /// <summary>Adds a paragraph whose first letter is drawn the given number of lines high; any <see cref="Align"/> left unset is taken from a class and then from the defaults.</summary>
  /// <param name="cls">The paragraph's class.</param>
  /// <param name="capCls">The first letter's class.</param>
  /// <returns>This page, so calls can be chained.</returns>
  public IPageBuilder DropCap(string text, int lines = 3, Align? align = null, string? cls = null, string? capCls = null);

  /// <summary>Lays out the named story in a frame at <paramref name="at"/> of the given size, in points, across <paramref name="columns"/> columns separated by <paramref name="gap"/>.</summary>
  public IPageBuilder Frame(string story, (double X, double Y) at, double width, double height, int columns = 1, Length? gap = null);

  /// <summary>Lays out the named story in a frame at <paramref name="at"/> of the given size, across <paramref name="columns"/> columns separated by <paramref name="gap"/>.</summary>
  public IPageBuilder Frame(string story, (Length X, Length Y) at, Length width, Length? height = null, int columns = 1, Length? gap = null);

  /// <summary>Places its content at the given position in the body of this page, <paramref name="width"/> across.</summary>
  public IPageBuilder PlaceInBody((Length X, Length Y) at, Length width, Action<IContent> content);

  /// <summary>Lays out the named story in the given panel of this sheet, across <paramref name="columns"/> columns separated by <paramref name="gap"/>.</summary>
  public IPageBuilder Frame(string story, int panel, int columns = 1, Length? gap = null);

  /// <summary>Sets how this sheet is folded, with an optional margin and fold guides.</summary>
  public IPageBuilder Fold(FoldKind kind, double? margin = null, bool guides = true);

  /// <summary>Adds content to the given panel of this sheet.</summary>
  public IPageBuilder Panel(int panel, Action<IContent> content);

  /// <summary>Sets this page's bleed and printer's marks: crop marks, registration marks, colour bars and a slug.</summary>
  public IPageBuilder Boxes(double bleed = 0, bool cropMarks = false, bool registrationMarks = false, bool colorBars = false, string? slug = null);

  /// <summary>Gives each side of this page its own padding between its edges and its content.</summary>
  public IPageBuilder Padding(Length top, Length right, Length bottom, Length left) => throw new NotSupportedException(GetType().Name + " does not support padding per side.");

  /// <summary>Draws the rules between this page's <see cref="Columns"/> in this line style.</summary>
  public IPageBuilder ColumnRuleStyle(BorderStyle style) => throw new NotSupportedException(GetType().Name + " does not support column rule styles.");
}
