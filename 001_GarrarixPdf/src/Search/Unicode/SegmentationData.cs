/*
 * Loads a two-stage lookup table from an embedded resource once, in the static constructor, and
 * answers code point lookups from it. Each entry packs both properties: the low five bits hold the
 * word break value and the next four bits the sentence break value. A lookup picks a block number
 * from Stage1 by the high bits of the code point, then an entry in that block of Stage2 by the low
 * bits.
 */
using System.Buffers.Binary;

namespace Garrarix.Pdf.Search.Unicode;

// The word and sentence break property of a code point, read from a two-stage
// table embedded as a resource. A value outside the Unicode range reads as
// "Other".
internal static class SegmentationData
{
    private const int WordMask = 0b1_1111;
    private const int SentenceShift = 5;
    private const int SentenceMask = 0b1111;

    private static readonly ushort[] Stage1;
    private static readonly ushort[] Stage2;
    private static readonly int Shift;
    private static readonly int BlockMask;

    static SegmentationData()
    {
        using Stream stream = typeof(SegmentationData).Assembly
            .GetManifestResourceStream("Garrarix.Pdf.Search.Segmentation.bin")
            ?? throw new InvalidOperationException("The word and sentence break table is missing from Garrarix.Pdf.Search.");

        byte[] data = new byte[stream.Length];
        stream.ReadExactly(data);
        ReadOnlySpan<byte> bytes = data;

        // Header layout, little endian: a four-byte tag, a 16-bit shift at offset 4, the Stage1
        // length at 6, the Stage2 block count at 10, then the tables from offset 14.
        if (!bytes[..4].SequenceEqual("AWZS"u8))
        {
            throw new InvalidOperationException("The word and sentence break table of Garrarix.Pdf.Search is damaged.");
        }

        Shift = BinaryPrimitives.ReadUInt16LittleEndian(bytes[4..]);
        int stage1Length = BinaryPrimitives.ReadInt32LittleEndian(bytes[6..]);
        int stage2Blocks = BinaryPrimitives.ReadInt32LittleEndian(bytes[10..]);
        int blockSize = 1 << Shift;
        BlockMask = blockSize - 1;

        Stage1 = Read(bytes.Slice(14, stage1Length * 2));
        // Stage2 follows Stage1 directly and holds stage2Blocks blocks of blockSize two-byte
        // entries.
        Stage2 = Read(bytes.Slice(14 + stage1Length * 2, stage2Blocks * blockSize * 2));
    }

    // The word break property of a code point.
    public static WordBreak Word(int codePoint)
    {
        return (WordBreak)(Get(codePoint) & WordMask);
    }

    // The sentence break property of a code point.
    public static SentenceBreak Sentence(int codePoint)
    {
        return (SentenceBreak)((Get(codePoint) >> SentenceShift) & SentenceMask);
    }

    private static int Get(int codePoint)
    {
        // The unsigned cast sends negative values to this branch as well.
        if ((uint)codePoint > 0x10FFFF)
        {
            return 0;
        }
        // With a Shift of 7, code point 0x1F600 reads Stage1[0x3EC] and takes entry 0 of that
        // block.
        return Stage2[(Stage1[codePoint >> Shift] << Shift) | (codePoint & BlockMask)];
    }

    private static ushort[] Read(ReadOnlySpan<byte> bytes)
    {
        ushort[] values = new ushort[bytes.Length / 2];
        for (int i = 0; i < values.Length; i++)
        {
            values[i] = BinaryPrimitives.ReadUInt16LittleEndian(bytes[(i * 2)..]);
        }
        return values;
    }
}
