/*
 * Turns compiled template elements into builder calls. Layer places each layer element as a
 * watermark, a connector, a letter zone, or a relative, anchored or absolute placement. Page opens
 * a page or spread and holds the letter standard for its master in _letter while the builder runs.
 * Blocks groups child nodes into text runs, rows of inline-block boxes and keep-together groups.
 * Block paints each element between the page breaks its CSS frame asks for.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garrarix.Pdf;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Layout;
using Garrarix.Pdf.Layout.Letters;

namespace Garrarix.Pdf.Templates;

/// <summary>
/// Walks the compiled template tree against a data scope, drawing to <see cref="IContent"/>
/// through the same builder calls hand-written code uses.
/// </summary>
internal sealed partial class Renderer
{
    // Layer <place> elements: <when> filter, visibility, layer, anchoring, zone etc.
    private void Layer(ILayer layer, IEnumerable<CNode> nodes, Scope scope)
    {
        // Sibling positions are computed over the expanded list, so the indexes here line up with
        // nodeList and not with the raw nodes.
        var nodeList = Expand(nodes, scope).ToList();
        var (siblingPositions, siblingCount) = Siblings(nodeList);
        for (var nodeIndex = 0; nodeIndex < nodeList.Count; nodeIndex++)
        {
            var (n, s) = nodeList[nodeIndex];
            // Text nodes are skipped in a layer, but they still hold an index, so siblingPositions
            // stays aligned with nodeList.
            if (n is not CElement e) continue;
            var siblingPosition = siblingPositions[nodeIndex];
            Guard(e, () => InCss(e, s, siblingPosition, siblingCount, () =>
            {
            var filter = Str(e, "when", s) is { } w ? AxtValues.When(w) : null;
            var rawVisibility = Value(e, "visibility", s);
            // A visibility value of any other type falls back to Visibility.All.
            var visibility = rawVisibility is Visibility typed ? typed : Visibility.All;
            var artifact = Value(e, "artifact", s) is LayerArtifact la ? la : (LayerArtifact?)null;
            // A blank or whitespace-only layer name becomes null, and any other name is trimmed.
            var layerName = Str(e, "layer", s) is { } ln && !string.IsNullOrWhiteSpace(ln) ? ln.Trim() : null;

            // When CSS hides the item in both media, nothing is drawn. When it shows only in
            // print, visibility narrows to PrintOnly.
            var (onPrint, onScreen) = LayerMedia(e, visibility);
            if (!onPrint && !onScreen) return;
            var effective = onPrint && onScreen ? Visibility.All
                : onPrint ? Visibility.PrintOnly
                : Visibility.ScreenOnly;
            // If the media rules narrowed the visibility, the item must be a plain placement.
            // Connectors, relative-to items and CSS-anchored frames cannot show in one medium
            // only.
            if (effective != visibility
                && (e.Kind == ElementKind.Connect || e["relative-to"] != null || FrameOf(e)?.IsAnchored == true))
                throw new InvalidOperationException("display: none inside @media print or @media screen does not apply here: only <place> without relative-to and <watermark> can show in one medium. Hide the item in both media, or not at all.");
            visibility = effective;

            if (e.Kind == ElementKind.Watermark)
            {
                // Defaults used when an attribute is absent: empty text, size 96, opacity .1 and
                // rotation 45.
                layer.Watermark(
                    Str(e, "text", s) ?? string.Empty,
                    Length(e, "size", s) ?? 96, Number(e, "opacity", s) ?? .1, Number(e, "rotate", s) ?? 45,
                    Color(e, "color", s), filter, visibility, artifact, layerName);
                return;
            }
            if (e.Kind == ElementKind.Connect)
            {
                // Connectors take no when filter or visibility. They get only the artifact and
                // layer name besides their own geometry.
                var (from, to, fromAnchor, toAnchor, pen, connectorArrow, connectorRouting, connectorBox, connectorZ, connectorTarget) = Connector(e, s);
                layer.Connect(from, to, fromAnchor, toAnchor, pen, connectorArrow, connectorRouting, connectorBox, connectorZ, connectorTarget, artifact, layerName);
                return;
            }

            var avoid = Bool(e, "avoid", s) ?? false;
            var rotation = Number(e, "rotate", s) ?? 0;
            // An opacity attribute wins. Otherwise the top CSS frame's opacity is used, but only
            // when that frame belongs to this element; failing both, the value is 1.
            var elementOpacity = Number(e, "opacity", s)
                ?? (_css?.Top is { Element: var opacityElement, Opacity: { } fadeOut }
                && ReferenceEquals(opacityElement, e)
                    ? fadeOut
                    : 1);
            // Out-of-range values are pinned: 1.5 becomes 1 and -0.2 becomes 0.
            var opacity = Math.Clamp(elementOpacity, 0, 1);
            // The children are not drawn here. The layer calls this delegate with its own content
            // target.
            Action<IContent> block = c => Blocks(c, e.Children, s);
            // The test looks at whether the zone or relative-to attribute is present, not at its
            // evaluated value.
            if (opacity < 1 && (e["zone"] is not null || e["relative-to"] is not null))
                throw new InvalidOperationException("opacity on a layer <place> does not apply with zone or relative-to; set opacity on the content you place.");
            // Zone placement goes through LetterLayout and refuses a rotation.
            if (Value(e, "zone", s) is LetterZone lz)
            {
                NoPlaceRotation(e, "zone");
                LetterLayout.Place(layer, lz, block, filter, avoid, visibility, artifact, layerName);
                MapPlaced(layer, e);
                PlaceWrap(layer, e, s);
                return;
            }
            // An explicit relative-to is preferred. CSS anchoring applies only when Relative
            // returns null.
            if ((Relative(e, s) ?? AnchoredByCss(e)) is { } rel)
            {
                var (relTarget, relTargetAt, relOffset, relWherePoint, relWhereBox, relFragment, relViewport, relZ) = rel;
                // The target decides where the content shows, not this content's own filter.
                foreach (var name in new[] { "when", "visibility" })
                    if (e.Attributes.ContainsKey(name))
                        throw new InvalidOperationException($"'{name}' does not apply with relative-to: the content shows wherever its target is laid out. Remove '{name}', or place the content without relative-to.");
                // A relative placement accepts neither rotation nor wrap, so both are rejected
                // before anything is placed.
                NoPlaceRotation(e, "relative-to");
                NoPlaceWrap(e, "with relative-to");
                layer.Place(relTarget, relTargetAt, relOffset, relWherePoint, block,
                    RelativeLength(e, "width", s), relWhereBox, relFragment, relViewport, relZ, avoid, artifact, layerName);
                MapPlaced(layer, e);
                return;
            }
            var width = RelativeLength(e, "width", s);
            var x = RelativeLength(e, "x", s);
            var y = RelativeLength(e, "y", s);
            // With an anchor and no offsets, the anchor-only overload is used. With an anchor and
            // one offset, the other offset becomes 0: x=10 and no y give (10, 0).
            if (BoxAnchor(Value(e, "anchor", s)) is { } anchor)
            {
                if (x is null && y is null)
                    layer.Place(anchor, block, width, filter, avoid, visibility, opacity,
                        rotate: rotation, artifact: artifact, layer: layerName);
                else layer.Place(anchor, (x ?? 0, y ?? 0), block, width, filter, avoid, visibility, opacity,
                    rotate: rotation, artifact: artifact, layer: layerName);
            }
            else if (width is { } W)
                layer.Place((x ?? 0, y ?? 0), W, block, filter, avoid, visibility, opacity,
                    rotate: rotation, artifact: artifact, layer: layerName);
            else layer.Place((x ?? 0, y ?? 0), block, filter, avoid, visibility, opacity,
                rotate: rotation, artifact: artifact, layer: layerName);
            // The element is mapped to what was placed, and wrap is set up, only after the
            // placement call returns.
            MapPlaced(layer, e);
            PlaceWrap(layer, e, s);
            }));
        }
    }

    // Document frame: page/spread is one unit per master; gutter widens a spread.
    private void Page(IDocumentBuilder d, CElement e, Scope s)
    {
        // A master name takes precedence over a size, and a missing size falls back to the
        // builder's default page.
        var master = Str(e, "master", s);
        _letter = master is null ? null : LetterOf(master);
        if (e.Kind == ElementKind.Spread)
        {
            // A spread without a gutter gets a gutter of 0.
            var gutter = Length(e, "gutter", s) ?? 0;
            if (master is not null) d.Spread(master, p => Page(e, p, s), gutter);
            else d.Spread(p => Page(e, p, s), gutter);
        }
        else if (master is not null) d.Page(master, p => Page(e, p, s));
        else if (Value(e, "size", s) is PageSize size) d.Page(size, p => Page(e, p, s));
        else d.Page(p => Page(e, p, s));
        // _letter is cleared once the builder call returns, so later pages without a master see no
        // letter standard.
        _letter = null;
    }

    /// <summary>
    /// A null master is looked up as the empty string. An unknown master yields null.
    /// </summary>
    private ILetterStandard? LetterOf(string master)
        => _letters.GetValueOrDefault(master ?? string.Empty);

    // Children as ordinary content calls. Inline headings and paragraphs and bare
    // text group into one run.
    private void Blocks(IContent c, IEnumerable<CNode> nodes, Scope scope, double? spacing = null)
    {
        // run collects inline nodes for one text call. glued collects paint actions for one
        // keep-together group. glueNext records that the previous block asked to avoid a break
        // after itself.
        var run = new List<(CNode Node, Scope Scope)>();
        var any = false;
        List<Action<IContent>>? glued = null;
        var glueNext = false;
        // Consecutive inline-block CSS boxes accumulate until an ordinary block
        // or the end of the children flushes the run via FlushBoxRun.
        var boxes = new List<(CElement Element, Scope Scope, int SiblingPosition)>();
        var nodeList = Expand(nodes, scope).ToList();
        var (siblingPositions, siblingCount) = Siblings(nodeList);

        void Gap()
        {
            // Spacing goes only between emitted blocks. Three blocks with spacing 6 get two spaces
            // of 6.
            if (any && spacing is > 0) c.Space(spacing.Value);
            any = true;
        }

        // A glued group is painted as one atomic block.
        void FlushGlue()
        {
            if (glued == null) return;
            var group = glued;
            glued = null;
            glueNext = false;
            Gap();
            // A group of one is painted directly. Larger groups are wrapped in KeepTogether.
            if (group.Count == 1) group[0](c);
            else c.KeepTogether(inner => group.ForEach(render => render(inner)));
        }

        // Adjacent inline content merges into one text run.
        void FlushRun()
        {
            if (run.Count == 0) return;
            var pieces = new List<Piece>();
            Inline(pieces, run, null, null);
            run.Clear();
            // When Normalize rejects the pieces, nothing is emitted and no gap is counted.
            if (!Normalize(pieces)) return;
            // The pending glued group is painted first, so the blocks keep their document order.
            FlushGlue();
            Gap();
            c.Text(Build(pieces));
        }

        void FlushBoxRun()
        {
            if (boxes.Count == 0) return;
            var row = boxes.ToList();
            boxes.Clear();
            FlushGlue();
            Gap();
            // One auto column per box: three boxes give "auto auto auto".
            c.Grid(string.Join(' ', Enumerable.Repeat("auto", row.Count)), g =>
            {
                foreach (var (box, boxScope, index) in row)
                    InCss(box, boxScope, index, siblingCount, () => g.Cell(inner => Guard(box, () => Block(inner, box, boxScope))));
            });
        }

        for (var nodeIndex = 0; nodeIndex < nodeList.Count; nodeIndex++)
        {
            var (n, s) = nodeList[nodeIndex];
            if (n is CText t)
            {
                // Whitespace between inline-block boxes is dropped so the row stays together. Any
                // other text ends the row.
                if (boxes.Count > 0 && t.IsWhitespace) continue;
                FlushBoxRun(); run.Add((n, s)); continue;
            }
            // Elements that are not allowed in block context join the inline run.
            if (n is not CElement el || (el.Definition.Contexts & Ctx.Blocks) == 0) { FlushBoxRun(); run.Add((n, s)); continue; }
            // The frame is entered only to read its display and break flags.
            var frame = EnterCss(el, s, siblingPositions[nodeIndex], siblingCount, false);
            // Closing before the early returns below keeps enter and leave balanced.
            LeaveCss(frame);
            if (frame?.Hidden == true) continue;
            // A heading or text element displayed inline becomes part of the surrounding text run.
            if (frame?.IsInline == true && (el.Kind is ElementKind.Heading or ElementKind.Text))
            {
                FlushBoxRun();
                run.Add((n, s));
                continue;
            }
            FlushRun();
            if (frame?.Display == "inline-block" && el.Kind == ElementKind.Box)
            {
                boxes.Add((el, s, siblingPositions[nodeIndex]));
                continue;
            }
            FlushBoxRun();
            // The element is painted in its own CSS element, at its place among its siblings.
            var position = siblingPositions[nodeIndex];
            Action<IContent> paint = inner => InCss(el, s, position, siblingCount, () => Guard(el, () => Block(inner, el, s)));
            // The element joins the current group when the previous block avoids a break after it,
            // or this one avoids a break before itself. It does not join when a break is forced
            // before it, or when it is a placement, break, blank page, connector or panel. In
            // every other case a new group starts.
            if (glued is { } && (glueNext || frame?.AvoidBreakBefore == true)
                && frame?.BreakBefore != true
                && el.Kind is not (ElementKind.Place or ElementKind.PageBreak or ElementKind.BlankPage or ElementKind.Connect or ElementKind.Panel))
                glued.Add(paint);
            else
            {
                FlushGlue();
                glued = [paint];
            }
            // A forced break after this element overrides its avoid-break-after.
            glueNext = frame is { AvoidBreakAfter: true, BreakAfter: false };
        }
        // Run, box row and glue are flushed in this order. The first two already paint pending
        // glue ahead of themselves, so the final FlushGlue catches only a trailing group.
        FlushRun();
        FlushBoxRun();
        FlushGlue();
    }

    /// <summary>
    /// One element as a block, with the page breaks its CSS forces before and after it.
    /// </summary>
    private void Block(IContent c, CElement e, Scope s)
    {
        var frame = FrameOf(e);
        // Breaks carry the frame's target, and BlockCore runs between them.
        if (frame is { BreakBefore: true }) c.PageBreak(frame.BreakBeforeTo);
        BlockCore(c, e, s);
        if (frame is { BreakAfter: true }) c.PageBreak(frame.BreakAfterTo);
    }

    // heading<N> -> N; heading uses its level attribute.
    private int HeadingLevel(CElement e, Scope s)
        => e.Definition.Name.Length == 2 ? e.Definition.Name[1] - '0' : Int(e, "level", s) ?? 1;
}
