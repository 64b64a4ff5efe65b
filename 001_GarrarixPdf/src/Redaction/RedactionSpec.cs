namespace Garrarix.Pdf.Redaction;

using Garrarix.Pdf.Graphics;

/// <summary>
/// One redaction area resolved against its page.
/// </summary>
/// <param name="PageIndex">The 0-based page the area is applied on.</param>
/// <param name="Rectangle">The redaction rectangle.</param>
/// <param name="HasFill">Whether the rectangle has a fill.</param>
/// <param name="Fill">
/// The colour the rectangle is filled with, or <see langword="null"/> for
/// none.
/// </param>
/// <param name="OverlayText">
/// Text drawn over the rectangle, or <see langword="null"/> for none.
/// </param>
internal sealed record RedactionSpec(
    int PageIndex,
    PdfRectangle Rectangle,
    bool HasFill,
    PdfColor? Fill,
    string? OverlayText);
