namespace Garrarix.Pdf.Barcodes;

/// <summary>The EAN-13 symbol, optionally with an EAN-2 or EAN-5 add-on.</summary>
internal static class Ean13
{
    /// <summary>Twelve digits, or thirteen with the check digit, and an optional add-on of two or five digits.</summary>
    public static LinearBarcode Of(string digits, string? addOn = null)
    {
        LinearBarcode main = Ean.Build(digits, 13);
        return EanAddOn.Attach("EAN-13", RetailSymbology.Ean13, main.Modules, main.Text, main.QuietZone, addOn);
    }
}
