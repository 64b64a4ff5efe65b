namespace Garrarix.Pdf.Graphics;

/// <summary>Paints an area in one colour.</summary>
public sealed class PdfSolidBrush : PdfBrush
{
    /// <summary>Creates a brush of one colour.</summary>
    /// <param name="color">The colour; a pattern colour is refused.</param>
    public PdfSolidBrush(PdfColor color)
    {
        color.RequireSpace(nameof(color));
        Color = color;
    }

    /// <summary>The colour the area is painted in.</summary>
    public PdfColor Color { get; }
}
