using Garrarix.Pdf.Graphics;
using E = Garrarix.Pdf.Layout.Engine;

namespace Garrarix.Pdf.Layout;

/// <summary>A read-only view of one finished page, in page points with a top-left origin.</summary>
public sealed class InspectedPage
{
 /// <summary>
 /// Only From builds a page, so Items always comes from one Walker pass.
 /// </summary>
 InspectedPage(int number, PageSize size, string master, LayoutBox contentArea, LayoutBox bodyArea, bool isImported, IReadOnlyList<InspectedItem> items)
 {
  // Guides, LetterStandard and Start are set by From through their init accessors after this runs,
  // so they keep their defaults until then.
  Number = number; Size = size; Master = master; ContentArea = contentArea; BodyArea = bodyArea; IsImported = isImported; Items = items;
 }

 /// <summary>The one-based page number.</summary>
 public int Number { get; }

 /// <summary>The page size.</summary>
 public PageSize Size { get; }

 /// <summary>The master the page composed on.</summary>
 public string Master { get; }

 /// <summary>The page's content area.</summary>
 public LayoutBox ContentArea { get; }

 /// <summary>The body band the page's flowed text lines through.</summary>
 public LayoutBox BodyArea { get; }

 /// <summary>Whether the page holds imported pages fitted to its layout.</summary>
 public bool IsImported { get; }

 /// <summary>
 /// The visible paint on the page — backgrounds, graphics, groups, and the text lines — in paint order,
 /// bottommost first. Placement marks are excluded; a group is followed by the children inside it and its
 /// <see cref="InspectedItem.Parent"/> points back at the group's index.
 /// </summary>
 public IReadOnlyList<InspectedItem> Items { get; }

 /// <summary>The name of the letter composition's standard, or <see langword="null"/> when the page wasn't built by one.</summary>
 public string? LetterStandard { get; private init; }

 /// <summary>
 /// The standard composition's measurement lines on this page, in the same top-left coordinates as the
 /// <see cref="Items"/>. A page the standard composition did not build reports none.
 /// </summary>
 public IReadOnlyList<InspectedGuide> Guides { get; private init; } = Array.Empty<InspectedGuide>();

 /// <summary>
 /// What opened this page, when the trace index reached it. Every other page — and any page the index
 /// did not reach — reports <see cref="InspectedPageStart.Unknown"/>.
 /// </summary>
 public InspectedPageStart Start { get; private init; } = InspectedPageStart.Unknown;

 internal static InspectedPage From(E.LaidOutPage page, int number, E.LayoutTrace? trace = null)
 {
  // One walker serves all five layers, so indexes and Parent values run on across layers and stay
  // valid for the whole page.
  var walker = new Walker(trace);
  // Layers are walked bottommost first, which is what makes Items paint order. Reordering these
  // calls changes every index.
  walker.Walk(page.Under, InspectedLayer.Background, page.Size);
  walker.Walk(page.Decoration, InspectedLayer.Decoration, page.Size);
  walker.Walk(page.Body, InspectedLayer.Body, page.Size);
  walker.Walk(page.Absolute, InspectedLayer.Placed, page.Size);
  walker.Walk(page.Over, InspectedLayer.Foreground, page.Size);
  // A page with no letter guides reports the empty list, never null.
  return new InspectedPage(number, page.Size, page.Master, LayoutBox.From(page.ContentArea), LayoutBox.From(page.BodyArea),
   page.Imported is not null, walker.Items)
  {
   LetterStandard = page.LetterGuides?.Standard,
   Guides = page.LetterGuides?.Guides ?? Array.Empty<InspectedGuide>(),
   Start = trace?.StartOf(page) ?? InspectedPageStart.Unknown
  };
 }

 /// <summary>Walks one stacking layer, resolving each leaf's extent with the composed transform above it.</summary>
 private sealed class Walker(E.LayoutTrace? trace)
 {
  readonly List<InspectedItem> items = new();
  public List<InspectedItem> Items => items;

  public void Walk(List<E.Drawn> drawn, InspectedLayer layer, PageSize size)
  {
   // Top-level paint has no parent and starts from the identity transform.
   foreach (var child in drawn) Add(child, layer, size, null, E.LayoutAffine.Identity, null);
  }

  void Add(E.Drawn drawn, InspectedLayer layer, PageSize size, int? parent, E.LayoutAffine at, string? parentPath)
  {
   // An item without a trace path of its own takes the path handed down by its enclosing group or
   // wrapper, so children inherit the group's path.
   var path = trace?.PathOf(drawn) ?? parentPath;
   switch (drawn)
   {
    // Placement marks add no item and take no index, so Index stays consecutive over the visible
    // paint.
    case E.AnchorMark or E.RelativeMark or E.BoundsMark or E.SideNoteMark:
     return;
    case E.ConnectorPaint connector:
     // This paint has no extent to resolve, so it reports the whole sheet and ignores the
     // transform above it.
     items.Add(new InspectedItem(items.Count, parent, InspectedItemKind.Canvas, layer, Sheet(size), null, "Connector") { Path = path });
     return;
    case E.ReferenceDrawPaint reference:
     items.Add(new InspectedItem(items.Count, parent, InspectedItemKind.Canvas, layer, Sheet(size), null, reference.Name) { Path = path });
     return;
    case E.TextLine line:
     // Text bounds come from the line's measured text, mapped through the transform above it, not
     // from a stored box.
     items.Add(new InspectedItem(items.Count, parent, InspectedItemKind.Text, layer, at.Bounds(E.DrawnBounds.TextBounds(line)), line.Text, null) { Path = path });
     return;
    case E.BoxPaint box:
     items.Add(new InspectedItem(items.Count, parent, InspectedItemKind.Box, layer, at.Bounds(box.Bounds), null, null) { Path = path });
     return;
    case E.ShapePaint shape:
     items.Add(new InspectedItem(items.Count, parent, InspectedItemKind.Box, layer, at.Bounds(shape.Bounds), null, "Shape") { Path = path });
     return;
    case E.BackdropPaint backdrop:
     items.Add(new InspectedItem(items.Count, parent, InspectedItemKind.Background, layer, at.Bounds(backdrop.Bounds), null, "Backdrop") { Path = path });
     return;
    case E.ContainerPaint container:
     items.Add(new InspectedItem(items.Count, parent, InspectedItemKind.Background, layer, at.Bounds(container.Bounds), null, "Container") { Path = path });
     return;
    case E.BackgroundPaint background:
     items.Add(new InspectedItem(items.Count, parent, InspectedItemKind.Background, layer, at.Bounds(background.Area), null, null) { Path = path });
     return;
    case E.ElementPaint element:
     items.Add(new InspectedItem(items.Count, parent, InspectedItemKind.Element, layer, at.Bounds(element.Bounds), null, element.Name) { Path = path });
     return;
    case E.Group group:
     AddGroup(group, layer, size, parent, at, path);
     return;
    // The wrapper adds no entry of its own; its inner paint takes the wrapper's parent, transform
    // and path.
    case E.LayerFigure inner:
     Add(inner.Paint, layer, size, parent, at, path);
     return;
    case E.SheetCanvasPaint:
     items.Add(new InspectedItem(items.Count, parent, InspectedItemKind.Canvas, layer, Sheet(size), null, null) { Path = path });
     return;
    case E.WatermarkPaint:
     items.Add(new InspectedItem(items.Count, parent, InspectedItemKind.Watermark, layer, Sheet(size), null, null) { Path = path });
     return;
    case E.ImportedPagePaint:
     items.Add(new InspectedItem(items.Count, parent, InspectedItemKind.ImportedPage, layer, Sheet(size), null, null) { Path = path });
     return;
    default:
     // Any paint type not listed still gets an entry, named by its runtime type, with whole-sheet
     // bounds.
     items.Add(new InspectedItem(items.Count, parent, InspectedItemKind.Other, layer, Sheet(size), null, drawn.GetType().Name) { Path = path });
     return;
   }
  }

  void AddGroup(E.Group group, InspectedLayer layer, PageSize size, int? parent, E.LayoutAffine at, string? path)
  {
   var index = items.Count;
   // The slot holds null only until the end of this method. No reader sees it, because children
   // are added after it and read only once they are built.
   items.Add(null!); // reserves the slot so the group precedes its children; overwritten once its extent is known
   // Children resolve through this combined transform. The group's own origin and clip use it or
   // the transform above it as written below.
   var through = at * E.LayoutAffine.Of(group);
   (var x, var y) = through.Map(0, 0);
   // With no children nested inside, the group's own origin is the only extent it provides.
   var bounds = new LayoutBox(x, y, 0, 0);
   var hasChildren = false;
   foreach (var child in group.Items) Add(child, layer, size, index, through, path);
   // Only direct children (Parent equal to this index) widen the box; deeper descendants count
   // through their own group's entry, which was already filled in before its parent reaches this
   // loop. The first child replaces the zero-size origin box instead of joining it, so an origin
   // at 0,0 with one child at 10,10,5,5 gives 10,10,5,5 rather than 0,0,15,15.
   for (var i = index + 1; i < items.Count; i++)
    if (items[i].Parent == index) { bounds = hasChildren ? bounds.Union(items[i].Bounds) : items[i].Bounds; hasChildren = true; }
   // The clip is mapped with the transform above the group, not the group's own. When it misses
   // the children entirely, the result has zero width or height rather than a negative one.
   if (group.Clip is { } clip) bounds = bounds.Intersect(at.Bounds(clip));
   items[index] = new InspectedItem(index, parent, InspectedItemKind.Group, layer, bounds, null,
    group.Visibility == Visibility.Always ? null : group.Visibility.ToString()) { Path = path };
  }

  /// <summary>
  /// The full page in points from the top-left corner, e.g. 0,0,612×792 for a 612×792 page.
  /// </summary>
  static LayoutBox Sheet(PageSize size) => new(0, 0, size.Width, size.Height);
 }
}

/// <summary>One painted item on an <see cref="InspectedPage"/>, with the bounds it occupies in page points.</summary>
public sealed class InspectedItem
{
 internal InspectedItem(int index, int? parent, InspectedItemKind kind, InspectedLayer layer, LayoutBox bounds, string? text, string? name)
 { Index = index; Parent = parent; Kind = kind; Layer = layer; Bounds = bounds; Text = text; Name = name; }

 /// <summary>This item's position in the page's paint order.</summary>
 public int Index { get; }

 /// <summary>
 /// The index of the group this item is nested directly inside, or <see langword="null"/> when it paints
 /// on its own — its siblings all share the parent, which is what one selection covers.
 /// </summary>
 public int? Parent { get; }

 /// <summary>What kind of paint this item is.</summary>
 public InspectedItemKind Kind { get; }

 /// <summary>Which stacking layer the item paints in, below or above the laid-out body.</summary>
 public InspectedLayer Layer { get; }

 /// <summary>The item's outer extent in page points, top-left origin — the box a preview draws around it.</summary>
 public LayoutBox Bounds { get; }

 /// <summary>The text this item paints; set for text items only.</summary>
 public string? Text { get; }

 /// <summary>
 /// The name the author gave the item, when there is one — a laid-out table's name, or the one a group
 /// carries. <see langword="null"/> for anything a page paints on its own.
 /// </summary>
 public string? Name { get; }

 /// <summary>
 /// The layout path of the element this item traces back to — for example <c>LetterLayout/HeadingLevels</c>
 /// — when the layout was composed with trace paths enabled; <see langword="null"/> otherwise, or where the
 /// render layer inserted the paint. An item inside a group that has no path of its own carries the group's.
 /// </summary>
 public string? Path { get; internal init; }
}

/// <summary>One measurement line of a letter composition's standard, in page points with a top-left origin.</summary>
public sealed class InspectedGuide
{
 internal InspectedGuide(InspectedGuideKind kind, string name, LayoutBox bounds) { Kind = kind; Name = name; Bounds = bounds; }

 /// <summary>What the line measures.</summary>
 public InspectedGuideKind Kind { get; }

 /// <summary>The line's name as it appears in the diagram's inventory and table.</summary>
 public string Name { get; }

 /// <summary>The line's extent: a point is a degenerate box, a line a thin one along its axis.</summary>
 public LayoutBox Bounds { get; }
}

/// <summary>
/// An area on an <see cref="InspectedPage"/>, in page points: X grows rightward, Y downward, from the page's
/// top-left corner — the measures a preview draws with, no reversed axis to think about. It is not the PDF
/// rectangle the same area is drawn into, whose Y grows upward from the bottom edge.
/// </summary>
public readonly record struct LayoutBox(double X, double Y, double Width, double Height)
{
 /// <summary>The far edge: <see cref="X"/> plus <see cref="Width"/>.</summary>
 public double Right => X + Width;

 /// <summary>The lower edge, below <see cref="Y"/> on the page: <see cref="Y"/> plus <see cref="Height"/>.</summary>
 public double Bottom => Y + Height;

 /// <summary>Whether the top-left coordinate lies inside the area, edges included.</summary>
 public bool Contains(double x, double y) => x >= X && x <= Right && y >= Y && y <= Bottom;

 /// <summary>
 /// Copied field for field, with no axis flip.
 /// </summary>
 internal static LayoutBox From(E.Rect r) => new(r.X, r.Y, r.Width, r.Height);

 internal LayoutBox Union(LayoutBox o)
 {
  var x = Math.Min(X, o.X); var y = Math.Min(Y, o.Y);
  // Smallest box holding both, e.g. 0,0,10,10 with 5,5,10,10 gives 0,0,15,15.
  return new LayoutBox(x, y, Math.Max(Right, o.Right) - x, Math.Max(Bottom, o.Bottom) - y);
 }

 internal LayoutBox Intersect(LayoutBox o)
 {
  var x = Math.Max(X, o.X); var y = Math.Max(Y, o.Y);
  // Overlap is clamped at zero, e.g. 0,0,10,10 with 20,0,5,5 gives 20,0,0,5 rather than a negative
  // width.
  return new LayoutBox(x, y, Math.Max(0, Math.Min(Right, o.Right) - x), Math.Max(0, Math.Min(Bottom, o.Bottom) - y));
 }
}

/// <summary>What opened an <see cref="InspectedPage"/>, with the path of the element that caused it.</summary>
/// <remarks>
/// Only a page after a flow's first one carries a real answer — the first page of a layout opens it
/// without any cause — and only when the layout was composed with trace paths enabled; otherwise every
/// page answers <see cref="Unknown"/>.
/// </remarks>
public sealed record InspectedPageStart(PageStartReason Reason, string? Path = null)
{
 /// <summary>A page the layout did not open, so there is nothing to report.</summary>
 public static InspectedPageStart Unknown { get; } = new(PageStartReason.Unknown, null);
}

/// <summary>
/// Thrown when content cannot be placed at all — for example text that does not fit on a fresh page with no
/// room left to guess at — as opposed to a <see cref="LayoutDiagnostic"/>, which is reported and tolerated.
/// That a caller's cancellation stops composition is not overflow: it surfaces as
/// <see cref="OperationCanceledException"/>, so the cancel boundary catches cancellation as cancellation
/// instead of this. <see cref="ElementPath"/> names the layout-hierarchy path of the element that could not
/// be placed when it is known, such as <c>LetterLayout/Body/Table1</c>; it is empty otherwise.
/// </summary>
public sealed class LayoutOverflowException : InvalidOperationException
{
 internal const string DocsLink = "https://docs.example/layout/compose.html#when-content-does-not-fit";
 internal const string DocsBase = "https://docs.example/layout/";

 public LayoutOverflowException() : this("The content does not fit.") { }
 /// <summary>
 /// These constructors know no element, so ElementPath is empty rather than null.
 /// </summary>
 public LayoutOverflowException(string message) : base(message) => ElementPath = string.Empty;
 public LayoutOverflowException(string message, Exception innerException) : base(message, innerException) => ElementPath = string.Empty;

 /// <summary>An overflow at <paramref name="elementPath"/>; the path is both named in the message and kept on <see cref="ElementPath"/>.</summary>
 public LayoutOverflowException(string message, string? elementPath)
  : base($"{message} Element: {elementPath}. See {DocsLink}")
  => ElementPath = elementPath ?? string.Empty;

 /// <summary>The layout-hierarchy path of the element that could not be placed, or empty when unknown.</summary>
 public string ElementPath { get; }
}

/// <summary>Result of resolving a layout: its pages and, for every placed element, where each of its boxes landed.</summary>
public sealed class LayoutResult
{
 readonly IReadOnlyDictionary<ElementRef, IReadOnlyList<LayoutFragment>> _fragments;

 internal LayoutResult(IReadOnlyList<PageInfo> pages, IReadOnlyDictionary<ElementRef, IReadOnlyList<LayoutFragment>> fragments, IReadOnlyList<ElementRef> elements, IReadOnlyList<LayoutDiagnostic> diagnostics)
 {
  Pages = pages; _fragments = fragments; Elements = elements; Diagnostics = diagnostics;
 }

 /// <summary>All generated pages, in order.</summary>
 public IReadOnlyList<PageInfo> Pages { get; }

 /// <summary>Number of generated pages.</summary>
 public int PageCount => Pages.Count;

 /// <summary>Every element placed, in placement order.</summary>
 public IReadOnlyList<ElementRef> Elements { get; }

 /// <summary>
 /// Reported layout events: elements that were not placed (<see cref="LayoutFallbackKind"/>) or that a
 /// geometry measure ignored where the element carried a conflicting value (<see cref="LayoutGeometryConflictKind"/>),
 /// with the geometry that won. Empty when nothing was skipped, and empty also for a float placement, which
 /// reports through <see cref="Artworks.FloatDiagnostics"/> instead.
 /// </summary>
 public IReadOnlyList<LayoutDiagnostic> Diagnostics { get; }

 /// <summary>A copy of this result carrying <paramref name="diagnostic"/> after the ones it already reports.</summary>
 internal LayoutResult With(LayoutDiagnostic diagnostic)
  => new(Pages, _fragments, Elements, [.. Diagnostics, diagnostic]);

 /// <summary>A copy of this result carrying <paramref name="diagnostics"/> after the ones it already reports, in order.</summary>
 internal LayoutResult With(IReadOnlyList<LayoutDiagnostic> diagnostics)
  => diagnostics.Count == 0 ? this : new(Pages, _fragments, Elements, [.. Diagnostics, .. diagnostics]);

 /// <summary>Where the element's boxes landed, in order; empty if the element was never placed.</summary>
 public IReadOnlyList<LayoutFragment> this[ElementRef element]
 {
  get
  {
   // A null element throws; an element that was never placed gets an empty list rather than an
   // exception.
   ArgumentNullException.ThrowIfNull(element);
   return _fragments.TryGetValue(element, out var fragments) ? fragments : Array.Empty<LayoutFragment>();
  }
 }

 /// <summary>Whether the element was placed.</summary>
 public bool Contains(ElementRef element)
 {
  ArgumentNullException.ThrowIfNull(element);
  return _fragments.ContainsKey(element);
 }
}

/// <summary>Where one fragment of an element landed.</summary>
public sealed class LayoutFragment
{
 internal LayoutFragment(ElementRef element, int pageNumber, PageSize pageSize, LayoutBox bounds, LayoutBox contentBounds, double? firstBaseline = null, double? lastBaseline = null)
 { Element = element; PageNumber = pageNumber; PageSize = pageSize; Bounds = bounds; ContentBounds = contentBounds; FirstBaseline = firstBaseline; LastBaseline = lastBaseline; }

 /// <summary>The placed element.</summary>
 public ElementRef Element { get; }

 /// <summary>This fragment's zero-based position among the element's fragments; 0 is first.</summary>
 public int Index { get; internal set; }

 /// <summary>The number of fragments the element occupies; with <see cref="Index"/>, derives <see cref="IsFirst"/> and <see cref="IsLast"/>.</summary>
 public int Count { get; internal set; }

 /// <summary>The containing page number, one-based.</summary>
 public int PageNumber { get; }

 /// <summary>The containing page, zero-based.</summary>
 public int PageIndex => PageNumber - 1;

 /// <summary>The containing page's size in points.</summary>
 public PageSize PageSize { get; }

 /// <summary>The fragment's own box.</summary>
 public LayoutBox Bounds { get; }

 /// <summary>The content rectangle this fragment laid out into, which moved when the element was aligned, outdented, or offset.</summary>
 public LayoutBox ContentBounds { get; }

 /// <summary>
 /// Y (from the top-left origin) of the fragment's first text baseline — the authored text cascade's, not a
 /// measured line inside a flowed block, so a paragraph reports its first list item's and an empty container
 /// none. An element overflowing the top of its box reports this negative.
 /// </summary>
 public double? FirstBaseline { get; }

 /// <summary>Y (from the top) of the last text baseline in the fragment, under the authored text cascade — not a measured flow line; an empty container has none.</summary>
 public double? LastBaseline { get; }

 /// <summary>Whether the fragment begins with its authored first-line indent: <see langword="true"/> only when the element is a paragraph (or an empty container) on its first page fragment and its content was not nudged, outdented, or its indent measure changed by a wrap obstacle or multi-column band — which key off <see cref="LayoutDiagnostic"/> geometry conflicts and <see cref="Artworks.FloatDiagnostics"/> wrap conflicts/misses, never text re-wraps. <see langword="null"/> for every other element kind, where the paragraph's first-line indent does not apply at all.</summary>
 public bool? FirstLineIndented { get; internal init; }

 /// <summary>The text measurement this fragment was laid out with, when its element is text; <see langword="null"/> for images, shapes, containers, tables, and every synthesized continuation fragment.</summary>
 internal TextFitting? Fitted { get; init; }

 /// <summary>Whether this is the element's first fragment.</summary>
 public bool IsFirst => Index == 0;

 /// <summary>Whether this is the element's last fragment.</summary>
 public bool IsLast => Index == Count - 1;


 /// <summary>A point on the fragment in layout coordinates (top-left origin); default is the border box.</summary>
 public (double X, double Y) Point(AnchorPoint anchor, AnchorBox box = AnchorBox.Border)
 {
  // Only AnchorBox.Content picks the content rectangle; every other value uses the border box.
  var rect = box == AnchorBox.Content ? ContentBounds : Bounds;
  // The anchor's X is a fraction of the width, e.g. X 0.5 on 72,96,456×24 gives 72 + 228 = 300.
  var x = rect.X + anchor.X * rect.Width;
  // A baseline anchor with no baseline falls back to the box's bottom edge, and in that case the
  // anchor's Y is ignored.
  var y = anchor.Line switch
  {
   AnchorLine.FirstBaseline => FirstBaseline ?? rect.Bottom,
   AnchorLine.LastBaseline => LastBaseline ?? rect.Bottom,
   _ => rect.Y + anchor.Y * rect.Height
  };
  return (x, y);
 }

 /// <summary>The point in PDF coordinates (bottom-left origin), ready for overlays.</summary>
 public PdfPoint PdfPoint(AnchorPoint anchor, AnchorBox box = AnchorBox.Border)
 {
  (var x, var y) = Point(anchor, box);
  // Flips Y about the page height, e.g. y 96 on a 792-point page becomes 696.
  return new PdfPoint(x, PageSize.Height - y);
 }

 /// <summary>The fragment in PDF coordinates (bottom-left origin), ready for overlays.</summary>
 public PdfRectangle PdfBounds(AnchorBox box = AnchorBox.Border)
 {
  var rect = box == AnchorBox.Content ? ContentBounds : Bounds;
  // Left, flipped bottom, right, flipped top. For example 72,96,456×24 on a 792-point page gives
  // 72, 672, 528, 696.
  return new PdfRectangle(rect.X, PageSize.Height - rect.Bottom, rect.Right, PageSize.Height - rect.Y);
 }

 /// <summary>A compact layout-space description, e.g. <c>"H1 on page 2: 72, 96, 456 × 24"</c>.</summary>
 public override string ToString()
  => FormattableString.Invariant($"{Element} on page {PageNumber}: {Bounds.X:0.##}, {Bounds.Y:0.##}, {Bounds.Width:0.##} × {Bounds.Height:0.##}");
}
