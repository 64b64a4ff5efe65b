namespace Garrarix.Pdf.Document;

/// <summary>
/// The reading order of the text, which sets how pages are laid side by side (/Direction).
/// </summary>
public enum PdfReadingDirection
{
    /// <summary>
    /// Left to right (/L2R).
    /// </summary>
    LeftToRight,

    /// <summary>
    /// Right to left, as in Arabic or Hebrew, or vertical Chinese and Japanese (/R2L).
    /// </summary>
    RightToLeft,
}
