using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Layout.Letters;

/// <summary>
/// A code printed on each sheet of a letter for the inserting machine (an inserter symbol), which a
/// letter's master page draws and whose area the fold and punch marks must keep clear of.
/// </summary>
public interface ISheetCode
{
    /// <summary>Whether the code shows on screen, in print, or both.</summary>
    Visibility Shows { get; }

    /// <summary>Whether the letter is printed on both sides, so a sheet is two pages.</summary>
    bool PrintsDuplex { get; }

    /// <summary>The sheet edge the code is printed at.</summary>
    OmrEdge SheetEdge { get; }

    /// <summary>The area the code takes, in points: its inset from the edge, its distance from the top of the
    /// sheet, and its size.</summary>
    (double Left, double Top, double Width, double Height) Area();

    /// <summary>Draws the code for page <paramref name="page"/> of <paramref name="count"/> of set
    /// <paramref name="set"/>.</summary>
    void Draw(PdfCanvas canvas, PdfRectangle sheetBox, int set, int page, int count, bool duplex);
}
