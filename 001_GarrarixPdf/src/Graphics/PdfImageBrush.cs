using System;

namespace Garrarix.Pdf.Graphics;

/// <summary>Draws an image inside the filled or stroked area.</summary>
public sealed class PdfImageBrush : PdfBrush
{
    double tileWidth;
    double tileHeight;

    /// <summary>Creates a brush from an embedded image.</summary>
    public PdfImageBrush(PdfImageXObject image)
    {
        ArgumentNullException.ThrowIfNull(image);
        Image = image;
    }

    /// <summary>Embedded image drawn into the filled or stroked area.</summary>
    public PdfImageXObject Image { get; }

    /// <summary>Controls how the image is sized and repeated.</summary>
    public PdfImageBrushMode Mode { get; init; }

    /// <summary>Width of one repeated image tile. The embedded image width is used when not specified.</summary>
    public double TileWidth
    {
        // Zero means unset, because init rejects non-positive values; the getter then falls back
        // to the image's own width.
        get => tileWidth > 0 ? tileWidth : Image.Width;
        init => tileWidth = value > 0 && double.IsFinite(value)
            ? value
            : throw new ArgumentOutOfRangeException(nameof(TileWidth), value, "The tile width must be positive.");
    }

    /// <summary>Height of one repeated image tile. The embedded image height is used when not specified.</summary>
    public double TileHeight
    {
        // Same rule as TileWidth: an unset height falls back to the image height, and init accepts
        // only positive finite values.
        get => tileHeight > 0 ? tileHeight : Image.Height;
        init => tileHeight = value > 0 && double.IsFinite(value)
            ? value
            : throw new ArgumentOutOfRangeException(nameof(TileHeight), value, "The tile height must be positive.");
    }
}
