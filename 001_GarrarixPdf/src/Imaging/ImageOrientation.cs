using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Imaging;

/// <summary>
/// The EXIF orientation values (EXIF/TIFF tag 0x0112), carried by JPEG and TIFF files to say how
/// the stored pixels are to be displayed.
/// </summary>
/// <remarks>
/// Values 1 to 4 leave the dimensions alone; 5 to 8 swap them — the picture is taken sideways or
/// on its corner.
/// </remarks>
public enum ImageOrientation
{
    /// <summary>The default: the stored rows and columns are displayed as they are.</summary>
    Normal = 1,

    /// <summary>Mirrored left to right.</summary>
    FlipHorizontal = 2,

    /// <summary>Turned 180 degrees.</summary>
    Rotate180 = 3,

    /// <summary>Mirrored top to bottom.</summary>
    FlipVertical = 4,

    /// <summary>Transposed — reflected across the top-left to bottom-right diagonal.</summary>
    Transpose = 5,

    /// <summary>Turned 90 degrees clockwise.</summary>
    Rotate90 = 6,

    /// <summary>Reflected across the top-right to bottom-left diagonal.</summary>
    Transverse = 7,

    /// <summary>Turned 270 degrees clockwise — 90 counter-clockwise.</summary>
    Rotate270 = 8,
}

/// <summary>Operations on <see cref="ImageOrientation"/> values.</summary>
public static class ImageOrientationExtensions
{
    /// <summary>True when the orientation exchanges the width and the height — the picture is taken sideways.</summary>
    public static bool SwapsWidthAndHeight(this ImageOrientation orientation) => orientation >= ImageOrientation.Transpose;

    /// <summary>
    /// The matrix that maps the stored unit square onto the displayed one, for placing an image
    /// with its orientation applied.
    /// </summary>
    public static PdfMatrix ToUnitMatrix(this ImageOrientation orientation) => orientation switch
    {
        // [a b c d e f], the PdfMatrix convention, mapping stored (x, y) in 0..1 to displayed.
        ImageOrientation.FlipHorizontal => new PdfMatrix(-1, 0, 0, 1, 1, 0),
        ImageOrientation.Rotate180 => new PdfMatrix(-1, 0, 0, -1, 1, 1),
        ImageOrientation.FlipVertical => new PdfMatrix(1, 0, 0, -1, 0, 1),
        ImageOrientation.Transpose => new PdfMatrix(0, -1, -1, 0, 1, 1),
        ImageOrientation.Rotate90 => new PdfMatrix(0, -1, 1, 0, 0, 1),
        ImageOrientation.Transverse => new PdfMatrix(0, 1, 1, 0, 0, 0),
        ImageOrientation.Rotate270 => new PdfMatrix(0, 1, -1, 0, 1, 0),
        _ => PdfMatrix.Identity,
    };

    /// <summary>
    /// Maps a TIFF or EXIF orientation value (tag 0x0112) to the enum, treating anything out of
    /// range as <see cref="ImageOrientation.Normal"/>.
    /// </summary>
    internal static ImageOrientation FromTag(long value) => value is >= 1 and <= 8 ? (ImageOrientation)(int)value : ImageOrientation.Normal;
}
