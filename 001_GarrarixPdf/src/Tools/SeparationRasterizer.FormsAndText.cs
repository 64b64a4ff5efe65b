/*
 * Handles the PDF constructs that run nested content: form XObjects, transparency groups, soft
 * masks, Type 3 glyph procedures, text showing and inline images. DrawForm decides whether a form
 * needs its own offscreen group. DrawGroup and RenderSoftMask each draw into a separate raster
 * through a nested rasterizer, then take its results back. DrawFormContent and DrawType3Glyph
 * share one pattern: guard recursion with _activeForms and a depth limit, save the graphics state
 * and its bookkeeping, run the content, and restore everything in a finally block. Text showing
 * gathers glyph outlines and fallback boxes, and PaintGlyphs fills, strokes or clips them by
 * render mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Parsing;

namespace Garrarix.Pdf.Tools;

internal sealed partial class SeparationRasterizer
{
    /// <summary>
    /// A transparency group only gets an offscreen raster when something would make that visible:
    /// isolation, knockout, fill alpha below 1, a non-default blend or an active soft mask.
    /// Otherwise the form is painted straight into the current raster, which is also the fallback
    /// when DrawGroup returns false.
    /// </summary>
    private void DrawForm(PdfStream form, PdfDictionary resources, int depth) {
        var group = form.Dictionary.GetDictionary(PdfName.Of("Group"));
        if (group is not null && PdfReportBuilder.Name(group.Get(PdfName.Of("S"))) == "Transparency") {
            bool isolated = group.Get(PdfName.Of("I"))?.Resolve() is PdfBoolean { Value: true };
            bool knockout = group.Get(PdfName.Of("K"))?.Resolve() is PdfBoolean { Value: true };
            if (isolated || knockout || _state.FillAlpha < 1d || _state.Blend != default || _state.SoftMask is not null) {
                if (DrawGroup(form, resources, depth, isolated, knockout)) return;
            }
        }
        DrawFormContent(form, resources, depth);
    }

    /// <summary>Paints a transparency group offscreen and composites it.
    /// Returns false when the group could not be given its own raster, so
    /// that the caller paints its content directly instead.</summary>
    private bool DrawGroup(PdfStream form, PdfDictionary resources, int depth, bool isolated, bool knockout) {
        // Returning true here means the group is treated as handled and nothing is drawn, unlike
        // the false return below, which makes the caller paint the content directly.
        if (depth >= MaxFormDepth || _activeForms.Contains(form) || _raster.Exhausted) return true;
        if (DeviceBox(form) is not { } box) return true;

        var (left, top, right, bottom) = box;
        int width = right - left + 1;
        int height = bottom - top + 1;
        // The byte estimate allows two bytes per ink plane plus three per pixel, for example a 100
        // by 50 box on 4 planes reserves 5000 × (8 + 3) = 55,000 bytes.
        long bytes = (long)width * height * (2L * _raster.PlaneCount + 3L);
        // TryTake reserves the bytes from the shared transparency budget, and the finally block
        // always gives them back, even if drawing throws.
        if (_transparencyDepth >= 8 || !_transparency.TryTake(bytes)) {
            _warnings.Add("A transparency group is too large or nested too deeply to render on its own; it was painted directly, object by object.");
            return false;
        }
        try {
            // The nested rasterizer draws in coordinates offset by the box corner. Absorb takes
            // back what it gathered. The group is then composited at that corner with the current
            // fill alpha and clip.
            var group = _raster.Group(left, top, width, height, isolated, knockout, RemainingWork());
            var nested = Nested(group, left, top);
            nested.DrawFormContent(form, resources, depth);
            Absorb(nested, group);
            Sync();
            _raster.Composite(group, left, top, _state.FillAlpha, _state.Clip);
        } finally {
            _transparency.Give(bytes);
        }
        return true;
    }

    /// <summary>
    /// Cache entries are keyed in page coordinates: the CTM gets the origin translation, and the
    /// device box is shifted by the origin. The same mask seen from rasters with different origins
    /// can then share an entry. For example, origin (10,20) turns box (0,0,9,9) into (10,20,19,29).
    /// Stored planes are moved by the origin and moved back on lookup.
    /// </summary>
    private SoftMaskPlane? SoftMaskOf(PdfDictionary mask, PdfDictionary resources, int depth) {
        if (mask.Get(PdfName.Of("G"))?.Resolve() is not PdfStream group) {
            _warnings.Add("A soft mask without a group was ignored; the content under it counts as unmasked.");
            return null;
        }
        var box = DeviceBox(group);
        var ctm = _state.Ctm * new PdfMatrix(1d, 0d, 0d, 1d, _originLeft, _originTop);
        (int, int, int, int)? pageBox = box is { } bounds
            ? (bounds.Item1 + _originLeft, bounds.Item2 + _originTop, bounds.Item3 + _originLeft, bounds.Item4 + _originTop)
            : null;
        if (_softMasks.TryGet(mask, ctm, pageBox, _forceInk, _state.Intent, out var cached))
            return cached?.Moved(-_originLeft, -_originTop);

        var plane = RenderSoftMask(mask, group, box, resources, depth);
        if (plane is not null)
            _softMasks.Add(mask, ctm, pageBox, _forceInk, _state.Intent, plane.Moved(_originLeft, _originTop));
        return plane;
    }

    /// <summary>
    /// Any subtype other than Alpha is treated as luminosity. For luminosity masks the backdrop is
    /// the BC colour, or the group colour space's initial colour, converted to ink for each raster.
    /// </summary>
    private SoftMaskPlane? RenderSoftMask(PdfDictionary mask, PdfStream group, (int, int, int, int)? box, PdfDictionary resources, int depth) {
        bool luminosity = PdfReportBuilder.Name(mask.Get(PdfName.Of("S"))) != "Alpha";
        var attributes = group.Dictionary.GetDictionary(PdfName.Of("Group"));
        bool knockout = attributes?.Get(PdfName.Of("K"))?.Resolve() is PdfBoolean { Value: true };
        Func<InkRaster, InkValue>? backdrop = null;
        if (luminosity) {
            var space = InkColorSpace.Parse(attributes?.Get(PdfName.Of("CS")), group.Dictionary.GetDictionary(ResourcesKey) ?? resources, 0);
            var backdropColour = mask.GetArray(PdfName.Of("BC"));
            double[] colour = backdropColour is not null ? InkFunctions.Numbers(backdropColour, space.Initial()) : space.Initial();
            backdrop = raster => space.ToInk(colour, raster);
        }
        var transfer = TransferTable(mask.Get(PdfName.Of("TR"))?.Resolve());
        // The outside value covers every pixel beyond the mask bounds. For luminosity it is the
        // luminosity of a 1×1 group holding only the backdrop, and for alpha masks it is zero,
        // both passed through the transfer table.
        byte outside = luminosity
            ? Transfer(InkRaster.MaskGroup(1, 1, backdrop, false, 1L, _raster.CancellationToken, _raster.Color).Luminosity(0), transfer)
            : Transfer(0d, transfer);
        // With no device box the mask has no pixels, so the returned plane carries only the
        // outside value.
        if (box is not { } bounds) return new SoftMaskPlane(0, 0, 0, 0, Array.Empty<byte>(), outside);

        var (left, top, right, bottom) = bounds;
        int width = right - left + 1;
        int height = bottom - top + 1;
        // Twelve bytes per pixel are reserved as scratch while the mask group renders, and
        // released in the finally block.
        long bytes = (long)width * height * 12L;
        if (_transparencyDepth >= 8 || depth >= MaxFormDepth || _activeForms.Contains(group) || !_transparency.TryTake(bytes)) {
            _warnings.Add("A soft mask is too large or nested too deeply to render; the content under it counts as unmasked.");
            return null;
        }
        byte[] values;
        try {
            var raster = InkRaster.MaskGroup(width, height, backdrop, knockout, RemainingWork(), _raster.CancellationToken, _raster.Color);
            var nested = Nested(raster, left, top);
            nested.DrawFormContent(group, resources, depth);
            Absorb(nested, raster);
            values = new byte[width * height];
            // Each pixel becomes one byte, from luminosity or from group alpha scaled to 0..1,
            // then mapped through the transfer table. The work spent is charged to the parent
            // raster.
            for (int i = 0; i < values.Length; i++)
                values[i] = Transfer(luminosity ? raster.Luminosity(i) : raster.GroupAlpha[i] / 255d, transfer);
            _raster.Spend(values.Length);
        } finally {
            _transparency.Give(bytes);
        }
        // The finished plane outlives the scratch reservation, so its own size is taken from the
        // budget again and counted in RetainedBytes.
        if (!_transparency.TryTake(values.Length)) {
            _warnings.Add("A soft mask is too large or nested too deeply to render; the content under it counts as unmasked.");
            return null;
        }
        _softMasks.RetainedBytes += values.Length;
        return new SoftMaskPlane(left, top, width, height, values, outside);
    }

    /// <summary>
    /// Samples the function once for each input i/255 and clamps and scales the first output into a
    /// byte. For example, with y = 1 − x, entry 0 becomes 255. A missing or Identity function
    /// yields null, and one bad sample discards the whole table.
    /// </summary>
    private byte[]? TransferTable(PdfObject? function) {
        if (function is null || PdfReportBuilder.Name(function) == "Identity") return null;

        var table = new byte[256];
        for (int i = 0; i < table.Length; i++) {
            var result = InkFunctions.Evaluate(function, i / 255d, FunctionSamples);
            if (result is not { Length: >= 1 } || !double.IsFinite(result[0])) {
                _warnings.Add("The transfer function of a soft mask could not be evaluated; the mask is used without it.");
                return null;
            }
            table[i] = (byte)Math.Round(Math.Clamp(result[0], 0d, 1d) * 255d);
        }
        return table;
    }

    /// <summary>
    /// The value is clamped and rounded to a level first, for example 0.5 gives Math.Round(127.5) =
    /// 128, which then indexes the table when one exists.
    /// </summary>
    private static byte Transfer(double value, byte[]? table) {
        byte level = (byte)Math.Round(Math.Clamp(value, 0d, 1d) * 255d);
        return table is not null ? table[level] : level;
    }

    /// <summary>
    /// Adding to _activeForms fails when this form is already being drawn further up, which stops
    /// self-referencing forms. The stack count, _floor and _ignoredSaves are captured so the
    /// finally block can put all three back.
    /// </summary>
    private void DrawFormContent(PdfStream form, PdfDictionary resources, int depth) {
        if (depth >= MaxFormDepth || !_activeForms.Add(form)) return;

        int saved = _stack.Count;
        int floor = _floor;
        int ignoredSaves = _ignoredSaves;
        try {
            // Decoded content is cached per stream, including a null result, so a stream that
            // fails to decode is not decoded again.
            if (!_formData.TryGetValue(form, out var data)) _formData[form] = data = Decode(form);
            if (data is null) return;

            Save();
            // Raising _floor to the new stack depth and resetting _ignoredSaves gives the form's
            // own save and restore operators a fresh starting point.
            _floor = _stack.Count;
            _ignoredSaves = 0;
            // The form matrix is applied before the current CTM. PatternBase is reset so patterns
            // inside the form use the form's space.
            _state.Ctm = Matrix(form.Dictionary.GetArray(PdfName.Of("Matrix"))) * _state.Ctm;
            _state.PatternBase = _state.Ctm;
            var bbox = form.Dictionary.GetArray(PdfName.Of("BBox"));
            // A four-number BBox is mapped to device space, filled into the shape raster and
            // turned into a clip, so form content cannot paint outside it.
            if (bbox is { Count: 4 }) {
                var rect = Rect(bbox);
                var path = new PathBuilder();
                path.MoveTo(_state.Ctm.Transform(new PdfPoint(rect.Left, rect.Bottom)));
                path.LineTo(_state.Ctm.Transform(new PdfPoint(rect.Right, rect.Bottom)));
                path.LineTo(_state.Ctm.Transform(new PdfPoint(rect.Right, rect.Top)));
                path.LineTo(_state.Ctm.Transform(new PdfPoint(rect.Left, rect.Top)));
                path.Close();
                _raster.FillPolygons(path.Polygons(), false, 255);
                ClipToShape();
            }
            Run(data, form.Dictionary.GetDictionary(ResourcesKey) ?? resources, depth + 1);
        } finally {
            RestoreTo(saved);
            _floor = floor;
            _ignoredSaves = ignoredSaves;
            _activeForms.Remove(form);
        }
    }

    /// <summary>
    /// Fonts are cached per dictionary, including failed loads stored as null. Once 4096 fonts are
    /// cached, new ones are not loaded and get null outlines.
    /// </summary>
    private GlyphOutlineFont? OutlineFont(PdfDictionary font) {
        if (!_cache.Fonts.TryGetValue(font, out var outlines)) {
            outlines = _cache.Fonts.Count < 4096 ? GlyphOutlineFont.Load(font, DecodeResource, _cache.FontResolver) : null;
            if (outlines is not null) outlines.CacheBudget = _cache.OutlinePoints;
            _cache.Fonts[font] = outlines;
        }
        return outlines;
    }

    private void ShowText(TextState text, object operand, PdfDictionary resources, int depth) {
        var font = _state.Font;
        if (font is null) return;

        if (!_fonts.TryGetValue(font, out var widths)) _fonts[font] = widths = FontWidths.From(font);
        var outlines = widths.IsType3 ? null : OutlineFont(font);
        // Vertical writing is only considered for two-byte fonts, and is taken from the outline
        // decoder when outlines exist, else from the width data.
        bool vertical = widths.TwoByte && (outlines is null ? widths.Vertical : outlines.Decoder.IsVertical);
        double size = _state.FontSize;
        double scale = _state.HorizontalScale;
        var boxes = new List<List<PdfPoint>>();
        var shapes = new List<List<PdfPoint>>();
        long shapePoints = 0L;

        // A byte array is a single string. A list mixes strings with numeric adjustments in
        // thousandths of text space. For example, −250 at size 12 and horizontal scale 1 moves the
        // text matrix 3 units forward.
        switch (operand) {
            case byte[] bytes:
                ShowString(bytes, text, font, widths, outlines, vertical, size, scale, boxes, shapes, ref shapePoints, resources, depth);
                break;
            case List<object> items:
                foreach (var item in items) {
                    if (item is byte[] part) {
                        ShowString(part, text, font, widths, outlines, vertical, size, scale, boxes, shapes, ref shapePoints, resources, depth);
                    } else if (item is double adjustment) {
                        text.Matrix = vertical
                            ? PdfMatrix.Translation(0d, -adjustment / 1000d * size) * text.Matrix
                            : PdfMatrix.Translation(-adjustment / 1000d * size * scale, 0d) * text.Matrix;
                    }
                }
                break;
        }
        // Glyphs from every string in the operand are collected first and painted in one pass.
        PaintGlyphs(text, boxes, shapes, resources);
    }

    private void PaintGlyphs(TextState text, List<List<PdfPoint>> boxes, List<List<PdfPoint>> shapes, PdfDictionary resources) {
        if (boxes.Count == 0 && shapes.Count == 0) return;

        // Only the low three bits select the mode. Modes 4 to 7 also add to the clip, and modes 3
        // and 7 paint nothing.
        int mode = _state.RenderMode & 7;
        if (mode >= 4) {
            AddClipGlyphs(text, shapes);
            AddClipGlyphs(text, boxes);
        }
        // Outlines are filled at full density. Boxes, which stand in for glyphs without outlines,
        // are painted at TextDensity.
        if (mode is 0 or 2 or 4 or 6) {
            if (shapes.Count > 0) {
                _raster.FillPolygons(shapes, false, 255);
                PaintFill(resources, 1d);
            }
            if (boxes.Count > 0) {
                _raster.FillPolygons(boxes, false, 255);
                PaintFill(resources, TextDensity);
            }
        }
        // Stroking rebuilds each outline as a closed path for StrokeInto. Boxes are filled rather
        // than stroked, again at TextDensity.
        if (mode is 1 or 2 or 5 or 6) {
            if (shapes.Count > 0) {
                var path = new PathBuilder();
                foreach (var shape in shapes) {
                    path.MoveTo(shape[0]);
                    for (int i = 1; i < shape.Count; i++) path.LineTo(shape[i]);
                    path.Close();
                }
                StrokeInto(path);
                PaintStroke(resources, 1d);
            }
            if (boxes.Count > 0) {
                _raster.FillPolygons(boxes, false, 255);
                PaintStroke(resources, TextDensity);
            }
        }
    }

    /// <summary>Collects glyphs for a text clip; past a fixed number of
    /// points the clip is replaced by the bounding box of all of them.</summary>
    private void AddClipGlyphs(TextState text, List<List<PdfPoint>> glyphs) {
        // The clip list lives on the text state, so glyphs from successive show operations in one
        // text object accumulate together.
        var clip = text.ClipGlyphs ??= new List<List<PdfPoint>>();
        foreach (var glyph in glyphs) {
            clip.Add(glyph);
            text.ClipPoints += glyph.Count;
        }
        // Past 4,194,304 points, the whole collection is replaced by one rectangle around every
        // point, and the count resets to its four corners.
        if (text.ClipPoints <= 4_194_304L) return;

        var points = clip.SelectMany(glyph => glyph).ToList();
        double left = points.Min(p => p.X);
        double right = points.Max(p => p.X);
        double bottom = points.Min(p => p.Y);
        double top = points.Max(p => p.Y);
        text.ClipGlyphs = [[new PdfPoint(left, bottom), new PdfPoint(right, bottom), new PdfPoint(right, top), new PdfPoint(left, top)]];
        text.ClipPoints = 4L;
        _warnings.Add(ClipWarning);
    }

    private void DrawType3Glyph(PdfDictionary font, int code, PdfMatrix glyph, PdfDictionary resources, int depth) {
        // Character codes are mapped to glyph names through the font's Differences array, cached
        // per font. A code without a name or without a CharProcs stream draws nothing.
        if (!_type3Names.TryGetValue(font, out var names)) _type3Names[font] = names = Type3Names(font);
        if (!names.TryGetValue(code, out var name)
            || font.GetDictionary(PdfName.Of("CharProcs"))?.Get(PdfName.Of(name)) is not PdfStream procedure) return;
        if (depth >= MaxFormDepth || !_activeForms.Add(procedure)) return;

        int saved = _stack.Count;
        int floor = _floor;
        int ignoredSaves = _ignoredSaves;
        try {
            if (!_formData.TryGetValue(procedure, out var data)) _formData[procedure] = data = Decode(procedure);
            if (data is null) return;

            Save();
            _floor = _stack.Count;
            _ignoredSaves = 0;
            var fontMatrix = font.GetArray(PdfName.Of("FontMatrix"));
            // A FontMatrix that does not have six numbers falls back to a 0.001 scale. The CTM is
            // replaced, not multiplied with the current one, so the glyph matrix passed in must
            // already carry the full placement.
            var matrix = fontMatrix is { Count: 6 } ? Matrix(fontMatrix) : new PdfMatrix(0.001, 0d, 0d, 0.001, 0d, 0d);
            _state.Ctm = matrix * glyph;
            Run(data, font.GetDictionary(ResourcesKey) ?? resources, depth + 1);
        } finally {
            RestoreTo(saved);
            _floor = floor;
            _ignoredSaves = ignoredSaves;
            _activeForms.Remove(procedure);
        }
    }

    /// <summary>
    /// An integer sets the current code, clamped to 0..255, and each following name takes that code
    /// and advances it. For example, [65 /A /B] maps 65 to A and 66 to B. Names past 255 are
    /// dropped, later entries overwrite earlier ones, and only the first 4096 entries are read.
    /// </summary>
    private static Dictionary<int, string> Type3Names(PdfDictionary font) {
        var names = new Dictionary<int, string>();
        var differences = font.GetDictionary(PdfName.Of("Encoding"))?.GetArray(PdfName.Of("Differences"));
        if (differences is null) return names;

        int code = 0;
        foreach (var entry in differences.Take(4096)) {
            switch (entry.Resolve()) {
                case PdfInteger number:
                    code = (int)Math.Clamp(number.Value, 0L, 255L);
                    break;
                case PdfName name when code < 256:
                    names[code++] = name.ToString();
                    break;
            }
        }
        return names;
    }

    /// <summary>
    /// Tokens alternate between key and value until the ID keyword. A non-name in key position
    /// leaves no key, and an unrecognised value drops its pair. Reaching the end of the data first
    /// draws nothing.
    /// </summary>
    private void InlineImage(ref PdfLexer lexer, byte[] data, PdfDictionary resources) {
        var dictionary = new PdfDictionary();
        PdfName? key = null;
        while (true) {
            var token = lexer.Next();
            if (token == default) return;
            if (token == PdfTokenKind.Keyword && lexer.IsKeyword("ID"u8)) break;

            PdfObject? value = token switch {
                PdfTokenKind.Name => lexer.NameValue,
                PdfTokenKind.Integer => PdfInteger.Of(lexer.IntegerValue),
                PdfTokenKind.Real => new PdfReal(lexer.RealValue),
                PdfTokenKind.ArrayStart => ToPdf(ReadArray(ref lexer, 0)),
                PdfTokenKind.Keyword when lexer.IsKeyword("true"u8) => PdfBoolean.True,
                PdfTokenKind.Keyword when lexer.IsKeyword("false"u8) => PdfBoolean.False,
                PdfTokenKind.LiteralString or PdfTokenKind.HexString => new PdfString(lexer.DecodeString(), false),
                _ => null,
            };
            if (key is null) {
                key = value as PdfName;
            } else {
                if (value is not null) dictionary[Expand(key)] = ExpandValue(value);
                key = null;
            }
        }
        int start = lexer.Position;
        // One whitespace byte after ID belongs to the operator, not to the image data.
        if (start < data.Length && PdfLexer.IsWhitespace(data[start])) start++;
        int end = FindInlineEnd(data, start);
        lexer.Position = Math.Min(data.Length, end + 2);
        // The image data runs from just after ID up to the position FindInlineEnd reports, and is
        // empty if that position is not past the start.
        var image = new PdfStream(dictionary, data.AsMemory(start, Math.Max(0, end - start)));
        DrawImage(image, resources, true);
    }

    /// <summary>Finds the EI that ends inline image data: delimited by
    /// whitespace on both sides, with the whitespace before it excluded
    /// from the data.</summary>
    private static int FindInlineEnd(byte[] data, int start) {
        // An EI only counts when the byte before it is whitespace, or it sits at the start, and
        // the byte after is whitespace or the end of data. For example, "ab EI Q" returns the
        // index of the space, so the data is "ab". Without a match, everything to the end is data.
        for (int i = start; i + 1 < data.Length; i++) {
            if (data[i] != (byte)'E' || data[i + 1] != (byte)'I') continue;
            if (i != start && !PdfLexer.IsWhitespace(data[i - 1])) continue;
            if (i + 2 < data.Length && !PdfLexer.IsWhitespace(data[i + 2])) continue;
            return i > start && PdfLexer.IsWhitespace(data[i - 1]) ? i - 1 : i;
        }
        return data.Length;
    }

    /// <summary>
    /// Inline image dictionaries use short keys, which are mapped to the full names that image
    /// drawing reads. Unknown keys pass through unchanged.
    /// </summary>
    private static PdfName Expand(PdfName key) => key.ToString() switch {
        "W" => PdfName.Of("Width"),
        "H" => PdfName.Of("Height"),
        "BPC" => PdfName.Of("BitsPerComponent"),
        "CS" => PdfName.Of("ColorSpace"),
        "IM" => PdfName.Of("ImageMask"),
        "F" => PdfName.Of("Filter"),
        "D" => PdfName.Of("Decode"),
        "DP" => PdfName.Of("DecodeParms"),
        "I" => PdfName.Of("Interpolate"),
        _ => key,
    };

    /// <summary>
    /// Filter abbreviations are mapped to full filter names, including inside arrays, which are
    /// rebuilt element by element.
    /// </summary>
    private static PdfObject ExpandValue(PdfObject value) => value switch {
        PdfName name => name.ToString() switch {
            "AHx" => PdfName.Of("ASCIIHexDecode"),
            "A85" => PdfName.Of("ASCII85Decode"),
            "LZW" => PdfName.Of("LZWDecode"),
            "Fl" => PdfName.Of("FlateDecode"),
            "RL" => PdfName.Of("RunLengthDecode"),
            "CCF" => PdfName.Of("CCITTFaxDecode"),
            "DCT" => PdfName.Of("DCTDecode"),
            _ => name,
        },
        PdfArray array => new PdfArray(array.Select(ExpandValue)),
        _ => value,
    };
}
