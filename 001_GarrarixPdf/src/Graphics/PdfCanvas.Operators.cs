/*
 * Writes PDF content-stream operators into `_buffer`, usually as operands followed by the operator
 * name. Each public method first calls `Require` to check the operator against the current `_mode`
 * (page, path, clip or text). It then writes the operator and updates the tracked state: `_mode`,
 * `_state`, `_restrictions` and the compatibility, saved-state and marked-content counters. When
 * `_projection` is set, path building goes through the Project methods instead of writing `m`, `l`
 * and `c`. Painting or clipping then flushes the projected path, and `cm` only updates the tracked
 * matrix. A path has to be opened by `MoveTo` or `Rectangle`, which switch to `Mode.Path`, and
 * closed by a paint or clip operator.
 */
using System.Buffers;
using System.IO.Compression;
using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Fonts.Cff;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Parsing;
using Garrarix.Pdf.Writing;

using Garrarix.Pdf.Content;

namespace Garrarix.Pdf.Graphics;

/// <summary>
/// Writes the operators of a content stream.
/// </summary>
/// <remarks>
/// The class tracks the graphics state it has emitted, checks operator ordering
/// (an operator such as <c>Tf</c> is only legal where text state may be set), and
/// rejects values that would make the stream unreadable.
/// </remarks>
public sealed partial class PdfCanvas
{
    /// <summary>
    /// Sets the glyph's metrics and bounding box, and restricts it to the colour
    /// already current when it was invoked (ISO 32000-2, 9.6.5). For a type 3
    /// font (<c>d1</c>).
    /// </summary>
    public PdfCanvas SetGlyphWidthAndBounds(double wx, double wy, double llx, double lly, double urx, double ury)
    {
        // This runs before anything is written, because it fails once the buffer holds any byte or
        // the mode has left its default.
        RequireGlyphStart(nameof(SetGlyphWidthAndBounds) + " (d1)");
        Emit("d1"u8, wx, wy, llx, lly, urx, ury);
        // The flag stays set, so from here on `CheckImageColor` rejects every image that is not a
        // stencil mask.
        _restrictions |= PdfCanvasRestrictions.NoColor;
        return this;
    }

    /// <summary>
    /// Opens a compatibility section (<c>BX</c>): an operator this library does
    /// not know is legal inside it rather than an error.
    /// </summary>
    public PdfCanvas BeginCompatibility()
    {
        // BX does nothing to the mode; only the counter records it, and `EndCompatibility` reads
        // that counter to match each EX with an open BX.
        Require(Allowed.PageOrText, nameof(BeginCompatibility) + " (BX)");
        Operator("BX"u8);
        _compatibilityDepth++;
        return this;
    }

    /// <summary>
    /// Closes the innermost <see cref="BeginCompatibility"/> section (<c>EX</c>).
    /// </summary>
    public PdfCanvas EndCompatibility()
    {
        // This check comes before `Require`, so an unmatched EX reports the missing BX rather than
        // a mode error.
        if (_compatibilityDepth == 0)
        {
            throw new InvalidOperationException(nameof(EndCompatibility) + " (EX) needs an open " + nameof(BeginCompatibility) + " (BX).");
        }

        Require(Allowed.PageOrText, nameof(EndCompatibility) + " (EX)");
        Operator("EX"u8);
        _compatibilityDepth--;
        return this;
    }

    /// <summary>
    /// Checks the image, then picks its filter name and its encoded bytes.
    /// </summary>
    private (PdfName Filter, ReadOnlyMemory<byte> Bytes) PrepareInline(PdfImageXObject image)
    {
        // `CheckImageColor` runs first, so inside a d1 glyph a non-stencil image fails before any
        // filter checks.
        ArgumentNullException.ThrowIfNull(image);
        CheckImageColor(image);

        if (image.SoftMask is not null)
        {
            throw new ArgumentException(
                "An inline image cannot have a soft mask; use an image XObject.",
                nameof(image));
        }

        // Inline images may not use JPXDecode, JBIG2Decode or Crypt; an image with
        // one of those shall be an image XObject.
        if (image.Filter is { } filter)
        {
            if (filter.Equals(PdfName.Of("JPXDecode")))
            {
                throw new ArgumentException(
                    "JPEG 2000 data cannot be written inline; use an image XObject.",
                    nameof(image));
            }

            if (filter.Equals(PdfName.Of("JBIG2Decode")) || filter.Equals(PdfName.Of("Crypt")))
            {
                throw new ArgumentException(
                    $"Data with the {filter} filter cannot be written inline; use an image XObject.",
                    nameof(image));
            }
        }

        // ISO 32000-2, 7.4.9: indirect objects are not permitted within an inline
        // image.
        if (image.DecodeParms is { } directDecodeParms && HasReference(directDecodeParms, depth: 0))
        {
            throw new ArgumentException(
                "The decode parameters of an inline image cannot refer to indirect objects; use an image XObject.",
                nameof(image));
        }

        (PdfName Filter, ReadOnlyMemory<byte> Bytes) filtered = image.Filter is null
            ? (Fl, Deflate(image.Data.Span))
            : (Abbreviate(image.Filter), image.Data);

        // An image without a filter is deflated and labelled `Fl`. A filtered image keeps its
        // bytes and gets the abbreviated filter name. The limit applies to the encoded size, so a
        // large raw image that compresses well can still pass.
        if (filtered.Bytes.Length > MaxInlineImageBytes)
        {
            throw new ArgumentException(
                $"The encoded image has {filtered.Bytes.Length} bytes; inline images are limited to {MaxInlineImageBytes}. Use an image XObject.",
                nameof(image));
        }

        return filtered;
    }

    // Too deep a nesting is treated as holding a reference.
    private static bool HasReference(PdfObject value, int depth)
    {
        // The reference test comes before the depth test, so a reference found at any depth
        // returns true. Any value below depth 32, for example a plain number at depth 33, also
        // returns true, which stops the recursion and rejects the image.
        if (value is PdfReference)
        {
            return true;
        }

        if (depth > 32)
        {
            return true;
        }

        // Dictionaries and arrays recurse one level deeper; every other object counts as
        // reference-free.
        return value switch
        {
            PdfDictionary dictionary => dictionary.Any(entry => HasReference(entry.Value, depth + 1)),
            PdfArray array => array.Any(item => HasReference(item, depth + 1)),
            _ => false,
        };
    }

    private void CheckImageColor(PdfXObject xObject)
    {
        // A stencil mask paints with the current fill colour rather than colours of its own, so it
        // is the one image kind allowed under `NoColor`.
        if (_restrictions.HasFlag(PdfCanvasRestrictions.NoColor)
            && xObject is PdfImageXObject image
            && !image.IsStencilMask)
        {
            throw new InvalidOperationException(
                "Only stencil masks may be drawn where colour is not allowed (an uncoloured pattern cell or a d1 glyph).");
        }
    }

    private void RequireGlyphStart(string op)
    {
        // `WrittenCount` counts every byte emitted so far, so even whitespace or a failed earlier
        // write makes d0 or d1 illegal.
        if (_buffer.WrittenCount > 0 || _mode != default)
        {
            throw new InvalidOperationException(op + " must be the first operator of a Type 3 glyph description.");
        }
    }

    private void Key(ReadOnlySpan<byte> key)
    {
        // The key bytes are written as given, with a leading slash and a trailing separator space.
        _buffer.Write("/"u8);
        _buffer.Write(key);
        _buffer.Write(" "u8);
    }

    // The colour space of an inline image. The device spaces are written with
    // their inline abbreviations; an indexed space on a device base is written
    // out in full; any other space is named from the page's resources.
    private void WriteInlineColorSpace(PdfColorSpace space)
    {
        // The comparisons are by reference against the shared device instances. A distinct object
        // describing the same space falls through to the resource lookup at the end.
        if (ReferenceEquals(space, DeviceColorSpace.Gray))
        {
            _buffer.Write("/G "u8);
            return;
        }

        if (ReferenceEquals(space, DeviceColorSpace.Rgb))
        {
            _buffer.Write("/RGB "u8);
            return;
        }

        if (ReferenceEquals(space, DeviceColorSpace.Cmyk))
        {
            _buffer.Write("/CMYK "u8);
            return;
        }

        // An indexed space on a device base is written inline as `[/I base hival lookup]`. The
        // base recurses into one of the device branches, and the lookup table is written as a hex
        // string.
        if (space is IndexedColorSpace { BaseSpace: DeviceColorSpace baseSpace } indexed)
        {
            _buffer.Write("[/I "u8);
            WriteInlineColorSpace(baseSpace);
            ContentSyntax.WriteInteger(_buffer, indexed.HighValue);
            ContentSyntax.WriteHexString(_buffer, indexed.Lookup.Span);
            _buffer.Write("] "u8);
            return;
        }

        // Any other space, including an indexed space whose base is not a device space, is
        // referred to by its resource name.
        Name(Resources.GetName(space));
    }

    private void WriteHex(ReadOnlySpan<byte> data)
    {
        // Output is split into lines of 64 source bytes. For example, 100 bytes give one line of
        // 128 hex digits and one of 72, each ended by a newline.
        for (int offset = 0; offset < data.Length; offset += 64)
        {
            ReadOnlySpan<byte> line = data.Slice(offset, Math.Min(64, data.Length - offset));
            // Two digits per byte plus the newline are reserved, and the same count is committed
            // with `Advance`.
            Span<byte> span = _buffer.GetSpan(line.Length * 2 + 1);
            for (int i = 0; i < line.Length; i++)
            {
                span[2 * i] = Hex(line[i] >> 4);
                span[2 * i + 1] = Hex(line[i] & 0xF);
            }

            span[line.Length * 2] = (byte)'\n';
            _buffer.Advance(line.Length * 2 + 1);
        }
    }

    /// <summary>
    /// Maps 0–15 to uppercase hex digits; for example 11 gives 'A' + 1, which is 'B'.
    /// </summary>
    private static byte Hex(int nibble) => (byte)(nibble < 10 ? '0' + nibble : 'A' + nibble - 10);

    private static PdfName Abbreviate(PdfName filter)
    {
        // Swaps a full filter name for its inline-image abbreviation; a filter not listed here is
        // returned unchanged.
        if (filter.Equals(PdfName.FlateDecode))
        {
            return Fl;
        }

        if (filter.Equals(PdfName.DCTDecode))
        {
            return PdfName.DCT;
        }

        if (filter.Equals(PdfName.CCITTFaxDecode))
        {
            return PdfName.CCF;
        }

        if (filter.Equals(PdfName.LZWDecode))
        {
            return PdfName.LZW;
        }

        if (filter.Equals(PdfName.RunLengthDecode))
        {
            return PdfName.RL;
        }

        if (filter.Equals(PdfName.ASCII85Decode))
        {
            return PdfName.A85;
        }

        if (filter.Equals(PdfName.ASCIIHexDecode))
        {
            return PdfName.AHx;
        }

        return filter;
    }

    /// <summary>
    /// Used by `PrepareInline` for images that have no filter, which is why their data is always
    /// labelled `Fl`.
    /// </summary>
    private static ReadOnlyMemory<byte> Deflate(ReadOnlySpan<byte> data) =>
        RatioCappedDeflate.Compress(data, CompressionLevel.Optimal, PdfLimits.Default);

    /// <summary>Saves the graphics state (<c>q</c>).</summary>
    public PdfCanvas SaveState()
    {
        Require(Allowed.Page, nameof(SaveState) + " (q)");
        (_saved ??= new Stack<State>(2)).Push(_state);
        _projection?.SavedClips.Push(_projection.ClipBox);
        Operator("q"u8);
        return this;
    }

    /// <summary>Restores the most recently saved graphics state (<c>Q</c>).</summary>
    public PdfCanvas RestoreState()
    {
        Require(Allowed.Page, nameof(RestoreState) + " (Q)");
        // An unmatched Q throws before anything is written, and `_state` stays untouched.
        if (_saved is null || !_saved.TryPop(out State saved))
        {
            throw new InvalidOperationException(nameof(RestoreState) + " (Q) has no matching " + nameof(SaveState) + " (q).");
        }

        // Receives the nesting level being closed, which is the count before the pop. With one q
        // open, `Count` is 0 after the pop, so 1 is passed.
        RestoreTracked(_saved.Count + 1);
        _state = saved;
        // A clip box is popped only when one was saved, so a projection that started after the q
        // leaves its clip box alone.
        if (_projection is { SavedClips: { Count: > 0 } clips } projection)
        {
            projection.ClipBox = clips.Pop();
        }

        Operator("Q"u8);
        return this;
    }

    /// <summary>Concatenates a matrix to the current transformation (<c>cm</c>).</summary>
    public PdfCanvas Transform(PdfMatrix matrix) =>
        Transform(matrix.A, matrix.B, matrix.C, matrix.D, matrix.E, matrix.F);

    /// <summary>Concatenates a matrix to the current transformation (<c>cm</c>).</summary>
    public PdfCanvas Transform(double a, double b, double c, double d, double e, double f)
    {
        Require(Allowed.Page, nameof(Transform) + " (cm)");
        // With a projection, no `cm` is written and the six values are only checked. The matrix is
        // still folded into the tracked CTM below.
        if (_projection is null)
        {
            Emit("cm"u8, a, b, c, d, e, f);
        }
        else
        {
            ReadOnlySpan<double> values = [a, b, c, d, e, f];
            foreach (double value in values)
            {
                // The error names parameter `a` whichever of the six values is invalid.
                ContentSyntax.Validate(value, nameof(a));
            }
        }

        // The new matrix is multiplied on the left, so it acts on user coordinates before the
        // existing CTM. For example, `Translate(10, 0)` then `Scale(2, 2)` sends (1, 0) first to
        // (2, 0) and then to (12, 0).
        _state.Ctm = new PdfMatrix(a, b, c, d, e, f) * _state.Ctm;
        return this;
    }

    public PdfCanvas Translate(double x, double y) => Transform(1, 0, 0, 1, x, y);

    public PdfCanvas Scale(double sx, double sy) => Transform(sx, 0, 0, sy, 0, 0);

    public PdfCanvas Rotate(double degrees) => Transform(PdfMatrix.Rotation(degrees));

    public PdfCanvas SetLineWidth(double width)
    {
        // Zero is accepted; only negative widths are rejected.
        ArgumentOutOfRangeException.ThrowIfNegative(width);
        Require(Allowed.PageOrText, nameof(SetLineWidth) + " (w)");
        Emit("w"u8, width);
        // `w` is always emitted, but the tracked stroke parameters are edited only when the width
        // actually changes.
        if (width != StrokeParams.LineWidth)
        {
            EditStroke().LineWidth = width;
        }

        return this;
    }

    public PdfCanvas SetLineCap(PdfLineCap cap)
    {
        Require(Allowed.PageOrText, nameof(SetLineCap) + " (J)");
        // The enum value is written as its integer with no range check here.
        ContentSyntax.WriteInteger(_buffer, (int)cap);
        Operator("J"u8);
        return this;
    }

    public PdfCanvas SetLineJoin(PdfLineJoin join)
    {
        Require(Allowed.PageOrText, nameof(SetLineJoin) + " (j)");
        ContentSyntax.WriteInteger(_buffer, (int)join);
        Operator("j"u8);
        return this;
    }

    public PdfCanvas SetMiterLimit(double limit)
    {
        // A miter limit below 1 is rejected.
        ArgumentOutOfRangeException.ThrowIfLessThan(limit, 1);
        Require(Allowed.PageOrText, nameof(SetMiterLimit) + " (M)");
        Emit("M"u8, limit);
        return this;
    }

    public PdfCanvas SetRenderingIntent(PdfRenderingIntent intent)
    {
        Require(Allowed.PageOrText, nameof(SetRenderingIntent) + " (ri)");
        Name(GraphicsNames.Intent(intent));
        Operator("ri"u8);
        return this;
    }

    public PdfCanvas SetFlatness(double flatness)
    {
        // Flatness must lie between 0 and 100.
        PdfValues.InRange(flatness, 0, 100, nameof(flatness));
        Require(Allowed.PageOrText, nameof(SetFlatness) + " (i)");
        Emit("i"u8, flatness);
        return this;
    }

    public PdfCanvas MoveTo(double x, double y)
    {
        // Only `m` and `re` may be used from page mode; they start a path and switch to
        // `Mode.Path`, which the other path operators require.
        Require(Allowed.Page | Allowed.Path, nameof(MoveTo) + " (m)");
        if (_projection is not null)
        {
            ProjectMoveTo(x, y);
        }
        else
        {
            Emit("m"u8, x, y);
        }

        _mode = Mode.Path;
        return this;
    }

    public PdfCanvas LineTo(double x, double y)
    {
        Require(Allowed.Path, nameof(LineTo) + " (l)");
        if (_projection is not null)
        {
            ProjectLineTo(x, y);
        }
        else
        {
            Emit("l"u8, x, y);
        }

        return this;
    }

    public PdfCanvas CurveTo(double x1, double y1, double x2, double y2, double x3, double y3)
    {
        Require(Allowed.Path, nameof(CurveTo) + " (c)");
        if (_projection is not null)
        {
            ProjectCurveTo(x1, y1, x2, y2, x3, y3);
        }
        else
        {
            Emit("c"u8, x1, y1, x2, y2, x3, y3);
        }

        return this;
    }

    /// <summary>
    /// In `v`, the first control point is the current point. Under projection, that point is read
    /// from the path so the curve can be expanded into a full `c`.
    /// </summary>
    public PdfCanvas CurveToFromCurrent(double x2, double y2, double x3, double y3)
    {
        Require(Allowed.Path, nameof(CurveToFromCurrent) + " (v)");
        if (_projection is not null)
        {
            (double x1, double y1) = _projection.Path.Current;
            ProjectCurveTo(x1, y1, x2, y2, x3, y3);
        }
        else
        {
            Emit("v"u8, x2, y2, x3, y3);
        }

        return this;
    }

    public PdfCanvas CurveToEnd(double x1, double y1, double x3, double y3)
    {
        Require(Allowed.Path, nameof(CurveToEnd) + " (y)");
        if (_projection is not null)
        {
            // In `y`, the second control point equals the end point, so the end point is passed
            // twice.
            ProjectCurveTo(x1, y1, x3, y3, x3, y3);
        }
        else
        {
            Emit("y"u8, x1, y1, x3, y3);
        }

        return this;
    }

    public PdfCanvas ClosePath()
    {
        Require(Allowed.Path, nameof(ClosePath) + " (h)");
        if (_projection is not null)
        {
            _projection.Path.Close();
        }
        else
        {
            Operator("h"u8);
        }

        return this;
    }

    public PdfCanvas Rectangle(double x, double y, double width, double height)
    {
        Require(Allowed.Page | Allowed.Path, nameof(Rectangle) + " (re)");
        if (_projection is not null)
        {
            ProjectRectangle(x, y, width, height);
        }
        else
        {
            Emit("re"u8, x, y, width, height);
        }

        _mode = Mode.Path;
        return this;
    }

    public PdfCanvas RoundedRectangle(double x, double y, double width, double height, double radius)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(radius);
        PdfRectangle box = PdfRectangle.FromSize(x, y, width, height);
        // The radius is clamped to half the shorter side; a 100×40 box with radius 30 gets r = 20.
        // If r is 0 (zero radius or zero size), a plain `re` is drawn instead.
        double r = Math.Min(radius, Math.Min(box.Width, box.Height) / 2);
        if (r == 0)
        {
            return Rectangle(x, y, width, height);
        }

        // `k` offsets the control points from each corner. The outline runs counterclockwise,
        // starting on the bottom edge just right of the lower-left corner.
        double k = r * Kappa;
        (double left, double bottom, double right, double top) = (box.Left, box.Bottom, box.Right, box.Top);
        return MoveTo(left + r, bottom)
            .LineTo(right - r, bottom)
            .CurveTo(right - r + k, bottom, right, bottom + r - k, right, bottom + r)
            .LineTo(right, top - r)
            .CurveTo(right, top - r + k, right - r + k, top, right - r, top)
            .LineTo(left + r, top)
            .CurveTo(left + r - k, top, left, top - r + k, left, top - r)
            .LineTo(left, bottom + r)
            .CurveTo(left, bottom + r - k, left + r - k, bottom, left + r, bottom)
            .ClosePath();
    }

    public PdfCanvas Ellipse(double centerX, double centerY, double radiusX, double radiusY)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(radiusX);
        ArgumentOutOfRangeException.ThrowIfNegative(radiusY);
        // Four quarter curves run counterclockwise from the rightmost point, each with control
        // points offset by `Kappa` times the radius.
        double kx = radiusX * Kappa;
        double ky = radiusY * Kappa;
        (double cx, double cy, double rx, double ry) = (centerX, centerY, radiusX, radiusY);
        return MoveTo(cx + rx, cy)
            .CurveTo(cx + rx, cy + ky, cx + kx, cy + ry, cx, cy + ry)
            .CurveTo(cx - kx, cy + ry, cx - rx, cy + ky, cx - rx, cy)
            .CurveTo(cx - rx, cy - ky, cx - kx, cy - ry, cx, cy - ry)
            .CurveTo(cx + kx, cy - ry, cx + rx, cy - ky, cx + rx, cy)
            .ClosePath();
    }

    public PdfCanvas Circle(double centerX, double centerY, double radius) =>
        Ellipse(centerX, centerY, radius, radius);

    public PdfCanvas Stroke() => Paint("S"u8, nameof(Stroke) + " (S)");

    public PdfCanvas CloseAndStroke() => Paint("s"u8, nameof(CloseAndStroke) + " (s)");

    public PdfCanvas Fill() => Paint("f"u8, nameof(Fill) + " (f)");

    public PdfCanvas FillEvenOdd() => Paint("f*"u8, nameof(FillEvenOdd) + " (f*)");

    public PdfCanvas FillAndStroke() => Paint("B"u8, nameof(FillAndStroke) + " (B)");

    public PdfCanvas FillEvenOddAndStroke() => Paint("B*"u8, nameof(FillEvenOddAndStroke) + " (B*)");

    public PdfCanvas CloseFillAndStroke() => Paint("b"u8, nameof(CloseFillAndStroke) + " (b)");

    public PdfCanvas CloseFillEvenOddAndStroke() => Paint("b*"u8, nameof(CloseFillEvenOddAndStroke) + " (b*)");

    public PdfCanvas EndPath() => Paint("n"u8, nameof(EndPath) + " (n)");

    public PdfCanvas Clip() => ClipWith("W"u8, nameof(Clip) + " (W)");

    public PdfCanvas ClipEvenOdd() => ClipWith("W*"u8, nameof(ClipEvenOdd) + " (W*)");

    private PdfCanvas Paint(ReadOnlySpan<byte> op, string name)
    {
        // Paint accepts both path and clip mode, because a W or W* must be followed by a painting
        // operator.
        Require(Allowed.Path | Allowed.Clip, name);
        if (_projection is { } projection)
        {
            // The kind is read from the first byte: S, s, B and b stroke; B, b and f fill. So `f*`
            // fills, `B*` does both, and `n` does neither.
            bool strokes = op[0] is (byte)'B' or (byte)'S' or (byte)'b' or (byte)'s';
            bool fills = op[0] is (byte)'B' or (byte)'b' or (byte)'f';
            // If a projected path is filled or stroked with a pattern, `PaintProjectedPatterns`
            // does the painting. The operator is then not written here, but the mode still returns
            // to page.
            if (!projection.Path.IsEmpty
                && ((fills && PaintParams.FillPattern is not null) || (strokes && PaintParams.StrokePattern is not null)))
            {
                PaintProjectedPatterns(op, fills, strokes);
                _mode = Mode.Page;
                return this;
            }

            FlushProjectedPath(strokes, true);
        }

        Operator(op);
        _mode = Mode.Page;
        return this;
    }

    private PdfCanvas ClipWith(ReadOnlySpan<byte> op, string name)
    {
        // In projection mode, the clip is recorded before the path is flushed. `Mode.Clip` then
        // leaves only the painting operators allowed.
        Require(Allowed.Path, name);
        if (_projection is not null)
        {
            RecordProjectedClip();
            FlushProjectedPath(false, true);
        }

        Operator(op);
        _mode = Mode.Clip;
        return this;
    }

    private void WriteNumberArray(ReadOnlySpan<double> values)
    {
        // Reserves 25 bytes per number, covering the separator, plus 3 for the brackets and
        // trailing space; an empty span writes "[] ".
        Span<byte> span = _buffer.GetSpan(values.Length * 25 + 3);
        int written = 0;
        span[written++] = (byte)'[';
        for (int i = 0; i < values.Length; i++)
        {
            if (i > 0)
            {
                span[written++] = (byte)' ';
            }

            written += ContentSyntax.FormatNumber(values[i], span.Slice(written));
        }

        span[written++] = (byte)']';
        span[written++] = (byte)' ';
        _buffer.Advance(written);
    }

    public PdfCanvas BeginText()
    {
        Require(Allowed.Page, nameof(BeginText) + " (BT)");
        if (_projection is not null)
        {
            // Capture starts before BT is written, and `EndText` records where ET begins.
            BeginTextCapture();
        }

        Operator("BT"u8);
        _mode = Mode.Text;
        // The marked-content depth at BT is kept so that `EndText` can refuse to close while a
        // sequence opened inside the text object is still open.
        _markedDepthAtText = _markedDepth;
        return this;
    }

    public PdfCanvas EndText()
    {
        Require(Allowed.Text, nameof(EndText) + " (ET)");
        if (_markedDepth != _markedDepthAtText)
        {
            throw new InvalidOperationException(
                "EndText (ET) cannot close the text object while a marked-content sequence begun inside it is open; call EndMarkedContent() first.");
        }

        if (_capture is { } capture)
        {
            // The offset is taken before ET is written, and `EndTextCapture` runs only after the
            // mode has returned to page.
            capture.EndStart = _buffer.WrittenCount;
        }

        Operator("ET"u8);
        _mode = Mode.Page;
        if (_capture is not null)
        {
            EndTextCapture();
        }

        return this;
    }

    public PdfCanvas SetFont(PdfFont font, double size)
    {
        ArgumentNullException.ThrowIfNull(font);
        // The size is validated before anything is written. The font is then referred to by its
        // resource name, and the font and size are tracked in `_state`.
        ContentSyntax.Validate(size, nameof(size));
        Require(Allowed.PageOrText, nameof(SetFont) + " (Tf)");
        Name(Resources.GetName(font));
        Emit("Tf"u8, size);
        _state.Font = font;
        _state.FontSize = size;
        return this;
    }

    /// <summary>
    /// Character and word spacing both go through the shared `TextState` helper, which takes the
    /// operator, value and error name.
    /// </summary>
    public PdfCanvas SetCharacterSpacing(double spacing) =>
        TextState("Tc"u8, spacing, nameof(SetCharacterSpacing) + " (Tc)");

    public PdfCanvas SetWordSpacing(double spacing) =>
        TextState("Tw"u8, spacing, nameof(SetWordSpacing) + " (Tw)");
}
