namespace Garrarix.Pdf.Barcodes;

/// <summary>
/// The UPC-E symbol: the UPC-A number compressed by suppressing zeros, the number
/// system 0 or 1, six data digits, the check digit.
///
/// Its six data digits expand back to the UPC-A number, the check digit is the UPC-A
/// check digit of that expansion, and the check digit picks the parity pattern of the
/// six data digits - inverted when the number system is 1.
/// </summary>
internal static class UpcE
{
    /// <summary>The parity pattern of the six data digits for number system 0, by check digit.</summary>
    private static readonly string[] Parity0 =
        { "EEEOOO", "EEOEOO", "EEOOEO", "EEOOOE", "EOEEOO", "EOOEEO", "EOOOEE", "EOEOEO", "EOEOOE", "EOOEOE" };

    private const string LeftGuard = "111";
    private const string RightGuard = "111111";
    private const int Digits = 6;
    private const int ModulesPerDigit = 7;
    private const int QuietZone = 9;

    /// <summary>
    /// The six data digits, or seven leading with the number system, eight with the check
    /// digit, and, attached with nine extra spaces, an add-on.
    /// </summary>
    public static LinearBarcode Of(string digits, string? addOn = null)
    {
        ArgumentNullException.ThrowIfNull(digits);
        if (digits.Length is < 6 or > 8 || !digits.All(char.IsAsciiDigit))
            throw new ArgumentException("A UPC-E number is 6 digits, 7 digits with the number system, or 8 digits with the check digit.", nameof(digits));
        // Six digits alone mean number system 0. With seven or eight digits, the first one is the
        // number system.
        char numberSystem = digits.Length == 6 ? '0' : digits[0];
        if (numberSystem is not ('0' or '1'))
            throw new ArgumentException("UPC-E has the number systems 0 and 1 only.", nameof(digits));
        // Drops the number system and any check digit: 01234565 gives the body 123456.
        string body = digits.Length == 6 ? digits : digits[1..7];
        string? problem = ZeroSuppressionProblem(body);
        if (problem is not null) throw new ArgumentException(problem, nameof(digits));
        // The check digit belongs to the expanded UPC-A number. Number system 0 and body 123455
        // give 01234500005.
        int check = Gs1Checks.CheckDigit(Expand(numberSystem, body));
        // An eight-digit input must carry the computed check digit; it is never corrected.
        if (digits.Length == 8 && digits[7] - '0' != check)
            throw new ArgumentException($"The check digit of {digits} should be {check}.", nameof(digits));

        // The check digit chooses the parity pattern. Parity0 has ten entries, one for each digit
        // 0 to 9.
        string parity = Parity0[check];
        // Capacity 51: three left guard modules, six right guard modules, and six digits of seven.
        var modules = new List<bool>(LeftGuard.Length + RightGuard.Length + Digits * ModulesPerDigit);
        LinearBarcode.AppendWidths(modules, LeftGuard);
        for (int i = 0; i < Digits; i++)
        {
            // == binds tighter than ^, so number system 1 flips every parity of the system 0
            // pattern.
            bool even = parity[i] == 'E' ^ numberSystem == '1';
            EanAddOn.AppendDigit(modules, body[i] - '0', even);
        }
        // The end guard starts with a space, so its six widths give space, bar, space, bar, space,
        // bar.
        EanAddOn.AppendSpaceFirst(modules, RightGuard);

        string text = $"{numberSystem}{body}{check}";
        return EanAddOn.Attach("UPC-E", RetailSymbology.UpcE, modules.ToArray(), text, QuietZone, addOn);
    }

    /// <summary>
    /// Why the six data digits are no valid zero suppression, or null when they are.
    /// </summary>
    internal static string? ZeroSuppressionProblem(string body) => body[5] switch
    {
        '3' when body[2] < '3' => $"A UPC-E body that ends in 3 needs a third digit of 3 to 9, not {body[2]}: {body} is no valid zero suppression.",
        '4' when body[3] == '0' => "A UPC-E body that ends in 4 needs a fourth digit other than 0: " + body + " is no valid zero suppression.",
        >= '5' when body[4] == '0' => "A UPC-E body that ends in 5 to 9 needs a fifth digit other than 0: " + body + " is no valid zero suppression.",
        _ => null,
    };

    /// <summary>
    /// The UPC-A number, without its check digit, that the six data digits stand for.
    /// </summary>
    /// <param name="numberSystem">The number system, 0 or 1.</param>
    /// <param name="body">The six data digits.</param>
    /// <returns>The number system and the ten UPC-A digits after it.</returns>
    internal static string Expand(char numberSystem, string body)
    {
        // Number system 0 and body 123453 give 01230000045. Every branch yields eleven digits.
        return body[5] switch
        {
            // The first two digits, the last digit, four zeros, then digits three to five.
            '0' or '1' or '2' => $"{numberSystem}{body[..2]}{body[5]}0000{body[2..5]}",
            // The first three digits, five zeros, then digits four and five.
            '3' => $"{numberSystem}{body[..3]}00000{body[3..5]}",
            // The first four digits, five zeros, then the fifth digit.
            '4' => $"{numberSystem}{body[..4]}00000{body[4]}",
            // The first five digits, four zeros, then the last digit.
            _ => $"{numberSystem}{body[..5]}0000{body[5]}",
        };
    }

}
