using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Imaging;

namespace Garrarix.Pdf.Layout;

/// <summary>
/// One layer of page art, painted outside the content flow.
/// </summary>
public interface ILayer
{
    /// <summary>Float content at an anchor of the page.</summary>
    ILayer Place(Anchor anchor, Action<IContent> content, Length? width = null, Func<PageInfo, bool>? when = null,
                 bool avoid = false, Visibility visibility = Visibility.Always, double opacity = 1,
                 PdfBlendMode? blend = null, double rotate = 0, LayerArtifact? artifact = null, string? layer = null);
    /// <summary>Float content at the anchor plus an (x, y) offset (y down).</summary>
    ILayer Place(Anchor anchor, (Length X, Length Y) offset, Action<IContent> content, Length? width = null,
                 Func<PageInfo, bool>? when = null, bool avoid = false, Visibility visibility = Visibility.Always,
                 double opacity = 1, PdfBlendMode? blend = null, double rotate = 0, LayerArtifact? artifact = null,
                 string? layer = null);
    /// <summary>Float content at a given POINT (x right, y down from the content area's top left).</summary>
    ILayer Place((Length X, Length Y) at, Action<IContent> content, Func<PageInfo, bool>? when = null,
                 bool avoid = false, Visibility visibility = Visibility.Always, double opacity = 1,
                 PdfBlendMode? blend = null, double rotate = 0, LayerArtifact? artifact = null, string? layer = null);
    /// <param name="width">The fixed column width (required).</param>
    ILayer Place((Length X, Length Y) at, Length width, Action<IContent> content, Func<PageInfo, bool>? when = null,
                 bool avoid = false, Visibility visibility = Visibility.Always, double opacity = 1,
                 PdfBlendMode? blend = null, double rotate = 0, LayerArtifact? artifact = null, string? layer = null);
    /// <summary>How flow text wraps around this layer's placed content.</summary>
    /// <param name="outline">The obstacle polygon (fractions of the box) for <see cref="FloatShape.Polygon"/>.</param>
    ILayer Wrap(TextWrap wrap = TextWrap.Largest, FloatShape shape = FloatShape.Rectangle,
        IReadOnlyList<(double X, double Y)>? outline = null);
    /// <summary>Freehand vector drawing on the page.</summary>
    ILayer Canvas(Action<PdfCanvas, Size> draw, Func<PageInfo, bool>? when = null,
                  Visibility visibility = Visibility.Always, double opacity = 1, PdfBlendMode? blend = null,
                  LayerArtifact? artifact = null, string? layer = null);

    // ----- background/foreground art for other sides of the page --------------------------------------

    /// <summary>
    /// Fill <paramref name="area"/> (plus <paramref name="bleed"/> points) with <paramref name="brush"/>.
    /// </summary>
    ILayer Fill(PdfBrush brush, BackgroundArea area = BackgroundArea.Sheet, double bleed = 0,
        double opacity = 1, PdfBlendMode? blend = null, Func<PageInfo, bool>? when = null,
        Visibility visibility = Visibility.Always, LayerArtifact? artifact = null, string? layer = null);

    /// <summary>An image filling <paramref name="area"/> (plus <paramref name="bleed"/> points), sized per
    /// <paramref name="fit"/>/<paramref name="align"/>.</summary>
    ILayer Image(PdfImageXObject src, Fit fit = Fit.Cover, Anchor align = Anchor.Center, double dpi = 72,
                 BackgroundArea area = BackgroundArea.Sheet, double bleed = 0, double opacity = 1,
                 PdfBlendMode? blend = null, Func<PageInfo, bool>? when = null,
                 Visibility visibility = Visibility.Always, LayerArtifact? artifact = null, string? layer = null);
    /// <summary>Sizing at <paramref name="dpi"/>.</summary>
    ILayer Image(ImageFrame src, Fit fit = Fit.Cover, Anchor align = Anchor.Center, double dpi = 72,
                 BackgroundArea area = BackgroundArea.Sheet, double bleed = 0, double opacity = 1,
                 PdfBlendMode? blend = null, Func<PageInfo, bool>? when = null,
                 Visibility visibility = Visibility.Always, LayerArtifact? artifact = null, string? layer = null);
    /// <summary>A vector pattern: <see cref="PatternKind.Hatch"/> (parallel lines, spacing = <paramref name="size"/>), <see cref="PatternKind.Stripes"/>
    /// (half-spaced bars), <see cref="PatternKind.Dots"/>, <see cref="PatternKind.Checker"/> or <see cref="PatternKind.Crosshatch"/>,
    /// tiled over <paramref name="area"/>, optionally on a <paramref name="background"/> colour.</summary>
    ILayer Pattern(PatternKind kind, double size = 8, PdfColor? color = null, PdfColor? background = null,
                   double lineWidth = 0.5, BackgroundArea area = BackgroundArea.Sheet, double bleed = 0,
                   double opacity = 1, PdfBlendMode? blend = null, Func<PageInfo, bool>? when = null,
                   Visibility visibility = Visibility.Always, LayerArtifact? artifact = null, string? layer = null);
    /// <summary>A watermark: <paramref name="text"/> rotated <paramref name="rotate"/>° at
    /// <paramref name="opacity"/>.</summary>
    ILayer Watermark(string text, double size = 96, double opacity = 0.1, double rotate = 45,
                     PdfColor? color = null, Func<PageInfo, bool>? when = null,
                     Visibility visibility = Visibility.Always, LayerArtifact? artifact = null, string? layer = null);
    /// <summary>A page of the PDF at <paramref name="path"/>: first page by default.</summary>
    ILayer Import(string path, int page = 1, Func<PageInfo, bool>? when = null,
                  Visibility visibility = Visibility.Always, double opacity = 1, PdfBlendMode? blend = null,
                  PdfOpenOptions? open = null, LayerArtifact? artifact = null, string? layer = null);
    /// <summary>A page of an in-memory PDF.</summary>
    ILayer Import(ReadOnlyMemory<byte> pdf, int page = 1, Func<PageInfo, bool>? when = null,
                  Visibility visibility = Visibility.Always, double opacity = 1, PdfBlendMode? blend = null,
                  PdfOpenOptions? open = null, LayerArtifact? artifact = null, string? layer = null);

    /// <summary>
    /// Float content relative to the box of the <paramref name="relativeTo"/> target.</summary>
    ILayer Place(ElementRef relativeTo, AnchorPoint anchor, Action<IContent> content, Length? width = null,
                 AnchorBox box = AnchorBox.Border, TargetFragment fragment = TargetFragment.First,
                 bool clampToPage = false, ZOrder zOrder = ZOrder.InFront, bool avoid = false,
                 LayerArtifact? artifact = null, string? layer = null);
    /// <summary>Float content anchored to a target's box, with an offset and an origin point of the placed box.</summary>
    ILayer Place(ElementRef relativeTo, AnchorPoint anchor, (Length X, Length Y) offset, AnchorPoint origin,
                 Action<IContent> content, Length? width = null, AnchorBox box = AnchorBox.Border,
                 TargetFragment fragment = TargetFragment.First, bool clampToPage = false,
                 ZOrder zOrder = ZOrder.InFront, bool avoid = false, LayerArtifact? artifact = null,
                 string? layer = null);

    /// <summary>
    /// A connector from one target to another.</summary>
    ILayer Connect(ElementRef from, ElementRef to, AnchorPoint? fromAnchor = null, AnchorPoint? toAnchor = null,
                   PdfPen? pen = null, ConnectorArrow arrow = ConnectorArrow.End,
                   ConnectorRouting routing = ConnectorRouting.Straight, AnchorBox box = AnchorBox.Border,
                   ZOrder zOrder = ZOrder.InFront, TargetFragment fragment = TargetFragment.First,
                   LayerArtifact? artifact = null, string? layer = null);

    /// <summary>
    /// Draw relative to the laid-out fragments of the <paramref name="after"/> target.</summary>
    ILayer Draw(ElementRef after, Action<PdfCanvas, LayoutFragment> draw, TargetFragment fragment = TargetFragment.Every,
                ZOrder zOrder = ZOrder.InFront);
    /// <summary>Draw relative to the fragments of several targets.</summary>
    ILayer Draw(IReadOnlyList<ElementRef> after, Action<PdfCanvas, IReadOnlyList<LayoutFragment>> draw,
                ZOrder zOrder = ZOrder.InFront);

    /// <summary>Alternate text of the current layer content.</summary>
    ILayer Alt(string text) { throw new NotSupportedException($"{GetType().Name} does not support alternate text."); }
}
