/*
 * Decodes the placement attributes of template elements and applies them to content blocks: links
 * and layers, opacity, transforms and perspective, anchoring read from attributes or from a CSS
 * anchor frame, connectors, and the <place> element. Place tries its routes in a fixed order: body
 * area on a fixed page, then letter zone, then relative-to or CSS anchor, then box anchor or plain
 * point. After the box-anchor or plain-point route it adds page-edge, behind-text and wrap
 * settings. Relative and AnchoredByCss return the same tuple shape, so Place unpacks either the
 * same way. ApplyLinkAndLayer and ApplyTransform read the builder's last node, so their result
 * depends on what was placed before them. CSS values count only when the top CSS frame belongs to
 * the element itself.
 */
using Garrarix.Pdf.Barcodes;
using Garrarix.Pdf.Content;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Layout;
using Garrarix.Pdf.Layout.Engine;
using Garrarix.Pdf.Layout.Letters;
using Garrarix.Pdf.Templates.Css;
namespace Garrarix.Pdf.Templates;

/// <summary>Turns finished content into fragments and builds the document.</summary>
internal sealed partial class Renderer
{
    /// <summary>
    /// Applies the element's link (link-href or link-to, with an optional rich or plain
    /// description) and its layer to the block. A relative placement takes only its artifact
    /// and layer.
    /// </summary>
    private void ApplyLinkAndLayer(IContent c, CElement e, Scope s)
    {
        // A relative placement has no box of its own to link.
        if (c is ContentBuilder cb && cb.Nodes is { Count: > 0 } cbNodes && cbNodes[cbNodes.Count - 1] is RelativeNode)
        {
            // For a relative placement only the artifact and the layer are taken; link attributes
            // are not read at all on this path.
            if (Value(e, "artifact", s) is LayerArtifact act)
            {
                c.Artifact(act);
            }
            string? actLayer = Str(e, "layer", s);
            if (actLayer != null && !string.IsNullOrWhiteSpace(actLayer))
            {
                c.Layer(actLayer.Trim());
            }
            return;
        }
        // A rich description takes precedence; the plain string is read only when no rich value
        // exists, and a blank one stays null.
        RichText? rich = RichAttribute(e, "link-description", s);
        string? description = null;
        if (rich == null)
        {
            string? d = Str(e, "link-description", s);
            if (d != null && !string.IsNullOrWhiteSpace(d))
            {
                description = d;
            }
        }
        // link-href wins over link-to: when both are set, link-to is never read.
        string? href = Str(e, "link-href", s);
        if (href != null && !string.IsNullOrWhiteSpace(href))
        {
            string trimmed = href.Trim();
            // The check runs on the trimmed value, while the error message quotes the attribute as
            // written.
            if (!IsAllowedHref(trimmed))
            {
                throw Fail(e.Pos, "AXT0315",
                    $"link-href=\"{href}\" uses a scheme a template may not link to. Use an http, https, mailto or tel address, or a relative one.");
            }
            if (rich != null)
            {
                c.Link(trimmed, rich.Value);
            }
            else
            {
                c.Link(trimmed, description);
            }
        }
        else
        {
            string? link = Str(e, "link-to", s);
            if (link != null && !string.IsNullOrWhiteSpace(link))
            {
                if (rich != null)
                {
                    c.LinkTo(ElementRef.Named(link.Trim()), rich.Value);
                }
                else
                {
                    c.LinkTo(ElementRef.Named(link.Trim()), description);
                }
            }
        }
        // The layer is applied after any link, and also when neither link attribute is set.
        string? layer = Str(e, "layer", s);
        if (layer != null && !string.IsNullOrWhiteSpace(layer))
        {
            c.Layer(layer.Trim());
        }
    }

    /// <summary>
    /// Applies the opacity, transform and perspective of the element to the block, from its
    /// attributes or else from the CSS frame of the element.
    /// </summary>
    private void ApplyTransform(IContent c, CElement e, Scope s)
    {
        CssFrame? frame = _css?.Top;
        // A CSS frame opened for an ancestor gives nothing here; only a frame whose element is
        // this one supplies values.
        CssFrame? own = frame != null && ReferenceEquals(frame.Element, e) ? frame : null;
        // A backdrop takes no opacity attribute; the CSS frame's opacity fills in.
        double? opacity = e.Definition.Attribute("opacity") != null && e.Kind != ElementKind.Backdrop
            ? Number(e, "opacity", s) : (double?)null;
        // ??= keeps any attribute value, even one of 1 or above; the CSS opacity fills in only
        // when the attribute gave none.
        opacity ??= own?.Opacity;
        // A relative placement has no box of its own to fade or transform.
        if (c is ContentBuilder cb && cb.Nodes is { Count: > 0 } nodes && nodes[^1] is RelativeNode)
        {
            // Any opacity below 1 is an error here; a missing opacity, or one of 1 or more, passes
            // silently.
            if (opacity is < 1)
            {
                throw new InvalidOperationException("opacity does not apply to a <place> with relative-to, which has no box of its own; set opacity on the content you place.");
            }
            return;
        }
        // Opacity of 1 or more adds nothing, and values below 0 clamp to 0, so -0.2 becomes 0.
        if (opacity is { } opacity2 && opacity2 < 1)
        {
            c.Opacity(System.Math.Max(0, opacity2));
        }
        // The attribute is read only when the element's definition declares it; otherwise the CSS
        // frame's value is used.
        string? transform = e.Definition.Attribute("transform") == null ? null : Str(e, "transform", s);
        transform ??= own?.Transform;
        string? origin = e.Definition.Attribute("transform-origin") == null ? null : Str(e, "transform-origin", s);
        origin ??= own?.TransformOrigin;
        // An empty transform, or "none" in any letter case, adds nothing. The last argument is
        // true unless the CSS frame marks the backface hidden, so it is also true with no frame.
        if (transform is { Length: > 0 } && !transform.Equals("none", StringComparison.OrdinalIgnoreCase))
        {
            c.Transform(transform, origin, own?.BackfaceHidden != true);
        }
        // Perspective is applied when the frame gives a positive perspective or asks for
        // preserve-3d; the pattern also guarantees own is not null.
        if (own is { Perspective: > 0 } or { Preserve3D: true })
        {
            c.Perspective(own.Perspective, own.PerspectiveOrigin, own.Preserve3D);
        }
    }

    /// <summary>The anchor a CSS position-anchor gave this block, read off its frame.</summary>
    private (ElementRef Target, AnchorPoint From, (Length X, Length Y) Offset, AnchorPoint Origin, AnchorBox Box, TargetFragment Fragment, bool Clamp, ZOrder Paint)? AnchoredByCss(CElement e)
    {
        CssFrame? frame = _css?.Top;
        // Only an anchored frame opened for this very element yields a placement.
        if (frame == null || !frame.IsAnchored || !ReferenceEquals(frame.Element, e))
        {
            return null;
        }
        var insets = frame.Insets ?? new Dictionary<string, Css.CssAnchorInset>();
        // The anchor name comes from the first inset that names one, else from position-anchor;
        // with neither, the call throws.
        string anchor = insets.Values.Select(i => i.Name).FirstOrDefault(n => n != null) ?? frame.PositionAnchor
            ?? throw new InvalidOperationException("Anchor positioning needs an anchor: set position-anchor: --name, or name it in anchor(--name side).");
        // Named insets must all agree; insets without a name follow the chosen anchor.
        if (insets.Values.Any(i => i.Name != null && i.Name != anchor))
        {
            throw new InvalidOperationException("The insets of this element name different anchors in anchor(); one placement has one anchor element.");
        }
        // With no position-area and no insets, every value stays 0: the block's top-left meets the
        // anchor's top-left with no offset.
        double ox = 0, ax = 0, oy = 0, ay = 0, dx = 0, dy = 0;
        // A missing axis in the area falls back to (0.5, 0.5), centring on that axis; the first
        // value becomes the anchor fraction and the second the block's own origin.
        if (frame.PositionArea is { } area)
        {
            (ax, ox) = area.X ?? (0.5, 0.5);
            (ay, oy) = area.Y ?? (0.5, 0.5);
        }
        // left wins over right. left pins the block's left edge (origin 0); right pins its right
        // edge (origin 1) and negates the offset. Example: right with fraction 1 and offset 10
        // gives ax = 1, dx = -10, ox = 1, so the block's right edge sits 10 to the left of the
        // anchor's right edge.
        if (insets.TryGetValue("left", out var left))
        {
            ax = left.Fraction;
            dx = left.Offset;
            ox = 0;
        }
        else if (insets.TryGetValue("right", out var right))
        {
            ax = right.Fraction;
            dx = -right.Offset;
            ox = 1;
        }
        // The vertical axis follows the same rule: top wins over bottom, and a bottom offset is
        // negated.
        if (insets.TryGetValue("top", out var top))
        {
            ay = top.Fraction;
            dy = top.Offset;
            oy = 0;
        }
        else if (insets.TryGetValue("bottom", out var bottom))
        {
            ay = bottom.Fraction;
            dy = -bottom.Offset;
            oy = 1;
        }
        // CSS anchoring always uses the border box, the first fragment, no clamping and painting
        // in front.
        return (Target(anchor), AnchorPoint.At(ax, ay), (dx, dy), AnchorPoint.At(ox, oy),
            AnchorBox.Border, TargetFragment.First, false, ZOrder.InFront);
    }

    /// <summary>relative-to placement decoded, or null when the block places on the page.</summary>
    private (ElementRef Target, AnchorPoint From, (Length X, Length Y) Offset, AnchorPoint Origin, AnchorBox Box, TargetFragment Fragment, bool Clamp, ZOrder Paint)? Relative(CElement e, Scope s)
    {
        string? to = Str(e, "relative-to", s);
        // A missing or empty value, or "page" after trimming, gives null; Place treats "page"
        // separately as a page-edge placement.
        if (to == null || to.Length == 0 || to.Trim() == "page")
        {
            return null;
        }
        // Anchor defaults to top-left, and origin defaults to the same point, so by default the
        // block's corner meets the target's matching corner.
        AnchorPoint from = Point(Value(e, "anchor", s)) ?? Anchor.TopLeft;
        AnchorPoint origin = Point(Value(e, "origin", s)) ?? from;
        (Length X, Length Y) offset = Value(e, "offset", s) is ValueTuple<Length, Length> pair
            ? pair : (RelativeLength(e, "x", s) ?? 0.0, RelativeLength(e, "y", s) ?? 0.0);
        // An offset pair wins over x and y; box and z-order fall back to the default value of
        // their types, fragment to the first.
        return (Target(to), from, offset, origin,
            Value(e, "box", s) is AnchorBox box ? box : default,
            Value(e, "fragment", s) is TargetFragment fragment ? fragment : TargetFragment.First,
            Bool(e, "clamp", s) ?? false,
            Value(e, "z-order", s) is ZOrder plane ? plane : default);
    }

    /// <summary>A relative-to target: a name, or zone:name for a letter-format page box.</summary>
    private static ElementRef Target(string id) =>
        id.StartsWith("zone:", StringComparison.Ordinal)
            ? ElementRef.Zone(id["zone:".Length..])
            : ElementRef.Named(id);

    /// <summary>A point: a named anchor or an anchor point, otherwise null.</summary>
    private static AnchorPoint? Point(object? value) => value switch
    {
        Anchor a => a,
        AnchorPoint p => p,
        _ => null,
    };

    /// <summary>
    /// One of the nine box anchors, or null. A baseline or at(x y) point is measured on an
    /// element, so it is refused here.
    /// </summary>
    private static Anchor? BoxAnchor(object? value) => value switch
    {
        Anchor a => a,
        AnchorPoint => throw new InvalidOperationException("Baseline and at(x y) anchors need relative-to: they are measured on an element. Use one of the nine box anchors to place content on the page."),
        _ => null,
    };

    /// <summary>
    /// A connector's decoded attributes. An absent anchor leaves the point to the engine.
    /// </summary>
    private (ElementRef From, ElementRef To, AnchorPoint? FromAnchor, AnchorPoint? ToAnchor, PdfPen Style, ConnectorArrow Arrow, ConnectorRouting Path, AnchorBox FromBox, ZOrder ZOrder, TargetFragment TargetFragment) Connector(CElement e, Scope s)
    {
        // Without attributes the pen is black, 0.75 wide and solid.
        PdfPen pen = new(Color(e, "stroke", s) ?? DeviceGray.Black, Length(e, "stroke-width", s) ?? 0.75)
        {
            DashStyle = Value(e, "dash", s) is PdfDashStyle dash ? dash : PdfDashStyle.Solid,
        };
        ElementRef from = Target(Str(e, "from", s) ?? string.Empty);
        ElementRef to = Target(Str(e, "to", s) ?? string.Empty);
        AnchorPoint? fromAnchor = Point(Value(e, "from-anchor", s));
        AnchorPoint? toAnchor = Point(Value(e, "to-anchor", s));
        // Defaults: an arrow at the end, Close routing, the content box and painting in front.
        ConnectorArrow arrow = Value(e, "arrow", s) is ConnectorArrow end ? end : ConnectorArrow.End;
        ConnectorRouting routing = Value(e, "routing", s) is ConnectorRouting routed ? routed : ConnectorRouting.Close;
        AnchorBox box = Value(e, "box", s) is AnchorBox b ? b : AnchorBox.Content;
        ZOrder plane = Value(e, "z-order", s) is ZOrder plan ? plan : ZOrder.InFront;
        TargetFragment fragment = Value(e, "fragment", s) is TargetFragment fr ? fr : TargetFragment.First;
        return (from, to, fromAnchor, toAnchor, pen, arrow, routing, box, plane, fragment);
    }

    /// <summary>Refuses 'rotate' on a place positioned in a way a rotation does not apply to.</summary>
    private static void NoPlaceRotation(CElement e, string with)
    {
        // Presence of the attribute alone raises the error, whatever its value.
        if (e.Attributes.ContainsKey("rotate"))
        {
            throw new InvalidOperationException($"'rotate' on <place> does not apply {with}. Remove 'rotate', or place the content by anchor or x and y on a layer.");
        }
    }

    /// <summary>
    /// rotate is always refused first; the earlier routes that succeed return before the page-edge,
    /// z-order and wrap steps run.
    /// </summary>
    private void Place(IContent c, CElement e, Scope s)
    {
        if (e.Attributes.ContainsKey("rotate"))
        {
            throw new InvalidOperationException("'rotate' on <place> applies on a layer of a master. In the flow or on a fixed page, put the content in <rotate degrees> inside the <place>.");
        }
        // The children are rendered only when the engine calls this delegate, into the builder it
        // passes in.
        Action<IContent> content = inner => Blocks(inner, e.Children, s);
        bool avoid = Bool(e, "avoid", s) ?? false;
        // relative-to="page" is a flag, not a target: it skips the relative route and later adds
        // FromPageEdge.
        bool fromPageMargin = Str(e, "relative-to", s)?.Trim() == "page";
        // area is compared exactly, without trimming.
        if (Str(e, "area", s) == "body")
        {
            NoPlaceWrap(e, "with area=\"body\"");
            // The builder must be the current fixed page itself; any other page builder is
            // refused.
            if (c is not IPageBuilder page || !ReferenceEquals(c, _fixedPage))
            {
                throw new InvalidOperationException("<place area=\"body\"> belongs on a fixed <page>.");
            }
            (Length X, Length Y) bodyPoint = (RelativeLength(e, "x", s) ?? 0.0, RelativeLength(e, "y", s) ?? 0.0);
            Length? bodyWidth = RelativeLength(e, "width", s);
            if (bodyWidth == null)
            {
                throw new InvalidOperationException("<place area=\"body\"> needs a width.");
            }
            page.PlaceInBody(bodyPoint, bodyWidth.Value, content);
            return;
        }
        // A zone placement goes onto a layer of this page, with avoid passed through and wrap
        // handled on that layer by PlaceWrap.
        if (Value(e, "zone", s) is LetterZone zone)
        {
            c.OnThisPage(layer =>
            {
                LetterLayout.Place(layer, zone, content, (Func<PageInfo, bool>?)null, avoid, Visibility.Always, default(LayerArtifact?), (string?)null);
                PlaceWrap(layer, e, s);
            });
            return;
        }
        Length? width = RelativeLength(e, "width", s);
        // relative-to attributes win over CSS anchoring; the CSS anchor is consulted only when
        // Relative gives null.
        if (!fromPageMargin && (Relative(e, s) ?? AnchoredByCss(e)) is { } relative)
        {
            NoPlaceWrap(e, "with relative-to");
            var (target, from, offset, origin, box, fragment, clamp, paint) = relative;
            c.Place(target, from, offset, origin, content, width, box, fragment, clamp, paint, avoid);
            return;
        }
        Length? xLength = RelativeLength(e, "x", s), yLength = RelativeLength(e, "y", s);
        // BoxAnchor throws for an anchor point, so a baseline or at(x y) anchor without
        // relative-to fails here.
        if (BoxAnchor(Value(e, "anchor", s)) is { } box0)
        {
            if (xLength == null && yLength == null)
            {
                // With an anchor but no x or y the anchor-only overload is used; if only one is
                // given, the other becomes 0.
                c.Place(box0, content, width);
            }
            else
            {
                c.Place(box0, (xLength ?? 0.0, yLength ?? 0.0), content, width);
            }
        }
        else if (width is { } boxed)
        {
            // Without an anchor, a width selects the sized overload; a missing x or y is 0.
            c.Place((xLength ?? 0.0, yLength ?? 0.0), boxed, content);
        }
        else
        {
            c.Place((xLength ?? 0.0, yLength ?? 0.0), content);
        }
        // The steps from here run after a box-anchor or plain-point placement has been added.
        if (fromPageMargin)
        {
            PlacementContent.FromPageEdge(c);
        }
        // Only Behind changes anything; other z-order values are ignored on this route.
        if (Value(e, "z-order", s) is ZOrder flow && flow == ZOrder.Behind)
        {
            PlacementContent.BehindText(c);
        }
        if (avoid)
        {
            // Wrap settings take effect only with avoid; the wrap mode then defaults to the
            // default value of its type when unset.
            var (shape, outline) = WrapOutline(e, s, "wrap-");
            PlacementContent.WrapText(c, Value(e, "wrap", s) is TextWrap flowWrap ? flowWrap : default, shape, outline, RelativeLength(e, "wrap-gap", s));
            return;
        }
        // Any wrap attribute without avoid is an error, raised after the placement has already
        // been added.
        if (e["wrap"] != null || e["wrap-shape"] != null || e["wrap-outline"] != null || e["wrap-gap"] != null)
        {
            throw new InvalidOperationException("wrap on a <place> needs avoid=\"true\": the text wraps around content it keeps away from.");
        }
    }
}
