using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Garrarix.Pdf.Barcodes;

/// <summary>Code 39, the linear barcode of digits, capital letters, space and - . $ / + %, with
/// an optional full ASCII mode and modulo-43 check character.</summary>
/// <remarks>Each character is nine elements, bars and spaces in turn with a bar first, three of
/// them wide. A narrow space separates the characters.</remarks>
internal static class Code39
{
    /// <summary>The forty-three Code 39 characters, in value order, which character checksums
    /// are taken over.</summary>
    internal const string Alphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ-. $/+%";

    /// <summary>The most characters a Code 39 text may have, after the full ASCII shifts.</summary>
    private const int MaxLength = 80;

    // The nine elements of each character, from the most significant bit, a bar first and a set
    // bit wide; the last is the asterisk, the start and stop character.
    private static readonly int[] Patterns =
    [
        0b000110100, 0b100100001, 0b001100001, 0b101100000, 0b000110001, 0b100110000, 0b001110000, 0b000100101,
        0b100100100, 0b001100100, 0b100001001, 0b001001001, 0b101001000, 0b000011001, 0b100011000, 0b001011000,
        0b000001101, 0b100001100, 0b001001100, 0b000011100, 0b100000011, 0b001000011, 0b101000010, 0b000010011,
        0b100010010, 0b001010010, 0b000000111, 0b100000110, 0b001000110, 0b000010110, 0b110000001, 0b011000001,
        0b111000000, 0b010010001, 0b110010000, 0b011010000, 0b010000101, 0b110000100, 0b011000100, 0b010101000,
        0b010100010, 0b010001010, 0b000101010, 0b010010100,
    ];

    /// <summary>
    /// Start and stop asterisks enclose the text. The length limit is checked before the check
    /// character is added.
    /// </summary>
    public static LinearBarcode Of(string text, bool fullAscii = false, bool checkCharacter = false,
        int wideToNarrow = 3, bool showAsterisks = false)
    {
        ArgumentNullException.ThrowIfNull(text);
        Linear.CheckRatio(wideToNarrow);
        // Full ASCII is expanded before the length check, so the limit counts shift pairs: "ab"
        // becomes "+A+B", four characters.
        var encoded = fullAscii ? FullAscii(text) : text;
        if (encoded.Length is > MaxLength or 0)
        {
            throw new ArgumentException(
                $"Code 39 text is 1 to {MaxLength} characters long, after the full ASCII shifts.", nameof(text));
        }

        var values = new List<int>(encoded.Length + 1);
        foreach (var c in encoded)
        {
            // A character's index in Alphabet is its value, used both for its pattern and for the
            // checksum.
            var index = Alphabet.IndexOf(c);
            if (index < 0)
            {
                throw new ArgumentException(fullAscii
                    ? $"Code 39 encodes ASCII only; '{c}' (U+{(int)c:X4}) is outside it."
                    : $"Code 39 encodes digits, capital letters, space and - . $ / + %; '{c}' is not one of them. " +
                      "Use fullAscii: true for other ASCII characters.", nameof(text));
            }

            values.Add(index);
        }

        // The text shown is what the caller gave, not the shift pairs.
        var human = fullAscii ? text : encoded;
        if (checkCharacter)
        {
            // Start and stop are not counted. For "+A123B0" the sum 68 gives 25, which is 'P'.
            var check = values.Sum() % 43;
            values.Add(check);
            human += Alphabet[check];
        }

        // Interdigit spaces are narrow.
        var modules = new List<bool>((values.Count + 2) * 16);
        // With ratio 3 a character is six narrow and three three-module elements, 15 modules, plus
        // one gap: 16 per character, start and stop included.
        Append(modules, Patterns[^1], wideToNarrow);
        foreach (var value in values)
        {
            // Each character and the stop get one narrow space before them, and nothing follows
            // the stop.
            modules.Add(false);
            Append(modules, Patterns[value], wideToNarrow);
        }

        modules.Add(false);
        Append(modules, Patterns[^1], wideToNarrow);
        // Control characters, which full ASCII mode can encode, are shown as spaces.
        var shown = string.Concat(human.Select(c => char.IsControl(c) ? ' ' : c));
        return new(
            "Code 39",
            modules.ToArray(),
            showAsterisks ? $"*{shown}*" : shown,
            10);
    }

    /// <summary>The modulo 43 check character of Code 39 text, the start and stop characters not
    /// counted.</summary>
    public static char CheckCharacter(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var sum = 0;
        foreach (var c in text)
        {
            // Characters outside the 43 throw, which Hibc.IsValid relies on to reject such
            // strings. Empty text sums to 0 and gives '0'.
            var index = Alphabet.IndexOf(c);
            if (index < 0)
            {
                throw new ArgumentException($"'{c}' is not a Code 39 character.", nameof(text));
            }

            sum += index;
        }

        return Alphabet[sum % 43];
    }

    /// <summary>The ASCII of text in Code 39's full ASCII mode: digits, capital letters, space,
    /// '-' and '.' stay as they are, and every other character becomes a shift symbol and a
    /// letter.</summary>
    internal static string FullAscii(string text)
    {
        var shifted = new StringBuilder(text.Length * 2);
        foreach (var c in text)
        {
            // Every ASCII character has a shifted form, so only characters above 127 are refused.
            if (c > 127)
            {
                throw new ArgumentException($"Code 39 encodes ASCII only; '{c}' (U+{(int)c:X4}) is outside it.",
                    nameof(text));
            }

            shifted.Append(Shifted(c, '$', '%', '/', '+'));
        }

        return shifted.ToString();
    }

    internal static string Shifted(char c, char dollar, char percent, char slash, char plus) => c switch
    {
        '\0' => $"{percent}U",
        <= '\u001a' => $"{dollar}{(char)('A' + c - 1)}",
        < ' ' => $"{percent}{(char)('A' + c - 27)}",
        ' ' or '-' or '.' or (>= '0' and <= '9') or (>= 'A' and <= 'Z') => c.ToString(),
        <= ',' => $"{slash}{(char)('A' + c - 33)}",
        '/' => $"{slash}O",
        ':' => $"{slash}Z",
        <= '?' => $"{percent}{(char)('F' + c - 59)}",
        '@' => $"{percent}V",
        <= '_' => $"{percent}{(char)('K' + c - 91)}",
        '`' => $"{percent}W",
        <= 'z' => $"{plus}{(char)(c - 97 + 'A')}",
        _ => $"{percent}{(char)('P' + c - 123)}",
    };

    // Appends the nine elements of a pattern, bars and spaces in turn, a set bit wide.
    internal static void Append(List<bool> modules, int pattern, int wide)
    {
        for (var i = 0; i < 9; i++)
        {
            // Bit 8 - i is element i, so the most significant bit is the first bar. Even elements
            // are bars and odd ones spaces.
            var length = (pattern & 1 << (8 - i)) != 0 ? wide : 1;
            for (var n = 0; n < length; n++)
            {
                modules.Add(i % 2 == 0);
            }
        }
    }
}
