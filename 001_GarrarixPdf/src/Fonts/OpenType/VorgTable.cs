namespace Garrarix.Pdf.Fonts.OpenType;

/// <summary>The <c>VORG</c> table: a CFF font's vertical origins.</summary>
/// <remarks>
///   The table starts with a major and minor version, then the default vertical origin and the
///   count of per-glyph records that follow it. The count is clamped to what the data holds and
///   entries are read through checked spans.
/// </remarks>
internal sealed class VorgTable
{
    private readonly ReadOnlyMemory<byte> _data;
    private readonly int _count;

    public VorgTable(ReadOnlyMemory<byte> data)
    {
        var span = data.Span;
        // Header: major and minor version at 0 and 2, the default origin at 4, and the record
        // count at 6.
        BigEndian.Check(span, 0, 8);
        _data = data;
        DefaultOrigin = BigEndian.I16(span, 4);
        // The count is clamped to whole 4-byte records. A count of 100 over 40 bytes of records
        // gives 10.
        _count = Math.Min(BigEndian.U16(span, 6), (span.Length - 8) / 4);
    }

    /// <summary>The vertical origin of every glyph the table does not carry.</summary>
    public int DefaultOrigin { get; }

    /// <summary>The vertical origin of a glyph - its measured one when the table carries it,
    /// <see cref="DefaultOrigin" /> otherwise.</summary>
    /// <remarks>
    ///   Records are sorted by GID, so the scan is a binary search.
    /// </remarks>
    public int Origin(int glyph)
    {
        var data = _data.Span;
        var lo = 0;
        var hi = _count - 1;
        while (lo <= hi)
        {
            var mid = (lo + hi) >>> 1;
            var at = 8 + (4 * mid);
            // Each record is a 16-bit glyph followed by a signed 16-bit origin.
            var gid = BigEndian.U16(data, at);
            if (gid == glyph)
                return BigEndian.I16(data, at + 2);

            if (gid < glyph)
                lo = mid + 1;
            else
                hi = mid - 1;
        }

        // Also reached for an empty table, where hi starts at -1.
        return DefaultOrigin;
    }
}
