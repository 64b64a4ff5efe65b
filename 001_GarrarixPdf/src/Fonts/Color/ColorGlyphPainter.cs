using Garrarix.Pdf.Fonts.OpenType;
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Fonts.Color;

/// <summary>Paints a colour glyph into a PDF content stream.</summary>
internal sealed class ColorGlyphPainter {
    /// <summary>The fill for a stop whose paint colour is the current text colour; PDF cannot inherit a colour inside a pattern.</summary>
    internal static readonly PdfColor ForegroundStop = DeviceColorSpace.StandInGray.Color([0]);
    internal const int MaxPaints = 100_000;
    internal const long MaxOutput = 4L * 1024 * 1024;
    internal const long MaxFontPixels = 128L * 1024 * 1024;
    /// <summary>The output charged per gradient stop.</summary>
    private const int StopCost = 16;
    private const int MaxSweepStops = 4096;
    private const int MaxDepth = 64;
    /// <summary>The deepest a composite bitmap glyph's reference chain may go.</summary>
    private const int MaxComponentDepth = 8;
    private const int MaxRepeats = 64;
    private readonly OpenTypeFont _font;
    private readonly ColrTable? _colr;
    private readonly CpalTable? _cpal;
    private readonly BitmapGlyphs? _bitmaps;
    private readonly SvgGlyphTable? _svg;
    private readonly ISvgGlyphRenderer? _svgRenderer;
    private readonly int _palette;
    private readonly Dictionary<int, PdfPath> _outlines = [];
    private readonly Dictionary<int, DecodedBitmap?> _images = [];
    /// <summary>The single-channel form a colour bitmap's image becomes when it supplies its own coverage.</summary>
    private readonly Dictionary<(int, double, double), PdfSoftMask> _coverageMasks = [];
    private readonly HashSet<int> _activeGlyphs = [];
    private readonly long _outputLimit;
    private long _output;
    private long _pixelsLeft = MaxFontPixels;
    private int _paints;
    private PdfRectangle _box;
    /// <summary>The current transformation of the paint being drawn, relative to the glyph.</summary>
    private PdfMatrix _ctm = PdfMatrix.Identity;

    /// <summary>How many pieces a segment between a text-colour stop and a palette stop is split into.</summary>
    private const int ForegroundPieces = 8;

    /// <summary>The text colour substituted for palette index 0xFFFF, which the table prescribes but never supplies.</summary>
    public PdfColor? TextColor { get; init; }

    public ColorGlyphPainter(OpenTypeFont font, int palette, int preferredPixelsPerEm,
        ISvgGlyphRenderer? svgRenderer = null, long outputLimit = MaxOutput) {
        _outputLimit = outputLimit;
        _font = font;
        _palette = palette;
        var formats = font.ColorFormats;
        // Both COLR and CPAL must be present, since COLR colours are CPAL indices.
        if ((formats & (FontColorFormats.ColrLayers | FontColorFormats.ColrPaintGraphs)) != 0
            && font.TryGetTableData("COLR", out var colr) && font.TryGetTableData("CPAL", out var cpal)) {
            _colr = new ColrTable(colr);
            _cpal = new CpalTable(cpal.Span);
        }
        if ((formats & (FontColorFormats.Sbix | FontColorFormats.Cbdt | FontColorFormats.Ebdt)) != 0) {
            // A missing sbix table is passed as empty memory, not null.
            ReadOnlyMemory<byte>? sbix = font.TryGetTableData("sbix", out var sbixData) ? sbixData : default(ReadOnlyMemory<byte>);
            ReadOnlyMemory<byte>? locations = null, data = null;
            // CBLC/CBDT is preferred; EBLC/EBDT is used only without it.
            if ((formats & FontColorFormats.Cbdt) != 0 && font.TryGetTableData("CBLC", out var l) && font.TryGetTableData("CBDT", out var d)) {
                locations = l;
                data = d;
            }
            else if ((formats & FontColorFormats.Ebdt) != 0 && font.TryGetTableData("EBLC", out l) && font.TryGetTableData("EBDT", out d)) {
                locations = l;
                data = d;
            }
            var bitmaps = new BitmapGlyphs(sbix, locations, data, font.GlyphCount, preferredPixelsPerEm);
            // An empty set is dropped so GetKind falls through to SVG or outline.
            _bitmaps = bitmaps.IsEmpty ? null : bitmaps;
        }
        // SVG glyphs are only used with a renderer to draw them.
        if (svgRenderer is not null && (formats & FontColorFormats.Svg) != 0 && font.TryGetTableData("SVG ", out var svgData)) {
            try {
                _svg = new SvgGlyphTable(svgData);
                _svgRenderer = svgRenderer;
            }
            catch (InvalidDataException) {
                // A table that is not SVG-in-OpenType is drawn as an outline instead.
            }
        }
    }

    public int PaletteCount => _cpal?.PaletteCount ?? 0;

    public ColorGlyphKind GetKind(int glyph) {
        try {
            if (_colr is not null) {
                // Precedence is paint graph, layers, bitmap, SVG, outline; malformed data makes a
                // plain outline.
                if (_colr.GetBasePaint(glyph) >= 0) return ColorGlyphKind.PaintGraph;
                if (_colr.GetLayers(glyph).Length != 0) return ColorGlyphKind.Layers;
            }
            if (_bitmaps?.Get(glyph) is not null) return ColorGlyphKind.Bitmap;
            return _svg?.Find(glyph) >= 0 ? ColorGlyphKind.Svg : ColorGlyphKind.Outline;
        }
        catch (InvalidDataException) {
            return ColorGlyphKind.Outline;
        }
    }

    public PdfRectangle GetBounds(int glyph) {
        var box = _font.BoundingBox;
        var bounds = Rect(box.XMin, box.YMin, box.XMax, box.YMax);
        try {
            switch (GetKind(glyph)) {
                case ColorGlyphKind.PaintGraph:
                    if (_colr!.GetClipBox(glyph, _font.Coordinates) is { } clip) {
                        var (xMin, yMin, xMax, yMax) = clip;
                        return Rect(xMin, yMin, xMax, yMax);
                    }
                    break;
                case ColorGlyphKind.Bitmap:
                    if (_bitmaps!.Get(glyph) is { } bitmap) return BitmapBounds(bitmap);
                    break;
            }
            return bounds;
        }
        catch (InvalidDataException) {
            return bounds;
        }
    }

    public bool TryGetLayers(int glyph, List<(PdfPath Outline, PaletteColor? Color)> layers) {
        try {
            var kind = GetKind(glyph);
            // A plain outline is one layer in the current colour.
            if (kind == ColorGlyphKind.Outline) { layers.Add((Outline(glyph), null)); return true; }
            if (kind != ColorGlyphKind.Layers) return false;
            foreach (var (layer, paletteIndex) in _colr!.GetLayers(glyph))
                layers.Add((Outline(layer), paletteIndex == 0xFFFF ? null : _cpal!.Get(_palette, paletteIndex)));
            return true;
        }
        catch (Exception ex) when (ex is InvalidDataException or ArgumentException or IndexOutOfRangeException) {
            // A partial list is cleared so a failure leaves no layers behind.
            layers.Clear();
            return false;
        }
    }

    public void Paint(PdfCanvas canvas, int glyph) {
        // Per-glyph counters reset here; the output and pixel budgets run for the painter's
        // lifetime.
        _paints = 0;
        _ctm = PdfMatrix.Identity;
        _activeGlyphs.Clear();
        _box = GetBounds(glyph);
        // The state is restored even when a malformed paint throws.
        canvas.SaveState();
        try {
            switch (GetKind(glyph)) {
                case ColorGlyphKind.PaintGraph:
                    // Without a clip box the bounds are the font's bounding box, which is not
                    // clipped to.
                    if (_colr!.GetClipBox(glyph, _font.Coordinates) is not null)
                        canvas.Rectangle(_box.Left, _box.Bottom, _box.Width, _box.Height).Clip().EndPath();
                    // The painted glyph is on the chain from the start, so a PaintColrGlyph naming
                    // it again draws nothing.
                    _activeGlyphs.Add(glyph);
                    PaintAt(canvas, _colr.GetBasePaint(glyph), 0);
                    break;
                case ColorGlyphKind.Layers:
                    foreach (var (layer, paletteIndex) in _colr!.GetLayers(glyph))
                        FillOutline(canvas, Outline(layer), Solid(paletteIndex, 1));
                    break;
                case ColorGlyphKind.Bitmap:
                    PaintBitmap(canvas, glyph, _bitmaps!.Get(glyph)!);
                    break;
                case ColorGlyphKind.Svg:
                    PaintSvg(canvas, glyph);
                    break;
                default:
                    FillOutline(canvas, Outline(glyph), null);
                    break;
            }
        }
        finally {
            canvas.RestoreState();
        }
    }

    /// <summary>Draws an SVG glyph through the caller's renderer, refusing a renderer that leaves the graphics state unbalanced.</summary>
    private void PaintSvg(PdfCanvas canvas, int glyph) {
        var document = _svg!.GetDocument(_svg.Find(glyph));
        // SVG output is charged by document size: a 6400-byte document costs 101.
        Spend(1 + document.Length / 64);
        var depthBefore = canvas.SavedStateDepth;
        try {
            _svgRenderer!.Draw(canvas, new SvgColorGlyph(glyph, document, _font.UnitsPerEm, _box) { TextColor = TextColor });
        }
        catch (FormatException ex) {
            // A document the renderer cannot read is the same condition as one the table itself rejects.
            throw new InvalidDataException($"The SVG document of glyph {glyph} cannot be drawn: {ex.Message}", ex);
        }
        // The renderer must return the canvas with the same saved-state depth and no open path.
        if (canvas.SavedStateDepth != depthBefore || canvas.HasOpenPath)
            throw new InvalidDataException($"The SVG renderer left the graphics state of glyph {glyph} unbalanced.");
    }

    /// <summary>The size of a bitmap whose header may have been left with zero dimensions, which only their encoding names.</summary>
    private static (int Width, int Height) BitmapSize(BitmapGlyph bitmap) {
        if (bitmap.Width > 0 && bitmap.Height > 0) return (bitmap.Width, bitmap.Height);
        var data = bitmap.Data.Span;
        switch (bitmap.Encoding) {
            case BitmapEncoding.Png when data.Length >= 24:
                // The PNG signature and IHDR chunk header take 16 bytes, then width and height
                // follow as 32-bit values; both are capped at 4096.
                return ((int)Math.Min(BigEndian.U32(data, 16), 4096u), (int)Math.Min(BigEndian.U32(data, 20), 4096u));
            case BitmapEncoding.Jpeg when JpegBitmap.ReadHeader(data) is { } header:
                return (Math.Min(header.Item1, MaxSweepStops), Math.Min(header.Item2, MaxSweepStops));
            case BitmapEncoding.Tiff when TiffBitmap.ReadSize(data) is { } size:
                return (Math.Min(size.Item1, MaxSweepStops), Math.Min(size.Item2, MaxSweepStops));
            default:
                return (0, 0);
        }
    }

    /// <summary>The glyph space a bitmap occupies, in points, including any bitmap it is masked by.</summary>
    private PdfRectangle BitmapBounds(BitmapGlyph bitmap) {
        // Font units per bitmap pixel: 2048 units per em at 128 pixels per em gives 16.
        var scale = (double)_font.UnitsPerEm / bitmap.PixelsPerEm;
        var (width, height) = BitmapSize(bitmap);
        var left = bitmap.Left;
        var bottom = bitmap.Bottom;
        var right = bitmap.Left + width;
        var top = bitmap.Bottom + height;
        if (bitmap.Mask is { } mask) {
            var (maskWidth, maskHeight) = BitmapSize(mask);
            left = Math.Min(left, mask.Left);
            bottom = Math.Min(bottom, mask.Bottom);
            right = Math.Max(right, mask.Left + maskWidth);
            top = Math.Max(top, mask.Bottom + maskHeight);
        }
        return Rect(left * scale, bottom * scale, right * scale, top * scale);
    }

    /// <summary>Places a colour bitmap in its glyph space, composed with a mask bitmap when it carries one.</summary>
    private void PaintBitmap(PdfCanvas canvas, int glyph, BitmapGlyph bitmap) {
        var scale = (double)_font.UnitsPerEm / bitmap.PixelsPerEm;
        if (bitmap.Mask is not { } mask) { DrawBitmap(canvas, glyph, bitmap, bitmap.Left, bitmap.Bottom, scale, 0); return; }
        // The bitmap's blend mode is mapped onto a composite mode, and an unrecognised one is drawn as source over.
        var blend = bitmap.BlendMode switch {
            0 => 23,
            1 => 15,
            2 => 19,
            3 => 9,
            4 => 11,
            _ => 3,
        };
        // In the group the mask is the source and the colour bitmap the backdrop; 23, 15 and 19
        // are Multiply, Darken and HardLight in BlendMode, 9 draws the mask only over the bitmap,
        // and 11 is xor.
        CompositeGroup(canvas, BitmapBounds(bitmap), blend,
            // The mask is cached under the complement of the glyph's key.
            target => DrawBitmap(target, ~glyph, mask, mask.Left, mask.Bottom, scale, 0),
            target => DrawBitmap(target, glyph, bitmap, bitmap.Left, bitmap.Bottom, scale, 0));
    }

    private void DrawBitmap(PdfCanvas canvas, int key, BitmapGlyph bitmap, double left, double bottom, double scale, int depth) {
        Spend(1);
        if (bitmap.Encoding == BitmapEncoding.Composite) {
            if (depth >= MaxComponentDepth) throw new InvalidDataException("Composite bitmap glyphs nest too deeply.");
            // The components land where they do in the font's pixel grid, measured down from the top of the cell.
            var pixelTop = bottom + bitmap.Height;
            foreach (var component in bitmap.Components) {
                // Missing parts and parts with their own mask are skipped.
                if (_bitmaps!.Get(component.Glyph) is not { Mask: null } part) continue;
                var (_, partHeight) = BitmapSize(part);
                DrawBitmap(canvas, component.Glyph, part, left + component.X, pixelTop - component.Y - partHeight, scale, depth + 1);
            }
            return;
        }
        // Failed decodes are cached as null, so they are neither retried nor charged again.
        if (!_images.TryGetValue(key, out var decoded)) {
            decoded = bitmap.Encoding switch {
                BitmapEncoding.Png => PngBitmap.Decode(bitmap.Data.Span, _pixelsLeft) is { } png ? new DecodedBitmap(png, false) : null,
                BitmapEncoding.Jpeg => JpegBitmap.Create(bitmap.Data, _pixelsLeft) is { } jpeg ? new DecodedBitmap(jpeg, false) : null,
                BitmapEncoding.Tiff => TiffBitmap.Decode(bitmap.Data.Span, _pixelsLeft) is { } tiff ? new DecodedBitmap(tiff, false) : null,
                _ => RawBitmap.Decode(bitmap.Data.Span, bitmap.Width, bitmap.Height, bitmap.BitDepth, bitmap.BitAligned, _pixelsLeft),
            };
            _images[key] = decoded;
            // Every decoded image is charged against the font's pixel budget.
            if (decoded is not null) _pixelsLeft -= (long)decoded.Image.Width * decoded.Image.Height;
        }
        if (decoded is null) return;
        var image = decoded.Image;
        // A header that left the size at zero takes it from the image itself, which every codec fixes before returning one.
        var (width, height) = bitmap.Width > 0 && bitmap.Height > 0 ? (bitmap.Width, bitmap.Height) : (image.Width, image.Height);
        var x = left * scale;
        var y = bottom * scale;
        var w = width * scale;
        var h = height * scale;
        if (!decoded.IsCoverage) { canvas.DrawImage(image, x, y, w, h); return; }
        // A bitmap of bare coverage is the current fill shown through the image as a luminosity mask.
        if (!_coverageMasks.TryGetValue((key, w, h), out var mask)) {
            var form = new PdfFormXObject(Rect(0, 0, w, h)) { Group = new PdfTransparencyGroup(DeviceColorSpace.Gray, true, false) };
            form.Canvas.DrawImage(image, 0, 0, w, h);
            mask = PdfSoftMask.Luminosity(form);
            _coverageMasks[(key, w, h)] = mask;
        }
        // The mask is drawn at the origin of a translated space and the rectangle filled in the
        // current colour.
        canvas.SaveState().Translate(x, y).SetSoftMask(mask).Rectangle(0, 0, w, h).Fill().RestoreState();
    }

    private PdfPath Outline(int glyph) {
        if (!_outlines.TryGetValue(glyph, out var path))
            _outlines[glyph] = path = (uint)glyph < _font.GlyphCount ? _font.GetGlyphOutline(glyph) : PdfPath.Empty;
        return path;
    }

    /// <summary>Charges output against the font's own budget, so no amount of nesting or repetition can run away.</summary>
    private void Spend(long units) {
        // Comparing against the remaining budget cannot overflow the way adding first could.
        if (units > _outputLimit - _output)
            throw new InvalidDataException("The font's colour glyphs need more content than one font may write.");
        _output += units;
    }

    /// <summary>Fills an outline in a paint's fill; no fill, or a fill without a brush, uses the current colour.</summary>
    private void FillOutline(PdfCanvas canvas, PdfPath path, Fill? fill) {
        if (path.IsEmpty) return;
        Spend(path.Verbs.Length);
        if (fill is { Text: { } gradient }) { FillInTextColor(canvas, path, gradient, fill.Value.Brush); return; }
        if (fill is not { } paint || paint.Brush is null) {
            // A plain colour takes its alpha from the graphics state rather than from a pattern.
            canvas.SaveState();
            // Only a translucent fill sets the opacity, and never below 0.
            if (fill is { Opacity: < 1 } and var plain) canvas.SetOpacity(Math.Max(0, plain.Opacity));
            canvas.AppendPath(path).Fill();
            canvas.RestoreState();
            return;
        }
        canvas.FillPath(path, paint.Brush);
    }

    /// <summary>Fills an outline in the current colour through a gradient's opacity, then in the rest of the gradient.</summary>
    private static void FillInTextColor(PdfCanvas canvas, PdfPath path, PdfGradientBrush text, PdfBrush? rest) {
        // A text part with no visible stop is not drawn.
        if (text.Stops.Any(s => s.Opacity > 0)) {
            canvas.SaveState();
            // A shading carries no alpha of its own, so an opacity that varies is the glyph's own alpha times a mask.
            if (text.HasStopOpacity) canvas.SetSoftMask(PdfSoftMask.FromGradientOpacity(text, path.Bounds));
            canvas.AppendPath(path).Fill();
            canvas.RestoreState();
        }
        // The palette part is drawn over the text part.
        if (rest is not null) canvas.FillPath(path, rest);
    }

    private void PaintAt(PdfCanvas canvas, int at, int depth) {
        if (at < 0) return;
        // The paint count is per glyph; depth limits recursion on the call stack.
        if (++_paints > MaxPaints || depth > MaxDepth)
            throw new InvalidDataException("A COLR paint graph is too large or nests too deeply.");
        Spend(1);
        var span = _colr!.Data.Span;
        var format = BigEndian.U8(span, at);
        switch (format) {
            case 1: { // PaintColrLayers
                var count = BigEndian.U8(span, at + 1);
                // A 32-bit layer index is clamped into int range; the loop also stops at the
                // table's layer count.
                var first = (int)Math.Min(BigEndian.U32(span, at + 2), int.MaxValue);
                for (var i = 0; i < count && first + i < _colr.LayerCount; i++)
                    PaintAt(canvas, _colr.GetLayerPaint(first + i), depth + 1);
                break;
            }
            case >= 2 and <= 9:
                FillCoverage(canvas, ReadFill(at));
                break;
            case 10: { // PaintGlyph
                var child = Child(span, at, 1);
                var outline = Outline(BigEndian.U16(span, at + 4));
                if (outline.IsEmpty) break;
                var kind = BigEndian.U8(span, child);
                // A fill child fills the outline directly instead of a clip plus a box fill.
                if (kind is >= 2 and <= 9) {
                    // A fill of an outline needs no clip: the outline itself is filled with it.
                    _paints++;
                    FillOutline(canvas, outline, ReadFill(child));
                    break;
                }
                Spend(outline.Verbs.Length);
                canvas.SaveState();
                canvas.ClipPath(outline);
                PaintAt(canvas, child, depth + 1);
                canvas.RestoreState();
                break;
            }
            case 11: { // PaintColrGlyph
                var glyph = BigEndian.U16(span, at + 1);
                var paint = _colr.GetBasePaint(glyph);
                // A glyph already on the current chain is skipped, which breaks cycles; it is
                // removed afterwards so siblings may still use it.
                if (paint < 0 || !_activeGlyphs.Add(glyph)) break;
                PaintAt(canvas, paint, depth + 1);
                _activeGlyphs.Remove(glyph);
                break;
            }
            case >= 12 and <= 31: {
                // A transform applies to everything beneath it; the canvas and the current matrix come back afterwards.
                var transform = ReadTransform(at, format);
                var saved = _ctm;
                canvas.SaveState();
                // A singular transform collapses its subtree, which is skipped rather than drawn.
                if (transform.TryInvert(out _)) {
                    canvas.Transform(transform);
                    // The child's transform is applied before the existing ones, as the canvas
                    // concatenates it, so Coverage can map the glyph box back into the child's
                    // space.
                    _ctm = transform * _ctm;
                    PaintAt(canvas, Child(span, at, 1), depth + 1);
                }
                canvas.RestoreState();
                // The canvas state comes back through RestoreState, but the tracked matrix has to
                // be put back by hand.
                _ctm = saved;
                break;
            }
            case 32: // PaintComposite
                Composite(canvas, Child(span, at, 1), BigEndian.U8(span, at + 4), Child(span, at, 5), depth);
                break;
        }
    }

    /// <summary>The byte offset a paint's child is written at, or -1 when the child does not exist.</summary>
    private static int Child(ReadOnlySpan<byte> span, int at, int field) {
        // The range check comes before the zero test; a zero offset points at the paint itself and
        // returns -1, which PaintAt ignores.
        var offset = BigEndian.U24(span, at + field);
        var child = at + offset;
        BigEndian.Check(span, child, 1);
        return offset == 0 ? -1 : child;
    }

    /// <summary>The glyph's box in the current paint's space, or the box itself when the current matrix cannot be inverted.</summary>
    private PdfRectangle Coverage() {
        if (!_ctm.TryInvert(out var inverse)) return _box;
        var xMin = double.MaxValue;
        var yMin = double.MaxValue;
        var xMax = double.MinValue;
        var yMax = double.MinValue;
        ReadOnlySpan<(double X, double Y)> corners = [
            (_box.Left, _box.Bottom), (_box.Right, _box.Bottom), (_box.Right, _box.Top), (_box.Left, _box.Top)
        ];
        foreach (var (x, y) in corners) {
            (var u, var v) = inverse.Transform(x, y);
            xMin = Math.Min(xMin, u);
            yMin = Math.Min(yMin, v);
            xMax = Math.Max(xMax, u);
            yMax = Math.Max(yMax, v);
        }
        // A nearly singular matrix can map the box to enormous values; each side is clamped to 1e7
        // units.
        const double limit = 1e7;
        return Rect(Math.Max(xMin, -limit), Math.Max(yMin, -limit), Math.Min(xMax, limit), Math.Min(yMax, limit));
    }

    /// <summary>Fills the whole coverage of the current paint with one fill.</summary>
    private void FillCoverage(PdfCanvas canvas, Fill fill) {
        var coverage = Coverage();
        if (coverage.Width > 0 && coverage.Height > 0)
            FillOutline(canvas, new PdfPathBuilder().AddRectangle(coverage.Left, coverage.Bottom, coverage.Width, coverage.Height).ToPath(), fill);
    }

    private void Composite(PdfCanvas canvas, int source, int mode, int backdrop, int depth) {
        var coverage = Coverage();
        if (coverage.Width <= 0 || coverage.Height <= 0) return;
        void PaintChild(PdfCanvas target, int paint) {
            var ctm = _ctm;
            PaintAt(target, paint, depth + 1);
            _ctm = ctm;
        }
        CompositeGroup(canvas, coverage, mode,
            target => PaintChild(target, source),
            target => PaintChild(target, backdrop));
    }

    private readonly record struct Fill(PdfBrush? Brush, double Opacity) {
        /// <summary>The gradient a fill's text-colour stops draw with, drawn in the current colour through its opacity.</summary>
        public PdfGradientBrush? Text { get; init; }
    }

    /// <summary>Draws a source and a backdrop in one transparency group, composed by an OpenType composite mode.</summary>
    private static void CompositeGroup(PdfCanvas canvas, PdfRectangle area, int mode, Action<PdfCanvas> source, Action<PdfCanvas> backdrop) {
        // An inverted mask is the plain alpha mask drawn black over white and used as a luminosity mask.
        PdfSoftMask MaskedBy(Action<PdfCanvas> paint, bool inverted) {
            var images = new PdfFormXObject(area) { Group = new PdfTransparencyGroup((PdfColorSpace?)null, true, false) };
            paint(images.Canvas);
            var plain = PdfSoftMask.Alpha(images);
            if (!inverted) return plain;
            var form = new PdfFormXObject(area) { Group = new PdfTransparencyGroup(DeviceColorSpace.Gray, true, false) };
            // White with black drawn through the alpha mask leaves luminosity 1 minus the alpha.
            form.Canvas
                .SetFillColor(DeviceGray.White).Rectangle(area.Left, area.Bottom, area.Width, area.Height).Fill()
                .SaveState().SetSoftMask(plain)
                .SetFillColor(DeviceGray.Black).Rectangle(area.Left, area.Bottom, area.Width, area.Height).Fill()
                .RestoreState();
            return PdfSoftMask.Luminosity(form);
        }
        void Masked(PdfCanvas target, Action<PdfCanvas> paint, Action<PdfCanvas> mask, bool inverted) {
            target.SaveState();
            target.SetSoftMask(MaskedBy(mask, inverted));
            paint(target);
            target.RestoreState();
        }
        canvas.DrawTransparencyGroup(area, group => {
            switch (mode) {
                case 0: break;
                case 1: source(group); break;
                case 2: backdrop(group); break;
                case 4: source(group); backdrop(group); break;
                // In: one masked by the other's coverage; out: by its inverse.
                case 5: Masked(group, source, backdrop, false); break;
                case 6: Masked(group, backdrop, source, false); break;
                case 7: Masked(group, source, backdrop, true); break;
                case 8: Masked(group, backdrop, source, true); break;
                case 9:
                    backdrop(group);
                    Masked(group, source, backdrop, false);
                    break;
                case 10:
                    source(group);
                    Masked(group, backdrop, source, false);
                    break;
                // Xor: the backdrop outside the source, plus the source outside the backdrop.
                case 11:
                    Masked(group, backdrop, source, true);
                    Masked(group, source, backdrop, true);
                    break;
                default: {
                    // The source is drawn over the backdrop, in a group of its own where a blend mode applies.
                    backdrop(group);
                    if (BlendMode(mode) is { } blend)
                        group.DrawTransparencyGroup(area, source, 1, blend, false, false);
                    else
                        source(group);
                    break;
                }
            }
        }, 1, null, true, false);
    }

    /// <summary>The blending modes the composite paint's separable and non-separable modes name, by their OpenType mode numbers; the others have none.</summary>
    private static PdfBlendMode? BlendMode(int mode) => mode switch {
        13 => PdfBlendMode.Screen,
        14 => PdfBlendMode.Overlay,
        15 => PdfBlendMode.Darken,
        16 => PdfBlendMode.Lighten,
        17 => PdfBlendMode.ColorDodge,
        18 => PdfBlendMode.ColorBurn,
        19 => PdfBlendMode.HardLight,
        20 => PdfBlendMode.SoftLight,
        21 => PdfBlendMode.Difference,
        22 => PdfBlendMode.Exclusion,
        23 => PdfBlendMode.Multiply,
        24 => PdfBlendMode.Hue,
        25 => PdfBlendMode.Saturation,
        26 => PdfBlendMode.Color,
        27 => PdfBlendMode.Luminosity,
        _ => null,
    };

    /// <summary>The matrix a transform paint names, with its variation deltas applied when it is variable.</summary>
    private PdfMatrix ReadTransform(int at, int format) {
        var data = _colr!.Data;
        var span = data.Span;
        var coords = _font.CoordinatesArray;
        var variable = (format & 1) == 1;
        double F2Dot14(int field, int index, uint varBase) => BigEndian.F2Dot14(data.Span, at + field)
            + (variable ? _colr.Delta(varBase, index, coords) / 16384d : 0);
        double FWord(int field, int index, uint varBase) => BigEndian.I16(data.Span, at + field)
            + (variable ? _colr.Delta(varBase, index, coords) : 0);
        // uint.MaxValue is the OpenType value for no variation base.
        uint VarBase(int field) => variable ? BigEndian.U32(data.Span, at + field) : uint.MaxValue;
        switch (format) {
            case 12: case 13: {
                var child = at + BigEndian.U24(span, at + 4);
                // The affine record is six 16.16 values, 24 bytes, plus a 4-byte variation base in
                // the variable format.
                BigEndian.Check(span, child, format == 13 ? 28 : 24);
                // The affine record lies at its own offset and carries its own variation base.
                var varBase = format == 13 ? BigEndian.U32(span, child + 24) : uint.MaxValue;
                // 16.16 fixed deltas are scaled by 65536, F2Dot14 deltas by 16384.
                double Fixed(int i) => BigEndian.Fixed(data.Span, child + 4 * i) + (format == 13 ? _colr.Delta(varBase, i, coords) / 65536d : 0);
                return new PdfMatrix(Fixed(0), Fixed(1), Fixed(2), Fixed(3), Fixed(4), Fixed(5));
            }
            case 14 or 15: {
                var varBase = VarBase(8);
                return PdfMatrix.Translation(FWord(4, 0, varBase), FWord(6, 1, varBase));
            }
            case 16 or 17: {
                var varBase = VarBase(8);
                return PdfMatrix.Scaling(F2Dot14(4, 0, varBase), F2Dot14(6, 1, varBase));
            }
            case 18 or 19: {
                var varBase = VarBase(12);
                return PdfMatrix.ScalingAt(F2Dot14(4, 0, varBase), F2Dot14(6, 1, varBase), FWord(8, 2, varBase), FWord(10, 3, varBase));
            }
            case 20 or 21: {
                var varBase = VarBase(6);
                var s = F2Dot14(4, 0, varBase);
                return PdfMatrix.Scaling(s, s);
            }
            case 22 or 23: {
                var varBase = VarBase(10);
                var s = F2Dot14(4, 0, varBase);
                return PdfMatrix.ScalingAt(s, s, FWord(6, 1, varBase), FWord(8, 2, varBase));
            }
            case 24 or 25: {
                var varBase = VarBase(6);
                // Angles are half-turns: 0.5 is 90 degrees.
                return PdfMatrix.Rotation(F2Dot14(4, 0, varBase) * 180);
            }
            case 26 or 27: {
                var varBase = VarBase(10);
                return PdfMatrix.RotationAt(F2Dot14(4, 0, varBase) * 180, FWord(6, 1, varBase), FWord(8, 2, varBase));
            }
            case 28 or 29: {
                var varBase = VarBase(8);
                return Skew(F2Dot14(4, 0, varBase), F2Dot14(6, 1, varBase), 0, 0);
            }
            default: {
                var varBase = VarBase(12);
                return Skew(F2Dot14(4, 0, varBase), F2Dot14(6, 1, varBase), FWord(8, 2, varBase), FWord(10, 3, varBase));
            }
        }
    }

    /// <summary>A skew about a centre, with its angles in half-turns.</summary>
    private static PdfMatrix Skew(double xAngle, double yAngle, double cx, double cy) {
        var shear = new PdfMatrix(1, Math.Tan(yAngle * Math.PI), -Math.Tan(xAngle * Math.PI), 1, 0, 0);
        // The shear is applied about the centre: move it to the origin, shear, move it back.
        return PdfMatrix.Translation(-cx, -cy) * shear * PdfMatrix.Translation(cx, cy);
    }

    /// <summary>Whether a colour stop names the current text colour rather than a CPAL entry.</summary>
    private bool IsForeground(PdfColorStop stop)
        => TextColor is null && stop.Color.ColorSpace == DeviceColorSpace.StandInGray;

    /// <summary>Makes a gradient fill, splitting off the stops in the text colour when there are any.</summary>
    private Fill Gradient(List<PdfColorStop> stops, Func<List<PdfColorStop>, PdfGradientBrush> brush) {
        if (!stops.Exists(IsForeground)) return new Fill(brush(stops), 1);
        var (overCell, opaqueArea) = SplitForegroundStops(stops);
        // The extra stops the split adds are charged.
        Spend(StopCost * (overCell.Count + opaqueArea.Count - stops.Count));
        // A palette part whose stops are all transparent is left out.
        return new Fill(opaqueArea.Exists(s => s.Opacity > 0) ? brush(opaqueArea) : null, 1) { Text = brush(overCell) };
    }

    /// <summary>Splits a stop sequence into its text-colour and palette-colour parts, subdividing each segment that mixes them.</summary>
    internal (List<PdfColorStop> OverCell, List<PdfColorStop> OpaqueArea) SplitForegroundStops(IReadOnlyList<PdfColorStop> stops) {
        // The colour the text-colour stops carry; only their opacity is used.
        PdfColor under = DeviceRgb.Of(0, 0, 0);
        // An opaque gradient needs no subdivision.
        var opaque = stops.All(s => s.Opacity >= 1);
        static double Lerp(double a, double b, double t) => a + (b - a) * t;
        var overCell = new List<PdfColorStop>();
        var opaqueArea = new List<PdfColorStop>();
        for (var i = 0; i + 1 < stops.Count; i++) {
            var (left, right) = (stops[i], stops[i + 1]);
            var leftForeground = IsForeground(left);
            var rightForeground = IsForeground(right);
            // A text-colour stop lends its palette part the neighbour's colour, so the palette
            // layer fades out instead of through black; between two text-colour stops the palette
            // part has zero opacity anyway.
            var leftColor = leftForeground ? rightForeground ? under : right.Color : left.Color;
            var rightColor = rightForeground ? leftForeground ? under : left.Color : right.Color;
            var mixed = leftForeground != rightForeground;
            // The alpha formula is not linear in the offset, so a mixed segment of a translucent
            // gradient is sampled at nine points and interpolated between them.
            for (int pieces = mixed && !opaque ? ForegroundPieces : 1, step = 0; step <= pieces; step++) {
                var f = (double)step / pieces;
                // The last piece takes the right offset exactly, so rounding cannot leave a gap
                // before the next segment, which starts at the same offset.
                var offset = step == pieces ? right.Offset : left.Offset + (right.Offset - left.Offset) * f;
                var weight = Lerp(leftForeground ? 1 : 0, rightForeground ? 1 : 0, f);
                var opacity = Math.Clamp(Lerp(left.Opacity, right.Opacity, f), 0, 1);
                // The text-colour part is composed over the palette-colour part, which keeps what remains of the opacity.
                var foreground = opaque ? 1 : weight > 0 ? opacity * weight / (1 - opacity * (1 - weight))
                    : mixed && opacity >= 1 ? 1 : 0;
                overCell.Add(new PdfColorStop(offset, under, Math.Clamp(foreground, 0, 1)));
                opaqueArea.Add(new PdfColorStop(offset, step == pieces ? rightColor : leftColor, Math.Clamp(opacity * (1 - weight), 0, 1)));
            }
        }
        return (overCell, opaqueArea);
    }

    /// <summary>The solid fill a palette entry colours a layer with, where its alpha multiplies the entry's own.</summary>
    private Fill Solid(int paletteIndex, double alpha) {
        alpha = Math.Clamp(alpha, 0, 1);
        // Palette index 0xFFFF fills in the current colour, with the alpha as graphics-state
        // opacity.
        if (paletteIndex == 0xFFFF) return new Fill(null, alpha);
        var entry = _cpal!.Get(_palette, paletteIndex);
        // Both alphas multiply: 0.5 with an entry alpha of 128 gives about 0.251.
        var opacity = Math.Clamp(alpha * entry.Alpha / 255, 0, 1);
        return new Fill(new PdfSolidBrush(DeviceRgb.FromBytes(entry.Red, entry.Green, entry.Blue)) { Opacity = opacity }, opacity);
    }

    private PdfColorStop Stop(double offset, int paletteIndex, double alpha) {
        // Without a text colour the stop gets the marker colour IsForeground looks for.
        if (paletteIndex == 0xFFFF) return new PdfColorStop(offset, TextColor ?? ForegroundStop, Math.Clamp(alpha, 0, 1));
        var entry = _cpal!.Get(_palette, paletteIndex);
        return new PdfColorStop(offset, DeviceRgb.FromBytes(entry.Red, entry.Green, entry.Blue),
            Math.Clamp(alpha * entry.Alpha / 255, 0, 1));
    }

    private Fill ReadFill(int at) {
        var data = _colr!.Data;
        var span = data.Span;
        var coords = _font.CoordinatesArray;
        var format = BigEndian.U8(span, at);
        var variable = (format & 1) == 1;
        double GlyphStop(int i, uint varBase)
            => BigEndian.I16(data.Span, at + 4 + 2 * i) + _colr.Delta(varBase, i, coords);
        // Radii are unsigned; the centre coordinates are signed.
        double GlyphScale(int i, uint varBase)
            => (i is 2 or 5 ? BigEndian.U16(data.Span, at + 4 + 2 * i) : BigEndian.I16(data.Span, at + 4 + 2 * i))
                + _colr.Delta(varBase, i, coords);
        switch (format) {
            case 2 or 3: {
                // A solid paint has its palette index at byte 1, alpha at 3 and variation base at
                // 5.
                var varBase = variable ? BigEndian.U32(span, at + 5) : uint.MaxValue;
                var alpha = BigEndian.F2Dot14(span, at + 3) + _colr.Delta(varBase, 0, coords) / 16384d;
                return Solid(BigEndian.U16(span, at + 1), alpha);
            }
            case 4: case 5: {
                var varBase = variable ? BigEndian.U32(span, at + 16) : uint.MaxValue;
                var p0 = new PdfPoint(GlyphStop(0, varBase), GlyphStop(1, varBase));
                var p1 = new PdfPoint(GlyphStop(2, varBase), GlyphStop(3, varBase));
                var p2 = new PdfPoint(GlyphStop(4, varBase), GlyphStop(5, varBase));
                var (extend, stops) = ReadColorLine(at + BigEndian.U24(span, at + 1), variable);
                return Linear(extend, stops, p0, p1, p2);
            }
            case 6: case 7: {
                var varBase = variable ? BigEndian.U32(span, at + 16) : uint.MaxValue;
                var c0 = new PdfPoint(GlyphStop(0, varBase), GlyphStop(1, varBase));
                var r0 = GlyphScale(2, varBase);
                var c1 = new PdfPoint(GlyphStop(3, varBase), GlyphStop(4, varBase));
                var r1 = GlyphScale(5, varBase);
                var (extend, stops) = ReadColorLine(at + BigEndian.U24(span, at + 1), variable);
                return Radial(extend, stops, c0, r0, c1, r1);
            }
            default: {
                var varBase = variable ? BigEndian.U32(span, at + 12) : uint.MaxValue;
                var center = new PdfPoint(BigEndian.I16(span, at + 4) + _colr.Delta(varBase, 0, coords), BigEndian.I16(span, at + 6) + _colr.Delta(varBase, 1, coords));
                // Angles are F2Dot14 half-turns offset by one: a stored 0 gives 180 degrees, -1
                // gives 0 and 0.5 gives 270.
                var start = (BigEndian.F2Dot14(span, at + 8) + _colr.Delta(varBase, 2, coords) / 16384d + 1) * 180;
                var end = (BigEndian.F2Dot14(span, at + 10) + _colr.Delta(varBase, 3, coords) / 16384d + 1) * 180;
                var (extend, stops) = ReadColorLine(at + BigEndian.U24(span, at + 1), variable);
                return Sweep(extend, stops, center, start, end);
            }
        }
    }

    /// <summary>The extend mode and stops of a colour line, with equal offsets kept in the order they were written.</summary>
    private (int Extend, List<PdfColorStop> Stops) ReadColorLine(int at, bool variable) {
        var span = _colr!.Data.Span;
        var coords = _font.Coordinates;
        var extend = BigEndian.U8(span, at);
        var count = BigEndian.U16(span, at + 1);
        var size = variable ? 10 : 6;
        // The whole stop array is bounds-checked before reading; a stop is 6 bytes, or 10 with a
        // variation base.
        BigEndian.Check(span, at + 3, size * count);
        // Each stop is charged against the budget.
        Spend(StopCost * count);
        var stops = new List<PdfColorStop>(count);
        for (var i = 0; i < count; i++) {
            var field = at + 3 + size * i;
            var varBase = variable ? BigEndian.U32(span, field + 6) : uint.MaxValue;
            var offset = BigEndian.F2Dot14(span, field) + _colr.Delta(varBase, 0, coords) / 16384d;
            var alpha = BigEndian.F2Dot14(span, field + 4) + _colr.Delta(varBase, 1, coords) / 16384d;
            stops.Add(Stop(offset, BigEndian.U16(span, field + 2), alpha));
        }
        return (extend, stops.OrderBy(s => s.Offset).ToList());
    }

    private Fill Flat(PdfColorStop stop) => IsForeground(stop)
        ? new Fill(null, stop.Opacity)
        : new Fill(new PdfSolidBrush(stop.Color) { Opacity = stop.Opacity }, stop.Opacity);

    /// <summary>Repeats or reflects the stops over the range from <paramref name="from"/> to <paramref name="to"/> for the repeat and reflect extends, and rescales them onto 0..1.</summary>
    private (List<PdfColorStop> Stops, double From, double To) Unroll(int extend, List<PdfColorStop> stops, double from, double to) {
        var head = stops[0].Offset;
        var tail = stops[^1].Offset;
        var span = tail - head;
        if ((extend == 1 || extend == 2) && span >= 1e-9 && double.IsFinite(from) && double.IsFinite(to)) {
            // Counts whole repeats between the needed range and the stops. With stops at 0..1,
            // from -0.5 and to 2.3, min is -1 and max is 3, four repeats.
            var min = Math.Floor((Math.Min(from, head) - head) / span);
            var max = Math.Ceiling((Math.Max(to, tail) - head) / span);
            // At most MaxRepeats copies are made, starting no lower than half of them below the
            // stops; the rest of the range shows the extend of the shading's edge.
            if (max - min > MaxRepeats) { min = Math.Max(min, -MaxRepeats / 2); max = min + MaxRepeats; }
            var rest = new List<PdfColorStop>();
            // The repeated stops are charged against the budget.
            Spend(StopCost * (int)(max - min) * stops.Count);
            for (var repeat = (int)min; repeat < max; repeat++) {
                var start = head + repeat * span;
                // Odd repeats are reversed for reflect; a negative odd int also has its low bit
                // set, so repeat -1 is reversed.
                var reversed = extend == 2 && (repeat & 1) != 0;
                for (var j = 0; j < stops.Count; j++) {
                    var stop = stops[reversed ? stops.Count - 1 - j : j];
                    var position = reversed ? tail - stop.Offset : stop.Offset - head;
                    rest.Add(stop with { Offset = start + position });
                }
            }
            return (Normalize(rest, head + min * span, head + max * span), head + min * span, head + max * span);
        }
        return (Normalize(stops, head, tail), head, tail);
    }

    /// <summary>Rescales stops onto 0..1.</summary>
    private static List<PdfColorStop> Normalize(List<PdfColorStop> stops, double start, double end) {
        var span = end - start;
        var previous = 0.0;
        var unit = new List<PdfColorStop>(stops.Count);
        foreach (var stop in stops) {
            // Offsets are clamped so that they never decrease and stay within 0..1.
            var offset = Math.Clamp((stop.Offset - start) / span, previous, 1);
            unit.Add(stop with { Offset = offset });
            previous = offset;
        }
        return unit;
    }

    private Fill Linear(int extend, List<PdfColorStop> stops, PdfPoint p0, PdfPoint p1, PdfPoint p2) {
        // No stops gives a zero-opacity fill, which draws nothing visible.
        if (stops.Count == 0) return new Fill(null, 0);
        // The gradient runs along p0 to p1 projected onto the perpendicular of p0 to p2, over the projection of the visible area.
        var perpX = -(p2.Y - p0.Y);
        var perpY = p2.X - p0.X;
        var norm = perpX * perpX + perpY * perpY;
        var dx = p1.X - p0.X;
        var dy = p1.Y - p0.Y;
        if (norm > 1e-12) {
            var scale = (dx * perpX + dy * perpY) / norm;
            dx = perpX * scale;
            dy = perpY * scale;
        }
        var length = dx * dx + dy * dy;
        // A single stop, a zero-length line or stops at one offset fill flatly with the last stop.
        if (stops.Count == 1 || length < 1e-12 || stops[^1].Offset - stops[0].Offset < 1e-9) return Flat(stops[^1]);
        var (from, to) = (double.MaxValue, double.MinValue);
        var area = Coverage();
        ReadOnlySpan<(double X, double Y)> corners = [
            (area.Left, area.Bottom), (area.Right, area.Bottom), (area.Right, area.Top), (area.Left, area.Top)
        ];
        foreach (var (x, y) in corners) {
            // Each corner's projection is in stop-offset units, so from and to are the offsets the
            // visible area needs.
            var projection = ((x - p0.X) * dx + (y - p0.Y) * dy) / length;
            (from, to) = (Math.Min(from, projection), Math.Max(to, projection));
        }
        var (unrolled, start, end) = Unroll(extend, stops, from, to);
        // The stops were rescaled onto 0..1 over start..end, so the brush runs from start to end
        // multiples of the direction.
        return Gradient(unrolled, s => new PdfLinearGradientBrush(p0.X + start * dx, p0.Y + start * dy,
            p0.X + end * dx, p0.Y + end * dy, s));
    }

    private Fill Radial(int extend, List<PdfColorStop> stops, PdfPoint c0, double r0, PdfPoint c1, double r1) {
        if (stops.Count == 0) return new Fill(null, 0);
        if (stops.Count == 1 || stops[^1].Offset - stops[0].Offset < 1e-9) return Flat(stops[^1]);
        var last = stops[^1].Offset;
        var delta = r1 - r0;
        // Only a growing radius is continued; a shrinking or constant one keeps the written
        // offsets.
        if (extend is 1 or 2 && delta > 1e-9) {
            // With a repeating or reflecting extend the line is continued until its circles enclose the visible area.
            var area = Coverage();
            var bound = 0.0;
            ReadOnlySpan<(double X, double Y)> corners = [
                (area.Left, area.Bottom), (area.Right, area.Bottom), (area.Right, area.Top), (area.Left, area.Top)
            ];
            foreach (var (x, y) in corners)
                bound = Math.Max(bound, Math.Max(Math.Sqrt((x - c0.X) * (x - c0.X) + (y - c0.Y) * (y - c0.Y)),
                    Math.Sqrt((x - c1.X) * (x - c1.X) + (y - c1.Y) * (y - c1.Y))));
            // Continues the offsets until the radius outgrows the farthest corner plus the centre
            // shift. With r0 10, r1 20, one centre and a farthest corner at 55, last is (55 - 10)
            // / 10 + 1 = 5.5, a radius of 65.
            last = Math.Max(last, (bound + PdfPoint.Distance(c0, c1) - r0) / delta + 1);
        }
        var (unrolled, start, end) = Unroll(extend, stops, stops[0].Offset, last);
        PdfPoint At(double t) => new(c0.X + t * (c1.X - c0.X), c0.Y + t * (c1.Y - c0.Y));
        var outer = At(end);
        var from = At(start);
        // A negative radius cannot be shaded, so both ends stop at zero.
        var toRadius = Math.Max(0, r0 + end * delta);
        var fromRadius = Math.Max(0, r0 + start * delta);
        // A shading whose outer circle is a point is drawn from the other end instead.
        if (toRadius < 1e-9 && fromRadius < 1e-9) return Flat(stops[^1]);
        if (toRadius < 1e-9) {
            (outer, from, toRadius, fromRadius) = (from, outer, fromRadius, toRadius);
            // Swapping the circles reverses the direction, so offsets become 1 - offset and the
            // list is reversed to stay ascending.
            unrolled = [.. unrolled.Select(s => s with { Offset = 1 - s.Offset }).Reverse()];
        }
        return Gradient(unrolled, s => new PdfRadialGradientBrush(outer.X, outer.Y, toRadius, s) {
            FocusX = from.X, FocusY = from.Y, FocusRadius = fromRadius
        });
    }

    private Fill Sweep(int extend, List<PdfColorStop> stops, PdfPoint center, double startAngle, double endAngle) {
        if (stops.Count == 0) return new Fill(null, 0);
        var span = endAngle - startAngle;
        if (stops.Count == 1 || Math.Abs(span) < 1e-6 || stops[^1].Offset - stops[0].Offset < 1e-9) return Flat(stops[^1]);
        // How many spans fit in a full turn: a span of 90 degrees gives 4.
        var repeats = 360 / Math.Abs(span);
        // A sweep that turns the other way is mirrored; only a repeating or reflecting extend tiles the stops around the circle.
        var clockwise = span < 0;
        var (unrolled, pad, to) = extend is 1 or 2
            ? Unroll(extend, stops, 0, repeats)
            : (Normalize(stops, stops[0].Offset, stops[^1].Offset), stops[0].Offset, stops[^1].Offset);
        var mirrored = new List<PdfColorStop>(unrolled.Count);
        foreach (var stop in unrolled) {
            var position = pad + stop.Offset * (to - pad);
            // Offsets become fractions of a full turn: with a 90-degree span a stop at 0.5 lands
            // at 0.125, 45 degrees past the start. A clockwise sweep is mirrored as 1 minus that
            // fraction.
            mirrored.Add(stop with { Offset = clockwise ? 1 - position / repeats : position / repeats });
        }
        // Equal offsets are kept in written order, or reversed for a mirrored sweep, so hard stops
        // stay on the right side.
        var ordered = mirrored.Select((s, i) => (s, i)).OrderBy(x => x.s.Offset).ThenBy(x => clockwise ? -x.i : x.i)
            .Select(x => x.s).ToList();
        // Offsets are clamped onto 0..1.
        var cleaned = new List<PdfColorStop>(ordered.Count);
        // Stops past a full turn are clamped onto its end.
        foreach (var stop in ordered) cleaned.Add(stop with { Offset = Math.Clamp(stop.Offset, 0, 1) });
        if (cleaned.Count < 2 || cleaned[^1].Offset - cleaned[0].Offset < 1e-9) return Flat(stops[^1]);
        // The stop count is capped at MaxSweepStops.
        if (cleaned.Count > MaxSweepStops) throw new InvalidDataException("A COLR sweep gradient has too many stops.");
        return Gradient(cleaned, s => new PdfConicGradientBrush(center.X, center.Y, s) { StartAngle = startAngle });
    }

    private static PdfRectangle Rect(double xMin, double yMin, double xMax, double yMax)
        => xMax > xMin && yMax > yMin ? new PdfRectangle(xMin, yMin, xMax, yMax) : new PdfRectangle(0, 0, 1, 1);
}
