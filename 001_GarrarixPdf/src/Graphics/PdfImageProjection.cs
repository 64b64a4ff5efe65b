namespace Garrarix.Pdf.Graphics;

/// <summary>How an image drawn under a 3D projection is carried onto the page.</summary>
public enum PdfImageProjection
{
    /// <summary>The image is drawn with the affine part of the projection at its place, as an ordinary image.</summary>
    Affine,

    /// <summary>The image is resampled through the projection into a new image that follows the projected shape.</summary>
    Warp,
}
