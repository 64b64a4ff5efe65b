namespace Garrarix.Pdf.Redaction;

/// <summary>
/// How text is replaced.
/// </summary>
public enum PdfReplaceStrategy
{
    /// <summary>In place where the font has the glyphs, else as an overlay.</summary>
    InPlaceThenOverlay = 0,

    /// <summary>In place, extending the font subset where it lacks glyphs.</summary>
    InPlaceThenExtendSubset = 1,

    /// <summary>Always as an overlay.</summary>
    Overlay = 2
}
