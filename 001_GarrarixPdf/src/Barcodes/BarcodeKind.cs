namespace Garrarix.Pdf.Barcodes;

/// <summary>The family of symbols a barcode belongs to.</summary>
public enum BarcodeKind
{
    /// <summary>A row of bars.</summary>
    Linear,

    /// <summary>Rows of bars stacked on each other.</summary>
    Stacked,

    /// <summary>A postal four-state code.</summary>
    FourState,

    /// <summary>A two-track Pharmacode.</summary>
    TwoTrack,

    /// <summary>QR Code.</summary>
    QrCode,

    /// <summary>Micro QR Code.</summary>
    MicroQrCode,

    /// <summary>Rectangular Micro QR Code (rMQR).</summary>
    RectangularMicroQrCode,

    /// <summary>Data Matrix.</summary>
    DataMatrix,

    /// <summary>Aztec Code.</summary>
    Aztec,

    /// <summary>PDF417.</summary>
    Pdf417,

    /// <summary>MicroPDF417.</summary>
    MicroPdf417,

    /// <summary>MaxiCode.</summary>
    MaxiCode,

    /// <summary>DotCode.</summary>
    DotCode,
}
