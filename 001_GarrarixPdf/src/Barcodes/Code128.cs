namespace Garrarix.Pdf.Barcodes;

/// <summary>
/// Code 128 (ISO/IEC 15417): the text in code sets A, B and C, switching where that gives the fewest
/// symbol characters, then the modulo 103 check character and the stop pattern.
/// </summary>
/// <remarks>
/// Each symbol character is eleven modules of three bars and three spaces; the stop is thirteen. The
/// quiet zone is ten modules on each side.
/// </remarks>
internal static class Code128
{
    private const int StartA = 103, StartB = 104, StartC = 105, Stop = 106, Fnc1 = 102;
    private const int CodeA = 101, CodeB = 100, CodeC = 99;
    private const int SetA = 0, SetB = 1, SetC = 2;

    /// <summary>The bar and space widths of each symbol character, bar first.</summary>
    private static readonly string[] Patterns =
    [
        "212222", "222122", "222221", "121223", "121322", "131222", "122213", "122312", "132212", "221213",
        "221312", "231212", "112232", "122132", "122231", "113222", "123122", "123221", "223211", "221132",
        "221231", "213212", "223112", "312131", "311222", "321122", "321221", "312212", "322112", "322211",
        "212123", "212321", "232121", "111323", "131123", "131321", "112313", "132113", "132311", "211313",
        "231113", "231311", "112133", "112331", "132131", "113123", "113321", "133121", "313121", "211331",
        "231131", "213113", "213311", "213131", "311123", "311321", "331121", "312113", "312311", "332111",
        "314111", "221411", "431111", "111224", "111422", "121124", "121421", "141122", "141221", "112214",
        "112412", "122114", "122411", "142112", "142211", "241211", "221114", "413111", "241112", "134111",
        "111242", "121142", "121241", "114212", "124112", "124211", "411212", "421112", "421211", "212141",
        "214121", "412121", "111143", "111341", "131141", "114113", "114311", "411113", "411311", "113141",
        "114131", "311141", "411131", "211412", "211214", "211232", "2331112",
    ];

    /// <summary>A plain Code 128 symbol of ASCII text.</summary>
    public static LinearBarcode Of(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (text.Length == 0) throw new ArgumentException("A Code 128 symbol needs at least one character.", nameof(text));
        // Control characters show as spaces in the printed text.
        return Build(Values(text, false), string.Concat(text.Select(c => char.IsControl(c) ? ' ' : c)), "Code 128");
    }

    /// <summary>
    /// The start character and the symbol characters of <paramref name="text"/>, without the check
    /// character and the stop. With <paramref name="gs1"/>, FNC1 follows the start character and each
    /// group separator in the text becomes FNC1.
    /// </summary>
    public static List<int> Values(string text, bool gs1) => Values(text, gs1, out _);

    /// <summary>As <see cref="Values(string, bool)"/>, also giving the count of symbol characters after the start character.</summary>
    public static List<int> Values(string text, bool gs1, out int body)
    {
        ArgumentNullException.ThrowIfNull(text);
        foreach (char c in text)
            if (c > 127)
                throw new ArgumentException($"Code 128 encodes ASCII only; '{c}' (U+{(int)c:X4}) is outside it.", nameof(text));

        int n = text.Length;
        // enc[i, s]: the fewest characters for text[i..] when at least one character at i is coded in set s.
        // best[i, s]: the fewest for text[i..] when the symbol is in set s at i, a switch included.
        var enc = new int[n + 1, 3];
        var best = new int[n + 1, 3];
        var next = new int[n + 1, 3];
        const int Infinite = int.MaxValue / 4;
        for (int s = 0; s < 3; s++) best[n, s] = 0;
        for (int i = n - 1; i >= 0; i--)
        {
            for (int s = 0; s < 3; s++)
            {
                int step = Step(text, i, s, gs1);
                enc[i, s] = step == 0 ? Infinite : 1 + best[i + step, s];
            }
            for (int s = 0; s < 3; s++)
            {
                best[i, s] = enc[i, s];
                next[i, s] = s;
                for (int t = 0; t < 3; t++)
                    if (t != s && 1 + enc[i, t] < best[i, s])
                    {
                        best[i, s] = 1 + enc[i, t];
                        next[i, s] = t;
                    }
            }
        }

        int set = SetB;
        if (n > 0)
        {
            set = enc[0, SetC] <= enc[0, SetB] && enc[0, SetC] <= enc[0, SetA] ? SetC : enc[0, SetB] <= enc[0, SetA] ? SetB : SetA;
        }
        var values = new List<int> { set switch { SetA => StartA, SetB => StartB, _ => StartC } };
        if (gs1) values.Add(Fnc1);
        for (int i = 0; i < n;)
        {
            int target = next[i, set];
            if (target != set)
            {
                values.Add(target switch { SetA => CodeA, SetB => CodeB, _ => CodeC });
                set = target;
            }
            char c = text[i];
            if (gs1 && c == '\u001D')
            {
                values.Add(Fnc1);
                i++;
            }
            else if (set == SetC)
            {
                values.Add((c - '0') * 10 + text[i + 1] - '0');
                i += 2;
            }
            else
            {
                values.Add(set == SetA ? (c < 32 ? c + 64 : c - 32) : c - 32);
                i++;
            }
        }
        body = values.Count - 1;
        return values;
    }

    /// <summary>How many characters set <paramref name="set"/> codes in one symbol character at <paramref name="i"/>; 0 when it cannot.</summary>
    private static int Step(string text, int i, int set, bool gs1)
    {
        char c = text[i];
        if (gs1 && c == '\u001D') return 1;
        return set switch
        {
            SetA => c < 96 ? 1 : 0,
            SetB => c is >= ' ' and < '\u007F' || c == '\u007F' ? 1 : 0,
            _ => i + 1 < text.Length && char.IsAsciiDigit(c) && char.IsAsciiDigit(text[i + 1]) ? 2 : 0,
        };
    }

    /// <summary>
    /// The symbol of the given characters, start character first: the check character added, then the stop.
    /// </summary>
    public static LinearBarcode Build(List<int> values, string text, string symbology, BarcodeDimensions? dimensions = null)
    {
        int sum = values[0];
        for (int i = 1; i < values.Count; i++) sum += i * values[i];
        var modules = new List<bool>((values.Count + 2) * 11 + 2);
        foreach (int value in values) LinearBarcode.AppendWidths(modules, Patterns[value]);
        LinearBarcode.AppendWidths(modules, Patterns[sum % 103]);
        LinearBarcode.AppendWidths(modules, Patterns[Stop]);
        return new LinearBarcode(symbology, modules.ToArray(), text, 10, 11) { Dimensions = dimensions };
    }
}
