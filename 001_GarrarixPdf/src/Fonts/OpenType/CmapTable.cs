using System.Buffers.Binary;

namespace Garrarix.Pdf.Fonts.OpenType;

/// <summary>A font's <c>cmap</c> - the code-point to glyph-index map every OpenType font carries.</summary>
/// <remarks>
///   OpenType requires a Windows (3,1) or Windows (3,10) Unicode subtable and permits a Unicode (0,x)
///   one; when several are present the most complete one - most often format 12 - is used. The
///   per-format readers below read straight from the table without allocating.
/// </remarks>
internal sealed class CmapTable
{
    private readonly ReadOnlyMemory<byte> _table;

    /// <summary>The offset of the chosen subtable, or -1 when the font has none this reader can use.</summary>
    private readonly int _subtable = -1;

    private readonly int _format;

    /// <summary>True when the chosen subtable is the (3,0) symbol encoding.</summary>
    /// <remarks>
    ///   A Windows symbol font codes its glyphs at U+F000&#x2013;U+F0FF rather than at their real code
    ///   points, so a code point that finds no glyph is tried again shifted by 0xF000.
    /// </remarks>
    private readonly bool _symbol;

    /// <summary>The offset of the platform 0 encoding 5 subtable - Unicode variation sequences - or -1.</summary>
    private readonly int _uvs = -1;

    /// <summary>
    /// Encoding records are 8 bytes each after a 4-byte header: platform, encoding and a 32-bit
    /// offset. Format 14 records are kept apart and never compete with the mapping subtables.
    /// </summary>
    public CmapTable(ReadOnlyMemory<byte> table)
    {
        _table = table;
        var data = table.Span;
        var count = BigEndian.U16(data, 2);

        var best = int.MaxValue;
        for (int i = 0; i < count; i++)
        {
            var record = 4 + (8 * i);
            var platform = BigEndian.U16(data, record);
            var encoding = BigEndian.U16(data, record + 2);
            var offset = BigEndian.Offset32(data, record + 4);
            // Reading the format also proves that the record's offset lies inside the table. A
            // record pointing outside it throws InvalidDataException.
            var format = BigEndian.U16(data, offset);

            if (format == 14)
            {
                if (platform == 0 && encoding == 5)
                    _uvs = offset;

                continue;
            }

            var rank = Rank(platform, encoding, format);
            // The strict comparison keeps the earlier record on a tie. best starts at
            // int.MaxValue, so a pair that Rank rejects is never chosen, and a font with only such
            // pairs leaves _subtable at -1.
            if (rank < best)
            {
                best = rank;
                _subtable = offset;
                _format = format;
                _symbol = platform == 3 && encoding == 0;
            }
        }
    }

    /// <summary>True when the font has a Unicode subtable this reader can search.</summary>
    public bool HasUnicode => _subtable >= 0;

    /// <summary>True when the chosen subtable is the (3,0) symbol encoding.</summary>
    /// <remarks>A symbol font codes its glyphs at U+F0xx, so its lookups shift a code point by 0xF000.</remarks>
    public bool IsSymbol => _symbol;

    /// <summary>How much a subtable is preferred - lower is chosen.</summary>
    private static int Rank(int platform, int encoding, int format)
    {
        // A full-repertoire Unicode subtable - format 10, 12 or 13 - is chosen first; the Windows
        // Unicode BMP subtable and the Unicode platform subtables follow, the symbol subtable after
        // them, and the Macintosh Roman byte table is a last resort.
        bool unicode = format == 10 || format == 12 || format == 13;
        return (platform, encoding) switch
        {
            (3, 10) when unicode => 0,
            (0, 4) or (0, 6) when unicode => 1,
            (3, 1) when format is 4 or 12 => 2,
            (0, 3) => 3,
            (0, 0) or (0, 1) or (0, 2) => 4,
            (3, 0) => 5,
            (1, 0) when format is 0 or 6 => 6,
            _ => int.MaxValue
        };
    }

    /// <summary>The glyph for <paramref name="codePoint" />, or 0 when the font has no such glyph.</summary>
    /// <remarks>
    ///   Glyph 0 is <c>.notdef</c>, so 0 is the faithful answer: showing it is what a reader does with
    ///   a character the font lacks. On a symbol subtable the code point is first shifted into the
    ///   U+F000 window the font actually codes its glyphs at.
    /// </remarks>
    public int Map(int codePoint)
    {
        if (_subtable < 0)
            return 0;

        var glyph = MapIn(_subtable, _format, codePoint);
        // The retry only happens when the plain lookup found nothing and the code is between 0x20
        // and 0xFF. For example, 0x41 is tried again as 0xF041.
        if (glyph == 0 && _symbol && codePoint is >= 0x20 and <= 0xFF)
            glyph = MapIn(_subtable, _format, 0xF000 + codePoint);

        return glyph;
    }

    /// <summary>The glyph for <paramref name="codePoint" /> in the variation
    /// <paramref name="selector" /> context, or -1 for the font's own (default) rendering.</summary>
    public int MapVariation(int codePoint, int selector)
    {
        if (_uvs < 0)
            return -1;

        var data = _table.Span;
        var u = _uvs;
        // Format 14 layout: numVarSelectorRecords is at offset 6, and 11-byte records start at 10.
        // Each record holds a 24-bit selector and then the default and non-default offsets, both
        // relative to the start of this subtable.
        var selectorCount = BigEndian.Offset32(data, u + 6);

        var lo = 0;
        var hi = selectorCount - 1;
        while (lo <= hi)
        {
            // The unsigned shift halves the sum correctly even if lo + hi spills into the sign
            // bit.
            var mid = (lo + hi) >>> 1;
            var record = u + 10 + (11 * mid);
            var varSelector = BigEndian.U24(data, record);
            if (varSelector < selector)
            {
                lo = mid + 1;
                continue;
            }

            if (varSelector > selector)
            {
                hi = mid - 1;
                continue;
            }

            var defaultOffset = BigEndian.Offset32(data, record + 3);
            var nonDefaultOffset = BigEndian.Offset32(data, record + 7);

            // The non-default list names an explicit glyph, so it is checked first. Its entries
            // are 5 bytes each: a 24-bit code point and a 16-bit glyph.
            if (nonDefaultOffset != 0)
            {
                var tableOffset = u + nonDefaultOffset;
                var mappingCount = BigEndian.Offset32(data, tableOffset);
                var m = tableOffset + 4;
                var l = 0;
                var h = mappingCount - 1;
                while (l <= h)
                {
                    var middle = (l + h) >>> 1;
                    var entry = m + (5 * middle);
                    var unicode = BigEndian.U24(data, entry);
                    if (unicode < codePoint)
                    {
                        l = middle + 1;
                    }
                    else if (unicode > codePoint)
                    {
                        h = middle - 1;
                    }
                    else
                    {
                        return BigEndian.U16(data, entry + 3);
                    }
                }
            }

            // Default entries are 4 bytes each: a 24-bit start and an 8-bit count of additional
            // code points. A start of 0x4E00 with 3 covers 0x4E00 to 0x4E03. A hit means the
            // sequence uses the ordinary glyph, so the lookup goes through Map.
            if (defaultOffset != 0)
            {
                var tableOffset = u + defaultOffset;
                var rangeCount = BigEndian.Offset32(data, tableOffset);
                var begin = tableOffset + 4;
                for (int r = 0; r < rangeCount; r++)
                {
                    var start = BigEndian.U24(data, begin + (4 * r));
                    var extra = BigEndian.U8(data, begin + (4 * r) + 3);
                    if (codePoint >= start && codePoint <= start + extra)
                        return Map(codePoint);
                }
            }

            // The selector is known, but the code point is in neither list.
            return -1;
        }

        return -1;
    }

    /// <summary>Invokes <paramref name="visit" /> with each code point and its glyph, in ascending order.</summary>
    /// <remarks>
    ///   Only the code points the chosen subtable maps, and only non-zero glyphs: an unmapped code
    ///   point is <c>.notdef</c>, which the font already has, so reporting it would be noise. A symbol
    ///   font's U+FXXX codings are normalised back to their plain code points so the result is
    ///   comparable across fonts. Format 12 may describe far more code points than exist - its groups
    ///   run to U+10FFFF - so the walk is bounded by the 0x110000 code space and the 21-bit Unicode
    ///   range, which also stops an inverted group from wrapping.
    /// </remarks>
    public void ForEach(Action<int, int> visit)
    {
        if (_subtable < 0)
            return;

        var data = _table.Span;
        var o = _subtable;

        switch (_format)
        {
            case 0:
                // Format 0 holds 256 one-byte glyph indices from offset 6, and each read is
                // bounds-checked.
                for (int code = 0; code < 256; code++)
                    Visit(visit, code, BigEndian.U8(data, o + 6 + code));

                return;

            case 4:
                var segX2 = BigEndian.U16(data, o + 6);
                // The budget caps total visits at the 16-bit code space, so overlapping segments
                // cannot multiply the walk.
                long budget = 0x10000;
                for (int i = 0; i < segX2 / 2 && budget > 0; i++)
                {
                    var end = BigEndian.U16(data, o + 14 + (2 * i));
                    var start = BigEndian.U16(data, o + 16 + segX2 + (2 * i));
                    // code is a ushort, so code++ at 0xFFFF would wrap to 0 and never end.
                    // Stopping before 0xFFFF also skips the terminating segment.
                    for (var code = start; code <= end && code != 0xFFFF && budget > 0; code++, budget--)
                        Visit(visit, code, MapIn(o, 4, code));
                }

                return;

            case 6:
            case 10:
                var wide = _format == 10;
                // Format 6 keeps firstCode at 6, the count at 8 and glyphs from 10. Format 10
                // keeps them at 12, 16 and 20, with 32-bit fields.
                var first = wide ? BigEndian.Offset32(data, o + 12) : BigEndian.U16(data, o + 6);
                var count = wide ? BigEndian.Offset32(data, o + 16) : BigEndian.U16(data, o + 8);
                var glyphs = o + (wide ? 20 : 10);
                for (int i = 0; i < count; i++)
                    Visit(visit, first + i, BigEndian.U16(data, glyphs + (2 * i)));

                return;

            default:
                var groups = BigEndian.Offset32(data, o + 12);
                long space = 0x110000;
                for (int i = 0; i < groups && space > 0; i++)
                {
                    var record = o + 16 + (12 * i);
                    var start = (long)BigEndian.Offset32(data, record);
                    var end = Math.Min(BigEndian.Offset32(data, record + 4), 0x10FFFFL);
                    var glyph = (long)BigEndian.Offset32(data, record + 8);
                    // An inverted group (end below start) takes no budget and its loop below runs
                    // zero times. A group from 0x10000 to 0x1FFFF takes 65536 from space.
                    if (end >= start)
                    {
                        end = Math.Min(end, start + space - 1);
                        space -= end - start + 1;
                    }

                    for (var code = start; code <= end; code++)
                        Visit(visit, (int)code, (int)(_format == 13 ? glyph : glyph + (code - start)));
                }

                return;
        }
    }

    /// <summary>Reports one mapping, skipping unmapped points and normalising symbol codings.</summary>
    private void Visit(Action<int, int> visit, int codePoint, int glyph)
    {
        if (glyph == 0)
            return;

        visit(_symbol && codePoint is >= 0xF020 and <= 0xF0FF ? codePoint - 0xF000 : codePoint, glyph);
    }

    private int MapIn(int o, int format, int c)
    {
        var data = _table.Span;
        switch (format)
        {
            case 0:
                return c is < 0 or >= 256 ? 0 : BigEndian.U8(data, o + 6 + c);

            case 4:
                return MapFormat4(data, o, c);

            case 6:
                var first = BigEndian.U16(data, o + 6);
                var count = BigEndian.U16(data, o + 8);
                var rel = c - first;
                // rel is negative for codes below firstCode and reaches count past the last entry.
                // Either case answers .notdef.
                return rel is < 0 || rel >= count ? 0 : BigEndian.U16(data, o + 10 + (2 * rel));

            case 10:
                var first32 = BigEndian.Offset32(data, o + 12);
                var count32 = BigEndian.Offset32(data, o + 16);
                // The subtraction is done in long, so neither a negative code nor a large
                // startChar can overflow.
                var rel32 = (long)c - first32;
                return rel32 is < 0 || rel32 >= count32 ? 0 : BigEndian.U16(data, o + 20 + (2 * (int)rel32));

            case 12:
            case 13:
                return MapGroups(data, o, c, format == 13);

            default:
                return 0;
        }
    }

    private static int MapFormat4(ReadOnlySpan<byte> data, int o, int c)
    {
        if (c is < 0 or > 0xFFFF)
            return 0;

        // Format 4 layout: segCountX2 is at 6 and endCode starts at 14. A 2-byte pad follows, then
        // startCode, idDelta and idRangeOffset. With segX2 = 8 the arrays start at 14, 24, 32 and
        // 40.
        var segX2 = BigEndian.U16(data, o + 6);
        var seg = segX2 / 2;
        var end = o + 14;
        var start = end + segX2 + 2;
        var delta = start + segX2;
        var range = delta + segX2;

        // Segments carry an ascending end code, so the covering segment is the first whose end is
        // not below the code - a binary search rather than the straight scan the hot path avoids.
        var lo = 0;
        var hi = seg - 1;
        while (lo <= hi)
        {
            var mid = (lo + hi) >>> 1;
            if (BigEndian.U16(data, end + (2 * mid)) < c)
            {
                lo = mid + 1;
            }
            else
            {
                var from = BigEndian.U16(data, start + (2 * mid));
                // This segment ends at or after c but starts above it, so the search continues
                // lower.
                if (from > c)
                {
                    hi = mid - 1;
                    continue;
                }

                // idDelta is read unsigned, and the & 0xFFFF makes the sum wrap like the signed
                // value. For c = 0x41 and shift 0xFFE3 (-29), the result is 0x24.
                var shift = BigEndian.U16(data, delta + (2 * mid));
                var rangeOffset = BigEndian.U16(data, range + (2 * mid));

                if (rangeOffset == 0)
                    return (c + shift) & 0xFFFF;

                // idRangeOffset counts from its own slot in the array, not from the start of the
                // subtable.
                var at = range + (2 * mid) + rangeOffset + (2 * (c - from));
                var glyph = BigEndian.U16(data, at);
                // A zero from the glyph array means no glyph, so idDelta is not applied to it.
                return glyph == 0 ? 0 : (glyph + shift) & 0xFFFF;
            }
        }

        return 0;
    }

    private static int MapGroups(ReadOnlySpan<byte> data, int o, int c, bool constant)
    {
        var groups = BigEndian.Offset32(data, o + 12);

        // Groups are sorted, so they are searched with a binary search rather than a linear scan.
        var lo = 0;
        var hi = groups - 1;
        while (lo <= hi)
        {
            var mid = (lo + hi) >>> 1;
            var record = o + 16 + (12 * mid);
            var start = BigEndian.U32(data, record);
            var end = BigEndian.U32(data, record + 4);
            // Comparing as uint turns a negative code into a huge value above every group, so the
            // search ends with 0.
            if ((uint)c < start)
            {
                hi = mid - 1;
                continue;
            }

            if ((uint)c > end)
            {
                lo = mid + 1;
                continue;
            }

            var first = BigEndian.U32(data, record + 8);
            var glyph = constant ? first : first + (uint)(c - (int)start);
            // A glyph index is 16 bits, so a larger value is answered as .notdef.
            return glyph > 0xFFFF ? 0 : (int)glyph;
        }

        return 0;
    }
}
