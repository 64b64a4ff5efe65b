using System.Buffers.Binary;

namespace Garrarix.Pdf.Fonts.OpenType;

/// <summary>A font's character-to-glyph index: which glyph draws which character.</summary>
/// <remarks>
///   This is the <c>cmap</c> table's job (ISO/IEC 14496-22 section 5.2.6). Several subtables may
///   exist, one per platform and encoding, and each can be queried by its platform and encoding
///   rather than only through a single preferred subtable.
/// </remarks>
internal sealed class TrueTypeCmap
{
    private readonly ReadOnlyMemory<byte> _table;
    private readonly List<(int Platform, int Encoding, int Offset)> _subtables = [];

    private TrueTypeCmap(ReadOnlyMemory<byte> table)
    {
        _table = table;
        var data = table.Span;
        // A table shorter than its header has no subtables, and every lookup then returns 0.
        if (data.Length < 4)
            return;

        var count = BinaryPrimitives.ReadUInt16BigEndian(data[2..]);
        // The loop stops at the first record that would run past the table, instead of throwing.
        for (int i = 0; i < count && 4 + (8 * i) + 8 <= data.Length; i++)
        {
            var record = data[(4 + (8 * i))..];
            var offset = BinaryPrimitives.ReadUInt32BigEndian(record[4..]);
            // offset is unsigned, so it is compared against the length before the cast. Once it
            // passes, it fits an int.
            if (offset >= data.Length)
                continue; // a subtable pointing past the table is dropped rather than read unbound

            _subtables.Add((
                BinaryPrimitives.ReadUInt16BigEndian(record),
                BinaryPrimitives.ReadUInt16BigEndian(record[2..]),
                (int)offset));
        }
    }

    /// <summary>How many subtables the font declares.</summary>
    public int Count => _subtables.Count;

    /// <summary>Reads a font's cmap, or null when it has none (a malformed file - cmap is required).</summary>
    public static TrueTypeCmap? Read(OpenTypeFont font) =>
        font.TryGetTableData("cmap", out var cmap) ? new TrueTypeCmap(cmap) : null;

    /// <summary>Wraps an explicit cmap table.</summary>
    public static TrueTypeCmap FromTable(ReadOnlyMemory<byte> table) => new(table);

    /// <summary>True when the font carries a subtable of the given platform and encoding.</summary>
    public bool Has(int platform, int encoding) =>
        _subtables.Exists(s => s.Platform == platform && s.Encoding == encoding);

    /// <summary>The glyph a subtable maps a code to, or 0 (<c>.notdef</c>) when it does not.</summary>
    public int Map(int platform, int encoding, int code)
    {
        // When a platform and encoding pair appears twice, the first record wins.
        foreach (var (p, e, offset) in _subtables)
        {
            if (p != platform || e != encoding)
                continue;

            var data = _table.Span;
            return Lookup(data[offset..], code);
        }

        return 0;
    }

    private static int Lookup(ReadOnlySpan<byte> sub, int code)
    {
        if (sub.Length < 6)
            return 0;

        var format = BinaryPrimitives.ReadUInt16BigEndian(sub);
        switch (format)
        {
            case 0: // byte encoding: 256 glyph indices indexed by the code byte
                if (code is < 0 or >= 256 || (6 + code) >= sub.Length)
                    return 0;

                return sub[6 + code];

            case 4:
                return Format4(sub, code);

            case 6:
                if (sub.Length < 10)
                    return 0;

                var firstCode = BinaryPrimitives.ReadUInt16BigEndian(sub[6..]);
                var count = BinaryPrimitives.ReadUInt16BigEndian(sub[8..]);
                var index = code - firstCode;
                if (index < 0 || index >= count || (10 + (2 * index) + 2) > sub.Length)
                    return 0;

                return BinaryPrimitives.ReadUInt16BigEndian(sub[(10 + (2 * index))..]);

            case 12:
                if (sub.Length < 16)
                    return 0;

                var groups = BinaryPrimitives.ReadUInt32BigEndian(sub[12..]);
                // g is a long so that 12 * g cannot overflow. The scan also ends at the last whole
                // group.
                for (long g = 0; g < groups && (16 + (12 * g) + 12) <= sub.Length; g++)
                {
                    var group = sub[(int)(16 + (12 * g))..];
                    var st = BinaryPrimitives.ReadUInt32BigEndian(group);
                    var en = BinaryPrimitives.ReadUInt32BigEndian(group[4..]);
                    // int against uint compares as long, so a negative code never matches a group.
                    if (code < st || code > en)
                        continue;

                    return (int)(BinaryPrimitives.ReadUInt32BigEndian(group[8..]) + (code - st));
                }

                return 0;

            default:
                return 0;
        }
    }

    private static int Format4(ReadOnlySpan<byte> sub, int code)
    {
        if (code is < 0 or > 0xFFFF || sub.Length < 14)
            return 0;

        var segCount = BinaryPrimitives.ReadUInt16BigEndian(sub[6..]) / 2;
        const int endCodesAt = 14;
        int startCodesAt = endCodesAt + (2 * segCount) + 2;
        int idDeltaAt = startCodesAt + (2 * segCount);
        int idRangeOffsetAt = idDeltaAt + (2 * segCount);
        // All four arrays are bounds-checked once, up front.
        if (idRangeOffsetAt + (2 * segCount) > sub.Length)
            return 0;

        for (int i = 0; i < segCount; i++)
        {
            var end = BinaryPrimitives.ReadUInt16BigEndian(sub[(endCodesAt + (2 * i))..]);
            if (code > end)
                continue;

            var start = BinaryPrimitives.ReadUInt16BigEndian(sub[(startCodesAt + (2 * i))..]);
            // Segments ascend by end code, so the first one ending at or after the code is the
            // only candidate. If it starts after the code, there is no glyph.
            if (code < start)
                return 0;

            // Here idDelta is read signed, and the mask wraps a negative sum. Code 0x41 with delta
            // -29 gives 36.
            var delta = BinaryPrimitives.ReadInt16BigEndian(sub[(idDeltaAt + (2 * i))..]);
            var rangeOffset = BinaryPrimitives.ReadUInt16BigEndian(sub[(idRangeOffsetAt + (2 * i))..]);
            if (rangeOffset == 0)
                return (code + delta) & 0xFFFF;

            var at = idRangeOffsetAt + (2 * i) + rangeOffset + (2 * (code - start));
            if (at + 2 > sub.Length)
                return 0;

            var glyph = BinaryPrimitives.ReadUInt16BigEndian(sub[at..]);
            return glyph == 0 ? 0 : (glyph + delta) & 0xFFFF;
        }

        return 0;
    }
}
