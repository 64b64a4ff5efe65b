/*
 * Builds a projective matrix that maps a width-by-height appearance rectangle onto a widget
 * quadrilateral. Quad point 0 is the image of the origin, 1 of (width, 0), 2 of the far corner and
 * 3 of (0, height).
 */
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>
/// Maps appearance coordinates into a rotated widget quadrilateral.
/// </summary>
internal static class WidgetQuads
{
    public static PdfMatrix3D RectangleToQuad(double width, double height, ReadOnlySpan<PdfPoint> quad)
    {
        PdfPoint p0 = quad[0], p1 = quad[1], p2 = quad[2], p3 = quad[3];
        double dx3 = p0.X - p1.X + p2.X - p3.X;
        double dy3 = p0.Y - p1.Y + p2.Y - p3.Y;
        double a13 = 0, a23 = 0;
        double e1x = p1.X - p2.X, e2x = p3.X - p2.X;
        double e1y = p1.Y - p2.Y, e2y = p3.Y - p2.Y;
        double den = e1x * e2y - e2x * e1y;
        // A parallelogram or degenerate quad gets a plain affine map. For example, the quad
        // (0,0),(10,0),(10,5),(0,5) with width 10 and height 5 yields the identity.
        if (Math.Abs(dx3) < 1e-9 && Math.Abs(dy3) < 1e-9 || Math.Abs(den) < 1e-12)
        {
            p1 = new PdfPoint(p1.X - p0.X, p1.Y - p0.Y); p3 = new PdfPoint(p3.X - p0.X, p3.Y - p0.Y);
        }
        else
        {
            a13 = (dx3 * e2y - e2x * dy3) / den;
            a23 = (e1x * dy3 - dx3 * e1y) / den;
            p1 = new PdfPoint(p1.X + a13 * p1.X - p0.X, p1.Y + a13 * p1.Y - p0.Y);
            p3 = new PdfPoint(p3.X + a23 * p3.X - p0.X, p3.Y + a23 * p3.Y - p0.Y);
        }

        // The perspective terms a13 and a23 are divided by width and height, like the edge
        // vectors, so rectangle coordinates feed in directly.
        return new PdfMatrix3D(p1.X / width, p1.Y / width, 0, a13 / width,
            p3.X / height, p3.Y / height, 0, a23 / height,
            0, 0, 1, 0, p0.X, p0.Y, 0, 1);
    }
}
