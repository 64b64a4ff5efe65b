namespace Garrarix.Pdf.Barcodes;

/// <summary>
/// The EAN-2 and EAN-5 add-on symbols that can follow a retail symbol's main bars, and
/// the digit patterns the retail encoders share.
/// </summary>
internal static class EanAddOn
{
    /// <summary>The spaces between a main symbol and its add-on.</summary>
    public const int Gap = 9;

    /// <summary>
    /// Ends a main symbol with <paramref name="addOn"/> - null for none, keeping the main
    /// symbol unchanged.
    /// </summary>
    internal static LinearBarcode Attach(string name, RetailSymbology kind, bool[] main, string text, int quietZone, string? addOn)
    {
        // With no add-on, the main array is handed on as it is and the quiet zone is left
        // unchanged.
        if (addOn is null) return new LinearBarcode(name, main, text, quietZone)
            { Retail = new RetailLayout(kind, text, main.Length, null) };
        var modules = new List<bool>(main);
        // The layout records main.Length as SymbolWidthBits, so a renderer can find where the gap
        // and the add-on begin.
        modules.AddRange(Enumerable.Repeat(false, Gap));
        modules.AddRange(Modules(addOn));
        // With an add-on the quiet zone is at least five modules.
        return new LinearBarcode($"{name} with EAN-{addOn.Length} add-on", modules.ToArray(), text + " " + addOn, Math.Max(quietZone, 5))
            { Retail = new RetailLayout(kind, text, main.Length, addOn) };
    }

    /// <summary>
    /// An add-on's bars and spaces - the guard, then the digits with a separator between
    /// each two - without a quiet zone.
    /// </summary>
    /// <param name="addOn">Two or five digits.</param>
    public static bool[] Modules(string addOn)
    {
        if (addOn.Length is not (2 or 5) || !addOn.All(char.IsAsciiDigit))
            throw new ArgumentException("An EAN add-on is 2 or 5 digits.", nameof(addOn));

        string parity;
        if (addOn.Length == 2)
        {
            // The two-digit value mod 4 picks the parity: 34 gives 2, so EO.
            int p = (((addOn[0] - '0') * 10 + addOn[1] - '0') % 4) switch
            {
                0 => 0b00,
                1 => 0b01,
                2 => 0b10,
                _ => 0b11,
            };
            parity = p switch { 0b00 => "OO", 0b01 => "OE", 0b10 => "EO", _ => "EE" };
        }
        else
        {
            // 52495 gives 3 × 14 + 9 × 11 = 141, so entry 1, EOEOO.
            int weighted = 3 * ((addOn[0] - '0') + (addOn[2] - '0') + (addOn[4] - '0'))   // first, third and fifth digits, weight 3
                         + 9 * ((addOn[1] - '0') + (addOn[3] - '0'));                     // second and fourth digits, weight 9
            parity = Five[weighted % 10];
        }

        var modules = new List<bool>();
        // An EAN-5 add-on is 4 guard modules, five digits of 7 and four separators of 2: 47
        // modules in all.
        LinearBarcode.AppendWidths(modules, "112");  // add-on guard
        for (int i = 0; i < addOn.Length; i++)
        {
            if (i > 0) AppendSpaceFirst(modules, "11");  // the 01 inter-character separator
            AppendDigit(modules, addOn[i] - '0', parity[i] == 'E');
        }
        return modules.ToArray();
    }

    /// <summary>Table L odd parity, or its mirror for even - the reverse of L codes is table G.</summary>
    public static void AppendDigit(List<bool> modules, int digit, bool even)
    {
        string pattern = LeftOdd[digit];
        AppendSpaceFirst(modules, even ? new string(pattern.Reverse().ToArray()) : pattern);
    }

    public static void AppendSpaceFirst(List<bool> modules, ReadOnlySpan<char> widths)
    {
        // Widths alternate starting with a space, and each character is a count of modules. So
        // 3211 gives three spaces, two bars, one space and one bar.
        bool bar = false;
        foreach (char w in widths)
        {
            for (int i = 0; i < w - '0'; i++) modules.Add(bar);
            bar = !bar;
        }
    }

    /// <summary>GTIN-13's left-hand odd-parity patterns.</summary>
    private static readonly string[] LeftOdd =
        { "3211", "2221", "2122", "1411", "1132", "1231", "1114", "1312", "1213", "3112" };

    /// <summary>EAN-5's parity pattern by weighted sum mod 10.</summary>
    private static readonly string[] Five =
        { "EEOOO", "EOEOO", "EOOEO", "EOOOE", "OEEOO", "OOEEO", "OOOEE", "OEOEO", "OEOOE", "OOEOE" };
}
