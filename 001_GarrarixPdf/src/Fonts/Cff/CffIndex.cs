namespace Garrarix.Pdf.Fonts.Cff;

using static OpenType.BigEndian;

/// <summary>A data INDEX of a CFF or CFF2 table: a counted array of byte strings.</summary>
/// <remarks>Keeps the byte range it summarizes: a parsed font is a view onto those bytes until they are copied.</remarks>
internal readonly struct CffIndex
{
    private readonly ReadOnlyMemory<byte> _data;
    private readonly int _offsetsStart,
        _offSize,
        _dataStart;

    private CffIndex(
        ReadOnlyMemory<byte> data,
        int count,
        int offsetsStart,
        int offSize,
        int dataStart,
        int end
    )
    {
        _data = data;
        Count = count;
        _offsetsStart = offsetsStart;
        _offSize = offSize;
        _dataStart = dataStart;
        End = end;
    }

    public int Count { get; }

    /// <summary>The offset just past the INDEX: where the next one starts.</summary>
    public int End { get; }

    /// <summary>Reads an INDEX at <paramref name="offset"/>; a CFF2 one has a 32-bit count.</summary>
    public static CffIndex Read(ReadOnlyMemory<byte> data, int offset, bool cff2)
    {
        var span = data.Span;
        var count = cff2 ? Offset32(span, offset) : U16(span, offset);
        var countSize = cff2 ? 4 : 2;
        // An empty INDEX is only its count field, with no offset size and no offsets, so it ends
        // right after the count.
        if (count == 0)
            return new CffIndex(data, 0, offset + countSize, 1, offset + countSize, offset + countSize);
        var offSize = U8(span, offset + countSize);
        if (offSize is < 1 or > 4)
            throw new InvalidDataException($"A CFF INDEX has the invalid offset size {offSize}.");
        var offsetsStart = offset + countSize + 1;
        // There are count + 1 offsets; the product is in long so a CFF2 count cannot overflow it.
        var dataLength = (count + 1L) * offSize;
        if (count < 0 || offsetsStart < 0 || dataLength > span.Length - offsetsStart)
            throw new InvalidDataException("A CFF INDEX is truncated.");
        // For example, a CFF INDEX at 0 with count 2 and offSize 1 has offsets at 3..5 and
        // dataStart 5. Offset 1 is then byte 6.
        var dataStart = offsetsStart + (int)dataLength - 1; // offsets are 1-based
        // This temporary value exists only to read the last offset, which fixes End.
        var index = new CffIndex(data, count, offsetsStart, offSize, dataStart, 0);
        var end = index.ReadOffset(span, count);
        Check(span, dataStart + 1, end - 1);
        return new CffIndex(data, count, offsetsStart, offSize, dataStart, dataStart + end);
    }

    private int ReadOffset(ReadOnlySpan<byte> span, int i)
    {
        var at = _offsetsStart + i * _offSize;
        uint value = 0;
        for (var j = 0; j < _offSize; j++)
            value = (value << 8) | span[at + j];
        // Zero is rejected because offsets start at 1.
        return value is <= int.MaxValue and not 0
            ? (int)value
            : throw new InvalidDataException("A CFF INDEX has an invalid offset.");
    }

    /// <summary>The bytes of item <paramref name="i"/>.</summary>
    public ReadOnlyMemory<byte> this[int i]
    {
        get
        {
            // The unsigned cast also rejects negative indices.
            if ((uint)i >= (uint)Count)
                throw new InvalidDataException($"A CFF INDEX has no entry {i} (count {Count}).");
            var span = _data.Span;
            var from = ReadOffset(span, i);
            var to = ReadOffset(span, i + 1);
            // Offsets are checked on every access rather than in Read. The returned slice shares
            // the source bytes.
            if (to < from || _dataStart + to > End)
                throw new InvalidDataException(
                    "A CFF INDEX has decreasing or out-of-range offsets."
                );
            return _data.Slice(_dataStart + from, to - from);
        }
    }

    /// <summary>Writes an INDEX holding <paramref name="items"/>, choosing the smallest offset size.</summary>
    public static void Write(System.IO.Stream output, IReadOnlyList<byte[]> items)
    {
        Span<byte> scratch = stackalloc byte[4];
        // Always writes the 16-bit CFF count, never the 32-bit CFF2 one.
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(scratch, (ushort)items.Count);
        output.Write(scratch[..2]);
        if (items.Count == 0)
            return;

        var dataLength = 1L;
        foreach (var item in items)
            dataLength += item.Length;
        // The largest offset is the total data length + 1: 254 data bytes fit in 1-byte offsets,
        // but 255 need 2.
        var offSize = dataLength <= 0xFF ? 1
            : dataLength <= 0xFFFF ? 2
            : dataLength <= 0xFF_FFFF ? 3
            : 4;
        output.WriteByte((byte)offSize);
        var offset = 1L; // offsets are 1-based within the data
        void WriteOffset(long value, Span<byte> buffer)
        {
            for (var i = offSize - 1; i >= 0; i--)
                buffer[offSize - 1 - i] = (byte)(value >> (8 * i));
            output.Write(buffer[..offSize]);
        }

        WriteOffset(offset, scratch);
        foreach (var item in items)
        {
            offset += item.Length;
            WriteOffset(offset, scratch);
        }

        foreach (var item in items)
            output.Write(item);
    }

    /// <summary>The number of bytes <see cref="Write"/> produces.</summary>
    public static int WrittenSize(IReadOnlyList<byte[]> items)
    {
        if (items.Count == 0)
            return 2;
        var dataLength = 1L;
        foreach (var item in items)
            dataLength += item.Length;
        var offSize = dataLength <= 0xFF ? 1 : dataLength <= 0xFFFF ? 2 :
            dataLength <= 0xFF_FFFF ? 3 : 4;
        // This must match Write: 2 count bytes, 1 offset-size byte, the offsets, and then the
        // data. Items of 3 and 4 bytes give 2 + 1 + 3 + 7 = 13.
        return (int)(3 + (items.Count + 1) * offSize + dataLength - 1);
    }
}

/// <summary>One DICT entry: an operator and its operands.</summary>
internal sealed record CffDictEntry(int Operator, double[] Operands);
