namespace Garrarix.Pdf.Graphics;

/// <summary>2D point used by vector path construction.</summary>
/// <param name="X">X coordinate in the path's coordinate space.</param>
/// <param name="Y">Y coordinate in the path's coordinate space.</param>
public readonly record struct PdfPoint(double X, double Y)
{
    /// <summary>Gets the origin.</summary>
    public static PdfPoint Origin { get; } = new(0, 0);

    /// <summary>Gets the length.</summary>
    public double Length => Math.Sqrt(X * X + Y * Y);

    /// <summary>Performs the left + operation.</summary>
    /// <param name="left">The left.</param>
    /// <param name="right">The right.</param>
    /// <returns>The returned <see cref="PdfPoint" />.</returns>
    public static PdfPoint operator +(PdfPoint left, PdfPoint right) => new(left.X + right.X, left.Y + right.Y);
    /// <summary>Performs the left - operation.</summary>
    /// <param name="left">The left.</param>
    /// <param name="right">The right.</param>
    /// <returns>The returned <see cref="PdfPoint" />.</returns>
    public static PdfPoint operator -(PdfPoint left, PdfPoint right) => new(left.X - right.X, left.Y - right.Y);
    /// <summary>Performs the point*factor operation.</summary>
    /// <param name="point">The point.</param>
    /// <param name="factor">The factor.</param>
    /// <returns>The returned <see cref="PdfPoint" />.</returns>
    public static PdfPoint operator *(PdfPoint point, double factor) => new(point.X * factor, point.Y * factor);
    /// <summary>
    /// Adds.
    /// </summary>
    /// <param name="left">The left.</param>
    /// <param name="right">The right.</param>
    /// <returns>The returned <see cref="PdfPoint" />.</returns>
    public static PdfPoint Add(PdfPoint left, PdfPoint right) => left + right;
    /// <summary>
    /// Subtracts.
    /// </summary>
    /// <param name="left">The left.</param>
    /// <param name="right">The right.</param>
    /// <returns>The returned <see cref="PdfPoint" />.</returns>
    public static PdfPoint Subtract(PdfPoint left, PdfPoint right) => left - right;
    /// <summary>
    /// Performs the multiply operation.
    /// </summary>
    /// <param name="point">The point.</param>
    /// <param name="factor">The factor.</param>
    /// <returns>The returned <see cref="PdfPoint" />.</returns>
    public static PdfPoint Multiply(PdfPoint point, double factor) => point * factor;
    /// <summary>
    /// Calculates distance.
    /// </summary>
    /// <param name="a">The a.</param>
    /// <param name="b">The b.</param>
    /// <returns>The returned <see cref="double" />.</returns>
    public static double Distance(PdfPoint a, PdfPoint b) => (a - b).Length;
    /// <summary>
    /// Interpolates linearly between two points.
    /// </summary>
    /// <param name="a">The a.</param>
    /// <param name="b">The b.</param>
    /// <param name="t">The t.</param>
    /// <returns>The returned <see cref="PdfPoint" />.</returns>
    public static PdfPoint Lerp(PdfPoint a, PdfPoint b, double t) => new(a.X + ((b.X - a.X) * t), a.Y + ((b.Y - a.Y) * t));
}
