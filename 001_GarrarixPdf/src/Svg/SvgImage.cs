using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Svg;

/// <summary>An <c>image</c> element: a decoded raster and the viewport it is fitted into.</summary>
internal sealed class SvgImage : SvgNode
{
    /// <summary>The image.</summary>
    public required PdfImageXObject Image { get; init; }

    /// <summary>The viewport: x, y, width and height.</summary>
    public (double X, double Y, double Width, double Height) Viewport { get; init; }

    /// <summary>The <c>preserveAspectRatio</c> value.</summary>
    public string Aspect { get; init; } = "xMidYMid meet";
}
