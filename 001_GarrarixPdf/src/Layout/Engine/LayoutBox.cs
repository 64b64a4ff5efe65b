using System.Collections.Generic;
using System.Linq;
using Garrarix.Pdf.Imaging;
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Layout.Engine
{
    /// <summary>
    /// A resolved CSS <c>background-image</c> value with its image, sizing, repeat and
    /// position keys, plus optional per-layer longhands (CSS-values #355).
    /// </summary>
    internal sealed record BackgroundPictureProps
    {
        /// <summary>
        /// Layers the <paramref name="source"/>'s sizing/repeat/position longhands over
        /// <paramref name="layers"/> (CSS-values #355): layer i takes longhand value
        /// <c>[i mod count]</c>, last specified first, in place of the layers' own values. A
        /// shorthand's layers keep theirs in <see cref="Merge"/> unless a later declaration sets longhands.
        /// </summary>
        internal static IReadOnlyList<BackgroundLayerProps> WithLonghands(
            IReadOnlyList<BackgroundLayerProps> layers, BackgroundPictureProps source)
        {
            // A longhand spreads only when its key is set. Without a per-layer list, the source
            // itself acts as a one-item list, so every layer gets the same value.
            var repeat = source.Repeat.HasValue ? source.RepeatLayers ?? [source] : null;
            var position = source.Align.HasValue ? source.PositionLayers ?? [source] : null;
            var sizes = source.SizeSet ? source.SizeLayers ?? [source] : null;
            if (repeat is null && position is null && sizes is null)
            {
                // The same list instance comes back when there are no longhands to spread.
                return layers;
            }

            var result = new BackgroundLayerProps[layers.Count];
            for (var i = 0; i < layers.Count; i++)
            {
                // layer i gets longhand [i mod count], last specified first (CSS-values #355)
                var cycle = layers.Count - 1 - i;
                // A missing picture starts from an all-default one, so the with-expressions have a
                // base to copy from.
                var picture = layers[i].Picture ?? new BackgroundPictureProps();
                if (repeat is not null)
                {
                    var rep = repeat[cycle % repeat.Count];
                    // Repeat and its per-axis modes are copied as a pair so they never come from
                    // different sources. Align and Offset below are paired the same way.
                    picture = picture with { Repeat = rep.Repeat, RepeatModes = rep.RepeatModes };
                }

                if (position is not null)
                {
                    var pos = position[cycle % position.Count];
                    picture = picture with { Align = pos.Align, Offset = pos.Offset };
                }

                if (sizes is not null)
                {
                    var size = sizes[cycle % sizes.Count];
                    // Marking the size as set makes a later Merge treat this layer's size as
                    // explicit.
                    picture = picture with { Fit = size.Fit, Width = size.Width, Height = size.Height, SizeSet = true };
                }

                result[i] = layers[i] with { Picture = picture };
            }

            return result;
        }
        /// <summary>
        /// Combines two background pictures key-wise (CSS cascades shorthand and longhand
        /// properties independently): an image set by the <paramref name="over"/>
        /// background overrides, but unset tiling/size/position keys fall back (inherit)
        /// to the <paramref name="under"/> ones (#247).
        /// </summary>
        public static BackgroundPictureProps? Merge(BackgroundPictureProps? under, BackgroundPictureProps? over)
        {
            // When either side is null, the other is returned as it is, not as a merged copy.
            if (over is null || under is null)
            {
                return over ?? under;
            }

            // When over has no layers, an image set on over drops under's layers. Otherwise
            // under's layers take over's longhands. Layers built from over's images take under's
            // longhands first and then over's, so over wins key by key. Any other layers of over
            // are kept as they are.
            var merged = new BackgroundPictureProps
            {
                Image = over.ImageSet ? over.Image : under.Image,
                Drawing = over.ImageSet ? over.Drawing : under.Drawing,
                ImageSet = over.ImageSet || under.ImageSet,
                Layers = over.Layers is null
                    ? (over.ImageSet || under.Layers is not { } ul ? null : WithLonghands(ul, over))
                    : (over.LayersFromImages ? WithLonghands(WithLonghands(over.Layers, under), over) : over.Layers),
                LayersFromImages = over.Layers is not null ? over.LayersFromImages : (!over.ImageSet && under.LayersFromImages),
                Orientation = over.ImageSet ? over.Orientation : under.Orientation,
                Fit = over.SizeSet ? over.Fit : under.Fit,
                Width = over.SizeSet ? over.Width : under.Width,
                Height = over.SizeSet ? over.Height : under.Height,
                SizeSet = over.SizeSet || under.SizeSet,
                SizeLayers = over.SizeSet ? over.SizeLayers : under.SizeLayers,
                Repeat = over.Repeat ?? under.Repeat,
                RepeatModes = over.Repeat.HasValue ? over.RepeatModes : under.RepeatModes,
                // Over's repeat longhand(s) set the whole repeat config in the cascade —
                // drop the under's repeat layers then (closes #367)
                RepeatLayers = over.Repeat.HasValue ? over.RepeatLayers : under.RepeatLayers,
                Align = over.Align ?? under.Align,
                Offset = over.Align.HasValue ? over.Offset : under.Offset,
                // Over's position longhand(s) set the whole position config — drop the under's
                // position layers then (closes #378)
                PositionLayers = over.Align.HasValue ? over.PositionLayers : under.PositionLayers,
                Dpi = over.Dpi ?? under.Dpi
            };
            return merged;
        }

        public BoxPicture? Resolve()
        {
            if (Image is null && Drawing is null)
            {
                return null;
            }
            // Unset keys resolve to normal orientation, Fit.None, no repeat, the default anchor
            // and 72 dpi.
            var picture = new BoxPicture(Image, Orientation ?? ImageOrientation.Normal,
                Fit ?? Garrarix.Pdf.Layout.Fit.None, Width, Height, Repeat ?? false,
                Align.GetValueOrDefault(), Dpi ?? 72d)
            {
                Drawing = Drawing,
                Modes = RepeatModes,
                Offset = Offset
            };
            return picture;
        }
        /// <summary>Resolved per-image layers, or <c>null</c> when there are none.</summary>
        public IReadOnlyList<BoxLayer>? ResolveLayers()
        {
            // A null or empty layer list both resolve to null.
            if (Layers is not { Count: > 0 } layers)
            {
                return null;
            }
            var resolved = new List<BoxLayer>();
            // A layer is dropped only when it has neither a brush nor a resolvable picture. Order
            // is kept, and the list can come back empty, not null.
            resolved.AddRange(from l in layers
                              select new BoxLayer(l.Brush, l.Picture?.Resolve())
                              into c
                              where c.Brush is not null || c.Picture is not null
                              select c);
            return resolved;
        }

        public PdfImageXObject? Image { get; init; }
        public BoxDrawing? Drawing { get; init; }
        public bool ImageSet { get; init; }
        public IReadOnlyList<BackgroundLayerProps>? Layers { get; init; }
        public bool LayersFromImages { get; init; }
        public IReadOnlyList<BackgroundPictureProps>? RepeatLayers { get; init; }
        public IReadOnlyList<BackgroundPictureProps>? PositionLayers { get; init; }
        public IReadOnlyList<BackgroundPictureProps>? SizeLayers { get; init; }
        public ImageOrientation? Orientation { get; init; }
        public Fit? Fit { get; init; }
        public Length? Width { get; init; }
        public Length? Height { get; init; }
        public bool SizeSet { get; init; }
        public bool? Repeat { get; init; }
        public (PictureRepeat X, PictureRepeat Y)? RepeatModes { get; init; }
        public Anchor? Align { get; init; }
        public (PicturePosition X, PicturePosition Y)? Offset { get; init; }
        public double? Dpi { get; init; }
    }

    /// <summary>One <c>background-image</c> image layer with its own sizing/repeat/position
    /// picture (CSS-values #355). A null Picture means default sizing/repeat/position.</summary>
    internal sealed record BackgroundLayerProps(PdfBrush? Brush, BackgroundPictureProps? Picture);

    /// <summary>One resolved background layer: a brush and its drawn
    /// <see cref="Picture"/> (CSS-values #355).</summary>
    internal sealed record BoxLayer(PdfBrush? Brush, BoxPicture? Picture);
}
