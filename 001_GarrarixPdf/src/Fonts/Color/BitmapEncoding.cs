namespace Garrarix.Pdf.Fonts.Color;

/// <summary>The encoding of an embedded bitmap glyph's data.</summary>
internal enum BitmapEncoding
{
    Png,
    Jpeg,
    Tiff,
    Rgb24,
    Composite,
}
