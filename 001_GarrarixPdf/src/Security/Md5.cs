/*
 * Computes MD5 incrementally. Append buffers input into a 64-byte block and runs Transform on each
 * full block. Finish pads the message, appends its bit length and reads the digest out of the
 * four-word state. An instance keeps state across calls, so Finish is meant to come last.
 */
using System.Buffers.Binary;

namespace Garrarix.Pdf.Security;

/// <summary>
/// MD5 (RFC 1321) in managed code, for targets whose platform has none: fed in pieces with
/// <see cref="Append"/> and closed with <see cref="Finish"/>.
/// </summary>
internal sealed class Md5
{
    /// <summary>
    /// Left-rotate amounts for the 64 steps, four per round repeated four times, one round per
    /// group of 16.
    /// </summary>
    private static readonly int[] Shifts =
    [
        7, 12, 17, 22, 7, 12, 17, 22, 7, 12, 17, 22, 7, 12, 17, 22,
        5, 9, 14, 20, 5, 9, 14, 20, 5, 9, 14, 20, 5, 9, 14, 20,
        4, 11, 16, 23, 4, 11, 16, 23, 4, 11, 16, 23, 4, 11, 16, 23,
        6, 10, 15, 21, 6, 10, 15, 21, 6, 10, 15, 21, 6, 10, 15, 21,
    ];

    private static readonly uint[] Constants = CreateConstants();

    private readonly uint[] _state = [0x67452301, 0xEFCDAB89, 0x98BADCFE, 0x10325476];
    private readonly byte[] _block = new byte[64];
    private int _blockLength;
    private long _length;

    private static uint[] CreateConstants()
    {
        var k = new uint[64];
        for (var i = 0; i < 64; i++)
            k[i] = (uint)(long)Math.Floor(Math.Abs(Math.Sin(i + 1)) * 4294967296.0);
        return k;
    }

    /// <summary>The digest of <paramref name="data"/>.</summary>
    public static byte[] HashData(ReadOnlySpan<byte> data)
    {
        var md5 = new Md5();
        md5.Append(data);
        return md5.Finish();
    }

    /// <summary>Adds <paramref name="data"/> to the message.</summary>
    public void Append(ReadOnlySpan<byte> data)
    {
        // The total byte count is kept for the length field Finish writes.
        _length += data.Length;
        while (!data.IsEmpty)
        {
            var take = Math.Min(64 - _blockLength, data.Length);
            data[..take].CopyTo(_block.AsSpan(_blockLength));
            _blockLength += take;
            data = data[take..];
            if (_blockLength == 64)
            {
                Transform(_block);
                _blockLength = 0;
            }
        }
    }

    /// <summary>Pads the message and returns its 16-byte digest.</summary>
    public byte[] Finish()
    {
        // The bit count is taken before padding is appended, because Append also adds the padding
        // to _length.
        var bits = _length * 8;
        Span<byte> padding = stackalloc byte[72];
        padding.Clear();
        padding[0] = 0x80;
        // Padding ends the data 8 bytes short of a block boundary. With 50 bytes buffered,
        // padLength is 6 and the 14 bytes close one block. With 60 buffered, padLength is 60 and
        // the 68 bytes close two blocks, which is why padding holds up to 72 bytes.
        var padLength = (_blockLength < 56 ? 56 : 120) - _blockLength;
        BinaryPrimitives.WriteInt64LittleEndian(padding[padLength..], bits);
        Append(padding[..(padLength + 8)]);
        var digest = new byte[16];
        for (var i = 0; i < 4; i++)
            BinaryPrimitives.WriteUInt32LittleEndian(digest.AsSpan(i * 4), _state[i]);
        return digest;
    }

    private void Transform(ReadOnlySpan<byte> block)
    {
        Span<uint> m = stackalloc uint[16];
        for (var i = 0; i < 16; i++)
            m[i] = BinaryPrimitives.ReadUInt32LittleEndian(block[(i * 4)..]);
        uint a = _state[0], b = _state[1], c = _state[2], d = _state[3];
        for (var i = 0; i < 64; i++)
        {
            uint f;
            int g;
            // i >> 4 picks the round. Each round has its own mixing function f and message-word
            // order g.
            switch (i >> 4)
            {
                case 0: f = (b & c) | (~b & d); g = i; break;
                case 1: f = (d & b) | (~d & c); g = (5 * i + 1) & 15; break;
                case 2: f = b ^ c ^ d; g = (3 * i + 5) & 15; break;
                default: f = c ^ (b | ~d); g = (7 * i) & 15; break;
            }
            var rotated = a + f + Constants[i] + m[g];
            a = d;
            d = c;
            c = b;
            // The sum is rotated left by the step's shift and added to b, while a, c and d shift
            // down one place.
            b += (rotated << Shifts[i]) | (rotated >> (32 - Shifts[i]));
        }
        _state[0] += a;
        _state[1] += b;
        _state[2] += c;
        _state[3] += d;
    }
}
