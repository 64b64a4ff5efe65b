namespace Garrarix.Pdf.EInvoice;

// The helpers of the RO_CIUS checks in EInvoiceRules.cs.
internal static partial class RomaniaRules
{
    /// <summary>the YYYY-MM-DD shape the BR-RO-DT rules read: eight digits split 4+2+2 by dashes, read literally</summary>
    internal static bool IsPlainDate(string value) =>
        value.Length == 10
        && value[4] == '-' && value[7] == '-'
        && value.AsSpan(0, 4).IndexOfAnyExceptInRange('0', '9') < 0
        && value.AsSpan(5, 2).IndexOfAnyExceptInRange('0', '9') < 0
        && value.AsSpan(8, 2).IndexOfAnyExceptInRange('0', '9') < 0
        // The shape alone is not enough: month 13 or day 32 fails the parse.
        && DateOnly.TryParseExact(value, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out _);

    /// <summary>the count of digits after a written decimal point, with or without a sign, as an instance writes it</summary>
    private static int WrittenDecimals(string value)
    {
        var trimmed = value.AsSpan().Trim();
        var dot = trimmed.IndexOf('.');
        return dot < 0 ? 0 : trimmed.Length - dot - 1;
    }

    /// <summary>
    /// Dividing by 1 written with 28 zeros drops trailing zeros, so 2.50m gives scale 1 and 2.505m
    /// scale 3. The scale sits in bits 16 to 23 of the flags word.
    /// </summary>
    private static int Scale(decimal value) => (decimal.GetBits(value / 1.0000000000000000000000000000m)[3] >> 16) & 0xFF;

    private static bool IsRon(string currency) => string.Equals(Normalize(currency), "RON", StringComparison.Ordinal);

    private static bool Blank(string? value) => string.IsNullOrWhiteSpace(value);

    /// <summary>
    /// Only space, tab, CR and LF split. Null gives "", and "  a \t b " gives "a b".
    /// </summary>
    internal static string Normalize(string? value) =>
        value is null ? string.Empty : string.Join(' ', value.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
}
