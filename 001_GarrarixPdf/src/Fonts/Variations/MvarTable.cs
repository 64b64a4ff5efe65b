using Garrarix.Pdf.Fonts.OpenType;

namespace Garrarix.Pdf.Fonts.Variations;

/// <summary>
/// The metrics variations table: a mapping from a tag to an item of an item variation store, whose delta is added to
/// that metric. Variable fonts vary some of their metrics this way rather than in their glyph data, and the
/// tags are opaque to the parser: the layout owns their meaning.
/// </summary>
internal sealed class MvarTable
{
    private readonly ItemVariationStore? _store;
    private readonly Dictionary<uint, (int Outer, int Inner)> _records = [];

    public MvarTable(ReadOnlyMemory<byte> data)
    {
        var span = data.Span;
        // The header words at 6, 8 and 10 give the record size, the record count and the store
        // offset.
        var recordSize = BigEndian.U16(span, 6);
        var recordCount = BigEndian.U16(span, 8);
        var storeOffset = BigEndian.U16(span, 10);

        // Each record holds a 4-byte tag and two 16-bit indices; a larger size leaves extra bytes
        // that are stepped over.
        if (recordCount > 0 && recordSize < 8)
            throw new InvalidDataException($"The MVAR table declares value records of {recordSize} bytes.");

        BigEndian.Check(span, 12, recordCount * recordSize);
        // A zero store offset means there is no store, and every Delta is then zero.
        _store = storeOffset == 0 ? null : new ItemVariationStore(data, storeOffset);

        for (var i = 0; i < recordCount; i++)
        {
            var pos = 12 + i * recordSize;
            // When a tag repeats, the first record keeps it.
            _records.TryAdd(BigEndian.U32(span, pos), ((int)BigEndian.U16(span, pos + 4), (int)BigEndian.U16(span, pos + 6)));
        }
    }

    /// <summary>The adjustment of a metric, in design units; zero when the tag is not one the font varies.</summary>
    public double Delta(string tag, ReadOnlySpan<int> coords)
    {
        if (_store == null || !_records.TryGetValue(BigEndian.TagFromString(tag), out var record))
            return 0;

        return _store.GetDelta(record.Outer, record.Inner, coords);
    }
}
