namespace Garrarix.Pdf.Tools;

/// <summary>
/// Which sides of the sheet a printer prints (the IPP sides attribute).
/// </summary>
public enum PdfPrintSides
{
    /// <summary>
    /// One side.
    /// </summary>
    OneSided,

    /// <summary>
    /// Both sides, turned on the long edge.
    /// </summary>
    TwoSidedLongEdge,

    /// <summary>
    /// Both sides, turned on the short edge.
    /// </summary>
    TwoSidedShortEdge,
}
