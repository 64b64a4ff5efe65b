/*
 * Reads the legacy kern table into a map from glyph pairs to horizontal adjustments and answers
 * pair queries from it. TryRead walks the subtable headers in one of two layouts, picked by the
 * first 16-bit value, and keeps only format 0 pairs whose flags pass its checks. It builds an
 * instance only when at least one pair was found; Get then looks pairs up by a packed key.
 */
using System;
using System.Collections.Generic;
using Garrarix.Pdf.Fonts.OpenType;

namespace Garrarix.Pdf.Fonts.Layout;

/// <summary>
/// The kern table's horizontal pairs, for fonts that have no gpos table.
/// </summary>
internal sealed class KernTable
{
    /// <summary>
    /// Keyed by the left glyph in the high 16 bits and the right glyph in the low 16 bits.
    /// </summary>
    private readonly Dictionary<uint, short> _pairs;

    private KernTable(Dictionary<uint, short> pairs)
    {
        _pairs = pairs;
    }

    /// <summary>
    /// Read the subtables the common stack reads.
    /// </summary>
    public static KernTable? TryRead(ReadOnlyMemory<byte> data)
    {
        ReadOnlySpan<byte> span = data.Span;
        if (span.Length < 4)
        {
            return null;
        }

        Dictionary<uint, short> pairs = new Dictionary<uint, short>();
        // A first 16-bit value of 1 selects the layout with a 32-bit subtable count at offset 4
        // and subtables from offset 8; any other value uses a 16-bit count at offset 2 and
        // subtables from offset 4.
        bool apple = BigEndian.U16(span, 0) == 1;
        int count = apple
            ? BigEndian.Offset32(span, 4)
            : BigEndian.U16(span, 2);
        int at = apple ? 8 : 4;
        for (int index = 0; index < count && at < span.Length; index++)
        {
            int length;
            int coverage;
            bool horizontal;
            bool minimum;
            bool cross;
            int posHeader;
            if (apple)
            {
                length = BigEndian.Offset32(span, at);
                ushort bits = BigEndian.U16(span, at + 4);
                coverage = bits & 0xff;
                horizontal = (bits & 0x8000) == 0;
                minimum = (bits & 0x4000) != 0;
                cross = false;
                // Eight header bytes come before the pair data in this layout, six in the other.
                posHeader = 8;
            }
            else
            {
                length = BigEndian.U16(span, at + 2);
                ushort bits = BigEndian.U16(span, at + 4);
                coverage = bits >> 8;
                horizontal = (bits & 1) != 0;
                cross = (bits & 2) != 0;
                minimum = (bits & 4) != 0;
                posHeader = 6;
            }

            // Only format 0 subtables that are horizontal and have neither the minimum nor the
            // cross flag contribute pairs; any other subtable is stepped over by its length.
            if (coverage == 0 && horizontal && !minimum && !cross)
            {
                ushort pairCount =
                    BigEndian.U16(span, at + posHeader);
                for (int pair = 0; pair < pairCount; pair++)
                {
                    // Pairs are six bytes each (left, right, value) and start eight bytes after
                    // the pair count, past three 16-bit search fields.
                    int record = at + posHeader + 8 + 6 * pair;
                    uint key = ((uint)BigEndian.U16(span, record) << 16) |
                        BigEndian.U16(span, record + 2);
                    // TryAdd keeps the first value seen for a pair, so an earlier subtable wins
                    // over a later duplicate.
                    pairs.TryAdd(key, BigEndian.I16(span, record + 4));
                }
            }

            // A zero or negative length would never advance the position, so the walk stops there.
            if (length <= 0)
            {
                break;
            }

            at += length;
        }

        return pairs.Count == 0 ? null : new KernTable(pairs);
    }

    /// <summary>
    /// The adjustment for a pair, zero when there is none.
    /// </summary>
    public int Get(int left, int right)
    {
        // Packs the pair the same way TryRead does: left 5 and right 7 give the key 0x00050007.
        return _pairs.TryGetValue((uint)((left << 16) | right), out short value)
            ? value : 0;
    }
}
