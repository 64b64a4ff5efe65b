namespace Garrarix.Pdf.Graphics;

/// <summary>A path construction verb and the number of points it consumes.</summary>
public enum PdfPathVerb : byte
{
    /// <summary>Begins a new subpath at one point.</summary>
    MoveTo,

    /// <summary>A straight line to one point.</summary>
    LineTo,

    /// <summary>A cubic Bézier curve through two control points to an end point.</summary>
    CubicTo,

    /// <summary>Closes the current subpath; consumes no point.</summary>
    Close,

    /// <summary>The same as <see cref="CubicTo"/>, under the name of the PDF operator.</summary>
    CurveTo = CubicTo,
}
