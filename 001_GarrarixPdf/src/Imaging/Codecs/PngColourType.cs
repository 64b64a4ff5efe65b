namespace Garrarix.Pdf.Imaging.Codecs;

/// <summary>The colour types of a PNG image (its IHDR chunk), as the numbers stored.</summary>
internal static class PngColourType
{
    /// <summary>Gray samples.</summary>
    public const int Grayscale = 0;

    /// <summary>Red, green and blue samples.</summary>
    public const int Rgb = 2;

    /// <summary>Palette indices.</summary>
    public const int Indexed = 3;

    /// <summary>Gray and alpha samples.</summary>
    public const int GrayscaleAlpha = 4;

    /// <summary>Red, green, blue and alpha samples.</summary>
    public const int RgbAlpha = 6;
}
