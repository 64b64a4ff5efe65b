namespace Garrarix.Pdf.Graphics;

/// <summary>
/// What a filled or stroked area is painted with: a solid colour, a gradient, a pattern, a
/// hatch or an image.
/// </summary>
public abstract class PdfBrush
{
    private readonly double _opacity = 1;

    private protected PdfBrush()
    {
    }

    /// <summary>The constant opacity the brush paints with, from 0 (transparent) to 1, the default.</summary>
    public double Opacity
    {
        get => _opacity;
        init => _opacity = value is >= 0 and <= 1
            ? value
            : throw new ArgumentOutOfRangeException(nameof(Opacity), value, "The opacity must be between 0 and 1.");
    }

    /// <summary>A colour paints as a solid brush of that colour.</summary>
    /// <param name="color">The colour.</param>
    public static implicit operator PdfBrush(PdfColor color) => new PdfSolidBrush(color);
}
