namespace Garrarix.Pdf.Graphics;

/// <summary>
/// What a shape is filled or stroked with: a solid colour, a gradient, a pattern, a hatch or an image.
/// The canvas paints each kind in its own way.
/// </summary>
public abstract class PdfBrush
{
    /// <summary>The opacity the brush paints with, from 0 (clear) to 1 (opaque); 1 unless set.</summary>
    public double Opacity { get; init; } = 1;
}
