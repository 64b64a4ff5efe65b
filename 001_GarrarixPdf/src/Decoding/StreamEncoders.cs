/*
 * Encodes byte spans into the forms the decoding filters read back: ASCII hex, ASCII base-85,
 * run-length and LZW. Each encoder returns a new array that ends with the format's end-of-data
 * marker. LZW codes are packed most significant bit first by BitWriter, and its ToArray pads the
 * last partial byte with zero bits.
 */
using System.Buffers;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Decoding;

/// <summary>Encoders for writing streams, the mirror of the decoding filters.</summary>
internal static class StreamEncoders
{
    private static ReadOnlySpan<byte> HexDigits => "0123456789ABCDEF"u8;

    public static byte[] AsciiHex(ReadOnlySpan<byte> data)
    {
        // Two uppercase digits per byte plus the '>' end marker, so empty input gives just ">".
        var result = new byte[data.Length * 2 + 1];
        for (var i = 0; i < data.Length; i++)
        {
            result[2 * i] = HexDigits[data[i] >> 4];
            result[2 * i + 1] = HexDigits[data[i] & 0xF];
        }
        result[^1] = (byte)'>';
        return result;
    }

    public static byte[] Ascii85(ReadOnlySpan<byte> data)
    {
        // The capacity is an estimate of five digits per four bytes plus room for a partial group
        // and the marker; the writer grows past it if needed.
        var output = new ArrayBufferWriter<byte>(data.Length * 5 / 4 + 8);
        Span<byte> digits = stackalloc byte[5];
        var index = 0;
        for (; index + 4 <= data.Length; index += 4)
        {
            var tuple = (uint)data[index] << 24 | (uint)data[index + 1] << 16
                | (uint)data[index + 2] << 8 | data[index + 3];
            // An all-zero full group is written as 'z', the short form the decoder accepts only at
            // the start of a group.
            if (tuple == 0)
            {
                output.Write("z"u8);
            }
            else
            {
                ToDigits(tuple, digits);
                output.Write(digits);
            }
        }
        var rest = data.Length - index;
        // A partial group of rest bytes is padded with zeros to four and written as rest + 1
        // digits, and the decoder pads those back with 'u'. Example: one byte left gives two
        // digits.
        if (rest > 0)
        {
            var tuple = 0u;
            for (var i = 0; i < 4; i++)
            {
                tuple = tuple << 8 | (i < rest ? data[index + i] : (byte)0);
            }
            ToDigits(tuple, digits);
            output.Write(digits[..(rest + 1)]);
        }
        // Only the "~>" end marker is written, with no "<~" intro; the decoder treats the intro as
        // optional.
        output.Write("~>"u8);
        return output.WrittenSpan.ToArray();
    }

    public static byte[] RunLength(ReadOnlySpan<byte> data)
    {
        var output = new ArrayBufferWriter<byte>(data.Length + data.Length / 128 + 2);
        var i = 0;
        while (i < data.Length)
        {
            var run = 1;
            // Counts equal bytes from i, up to the 128 that one run can hold.
            while (i + run < data.Length && run < 128 && data[i + run] == data[i])
            {
                run++;
            }
            if (run >= 2)
            {
                // Runs of 2 to 128 equal bytes are written as 257 - run, which is 255 down to 129,
                // followed by the byte.
                output.Write([(byte)(257 - run), data[i]]);
                i += run;
                continue;
            }
            var start = i;
            var length = 0;
            // A literal run grows until it holds 128 bytes or the next two bytes are equal, so
            // such a pair starts a repeat run instead. Example: "ABCC" becomes literal "AB"
            // (length byte 1), then 255 and 'C'.
            do
            {
                i++;
                length++;
            }
            while (i < data.Length && length < 128 && (i + 1 >= data.Length || data[i + 1] != data[i]));
            output.Write([(byte)(length - 1)]);
            output.Write(data.Slice(start, length));
        }
        output.Write([(byte)128]);
        return output.WrittenSpan.ToArray();
    }

    public static byte[] Lzw(ReadOnlySpan<byte> data, int earlyChange = 1)
    {
        var writer = new BitWriter();
        // Maps (prefix code << 8) | next byte to its table code. Codes 256 and 257 are the clear
        // and end markers, so new entries start at 258.
        var codes = new Dictionary<int, int>();
        var width = 9;
        var next = 258;
        writer.Write(256, width);
        var prefix = -1;
        var wrote = false;
        foreach (var b in data)
        {
            if (prefix < 0)
            {
                prefix = b;
                continue;
            }
            if (codes.TryGetValue((prefix << 8) | b, out var existing))
            {
                prefix = existing;
                continue;
            }
            writer.Write(prefix, width);
            wrote = true;
            codes[(prefix << 8) | b] = next++;
            // With earlyChange 1 the width grows one code early. Example: with 1, assigning code
            // 511 makes the next write 10 bits wide; with 0, that happens only once 512 is
            // assigned.
            if (next - 1 + earlyChange >= (1 << width) && width < 12)
            {
                width++;
            }
            // Once code 4092 is assigned, a clear code is written at the current width and the
            // table restarts at 9 bits, keeping every code within 12 bits.
            if (next >= 4093)
            {
                writer.Write(256, width);
                codes.Clear();
                next = 258;
                width = 9;
                wrote = false;
            }
            prefix = b;
        }
        if (prefix >= 0)
        {
            writer.Write(prefix, width);
            // The decoder adds a table entry for each code after the first one since a clear, so
            // after this final code its width may step up, and the end code is written at that
            // width. wrote is false when the final code is the first since a clear.
            if (wrote && next + earlyChange >= (1 << width) && width < 12)
            {
                width++;
            }
        }
        writer.Write(257, width);
        return writer.ToArray();
    }

    private static void ToDigits(uint value, Span<byte> digits)
    {
        // Writes five base-85 digits, most significant first, each offset from '!'.
        for (var i = 4; i >= 0; i--)
        {
            digits[i] = (byte)('!' + value % 85);
            value /= 85;
        }
    }
}

/// <summary>MSB-first bit packing for LZW codes.</summary>
internal sealed class BitWriter
{
    private readonly ArrayBufferWriter<byte> _output = new();
    private uint _bits;
    private int _count;

    /// <summary>Bits written so far, including any uncommitted partial byte.</summary>
    public long BitPosition { get; private set; }

    public void Write(int code, int width)
    {
        // & binds tighter than |, so only the code is masked to width. Stale bits shifted above
        // the pending ones are dropped later by the byte cast. With at most 7 bits pending, LZW
        // widths up to 12 fit easily in 32 bits.
        _bits = (_bits << width) | (uint)code & ((1u << width) - 1);
        _count += width;
        BitPosition += width;
        while (_count >= 8)
        {
            _count -= 8;
            _output.Write([(byte)(_bits >> _count)]);
        }
    }

    /// <summary>
    /// Pads with zero bits to the next byte boundary, which also advances BitPosition.
    /// </summary>
    public void Align()
    {
        if (_count > 0)
        {
            Write(0, 8 - _count);
        }
    }

    public byte[] ToArray()
    {
        Align();
        return _output.WrittenSpan.ToArray();
    }
}
