namespace Garrarix.Pdf.Barcodes;

/// <summary>ISO/IEC 16390, Interleaved 2 of 5: pairs of digits, weighted wide or narrow.</summary>
/// <remarks>
/// The first digit of each pair is drawn in five bars, the second in the five spaces
/// between them; a wide element is 2 or 3 narrow modules. Four narrow elements open the
/// symbol and a wide bar, a narrow space and a narrow bar close it; the quiet zone is ten
/// narrow modules.
/// </remarks>
static class Interleaved2Of5
{
    /// <summary>The wide elements of each digit, from left to right.</summary>
    static readonly int[] Patterns = [6, 17, 9, 24, 5, 20, 12, 3, 18, 10];

    public static LinearBarcode Of(string digits, bool checkDigit = false, int wideToNarrow = 3, BearerBars bearers = BearerBars.None) =>
        Build("Interleaved 2 of 5", digits, checkDigit, wideToNarrow, bearers, quietZone: 10);

    /// <summary>Builds it, so another symbology on the same mapping, the ITF-14, can name itself.</summary>
    internal static LinearBarcode Build(string symbology, string digits, bool checkDigit, int wide, BearerBars bearers, int quietZone)
    {
        ArgumentNullException.ThrowIfNull(digits);
        Linear.CheckRatio(wide);
        // Enum.IsDefined refuses integers cast to BearerBars that name no member.
        if (Enum.IsDefined(bearers) == false)
            throw new ArgumentOutOfRangeException(nameof(bearers), bearers, "Unknown bearer bars.");
        if (digits.Length is 0 or > 80 || digits.All(char.IsAsciiDigit) == false)
            throw new ArgumentException("Interleaved 2 of 5 encodes 1 to 80 digits.", nameof(digits));
        var encoded = checkDigit
            ? digits + (char)('0' + Gs1Checks.CheckDigit(digits.AsSpan()))
            : digits;
        // Parity is checked after any check digit is appended. Five digits plus a check digit make
        // six and pass; five without one are refused.
        if (encoded.Length % 2 != 0)
        {
            throw new ArgumentException(
                checkDigit
                    ? "Interleaved 2 of 5 encodes pairs of digits; with the check digit, " + digits + " has an odd number. Add a leading 0."
                    : "Interleaved 2 of 5 encodes pairs of digits; " + digits + " has an odd number. Add a leading 0, or a check digit.",
                nameof(digits));
        }
        // This is only an initial capacity. Each digit adds five elements, and start and stop add
        // 4 + wide + 2 modules; the list grows if the estimate is short.
        var modules = new List<bool>(encoded.Length * (3 + 2 * wide) + 8 + wide);
        // The start is four narrow elements, bar, space, bar, space.
        Bars(modules, "1111", 1);                       // the start
        for (var i = 0; i < encoded.Length; i += 2)
        {
            // The first digit of the pair sets the bars and the second the spaces, drawn
            // alternately, so each pair fills ten elements.
            var bars = Patterns[encoded[i] - '0'];
            var spaces = Patterns[encoded[i + 1] - '0'];
            // Bit 4 is the leftmost element; a set bit draws it wide.
            for (var bit = 4; bit >= 0; bit--)
            {
                Add(modules, true, (bars & (1 << bit)) != 0 ? wide : 1);
                Add(modules, false, (spaces & (1 << bit)) != 0 ? wide : 1);
            }
        }
        Add(modules, true, wide);                       // the stop
        Add(modules, false, 1);
        Add(modules, true, 1);
        // The human-readable text holds the check digit, if one was added.
        return new LinearBarcode(symbology, modules.ToArray(), encoded, quietZone) { Bearers = bearers };
    }

    /// <summary>
    /// Only the length of the pattern counts: elements alternate from a bar, each of the given
    /// width.
    /// </summary>
    private static void Bars(List<bool> modules, string pattern, int width)
    {
        var bar = true;
        foreach (var check in pattern)
        {
            Add(modules, bar, width);
            bar = !bar;
        }
    }

    private static void Add(List<bool> modules, bool bar, int width)
    {
        for (var i = 0; i < width; i++)
            modules.Add(bar);
    }
}
