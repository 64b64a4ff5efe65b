namespace Garrarix.Pdf.Barcodes;

/// <summary>The EAN-8 symbol.</summary>
internal static class Ean8
{
    /// <summary>Seven digits, or eight with the check digit.</summary>
    public static LinearBarcode Of(string digits)
    {
        LinearBarcode main = Ean.Build(digits, 8);
        return EanAddOn.Attach("EAN-8", RetailSymbology.Ean8, main.Modules, main.Text, main.QuietZone, null);
    }
}
