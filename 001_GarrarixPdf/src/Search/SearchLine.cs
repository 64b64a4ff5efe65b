using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Search;

/// <summary>
/// One typographical line of a page's text.
/// </summary>
/// <param name="Start">Offset of the line's first character in the text.</param>
/// <param name="End">One past the offset of its last character.</param>
/// <param name="Bounds">The line's extent on the page.</param>
/// <param name="FontSize">Its font size.</param>
/// <param name="Bold">Its font is a bold face.</param>
/// <param name="Angle">Its direction in degrees.</param>
internal sealed record SearchLine(
    int Start,
    int End,
    PdfRectangle Bounds,
    double FontSize,
    bool Bold,
    double Angle);
