using System;
using System.Buffers.Binary;
using System.Collections.Generic;

namespace Garrarix.Pdf.Fonts.Subsetting;

/// <summary>Writes a sfnt file from its tables.</summary>
internal static class SfntWriter
{
    /// <summary>Writes a sfnt file from its tables, as the table directory requires them sorted by tag.</summary>
    /// <param name="version">0x00010000 for TrueType outlines, or 'OTTO' for CFF ones.</param>
    public static byte[] Write(uint version, SortedDictionary<uint, byte[]> tables)
    {
        int count = tables.Count;
        // A 12-byte header, then 16 bytes per table entry.
        int directoryEnd = 12 + 16 * count;

        // The size: every table starts on a 4-byte offset.
        int size = directoryEnd;
        foreach (byte[] table in tables.Values)
        {
            // Each length is rounded up to four: 54 becomes 56.
            size += (table.Length + 3) & ~3;
        }

        // The array starts zeroed, so the padding after each table is zero, as the checksums
        // assume.
        byte[] file = new byte[size];
        Span<byte> output = file;

        // The table directory's standard 12 bytes: the version, the number of tables, the search range (the largest power
        // of two not larger than the entry count, times 16), the entry selector (the log2 of that power of two) and the
        // range shift (the entry count times 16 less the search range).
        BinaryPrimitives.WriteUInt32BigEndian(output, version);
        BinaryPrimitives.WriteUInt16BigEndian(output[4..], (ushort)count);
        int searchRange = 1;
        int selector = 0;
        // For 9 tables: searchRange 8 (written as 128), selector 3, rangeShift 144 - 128 = 16.
        while (searchRange * 2 <= count)
        {
            searchRange *= 2;
            selector++;
        }
        BinaryPrimitives.WriteUInt16BigEndian(output[6..], (ushort)(searchRange * 16));
        BinaryPrimitives.WriteUInt16BigEndian(output[8..], (ushort)selector);
        BinaryPrimitives.WriteUInt16BigEndian(output[10..], (ushort)(count * 16 - searchRange * 16));

        // Each table at its place: the bytes, and its directory line after the twelve bytes: the tag, the sum of its
        // bytes, the offset and the length, each in four bytes.
        int place = directoryEnd;
        int headDirectoryEntry = 12;
        int headOffset = -1;
        // SortedDictionary yields ascending tags, the order the directory needs.
        foreach ((uint tag, byte[] table) in tables)
        {
            table.CopyTo(output[place..]);
            BinaryPrimitives.WriteUInt32BigEndian(output[headDirectoryEntry..], tag);
            // The sum covers the zero padding, which adds nothing; head's sum is taken while its
            // adjustment is still zero.
            BinaryPrimitives.WriteUInt32BigEndian(output[(headDirectoryEntry + 4)..], Checksum(output.Slice(place, (table.Length + 3) & ~3)));
            BinaryPrimitives.WriteUInt32BigEndian(output[(headDirectoryEntry + 8)..], (uint)place);
            BinaryPrimitives.WriteUInt32BigEndian(output[(headDirectoryEntry + 12)..], (uint)table.Length);
            if (tag == 0x6865_6164) // 'head'
            {
                headOffset = place;
            }

            place += (table.Length + 3) & ~3;
            headDirectoryEntry += 16;
        }

        // head's checksum adjustment: the constant 0xB1B0AFBA less the file's sum of all 32-bit words, with its own
        // adjustment zeroed while the file is summed.
        if (headOffset >= 0)
        {
            // The subtraction wraps modulo 2^32. It runs after every table checksum, so none of
            // them sees the adjustment.
            BinaryPrimitives.WriteUInt32BigEndian(output[(headOffset + 8)..], 0xB1B0_AFBA - Checksum(output));
        }

        return file;
    }

    /// <summary>The sum of the bytes as the sfnt format describes it: the 32-bit words added, the trailing bytes padded
    /// with zeros.</summary>
    public static uint Checksum(ReadOnlySpan<byte> data)
    {
        uint sum = 0;
        int i = 0;
        for (; i + 4 <= data.Length; i += 4)
        {
            sum += BinaryPrimitives.ReadUInt32BigEndian(data[i..]);
        }

        // Trailing bytes are the high bytes of a zero-filled word: one trailing 0xAB adds
        // 0xAB000000.
        if (i < data.Length)
        {
            Span<byte> padded = stackalloc byte[4];
            data[i..].CopyTo(padded);
            sum += BinaryPrimitives.ReadUInt32BigEndian(padded);
        }

        return sum;
    }
}
