/*
 * Turns text into a Codabar bar pattern. It settles the start and stop characters, then maps each
 * character to its index in Alphabet and expands that index's seven-element pattern into narrow or
 * wide runs of modules. An optional check character can be added, and the shown text is the
 * contents plus that check character.
 */
using System.Diagnostics.CodeAnalysis;

namespace Garrarix.Pdf.Barcodes;

/// <summary>Building Codabar symbols (ISO/IEC 15438).</summary>
internal static class Codabar
{
    private const string Alphabet = "0123456789-$:/.+ABCD";

    /// <summary>
    /// Each entry pairs with the Alphabet character at the same index. Its seven bits, most
    /// significant first, mark which of the alternating bar and space elements are wide.
    /// </summary>
    private static readonly int[] Patterns =
    [
        0b0000011, 0b0000110, 0b0001001, 0b1100000, 0b0010010, 0b1000010, 0b0100001,
        0b0100100, 0b0110000, 0b1001000, 0b0001100, 0b0011000, 0b1000101, 0b1010001,
        0b1010100, 0b0010101, 0b0011010, 0b0101001, 0b0001011, 0b0001110,
    ];

    private const int MaxLength = 60;

    /// <summary>
    /// Builds a Codabar symbol. Text that begins and ends with one of A, B, C and D brings its own start and stop
    /// characters.
    /// </summary>
    public static LinearBarcode Of(
        string text, char start = 'A', char stop = 'B', bool checkCharacter = false, int wideToNarrow = 3)
    {
        ArgumentNullException.ThrowIfNull(text);
        Linear.CheckRatio(wideToNarrow);
        var contents = text;
        // Guards found at both ends override the start and stop arguments, so "A123B" keeps "123"
        // as the contents. Lower-case guards count here and are upper-cased below.
        if (text.Length >= 2 && IsGuard(char.ToUpperInvariant(text[0])) && IsGuard(char.ToUpperInvariant(text[^1])))
        {
            start = text[0];
            stop = text[^1];
            contents = text[1..^1];
        }
        start = char.ToUpperInvariant(start);
        stop = char.ToUpperInvariant(stop);
        if (!IsGuard(start) || !IsGuard(stop))
        {
            throw new ArgumentException(
                $"Codabar starts and stops with one of A, B, C and D; '{start}' and '{stop}' were given.", nameof(text));
        }
        if (contents.Length is > MaxLength or 0)
        {
            throw new ArgumentException($"Codabar text is 1 to {MaxLength} characters long, without the start and stop characters.", nameof(text));
        }

        var codes = new List<int>(contents.Length + 3) { Alphabet.IndexOf(start, StringComparison.Ordinal) };
        foreach (var symbol in contents)
        {
            var code = Alphabet.IndexOf(symbol, StringComparison.Ordinal);
            // Indexes 16 to 19 are A to D, which may appear only as the start and stop characters.
            if (code is < 0 or >= 16)
            {
                throw new ArgumentException(
                    $"Codabar encodes digits and - $ : / . +; '{symbol}' is not one of them.", nameof(text));
            }
            codes.Add(code);
        }
        var shown = contents;
        codes.Add(Alphabet.IndexOf(stop, StringComparison.Ordinal));
        if (checkCharacter)
        {
            // Modulo 16 of the sum of all the characters, start and stop included, placed before the stop character.
            var check = (16 - codes.Sum() % 16) % 16;
            // Inserting at Count - 1 places the check before the stop. For example, start A (16),
            // "1" (1) and stop B (17) sum to 34, and 34 % 16 is 2, so the check is 14, which is
            // '.'.
            codes.Insert(codes.Count - 1, check);
            shown += Alphabet[check];
        }

        var modules = new List<bool>(codes.Count * (8 + 3 * wideToNarrow));
        for (var c = 0; c < codes.Count; c++)
        {
            if (c > 0)
            {
                // A single narrow space separates adjacent characters.
                modules.Add(false);
            }
            var pattern = Patterns[codes[c]];
            for (var bar = 0; bar < 7; bar++)
            {
                // Element 0 reads bit 6. Even elements are dark bars and odd ones are spaces, so
                // for '0' (0b0000011) only the last space and bar are wide.
                var width = (pattern & (1 << 6 - bar)) != 0 ? wideToNarrow : 1;
                for (var unit = 0; unit < width; unit++)
                {
                    modules.Add(bar % 2 == 0);
                }
            }
        }
        return new LinearBarcode("Codabar", modules.ToArray(), shown, BarUnits: 10);
    }

    private static bool IsGuard(char c) => c is >= 'A' and <= 'D';
}
