namespace Garrarix.Pdf.Barcodes;

/// <summary>The data carriers an EU tobacco unique identifier may be printed in.</summary>
public enum TobaccoDataCarrier
{
    /// <summary>Data Matrix.</summary>
    DataMatrix,

    /// <summary>QR Code.</summary>
    QrCode,

    /// <summary>DotCode.</summary>
    DotCode,

    /// <summary>Code 128, at the aggregated level only.</summary>
    Code128,
}
