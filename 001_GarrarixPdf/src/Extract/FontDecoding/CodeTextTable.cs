using System.Buffers.Binary;

namespace Garrarix.Pdf.Extract.FontDecoding;

/// <summary>
/// A table from codes to the text they stand for, such as the Unicode values of one character
/// collection's CIDs.
/// </summary>
/// <remarks>
/// The data is "AZCT", the entry count (uint32), then per entry, in rising code order, the code
/// (uint32), the text's length in UTF-16 units (uint8) and those units; little-endian throughout.
/// </remarks>
internal sealed class CodeTextTable
{
    private static ReadOnlySpan<byte> Magic => "AZCT"u8;

    private readonly uint[] _codes;
    private readonly string[] _texts;

    private CodeTextTable(uint[] codes, string[] texts)
    {
        _codes = codes;
        _texts = texts;
    }

    /// <summary>The number of codes the table holds.</summary>
    public int Count => _codes.Length;

    /// <summary>Reads a table; <paramref name="what"/> names the data in the message of a failure.</summary>
    public static CodeTextTable Parse(ReadOnlySpan<byte> data, string what)
    {
        if (!data.StartsWith(Magic) || data.Length < 8)
            throw new InvalidDataException($"The {what} holds a table that is not a code table.");

        uint count = BinaryPrimitives.ReadUInt32LittleEndian(data[4..]);
        // Each entry takes at least five bytes, so a larger count cannot be right.
        if (count > (uint)(data.Length - 8) / 5)
            throw new InvalidDataException($"The {what} is truncated.");

        var codes = new uint[count];
        var texts = new string[count];
        int position = 8;
        for (int i = 0; i < codes.Length; i++)
        {
            if (data.Length - position < 5)
                throw new InvalidDataException($"The {what} is truncated.");
            codes[i] = BinaryPrimitives.ReadUInt32LittleEndian(data[position..]);
            int units = data[position + 4];
            position += 5;
            if (data.Length - position < units * 2 || i > 0 && codes[i] <= codes[i - 1])
                throw new InvalidDataException($"The {what} is truncated or out of order.");
            var text = new char[units];
            for (int k = 0; k < units; k++)
                text[k] = (char)BinaryPrimitives.ReadUInt16LittleEndian(data[(position + k * 2)..]);
            texts[i] = new string(text);
            position += units * 2;
        }

        return new CodeTextTable(codes, texts);
    }

    /// <summary>The text a code stands for, or null when the table does not hold it.</summary>
    public string? GetText(uint code)
    {
        int index = Array.BinarySearch(_codes, code);
        return index >= 0 ? _texts[index] : null;
    }
}
