/*
 * Collects the items of one page layer: the action handed to Build receives this builder, and each
 * fluent call checks its arguments and appends one item to an ordered list. Alt, Wrap, the
 * internal RefPlaced and the private Mark read or change only the most recently added item, so
 * each must come directly after the call that added that item. Placed content goes through
 * AddPlace, relative items through AddRelative, and fills, images, drawings and patterns through
 * AddPaint, each of which checks the settings its items share. After the action has run, Build
 * rejects any canvas or paint item that is in the reading order without alternate text, then
 * returns the list.
 */
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Imaging;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>What <c>Doc.Layer</c> sees: the items are collected when the builder returns, each
/// setting checked as it is added.</summary>
internal sealed class LayerBuilder : ILayer
{
    /// <summary>The bounds, in pt, of each side of a pattern tile — and of both sides of an image
    /// or drawing that repeats: a tenth of a point minimum, 14400 pt maximum.</summary>
    internal const double MinimumTile = 0.1;
    /// <summary>
    /// Both bounds are inclusive in every check below: a tile side of exactly 0.1 or 14400 pt is
    /// accepted, while 0.09 or 14401 pt is not.
    /// </summary>
    internal const double MaximumTile = 14400;

    /// <summary>
    /// Items in the order they were added. Mark, Alt, Wrap and RefPlaced act only on the last
    /// entry, so this order is what ties a follow-up call to its item. Build returns this same
    /// list.
    /// </summary>
    private readonly List<LayerItem> _items = [];

    /// <summary>Builds the layer by handing the declared element an <c>ILayer</c>.</summary>
    public static IReadOnlyList<LayerItem> Build(Action<ILayer> layer)
    {
        ArgumentNullException.ThrowIfNull(layer);
        // A new builder for each call, so items from one layer are never mixed with those of
        // another.
        var builder = new LayerBuilder();
        // The whole action runs before the check below, so an Alt(...) that follows an item has
        // already been applied when the item is tested.
        layer(builder);
        // A figure needs alternate text: a canvas or picture marked artifact: LayerArtifact.None
        // must be described by Alt(...) right after it.
        foreach (var item in builder._items)
        {
            // This pattern matches only an explicit LayerArtifact.None. An item whose artifact was
            // never given has a null Artifact and needs no text. A paint item can reach this state
            // only as a picture, because Mark refuses None for any other paint.
            if (item is { Artifact: LayerArtifact.None, Alt: null }
                and (CanvasLayerItem or PaintLayerItem))
            {
                // Throws on the first offending item it finds, so any later offender is reported
                // only once this one is fixed.
                throw new ArgumentException(
                    "A " + item.Describe() + " item marked artifact: LayerArtifact.None is a figure in " +
                    "the reading order, and a figure needs alternate text: call .Alt(\"...\") right after " +
                    "it, or mark it as an artifact.", nameof(layer));
            }
        }
        // The list itself is returned as the read-only view, not a copy of it.
        return builder._items;
    }

    /// <summary>
    /// Anchors the content to a page anchor with a zero offset. The rotation is checked to be
    /// finite inside the with expression, before AddPlace runs. Mark then gets placed: true, which
    /// is what lets placed content take LayerArtifact.None.
    /// </summary>
    public ILayer Place(Anchor anchor, Action<IContent> content, Length? width = null,
        Func<PageInfo, bool>? when = null, bool avoid = false, Visibility visibility = Visibility.Always,
        double opacity = 1, PdfBlendMode? blend = null, double rotate = 0,
        LayerArtifact? artifact = null, string? layer = null) =>
        AddPlace(ContentBuilder.AnchorAt(anchor, 0, 0, width) with
        { Rotate = ContentBuilder.Finite(rotate, nameof(rotate)) }, content, when, avoid, visibility, opacity, blend)
            .Mark(artifact, layer, placed: true);

    /// <summary>
    /// Works as the overload above, except that the offset's X and Y go to AnchorAt instead of 0,
    /// 0.
    /// </summary>
    public ILayer Place(Anchor anchor, (Length X, Length Y) offset, Action<IContent> content,
        Length? width = null, Func<PageInfo, bool>? when = null, bool avoid = false,
        Visibility visibility = Visibility.Always, double opacity = 1, PdfBlendMode? blend = null, double rotate = 0,
        LayerArtifact? artifact = null, string? layer = null) =>
        AddPlace(ContentBuilder.AnchorAt(anchor, offset.X, offset.Y, width) with
        { Rotate = ContentBuilder.Finite(rotate, nameof(rotate)) }, content, when, avoid, visibility, opacity, blend)
            .Mark(artifact, layer, placed: true);

    /// <summary>
    /// Positions the content at absolute coordinates and passes no width to PositionAt, unlike the
    /// overload below.
    /// </summary>
    public ILayer Place((Length X, Length Y) at, Action<IContent> content, Func<PageInfo, bool>? when = null,
        bool avoid = false, Visibility visibility = Visibility.Always,
        double opacity = 1, PdfBlendMode? blend = null, double rotate = 0,
        LayerArtifact? artifact = null, string? layer = null) =>
        AddPlace(ContentBuilder.PositionAt(at.X, at.Y, null) with
        { Rotate = ContentBuilder.Finite(rotate, nameof(rotate)) }, content, when, avoid, visibility, opacity, blend)
            .Mark(artifact, layer, placed: true);

    public ILayer Place((Length X, Length Y) at, Length width,
        Action<IContent> content, Func<PageInfo, bool>? when = null, bool avoid = false,
        Visibility visibility = Visibility.Always, double opacity = 1, PdfBlendMode? blend = null, double rotate = 0,
        LayerArtifact? artifact = null, string? layer = null) =>
        AddPlace(ContentBuilder.PositionAt(at.X, at.Y, width) with
        { Rotate = ContentBuilder.Finite(rotate, nameof(rotate)) }, content, when, avoid, visibility, opacity, blend)
            .Mark(artifact, layer, placed: true);

    public ILayer Canvas(Action<PdfCanvas, Size> draw, Func<PageInfo, bool>? when = null,
        Visibility visibility = Visibility.Always, double opacity = 1, PdfBlendMode? blend = null,
        LayerArtifact? artifact = null, string? layer = null)
    {
        ArgumentNullException.ThrowIfNull(draw);
        // Opacity and blend are stored as group settings of the canvas item. Visibility is checked
        // before the item is added, but the artifact and layer are checked by Mark only after it
        // is in the list, so a rejected artifact throws with the canvas already added.
        _items.Add(new CanvasLayerItem(draw, when, CheckVisibility(visibility))
            { GroupOpacity = CheckOpacity(opacity), GroupBlend = CheckBlend(blend) });
        return Mark(artifact, layer);
    }

    /// <summary>Adds a canvas whose drawing is also told its <see cref="PartPosition"/>.</summary>
    internal ILayer PartCanvas(Action<PdfCanvas, Size, PartPosition> draw, Func<PageInfo, bool>? when, Visibility visibility)
    {
        ArgumentNullException.ThrowIfNull(draw);
        // The ordinary draw slot gets an empty action and the real drawing goes into PartDraw.
        // Mark is not called, so no artifact or layer is set here, and no opacity or blend either.
        _items.Add(new CanvasLayerItem((_, _) => { }, when, CheckVisibility(visibility)) { PartDraw = draw });
        return this;
    }

    public ILayer Watermark(string text, double size = 96, double opacity = 0.1, double rotate = 45,
        PdfColor? color = null, Func<PageInfo, bool>? when = null,
        Visibility visibility = Visibility.Always, LayerArtifact? artifact = null, string? layer = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        ContentBuilder.Positive(size, nameof(size));
        // The same closed range as CheckOpacity, written inline. The negated pattern also rejects
        // NaN, because NaN fails both comparisons.
        if (opacity is not (>= 0 and <= 1))
        {
            throw new ArgumentOutOfRangeException(nameof(opacity), opacity, "The opacity is between 0 and 1.");
        }
        // The rotation must be finite, and a missing color becomes black. A watermark takes no
        // blend mode.
        _items.Add(new WatermarkLayerItem(text, size, opacity, ContentBuilder.Finite(rotate, nameof(rotate)),
            color ?? DeviceGray.Black, when, CheckVisibility(visibility)));
        return Mark(artifact, layer);
    }

    public ILayer Fill(PdfBrush brush, BackgroundArea area = BackgroundArea.Sheet, double bleed = 0,
        double opacity = 1, PdfBlendMode? blend = null, Func<PageInfo, bool>? when = null,
        Visibility visibility = Visibility.Always, LayerArtifact? artifact = null, string? layer = null)
    {
        ArgumentNullException.ThrowIfNull(brush);
        // A fill is never a picture, so Mark refuses LayerArtifact.None for it and a fill cannot
        // enter the reading order.
        return AddPaint("Fill", area, bleed, opacity, blend, BackgroundPainters.Fill(brush),
                when, visibility)
            .Mark(artifact, layer);
    }

    public ILayer Image(PdfImageXObject src, Fit fit = Fit.Cover, Anchor align = Anchor.Center,
        double dpi = 72, BackgroundArea area = BackgroundArea.Sheet, double bleed = 0, double opacity = 1,
        PdfBlendMode? blend = null, Func<PageInfo, bool>? when = null,
        Visibility visibility = Visibility.Always, LayerArtifact? artifact = null, string? layer = null) =>
        Image(src, ImageOrientation.Normal, fit, align, dpi, area, bleed, opacity, blend, when, visibility, artifact, layer);

    public ILayer Image(ImageFrame src, Fit fit = Fit.Cover, Anchor align = Anchor.Center,
        double dpi = 72, BackgroundArea area = BackgroundArea.Sheet, double bleed = 0, double opacity = 1,
        PdfBlendMode? blend = null, Func<PageInfo, bool>? when = null,
        Visibility visibility = Visibility.Always, LayerArtifact? artifact = null, string? layer = null)
    {
        ArgumentNullException.ThrowIfNull(src);
        // The frame's orientation travels with the image, so the fit works on the turned size.
        return Image(PdfImages.ToXObject(src), src.Orientation, fit, align, dpi, area, bleed,
            opacity, blend, when, visibility, artifact, layer);
    }

    internal ILayer Image(PdfImageXObject src, ImageOrientation orientation, Fit fit, Anchor align, double dpi,
        BackgroundArea area, double bleed, double opacity, PdfBlendMode? blend,
        Func<PageInfo, bool>? when, Visibility visibility, LayerArtifact? artifact, string? layer)
    {
        ArgumentNullException.ThrowIfNull(src);
        // The enum checks run before the dpi check, so an unknown fit or anchor is reported even
        // when the dpi is also out of range.
        if (!Enum.IsDefined(fit)) { throw new ArgumentOutOfRangeException(nameof(fit), fit, "Unknown fit."); }
        if (!Enum.IsDefined(align)) { throw new ArgumentOutOfRangeException(nameof(align), align, "Unknown anchor."); }
        ContentBuilder.Positive(dpi, nameof(dpi));
        // Tiling needs a tile that can be drawn: check it now, while the measure is at hand,
        // rather than once per page while drawing.
        if (fit == Fit.Tile)
        {
            // Measures the image in pt at the given dpi and for the given orientation, so a turned
            // image is checked at the size it will be tiled.
            var (w, h) = BackgroundPainters.NaturalSize(src, dpi, orientation);
            // Testing the smaller and the larger side is the same as testing each side. For
            // example, a 0.05 x 200 pt tile fails because its smaller side is under 0.1, and a 100
            // x 20000 pt tile fails because its larger side is over 14400.
            if (Math.Min(w, h) is < MinimumTile or > MaximumTile
                || Math.Max(w, h) is < MinimumTile or > MaximumTile)
            {
                throw new ArgumentOutOfRangeException(nameof(dpi), dpi,
                    $"At {dpi:0.##} dpi the image is {w:0.###} x {h:0.###} pt; each side must be between " +
                    $"{MinimumTile} and {MaximumTile} pt.");
            }
        }
        // The item name carries the fit, such as Image(Cover). The flag picture: true is what lets
        // Mark accept LayerArtifact.None for it and lets Alt describe it.
        return AddPaint($"Image({fit})", area, bleed, opacity, blend,
                BackgroundPainters.Image(src, fit, align, dpi, orientation),
                when, visibility, picture: true)
            .Mark(artifact, layer);
    }

    /// <summary>
    /// Works like the internal Image, but the natural size is given directly rather than measured
    /// from dpi, and the caller supplies the name used for the item.
    /// </summary>
    internal ILayer Drawing(
        string name,
        Action<PdfCanvas, double, double, double, double> draw, double naturalWidth, double naturalHeight,
        Fit fit, Anchor align, BackgroundArea area, double bleed, double opacity, PdfBlendMode? blend,
        Func<PageInfo, bool>? when, Visibility visibility, LayerArtifact? artifact, string? layer)
    {
        ArgumentNullException.ThrowIfNull(draw);
        if (!Enum.IsDefined(fit)) { throw new ArgumentOutOfRangeException(nameof(fit), fit, "Unknown fit."); }
        if (!Enum.IsDefined(align)) { throw new ArgumentOutOfRangeException(nameof(align), align, "Unknown anchor."); }
        // Same check as an image: a drawing tiles only if its tile has a drawable size.
        if (fit == Fit.Tile && (Math.Min(naturalWidth, naturalHeight) is < MinimumTile or > MaximumTile
            || Math.Max(naturalWidth, naturalHeight) is < MinimumTile or > MaximumTile))
        {
            // There is no dpi here, so the error is reported against fit.
            throw new ArgumentOutOfRangeException(nameof(fit), fit,
                $"The drawing is {naturalWidth:0.###} x {naturalHeight:0.###} pt; to tile it, each side " +
                $"must be between {MinimumTile} and {MaximumTile} pt.");
        }
        return AddPaint($"{name}({fit})", area, bleed, opacity, blend,
                BackgroundPainters.Drawing(draw, naturalWidth, naturalHeight, fit, align),
                when, visibility, picture: true)
            .Mark(artifact, layer);
    }

    public ILayer Pattern(PatternKind kind, double size = 8, PdfColor? color = null, PdfColor? background = null,
        double lineWidth = 0.5, BackgroundArea area = BackgroundArea.Sheet, double bleed = 0, double opacity = 1,
        PdfBlendMode? blend = null, Func<PageInfo, bool>? when = null,
        Visibility visibility = Visibility.Always, LayerArtifact? artifact = null, string? layer = null)
    {
        if (!Enum.IsDefined(kind)) { throw new ArgumentOutOfRangeException(nameof(kind), kind, "Unknown pattern."); }
        // The tile size uses the same inclusive bounds as an image tile, and the negated range
        // also rejects NaN.
        if (size is not (>= MinimumTile and <= MaximumTile))
        {
            throw new ArgumentOutOfRangeException(nameof(size), size,
                $"The tile size is between {MinimumTile} and {MaximumTile} pt.");
        }
        // The line width must be positive and may be at most the largest tile side. It is checked
        // on its own and not against size.
        ContentBuilder.Positive(lineWidth, nameof(lineWidth));
        if (lineWidth > MaximumTile)
        {
            throw new ArgumentOutOfRangeException(nameof(lineWidth), lineWidth,
                $"The line width is at most {MaximumTile} pt.");
        }
        // A missing line color becomes gray at level 0.8, and the background stays null when it is
        // not given.
        return AddPaint($"Pattern({kind})", area, bleed, opacity, blend,
                BackgroundPainters.Pattern(kind, size, color ?? DeviceGray.Of(0.8), background, lineWidth),
                when, visibility)
            .Mark(artifact, layer);
    }

    /// <summary>Checks the settings a paint item shares, wraps its draw action and adds it.</summary>
    private LayerBuilder AddPaint(string name, BackgroundArea area, double bleed, double opacity, PdfBlendMode? blend,
        Action<PdfCanvas, PdfRectangle> paint, Func<PageInfo, bool>? when, Visibility visibility,
        bool picture = false)
    {
        // The area is checked before anything is built. Bleed must be zero or more. The name and
        // the picture flag stored on the item are what Mark and Alt later test.
        if (!Enum.IsDefined(area)) { throw new ArgumentOutOfRangeException(nameof(area), area, "Unknown area."); }
        _items.Add(new PaintLayerItem(name, area, ContentBuilder.NonNegative(bleed, nameof(bleed)), CheckOpacity(opacity), CheckBlend(blend),
            paint, when, CheckVisibility(visibility)) { IsPicture = picture });
        return this;
    }

    public ILayer Import(string path, int page = 1, Func<PageInfo, bool>? when = null,
        Visibility visibility = Visibility.Always, double opacity = 1, PdfBlendMode? blend = null,
        PdfOpenOptions? open = null, LayerArtifact? artifact = null, string? layer = null)
    {
        ArgumentNullException.ThrowIfNull(path);
        // The page is only checked to be at least 1; no upper bound is applied here.
        CheckPage(page);
        _items.Add(new ImportLayerItem(ImportSource.FromFile(path, open), page, when, CheckVisibility(visibility))
            { GroupOpacity = CheckOpacity(opacity), GroupBlend = CheckBlend(blend) });
        return Mark(artifact, layer);
    }

    public ILayer Import(ReadOnlyMemory<byte> pdf, int page = 1, Func<PageInfo, bool>? when = null,
        Visibility visibility = Visibility.Always, double opacity = 1, PdfBlendMode? blend = null,
        PdfOpenOptions? open = null, LayerArtifact? artifact = null, string? layer = null)
    {
        // No null check, since ReadOnlyMemory is a struct. An empty buffer is not refused at this
        // point.
        CheckPage(page);
        _items.Add(new ImportLayerItem(ImportSource.FromMemory(pdf, open), page, when, CheckVisibility(visibility))
            { GroupOpacity = CheckOpacity(opacity), GroupBlend = CheckBlend(blend) });
        return Mark(artifact, layer);
    }

    // Relative placement: content positioned against another element where it lands. Without an
    // offset, the item's own anchor point sits on the same anchor point of its reference.
    public ILayer Place(ElementRef relativeTo, AnchorPoint anchor, Action<IContent> content,
        Length? width = null, AnchorBox box = AnchorBox.Border, TargetFragment fragment = TargetFragment.First,
        bool clampToPage = false, ZOrder zOrder = ZOrder.InFront, bool avoid = false,
        LayerArtifact? artifact = null, string? layer = null) =>
        AddRelative(ContentBuilder.RelativePlace(relativeTo, anchor, (0, 0), anchor, content, width, box, fragment,
            clampToPage, zOrder, avoid), artifact, layer);

    /// <summary>
    /// The general form: the origin point of the placed content goes to the anchor point of the
    /// reference, shifted by the offset. The overload above passes anchor for both points and (0,
    /// 0) as the offset.
    /// </summary>
    public ILayer Place(ElementRef relativeTo, AnchorPoint anchor, (Length X, Length Y) offset, AnchorPoint origin,
        Action<IContent> content, Length? width = null, AnchorBox box = AnchorBox.Border,
        TargetFragment fragment = TargetFragment.First, bool clampToPage = false,
        ZOrder zOrder = ZOrder.InFront, bool avoid = false,
        LayerArtifact? artifact = null, string? layer = null) =>
        AddRelative(ContentBuilder.RelativePlace(relativeTo, anchor, offset, origin, content, width, box, fragment,
            clampToPage, zOrder, avoid), artifact, layer);

    /// <summary>
    /// Endpoint anchors left null are passed on as null to ContentBuilder.Connector. Artifact and
    /// layer are recorded on the spec, as with every relative item.
    /// </summary>
    public ILayer Connect(ElementRef from, ElementRef to, AnchorPoint? fromAnchor = null, AnchorPoint? toAnchor = null,
        PdfPen? pen = null, ConnectorArrow arrow = ConnectorArrow.End, ConnectorRouting routing = ConnectorRouting.Straight,
        AnchorBox box = AnchorBox.Border, ZOrder zOrder = ZOrder.InFront, TargetFragment fragment = TargetFragment.First,
        LayerArtifact? artifact = null, string? layer = null) =>
        AddRelative(ContentBuilder.Connector(from, to, fromAnchor, toAnchor, pen, arrow, routing, box, zOrder, fragment),
            artifact, layer);

    /// <summary>
    /// Takes no artifact or layer, so both are passed as null. By default it draws for every
    /// fragment of the element, while Place and Connect default to the first.
    /// </summary>
    public ILayer Draw(ElementRef after, Action<PdfCanvas, LayoutFragment> draw,
        TargetFragment fragment = TargetFragment.Every, ZOrder zOrder = ZOrder.InFront) =>
        AddRelative(ContentBuilder.Drawing(after, draw, fragment, zOrder), artifact: null, layer: null);

    /// <summary>
    /// The list form has no fragment selector; the drawing receives one list of fragments.
    /// </summary>
    public ILayer Draw(IReadOnlyList<ElementRef> after, Action<PdfCanvas, IReadOnlyList<LayoutFragment>> draw,
        ZOrder zOrder = ZOrder.InFront) =>
        AddRelative(ContentBuilder.Drawing(after, draw, zOrder), artifact: null, layer: null);

    /// <summary>Gives the last added placed entry an anonymous reference, so it can be pointed at.
    /// Only a placed entry takes one — <c>true</c> when it accepted the reference.</summary>
    internal bool RefPlaced(out ElementRef element)
    {
        // An empty list is turned into null so that it falls to the default case. Each successful
        // call adds one more reference to the entry, so two calls leave it with two references.
        switch (_items.Count == 0 ? null : _items[^1])
        {
            case PlaceLayerItem placed:
                element = ElementRef.Anonymous("Place");
                placed.Refs.Add(element);
                return true;
            // Only a relative item whose spec is a RelativePlaceSpec qualifies. Connectors and
            // relative drawings fall through to the default case.
            case RelativeLayerItem { Spec: RelativePlaceSpec spec }:
                element = ElementRef.Anonymous("Place");
                spec.Refs.Add(element);
                return true;
            default:
                // On failure the element is null despite its non-null type, so callers must check
                // the return value first.
                element = null!;
                return false;
        }
    }

    private LayerBuilder AddRelative(RelativeSpec spec, LayerArtifact? artifact = null, string? layer = null)
    {
        // The artifact and layer are recorded on the spec itself before the item joins the list;
        // the private Mark below is not used for relative items.
        spec.Mark(artifact, layer);
        _items.Add(new RelativeLayerItem(spec));
        return this;
    }

    public ILayer Wrap(TextWrap wrap = TextWrap.Largest, FloatShape shape = FloatShape.Rectangle,
        IReadOnlyList<(double X, double Y)>? outline = null)
    {
        // Only an absolute placement with avoid: true qualifies. A relative Place(..., avoid:
        // true) is a RelativeLayerItem and is refused.
        if (_items.Count == 0 || _items[^1] is not PlaceLayerItem { Avoid: true })
        {
            throw new InvalidOperationException(
                "Wrap(...) sets how the flow keeps clear of the item placed just before it with " +
                "avoid: true. Call it right after Place(..., avoid: true).");
        }
        if (!Enum.IsDefined(wrap))
        {
            throw new ArgumentOutOfRangeException(nameof(wrap), wrap,
                "The text runs on the larger side, the left, the right, both sides, or above and below only.");
        }
        if (!Enum.IsDefined(shape))
        {
            throw new ArgumentOutOfRangeException(nameof(shape), shape,
                "The outline is a rectangle, an ellipse or a polygon.");
        }
        // An outline is required only for a polygon. For a rectangle or an ellipse one may still
        // be passed, and it is then checked and stored.
        if (shape == FloatShape.Polygon && outline is null)
        {
            throw new ArgumentException(
                "A polygon outline needs its corners: pass outline:, such as FloatOutline.FromAlpha(image).",
                nameof(outline));
        }
        // The first check has already shown that the last item is a PlaceLayerItem.
        var last = (PlaceLayerItem)_items[^1];
        last.Wrap = wrap;
        last.Shape = shape;
        // Each call overwrites all three settings, so a later Wrap without an outline clears one
        // set by an earlier Wrap on the same item.
        last.Outline = outline is null ? null : ContentBuilder.CheckOutline(outline, nameof(outline));
        return this;
    }

    public ILayer Alt(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Text made only of whitespace is refused as well as empty text.
        if (string.IsNullOrWhiteSpace(text))
        {
            throw new ArgumentException(
                "The alternate text describes the item to readers who cannot see it, so it cannot be empty.",
                nameof(text));
        }
        // The last item must be in the reading order through an explicit LayerArtifact.None and
        // must be a canvas, an imported page or a picture paint. Placed content is refused even
        // when it is marked None.
        if (_items.Count == 0 || _items[^1] is not ({ Artifact: LayerArtifact.None }
            and (CanvasLayerItem or ImportLayerItem or PaintLayerItem { IsPicture: true })))
        {
            throw new InvalidOperationException(
                "Alt(...) gives the alternate text of the canvas, picture or imported page added just " +
                "before it with artifact: LayerArtifact.None. Call it right after such an item; an " +
                "artifact has no alternate text, and placed content describes itself.");
        }
        // A second Alt on the same item replaces the first text.
        _items[^1].Alt = text;
        return this;
    }

    // A flow box at a given position that keeps its width and caps its height.
    internal ILayer PlaceWithin((double X, double Y) at, double width, double maxHeight,
        Overflow overflow, string what, Action<IContent> content,
        Func<PageInfo, bool>? when, bool avoid, Visibility visibility)
    {
        if (!Enum.IsDefined(overflow))
        {
            throw new ArgumentOutOfRangeException(nameof(overflow), overflow, "Unknown overflow.");
        }
        // The width given here goes to PositionAt, and the height cap, overflow mode and What
        // label are set on the placement record. No rotation is set, opacity is 1, there is no
        // blend, and Mark gets no artifact or layer.
        var placement = ContentBuilder.PositionAt(at.X, at.Y, width) with
        {
            MaxHeight = maxHeight,
            Overflow = overflow,
            What = what,
        };
        return AddPlace(placement, content, when, avoid, visibility, 1, blend: null)
            .Mark(artifact: null, layer: null, placed: true);
    }

    private LayerBuilder AddPlace(Placement placement, Action<IContent> content,
        Func<PageInfo, bool>? when, bool avoid, Visibility visibility, double opacity, PdfBlendMode? blend)
    {
        // ContentBuilder.Build runs the content action during this call, before visibility,
        // opacity and blend are checked. The item is added only after every one of these has
        // passed.
        _items.Add(new PlaceLayerItem(placement, ContentBuilder.Build(content),
            avoid, when, CheckVisibility(visibility))
        {
            GroupOpacity = CheckOpacity(opacity),
            GroupBlend = CheckBlend(blend),
        });
        return this;
    }

    /// <summary>Marks the item just added: where it sits and what it belongs to, checked and
    /// recorded. Placed content may always be part of the reading order (<c>placed</c>); otherwise
    /// only a canvas, a picture or an imported page may.</summary>
    private LayerBuilder Mark(LayerArtifact? artifact, string? layer, bool placed = false)
    {
        // Null means no artifact was given, and it skips this check.
        if (artifact is { } a && !Enum.IsDefined(a))
        {
            throw new ArgumentOutOfRangeException(nameof(artifact), artifact, "Unknown artifact type.");
        }
        // Every caller of Mark adds an item first, so the last entry is the item just added.
        var item = _items[^1];
        // Placed content with None passes. A canvas, an imported page or a picture paint with None
        // passes. A fill, a pattern, a watermark or any other non-picture paint with None throws.
        // Any other artifact value, or null, passes for every item.
        if (artifact is LayerArtifact.None && placed is false
            && item is not (CanvasLayerItem or ImportLayerItem)
                and not PaintLayerItem { IsPicture: true })
        {
            throw new ArgumentException(
                "Only placed content, canvases, pictures and imported pages can be part of the reading " +
                "order (artifact: LayerArtifact.None). Mark fills, patterns and watermarks as " +
                "Background, Pagination or Layout.", nameof(artifact));
        }
        // The artifact is stored even when it is null, which replaces whatever the item held
        // before. The layer name is checked and stored in the same way.
        item.Artifact = artifact;
        item.Layer = ContentLayers.CheckName(layer, nameof(layer));
        return this;
    }

    private static double CheckOpacity(double opacity)
    {
        // The value is returned unchanged so it can be used inline in an initializer. Both 0 and 1
        // are allowed, and NaN fails the range.
        if (opacity is not (>= 0 and <= 1))
        {
            throw new ArgumentOutOfRangeException(nameof(opacity), opacity, "The opacity is between 0 and 1.");
        }
        return opacity;
    }

    private static PdfBlendMode? CheckBlend(PdfBlendMode? blend)
    {
        // Null means no blend mode and passes; only a value outside the enum is refused.
        if (blend is { } mode && !Enum.IsDefined(mode))
        {
            throw new ArgumentOutOfRangeException(nameof(blend), blend, "Unknown blend mode.");
        }
        return blend;
    }

    private static void CheckPage(int page)
    {
        // Only the lower bound is checked, and page 1 is the first page.
        if (page < 1) { throw new ArgumentOutOfRangeException(nameof(page), page, "Page numbers start at 1."); }
    }

    private static Visibility CheckVisibility(Visibility visibility)
    {
        // Enum.IsDefined refuses any cast integer that is not a named Visibility value.
        if (!Enum.IsDefined(visibility))
        {
            throw new ArgumentOutOfRangeException(nameof(visibility), visibility, "Unknown visibility.");
        }
        return visibility;
    }
}
