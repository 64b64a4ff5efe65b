namespace Garrarix.Pdf.Barcodes;

/// <summary>
/// The parts of a retail barcode symbol a renderer needs apart from its bars: which
/// symbology it is, the number printed with it and its add-on.
/// </summary>
/// <param name="Symbology">Which retail symbology the barcode is.</param>
/// <param name="Text">The number printed with the main symbol.</param>
/// <param name="SymbolWidthBits">The modules of the main symbol, the add-on left out.</param>
/// <param name="AddOnText">The add-on's digits, or null when there is none.</param>
public sealed record RetailLayout(RetailSymbology Symbology, string Text, int SymbolWidthBits, string? AddOnText);

/// <summary>Which of the retail symbologies a linear barcode is.</summary>
public enum RetailSymbology
{
    /// <summary>
    /// A UPC-A symbol reports UpcA, not Ean13, though its bars are an EAN-13 with a leading zero.
    /// The value tells the symbologies apart, not the bar patterns.
    /// </summary>
    Ean13,
    Ean8,
    UpcA,
    UpcE
}
