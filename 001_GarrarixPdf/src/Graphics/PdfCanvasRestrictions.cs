namespace Garrarix.Pdf.Graphics;

/// <summary>Operators a <see cref="PdfCanvas"/> refuses.</summary>
[Flags]
public enum PdfCanvasRestrictions
{
    /// <summary>No restriction.</summary>
    None = 0,

    /// <summary>
    /// Colour operators are refused, as in an uncoloured tiling pattern or a Type 3 glyph
    /// that declares its metrics with <c>d1</c>.
    /// </summary>
    NoColor = 1,
}
