namespace Garrarix.Pdf.Graphics;

/// <summary>How a <see cref="PdfImageBrush"/> sizes its image in the painted area.</summary>
public enum PdfImageBrushMode
{
    /// <summary>The image repeats in tiles of <see cref="PdfImageBrush.TileWidth"/> by <see cref="PdfImageBrush.TileHeight"/>.</summary>
    Tile,

    /// <summary>One image is stretched over the bounds of the painted area.</summary>
    Stretch,
}
