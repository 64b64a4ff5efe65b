namespace Garrarix.Pdf.Graphics;

/// <summary>What a gradient paints beyond its first and last stop.</summary>
public enum PdfGradientSpread
{
    /// <summary>The end colours go on.</summary>
    Pad,

    /// <summary>The stops repeat, every other time backwards.</summary>
    Reflect,

    /// <summary>The stops repeat.</summary>
    Repeat,
}
