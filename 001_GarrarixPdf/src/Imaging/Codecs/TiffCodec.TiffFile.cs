using System.Buffers.Binary;
using Garrarix.Pdf;

namespace Garrarix.Pdf.Imaging.Codecs;

partial class TiffCodec
{
    /// <summary>Reads a TIFF file's header, directories and numbers in the file's byte order.</summary>
    private sealed class TiffFile
    {
        private readonly ReadOnlyMemory<byte> _data;

        public TiffFile(ReadOnlyMemory<byte> data)
        {
            _data = data;
            var data1 = data.Span;
            // A classic header takes 8 bytes: byte order, version and the first directory offset.
            if (data1.Length < 8)
                throw new InvalidDataException("The data is too short to be a TIFF file.");
            // Anything other than "I" reads as big-endian; CanDecode has already screened the
            // first bytes.
            LittleEndian = data1[0] == (byte)'I';
            ushort version = UInt16(2);
            if (version == 42)
            {
                Big = false;
                // Classic TIFF: a 32-bit offset at byte 4.
                FirstIfd = UInt32(4);
            }
            else if (version == 43 && data1.Length >= 16 && UInt16(4) == 8)
            {
                Big = true;
                // BigTIFF keeps the offset size, 8, at byte 4 and the 64-bit offset at byte 8; the
                // offset is clamped to long.
                FirstIfd = (long)Math.Min((ulong)long.MaxValue, UInt64(8));
            }
            else
                throw new InvalidDataException("The data is not a TIFF file.");
        }

        /// <summary>Whether the file is little-endian ("II").</summary>
        public bool LittleEndian { get; }

        /// <summary>Whether the file is a BigTIFF.</summary>
        public bool Big { get; }

        /// <summary>Offset of the first image file directory; 0 marks the end of the chain.</summary>
        public long FirstIfd { get; }

        /// <summary>Bytes an entry's value can hold inline: the classic four, or the eight of BigTIFF.</summary>
        public int InlineBytes => Big ? 8 : 4;

        /// <summary>Reads the directory at <paramref name="offset"/>, yielding it and its successor.</summary>
        public (Ifd Directory, long Next) ReadIfd(long offset)
        {
            // A classic count is 16 bits; a BigTIFF count is capped at 65536 entries.
            long count = Big ? (long)Math.Min(65536UL, UInt64(offset)) : UInt16(offset);
            int size = Big ? 20 : 12;
            var entries = new Dictionary<int, (int, long, long, int)>();
            long position = offset + (Big ? 8 : 2);
            for (int i = 0; i < count; i++)
            {
                long e = position + i * size;
                int tag = UInt16(e), type = UInt16(e + 2);
                long n = Big ? (long)Math.Min((ulong)long.MaxValue, UInt64(e + 4)) : UInt32(e + 4);
                long v = e + (Big ? 12 : 8);
                // TryAdd keeps the first entry of a repeated tag; the field's own position is kept
                // for inline values.
                entries.TryAdd(tag, (type, n, Big ? (long)Math.Min((ulong)long.MaxValue, UInt64(v)) : UInt32(v), (int)v));
            }
            // The next-directory offset follows the last entry.
            long next = position + count * size;
            return (new Ifd(this, entries), Big ? (long)Math.Min((ulong)long.MaxValue, UInt64(next)) : UInt32(next));
        }

        public byte Byte(long position) => Check(position, 1)[0];
        public ushort UInt16(long position) => LittleEndian ? BinaryPrimitives.ReadUInt16LittleEndian(Check(position, 2)) : BinaryPrimitives.ReadUInt16BigEndian(Check(position, 2));
        public uint UInt32(long position) => LittleEndian ? BinaryPrimitives.ReadUInt32LittleEndian(Check(position, 4)) : BinaryPrimitives.ReadUInt32BigEndian(Check(position, 4));
        public ulong UInt64(long position) => LittleEndian ? BinaryPrimitives.ReadUInt64LittleEndian(Check(position, 8)) : BinaryPrimitives.ReadUInt64BigEndian(Check(position, 8));

        /// <summary>The bytes of a file location, cut at the end of the file.</summary>
        public ReadOnlyMemory<byte> Slice((long Offset, long Length) location)
        {
            if (location.Offset < 0 || location.Offset >= _data.Length)
                throw new InvalidDataException("A TIFF data offset points outside the file.");
            long available = _data.Length - location.Offset;
            // A negative length means "to the end of the file"; longer lengths are cut there.
            long length = location.Length < 0 ? available : Math.Min(location.Length, available);
            return _data.Slice((int)location.Offset, (int)length);
        }

        private ReadOnlySpan<byte> Check(long position, int length)
        {
            if (position < 0 || position + length > _data.Length)
                throw new InvalidDataException("The TIFF structure points outside the file.");
            return _data.Span.Slice((int)position, length);
        }
    }
}
