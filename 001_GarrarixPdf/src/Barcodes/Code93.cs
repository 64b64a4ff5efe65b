namespace Garrarix.Pdf.Barcodes;

/// <summary>
/// Code 93: ASCII text, the characters outside its 43 as one of four shift characters and a letter, then
/// the two modulo 47 check characters C and K between the start and stop patterns.
/// </summary>
internal static class Code93
{
    private const string Alphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ-. $/+%";

    /// <summary>Stands for the four shift characters, values 43 to 46, in the shifted text.</summary>
    private const char Dollar = '\u0001', Percent = '\u0002', Slash = '\u0003', Plus = '\u0004';

    /// <summary>The bar and space widths of the 47 values and of the start and stop pattern, bar first.</summary>
    private static readonly string[] Patterns =
    [
        "131112", "111213", "111312", "111411", "121113", "121212", "121311", "111114", "131211", "141111",
        "211113", "211212", "211311", "221112", "221211", "231111", "112113", "112212", "112311", "122112",
        "132111", "111123", "111222", "111321", "121122", "131121", "212112", "212211", "211122", "211221",
        "221121", "222111", "112122", "112221", "122121", "123111", "121131", "311112", "311211", "321111",
        "112131", "113121", "211131", "121221", "312111", "311121", "122211", "111141",
    ];

    /// <summary>A Code 93 symbol of ASCII text.</summary>
    public static LinearBarcode Of(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (text.Length == 0) throw new ArgumentException("A Code 93 symbol needs at least one character.", nameof(text));
        var values = new List<int>();
        foreach (char c in text)
        {
            if (c > 127)
                throw new ArgumentException($"Code 93 encodes ASCII only; '{c}' (U+{(int)c:X4}) is outside it.", nameof(text));
            foreach (char s in Code39.Shifted(c, Dollar, Percent, Slash, Plus))
                values.Add(s switch { Dollar => 43, Percent => 44, Slash => 45, Plus => 46, _ => Alphabet.IndexOf(s) });
        }
        // C weighs the values 1 to 20 from the right, K 1 to 15 with C included.
        values.Add(Check(values, 20));
        values.Add(Check(values, 15));

        var modules = new List<bool>();
        LinearBarcode.AppendWidths(modules, Patterns[47]);
        foreach (int value in values) LinearBarcode.AppendWidths(modules, Patterns[value]);
        LinearBarcode.AppendWidths(modules, Patterns[47]);
        modules.Add(true);     // The termination bar.
        return new LinearBarcode("Code 93", modules.ToArray(), string.Concat(text.Select(c => char.IsControl(c) ? ' ' : c)), 10, 9);
    }

    private static int Check(List<int> values, int maxWeight)
    {
        int sum = 0;
        for (int i = values.Count - 1, weight = 1; i >= 0; i--, weight = weight % maxWeight + 1)
            sum += values[i] * weight;
        return sum % 47;
    }
}
