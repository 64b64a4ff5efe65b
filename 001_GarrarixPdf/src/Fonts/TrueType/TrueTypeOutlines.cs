/*
 * Locates TrueType glyph records through the offset table, decodes simple outlines and composite
 * component lists, and re-encodes both after a variable font is instanced at given coordinates.
 * The private Instance overload applies gvar deltas to the outline points plus four phantom points
 * and takes the advance from HVAR when one is supplied. For a composite, it recurses into each
 * component glyph and gathers that glyph's transformed points into a new bounding box.
 * InstanceAdvance and InstanceVertical compute only metrics, moving phantom points without
 * decoding outlines. Every path charges an InstanceBudget that caps total work and caches
 * instanced components, and component nesting is limited to 16 levels.
 */
using System.IO;
using Garrarix.Pdf.Fonts.OpenType;
using Garrarix.Pdf.Fonts.Variations;

namespace Garrarix.Pdf.Fonts.TrueType;

/// <summary>Glyph outlines from <c>glyf</c>/<c>loca</c>.</summary>
internal sealed partial class TrueTypeOutlines
{
    /// <summary>
    /// The raw glyph records. GetGlyphData slices individual glyphs out of this table using the
    /// offsets held in _loca.
    /// </summary>
    private readonly ReadOnlyMemory<byte> _glyf;
    /// <summary>
    /// Holds glyphCount + 1 offsets, so glyph n spans from entry n to entry n + 1.
    /// </summary>
    private readonly ReadOnlyMemory<byte> _loca;
    /// <summary>
    /// When true, each loca entry is a 32-bit byte offset. When false, each entry is a 16-bit value
    /// that stores half the byte offset.
    /// </summary>
    private readonly bool _longLoca;
    private readonly int _glyphCount;

    /// <summary>
    /// The default limit of InstanceBudget. Spend also compares its limit against this value to
    /// choose its default error message.
    /// </summary>
    internal const int MaxInstancePoints = 1048576;
    /// <summary>
    /// This is 64 times MaxInstancePoints (67108864 = 64 × 1048576).
    /// </summary>
    internal const int MaxFontAdvancePoints = 67108864;

    public TrueTypeOutlines(ReadOnlyMemory<byte> glyf, ReadOnlyMemory<byte> loca, bool longLoca, int glyphCount)
    {
        _glyf = glyf;
        _loca = loca;
        _longLoca = longLoca;
        _glyphCount = glyphCount;
        // Asks BigEndian.Check to cover every loca entry that GetGlyphData will read. For example,
        // 100 glyphs need 202 bytes of short offsets or 404 bytes of long offsets.
        BigEndian.Check(loca.Span, 0, (glyphCount + 1) * (longLoca ? 4 : 2));
    }

    /// <summary>The whole <c>glyf</c> table.</summary>
    public ReadOnlyMemory<byte> GlyfTable => _glyf;

    /// <summary>The byte extent of a glyph's data within <c>glyf</c>.</summary>
    public ReadOnlySpan<byte> GetGlyphData(int glyph)
    {
        // The unsigned comparison rejects negative IDs and IDs at or past the count in a single
        // test. An out-of-range glyph then looks like a glyph with no outline.
        if ((uint)glyph >= (uint)_glyphCount)
        {
            return ReadOnlySpan<byte>.Empty;
        }

        var loca = _loca.Span;
        int start, end;
        if (_longLoca)
        {
            start = BigEndian.Offset32(loca, 4 * glyph);
            end = BigEndian.Offset32(loca, 4 * (glyph + 1));
        }
        else
        {
            // Short offsets are doubled to get byte offsets. A stored value of 291 means byte
            // offset 582.
            start = BigEndian.U16(loca, 2 * glyph) * 2;
            end = BigEndian.U16(loca, 2 * (glyph + 1)) * 2;
        }

        // Equal offsets mark a glyph with no outline, such as a space. Reversed offsets are
        // treated the same way.
        if (end <= start)
        {
            return ReadOnlySpan<byte>.Empty;
        }

        var glyf = _glyf.Span;
        // A start past the table gives an empty glyph. An end past the table is clamped below. For
        // example, with a 1000-byte table, start 980 and end 1020 yield 20 bytes.
        if (start >= glyf.Length)
        {
            return ReadOnlySpan<byte>.Empty;
        }

        // Clamp to the table rather than reading into the next one.
        return glyf.Slice(start, Math.Min(end, glyf.Length) - start);
    }

    /// <summary>
    /// A negative contour count marks a composite. Data shorter than the 10-byte header is never
    /// treated as a composite.
    /// </summary>
    public static bool IsComposite(ReadOnlySpan<byte> data) => data.Length >= 10 && BigEndian.I16(data, 0) < 0;

    /// <summary>The bounding box recorded in a glyph's own header.</summary>
    public static FontBoundingBox HeaderBounds(ReadOnlySpan<byte> data) => data.Length >= 10
        ? new FontBoundingBox(
            BigEndian.I16(data, 2),
            BigEndian.I16(data, 4),
            BigEndian.I16(data, 6),
            BigEndian.I16(data, 8))
        : default;

    /// <summary>
    /// Walks the component records that follow the 10-byte header; the caller must pass composite
    /// data. The flag bits are: 1 for 16-bit arguments, 2 for signed x/y offsets rather than point
    /// numbers, 8, 64 and 128 for the three scale forms, and 32 for more components following.
    /// instructionsOffset returns the position just past the last record.
    /// </summary>
    public static List<GlyphComponent> ReadComponents(ReadOnlySpan<byte> data, out int instructionsOffset)
    {
        var components = new List<GlyphComponent>();
        var pos = 10;
        int flags;
        do
        {
            flags = BigEndian.U16(data, pos);
            var glyph = BigEndian.U16(data, pos + 2);
            pos += 4;
            int arg1, arg2;
            // Bit 2 chooses the meaning of the arguments: signed offsets when set, unsigned point
            // numbers when clear.
            if ((flags & 1) != 0)
            {
                arg1 = (flags & 2) == 0 ? BigEndian.U16(data, pos) : BigEndian.I16(data, pos);
                arg2 = (flags & 2) == 0 ? BigEndian.U16(data, pos + 2) : BigEndian.I16(data, pos + 2);
                pos += 4;
            }
            else
            {
                // As bytes, 0xFF reads as -1 when it is an offset but 255 when it is a point
                // number.
                arg1 = (flags & 2) == 0 ? BigEndian.U8(data, pos) : (sbyte)BigEndian.U8(data, pos);
                arg2 = (flags & 2) == 0 ? BigEndian.U8(data, pos + 1) : (sbyte)BigEndian.U8(data, pos + 1);
                pos += 2;
            }

            var xx = 1.0;
            var xy = 0.0;
            var yx = 0.0;
            var yy = 1.0;
            // Only the first matching scale bit is honoured, in the order 8, then 64, then 128.
            // With none of them set, the transform stays the identity.
            if ((flags & 8) != 0)
            {
                xx = yy = BigEndian.F2Dot14(data, pos);
                pos += 2;
            }
            else if ((flags & 64) != 0)
            {
                xx = BigEndian.F2Dot14(data, pos);
                yy = BigEndian.F2Dot14(data, pos + 2);
                pos += 4;
            }
            else if ((flags & 128) != 0)
            {
                xx = BigEndian.F2Dot14(data, pos);
                xy = BigEndian.F2Dot14(data, pos + 2);
                yx = BigEndian.F2Dot14(data, pos + 4);
                yy = BigEndian.F2Dot14(data, pos + 6);
                pos += 8;
            }

            components.Add(new GlyphComponent(flags, glyph, arg1, arg2, xx, xy, yx, yy));
            // The 1025th component throws, so a chain of records that keeps bit 32 set cannot grow
            // the list without limit.
            if (components.Count > 1024)
            {
                throw new InvalidDataException("A composite glyph has more than 1024 components.");
            }
        }
        while ((flags & 32) != 0);

        // If the last component has bit 256 set, this position is the instruction-length field.
        // RewriteComposite copies the instruction block from here.
        instructionsOffset = pos;
        return components;
    }

    /// <summary>Reads a simple glyph's contours into absolute coordinates.</summary>
    public static SimpleGlyph ReadSimple(ReadOnlySpan<byte> data)
    {
        // Data too short for a header decodes as an empty glyph rather than throwing.
        if (data.Length < 10)
        {
            return new SimpleGlyph(Array.Empty<int>(), Array.Empty<GlyphPoint>(), Array.Empty<byte>());
        }

        int contours = BigEndian.I16(data, 0);
        if (contours < 0)
        {
            throw new InvalidOperationException("The glyph is a composite.");
        }

        var ends = new int[contours];
        var pos = 10;
        var previous = -1;
        for (var i = 0; i < contours; i++)
        {
            ends[i] = BigEndian.U16(data, pos);
            pos += 2;
            // Equal end points are allowed. Starting previous at -1 lets the first contour end at
            // point 0.
            if (ends[i] < previous)
            {
                throw new InvalidDataException("A glyph's contour end points are not increasing.");
            }

            previous = ends[i];
        }

        // The point count is the last end point plus one. For example, ends {3, 7} give 8 points.
        var total = contours == 0 ? 0 : ends[ends.Length - 1] + 1;
        var instructionLength = BigEndian.U16(data, pos);
        pos += 2;
        // The instructions are copied out with ToArray, so the returned glyph does not refer back
        // to the input span.
        var instructions = BigEndian.Slice(data, pos, instructionLength).ToArray();
        pos += instructionLength;

        var flags = new byte[total];
        // Bit 8 means the next byte repeats the flag that many extra times. A flag of 0x09
        // followed by a repeat of 3 fills four entries. The i < total test clips a repeat that
        // runs past the last point.
        for (var i = 0; i < total;)
        {
            var flag = BigEndian.U8(data, pos++);
            flags[i++] = flag;
            if ((flag & 8) != 0)
            {
                var repeat = BigEndian.U8(data, pos++);
                for (var j = 0; j < repeat && i < total; j++)
                {
                    flags[i++] = flag;
                }
            }
        }

        var points = new GlyphPoint[total];
        var x = 0;
        // All x values are stored before all y values, so every flag must be known before this
        // loop starts. Bit 2 selects a one-byte magnitude whose sign comes from bit 16. Without
        // bit 2, bit 16 means x is unchanged; otherwise a signed 16-bit delta follows. The deltas
        // accumulate into absolute coordinates: +10 then -3 give x = 10, then 7.
        for (var i = 0; i < total; i++)
        {
            var flag = flags[i];
            if ((flag & 2) != 0)
            {
                var delta = BigEndian.U8(data, pos++);
                x += (flag & 16) != 0 ? delta : -delta;
            }
            else if ((flag & 16) == 0)
            {
                x += BigEndian.I16(data, pos);
                pos += 2;
            }

            points[i].X = x;
            points[i].OnCurve = (flag & 1) != 0;
        }

        // The y values follow the x values and use the same scheme, with bits 4 and 32 in place of
        // 2 and 16.
        var y = 0;
        for (var i = 0; i < total; i++)
        {
            var flag = flags[i];
            if ((flag & 4) != 0)
            {
                var delta = BigEndian.U8(data, pos++);
                y += (flag & 32) != 0 ? delta : -delta;
            }
            else if ((flag & 32) == 0)
            {
                y += BigEndian.I16(data, pos);
                pos += 2;
            }

            points[i].Y = y;
        }

        return new SimpleGlyph(ends, points, instructions);
    }

    /// <summary>A copy of the glyph data with its hinting-instruction block removed.</summary>
    public static byte[] StripInstructions(byte[] data)
    {
        // Composites, and data too short to hold the 10-byte header plus the 2-byte length, come
        // back as the same array rather than a copy.
        if (data.Length < 12 || IsComposite(data))
        {
            return data;
        }

        var contours = BigEndian.I16(data, 0);
        // The length field follows the end-point array, so 3 contours put it at offset 16.
        var instructionLengthAt = 10 + (2 * contours);
        var instructionLength = BigEndian.U16(data, instructionLengthAt);
        if (instructionLength == 0)
        {
            return data;
        }

        BigEndian.Check(data, instructionLengthAt + 2, instructionLength);
        // The new array starts zeroed. Skipping the two length bytes when copying therefore leaves
        // a stored length of 0. For example, a 100-byte glyph with 20 instruction bytes becomes 80
        // bytes.
        var output = new byte[data.Length - instructionLength];
        data.AsSpan(0, instructionLengthAt).CopyTo(output);
        data.AsSpan(instructionLengthAt + 2 + instructionLength).CopyTo(output.AsSpan(instructionLengthAt + 2));
        return output;
    }

    /// <summary>
    /// Appends the bytes for one coordinate delta and returns the flag bits that describe them.
    /// Zero adds no bytes and returns only sameFlag. A magnitude up to 255 adds one byte and sets
    /// shortFlag, with sameFlag marking a positive value. Anything larger adds two bytes and
    /// returns no flags. For the x bits 2 and 16, -40 gives flag 2 and +40 gives flag 18.
    /// </summary>
    private static int EncodeDelta(int delta, List<byte> target, int shortFlag, int sameFlag)
    {
        if (delta == 0)
        {
            return sameFlag;
        }

        if (delta is >= -255 and <= 255)
        {
            target.Add((byte)Math.Abs(delta));
            return shortFlag | (delta > 0 ? sameFlag : 0);
        }

        target.Add((byte)(delta >> 8));
        target.Add((byte)delta);
        return 0;
    }

    /// <summary>
    /// Rewrites a composite glyph's components with new placements and a new bounding box,
    /// preserving everything else (component glyph IDs, the nested transforms).
    /// </summary>
    public static byte[] RewriteComposite(ReadOnlySpan<byte> data, IReadOnlyList<GlyphComponent> components, FontBoundingBox bounds, bool keepInstructions, int instructionsOffset)
    {
        // The extra 16 bytes of capacity leave room for arguments that widen from bytes to words.
        using var output = new MemoryStream(data.Length + 16);
        void Write16(int value)
        {
            output.WriteByte((byte)(value >> 8));
            output.WriteByte((byte)value);
        }

        // A contour count of -1 marks the record as a composite.
        Write16(-1);
        Write16(bounds.XMin);
        Write16(bounds.YMin);
        Write16(bounds.XMax);
        Write16(bounds.YMax);

        // Instructions are carried over only when the caller asks for them and the source's last
        // component had bit 256 set.
        var writeInstructions = keepInstructions && components.Count > 0 && (components[components.Count - 1].Flags & 256) != 0;
        for (var i = 0; i < components.Count; i++)
        {
            var c = components[i];
            // Bits 32, 256 and 1 are recomputed: 32 goes on every record except the last, 256 goes
            // on the last only when instructions are written, and 1 depends on the argument range.
            var flags = c.Flags & ~(32 | 256 | 1);
            if (i < components.Count - 1)
            {
                flags |= 32;
            }
            else if (writeInstructions)
            {
                flags |= 256;
            }

            // Arguments may have grown past a byte (variation writes deltas).
            var words = c.IsXY ? (c.Arg1 < -128 || c.Arg1 > 127 || c.Arg2 < -128 || c.Arg2 > 127) : (c.Arg1 > 255 || c.Arg2 > 255);
            // For example, an offset of 130 or -129 forces 16-bit arguments, while a point number
            // up to 255 still fits in a byte.
            if (words)
            {
                flags |= 1;
            }

            Write16(flags);
            Write16(c.GlyphId);
            if (words)
            {
                Write16(c.Arg1);
                Write16(c.Arg2);
            }
            else
            {
                // The cast keeps only the low 8 bits. An offset of -5 is written as 0xFB, which
                // ReadComponents reads back as -5 because bit 2 is still set.
                output.WriteByte((byte)c.Arg1);
                output.WriteByte((byte)c.Arg2);
            }

            // The scale bits are copied unchanged from c.Flags, so the transform written here has
            // the layout ReadComponents expects for those flags.
            if ((c.Flags & 8) != 0)
            {
                Write16(ToF2Dot14(c.Xx));
            }
            else if ((c.Flags & 64) != 0)
            {
                Write16(ToF2Dot14(c.Xx));
                Write16(ToF2Dot14(c.Yy));
            }
            else if ((c.Flags & 128) != 0)
            {
                Write16(ToF2Dot14(c.Xx));
                Write16(ToF2Dot14(c.Xy));
                Write16(ToF2Dot14(c.Yx));
                Write16(ToF2Dot14(c.Yy));
            }
        }

        // Copies the length field and the instruction bytes together from the source. This is
        // skipped when the offset leaves no room for the field.
        if (writeInstructions && (instructionsOffset + 2) <= data.Length)
        {
            var count = BigEndian.U16(data, instructionsOffset);
            output.Write(BigEndian.Slice(data, instructionsOffset, 2 + count));
        }

        // Short loca entries store half the byte offset, so each record is padded to an even
        // length. A 27-byte record gains one zero byte.
        return Pad(output.ToArray());
    }

    /// <summary>
    /// F2Dot14 has 14 fraction bits: 0.5 becomes 8192, and -1 becomes -16384, which Write16 emits
    /// as 0xC000.
    /// </summary>
    private static int ToF2Dot14(double value) => (int)Math.Round(value * 16384.0);

    private static byte[] Pad(byte[] data)
    {
        if (data.Length % 2 == 0)
        {
            return data;
        }

        Array.Resize(ref data, data.Length + 1);
        return data;
    }

    /// <summary>The bounding box of a set of points (path control points included).</summary>
    public static FontBoundingBox Bounds(ReadOnlySpan<GlyphPoint> points)
    {
        // No points gives the default box.
        if (points.IsEmpty)
        {
            return default;
        }

        var x0 = double.MaxValue;
        var y0 = double.MaxValue;
        var x1 = double.MinValue;
        var y1 = double.MinValue;
        foreach (var p in points)
        {
            x0 = Math.Min(x0, p.X);
            y0 = Math.Min(y0, p.Y);
            x1 = Math.Max(x1, p.X);
            y1 = Math.Max(y1, p.Y);
        }

        // Midpoints round away from zero, so 2.5 becomes 3 and -2.5 becomes -3.
        return new FontBoundingBox(Round(x0), Round(y0), Round(x1), Round(y1));
    }

    private static int Round(double v) => (int)Math.Round(v, MidpointRounding.AwayFromZero);

    /// <summary>
    /// The glyph's outline and horizontal metrics at one point of the variation space, with <c>gvar</c>
    /// applied to the outline and <c>HVAR</c> to the advance.
    /// </summary>
    /// <remarks>
    /// A simple glyph comes back re-encoded, so the document carries the instance verbatim; composites
    /// have their components' placements rewritten but keep referencing the same master geometry.
    /// </remarks>
    public GlyphGeometry Instance(int glyph, ReadOnlySpan<int> coords, GvarTable gvar, HvarTable hvar, Func<int, (int Advance, int LeftSideBearing)> metrics, bool keepInstructions = false)
        => Instance(glyph, coords, gvar, hvar, metrics, new InstanceBudget(), 0, keepInstructions);

    /// <summary>
    /// As <see cref="Instance(int, ReadOnlySpan{int}, GvarTable, HvarTable, Func{int, ValueTuple{int, int}}, bool)"/>, but
    /// spending against one budget shared with the caller: a font that instances every glyph to measure
    /// its advances must not get a fresh budget per glyph, or a crafted font makes the total work
    /// quadratic rather than 64-times the script's glyph count.
    /// </summary>
    public GlyphGeometry Instance(int glyph, ReadOnlySpan<int> coords, GvarTable gvar, HvarTable hvar, Func<int, (int Advance, int LeftSideBearing)> metrics, InstanceBudget budget)
        => Instance(glyph, coords, gvar, hvar, metrics, budget, 0, keepInstructions: false);

    /// <summary>The advance a glyph gets at one point of the variation space, without building its outline.</summary>
    public int InstanceAdvance(int glyph, ReadOnlySpan<int> coords, GvarTable gvar, Func<int, (int Advance, int LeftSideBearing)> metrics, InstanceBudget budget)
        => InstanceAdvance(glyph, coords, gvar, metrics, budget, 0);

    /// <summary>
    /// Reads the stored metrics, then moves the two horizontal phantom points by the glyph's gvar
    /// deltas. If any component carries bit 512, that component's own instanced advance replaces
    /// the result; with several, the last one wins. depth counts the nesting level and is limited
    /// to 16.
    /// </summary>
    private int InstanceAdvance(int glyph, ReadOnlySpan<int> coords, GvarTable gvar, Func<int, (int Advance, int LeftSideBearing)> metrics, InstanceBudget budget, int depth)
    {
        if (depth > 16)
        {
            throw new InvalidDataException("Composite glyphs nest more than 16 levels deep.");
        }

        var (advance, leftSideBearing) = metrics(glyph);
        var data = GetGlyphData(glyph);
        var composite = IsComposite(data);
        var components = composite ? ReadComponents(data, out _) : null;

        // Only gvar's phantom points move the advance, so none of the outline is decoded - the leaves
        // the point count comes from (a simple glyph's end points) are read directly.
        if (gvar.HasData(glyph))
        {
            // A composite contributes one point per component, a simple glyph its last end point
            // plus one, and an empty glyph none. The four phantom points come after these.
            var points = data.IsEmpty ? 0 : composite ? components!.Count : PointCount(data);
            // Charges the points themselves, then those points multiplied by the glyph's tuple
            // count, for the delta work.
            budget.Spend(points + 4);
            budget.SpendDeltas(gvar, glyph, points + 4);

            var original = new (double X, double Y)[points + 4];
            // The left phantom sits at xMin - lsb and the right one an advance further on. For
            // example, with xMin 50, lsb 50 and advance 500, the phantoms are at 0 and 500; deltas
            // of -10 and +20 give an advance of 530.
            var lsb = data.IsEmpty ? -leftSideBearing : HeaderBounds(data).XMin - leftSideBearing;
            original[points] = (lsb, 0);
            original[points + 1] = (lsb + advance, 0);
            var dx = new double[points + 4];
            var dy = new double[points + 4];
            // The outline entries stay at (0, 0) and no contour ends are passed. Only the phantom
            // deltas are read back.
            gvar.Apply(glyph, coords, original, ReadOnlySpan<int>.Empty, dx, dy);
            advance = Round(advance + dx[points + 1] - dx[points]);
        }

        if (components != null)
        {
            budget.Spend(components.Count);
            foreach (var c in components)
            {
                // Bit 512 makes the component supply the composite's metrics. It is recursed with
                // the same budget at depth + 1.
                if ((c.Flags & 512) != 0)
                {
                    advance = InstanceAdvance(c.GlyphId, coords, gvar, metrics, budget, depth + 1);
                }
            }
        }

        return advance;
    }

    /// <summary>The vertical metrics at one point of the variation space, with <c>gvar</c> applied to the vertical phantom points.</summary>
    public (int AdvanceHeight, int TopSideBearing) InstanceVertical(int glyph, ReadOnlySpan<int> coords, GvarTable gvar, Func<int, (int Advance, int LeftSideBearing)> metrics, InstanceBudget budget)
        => InstanceVertical(glyph, coords, gvar, metrics, budget, 0);

    /// <summary>
    /// The metrics callback's pair is read here as advance height and top side bearing. Phantom 2
    /// is placed at y = advance and phantom 3 at y = advance - tsb. For example, advance 1000 and
    /// tsb 100 give 1000 and 900; deltas of +20 and +5 give an advance height of 1020 and a top
    /// side bearing of 1020 - 905 = 115.
    /// </summary>
    private (int AdvanceHeight, int TopSideBearing) InstanceVertical(int glyph, ReadOnlySpan<int> coords, GvarTable gvar, Func<int, (int Advance, int LeftSideBearing)> metrics, InstanceBudget budget, int depth)
    {
        if (depth > 16)
        {
            throw new InvalidDataException("Composite glyphs nest more than 16 levels deep.");
        }

        var (advance, topSideBearing) = metrics(glyph);
        var vOrigin = (double)advance;
        var yMaxOriginal = (double)(advance - topSideBearing);

        var data = GetGlyphData(glyph);
        var composite = IsComposite(data);
        var components = composite ? ReadComponents(data, out _) : null;

        if (gvar.HasData(glyph))
        {
            var points = data.IsEmpty ? 0 : composite ? components!.Count : PointCount(data);
            budget.Spend(points + 4);
            budget.SpendDeltas(gvar, glyph, points + 4);
            var original = new (double X, double Y)[points + 4];
            original[points + 2] = (0, vOrigin);
            original[points + 3] = (0, yMaxOriginal);
            var dx = new double[points + 4];
            var dy = new double[points + 4];
            gvar.Apply(glyph, coords, original, ReadOnlySpan<int>.Empty, dx, dy);
            vOrigin += dy[points + 2];
            yMaxOriginal += dy[points + 3];
        }

        var interpolated = (AdvanceHeight: Round(vOrigin), TopSideBearing: Round(vOrigin - yMaxOriginal));

        if (components != null)
        {
            budget.Spend(components.Count);
            foreach (var c in components)
            {
                if ((c.Flags & 512) != 0)
                {
                    // As in InstanceAdvance, the last component carrying bit 512 supplies the
                    // metrics.
                    interpolated = InstanceVertical(c.GlyphId, coords, gvar, metrics, budget, depth + 1);
                }
            }
        }

        return interpolated;
    }

    /// <summary>The number of points a simple glyph's outline has, from its declared contours - nothing else is decoded.</summary>
    private static int PointCount(ReadOnlySpan<byte> data)
    {
        // Reads only the final end point, at 10 + 2 × (contours - 1). For 2 contours that is
        // offset 12.
        var contours = BigEndian.I16(data, 0);
        return contours > 0 ? BigEndian.U16(data, 10 + (2 * (contours - 1))) + 1 : 0;
    }

    /// <summary>
    /// Has three paths: the glyph has no deltas of its own, it has deltas but no outline, or it is
    /// a simple glyph or composite with deltas. depth is passed through to InstanceComposite, which
    /// enforces the nesting limit.
    /// </summary>
    private GlyphGeometry Instance(int glyph, ReadOnlySpan<int> coords, GvarTable gvar, HvarTable hvar, Func<int, (int Advance, int LeftSideBearing)> metrics, InstanceBudget budget, int depth, bool keepInstructions)
    {
        var (advance, lsb) = metrics(glyph);
        var data = GetGlyphData(glyph);

        // Without coordinates, without gvar, or without deltas for this glyph, the outline itself
        // is unchanged. Only HVAR can adjust the advance, and only when coordinates are given.
        if (coords.IsEmpty || gvar == null || !gvar.HasData(glyph))
        {
            var baked = advance + (coords.IsEmpty || hvar == null ? 0 : Round(hvar.AdvanceDelta(glyph, coords)));
            if (data.IsEmpty)
            {
                return new GlyphGeometry([], baked, 0, default);
            }

            // A composite with no deltas of its own still has its components instanced when
            // coordinates are given. ownDeltas: null leaves its own placements where they are.
            if (IsComposite(data) && !coords.IsEmpty)
            {
                return InstanceComposite(glyph, data, coords, gvar, hvar, metrics, budget, depth, baked, lsb, ownDeltas: null, keepInstructions);
            }

            FontBoundingBox bounds;
            // An untouched composite keeps its header box. A simple glyph's box is recomputed from
            // its decoded points, and that decoding is charged to the budget.
            if (IsComposite(data))
            {
                bounds = HeaderBounds(data);
            }
            else
            {
                var simplePoints = ReadSimple(data).Points;
                budget.Spend(simplePoints.Length);
                bounds = Bounds(simplePoints);
            }

            // Returns a copy of the original bytes, with the stored left side bearing passed
            // through.
            return new GlyphGeometry(data.ToArray(), baked, lsb, bounds);
        }

        if (data.IsEmpty)
        {
            // A glyph with no outline can still carry deltas: the advance gets the variation, the
            // outline stays empty.
            budget.SpendDeltas(gvar, glyph, 4);
            // Four phantom points: left at -lsb and right at advance - lsb. The two vertical
            // phantoms stay at the origin.
            var noOutline = new (double X, double Y)[4];
            noOutline[0] = (-lsb, 0);
            noOutline[1] = (advance - lsb, 0);
            noOutline[2] = (0, 0);
            noOutline[3] = (0, 0);
            Span<double> dx = stackalloc double[4];
            Span<double> dy = stackalloc double[4];
            gvar.Apply(glyph, coords, noOutline, ReadOnlySpan<int>.Empty, dx, dy);
            // HVAR takes precedence when present. Otherwise the advance is the distance between
            // the moved phantoms: 600 with dx[0] = -4 and dx[1] = +6 gives 610.
            var adv = hvar != null ? advance + Round(hvar.AdvanceDelta(glyph, coords)) : Round(advance + dx[1] - dx[0]);
            return new GlyphGeometry([], adv, 0, default);
        }

        if (IsComposite(data))
        {
            return InstanceComposite(glyph, data, coords, gvar, hvar, metrics, budget, depth, advance, lsb, gvar, keepInstructions);
        }

        var glyphData = ReadSimple(data);
        var declared = HeaderBounds(data);
        var points = glyphData.Points.Length;
        budget.Spend(points);
        budget.SpendDeltas(gvar, glyph, points + 4);

        var original = new (double X, double Y)[points + 4];
        for (var i = 0; i < points; i++)
        {
            original[i] = (glyphData.Points[i].X, glyphData.Points[i].Y);
        }

        // Phantom points carry the metrics in the same space, so gvar moves them too.
        var left = declared.XMin - lsb;
        original[points] = (left, 0);
        original[points + 1] = (left + advance, 0);

        var dxs = new double[points + 4];
        var dys = new double[points + 4];
        // Unlike the phantom-only paths, this call passes the real contour ends alongside the real
        // points.
        gvar.Apply(glyph, coords, original, glyphData.ContourEnds, dxs, dys);
        // The moved left phantom becomes the new origin. For example, left 20 with a delta of -5
        // gives a shift of 15, so a point at x 100 with dx 3 lands at 88.
        var phantomShift = left + dxs[points];

        var moved = new GlyphPoint[points];
        for (var i = 0; i < points; i++)
        {
            moved[i] = new GlyphPoint(Round(original[i].X + dxs[i] - phantomShift), Round(original[i].Y + dys[i]), glyphData.Points[i].OnCurve);
        }

        // Uses HVAR if present, otherwise the distance between the two moved horizontal phantoms.
        var instanced = hvar != null ? advance + Round(hvar.AdvanceDelta(glyph, coords)) : Round(original[points + 1].X + dxs[points + 1] - (original[points].X + dxs[points]));
        // Hinting instructions are dropped unless keepInstructions is set.
        var bytes = EncodeSimple(glyphData.ContourEnds, moved, keepInstructions ? glyphData.Instructions : Array.Empty<byte>());
        var boundsOut = Bounds(moved);
        // With the origin at the moved left phantom, the new left side bearing is simply the new
        // xMin.
        return new GlyphGeometry(bytes, instanced, boundsOut.XMin, boundsOut);
    }

    /// <summary>
    /// ownDeltas is the gvar used to move this composite's own component offsets and phantoms. When
    /// it is null they stay put, and the advance is changed only by a component carrying bit 512.
    /// </summary>
    private GlyphGeometry InstanceComposite(int glyph, ReadOnlySpan<byte> data, ReadOnlySpan<int> coords, GvarTable gvar, HvarTable hvar, Func<int, (int Advance, int LeftSideBearing)> metrics, InstanceBudget budget, int depth, int advance, int lsb, GvarTable? ownDeltas, bool keepInstructions)
    {
        if (depth > 16)
        {
            throw new InvalidDataException("Composite glyphs nest more than 16 levels deep.");
        }

        // Every component gets a whole glyph interpolated against the one budget.
        var components = ReadComponents(data, out var instructionsOffset);
        var count = components.Count;
        budget.Spend(count);

        var declared = HeaderBounds(data);
        // The x position of the left phantom, derived the same way as for simple glyphs.
        var lsbDeltaOrigin = declared.XMin - lsb;
        var dxs = new double[count + 4];
        var dys = new double[count + 4];
        var shift = 0.0;

        if (ownDeltas != null)
        {
            budget.SpendDeltas(ownDeltas, glyph, count + 4);
            var original = new (double X, double Y)[count + 4];
            for (var i = 0; i < count; i++)
            {
                var c = components[i];
                // Each component counts as one point at its offset. Components positioned by point
                // numbers sit at (0, 0) and take no offset delta.
                var (x, y) = c.IsXY ? (c.Arg1, c.Arg2) : (0, 0);
                original[i] = (x, y);
            }

            original[count] = (lsbDeltaOrigin, 0);
            original[count + 1] = (lsbDeltaOrigin + advance, 0);
            ownDeltas.Apply(glyph, coords, original, ReadOnlySpan<int>.Empty, dxs, dys);
            // Here the shift is only the left phantom's delta. Subtracting it from every offset
            // keeps the origin on the moved phantom.
            shift = dxs[count];
        }

        // The advance is unchanged without the composite's own deltas. With them, HVAR is used if
        // present, otherwise the distance between the moved phantoms.
        var newAdvance = ownDeltas == null
            ? advance
            : hvar != null ? advance + Round(hvar.AdvanceDelta(glyph, coords)) : Round(advance + dxs[count + 1] - dxs[count]);

        // Each component references a whole glyph; its variation is interpolated (advance included,
        // since the composite's UseMyMetrics reads it) and its outline carried up transformed.
        var placed = new List<GlyphComponent>(count);
        // Collects every component's points in the composite's coordinate space. These supply the
        // new bounding box and the targets for point-number alignment.
        var points = new List<GlyphPoint>();
        var packed = true; // whether the collected points are still real outline points, so point numbers can align components
        for (var i = 0; i < count; i++)
        {
            var c = components[i];
            if (c.IsXY)
            {
                // For example, an offset of 100 with dx 8 and shift 3 becomes 105.
                c.Arg1 = Round(c.Arg1 + dxs[i] - shift);
                c.Arg2 = Round(c.Arg2 + dys[i]);
            }

            placed.Add(c);

            // Components are cached by glyph ID alone, so a glyph reused by several components or
            // composites is instanced once per budget. A budget's cache therefore assumes the same
            // coordinates and keepInstructions throughout.
            if (!budget.Components.TryGetValue(c.GlyphId, out var child))
            {
                child = Instance(c.GlyphId, coords, gvar, hvar, metrics, budget, depth + 1, keepInstructions);
                budget.Components[c.GlyphId] = child;
            }

            if ((c.Flags & 512) != 0)
            {
                // The child's instanced advance replaces the composite's. When several components
                // carry bit 512, the last one wins.
                newAdvance = child.Advance;
            }

            // Once a composite child has been appended, later point numbers no longer match the
            // real outline, and alignment stops for the rest of the glyph.
            packed &= AppendTransformed(child, c, points, packed, budget);
        }

        // The header box is recomputed from the transformed points rather than kept. Its xMin
        // becomes the reported left side bearing.
        var newBounds = Bounds(points.ToArray());
        return new GlyphGeometry(RewriteComposite(data, placed, newBounds, keepInstructions, instructionsOffset), newAdvance, newBounds.XMin, newBounds);
    }

    /// <summary>
    /// Maps a child's points through the component transform into target. It returns whether target
    /// still holds real outline points.
    /// </summary>
    private static bool AppendTransformed(GlyphGeometry child, GlyphComponent c, List<GlyphPoint> target, bool targetExact, InstanceBudget budget)
    {
        // An empty child adds nothing and does not break point numbering.
        if (child.Data.Length == 0)
        {
            return true;
        }

        var childIsComposite = IsComposite(child.Data);
        var childPoints = Flatten(child.Data);
        budget.Spend(childPoints.Length);

        var dx = c.IsXY ? (double)c.Arg1 : 0.0;
        var dy = c.IsXY ? (double)c.Arg2 : 0.0;
        // Point alignment applies only when the parent's points are exact, the child is simple,
        // and both point numbers are in range. Otherwise a point-number component falls back to no
        // offset.
        if (!c.IsXY && targetExact && !childIsComposite && (uint)c.Arg1 < (uint)target.Count && (uint)c.Arg2 < (uint)childPoints.Length)
        {
            // Point alignment: shift so the named points coincide. The anchor is mapped through the
            // transform like any other point; only the translation is what lines the pair up, since the
            // transform already carries the anchor's own position relative to its glyph's origin.
            var parentPoint = target[c.Arg1];
            var childPoint = childPoints[c.Arg2];
            // For example, with parent point (300, 0), child point (10, 20) and an identity
            // transform, dx is 290 and dy is -20.
            dx = parentPoint.X - ((childPoint.X * c.Xx) + (childPoint.Y * c.Yx));
            dy = parentPoint.Y - ((childPoint.X * c.Xy) + (childPoint.Y * c.Yy));
        }

        foreach (var p in childPoints)
        {
            // x' = x·Xx + y·Yx + dx and y' = x·Xy + y·Yy + dy, the same mapping used for the
            // anchor above.
            target.Add(new GlyphPoint((p.X * c.Xx) + (p.Y * c.Yx) + dx, (p.X * c.Xy) + (p.Y * c.Yy) + dy, p.OnCurve));
        }

        // A composite child contributes only its box corners, so later point numbers no longer match the outline.
        return !childIsComposite;
    }

    private static GlyphPoint[] Flatten(byte[] data)
    {
        // Data shorter than a header is never treated as a composite, so it decodes through
        // ReadSimple as no points.
        if (!IsComposite(data))
        {
            return ReadSimple(data).Points;
        }

        // A composite referenced as a component keeps its own bounding box (its own components are
        // already a fixed rendering of it); draw and bounds agree on the rectangle.
        var b = HeaderBounds(data);
        // The two opposite corners are enough for Bounds to reproduce the child's box.
        return [new GlyphPoint(b.XMin, b.YMin, true), new GlyphPoint(b.XMax, b.YMax, true)];
    }

    /// <summary>Caps the outline points one document will reassemble, across every glyph it references with distinct values.</summary>
    internal sealed class InstanceBudget(int limit = MaxInstancePoints, string? message = null)
    {
        /// <summary>
        /// One budget can be shared by many calls. Every Spend adds to the same running total, and
        /// Components caches instanced glyphs across calls.
        /// </summary>
        private int _limit = limit;
        private string? _message = message;
        /// <summary>
        /// A long total keeps repeated charges, including points multiplied by tuple counts, from
        /// overflowing before the comparison.
        /// </summary>
        private long _points;

        /// <summary>Component glyphs already instanced under this budget, keyed by glyph ID.</summary>
        public Dictionary<int, GlyphGeometry> Components => _components;
        /// <summary>
        /// Filled by InstanceComposite.
        /// </summary>
        private readonly Dictionary<int, GlyphGeometry> _components = [];

        public void Spend(long points)
        {
            // The charge is added before the check, so the total stays raised after a throw. A
            // negative charge also throws.
            _points += points;
            if (_points > _limit || points < 0)
            {
                // An explicit message is used if given. Otherwise the default limit produces the
                // composite message and any other limit produces the advance message.
                throw new InvalidDataException(_message ?? (_limit == MaxInstancePoints
                    ? "The composite glyph expands to too many points."
                    : "The font's glyphs expand to too many points to compute their advances."));
            }
        }

        /// <summary>Charges for one glyph's deltas touching a number of outline/phantom points.</summary>
        public void SpendDeltas(GvarTable gvar, int glyph, int points) => Spend((long)points * gvar.TupleCount(glyph));
    }
}
