namespace Garrarix.Pdf.Document;

/// <summary>
/// The dimension in which a Split or Blinds transition runs (/Dm).
/// </summary>
public enum PdfTransitionDimension
{
    /// <summary>
    /// Horizontal (/H).
    /// </summary>
    Horizontal,

    /// <summary>
    /// Vertical (/V).
    /// </summary>
    Vertical,
}
