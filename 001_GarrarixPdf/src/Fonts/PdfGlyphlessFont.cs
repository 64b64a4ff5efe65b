using System.Buffers;
using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using Garrarix.Pdf.Fonts.Subsetting;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Fonts;

/// <summary>Invisible text, as for an OCR layer. Codes are UTF-16 big-endian (Identity-H), the embedded program is a minimal
/// TrueType whose only outline is .notdef, every code advances 500 units, and the ToUnicode map is the identity so the text
/// still extracts.</summary>
internal sealed class PdfGlyphlessFont : PdfFont
{
    private const string PostScriptName = "GlyphLessFont";

    /// <summary>
    /// An ascent of 800 and a descent of -200 span 1000 units, which matches unitsPerEm.
    /// </summary>
    public const int Ascent = 800;

    /// <summary>
    /// This is every code's width in thousandths of an em. It is written as /DW and as both 'hmtx'
    /// advances.
    /// </summary>
    public const double Advance = 500;

    /// <summary>
    /// The length must stay even, because short 'loca' stores offset / 2. 'loca' then lists 0, 17,
    /// 17: glyph 0 spans bytes 0-34 and glyph 1 is empty.
    /// </summary>
    private const int NotdefLength = 34; // the 34-byte synthesized .notdef, named once for the 'loca' size and the glyph bytes

    /// <summary>Replaces a code unit that is not a character on its own -- a surrogate, NUL, U+FFFE or U+FFFF -- with
    /// U+FFFD.</summary>
    public static char Showable(char c) => char.IsSurrogate(c) || c is '\0' or '\uFFFE' or '\uFFFF' ? '\uFFFD' : c;

    protected internal override bool UsesHexStrings => true;

    public override void Encode(ReadOnlySpan<char> text, IBufferWriter<byte> destination)
    {
        ArgumentNullException.ThrowIfNull(destination);

        // two bytes a code; a surrogate pair becomes a single code
        Span<byte> span = destination.GetSpan(2 * text.Length);
        // 2 * text.Length is the most that is ever written, since each code consumes at least one
        // unit. For example, "A😀" (3 units) writes 0041 FFFD, which is 4 bytes.
        int written = 0;
        for (int index = 0; index < text.Length; index++)
        {
            char c = text[index];
            // A pair is written through its high surrogate, which Showable turns into FFFD. A lone
            // surrogate also becomes FFFD.
            if (char.IsHighSurrogate(c) && index + 1 < text.Length && char.IsLowSurrogate(text[index + 1]))
            {
                index++;
            }

            BinaryPrimitives.WriteUInt16BigEndian(span[written..], Showable(c));
            written += 2;
        }

        destination.Advance(written);
    }

    /// <summary>
    /// This must pair surrogates exactly as Encode does, so the encoded length is always 2 ×
    /// CodeCount.
    /// </summary>
    public static int CodeCount(ReadOnlySpan<char> text)
    {
        int count = 0;
        for (int index = 0; index < text.Length; index++)
        {
            if (char.IsHighSurrogate(text[index]) && index + 1 < text.Length && char.IsLowSurrogate(text[index + 1]))
            {
                index++;
            }

            count++;
        }

        return count;
    }

    internal override string DecodeCodes(ReadOnlySpan<byte> codes)
    {
        var result = new StringBuilder(codes.Length / 2);
        // A trailing odd byte is ignored.
        for (int index = 0; index + 1 < codes.Length; index += 2)
        {
            result.Append((char)BinaryPrimitives.ReadUInt16BigEndian(codes[index..]));
        }

        return result.ToString();
    }

    internal override bool TryGetGlyphMetrics(ReadOnlySpan<byte> codes, out double width, out PdfRectangle ink, out int length)
    {
        width = Advance;
        ink = default;
        // A single remaining byte still counts as a code of length 1. Empty input returns false.
        length = Math.Min(2, codes.Length);
        return length > 0;
    }

    protected internal override PdfObject CreateObject(PdfResourceWriter writer)
    {
        ArgumentNullException.ThrowIfNull(writer);

        byte[] program = Program();
        PdfReference file = writer.Write(new Fixed(writer.CreateStream(new PdfDictionary { [FontNames.Length1] = PdfInteger.Of(program.Length) }, program)));

        var descriptor = new PdfDictionary
        {
            [PdfName.Type] = FontNames.FontDescriptor,
            [FontNames.FontName] = PdfName.Of(PostScriptName),
            [FontNames.Flags] = PdfInteger.Of(5), // FixedPitch | Symbolic
            [FontNames.FontBBox] = new PdfArray(PdfInteger.Of(0), PdfInteger.Of(-200), PdfInteger.Of(500), PdfInteger.Of(Ascent)),
            [FontNames.ItalicAngle] = PdfInteger.Of(0),
            [FontNames.Ascent] = PdfInteger.Of(Ascent),
            [FontNames.Descent] = PdfInteger.Of(-200),
            [FontNames.CapHeight] = PdfInteger.Of(Ascent),
            [FontNames.StemV] = PdfInteger.Of(80),
            [FontNames.FontFile2] = file,
        };

        // CIDToGIDMap: every CID but 0 maps to glyph 1, two big-endian bytes per CID.
        byte[] gidMap = new byte[256 * 256 * sizeof(ushort)];
        // CID 0 keeps glyph 0, the .notdef box. Encode never emits code 0, so that box is never
        // selected. Glyph 1 has no outline.
        for (int gid = 1; gid < 65536; gid++)
        {
            // This sets the low byte of each big-endian pair; the high byte stays zero.
            gidMap[(2 * gid) + 1] = 1;
        }

        var descendant = new PdfDictionary
        {
            [PdfName.Type] = PdfName.Font,
            [PdfName.Subtype] = FontNames.CIDFontType2,
            [FontNames.BaseFont] = PdfName.Of(PostScriptName),
            [FontNames.CIDSystemInfo] = new PdfDictionary
            {
                [FontNames.Registry] = new PdfString("Adobe"),
                [FontNames.Ordering] = new PdfString("Identity"),
                [FontNames.Supplement] = PdfInteger.Of(0),
            },

            // no /W: every CID is one width, and /DW is the whole of that
            [FontNames.FontDescriptor] = writer.Write(new Fixed(descriptor)),
            [FontNames.DW] = PdfInteger.Of((long)Advance),
            [FontNames.CIDToGIDMap] = writer.Write(new Fixed(writer.CreateStream(new PdfDictionary(), gidMap))),
        };

        return new PdfDictionary
        {
            [PdfName.Type] = PdfName.Font,
            [PdfName.Subtype] = FontNames.Type0,
            [FontNames.BaseFont] = PdfName.Of(PostScriptName),
            [FontNames.Encoding] = FontNames.IdentityH,
            [FontNames.DescendantFonts] = new PdfArray(writer.Write(new Fixed(descendant))),
            [FontNames.ToUnicode] = writer.Write(new Fixed(writer.CreateStream(new PdfDictionary(), ToUnicode()))),
        };
    }

    /// <summary>Codespace 0000-FFFF, every code mapped to itself, except 0000, the surrogate block D800-DFFF and FFFE-FFFF.
    /// U+FFFD stays in: it is what <see cref="Showable"/> substitutes.</summary>
    internal static byte[] ToUnicode()
    {
        var ranges = new List<(int first, int last)>();
        // There is one range per high byte, because a bfrange may not cross a 256-code boundary:
        // only the last destination byte advances. Skipping D8-DF leaves 248 ranges, written as
        // blocks of 100, 100 and 48.
        for (int high = 0; high < 256; high++)
        {
            // surrogate code units are not characters, and Encode never emits them
            if (high is >= 0xD8 and <= 0xDF)
            {
                continue;
            }

            // High byte 00 starts at 0001 to leave out 0000. High byte FF stops at FFFD to leave
            // out FFFE and FFFF.
            ranges.Add((Math.Max(0x0001, high << 8), high == 0xFF ? 0xFFFD : (high << 8) | 0xFF));
        }

        // Each range line is 21 characters, about 5,200 in all, so 8192 holds the whole CMap
        // without growing.
        var sb = new StringBuilder(8192);
        sb.Append("/CIDInit /ProcSet findresource begin\n12 dict begin\nbegincmap\n");
        sb.Append("/CIDSystemInfo << /Registry (Adobe) /Ordering (UCS) /Supplement 0 >> def\n");
        sb.Append("/CMapName /Adobe-Identity-UCS def\n/CMapType 2 def\n");
        sb.Append("1 begincodespacerange\n<0000> <FFFF>\nendcodespacerange\n");

        // bfrange is <low> <high> <dest> with dest advancing once per code through the block
        for (int i = 0; i < ranges.Count; i += 100)
        {
            int n = Math.Min(100, ranges.Count - i);
            sb.Append(n.ToString(CultureInfo.InvariantCulture)).Append(" beginbfrange\n");
            for (int j = i; j < i + n; j++)
            {
                (int first, int last) = ranges[j];
                sb.Append(CultureInfo.InvariantCulture, $"<{first:X4}> <{last:X4}> <{first:X4}>\n");
            }

            sb.Append("endbfrange\n");
        }

        sb.Append("endcmap\nCMapName currentdict /CMap defineresource pop\nend\nend\n");
        return Encoding.ASCII.GetBytes(sb.ToString());
    }

    /// <summary>The smallest TrueType program this font needs: two glyphs, a .notdef box and an empty glyph, and the tables
    /// a reader expects to find.</summary>
    internal static byte[] Program()
    {
        // Sorted by tag, the order the table directory lists them in.
        var tables = new SortedDictionary<uint, byte[]>
        {
            [Tag("head")] = Head(),
            [Tag("hhea")] = Hhea(),
            [Tag("maxp")] = Maxp(),
            [Tag("hmtx")] = Hmtx(),
            [Tag("loca")] = [0, 0, 0, NotdefLength / 2, 0, NotdefLength / 2],
            [Tag("glyf")] = Glyf(),
            [Tag("cmap")] = Cmap(),
            [Tag("name")] = NameTable(),
            [Tag("post")] = Post(),
        };

        // 0x00010000 is the sfnt version for TrueType outlines.
        return SfntWriter.Write(0x00010000, tables);
    }

    /// <summary>
    /// The tag must be exactly four ASCII characters; a shorter one throws. Comparing the
    /// big-endian values orders tags the same way as comparing their bytes.
    /// </summary>
    private static uint Tag(string tag) => BinaryPrimitives.ReadUInt32BigEndian(Encoding.ASCII.GetBytes(tag));

    private static byte[] Head()
    {
        byte[] table = new byte[54];
        Span<byte> h = table.AsSpan();
        BinaryPrimitives.WriteUInt32BigEndian(h, 0x00010000);
        // These are version 1.0 and fontRevision 1.0.
        BinaryPrimitives.WriteUInt32BigEndian(h[4..], 0x00010000);

        // checkSumAdjustment [8..12): left zero
        BinaryPrimitives.WriteUInt32BigEndian(h[12..], 0x5F0F3CF5); // magicNumber
        // 11 sets bits 0, 1 and 3: baseline at y = 0, left sidebearing at x = 0, and integer
        // scaling.
        BinaryPrimitives.WriteUInt16BigEndian(h[16..], 11);          // flags

        // 1000 units per em makes font units equal PDF glyph space, so Advance, Ascent and the box
        // need no scaling.
        BinaryPrimitives.WriteUInt16BigEndian(h[18..], 1000); // unitsPerEm; [20..36) created/modified and [36..40) xMin/yMin stay zero
        // xMax and yMax must match the .notdef box in Glyf.
        BinaryPrimitives.WriteInt16BigEndian(h[40..], 450);   // xMax
        BinaryPrimitives.WriteInt16BigEndian(h[42..], 700);   // yMax

        BinaryPrimitives.WriteUInt16BigEndian(h[46..], 3); // lowestRecPPEM; [44..46) macStyle stays zero

        // fontDirectionHint; [50..52) indexToLocFormat stays zero: short 'loca' offsets
        BinaryPrimitives.WriteInt16BigEndian(h[48..], 2);
        return table;
    }

    /// <summary>The .notdef glyph: one contour of four on-curve points, the box (0, 0)-(450, 700).</summary>
    private static byte[] Glyf()
    {
        // The 34 bytes are a 10-byte header, 2 for endPts, 2 for instructionLength (zero), 4
        // flags, and then 8 bytes each of x and y deltas.
        var glyf = new byte[NotdefLength];
        var g = glyf.AsSpan();
        BinaryPrimitives.WriteInt16BigEndian(g, 1);          // numberOfContours
        BinaryPrimitives.WriteInt16BigEndian(g[6..], 450);   // xMax
        BinaryPrimitives.WriteInt16BigEndian(g[8..], 700);   // yMax
        BinaryPrimitives.WriteUInt16BigEndian(g[10..], 3);   // endPtsOfContours[0]: index of the last point
        g.Slice(14, 4).Fill(1);                              // on-curve, coordinates as 16-bit deltas

        // Delta-encoded: point 0 is the origin, every other point is a step from the one before it.
        var dx = new short[] { 0, 450, 0, -450 };
        var dy = new short[] { 0, 0, 700, 0 };
        // The deltas trace (0, 0), (450, 0), (450, 700), (0, 700). The contour closes back to the
        // first point on its own.
        for (int p = 0; p < 4; p++)
        {
            BinaryPrimitives.WriteInt16BigEndian(g[(18 + (2 * p))..], dx[p]);
            BinaryPrimitives.WriteInt16BigEndian(g[(26 + (2 * p))..], dy[p]);
        }

        return glyf;
    }

    private static byte[] Hhea()
    {
        byte[] table = new byte[36];
        Span<byte> h = table.AsSpan();
        BinaryPrimitives.WriteUInt32BigEndian(h, 0x00010000);
        // Ascender and descender match the descriptor's Ascent and Descent.
        BinaryPrimitives.WriteInt16BigEndian(h[4..], Ascent);
        BinaryPrimitives.WriteInt16BigEndian(h[6..], -200);
        BinaryPrimitives.WriteUInt16BigEndian(h[10..], 500);  // advanceWidthMax
        // minRightSideBearing is 50 = advance 500 - xMax 450. minLeftSideBearing at [12..14) stays
        // zero.
        BinaryPrimitives.WriteInt16BigEndian(h[14..], 50);
        // xMaxExtent is 450 = lsb 0 + xMax 450.
        BinaryPrimitives.WriteInt16BigEndian(h[16..], 450);
        BinaryPrimitives.WriteInt16BigEndian(h[18..], 1);     // caretSlopeRise; run stays zero for upright text
        // The value is two, one per glyph, matching the eight-byte 'hmtx'.
        BinaryPrimitives.WriteUInt16BigEndian(h[34..], 2);    // numberOfHMetrics
        return table;
    }

    private static byte[] Maxp()
    {
        byte[] table = new byte[32];
        BinaryPrimitives.WriteUInt32BigEndian(table, 0x00010000);        // version
        // numGlyphs 2 must agree with 'loca' (three entries) and 'hmtx'. maxPoints and maxContours
        // describe the .notdef box.
        BinaryPrimitives.WriteUInt16BigEndian(table.AsSpan(4), 2);       // numGlyphs
        BinaryPrimitives.WriteUInt16BigEndian(table.AsSpan(6), 4);       // maxPoints
        BinaryPrimitives.WriteUInt16BigEndian(table.AsSpan(8), 1);       // maxContours
        BinaryPrimitives.WriteUInt16BigEndian(table.AsSpan(14), 2);      // maxZones
        return table;
    }

    private static byte[] Hmtx()
    {
        byte[] table = new byte[2 * 4];                                  // two hMetrics, one per glyph, lsb zero
        // Both advances equal /DW, so the PDF widths and the program's metrics agree.
        BinaryPrimitives.WriteUInt16BigEndian(table, (ushort)Advance);
        BinaryPrimitives.WriteUInt16BigEndian(table.AsSpan(4), (ushort)Advance);
        return table;
    }

    /// <summary>One Microsoft Unicode BMP (3,1) subtable in format 4 with only the closing 0xFFFF segment, so no code maps
    /// to a drawn glyph.</summary>
    private static byte[] Cmap()
    {
        // The 36 bytes are a 4-byte header, one 8-byte encoding record and a 24-byte format 4
        // subtable.
        byte[] cmap = new byte[4 + 8 + 24];
        var h = cmap.AsSpan();
        BinaryPrimitives.WriteUInt16BigEndian(h[2..], 1);                // numTables; [0..2) version zero
        BinaryPrimitives.WriteUInt16BigEndian(h[4..], 3);                // platformID: Microsoft
        BinaryPrimitives.WriteUInt16BigEndian(h[6..], 1);                // encodingID: Unicode BMP
        // This is the subtable offset, counted from the start of 'cmap'.
        BinaryPrimitives.WriteUInt32BigEndian(h[8..], 12);

        var cmap4 = h[12..];
        BinaryPrimitives.WriteUInt16BigEndian(cmap4, 4);
        // The length is 24: 14 bytes of header, then endCode, reservedPad, startCode, idDelta and
        // idRangeOffset at 2 bytes each for the one segment.
        BinaryPrimitives.WriteUInt16BigEndian(cmap4[2..], 24);
        BinaryPrimitives.WriteUInt16BigEndian(cmap4[6..], 2);            // segCountX2
        // With one segment, searchRange is 2, and entrySelector and rangeShift stay zero.
        BinaryPrimitives.WriteUInt16BigEndian(cmap4[8..], 2);            // searchRange
        BinaryPrimitives.WriteUInt16BigEndian(cmap4[14..], 0xFFFF);      // endCode[0]
        BinaryPrimitives.WriteUInt16BigEndian(cmap4[18..], 0xFFFF);      // startCode[0]
        BinaryPrimitives.WriteUInt16BigEndian(cmap4[20..], 1);           // idDelta[0]: 0xFFFF wraps to .notdef

        // [22..24) idRangeOffset[0] stays zero
        return cmap;
    }

    /// <summary>Name IDs 1, 2, 4 and 6 as Microsoft Unicode records, the family, full and PostScript names all being the
    /// PostScript name.</summary>
    private static byte[] NameTable()
    {
        byte[] ps = Encoding.BigEndianUnicode.GetBytes(PostScriptName);
        ushort[] ids = [1, 2, 4, 6];
        byte[][] values = [ps, Encoding.BigEndianUnicode.GetBytes("Regular"), ps, ps];

        // Storage begins after the 6-byte header and four 12-byte records, at 54. "GlyphLessFont"
        // is 26 bytes in UTF-16 and "Regular" is 14, so the strings sit at 0, 26, 40 and 66, and
        // the table is 146 bytes.
        int storage = 6 + (12 * ids.Length);
        var table = new byte[storage + values.Sum(v => v.Length)];
        var span = table.AsSpan();
        BinaryPrimitives.WriteUInt16BigEndian(span[2..], (ushort)ids.Length);
        BinaryPrimitives.WriteUInt16BigEndian(span[4..], (ushort)storage); // format 0's stringOffset is from the table

        int cursor = 0;
        for (int i = 0; i < ids.Length; i++)
        {
            var record = span[(6 + (12 * i))..];
            BinaryPrimitives.WriteUInt16BigEndian(record, 3);              // Microsoft Unicode
            BinaryPrimitives.WriteUInt16BigEndian(record[2..], 1);         // BMP Only
            BinaryPrimitives.WriteUInt16BigEndian(record[4..], 0x0409);    // English (United States)
            BinaryPrimitives.WriteUInt16BigEndian(record[6..], ids[i]);
            BinaryPrimitives.WriteUInt16BigEndian(record[8..], (ushort)values[i].Length);
            BinaryPrimitives.WriteUInt16BigEndian(record[10..], (ushort)cursor);
            values[i].CopyTo(span[(storage + cursor)..]);
            cursor += values[i].Length;
        }

        return table;
    }

    /// <summary>Version 3.0: no glyph names.</summary>
    private static byte[] Post()
    {
        byte[] table = new byte[32];
        Span<byte> h = table.AsSpan();
        BinaryPrimitives.WriteUInt32BigEndian(h, 0x00030000);
        // underlinePosition is -100 and underlineThickness is 50. italicAngle at [4..8) stays
        // zero.
        BinaryPrimitives.WriteInt16BigEndian(h[8..], -100);
        BinaryPrimitives.WriteInt16BigEndian(h[10..], 50);
        // This is nonzero, matching FixedPitch in the descriptor flags.
        BinaryPrimitives.WriteUInt32BigEndian(h[12..], 1);               // isFixedPitch
        return table;
    }

    public override string ToString() => "GlyphLessFont (invisible text)";
}
