using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Graphics;

/// <summary>
/// Axis-aligned rectangle. In most PDF APIs this is stored as left, bottom, right, top.
/// </summary>
/// <param name="Left">Left edge.</param>
/// <param name="Bottom">Bottom edge.</param>
/// <param name="Right">Right edge.</param>
/// <param name="Top">Top edge.</param>
public readonly record struct PdfRectangle(double Left, double Bottom, double Right, double Top)
{
    /// <summary>Gets the width.</summary>
    public double Width => this.Right - this.Left;
    /// <summary>Gets the height.</summary>
    public double Height => this.Top - this.Bottom;

    /// <summary>
    /// Creates a normalized rectangle from origin and dimensions.
    /// </summary>
    /// <param name="x">X coordinate in the path's coordinate space.</param>
    /// <param name="y">Y coordinate in the path's coordinate space.</param>
    /// <param name="width">Width in PDF user-space units.</param>
    /// <param name="height">Height in PDF user-space units.</param>
    /// <returns>The returned <see cref="PdfRectangle" />.</returns>
    public static PdfRectangle FromSize(double x, double y, double width, double height) =>
        new(Math.Min(x, x + width), Math.Min(y, y + height), Math.Max(x, x + width), Math.Max(y, y + height));

    /// <summary>
    /// Converts this value to pdf array.
    /// </summary>
    /// <returns>The returned <see cref="PdfArray" />.</returns>
    public PdfArray ToPdfArray() => PdfValues.Numbers([
        this.Left, this.Bottom, this.Right, this.Top
    ]);
}
