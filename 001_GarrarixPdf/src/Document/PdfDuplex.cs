namespace Garrarix.Pdf.Document;

/// <summary>
/// The paper handling a print dialog offers first (/Duplex).
/// </summary>
public enum PdfDuplex
{
    /// <summary>
    /// Not set: the printer's default.
    /// </summary>
    Default,

    /// <summary>
    /// One side of the sheet.
    /// </summary>
    Simplex,

    /// <summary>
    /// Both sides, flipped on the short edge.
    /// </summary>
    DuplexFlipShortEdge,

    /// <summary>
    /// Both sides, flipped on the long edge.
    /// </summary>
    DuplexFlipLongEdge,
}
