using System.Buffers.Binary;

namespace Garrarix.Pdf.Text.Unicode;

/// <summary>
/// A lookup over two-stage tables of 16-bit words: the first stage gives, for each block of code points, an index
/// of that block in the second, whose words are distinct blocks of the result.
/// </summary>
internal static class UnicodeData
{
    /// <summary>
    /// The packed word holds the line-break class in bits 0 to 5 and the bidi class in bits 6 to
    /// 10, with the flags in bits 11 to 15. A change here has to match the table resource.
    /// </summary>
    public const int LineBreakMask = 0b111111;
    public const int BidiShift = 6;
    public const int BidiMask = 0b11111;
    public const int EastAsianFlag = 1 << 11;
    public const int ExtendedPictographicFlag = 1 << 12;
    public const int InitialPunctuationFlag = 1 << 13;
    public const int FinalPunctuationFlag = 1 << 14;
    public const int UnassignedFlag = 1 << 15;

    private static readonly ushort[] Stage1;
    private static readonly ushort[] Stage2;
    private static readonly int Shift;
    private static readonly int BlockMask;

    static UnicodeData()
    {
        using var stream = typeof(UnicodeData).Assembly.GetManifestResourceStream("Garrarix.Pdf.Text.Unicode.bin")
            ?? throw new InvalidOperationException("The Unicode property table is missing from Garrarix.Pdf.Text.");
        var bytes = new byte[stream.Length];
        stream.ReadExactly(bytes);
        var span = bytes.AsSpan();
        // The first four bytes must match the expected marker, or the resource is rejected before
        // any length is read.
        if (!span[..4].SequenceEqual("AWZU"u8))
            throw new InvalidOperationException("The Unicode property table of Garrarix.Pdf.Text is damaged.");
        // The header is little-endian: the shift at byte 4, the stage-1 length at 6 and the block
        // count at 10. The tables begin at byte 14.
        Shift = BinaryPrimitives.ReadUInt16LittleEndian(span[4..]);
        var stage1Length = BinaryPrimitives.ReadInt32LittleEndian(span[6..]);
        var blocks = BinaryPrimitives.ReadInt32LittleEndian(span[10..]);
        // A shift of 7 gives blocks of 128 code points and a mask of 127.
        BlockMask = (1 << Shift) - 1;
        Stage1 = Read(span.Slice(14, stage1Length * 2));
        // Stage 2 follows stage 1 directly, as blocks of 1 << Shift words of two bytes each.
        Stage2 = Read(span.Slice(14 + stage1Length * 2, blocks * (1 << Shift) * 2));
    }

    /// <summary>The packed properties of the character, or those of the unassigned code point where it is none.</summary>
    public static int Get(int codePoint) => (uint)codePoint > 0x10FFFF ? UnassignedFlag | 30 : Stage2[(Stage1[codePoint >> Shift] << Shift) | (codePoint & BlockMask)];

    private static ushort[] Read(ReadOnlySpan<byte> bytes)
    {
        var words = new ushort[bytes.Length / 2];
        for (var i = 0; i < words.Length; i++) words[i] = BinaryPrimitives.ReadUInt16LittleEndian(bytes[(i * 2)..]);
        return words;
    }
}
