/*
 * Maps CSS box and background declarations onto deferred style actions registered with a
 * CssMapContext. The margin and padding shorthands expand one to four values into four sides in
 * CSS order. The background shorthand, background-image and background-size split their value at
 * commas into layers; Layer reads each shorthand layer into a colour, a brush, picture settings
 * and left-over parts. Layers with several entries are read back to front. The results go to
 * context.Add under keys such as "fill" or "background-picture". Some unsupported parts are
 * reported through context.NotApplied, while a bad value count or an empty layer throws a
 * FormatException.
 */
using System.Globalization;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Layout;
using Garrarix.Pdf.Layout.Engine;

namespace Garrarix.Pdf.Templates.Css;

internal static partial class CssProperties
{
    /// <summary>The margin shorthand, one to four lengths or `auto`, split into the space before and
    /// after a block and its left and right margins.</summary>
    private static void Margin(IReadOnlyList<CssComponent> value, CssMapContext context)
    {
        var parts = CssValues.Parts(value);
        bool hasBadCount;
        // Zero parts, or more than four, is rejected; for example "1pt 2pt 3pt 4pt 5pt" throws.
        if (parts.Count >= 1)
        {
            hasBadCount = parts.Count > 4;
        }
        else
        {
            hasBadCount = true;
        }
        if (hasBadCount) throw new FormatException($"'{CssComponent.ToCss(value)}' is not a margin; write one to four lengths.");

        // Each part becomes a resolved Length, or null when it is the `auto` keyword, so later
        // steps can tell auto apart from an explicit zero.
        var sides = parts.Select(part =>
            part.IsIdent("auto") ? (Length?)null : Relative([part], context.Lengths)).ToList();
        // Follows CSS side order top, right, bottom, left: "10pt 20pt" gives top = bottom = 10pt
        // and right = left = 20pt, and three values reuse the second for the left. The default arm
        // only ever sees four values, because of the count check above.
        var expanded = sides.Count switch
        {
            1 => (sides[0], sides[0], sides[0], sides[0]),
            2 => (sides[0], sides[1], sides[0], sides[1]),
            3 => (sides[0], sides[1], sides[2], sides[1]),
            _ => (sides[0], sides[1], sides[2], sides[3]),
        };
        var (top, right, bottom, left) = expanded;

        // Top and bottom become the space before and after the block, with an auto value counting
        // as 0; each goes through NonNegative along with the whole declaration.
        var before = NonNegative(top ?? (Length)0d, value);
        var after = NonNegative(bottom ?? (Length)0d, value);
        // The lambdas capture the computed lengths and run only later, when the style is built.
        context.Add("space-before", style => SpaceBefore(style, before));
        context.Add("space-after", style => SpaceAfter(style, after));

        // An `auto` left or right margin counts as 0.
        var marginLeft = left ?? Length.FromPoints(0);
        var marginRight = right ?? Length.FromPoints(0);
        context.Add("margin-left", style => style.MarginLeft(marginLeft), marginLeft);
        context.Add("margin-right", style => style.MarginRight(marginRight), marginRight);
        // The note is raised when either side was auto, even though both margins were still added
        // as 0.
        if (left is null || right is null)
        {
            context.NotApplied("margin", "auto does not centre a block; an auto left or right margin counts as 0");
        }
    }

    /// <summary>The padding shorthand, one to four lengths; equal sides in points become one
    /// padding, the rest are set side by side.</summary>
    private static void Padding(IReadOnlyList<CssComponent> value, CssMapContext context)
    {
        // A value that UniformRelative accepts short-circuits everything below, including the
        // count check.
        var relativePadding = CssProperties.UniformRelative(value);
        if (relativePadding is not null)
        {
            context.Add("padding", style => style.Padding(relativePadding.Value));
            return;
        }
        var parts = CssValues.Parts(value);
        bool hasBadCount;
        if (parts.Count >= 1)
        {
            hasBadCount = parts.Count > 4;
        }
        else
        {
            hasBadCount = true;
        }
        if (hasBadCount) throw new FormatException($"'{CssComponent.ToCss(value)}' is not a padding; write one to four lengths.");

        // Every side is resolved and passed through NonNegative before the equality test.
        var sides = parts.Select(part => NonNegative(Relative([part], context.Lengths), value)).ToList();
        // Equal sides in points collapse into one padding call, so "6pt 6pt" becomes Padding(6).
        // Equal sides in a relative unit skip this branch and are set one by one. sides[0] always
        // exists because the count is at least one.
        if (sides.TrueForAll(side => side == sides[0]) && sides[0].Unit == LengthUnit.Point)
        {
            var padding = sides[0].Value;
            context.Add("padding", style => style.Padding(padding), padding);
            return;
        }
        var expanded = sides.Count switch
        {
            1 => (sides[0], sides[0], sides[0], sides[0]),
            2 => (sides[0], sides[1], sides[0], sides[1]),
            3 => (sides[0], sides[1], sides[2], sides[1]),
            _ => (sides[0], sides[1], sides[2], sides[3]),
        };
        var (top, right, bottom, left) = expanded;
        // The pair is (left, top) in points, and it is set only when top equals bottom and left
        // equals right, both in points. For example, "4pt 8pt" gives (8, 4), while "4pt 8pt 5pt"
        // gives null.
        var uniform = top == bottom && left == right && top.Unit == LengthUnit.Point
            && left.Unit == LengthUnit.Point
            ? ((double Value, double Comparand)?)(left.Value, top.Value)
            : null;
        context.Add("padding", style =>
        {
            style.PaddingTop(top);
            style.PaddingRight(right);
            style.PaddingBottom(bottom);
            style.PaddingLeft(left);
        }, uniform);
    }

    /// <summary>The background shorthand: layers separated by commas, each a gradient or a picture
    /// with its repeat, position and size, and a colour on the last layer. Attachment, origin and
    /// clip are reported as not applied.</summary>
    private static void Background(IReadOnlyList<CssComponent> value, CssMapContext context)
    {
        // Layers always returns at least one list, so layers[0] exists even for an empty value.
        var layers = CssProperties.Layers(CssValues.Parts(value));
        if (layers.Count > 1) { SeveralLayers(layers, value, context); return; }
        // A lone layer is also the last one, so it may carry the colour.
        var layer = CssProperties.Layer(layers[0], context, last: true);
        if (layer.Rest.Count > 0)
        {
            context.NotApplied("background", $"'{CssComponent.ToCss(layer.Rest)}' (attachment, origin and clip) is not supported; only the colour, the gradients or pictures, and their repeat, position and size are used");
        }
        if (layer.Color is { } fill) context.Add("fill", style => style.Fill(fill), fill);
        if (layer.Brush is { } brush) context.Add("background", style => style.Background(brush));
        // The picture settings are handed over even when the layer has no url, so the defaults
        // built in Layer still apply.
        CssProperties.Picture(context, "background-picture", layer.Picture);
    }

    /// <summary>Splits the parts into layers at their commas, in declared order.</summary>
    private static List<List<CssComponent>> Layers(List<CssComponent> parts)
    {
        // Starting with one empty layer means a leading comma makes an empty first layer and a
        // trailing comma makes an empty last one.
        var layers = new List<List<CssComponent>> { new() };
        foreach (var part in parts)
        {
            if (part.Is(CssTokenKind.Comma))
            {
                // The check runs before a layer is added, so MaxBackgroundLayers layers are
                // accepted and the comma that would start one more throws.
                if (layers.Count == CssProperties.MaxBackgroundLayers)
                {
                    throw new FormatException(string.Create(CultureInfo.InvariantCulture, $"The background has more than {CssProperties.MaxBackgroundLayers} layers separated by commas; use at most {CssProperties.MaxBackgroundLayers}."));
                }
                layers.Add(new List<CssComponent>());
            }
            else
            {
                layers[layers.Count - 1].Add(part);
            }
        }
        return layers;
    }

    /// <summary>Reads one layer: its colour (on the last layer only), its gradient or picture, and
    /// its repeat, position and size after a slash; what is left over is returned as the rest.</summary>
    private static BackgroundLayer Layer(List<CssComponent> parts, CssMapContext context, bool last)
    {
        PdfColor? paint = null;
        PdfBrush? brush = null;
        string? link = null;
        var repeats = new List<CssComponent>();
        var positions = new List<CssComponent>();
        List<CssComponent>? sizes = null;
        var rest = new List<CssComponent>();
        foreach (var part in parts)
        {
            // Identifiers are lowercased for keyword matching; any other part gets a null word.
            var word = part.Is(CssTokenKind.Ident) ? part.Token!.Value.ToLowerInvariant() : null;
            // Once a slash has opened the size list, cover, contain, auto and length-like parts go
            // there instead of into the position.
            if (sizes is not null && (word is "cover" or "contain" or "auto" || CssProperties.IsSizeLength(part)))
            {
                sizes.Add(part);
                continue;
            }
            // The first gradient or picture is the layer's image.
            if (brush is null && link is null && CssGradients.IsGradient(part)) { brush = CssGradients.Brush(part); continue; }
            // A url is taken only while the layer has no image yet. A second gradient or url falls
            // through to the colour check and then to the rest.
            if (brush is null && link is null && CssProperties.UrlOf(part) is { } address) { link = address; continue; }
            // Repeat keywords are gathered as they come, so more than one can be collected.
            if (word is "repeat" or "no-repeat" or "repeat-x" or "repeat-y" or "space" or "round") { repeats.Add(part); continue; }
            // Lengths before a slash are the position, after it the size.
            if (word is "left" or "right" or "top" or "bottom" or "center"
                || (sizes is null && CssProperties.IsSizeLength(part))) { positions.Add(part); continue; }
            // A slash opens the size list only after at least one position part. Otherwise it
            // falls through to the colour check and ends up in the rest.
            if (sizes is null && positions.Count > 0 && part.Is(CssTokenKind.Delim) && part.Token!.Value == "/")
            {
                sizes = new List<CssComponent>();
                continue;
            }
            // Only the last layer takes a colour, and only its first one; a colour on any other
            // layer lands in the rest.
            if (last && paint is null && TryColor(part) is { } given) { paint = given; continue; }
            rest.Add(part);
        }
        // context.Picture may give null, in which case the image fields below stay empty.
        var file = link is null ? null : context.Picture("background", link);
        var alignment = positions.Count == 0 ? null : BackgroundPosition(positions, context);
        // When no repeat keyword is given, both axes repeat. With no position, Align falls back to
        // the default Anchor and Offset stays null, and Fit starts as None at CssPixelDpi.
        var picture = Repeat(repeats.Count == 0 ? (PictureRepeat.Repeat, PictureRepeat.Repeat) : BackgroundRepeat(repeats)) with
        {
            Image = file?.Image, Drawing = file?.Drawing, Orientation = file?.Orientation, ImageSet = true, Align = alignment?.Item1 ?? default(Anchor),
            Offset = alignment?.Item2,
            Dpi = CssPixelDpi, Fit = Fit.None, SizeSet = true,
        };
        // The size replaces Fit and the dimensions only if a slash was followed by at least one
        // size part and SizeOf returns a value; a trailing slash keeps the defaults.
        if (sizes is not null && sizes.Count > 0 && CssProperties.SizeOf(sizes, context) is { } size) picture = picture with
        {
            Fit = size.Item1, Width = size.Item2, Height = size.Item3,
        };
        return new BackgroundLayer(paint, brush, picture, rest);
    }

    /// <summary>A background of several layers, read back to front; the colour comes from the last
    /// layer and is painted beneath all of them.</summary>
    private static void SeveralLayers(List<List<CssComponent>> parts, IReadOnlyList<CssComponent> value, CssMapContext context)
    {
        // An empty layer anywhere is rejected, for example "url(a.png), , red".
        if (parts.Any(p => p.Count == 0)) throw new FormatException($"'{CssComponent.ToCss(value)}' has an empty background layer; write a gradient or a picture between the commas.");
        var layers = new List<BackgroundLayerProps>();
        PdfColor? paint = null;
        // The walk runs from the last declared layer to the first, so the list is built back to
        // front and the first iteration is the one marked last.
        for (var index = parts.Count - 1; index >= 0; index--)
        {
            var layer = CssProperties.Layer(parts[index], context, last: index == parts.Count - 1);
            if (layer.Rest.Count > 0)
            {
                context.NotApplied("background", $"'{CssComponent.ToCss(layer.Rest)}' (a colour in a layer other than the last, attachment, origin and clip) is not supported; only the colour of the last layer, the gradients or pictures, and their repeat, position and size are used");
            }
            // Only the last layer can yield a colour, and it is read first, so paint never comes
            // from any other layer.
            paint ??= layer.Color;
            layers.Add(new BackgroundLayerProps(layer.Brush, layer.Picture));
        }
        if (paint is { } fill) context.Add("fill", style => style.Fill(fill), fill);
        // Each layer keeps its own repeat, position and size, listed front to back.
        var pictures = layers.Select(l => l.Picture).Reverse().ToList();
        // The front layer's settings serve as the base, with its image cleared because each entry
        // in Layers carries its own. Layers stays back to front, while the repeat, position and
        // size lists are front to back.
        CssProperties.Picture(context, "background-picture", pictures[0] with { Image = null, Drawing = null, Orientation = null, ImageSet = true, Layers = layers, RepeatLayers = pictures, PositionLayers = pictures, SizeLayers = pictures });
    }

    /// <summary>Hands one part of the background picture to the style builder.</summary>
    private static void Picture(CssMapContext context, string key, BackgroundPictureProps part) =>
        context.Add(key, style => { if (style is StyleBuilder builder) builder.BackgroundPicturePart(part); });

    /// <summary>The link of a url(...), quoted or not, or null.</summary>
    internal static string? UrlOf(CssComponent part)
    {
        // A Url token holds the unquoted link; after trimming, a blank link counts as no link.
        if (part.Is(CssTokenKind.Url))
        {
            var address = part.Token!.Value.Trim();
            return address.Length > 0 ? address : null;
        }
        // The function form takes the first string child, so url("a.png") yields a.png.
        if (part.FunctionName == "url" && part.Children.FirstOrDefault(child => child.Is(CssTokenKind.String)) is { } quoted)
        {
            var address = quoted.Token!.Value.Trim();
            return address.Length > 0 ? address : null;
        }
        return null;
    }

    /// <summary>Whether a part is a number, percentage or dimension token, or a calc().</summary>
    private static bool IsSizeLength(CssComponent part) =>
        (part.Kind == CssComponentKind.Token
            && part.Token!.Kind is CssTokenKind.Number or CssTokenKind.Percentage or CssTokenKind.Dimension)
        || part.FunctionName == "calc";

    /// <summary>The background-image property: none, a gradient, a picture, or several of them
    /// separated by commas.</summary>
    private static void BackgroundImage(IReadOnlyList<CssComponent> value, CssMapContext context)
    {
        // The base settings only mark the image as set, so "none" clears any picture image.
        var standing = new BackgroundPictureProps { ImageSet = true };
        if (CssValues.Keyword(value) == "none") { Picture(context, "background-picture-image", standing); return; }
        var parts = CssValues.Parts(value);
        var layers = Layers(parts);
        if (layers != null && layers.Count > 1) { ImageLayers(layers, value, context); return; }
        // A single gradient becomes the background brush and also clears the picture image.
        if (parts.Count == 1 && CssGradients.IsGradient(parts[0]))
        {
            var brush = CssGradients.Brush(parts[0]);
            context.Add("background", style => style.Background(brush));
            Picture(context, "background-picture-image", standing);
            return;
        }
        if (parts.Count == 1 && CssProperties.UrlOf(parts[0]) is { } address)
        {
            var file = context.Picture("background-image", address);
            // An unresolved picture keeps the base settings, leaving the image empty.
            Picture(context, "background-picture-image", file is null ? standing : standing with
            {
                Image = file.Image, Drawing = file.Drawing, Orientation = file.Orientation, Dpi = CssPixelDpi,
            });
            return;
        }
        // Any other single value is only reported as not applied, while in the several-layer path
        // it throws.
        context.NotApplied("background-image", $"'{CssComponent.ToCss(value)}' is not supported; a gradient or a picture is, such as linear-gradient(to right, #0a66a3, #7dd3fc) or url(paper.png), or several separated by commas");
    }

    /// <summary>Several background images, each a gradient or a picture, read back to front.</summary>
    private static void ImageLayers(List<List<CssComponent>> parts, IReadOnlyList<CssComponent> value, CssMapContext context)
    {
        var layers = new List<BackgroundLayerProps>();
        for (var index = parts.Count - 1; index >= 0; index--)
        {
            // Each layer starts as repeating on both axes, anchored top left, unfitted, at
            // CssPixelDpi.
            var repeat = CssProperties.Repeat((PictureRepeat.Repeat, PictureRepeat.Repeat)) with
            {
                ImageSet = true, Align = Anchor.TopLeft, Fit = Fit.None, SizeSet = true, Dpi = CssPixelDpi,
            };
            // The list pattern matches only a layer made of exactly one part, so "url(a.png)
            // repeat" falls through to the error.
            if (parts[index] is [var gradient] && CssGradients.IsGradient(gradient))
            {
                layers.Add(new BackgroundLayerProps(CssGradients.Brush(gradient), repeat));
                continue;
            }
            if (parts[index] is [var part] && CssProperties.UrlOf(part) is { } address)
            {
                var file = context.Picture("background-image", address);
                layers.Add(new BackgroundLayerProps(null, repeat with
                {
                    Image = file?.Image, Drawing = file?.Drawing, Orientation = file?.Orientation,
                }));
                continue;
            }
            throw new FormatException(parts[index].Count == 0
                ? $"'{CssComponent.ToCss(value)}' has an empty image between its commas; write a gradient or a picture for each layer."
                : $"'{CssComponent.ToCss(parts[index])}' is not a background image; write a gradient, such as linear-gradient(#fff, #eee), or a picture, such as url(paper.png).");
        }
        // LayersFromImages marks these layers as coming from background-image rather than from the
        // shorthand.
        Picture(context, "background-picture-image", new BackgroundPictureProps { ImageSet = true, Layers = layers, LayersFromImages = true });
    }

    /// <summary>The background-size property, one size per layer.</summary>
    private static void BackgroundSize(IReadOnlyList<CssComponent> value, CssMapContext context)
    {
        // A layer whose size SizeOf cannot read gives null, which makes PerLayer throw.
        var sizes = CssProperties.PerLayer(value, part =>
            CssProperties.SizeOf(part, context) is var size && size is not null
                ? new BackgroundPictureProps { Fit = size.Value.Item1, Width = size.Value.Item2, Height = size.Value.Item3, SizeSet = true }
                : null);
        // One size is used as is. With several, the first size serves as the base and SizeLayers
        // lists them all in declared order.
        Picture(context, "background-size", sizes.Count == 1 ? sizes[0] : sizes[0] with { SizeLayers = sizes });
    }

    /// <summary>Reads one value for each comma-separated layer; an empty or invalid value is an
    /// error.</summary>
    private static List<BackgroundPictureProps> PerLayer(IReadOnlyList<CssComponent> value, Func<List<CssComponent>, BackgroundPictureProps?> read)
    {
        // All layers are checked for emptiness before any is read, so the empty-value error takes
        // precedence over an invalid value.
        var parts = Layers(CssValues.Parts(value));
        if (parts.Any(p => p.Count == 0)) throw new FormatException($"'{CssComponent.ToCss(value)}' has an empty value between its commas; write one value for each layer.");
        return parts.Select(part => read(part) ?? throw new FormatException($"'{CssComponent.ToCss(part)}' in '{CssComponent.ToCss(value)}' is not a valid value; write one valid value for each layer.")).ToList();
    }
}
