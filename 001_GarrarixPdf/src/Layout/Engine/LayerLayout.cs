using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Layout;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>
/// Turns one <see cref="LayerItem"/> into a drawn item to be placed: one of a
/// layer's own items, or one of a document overlay's.
/// </summary>
internal static class LayerLayout
{
    /// <summary>
    /// The trim box grown by the bleed, or <paramref name="trim"/> itself without
    /// one. Each edge carries the bleed except the gutter edge, where the spine
    /// needs none.
    /// </summary>
    public static Rect BleedBox(Rect trim, PrintMarksSpec marks)
    {
        // A null marks or a bleed of zero or less leaves the trim box unchanged.
        var bleed = marks?.Bleed ?? 0;

        if (bleed <= 0)
        {
            return trim;
        }

        // Only the gutter side loses its bleed; top and bottom always keep it. Trim (0, 0, 400,
        // 600), bleed 9, gutter left gives (0, -9, 409, 618).
        var left = marks!.Gutter == GutterEdge.Left ? 0 : bleed;
        var right = marks.Gutter == GutterEdge.Right ? 0 : bleed;

        return new Rect(trim.X - left, trim.Y - bleed, trim.Width + left + right, trim.Height + 2 * bleed);
    }

    /// <summary>
    /// Lays one layer item over the whole page, under <paramref name="path"/>.
    /// Returns the drawn item, or null when the item does not apply to the page,
    /// and the band the flow must keep clear of, which only a placed item with
    /// avoid set has.
    /// </summary>
    public static (Drawn? Drawn, Rect? Band) Lay(LayerItem item, PageContext context, IEnumerable<string> path,
        bool layer = false, StructNode? readable = null)
    {
        if (!item.AppliesTo(context.Info))
        {
            return (null, null);
        }

        var size = context.Info.Size;
        var arena = new Rect(0, 0, size.Width, size.Height);

        // A local function, so the array is only built in the one case that uses it, the placed
        // item.
        string[] Path() => [.. path, $"Layer {item.Describe()}"];

        // An explicit artifact kind always wins. Otherwise the kind follows the item type, and a
        // placed, canvas or import item outside a layer gets None.
        var artifact = item.Artifact switch
        {
            LayerArtifact.Background => ArtifactKind.Background,
            LayerArtifact.Pagination => ArtifactKind.Pagination,
            LayerArtifact.Layout => ArtifactKind.Layout,
            LayerArtifact.None => ArtifactKind.Content,
            _ => item switch
            {
                WatermarkLayerItem => ArtifactKind.Watermark,
                PaintLayerItem => ArtifactKind.Background,
                PlaceLayerItem when layer => ArtifactKind.Pagination,
                CanvasLayerItem or ImportLayerItem when layer => ArtifactKind.Background,
                _ => ArtifactKind.None,
            },
        };

        switch (item)
        {
            case PlaceLayerItem placed:
            {
                // Only content enters the readable scope. Drawn items created inside it take it as
                // their Tag, because Drawn.Tag starts from TagScope.Current.
                using var scope = artifact == ArtifactKind.Content
                    ? TagScope.Enter(readable) : default;
                var layout = Layouter.PlaceIn(placed.Placement, placed.Content, arena, context, Path(), out var inner, out var box);

                if (placed.Refs.Count > 0)
                {
                    var watching = new Rect(0, 0, box.Width, inner.Height);
                    inner.Items.Add(DrawnBounds.Mark(placed.Refs, inner.Items, 0, ContentKind.Graphics, watching, null,
                        watching, placed));
                }

                // The placed content comes first, then its absolutely placed
                // items and its overlays.
                var parts = new List<Drawn> { layout };

                parts.AddRange(inner.Absolute);
                parts.AddRange(inner.Overlays);

                // The artifact's box: the placed box alone, or the whole page once
                // absolutely placed items or overlays come along.
                var bounds = inner.Absolute.Count == 0 && inner.Overlays.Count == 0 ? box : arena;
                var drawn = Wrap(parts, item, artifact, bounds);
                (Rect? band, var body) = placed.Avoid ? ((Rect?)box, (Drawn?)drawn) : (null, drawn);

                return (body, band);
            }

            case CanvasLayerItem canvas:
            {
                using var scope = artifact == ArtifactKind.Content
                    ? TagScope.Enter(readable) : default;
                var paint = new SheetCanvasPaint(canvas.Draw, new Size(size.Width, size.Height))
                {
                    PartDraw = canvas.PartDraw,
                };
                var drawn = Wrap([Figure(paint, item, artifact, readable)], item, artifact, arena);

                return (drawn, null);
            }

            case WatermarkLayerItem watermark:
            {
                var drawn = Wrap([WatermarkPaint.Create(watermark, size, context.Text.Root)],
                    item, artifact, arena);

                return (drawn, null);
            }

            case ImportLayerItem import:
            {
                using var scope = artifact == ArtifactKind.Content
                    ? TagScope.Enter(readable) : default;
                var paint = new ImportedPagePaint(import.Source, import.Page)
                {
                    Readable = artifact == ArtifactKind.Content ? readable : null,
                    Alt = import.Alt,
                };
                var drawn = Wrap([paint], item, artifact, arena);

                return (drawn, null);
            }

            case PaintLayerItem paint:
            {
                var source = paint.Area switch
                {
                    BackgroundArea.ContentArea => context.PlacementBox,
                    BackgroundArea.Bleed => LayerLayout.BleedBox(arena, context.Page.Marks),
                    _ => arena,
                };
                // The paint's own bleed grows every side. A source of (0, 0, 100, 50) with Bleed 5
                // becomes (-5, -5, 110, 60).
                var box = new Rect(source.X - paint.Bleed, source.Y - paint.Bleed,
                    source.Width + 2 * paint.Bleed, source.Height + 2 * paint.Bleed);
                // The scope is entered after the box is worked out, so only the figure and group
                // created below fall under it.
                using var scope = artifact == ArtifactKind.Content
                    ? TagScope.Enter(readable) : default;
                var drawn = Wrap([Figure(new BackgroundPaint(box, paint), item, artifact, readable)],
                    item, artifact, box);

                return (drawn, null);
            }

            case RelativeLayerItem relative:
                // A relative item is not wrapped and never reports a band.
                return (new RelativeMark(relative.Spec), null);

            default:
                // Every layer item type needs its own case here; any other type fails the whole
                // layout.
                throw new InvalidOperationException($"Unknown layer item {item.GetType().Name}.");
        }
    }

    /// <summary>
    /// The paint as a Figure under <paramref name="readable"/> when it is content
    /// with alt text; otherwise the paint as it is.
    /// </summary>
    private static Drawn Figure(Drawn paint, LayerItem item, ArtifactKind artifact, StructNode? readable)
    {
        // A Figure tag needs all three: content, a readable node and alt text. Missing any one,
        // the paint is returned untagged.
        if (artifact != ArtifactKind.Content || readable is null || item.Alt is not { } alt)
        {
            return paint;
        }

        var figure = readable.Add(new object(), "Figure");
        figure.Alt = alt;

        return new LayerFigure(paint, figure);
    }

    /// <summary>
    /// One layer's drawn items, with its circumstance — visibility, artifact,
    /// transparency.
    /// </summary>
    private static Group Wrap(IReadOnlyList<Drawn> drawn, LayerItem item, ArtifactKind artifact, Rect bounds)
        => new(drawn, 0, 0)
        {
            Visibility = item.Visibility,
            Layer = item.Layer,
            Artifact = artifact,
            ArtifactBounds = bounds,
            Opacity = item.GroupOpacity,
            Blend = item.GroupBlend,
        };
}
