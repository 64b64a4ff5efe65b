namespace Garrarix.Pdf.Barcodes;

/// <summary>
/// The UPC-A symbol: eleven digits and the check digit, optionally followed by an
/// EAN-2 or EAN-5 add-on.
///
/// UPC-A is encoded as the EAN-13 symbol with a zero in front of it.
/// </summary>
internal static class UpcA
{
    /// <summary>
    /// The twelve digits - the eleven and the check digit - and, attached with nine extra
    /// spaces, an add-on.
    /// </summary>
    public static LinearBarcode Of(string digits, string? addOn = null)
    {
        ArgumentNullException.ThrowIfNull(digits);
        if (digits.Length is not 11 and not 12 || !digits.All(char.IsAsciiDigit))
            throw new ArgumentException("A UPC-A number is 11 digits (the check digit is added) or 12 digits.", nameof(digits));

        // Putting a zero in front gives the EAN-13 number whose bars are the UPC-A's: 03600029145
        // becomes 003600029145.
        var ean = Ean.Build("0" + digits, 13);
        var main = ean.Modules.ToArray();
        // The printed text leaves out the leading zero of the EAN-13 number.
        string text = ean.Text[1..];
        return EanAddOn.Attach("UPC-A", RetailSymbology.UpcA, main, text, QuietZone, addOn);
    }

    private const int QuietZone = 9;
}
