namespace Garrarix.Pdf.Barcodes;

/// <summary>The Pharmazentralnummer, Germany's pharmaceutical product number.</summary>
/// <remarks>
/// A PZN is seven digits followed by one check digit: the sum of the digits weighted 1 to
/// 7, left to right, modulo 11. A remainder of 10 gives no check digit; such numbers are
/// not given out. The symbol is Code 39 of "-" and the eight digits.
/// </remarks>
static class Pzn
{
    public static LinearBarcode Of(string digits)
    {
        ArgumentNullException.ThrowIfNull(digits);
        if (digits.Length is not (7 or 8) || digits.All(char.IsAsciiDigit) == false)
            throw new ArgumentException("A PZN is 7 digits (the check digit is added) or 8 digits.", nameof(digits));
        // The check digit always comes from the first seven digits; an eighth digit is only
        // compared against it, never trusted.
        var check = CheckDigit(digits.AsSpan(0, 7));
        if (check == 10)
            throw new ArgumentException(digits[..7] + " has no PZN check digit (the remainder is 10); such numbers are not given out.", nameof(digits));
        if (digits.Length == 8 && digits[7] - '0' != check)
            throw new ArgumentException($"The check digit of {digits} should be {check}.", nameof(digits));
        // The text always ends in the computed check digit, so "12345678" and "1234567" give the
        // same symbol when 8 is correct.
        var number = digits[..7] + (char)('0' + check);
        var code = Code39.Of("-" + number);
        return new LinearBarcode("PZN", code.Modules.ToArray(), "PZN - " + number, code.QuietZone);
    }

    /// <summary>The check digit of the seven leading ones.</summary>
    internal static int CheckDigit(ReadOnlySpan<char> digits)
    {
        var sum = 0;
        for (var i = 0; i < digits.Length; i++)
            sum += (digits[i] - '0') * (i + 1);
        return sum % 11;
    }
}
