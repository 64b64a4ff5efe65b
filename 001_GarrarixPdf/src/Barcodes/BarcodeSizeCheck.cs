namespace Garrarix.Pdf.Barcodes;

/// <summary>What happens when a barcode would print below the size its dimensions table allows.</summary>
public enum BarcodeSizeCheck
{
    /// <summary>Nothing is checked.</summary>
    Ignore,

    /// <summary>A warning is recorded and the symbol is drawn.</summary>
    Warn,

    /// <summary>The symbol is refused.</summary>
    Error,
}
