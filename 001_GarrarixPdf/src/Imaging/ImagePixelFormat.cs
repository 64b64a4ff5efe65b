namespace Garrarix.Pdf.Imaging;

/// <summary>How the samples of a decoded image frame are laid out.</summary>
public enum ImagePixelFormat
{
    /// <summary>One gray sample per pixel.</summary>
    Gray,

    /// <summary>Red, green and blue samples per pixel.</summary>
    Rgb,

    /// <summary>Cyan, magenta, yellow and black samples per pixel.</summary>
    Cmyk,

    /// <summary>One index into the frame's palette per pixel.</summary>
    Indexed,
}
