namespace Garrarix.Pdf.Barcodes;

/// <summary>ITF-14, the GTIN-14 of a shipping case: Interleaved 2 of 5 with bearer bars.</summary>
/// <remarks>
/// The thirteen leading digits and their GS1 check digit are drawn with wide elements of
/// three narrow modules and a quiet zone of ten narrow modules; the bearer bars frame the
/// symbol unless the caller chooses otherwise.
/// </remarks>
static class Itf14
{
    public static LinearBarcode Of(string gtin, BearerBars bearers = BearerBars.Frame)
    {
        ArgumentNullException.ThrowIfNull(gtin);
        if (gtin.Length is not (13 or 14) || gtin.All(char.IsAsciiDigit) == false)
            throw new ArgumentException("A GTIN-14 is 13 digits (the check digit is added) or 14 digits.", nameof(gtin));
        // The GS1 check digit always comes from the thirteen leading digits; a fourteenth is only
        // compared.
        var check = Gs1Checks.CheckDigit(gtin.AsSpan(0, 13));
        if (gtin.Length == 14 && gtin[13] - '0' != check)
            throw new ArgumentException($"The check digit of {gtin} should be {check}.", nameof(gtin));
        // checkDigit is false because the check digit is already appended. Another one would make
        // fifteen digits, an odd count that Build refuses.
        return Interleaved2Of5.Build("ITF-14", gtin[..13] + (char)('0' + check), checkDigit: false, wide: 3, bearers, quietZone: 10);
    }
}
