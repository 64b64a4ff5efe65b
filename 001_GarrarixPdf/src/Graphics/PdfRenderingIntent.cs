namespace Garrarix.Pdf.Graphics;

/// <summary>Rendering intent for colour conversion (<c>ri</c>, <c>/RI</c>).</summary>
public enum PdfRenderingIntent
{
    /// <summary>Relative colorimetric, the default.</summary>
    RelativeColorimetric,

    /// <summary>Absolute colorimetric.</summary>
    AbsoluteColorimetric,

    /// <summary>Perceptual.</summary>
    Perceptual,

    /// <summary>Saturation.</summary>
    Saturation,
}
