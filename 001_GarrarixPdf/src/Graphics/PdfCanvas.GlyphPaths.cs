using System.Buffers;
using Garrarix.Pdf.Content;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Graphics;

/// <summary>
/// The builder for one PDF content byte stream: the native drawing surface. Operators are
/// pure syntax generation, and everything is measured in points.
/// </summary>
public sealed partial class PdfCanvas
{
    private readonly record struct OpenMark(byte[] Opening, PdfName Tag, int Mcid, Func<int> Next);

    private partial record struct State(PdfFont Font, PdfColorSpace FillSpace,
        PdfColorSpace StrokeSpace, double FontSize = 0)
    {
        public PdfMatrix Ctm { get; set; }
    }

    // Initial state values.
    private static readonly PdfCanvas.TextParameters InitialText =
        new() { HorizontalScaling = 100.0 };

    private static readonly PdfCanvas.StrokeParameters InitialStroke =
        new() { LineWidth = 1.0 };

    private static readonly PdfCanvas.PaintParameters InitialPaint =
        new() { FillAlpha = 1.0, StrokeAlpha = 1.0 };

    private static readonly PdfName McidName = PdfName.Of("MCID");
    private static readonly PdfName Fl = PdfName.Of("Fl");

    private static readonly PdfName ActualTextName = PdfName.Of("ActualText");
    private static readonly PdfName ArtifactName = PdfName.Of("Artifact");

    // ==== text capture ======================================================

    /// <summary>
    /// Replay a captured stretch of content with each show's glyphs drawn as outlines. Shows
    /// in the clip modes also collect their outlines into one text clip written at the end.
    /// </summary>
    private void EmitGlyphPaths(PdfCanvas.TextCapture capture)
    {
        var data = capture.Buffer.WrittenSpan;
        var restart = 3;

        var path = _projection!.Path;
        ArrayBufferWriter<byte>? clip = null;
        PdfRectangle? bounds = null;

        foreach (var show in capture.Shows!)
        {
            // Skip the show's own operator bytes; everything between shows is copied.
            _buffer.Write(data[restart..show.Start]);
            // The next copy resumes after this show's operator bytes.
            restart = show.End;

            if (show.Replay != null)
            {
                // A show's captured text-state operator is replayed in its place.
                _buffer.Write(show.Replay);
            }

            // A soft mask pulled in at this show: switch to its projected form and move on.
            if (show.MaskedState is { SoftMask: { } newMask } masked)
            {
                Name(Resources.GetName(masked.WithSoftMask(ProjectSoftMask(newMask))));
                Operator("gs"u8);
                continue;
            }

            var glyphs = show.Glyphs;
            if (glyphs is not { Count: > 0 } || show.Mode == PdfTextRenderingMode.Invisible)
            {
                continue;
            }

            // 4-7 paint as 0-3 and also add the glyph outlines to the text clip.
            var paintMode = (int)show.Mode >= 4 ? (PdfTextRenderingMode)((int)show.Mode - 4) : show.Mode;

            // A stroking show with a stroke pattern keeps its path local.
            if (show.StrokePattern is not null && paintMode is PdfTextRenderingMode.Stroke
                or PdfTextRenderingMode.FillStroke)
            {
                path.KeepLocal();
            }

            foreach (var placed in glyphs)
            {
                var (glyph, matrix) = placed;

                // A plain glyph is transformed once and appended to the shared path.
                var plain = glyph.IsPlain;
                if (plain)
                {
                    // Consecutive plain glyphs share one path and are painted together at the end
                    // of the show or before the next layered glyph.
                    AppendProjected(path, glyph.Outline, matrix);
                    continue;
                }

                var paintLayer = glyph.Paint;
                if (paintLayer is not null)
                {
                    // Pending plain-glyph outlines are painted first so layers keep their drawing
                    // order.
                    if (!path.IsEmpty)
                    {
                        PaintGlyphPath(in show, "f"u8, true, false);
                    }

                    PaintGlyphContent(in show, paintLayer, matrix);
                    continue;
                }

                if (!path.IsEmpty)
                {
                    PaintGlyphPath(in show, "f"u8, true, false);
                }

                // The colour and alpha changes below stay scoped to this one layer.
                Operator("q"u8);

                // A uses-text-color layer paints in the show's colour; fixed colours take
                // their own.
                if (!glyph.UsesTextColor)
                {
                    Emit("rg"u8, [glyph.Red, glyph.Green, glyph.Blue]);
                }

                // Layers below full opacity carry it in the fill and stroke alpha.
                if (glyph.Opacity < 1.0)
                {
                    // Negative opacities are clamped to zero.
                    Name(Resources.GetName(
                        CachedState(Math.Max(0.0, glyph.Opacity), Math.Max(0.0, glyph.Opacity), null)));
                    Operator("gs"u8);
                }

                AppendProjected(path, glyph.Outline, matrix);
                if (glyph.UsesTextColor)
                {
                    PaintGlyphPath(in show, "f"u8, true, false);
                }
                else
                {
                    // A fixed-colour layer paints with its own rg colour, not through the show's
                    // pen or patterns.
                    FlushProjectedPath(false, true);
                    Operator("f"u8);
                }

                Operator("Q"u8);
            }

            // >=4 also appends every glyph's outline to the text clip.
            if (!path.IsEmpty)
            {
                if ((int)show.Mode >= 4)
                {
                    // The clip bytes are copied before the path is painted or reset.
                    clip ??= new ArrayBufferWriter<byte>(256);
                    clip.Write(path.Written);

                    if (path.EmittedBounds is { } box)
                    {
                        // The text clip's bounds are the union of every clipping show's emitted
                        // bounds.
                        bounds = bounds is { } union
                            ? new PdfRectangle(Math.Min(union.Left, box.Left),
                                Math.Min(union.Bottom, box.Bottom),
                                Math.Max(union.Right, box.Right),
                                Math.Max(union.Top, box.Top))
                            : box;
                    }
                }

                // Tr 7 only clips: the path is dropped, its bytes are already in the clip.
                if (show.Mode == PdfTextRenderingMode.Clip)
                {
                    path.Reset();
                }
                else
                {
                    // The default arm covers FillStroke only. Invisible shows are skipped earlier,
                    // and Clip resets instead of painting.
                    PaintGlyphPath(in show, paintMode switch
                    {
                        PdfTextRenderingMode.Fill => "f"u8,
                        PdfTextRenderingMode.Stroke => "S"u8,
                        _ => "B"u8,
                    }, paintMode != PdfTextRenderingMode.Stroke, paintMode != PdfTextRenderingMode.Fill);
                }
            }
        }

        // The gap after the last show is copied up to EndStart.
        _buffer.Write(data[restart..capture.EndStart]);

        if (clip is not null)
        {
            _buffer.Write(clip.WrittenSpan);
            // W n installs the clip without painting it.
            Operator("W"u8);
            Operator("n"u8);

            // The intersected areas clip everything after them; narrow only the projector.
            if (bounds is { } box)
            {
                // The projector's clip box only ever narrows, by intersecting with the previous
                // box.
                _projection!.ClipBox = _projection.ClipBox is { } previous
                    ? Intersect(previous, box)
                    : box;
            }
        }

    }

    private void PaintGlyphContent(in PdfCanvas.CapturedShow show, Action<PdfCanvas> paint, PdfMatrix matrix)
    {
        // Written as a negated comparison so a NaN determinant is also skipped, along with
        // singular matrices.
        if (!(Math.Abs(matrix.Determinant) > 1e-12)) return;

        // The glyph paints into its own cell, which is only kept when painting succeeds.
        var outer = _buffer;
        var cell = new ArrayBufferWriter<byte>(256);
        // Saved-state depth is recorded so the finally block can pop any states the callback left
        // pushed.
        var entryDepth = SavedStateDepth;
        var painted = false;
        // All output goes to the cell until the finally block restores the outer buffer. A failed
        // paint therefore leaves no partial bytes behind.
        _buffer = cell;
        try
        {
            SaveState();
            if (show.FillPattern is not null || PaintParams.FillPattern is not null)
            {
                // This also clears an inherited fill pattern when the show has none, so the glyph
                // never paints with a stale pattern.
                EditPaint().FillPattern = show.FillPattern;
            }

            Transform(matrix);
            paint(this);
            painted = true;
        }
        catch (Exception exception) when (exception is InvalidDataException or ArgumentException)
        {
            // A malformed callback rolls the whole glyph back, not just its effects so far.
        }
        finally
        {
            // End any path the callback left open and unwind its saved states.
            if (HasOpenPath)
            {
                EndPath();
            }

            while (SavedStateDepth > entryDepth)
            {
                RestoreState();
            }

            _buffer = outer;
        }

        // The cell's bytes are written only after the buffer swap is undone.
        if (painted)
        {
            _buffer.Write(cell.WrittenSpan);
        }
    }

    private void PaintGlyphPath(in PdfCanvas.CapturedShow show, ReadOnlySpan<byte> op, bool fill, bool stroke)
    {
        // Patterned fills or strokes go through the pattern painter; everything else is
        // flushed with the show's pen and painted directly.
        if ((fill && show.FillPattern is not null) || (stroke && show.StrokePattern is not null))
        {
            PaintProjectedPatterns(op, fill, stroke, show.FillPattern, show.StrokePattern, show.Pen);
        }
        else
        {
            FlushProjectedPath(stroke, show.Pen, true);
            Operator(op);
        }
    }

    /// <summary>Transform an outline by a glyph matrix and append it as one path block.</summary>
    private void AppendProjected(PdfCanvas.ProjectedPath path, PdfPath outline, PdfMatrix matrix)
    {
        var points = outline.Points;
        var p = 0;
        foreach (var verb in outline.Verbs)
        {
            switch (verb)
            {
                case PdfPathVerb.MoveTo:
                    // p advances one point for a move or line and three for a cubic. Every other
                    // verb is treated as a close and consumes no point.
                    var to = matrix.Transform(points[p++]);
                    path.MoveTo(this, to.X, to.Y);
                    break;
                case PdfPathVerb.LineTo:
                    var line = matrix.Transform(points[p++]);
                    path.LineTo(this, line.X, line.Y);
                    break;
                case PdfPathVerb.CubicTo:
                    var c1 = matrix.Transform(points[p]);
                    var c2 = matrix.Transform(points[p + 1]);
                    var end = matrix.Transform(points[p + 2]);
                    p += 3;
                    path.CurveTo(this, c1.X, c1.Y, c2.X, c2.Y, end.X, end.Y);
                    break;
                default:
                    path.Close();
                    break;
            }
        }
    }

    /// <summary>
    /// Whether every code in <paramref name="text"/> has a real outline in <paramref name="font"/>,
    /// so a flipped page can clip the text by its glyphs with no canvas of its own.
    /// </summary>
    private bool CanProjectClipText(PdfFont font, string text)
    {
        // <c>TextAsPaths</c> is the options gate.
        if (!_projection!.Options.TextAsPaths || font.PaintsOwnGlyphs) return false;

        var buffer = TextBuffer();
        font.Encode(text, buffer);
        var span = buffer.WrittenSpan;
        for (var p = 0; p < span.Length;)
        {
            // A code that consumes zero or fewer bytes would never advance p, so it is rejected
            // along with codes that have no outline.
            if (!font.TryGetGlyphOutline(span[p..], out _, out _, out var cost) || cost <= 0)
            {
                return false;
            }

            p += cost;
        }

        return true;
    }

    private void CaptureShow(ReadOnlySpan<char> text, ReadOnlySpan<byte> codes, ReadOnlySpan<PdfCodeAdjustment> adjustments,
        bool unicodeKnown, int start)
    {
        var capture = _capture;
        if (capture is null)
        {
            return;
        }

        // A negative font size mirrors the glyphs but still bounds by its magnitude.
        var size = Math.Abs(_state.FontSize);
        // Tz is a percentage, so 100 gives a factor of 1.0.
        var horizontal = TextParams.HorizontalScaling / 100.0;

        // 4-7 place the show's glyphs in a text clip.
        if ((int)TextParams.RenderingMode >= 4)
        {
            capture.Clips = true;
        }

        // A context that cannot place every code drops the captured glyph list.
        if (start < 0 || !TryPlaceGlyphs(capture, codes, adjustments, start, out var endAdvance))
        {
            capture.Shows = null;
        }

        // The show's bounds are taken in text space and mapped through the text matrix.
        var matrix = capture.TextMatrix;
        var rise = TextParams.TextRise;
        if (TryMeasureShow(codes, adjustments, out var advance, out var bounds))
        {
            // Positioned outlines are exact; a little size- and pen-scaled margin
            // keeps round corners inside the envelope.
            if (bounds is { } ink)
            {
                var mode = TextParams.RenderingMode;
                var stroke = mode is PdfTextRenderingMode.Stroke or PdfTextRenderingMode.FillStroke
                    or PdfTextRenderingMode.ClipStroke or PdfTextRenderingMode.ClipFillStroke;

                // Stroking modes widen the margin by the pen; fill-only modes skip it.
                var det = Math.Sqrt(Math.Abs(matrix.Determinant));
                // The pen term is divided by the text matrix's scale. Size 12, line width 1 and a
                // scale of 2 give 0.24 + 1 = 1.24.
                var margin = size * 0.02
                    + (stroke && det > 1e-12 ? StrokeParams.LineWidth * 2.0 / det : 0.0);
                // All four corners are mapped because the text matrix may rotate or skew the box.
                capture.Include(matrix.Transform(new PdfPoint(
                    ink.Left - margin, ink.Bottom - margin)));
                capture.Include(matrix.Transform(new PdfPoint(
                    ink.Right + margin, ink.Bottom - margin)));
                capture.Include(matrix.Transform(new PdfPoint(
                    ink.Right + margin, ink.Top + margin)));
                capture.Include(matrix.Transform(new PdfPoint(
                    ink.Left - margin, ink.Top + margin)));
            }
        }
        else
        {
            // No glyph outlines resolve: estimate the advance from the codes and bound
            // the em box around it.
            double displaced = 0.0;
            foreach (var adjustment in adjustments)
            {
                displaced += adjustment.Amount;
            }

            // Each code is taken as one em wide. Example: 3 codes with one space, size 10, Tc 0,
            // Tw 2, adjustments summing to 500 and Tz 100 give (30 + 2 - 5) * 1 = 27.
            advance = (codes.Length * (size + TextParams.CharacterSpacing)
                       + CountSpaces(codes) * TextParams.WordSpacing - displaced / 1000.0 * size) * horizontal;

            var advanceHalf = size * 0.5;
            // The box is padded half an em on each side, and runs from 0.4 em below to 1.3 em
            // above the risen baseline.
            var nx0 = Math.Min(0.0, advance) - advanceHalf;
            var nx1 = Math.Max(0.0, advance) + advanceHalf;
            capture.Include(matrix.Transform(new PdfPoint(nx0, rise - size * 0.4)));
            capture.Include(matrix.Transform(new PdfPoint(nx1, rise - size * 0.4)));
            capture.Include(matrix.Transform(new PdfPoint(nx1, rise + size * 1.3)));
            capture.Include(matrix.Transform(new PdfPoint(nx0, rise + size * 1.3)));
        }

        // Known text is appended as given; otherwise the codes are decoded, or the
        // capture is marked as holding unknown text.
        var vertical = _state.Font is { IsVerticalWriting: true };
        if (unicodeKnown)
        {
            capture.AppendText(text, matrix, size, vertical);
        }
        else
        {
            var decoded = _state.Font?.DecodeCodes(codes);
            if (decoded is not null)
            {
                capture.AppendText(decoded, matrix, size, vertical);
            }
            else
            {
                capture.UnicodeUnknown = true;
            }
        }

        // The advance is pre-multiplied, so it moves along text-space x, or y for vertical
        // writing.
        capture.TextMatrix = (vertical ? PdfMatrix.Translation(0.0, advance) : PdfMatrix.Translation(advance, 0.0)) * matrix;
    }

    private void CaptureMoveText(double tx, double ty, int start, byte[]? replay = null)
    {
        var capture = _capture;
        if (capture is not null)
        {
            // Td moves the line matrix in its own space, and the text matrix restarts from the new
            // line.
            capture.LineMatrix = PdfMatrix.Translation(tx, ty) * capture.LineMatrix;
            capture.TextMatrix = capture.LineMatrix;
            capture.Drop(start, _buffer.WrittenCount, replay);
        }
    }

    private byte[]? TextStateReplay(ReadOnlySpan<byte> op1, double value1, ReadOnlySpan<byte> op2 = default, double value2 = 0)
    {
        var capture = _capture;
        // Replays are only built while shows are still being collected.
        if (capture is not { Shows: not null })
        {
            return null;
        }

        var replay = new ArrayBufferWriter<byte>(32);
        ContentSyntax.WriteNumber(replay, value1);
        ContentSyntax.WriteOperator(replay, op1);
        if (!op2.IsEmpty)
        {
            ContentSyntax.WriteNumber(replay, value2);
            ContentSyntax.WriteOperator(replay, op2);
        }

        return replay.WrittenSpan.ToArray();
    }

    private void CaptureTextMatrix(PdfMatrix matrix, int start)
    {
        var capture = _capture;
        if (capture is not null)
        {
            capture.LineMatrix = matrix;
            capture.TextMatrix = matrix;
            capture.Drop(start, _buffer.WrittenCount, null);
        }
    }

    /// <summary>Tw widens only code 32 on simple fonts; count the codes it will gap.</summary>
    private static int CountSpaces(ReadOnlySpan<byte> codes)
    {
        return codes.Count((byte)32);
    }

    private void DrawWarped(PdfImageXObject warped, PdfRectangle box)
    {
        Operator("q"u8);
        // cm maps the image's unit square onto the box.
        Emit("cm"u8, [Clamp(box.Width), 0.0, 0.0, Clamp(box.Height), Clamp(box.Left), Clamp(box.Bottom)]);
        Name(Resources.GetName(warped));
        Operator("Do"u8);
        Operator("Q"u8);
    }

    // ==== perspective warp ==================================================

    /// <summary>
    /// A mask's samples as one byte per sample, independent of its bit depth. Masks below
    /// 8 bits are unpacked and scaled; deeper masks and masks with a Decode array are refused.
    /// </summary>
    private static bool TryMaskSamples(PdfImageXObject mask, int width, int height, out ReadOnlyMemory<byte> samples)
    {
        samples = ReadOnlyMemory<byte>.Empty;
        // Masks whose size differs from the image, or that have more than 8 bits, are refused.
        if (mask.Width != width || mask.Height != height || mask.BitsPerComponent > 8
            || !mask.TryGetSamples(out var raw))
        {
            return false;
        }

        if (mask.BitsPerComponent < 8)
        {
            // A Decode array is not supported for unpacked masks.
            if (mask.Decode is not null || Unpack(raw.Span, width, height, 1, mask.BitsPerComponent, true) is not { } unpacked)
            {
                return false;
            }

            raw = unpacked;
        }

        samples = raw;
        // A sample buffer shorter than width * height, computed in long, is refused.
        return samples.Length >= (long)width * height;
    }

    /// <summary>
    /// A PDF image's MSB-first component samples as one byte per sample (bit depths 1-8),
    /// optionally rescaled to the full 0-255 range.
    /// </summary>
    internal static byte[]? Unpack(ReadOnlySpan<byte> packed, int width, int height, int components, int bits, bool scale)
    {
        // Widened to long so width * components cannot overflow int before the length check.
        var samplesPerRow = (long)width * components;
        // Each row is padded to a whole byte. Width 10, one component, 1 bit gives 10 bits, so 2
        // bytes per row.
        var bytesPerRow = (samplesPerRow * bits + 7) / 8;
        if (packed.Length < bytesPerRow * height)
        {
            return null;
        }

        var maximum = (1 << bits) - 1;
        var samples = new byte[samplesPerRow * height];
        var target = 0;
        for (var row = 0; row < height; row++)
        {
            // Rows start on byte boundaries, so every row is sliced on its own rather than read as
            // one bit stream.
            var line = packed.Slice((int)(row * bytesPerRow), (int)bytesPerRow);
            for (long bit = 0; bit < samplesPerRow; bit++)
            {
                var position = bit * bits;
                // The shift amount is 8 - bits - (position & 7), since subtraction binds tighter
                // than >>. Samples are read MSB first: with 2 bits at bit position 6, the byte is
                // 0, the shift is 0 and the mask is 3.
                var value = (line[(int)(position >> 3)] >> 8 - bits - ((int)position & 7)) & maximum;
                // Scaling stretches the top code to 255. With 4 bits, 15 becomes 255 and 7 becomes
                // 7 * 255 / 15 = 119.
                samples[target++] = (byte)(scale ? value * 255 / maximum : value);
            }
        }

        return samples;
    }

    /// <summary>
    /// The projected grid of the current CTM: the unit square's corners mapped into page
    /// space, with the inverse map and the grid size. Returns false when a corner lies at
    /// w ≈ 0, the footprint is empty, or the map cannot be inverted.
    /// </summary>
    private bool TryWarpGrid(out PdfCanvas.WarpGrid grid)
    {
        grid = default!;
        var projection = _projection!;
        var envelope = projection.Combined(_state.Ctm);
        var points = new PdfPoint[4];
        (double X, double Y)[] corners = [(0, 0), (1, 0), (1, 1), (0, 1)];
        for (var i = 0; i < 4; i++)
        {
            // A corner with w at or below 1e-5, including negative w, lies at or beyond the
            // horizon and cannot be mapped.
            if (envelope.W(corners[i].X, corners[i].Y) <= 1e-5)
            {
                return false;
            }

            points[i] = envelope.Map(corners[i].X, corners[i].Y);
        }

        // The footprint of the projected unit square; the inverse map must exist.
        var footprint = Bounds(envelope, new PdfRectangle(0.0, 0.0, 1.0, 1.0));
        if (footprint.Width <= 0 || footprint.Height <= 0 || !TryInvert(envelope, out var map))
        {
            return false;
        }

        // Sampled at the warp resolution over the emission scale, capped at 4096 pixels a side.
        var scale = Math.Sqrt(Math.Abs(projection.EmissionCtm.Determinant)) * projection.Options.WarpResolution / 72.0;
        var columns = (int)Math.Clamp(Math.Ceiling(footprint.Width * scale), 1, 4096);
        var rows = (int)Math.Clamp(Math.Ceiling(footprint.Height * scale), 1, 4096);
        // The orientation sign comes from the first three corners and is what Inside checks each
        // edge against.
        grid = new PdfCanvas.WarpGrid(points, Math.Sign(Cross(points[0], points[1], points[2])),
            footprint, map, columns, rows);
        return true;
    }

    private static double Cross(PdfPoint start, PdfPoint end, PdfPoint point)
    {
        return (end.X - start.X) * (point.Y - start.Y) - (end.Y - start.Y) * (point.X - start.X);
    }

    /// <summary>Whether the point is inside the projected quad (either consistent orientation).</summary>
    private static bool Inside(ReadOnlySpan<PdfPoint> quad, int orientation, double x, double y)
    {
        var candidate = new PdfPoint(x, y);
        for (var edge = 0; edge < 4; edge++)
        {
            // Only a point strictly on the wrong side of an edge is outside. Points on an edge
            // count as inside.
            if (Math.Sign(Cross(quad[edge], quad[(edge + 1) % 4], candidate)) == -orientation)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>Bilinear resampling for color and soft-mask images: one- or four-byte samples.</summary>
    private static void Bilinear(ReadOnlySpan<byte> source, int width, int height, int pixelBytes,
        double x, double y, Span<byte> target)
    {
        // Coordinates are clamped, so samples beyond the image repeat the edge pixels.
        var x0 = Math.Clamp((int)Math.Floor(x), 0, width - 1);
        var y0 = Math.Clamp((int)Math.Floor(y), 0, height - 1);
        var x1 = Math.Min(x0 + 1, width - 1);
        var y1 = Math.Min(y0 + 1, height - 1);
        var fx = Math.Clamp(x - x0, 0.0, 1.0);
        var fy = Math.Clamp(y - y0, 0.0, 1.0);
        for (var b = 0; b < pixelBytes; b++)
        {
            // Samples are row-major with pixelBytes interleaved bytes per pixel.
            var top = source[(y0 * width + x0) * pixelBytes + b] * (1 - fx)
                      + source[(y0 * width + x1) * pixelBytes + b] * fx;
            var bottom = source[(y1 * width + x0) * pixelBytes + b] * (1 - fx)
                         + source[(y1 * width + x1) * pixelBytes + b] * fx;
            target[b] = (byte)Math.Round(top * (1 - fy) + bottom * fy);
        }
    }
}
