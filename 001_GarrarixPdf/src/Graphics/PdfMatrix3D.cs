namespace Garrarix.Pdf.Graphics;

/// <summary>
/// 4×4 homogeneous transformation matrix for 3D placement of flat content.
/// </summary>
/// <remarks>
/// Points are row vectors, as in <see cref="PdfMatrix"/>: a point (x, y, z) maps through
/// <c>[x y z 1] · M</c>, so <c>M41…M43</c> hold the translation, <c>M14…M34</c> the
/// perspective terms, and <c>first * second</c> applies <c>first</c> and then <c>second</c>.
/// Content drawn in the plane z = 0 lands on the page at the mapped x and y divided by w.
/// </remarks>
public readonly record struct PdfMatrix3D(
    double M11, double M12, double M13, double M14,
    double M21, double M22, double M23, double M24,
    double M31, double M32, double M33, double M34,
    double M41, double M42, double M43, double M44)
{
    /// <summary>Gets the identity matrix.</summary>
    public static PdfMatrix3D Identity { get; } = new(1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1);

    /// <summary>Gets whether this is the identity matrix.</summary>
    public bool IsIdentity => this == Identity;

    /// <summary>
    /// Gets whether the plane z = 0 shows its back after this matrix: the <c>M33</c> entry of the
    /// inverse is negative, the test CSS <c>backface-visibility</c> uses.
    /// </summary>
    public bool IsBackFacing => TryInvert(out var inverse) && inverse.M33 < 0;

    /// <summary>Lifts a 2D affine matrix into 3D, leaving z untouched.</summary>
    /// <param name="m">The 2D matrix.</param>
    /// <returns>The returned <see cref="PdfMatrix3D" />.</returns>
    public static PdfMatrix3D FromAffine(PdfMatrix m) => new(
        m.A, m.B, 0, 0,
        m.C, m.D, 0, 0,
        0, 0, 1, 0,
        m.E, m.F, 0, 1);

    /// <summary>Creates a translation.</summary>
    /// <returns>The returned <see cref="PdfMatrix3D" />.</returns>
    public static PdfMatrix3D Translation(double x, double y, double z) => new(
        1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, x, y, z, 1);

    /// <summary>Creates a scaling about the origin.</summary>
    /// <returns>The returned <see cref="PdfMatrix3D" />.</returns>
    public static PdfMatrix3D Scaling(double x, double y, double z) => new(
        x, 0, 0, 0, 0, y, 0, 0, 0, 0, z, 0, 0, 0, 0, 1);

    /// <summary>Creates a rotation about the z axis, the one a flat <c>rotate()</c> makes.</summary>
    /// <param name="degrees">The angle in degrees.</param>
    /// <returns>The returned <see cref="PdfMatrix3D" />.</returns>
    public static PdfMatrix3D RotationZ(double degrees)
    {
        var (sin, cos) = PdfMatrix.SinCos(degrees);
        return new PdfMatrix3D(cos, sin, 0, 0, -sin, cos, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1);
    }

    /// <summary>Creates a rotation about the x axis.</summary>
    /// <param name="degrees">The angle in degrees.</param>
    /// <returns>The returned <see cref="PdfMatrix3D" />.</returns>
    public static PdfMatrix3D RotationX(double degrees)
    {
        var (sin, cos) = PdfMatrix.SinCos(degrees);
        return new PdfMatrix3D(1, 0, 0, 0, 0, cos, sin, 0, 0, -sin, cos, 0, 0, 0, 0, 1);
    }

    /// <summary>Creates a rotation about the y axis.</summary>
    /// <param name="degrees">The angle in degrees.</param>
    /// <returns>The returned <see cref="PdfMatrix3D" />.</returns>
    public static PdfMatrix3D RotationY(double degrees)
    {
        var (sin, cos) = PdfMatrix.SinCos(degrees);
        return new PdfMatrix3D(cos, 0, -sin, 0, 0, 1, 0, 0, sin, 0, cos, 0, 0, 0, 0, 1);
    }

    /// <summary>
    /// Creates a rotation about the axis (x, y, z) through the origin, as CSS <c>rotate3d()</c>;
    /// a zero axis gives the identity.
    /// </summary>
    /// <returns>The returned <see cref="PdfMatrix3D" />.</returns>
    public static PdfMatrix3D Rotation(double x, double y, double z, double degrees)
    {
        var length = Math.Sqrt(x * x + y * y + z * z);
        if (!(length > 0))
        {
            return Identity;
        }
        x /= length;
        y /= length;
        z /= length;
        var (sin, cos) = Math.SinCos(degrees * Math.PI / 360);
        var sc = sin * cos;
        var sq = sin * sin;
        // The CSS matrix is written for column vectors; each entry here is its transpose.
        return new PdfMatrix3D(
            1 - 2 * (y * y + z * z) * sq, 2 * (x * y * sq + z * sc), 2 * (x * z * sq - y * sc), 0,
            2 * (x * y * sq - z * sc), 1 - 2 * (x * x + z * z) * sq, 2 * (y * z * sq + x * sc), 0,
            2 * (x * z * sq + y * sc), 2 * (y * z * sq - x * sc), 1 - 2 * (x * x + y * y) * sq, 0,
            0, 0, 0, 1);
    }

    /// <summary>Creates a skew: x leans by <paramref name="xDegrees"/>, y by <paramref name="yDegrees"/>.</summary>
    /// <exception cref="ArgumentOutOfRangeException">An angle is an odd multiple of 90°.</exception>
    /// <returns>The returned <see cref="PdfMatrix3D" />.</returns>
    public static PdfMatrix3D Skewing(double xDegrees, double yDegrees)
    {
        static double Tan(double degrees, string name)
        {
            var (sin, cos) = PdfMatrix.SinCos(degrees);
            if (Math.Abs(cos) < 1e-12)
            {
                throw new ArgumentOutOfRangeException(name, degrees, "A skew of ±90° has no finite matrix.");
            }
            return sin / cos;
        }
        return new PdfMatrix3D(
            1, Tan(yDegrees, nameof(yDegrees)), 0, 0,
            Tan(xDegrees, nameof(xDegrees)), 1, 0, 0,
            0, 0, 1, 0,
            0, 0, 0, 1);
    }

    /// <summary>
    /// Creates the perspective of a viewer at <paramref name="distance"/> on the z axis, as CSS
    /// <c>perspective()</c>; an infinite distance gives the identity, a parallel projection.
    /// </summary>
    /// <param name="distance">The distance from the plane z = 0 to the viewer.</param>
    /// <returns>The returned <see cref="PdfMatrix3D" />.</returns>
    public static PdfMatrix3D PerspectiveFrom(double distance)
    {
        if (double.IsPositiveInfinity(distance))
        {
            return Identity;
        }
        if (!(distance > 0))
        {
            throw new ArgumentOutOfRangeException(nameof(distance), distance, "A perspective distance must be positive.");
        }
        return Identity with { M34 = -1 / distance };
    }

    /// <summary>Parses a CSS <c>transform</c> list; see <see cref="CssTransformParser.Parse"/>.</summary>
    /// <param name="text">The CSS value.</param>
    /// <param name="width">The reference width for percentages.</param>
    /// <param name="height">The reference height for percentages.</param>
    /// <exception cref="FormatException">The text is not a valid transform list.</exception>
    /// <returns>The returned <see cref="PdfMatrix3D" />.</returns>
    public static PdfMatrix3D ParseCss(string text, double width, double height) =>
        CssTransformParser.Parse(text, width, height);

    /// <summary>Moves the origin the matrix acts about to (x, y, z).</summary>
    /// <returns>The returned <see cref="PdfMatrix3D" />.</returns>
    public PdfMatrix3D WithOrigin(double x, double y, double z) =>
        Translation(-x, -y, -z) * this * Translation(x, y, z);

    /// <summary>
    /// Gets the 2D matrix this one amounts to on the plane z = 0, when it has no perspective.
    /// </summary>
    /// <param name="affine">The 2D matrix, or the identity.</param>
    /// <returns><see langword="true"/> when the mapping of the plane is affine.</returns>
    public bool TryGetAffine2D(out PdfMatrix affine)
    {
        if (M14 != 0 || M24 != 0 || M44 == 0)
        {
            affine = PdfMatrix.Identity;
            return false;
        }
        affine = new PdfMatrix(M11 / M44, M12 / M44, M21 / M44, M22 / M44, M41 / M44, M42 / M44);
        return true;
    }

    /// <summary>Gets the depth (z) a point of the plane z = 0 reaches; larger is nearer the viewer.</summary>
    /// <param name="point">The point in the plane.</param>
    /// <returns>The depth.</returns>
    public double Depth(PdfPoint point)
    {
        var z = point.X * M13 + point.Y * M23 + M43;
        var w = point.X * M14 + point.Y * M24 + M44;
        return w > 0 ? z / w : z;
    }

    /// <summary>Computes the inverse matrix.</summary>
    /// <param name="inverse">The inverse, or the identity when there is none.</param>
    /// <returns><see langword="true"/> when the matrix is invertible.</returns>
    public bool TryInvert(out PdfMatrix3D inverse)
    {
        double[] m =
        [
            M11, M12, M13, M14, M21, M22, M23, M24,
            M31, M32, M33, M34, M41, M42, M43, M44,
        ];
        var inv = new double[16];
        inv[0] = m[5] * m[10] * m[15] - m[5] * m[11] * m[14] - m[9] * m[6] * m[15] + m[9] * m[7] * m[14] + m[13] * m[6] * m[11] - m[13] * m[7] * m[10];
        inv[4] = -m[4] * m[10] * m[15] + m[4] * m[11] * m[14] + m[8] * m[6] * m[15] - m[8] * m[7] * m[14] - m[12] * m[6] * m[11] + m[12] * m[7] * m[10];
        inv[8] = m[4] * m[9] * m[15] - m[4] * m[11] * m[13] - m[8] * m[5] * m[15] + m[8] * m[7] * m[13] + m[12] * m[5] * m[11] - m[12] * m[7] * m[9];
        inv[12] = -m[4] * m[9] * m[14] + m[4] * m[10] * m[13] + m[8] * m[5] * m[14] - m[8] * m[6] * m[13] - m[12] * m[5] * m[10] + m[12] * m[6] * m[9];
        inv[1] = -m[1] * m[10] * m[15] + m[1] * m[11] * m[14] + m[9] * m[2] * m[15] - m[9] * m[3] * m[14] - m[13] * m[2] * m[11] + m[13] * m[3] * m[10];
        inv[5] = m[0] * m[10] * m[15] - m[0] * m[11] * m[14] - m[8] * m[2] * m[15] + m[8] * m[3] * m[14] + m[12] * m[2] * m[11] - m[12] * m[3] * m[10];
        inv[9] = -m[0] * m[9] * m[15] + m[0] * m[11] * m[13] + m[8] * m[1] * m[15] - m[8] * m[3] * m[13] - m[12] * m[1] * m[11] + m[12] * m[3] * m[9];
        inv[13] = m[0] * m[9] * m[14] - m[0] * m[10] * m[13] - m[8] * m[1] * m[14] + m[8] * m[2] * m[13] + m[12] * m[1] * m[10] - m[12] * m[2] * m[9];
        inv[2] = m[1] * m[6] * m[15] - m[1] * m[7] * m[14] - m[5] * m[2] * m[15] + m[5] * m[3] * m[14] + m[13] * m[2] * m[7] - m[13] * m[3] * m[6];
        inv[6] = -m[0] * m[6] * m[15] + m[0] * m[7] * m[14] + m[4] * m[2] * m[15] - m[4] * m[3] * m[14] - m[12] * m[2] * m[7] + m[12] * m[3] * m[6];
        inv[10] = m[0] * m[5] * m[15] - m[0] * m[7] * m[13] - m[4] * m[1] * m[15] + m[4] * m[3] * m[13] + m[12] * m[1] * m[7] - m[12] * m[3] * m[5];
        inv[14] = -m[0] * m[5] * m[14] + m[0] * m[6] * m[13] + m[4] * m[1] * m[14] - m[4] * m[2] * m[13] - m[12] * m[1] * m[6] + m[12] * m[2] * m[5];
        inv[3] = -m[1] * m[6] * m[11] + m[1] * m[7] * m[10] + m[5] * m[2] * m[11] - m[5] * m[3] * m[10] - m[9] * m[2] * m[7] + m[9] * m[3] * m[6];
        inv[7] = m[0] * m[6] * m[11] - m[0] * m[7] * m[10] - m[4] * m[2] * m[11] + m[4] * m[3] * m[10] + m[8] * m[2] * m[7] - m[8] * m[3] * m[6];
        inv[11] = -m[0] * m[5] * m[11] + m[0] * m[7] * m[9] + m[4] * m[1] * m[11] - m[4] * m[3] * m[9] - m[8] * m[1] * m[7] + m[8] * m[3] * m[5];
        inv[15] = m[0] * m[5] * m[10] - m[0] * m[6] * m[9] - m[4] * m[1] * m[10] + m[4] * m[2] * m[9] + m[8] * m[1] * m[6] - m[8] * m[2] * m[5];
        var det = m[0] * inv[0] + m[1] * inv[4] + m[2] * inv[8] + m[3] * inv[12];
        if (det == 0 || !double.IsFinite(det))
        {
            inverse = Identity;
            return false;
        }
        for (var i = 0; i < 16; i++)
        {
            inv[i] /= det;
        }
        inverse = new PdfMatrix3D(
            inv[0], inv[1], inv[2], inv[3], inv[4], inv[5], inv[6], inv[7],
            inv[8], inv[9], inv[10], inv[11], inv[12], inv[13], inv[14], inv[15]);
        return true;
    }

    /// <summary>Composes two matrices: <paramref name="first"/> is applied, then <paramref name="second"/>.</summary>
    /// <returns>The returned <see cref="PdfMatrix3D" />.</returns>
    public static PdfMatrix3D operator *(PdfMatrix3D first, PdfMatrix3D second)
    {
        PdfMatrix3D a = first, b = second;
        return new PdfMatrix3D(
            a.M11 * b.M11 + a.M12 * b.M21 + a.M13 * b.M31 + a.M14 * b.M41,
            a.M11 * b.M12 + a.M12 * b.M22 + a.M13 * b.M32 + a.M14 * b.M42,
            a.M11 * b.M13 + a.M12 * b.M23 + a.M13 * b.M33 + a.M14 * b.M43,
            a.M11 * b.M14 + a.M12 * b.M24 + a.M13 * b.M34 + a.M14 * b.M44,
            a.M21 * b.M11 + a.M22 * b.M21 + a.M23 * b.M31 + a.M24 * b.M41,
            a.M21 * b.M12 + a.M22 * b.M22 + a.M23 * b.M32 + a.M24 * b.M42,
            a.M21 * b.M13 + a.M22 * b.M23 + a.M23 * b.M33 + a.M24 * b.M43,
            a.M21 * b.M14 + a.M22 * b.M24 + a.M23 * b.M34 + a.M24 * b.M44,
            a.M31 * b.M11 + a.M32 * b.M21 + a.M33 * b.M31 + a.M34 * b.M41,
            a.M31 * b.M12 + a.M32 * b.M22 + a.M33 * b.M32 + a.M34 * b.M42,
            a.M31 * b.M13 + a.M32 * b.M23 + a.M33 * b.M33 + a.M34 * b.M43,
            a.M31 * b.M14 + a.M32 * b.M24 + a.M33 * b.M34 + a.M34 * b.M44,
            a.M41 * b.M11 + a.M42 * b.M21 + a.M43 * b.M31 + a.M44 * b.M41,
            a.M41 * b.M12 + a.M42 * b.M22 + a.M43 * b.M32 + a.M44 * b.M42,
            a.M41 * b.M13 + a.M42 * b.M23 + a.M43 * b.M33 + a.M44 * b.M43,
            a.M41 * b.M14 + a.M42 * b.M24 + a.M43 * b.M34 + a.M44 * b.M44);
    }
}
