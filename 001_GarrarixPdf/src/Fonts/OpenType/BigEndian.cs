using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;

namespace Garrarix.Pdf.Fonts.OpenType;

/// <summary>Reading and writing of big-endian values, the order OpenType, WOFF and a PDF use.</summary>
/// <remarks>
///   Reads are bounded by the slice they are given: BinaryPrimitives throws when the slice is too
///   short, so every caller validates once - <see cref="Check(ReadOnlySpan{byte},int,int)" /> - and a
///   truncated or corrupt font surfaces as a single InvalidDataException rather than scattered IOOB.
/// </remarks>
internal static class BigEndian
{
    public static byte U8(ReadOnlySpan<byte> data, int offset)
    {
        Check(data, offset, 1);
        return data[offset];
    }

    public static ushort U16(ReadOnlySpan<byte> data, int offset)
    {
        Check(data, offset, 2);
        return BinaryPrimitives.ReadUInt16BigEndian(data[offset..]);
    }

    public static short I16(ReadOnlySpan<byte> data, int offset)
    {
        Check(data, offset, 2);
        return BinaryPrimitives.ReadInt16BigEndian(data[offset..]);
    }

    public static int U24(ReadOnlySpan<byte> data, int offset)
    {
        Check(data, offset, 3);
        // BinaryPrimitives has no 24-bit reader, so the three bytes are assembled by hand. The
        // result is at most 0xFFFFFF and always fits a positive int; bytes 01 02 03 give 0x010203.
        return (data[offset] << 16) | (data[offset + 1] << 8) | data[offset + 2];
    }

    public static uint U32(ReadOnlySpan<byte> data, int offset)
    {
        Check(data, offset, 4);
        return BinaryPrimitives.ReadUInt32BigEndian(data[offset..]);
    }

    public static int I32(ReadOnlySpan<byte> data, int offset)
    {
        Check(data, offset, 4);
        return BinaryPrimitives.ReadInt32BigEndian(data[offset..]);
    }

    /// <summary>Reads a 32-bit offset that must fit the signed range OpenType uses.</summary>
    /// <remarks>
    ///   An offset above <c>int.MaxValue</c> cannot be addressed with a C# span, so such a font is
    ///   rejected as corrupt rather than read.
    /// </remarks>
    public static int Offset32(ReadOnlySpan<byte> data, int offset)
    {
        var value = U32(data, offset);
        if (value > int.MaxValue)
            throw Corrupt($"A 32-bit offset ({value}) is out of range.");

        return (int)value;
    }

    /// <summary>A 16.16 fixed-point value - the form <c>head.fontRevision</c> and version numbers take.</summary>
    public static double Fixed(ReadOnlySpan<byte> data, int offset) => I32(data, offset) / 65536.0;

    /// <summary>A signed 2.14 fixed-point value, used for normalised design-space coordinates.</summary>
    public static double F2Dot14(ReadOnlySpan<byte> data, int offset) => I16(data, offset) / 16384.0;

    public static string Tag(ReadOnlySpan<byte> data, int offset)
    {
        Check(data, offset, 4);
        return TagToString(BinaryPrimitives.ReadUInt32BigEndian(data[offset..]));
    }

    public static uint TagValue(ReadOnlySpan<byte> data, int offset) => U32(data, offset);

    public static string TagToString(uint tag) =>
        string.Create(4, tag, static (span, t) =>
        {
            for (int i = 0; i < 4; i++)
            {
                // Byte i is taken from the top, shifting by 24, 16, 8 and then 0, so the first
                // character is the most significant byte. A non-printable byte becomes '?' so that
                // a corrupt tag still prints as four characters.
                var c = (char)((t >> (24 - (8 * i))) & 0xFF);
                span[i] = c is >= ' ' and <= '~' ? c : '?';
            }
        });

    /// <summary>Four ASCII bytes become their big-endian value, padded with spaces when shorter.</summary>
    public static uint TagFromString(string tag)
    {
        ArgumentNullException.ThrowIfNull(tag);
        if (tag.Length is > 4 or 0)
            throw new ArgumentException($"An OpenType tag has one to four characters; got '{tag}'.", nameof(tag));

        uint value = 0;
        for (int i = 0; i < 4; i++)
        {
            // A short tag is padded with spaces to four characters, so "cvt" gives 0x63767420.
            var c = i < tag.Length ? tag[i] : ' ';
            if (c is < ' ' or > '~')
                throw new ArgumentException($"An OpenType tag uses printable ASCII only; got '{tag}'.", nameof(tag));

            // Each character is at most 0x7E, so shifting in four of them never loses a bit, and
            // the first one ends in the top byte.
            value = (value << 8) | c;
        }

        return value;
    }

    /// <summary>Returns the slice <paramref name="offset" />+<paramref name="length" />, or throws.</summary>
    public static ReadOnlySpan<byte> Slice(ReadOnlySpan<byte> data, int offset, int length)
    {
        Check(data, offset, length);
        return data.Slice(offset, length);
    }

    /// <summary>Returns the tail of <paramref name="data" /> starting at <paramref name="offset" />.</summary>
    /// <remarks>Offset32 values may equal <c>data.Length</c> for an empty subtable, so this allows the end itself.</remarks>
    public static ReadOnlySpan<byte> From(ReadOnlySpan<byte> data, int offset)
    {
        // Unlike Check, this accepts an offset equal to the length and returns an empty span.
        if (offset < 0 || offset > data.Length)
            throw Corrupt($"An offset ({offset}) points outside its table ({data.Length} bytes).");

        return data.Slice(offset);
    }

    /// <summary>Checks <paramref name="length" /> bytes at <paramref name="offset" /> exist, without reading them.</summary>
    public static void Check(ReadOnlySpan<byte> data, int offset, int length)
    {
        // Written as offset > Length - length rather than offset + length > Length, so a large
        // offset cannot overflow and wrap negative. A zero length at the very end passes.
        if (offset < 0 || length < 0 || offset > data.Length - length)
            ThrowTruncated(offset, length, data.Length);
    }

    /// <summary>
    /// The throw sits in its own helper so Check stays small. DoesNotReturn tells flow analysis
    /// that nothing follows the call.
    /// </summary>
    [DoesNotReturn]
    private static void ThrowTruncated(int offset, int length, int available) =>
        throw new InvalidDataException(
            $"The font is truncated or corrupt: {length} bytes at offset {offset} lie outside the {available} bytes available.");

    /// <summary>Checks <paramref name="count" /> entries of <paramref name="size" /> bytes fit from
    /// <paramref name="offset" />.</summary>
    /// <remarks>The check the OpenType layout tables make up-front: their counts are 16-bit and an
    /// entry can itself be large, so a corrupt font could otherwise drive a huge loop.</remarks>
    public static void CheckArray(ReadOnlySpan<byte> data, int offset, long count, int size)
    {
        // Both sides are computed in long, so a large count times a record size cannot overflow
        // int. A count of zero always passes.
        if (count < 0 || offset < 0 || count * size > (long)data.Length - offset)
            throw Corrupt(
                $"The font is truncated or corrupt: {count} records of {size} bytes at offset {offset} lie outside the {data.Length} bytes available.");
    }

    /// <summary>
    /// Returns the exception instead of throwing it, so callers write `throw Corrupt(...)` and the
    /// compiler sees the throw.
    /// </summary>
    public static InvalidDataException Corrupt(string message) => new(message);
}
