using System.Globalization;
using Garrarix.Pdf.Files;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Imaging;
using Garrarix.Pdf.Layout;
using Garrarix.Pdf.Layout.Engine;
using Garrarix.Pdf.Layout.Letters;
using Garrarix.Pdf.Svg;

namespace Garrarix.Pdf.Templates;

internal sealed partial class Renderer
{
    // -- pictures ------------------------------------------------------------------------------

    private (ImageFrame? Image, SvgDocument? Svg) Picture(CElement e, Scope s)
    {
        // A static, already-decoded picture renders as it is; a picture a template binds is
        // decoded from its data this render and memoized by the URI, so the same picture is
        // one image object. A binding with no value renders nothing. While the render only
        // collects the references it wants, a reference that is not a data URI is noted for
        // fetching and nothing is drawn yet.
        var src = e["src"];
        // An unbound src means the picture is static: its image or SVG was decoded ahead of time
        // and is returned as it is.
        if (src is null || src.Bound is null)
            return (e.Image, e.Svg);
        // Surrounding whitespace is trimmed, so a binding that yields only spaces counts as empty
        // and draws nothing.
        var uri = Str(e, "src", s)?.Trim();
        if (uri is null || uri.Length == 0)
            return (null, null);
        var isData = PdfFileReference.KindOf(uri) == PdfFileReferenceKind.Data;

        var wanted = _state.Wanted;
        // A non-null Wanted set marks the pass that only collects references. That pass never
        // decodes or draws, and it records only non-data URIs, because data URIs need no fetching.
        if (wanted is not null)
        {
            if (!isData) wanted.Add(uri);
            return (null, null);
        }

        // The decode is memoized under the trimmed URI. Two elements bound to the same data
        // therefore share one decoded picture within a render.
        if (!_state.Pictures.TryGetValue(uri, out var picture))
        {
            var fetched = Fetch(src, uri, isData);
            if (fetched.Refused is { } refused)
                throw Fail(src.Pos, "AXT0123",
                    $"<{e.Definition.Name} src=\"{Short(uri)}\"> (from '{src.Raw}') is refused by the resolver: {refused}");
            if (fetched.Failed is { } failed)
                throw Fail(src.Pos, "AXT0124",
                    $"<{e.Definition.Name} src=\"{Short(uri)}\"> (from '{src.Raw}') could not be read: {failed}");
            var bytes = fetched.Data ?? throw Fail(src.Pos, "AXT0122",
                $"There is no resource '{Short(uri)}' (from '{src.Raw}').");
            // The last argument asks for an SVG decode only when the element itself is an SVG
            // element.
            picture = Compiler.DecodePicture(bytes, fetched.MediaType, e.Kind == ElementKind.Svg, uri);
            if (picture.Error is { } decodeError)
                throw Fail(src.Pos, "AXT0121", decodeError);
            _state.Pictures[uri] = picture;
        }
        return (picture.Image, picture.Svg);
    }

    /// <summary>Resolves a bound <c>src</c>: a result already held in the render's fetched-source
    /// memo is reused; a data URI decodes here under the render's data URI limit; any other
    /// reference fails, since the synchronous render reads no resources.</summary>
    private FetchedResource Fetch(CAttr attribute, string src, bool isData)
    {
        // The fetched-source memo is checked before the data-URI test. This lets a reference that
        // was fetched earlier in the render pass even when it is not a data URI.
        if (_state.Fetched?.TryGetValue(src, out var held) == true) return held;
        if (!isData)
            throw Fail(attribute.Pos, "AXT0322",
                $"The bound source '{Short(src)}' (from '{attribute.Raw}') is not a data URI. " +
                $"Template.Render reads no resources while it renders: " +
                $"render with Template.RenderAsync or PdfMerge.RunAsync, which fetch bound " +
                $"sources through the resolver, or bind a data URI such as data:image/png;base64,….");
        try
        {
            var decoded = DefaultPdfFileProvider.Decode(src, _state.Options.Limits.MaxDataUriBytes);
            return new FetchedResource(decoded.Data, decoded.MediaType, null, null);
        }
        catch (Exception ex) when (ex is IOException or FormatException or ArgumentException or NotSupportedException)
        {
            return new FetchedResource(null, null, null, ex.Message);
        }
    }

    private static string Short(string reference) => DefaultPdfFileProvider.Shorten(reference);

    private void Image(IContent c, CElement e, Scope s)
    {
        var (frame, svg) = Picture(e, s);
        // The column is unknown at this point, so NaN is passed. Percent limits then resolve to
        // nothing here and wait for the laid column.
        var limits = PictureLimitsOf(e, s);
        (double? Width, double? Height) target =
            frame is not null && limits.HasLimits
                ? PictureSize(limits, frame.GetUprightSizeInPoints().Width, frame.GetUprightSizeInPoints().Height, double.NaN)
                : (limits.Width, limits.Height);
        if (svg is not null) { SvgElement(c, e, s); return; }
        // With no image this render, a positive target height still reserves vertical space, which
        // keeps the surrounding layout from shifting.
        if (frame is null)
        {
            // The picture is absent this render: hold its box, else degrade to nothing.
            if (target.Height is double held and > 0) c.Space(held);
            return;
        }
        var natural = frame.GetUprightSizeInPoints();
        var fitted = FittedAnySize(e, s, null);
        if (fitted is not null)
        {
            // The XObject is cached on the element only when the frame is the element's static
            // image. A bound picture gets a fresh XObject on each call.
            var xobject = ReferenceEquals(frame, e.Image)
                ? e.XObject ??= PdfImages.ToXObject(frame, null)
                : PdfImages.ToXObject(frame, null);
            var orientation = frame.Orientation;
            // The image is drawn upright in the fitted box, turned by its orientation about the
            // box's middle; the canvas state is restored after it.
            IElement fittedPicture = fitted(target.Width, target.Height, natural.Width, natural.Height,
                (page, x, y, w, hh) => PdfImages.DrawImage(page, xobject, orientation, x, y, w, hh));
            c.Add(limits.NeedsColumn
                ? new ColumnSizedPicture(_ => fittedPicture)
                : fittedPicture);
        }
        else if (limits.NeedsColumn)
        {
            var xobject = ReferenceEquals(frame, e.Image)
                ? e.XObject ??= PdfImages.ToXObject(frame, null)
                : PdfImages.ToXObject(frame, null);
            c.Add(new ColumnSizedPicture(_ => new ImageElement(frame, limits.Width, limits.Height, null, () => xobject)));
        }
        else
            ImageContent.Image(c, frame, target.Width, target.Height);

        // A concrete alt makes the picture a figure with that alternate text; an
        // expression that comes out empty or blank marks it decoration; and a
        // never-written alt leaves it to the engine's plain-image rule.
        if (Str(e, "alt", s) is { } alt)
        {
            // Whitespace-only alt text counts as empty, so the picture is marked as an artifact
            // rather than given blank alternate text.
            if (alt.Length > 0 && !string.IsNullOrWhiteSpace(alt)) c.Alt(alt);
            else c.Artifact();
        }
    }
    /// <summary>The painted-resource fitting shared by the markup picture, the CSS background, and the layer: their common
    /// width/height/fit/crop/position semantics.</summary>
    private Func<double, double, Action<PdfCanvas, double, double, double, double>, IElement>? Fitted(
        CElement e, Scope s, double? width, double? height, Align? align)
    {
        var fitted = FittedAnySize(e, s, align);
        return fitted is null ? null
            : (naturalWidth, naturalHeight, draw) => fitted(width, height, naturalWidth, naturalHeight, draw);
    }

    private Func<double?, double?, double, double, Action<PdfCanvas, double, double, double, double>, IElement>? FittedAnySize(
        CElement e, Scope s, Align? align)
    {
        // Fitting is opted into only by writing fit, crop or position. When none is present the
        // method returns null, and callers fall back to plain sizing.
        if (e["fit"] is null && e["crop"] is null && e["position"] is null) return null;
        // When unset or of the wrong type, these default to Fill and the centre position (0.5,
        // 0.5).
        var fit = Value(e, "fit", s) is PictureFit pf ? pf : PictureFit.Fill;
        var crop = Value(e, "crop", s) as PictureCrop?;
        var position = Value(e, "position", s) is ValueTuple<double, double> p ? p : (0.5, 0.5);
        return (targetWidth, targetHeight, naturalWidth, naturalHeight, draw) =>
        {
            return new FittedPicture(naturalWidth, naturalHeight, draw, targetWidth, targetHeight,
                fit, crop, position, align);
        };
    }

    /// <summary>A CSS-styled block's <c>height</c>/<c>min-height</c>, as the box split asked for at this frame.</summary>
    private BoxSplit? CssBoxSplit(CElement e)
    {
        var frame = _css?.Top;
        return frame is not null && ReferenceEquals(frame.Element, e) ? frame.BoxSplit : null;
    }

    private double? BoxHeight(CElement e, Scope s)
    {
        var frame = _css?.Top;
        var top = frame is not null && ReferenceEquals(frame.Element, e) ? frame : null;
        var height = Length(e, "height", s) ?? top?.Height;
        var min = Length(e, "min-height", s) ?? top?.MinHeight;
        // Negative values floor at zero. When both height and min-height are given, the larger one
        // wins.
        var floor = height is { } h
            ? (min is { } m ? Math.Max(0, Math.Max(h, m)) : Math.Max(0, h))
            : min is { } m2 ? Math.Max(0, m2) : (double?)null;
        // max-height is applied last, so it overrides min-height. For example, height 50 with
        // min-height 80 and max-height 60 gives 60.
        return floor is { } f && top?.MaxHeight is { } cap ? Math.Min(f, cap) : floor;
    }

    private PictureLimits PictureLimitsOf(CElement e, Scope s)
    {
        var width = Length(e, "width", s);
        var height = Length(e, "height", s);
        var top = _css?.Top;
        // CSS limits apply only when the top CSS frame belongs to this element. Otherwise only the
        // element's own width and height count.
        if (top is null || !ReferenceEquals(top.Element, e))
            return new PictureLimits(width, height, null, null, null, null, null, null, null);
        var colW = width ?? top.Width;
        var colH = height ?? top.Height;
        // The percent width is used only when neither the attribute nor CSS gives a concrete
        // width.
        return new PictureLimits(colW, colH, top.MinWidth, top.MaxWidth, top.MinHeight, top.MaxHeight,
            width is null && top.Width is null ? top.WidthPercent
                : null,
            top.MinWidthPercent, top.MaxWidthPercent);
    }

    /// <summary>The two sizing passes' shared arithmetic: resolve a percent measure against the laid
    /// column, keep proportion only on a free size, and floor after ceiling.</summary>
    private static (double? Width, double? Height) PictureSize(
        PictureLimits limits, double naturalWidth, double naturalHeight, double column = double.NaN)
    {
        // A percent resolves only against a finite, positive column. Given NaN or 0, it stays
        // null.
        double? Of(double? percent) => percent is { } p && double.IsFinite(column) && column > 0
            ? column * p / 100 : null;
        var width = limits.Width ?? Of(limits.WidthPercent);
        var height = limits.Height;
        var min = limits.MinWidth ?? Of(limits.MinWidthPercent);
        var max = limits.MaxWidth ?? Of(limits.MaxWidthPercent);
        // Without any min or max limit the sizes are returned as given, and no aspect ratio is
        // imposed.
        if (min is null && max is null && limits.MaxHeight is null && limits.MinHeight is null)
            return (width, height);
        // One side back from the free size's natural ratio, then each clamp keeping the ratio
        // by the clamped axis: the ceilings first, then the floors.
        var aspect = naturalWidth > 0 ? naturalHeight / naturalWidth : 1;
        // A size is "free" when either side is missing. A free size is scaled on both axes so it
        // keeps its natural ratio.
        var free = width is null || height is null;
        var (w, h) = width is { } wd
            ? (wd, height ?? wd * aspect)
            : height is { } ht ? (aspect > 0 ? ht / aspect : ht, ht) : (naturalWidth, naturalHeight);
        void Limit(double target, bool horizontal)
        {
            var measure = horizontal ? w : h;
            if (free && measure > 0)
            {
                // For example, a free 400×200 picture under max-width 100 becomes 100×50, because
                // both sides are scaled by 100/400.
                w = w * target / measure;
                h = h * target / measure;
            }
            else if (horizontal) w = target;
            else h = target;
        }
        // The ceilings run before the floors, so when a floor and a ceiling conflict, the floor
        // decides the final size.
        if (max is { } cap && w > cap) Limit(cap, horizontal: true);
        if (limits.MaxHeight is { } heightCap && h > heightCap) Limit(heightCap, horizontal: false);
        if (min is { } floor && w < floor) Limit(floor, horizontal: true);
        if (limits.MinHeight is { } heightFloor && h < heightFloor) Limit(heightFloor, horizontal: false);
        return (w, h);
    }

    // -- the letter elements -------------------------------------------------------------------

    /// <summary>The template's primary font family for the generated letter strips, resolved
    /// from its style set's base chain, else its base family; computed once per render.</summary>
    private string BaseFont()
    {
        // The base font is resolved once per render by running the template's styles into a
        // throwaway sheet.
        if (_baseFont is null)
        {
            var probe = new StyleSheet();
            _template.Styles?.Invoke(probe);
            _baseFont = probe.BaseProps.Chain ?? probe.BaseProps.Family.GetValueOrDefault().ToString();
        }
        return _baseFont;
    }

    /// <summary>&lt;address-window>: the envelope window of a letter standard — the return line,
    /// the recipient, and the remarks at the standard's own coordinates — or, without a
    /// standard, a sized grid column when a width is given, else a recipient box.</summary>
    private void AddressWindow(IContent c, CElement e, Scope s)
    {
        // Blank sender lines are dropped so the return line has no empty gaps.
        var sender = BuiltInFilters.Lines(Value(e, "sender", s), _state.Culture)
            .Where(l => l.Length > 0).ToList();
        var senderSize = Length(e, "sender-size", s) ?? AddressWindowOptions.Default.ReturnLineFontSize;
        var underline = Bool(e, "sender-underline", s) ?? AddressWindowOptions.Default.UnderlineReturnLine;
        var standard = Value(e, "standard", s) as ILetterStandard ?? _letter;
        if (standard is not null)
        {
            // A missing remarks attribute passes null, which is kept distinct from remarks that
            // produce no lines.
            List<string>? remarks = e["remarks"] is null ? null
                : BuiltInFilters.Lines(Value(e, "remarks", s), _state.Culture).ToList();
            var options = new AddressWindowOptions
            {
                FontFamily = BaseFont(),
                ReturnLineFontSize = senderSize,
                MinReturnLineFontSize = Math.Min(
                    AddressWindowOptions.Default.MinReturnLineFontSize, senderSize),
                UnderlineReturnLine = underline,
                KeepFlowClear = Bool(e, "keep-flow-clear", s) ?? false,
            };
            LetterLayout.AddressWindow(c, standard, sender,
                [.. BuiltInFilters.Lines(Value(e, "recipient", s), _state.Culture)],
                remarks, options);
            return;
        }
        // No standard: a grid column of the given width with the sender strip at its top and
        // the recipient below it, else a recipient box.
        var remark = string.Join('\n', BuiltInFilters.Lines(Value(e, "remarks", s), _state.Culture));
        var recipient = string.Join('\n', BuiltInFilters.Lines(Value(e, "recipient", s), _state.Culture));
        if (Length(e, "width", s) is { } window)
        {
            // The invariant culture writes the width with a decimal point, so 85.5 becomes "85.5pt
            // 1fr" whatever the render culture is.
            c.ColumnsGrid(string.Create(CultureInfo.InvariantCulture, $"{window}pt 1fr"), grid =>
            {
                // Each row holds its text in the window's column and leaves the rest of the line
                // empty: the sender strip, the recipient, then the remarks.
                grid.Cell(r => r.Text(new TextSpan(string.Join('\n', sender)).Underline(underline), senderSize)).Empty();
                grid.Cell(r => r.Text(recipient)).Empty();
                // The remarks row is added only when the remarks have text.
                if (remark.Length > 0)
                    grid.Cell(r => r.Text(remark, 8)).Empty();
            });
        }
        else RecipientBox(c, string.Join('\n', sender), recipient, remark, senderSize, underline);
    }

    /// <summary>&lt;layer>: free artwork composed below a frame's children — its
    /// <c>color</c>, picture, and <c>pattern</c> painted into the area with the bleed and
    /// opacity — followed by the layer's own children.</summary>
    private void BackgroundLayer(ILayer l, CElement e, Scope s)
    {
        var area = Value(e, "area", s) is BackgroundArea ba ? ba : BackgroundArea.Page;
        var bleed = Length(e, "bleed", s) ?? 0;
        // Opacity is clamped to the range 0..1. An absent value means fully opaque.
        var opacity = Math.Clamp(Number(e, "opacity", s) ?? 1, 0, 1);
        if (Color(e, "color", s) is { } background)
            l.Fill(background, area, bleed, opacity);
        var (frame, svg) = Picture(e, s);
        if (svg is not null)
            l.Svg(svg,
                fit: Value(e, "fit", s) is Fit paint ? paint : Fit.Fill,
                align: Value(e, "align", s) is Anchor anchor ? anchor : Anchor.Center,
                area: area, bleed: bleed, opacity: opacity);
        if (frame is not null)
        {
            var fit = Value(e, "fit", s) is Fit paint2 ? paint2 : Fit.Fill;
            var align = Value(e, "align", s) is Anchor anchor2 ? anchor2 : Anchor.Center;
            var dpi = Number(e, "dpi", s) ?? Units.PointsPerInch;
            // A LayerBuilder takes the element-cached XObject. Any other layer receives the raw
            // frame.
            if (l is LayerBuilder concrete)
            {
                var xobject = ReferenceEquals(frame, e.Image)
                    ? e.XObject ??= PdfImages.ToXObject(frame)
                    : PdfImages.ToXObject(frame);
                concrete.Image(xobject, frame.Orientation, fit, align, dpi, area, bleed,
                    opacity: opacity, blend: null, when: null, visibility: Visibility.Always, artifact: null, layer: null);
            }
            else
                l.Image(frame, fit, align, dpi, area, bleed, opacity: opacity);
        }
        if (Value(e, "pattern", s) is PatternKind kind)
            l.Pattern(kind, Length(e, "pattern-size", s) ?? 8,
                Color(e, "pattern-color", s), Color(e, "pattern-background", s),
                Length(e, "line-width", s) ?? 0.5, area, bleed, opacity);
        // Children are laid after the fill, picture and pattern, so they paint on top of them.
        Layer(l, e.Children, s);
    }

    /// <summary>&lt;shape>: vector artwork filled and stroked from its attributes (a
    /// <c>path</c> expression, otherwise a named kind), its children laid in a padded
    /// column on top — the body of a callout bubble.</summary>
    private void Shape(IContent c, CElement e, Scope s)
    {
        // A missing width or height becomes 0.
        var width = Length(e, "width", s) ?? 0;
        var height = Length(e, "height", s) ?? 0;
        var fill = Color(e, "fill", s);
        var stroke = Color(e, "stroke", s);
        var strokeWidth = Length(e, "stroke-width", s) ?? 1;
        var padding = RelativeLength(e, "padding", s);
        // A path expression takes precedence over kind and outline.
        if (Value(e, "path", s) is PdfPath path)
        {
            c.Shape(path, width, height,
                inner => Blocks(inner, e.Children, s),
                fill, stroke, strokeWidth, padding);
            return;
        }
        var kind = Value(e, "kind", s) is ShapeKind k ? k : ShapeKind.Rectangle;
        // A polygon has no default corners, so omitting the outline is an error rather than a
        // fallback.
        if (kind == ShapeKind.Polygon && e["outline"] is null)
            throw new FormatException(
                "<shape kind=\"polygon\"> needs an outline: its corners as fractions of the box, " +
                "such as outline=\"0 0, 1 0, 0.5 1\".");
        c.Shape(kind, width, height, inner => Blocks(inner, e.Children, s), fill, stroke, strokeWidth, padding,
            Value(e, "outline", s) as IReadOnlyList<(double X, double Y)>,
            Value(e, "tail", s) as (double Ratio, double Extent)?);
    }
}
