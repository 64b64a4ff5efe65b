namespace Garrarix.Pdf.Graphics;

/// <summary>
/// A plane projective map, 3×3, in the row-vector form of <see cref="PdfMatrix"/>: a point
/// (x, y) goes to (X / W, Y / W) where <c>[X Y W] = [x y 1] · M</c>. It is what a 4×4
/// matrix does to the plane z = 0, and what a PDF content stream cannot say with <c>cm</c>.
/// </summary>
internal readonly record struct Homography(
    double M11, double M12, double M13,
    double M21, double M22, double M23,
    double M31, double M32, double M33)
{
    /// <summary>The identity map.</summary>
    public static Homography Identity { get; } = new(1, 0, 0, 0, 1, 0, 0, 0, 1);

    /// <summary>The map a 4×4 matrix gives the plane z = 0.</summary>
    public static Homography From3D(PdfMatrix3D m) => new(
        m.M11, m.M12, m.M14,
        m.M21, m.M22, m.M24,
        m.M41, m.M42, m.M44);

    /// <summary>An affine matrix as a homography.</summary>
    public static Homography FromAffine(PdfMatrix m) => new(m.A, m.B, 0, m.C, m.D, 0, m.E, m.F, 1);

    /// <summary>
    /// The affine matrix that carries <paramref name="s0"/>, <paramref name="s1"/> and
    /// <paramref name="s2"/> onto <paramref name="d0"/>, <paramref name="d1"/> and
    /// <paramref name="d2"/>, or <see langword="null"/> when the source points are collinear.
    /// </summary>
    public static PdfMatrix? Affine(PdfPoint s0, PdfPoint s1, PdfPoint s2, PdfPoint d0, PdfPoint d1, PdfPoint d2)
    {
        // The source triangle's own frame: origin s0, axes s1 - s0 and s2 - s0.
        var source = new PdfMatrix(s1.X - s0.X, s1.Y - s0.Y, s2.X - s0.X, s2.Y - s0.Y, s0.X, s0.Y);
        if (!(Math.Abs(source.Determinant) > 1e-300) || !source.TryInvert(out var toFrame))
        {
            return null;
        }
        var target = new PdfMatrix(d1.X - d0.X, d1.Y - d0.Y, d2.X - d0.X, d2.Y - d0.Y, d0.X, d0.Y);
        return toFrame * target;
    }

    /// <summary>The homogeneous weight of a point; positive in front of the viewer.</summary>
    public double W(double x, double y) => x * M13 + y * M23 + M33;

    /// <summary>Maps a point.</summary>
    public PdfPoint Map(double x, double y)
    {
        var w = W(x, y);
        return new PdfPoint((x * M11 + y * M21 + M31) / w, (x * M12 + y * M22 + M32) / w);
    }

    /// <summary>Maps a point.</summary>
    public PdfPoint Map(PdfPoint point) => Map(point.X, point.Y);

    /// <summary>
    /// The affine matrix that agrees with this map at (x, y) to first order: the same image of
    /// the point and the same derivative there.
    /// </summary>
    public PdfMatrix Tangent(double x, double y)
    {
        var w = W(x, y);
        var px = x * M11 + y * M21 + M31;
        var py = x * M12 + y * M22 + M32;
        var w2 = w * w;
        var a = (M11 * w - px * M13) / w2;
        var b = (M12 * w - py * M13) / w2;
        var c = (M21 * w - px * M23) / w2;
        var d = (M22 * w - py * M23) / w2;
        var mx = px / w;
        var my = py / w;
        return new PdfMatrix(a, b, c, d, mx - (a * x + c * y), my - (b * x + d * y));
    }

    /// <summary>How much the map scales lengths at (x, y): the square root of its local area factor.</summary>
    public double ScaleAt(double x, double y) => Math.Sqrt(Math.Abs(Tangent(x, y).Determinant));

    /// <summary>Composes two maps: <paramref name="first"/> is applied, then <paramref name="second"/>.</summary>
    public static Homography operator *(Homography first, Homography second)
    {
        Homography a = first, b = second;
        return new Homography(
            a.M11 * b.M11 + a.M12 * b.M21 + a.M13 * b.M31,
            a.M11 * b.M12 + a.M12 * b.M22 + a.M13 * b.M32,
            a.M11 * b.M13 + a.M12 * b.M23 + a.M13 * b.M33,
            a.M21 * b.M11 + a.M22 * b.M21 + a.M23 * b.M31,
            a.M21 * b.M12 + a.M22 * b.M22 + a.M23 * b.M32,
            a.M21 * b.M13 + a.M22 * b.M23 + a.M23 * b.M33,
            a.M31 * b.M11 + a.M32 * b.M21 + a.M33 * b.M31,
            a.M31 * b.M12 + a.M32 * b.M22 + a.M33 * b.M32,
            a.M31 * b.M13 + a.M32 * b.M23 + a.M33 * b.M33);
    }
}
