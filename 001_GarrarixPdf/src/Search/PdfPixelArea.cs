namespace Garrarix.Pdf.Search;

/// <summary>
/// A rectangle that has already been put on a pixel grid: where a crop falls in a
/// page that has been rendered at some resolution. X and Y are its top left corner,
/// counting from that and down the page.
/// </summary>
/// <param name="X">In pixels, right of the rendered page's own left edge.</param>
/// <param name="Y">In pixels, below the rendered page's own top edge: imaging counts
/// from the corner and down, whatever the page's own coordinates have.</param>
/// <param name="Width">In pixels.</param>
/// <param name="Height">In pixels.</param>
/// <param name="PageWidth">In pixels: the width of the whole rendered page.</param>
/// <param name="PageHeight">In pixels.</param>
public readonly record struct PdfPixelArea(int X, int Y, int Width, int Height, int PageWidth, int PageHeight);
