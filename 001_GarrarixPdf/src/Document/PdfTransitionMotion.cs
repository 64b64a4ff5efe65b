namespace Garrarix.Pdf.Document;

/// <summary>
/// The direction of motion of a Split, Box or Fly transition (/M).
/// </summary>
public enum PdfTransitionMotion
{
    /// <summary>
    /// From the edges of the page inward (/I).
    /// </summary>
    Inward,

    /// <summary>
    /// From the centre of the page outward (/O).
    /// </summary>
    Outward,
}
