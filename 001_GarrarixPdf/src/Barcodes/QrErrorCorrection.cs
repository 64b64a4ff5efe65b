namespace Garrarix.Pdf.Barcodes;

/// <summary>How much of a QR Code may be damaged and still read.</summary>
public enum QrErrorCorrection
{
    /// <summary>About 7% of the codewords can be restored.</summary>
    Low,

    /// <summary>About 15% of the codewords can be restored.</summary>
    Medium,

    /// <summary>About 25% of the codewords can be restored.</summary>
    Quartile,

    /// <summary>About 30% of the codewords can be restored.</summary>
    High,
}
