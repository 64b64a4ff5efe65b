namespace Garrarix.Pdf.Imaging;

/// <summary>The file format of image data, as its first bytes tell.</summary>
public enum ImageFormat
{
    /// <summary>None of the formats read here.</summary>
    Unknown,

    /// <summary>JPEG (JFIF or EXIF).</summary>
    Jpeg,

    /// <summary>PNG.</summary>
    Png,

    /// <summary>GIF.</summary>
    Gif,

    /// <summary>TIFF.</summary>
    Tiff,

    /// <summary>WebP.</summary>
    WebP,
}
