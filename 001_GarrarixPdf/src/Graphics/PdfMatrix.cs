using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Graphics;

/// <summary>
/// 2D affine transformation matrix as PDF writes it: <c>[A B C D E F]</c>, mapping a point
/// (x, y) to (A·x + C·y + E, B·x + D·y + F).
/// </summary>
/// <remarks>
/// Points are row vectors, as in the PDF specification, so <c>first * second</c> applies
/// <c>first</c> to a point and then <c>second</c>.
/// </remarks>
/// <param name="A">Horizontal scaling component.</param>
/// <param name="B">Rotation/skew component that moves x into y.</param>
/// <param name="C">Rotation/skew component that moves y into x.</param>
/// <param name="D">Vertical scaling component.</param>
/// <param name="E">Horizontal translation.</param>
/// <param name="F">Vertical translation.</param>
public readonly record struct PdfMatrix(double A, double B, double C, double D, double E, double F)
{
    /// <summary>Gets the identity matrix.</summary>
    public static PdfMatrix Identity { get; } = new(1, 0, 0, 1, 0, 0);

    /// <summary>Gets whether this is the identity matrix.</summary>
    public bool IsIdentity => this == Identity;

    /// <summary>Gets the determinant of the linear part, <c>A·D − B·C</c>.</summary>
    public double Determinant => A * D - B * C;

    /// <summary>Creates a translation.</summary>
    /// <param name="x">Horizontal offset.</param>
    /// <param name="y">Vertical offset.</param>
    /// <returns>The returned <see cref="PdfMatrix" />.</returns>
    public static PdfMatrix Translation(double x, double y) => new(1, 0, 0, 1, x, y);

    /// <summary>Creates a scaling about the origin.</summary>
    /// <param name="sx">Horizontal factor.</param>
    /// <param name="sy">Vertical factor.</param>
    /// <returns>The returned <see cref="PdfMatrix" />.</returns>
    public static PdfMatrix Scaling(double sx, double sy) => new(sx, 0, 0, sy, 0, 0);

    /// <summary>Creates a scaling about a point.</summary>
    /// <param name="sx">Horizontal factor.</param>
    /// <param name="sy">Vertical factor.</param>
    /// <param name="x">X of the fixed point.</param>
    /// <param name="y">Y of the fixed point.</param>
    /// <returns>The returned <see cref="PdfMatrix" />.</returns>
    public static PdfMatrix ScalingAt(double sx, double sy, double x, double y) =>
        new(sx, 0, 0, sy, x - sx * x, y - sy * y);

    /// <summary>Creates a counterclockwise rotation about the origin.</summary>
    /// <param name="degrees">The angle in degrees.</param>
    /// <returns>The returned <see cref="PdfMatrix" />.</returns>
    public static PdfMatrix Rotation(double degrees)
    {
        var (sin, cos) = SinCos(degrees);
        return new PdfMatrix(cos, sin, -sin, cos, 0, 0);
    }

    /// <summary>Creates a counterclockwise rotation about a point.</summary>
    /// <param name="degrees">The angle in degrees.</param>
    /// <param name="x">X of the centre.</param>
    /// <param name="y">Y of the centre.</param>
    /// <returns>The returned <see cref="PdfMatrix" />.</returns>
    public static PdfMatrix RotationAt(double degrees, double x, double y) =>
        Translation(-x, -y) * Rotation(degrees) * Translation(x, y);

    /// <summary>Creates a skew: x leans by <paramref name="xDegrees"/>, y by <paramref name="yDegrees"/>.</summary>
    /// <param name="xDegrees">The skew angle of the x axis, in degrees.</param>
    /// <param name="yDegrees">The skew angle of the y axis, in degrees.</param>
    /// <returns>The returned <see cref="PdfMatrix" />.</returns>
    public static PdfMatrix Skewing(double xDegrees, double yDegrees) =>
        new(1, Math.Tan(yDegrees * Math.PI / 180), Math.Tan(xDegrees * Math.PI / 180), 1, 0, 0);

    /// <summary>
    /// Sine and cosine of an angle in degrees, exact at multiples of 90° so that quarter turns
    /// leave no rounding residue.
    /// </summary>
    /// <param name="degrees">The angle in degrees.</param>
    /// <returns>The sine and the cosine.</returns>
    public static (double Sin, double Cos) SinCos(double degrees)
    {
        var turn = degrees % 360;
        if (turn < 0) turn += 360;
        return turn switch
        {
            0 => (0, 1),
            90 => (1, 0),
            180 => (0, -1),
            270 => (-1, 0),
            _ => Math.SinCos(degrees * Math.PI / 180),
        };
    }

    /// <summary>Maps a point.</summary>
    /// <param name="x">X coordinate.</param>
    /// <param name="y">Y coordinate.</param>
    /// <returns>The mapped coordinates.</returns>
    public (double X, double Y) Transform(double x, double y) => (A * x + C * y + E, B * x + D * y + F);

    /// <summary>Maps a point.</summary>
    /// <param name="point">The point.</param>
    /// <returns>The returned <see cref="PdfPoint" />.</returns>
    public PdfPoint Transform(PdfPoint point) => new(A * point.X + C * point.Y + E, B * point.X + D * point.Y + F);

    /// <summary>Maps a vector: the linear part alone, without the translation.</summary>
    /// <param name="vector">The vector.</param>
    /// <returns>The returned <see cref="PdfPoint" />.</returns>
    public PdfPoint TransformVector(PdfPoint vector) => new(A * vector.X + C * vector.Y, B * vector.X + D * vector.Y);

    /// <summary>Computes the inverse matrix.</summary>
    /// <param name="inverse">The inverse, or the identity when there is none.</param>
    /// <returns><see langword="true"/> when the matrix is invertible.</returns>
    public bool TryInvert(out PdfMatrix inverse)
    {
        var det = Determinant;
        if (det == 0 || !double.IsFinite(det))
        {
            inverse = Identity;
            return false;
        }
        inverse = new PdfMatrix(
            D / det, -B / det, -C / det, A / det,
            (C * F - D * E) / det, (B * E - A * F) / det);
        return true;
    }

    /// <summary>Converts this value to the six-number array PDF writes a matrix as.</summary>
    /// <returns>The returned <see cref="PdfArray" />.</returns>
    public PdfArray ToPdfArray() => PdfValues.Numbers([A, B, C, D, E, F]);

    /// <summary>Composes two matrices: <paramref name="first"/> is applied, then <paramref name="second"/>.</summary>
    /// <param name="first">The matrix applied first.</param>
    /// <param name="second">The matrix applied second.</param>
    /// <returns>The returned <see cref="PdfMatrix" />.</returns>
    public static PdfMatrix operator *(PdfMatrix first, PdfMatrix second) => new(
        first.A * second.A + first.B * second.C,
        first.A * second.B + first.B * second.D,
        first.C * second.A + first.D * second.C,
        first.C * second.B + first.D * second.D,
        first.E * second.A + first.F * second.C + second.E,
        first.E * second.B + first.F * second.D + second.F);

    /// <summary>Composes two matrices: <paramref name="first"/> is applied, then <paramref name="second"/>.</summary>
    /// <param name="first">The matrix applied first.</param>
    /// <param name="second">The matrix applied second.</param>
    /// <returns>The returned <see cref="PdfMatrix" />.</returns>
    public static PdfMatrix Multiply(PdfMatrix first, PdfMatrix second) => first * second;
}
