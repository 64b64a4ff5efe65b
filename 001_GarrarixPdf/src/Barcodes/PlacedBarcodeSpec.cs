namespace Garrarix.Pdf.Barcodes;

/// <summary>What a verifier needs to know of a barcode as it was drawn, apart from where it landed.</summary>
/// <param name="Symbology">The standard the symbol follows, such as "QR Code" or "EAN-13".</param>
/// <param name="TwoDimensional">Whether the symbol is a matrix rather than a row of bars.</param>
/// <param name="ModuleWidth">The width of one module as drawn, in points.</param>
/// <param name="Height">The height of the bars, or of one matrix row, in points.</param>
/// <param name="QuietZone">The quiet zone on each side, in modules.</param>
internal sealed record PlacedBarcodeSpec(string Symbology, bool TwoDimensional, double ModuleWidth, double Height, int QuietZone)
{
    /// <summary>The data the symbol carries, when it is known.</summary>
    public string? Data { get; init; }

    /// <summary>The caption drawn with the symbol, if any.</summary>
    public string? Caption { get; init; }

    /// <summary>The size limits the symbol was drawn within, if any.</summary>
    public BarcodeDimensions? Dimensions { get; init; }

    /// <summary>The printer resolution the modules were snapped to, in dots per inch, if any.</summary>
    public int? Resolution { get; init; }

    /// <summary>The modules of a matrix symbol, for a verifier to decode.</summary>
    public ModuleMatrix? Modules { get; init; }

    /// <summary>Whether the symbol is a QR Code.</summary>
    public bool Qr { get; init; }

    /// <summary>Whether the symbol is a Data Matrix.</summary>
    public bool DataMatrix { get; init; }
}
