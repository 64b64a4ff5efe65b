using System.Buffers.Binary;
using System.Numerics;

namespace Garrarix.Pdf.Security;

/// <summary>
/// MD5 (RFC 1321) in managed code, fed in pieces: for the platforms without the system's MD5, and for
/// the checksum of an attachment hashed while it is read.
/// </summary>
internal sealed class Md5
{
    /// <summary>The per-round shift amounts.</summary>
    private static readonly int[] Shifts =
    [
        7, 12, 17, 22, 7, 12, 17, 22, 7, 12, 17, 22, 7, 12, 17, 22,
        5, 9, 14, 20, 5, 9, 14, 20, 5, 9, 14, 20, 5, 9, 14, 20,
        4, 11, 16, 23, 4, 11, 16, 23, 4, 11, 16, 23, 4, 11, 16, 23,
        6, 10, 15, 21, 6, 10, 15, 21, 6, 10, 15, 21, 6, 10, 15, 21,
    ];

    /// <summary>The integer parts of 2^32 times the absolute sines of 1 to 64.</summary>
    private static readonly uint[] Sines = BuildSines();

    private readonly byte[] _block = new byte[64];
    private int _filled;
    private long _length;
    private uint _a = 0x67452301, _b = 0xefcdab89, _c = 0x98badcfe, _d = 0x10325476;
    private bool _finished;

    /// <summary>The 16-byte digest of <paramref name="data"/>.</summary>
    public static byte[] HashData(ReadOnlySpan<byte> data)
    {
        var md5 = new Md5();
        md5.Append(data);
        return md5.Finish();
    }

    /// <summary>Hashes the next piece of the data.</summary>
    public void Append(ReadOnlySpan<byte> data)
    {
        if (_finished) throw new InvalidOperationException("The digest is already finished.");
        _length += data.Length;
        while (data.Length > 0)
        {
            var take = Math.Min(64 - _filled, data.Length);
            data[..take].CopyTo(_block.AsSpan(_filled));
            _filled += take;
            data = data[take..];
            if (_filled == 64)
            {
                Transform(_block);
                _filled = 0;
            }
        }
    }

    /// <summary>Pads the data and returns the 16-byte digest; the instance takes no more data.</summary>
    public byte[] Finish()
    {
        if (_finished) throw new InvalidOperationException("The digest is already finished.");
        var bits = (ulong)_length * 8;
        Span<byte> padding = stackalloc byte[72];
        padding.Clear();
        padding[0] = 0x80;
        // The padding ends the data 8 bytes short of a block boundary, where the bit length goes.
        var count = (_filled < 56 ? 56 : 120) - _filled;
        Append(padding[..count]);
        BinaryPrimitives.WriteUInt64LittleEndian(padding, bits);
        Append(padding[..8]);
        _finished = true;
        var digest = new byte[16];
        BinaryPrimitives.WriteUInt32LittleEndian(digest, _a);
        BinaryPrimitives.WriteUInt32LittleEndian(digest.AsSpan(4), _b);
        BinaryPrimitives.WriteUInt32LittleEndian(digest.AsSpan(8), _c);
        BinaryPrimitives.WriteUInt32LittleEndian(digest.AsSpan(12), _d);
        return digest;
    }

    private void Transform(ReadOnlySpan<byte> block)
    {
        Span<uint> words = stackalloc uint[16];
        for (var i = 0; i < 16; i++)
            words[i] = BinaryPrimitives.ReadUInt32LittleEndian(block[(i * 4)..]);
        uint a = _a, b = _b, c = _c, d = _d;
        for (var i = 0; i < 64; i++)
        {
            uint f;
            int g;
            switch (i >> 4)
            {
                case 0: f = (b & c) | (~b & d); g = i; break;
                case 1: f = (d & b) | (~d & c); g = (5 * i + 1) & 15; break;
                case 2: f = b ^ c ^ d; g = (3 * i + 5) & 15; break;
                default: f = c ^ (b | ~d); g = (7 * i) & 15; break;
            }
            var next = d;
            d = c;
            c = b;
            b += BitOperations.RotateLeft(a + f + Sines[i] + words[g], Shifts[i]);
            a = next;
        }
        _a += a;
        _b += b;
        _c += c;
        _d += d;
    }

    private static uint[] BuildSines()
    {
        var sines = new uint[64];
        for (var i = 0; i < 64; i++)
            sines[i] = (uint)(long)Math.Floor(Math.Abs(Math.Sin(i + 1)) * 4294967296.0);
        return sines;
    }
}
