using System;

namespace Garrarix.Pdf.Layout.Engine;

// A 2D affine transform in PDF row-vector convention: a point maps as
// p' = p × M, the matrix written [A B 0; C D 0; E F 1].
internal readonly record struct LayoutAffine(
    double A, double B, double C, double D, double E, double F)
{
    public static LayoutAffine Identity { get; } = new(1, 0, 0, 1, 0, 0);

    // The transform of a group: its scale and rotation, then its offset.
    public static LayoutAffine Of(Group group)
    {
        // An unrotated group skips the trigonometry, so its matrix holds the scale exactly.
        if (group.Rotation == 0)
            return new(group.Scale, 0, 0, group.Scale, group.Dx, group.Dy);

        var (sin, cos) = RotationMath.SinCos(group.Rotation);
        var scale = group.Scale;
        // Sin goes into B negated and into C as is; scale 2, sin 1 and cos 0 give [0 −2; 2 0] plus
        // the offset.
        return new(scale * cos, -scale * sin, scale * sin, scale * cos, group.Dx, group.Dy);
    }

    // Matrix product in the same convention: `outer * inner` is the transform
    // that applies `inner` first and then `outer`.
    public static LayoutAffine operator *(LayoutAffine outer, LayoutAffine inner) => new(
        outer.A * inner.A + outer.C * inner.B,
        outer.B * inner.A + outer.D * inner.B,
        outer.A * inner.C + outer.C * inner.D,
        outer.B * inner.C + outer.D * inner.D,
        outer.A * inner.E + outer.C * inner.F + outer.E,
        outer.B * inner.E + outer.D * inner.F + outer.F);

    public (double X, double Y) Map(double x, double y)
        => (A * x + C * y + E, B * x + D * y + F);

    // The rectangle's image under the transform, as its bounding box. Exact
    // when the transform maps axis to axis; otherwise the four mapped corners
    // are bounded.
    public LayoutBox Bounds(Rect rect)
    {
        if (B == 0 && C == 0 && A >= 0 && D >= 0)
            return new(E + A * rect.X, F + D * rect.Y, A * rect.Width, D * rect.Height);

        var minX = double.PositiveInfinity;
        var minY = double.PositiveInfinity;
        var maxX = double.NegativeInfinity;
        var maxY = double.NegativeInfinity;
        // With [0 −1; 1 0] and no offset, the rect (0, 0, 10, 5) maps its corners to (0, 0), (0,
        // −10), (5, 0), (5, −10), bounded as (0, −10, 5, 10).
        foreach (var (x, y) in new[]
            { (rect.X, rect.Y), (rect.Right, rect.Y), (rect.X, rect.Bottom), (rect.Right, rect.Bottom) })
        {
            var (mappedX, mappedY) = Map(x, y);
            minX = Math.Min(minX, mappedX);
            minY = Math.Min(minY, mappedY);
            maxX = Math.Max(maxX, mappedX);
            maxY = Math.Max(maxY, mappedY);
        }

        return new(minX, minY, maxX - minX, maxY - minY);
    }
}
