namespace Garrarix.Pdf.Redaction;

using Garrarix.Pdf.Graphics;

/// <summary>
/// One requested redaction: a <see cref="Rectangle"/> on a 0-based
/// <see cref="PageIndex"/>, optionally labelled with replacement
/// <see cref="OverlayText"/>.
/// </summary>
/// <param name="PageIndex">The 0-based page index.</param>
/// <param name="Rectangle">
/// The region, in the page's user-space coordinates.
/// </param>
/// <param name="OverlayText">
/// Text drawn over the redaction area, or <see langword="null"/> for none.
/// </param>
public sealed record PdfRedactionArea(int PageIndex, PdfRectangle Rectangle, string? OverlayText = null);
