/*
 * Rebuilds a parsed path as an SvgPath by replaying its verbs in order and reading each verb's
 * coordinates from the path's point list.
 */
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Svg;

internal sealed partial class SvgPath
{
    /// <summary>The segments of a parsed path, as a path of this drawing tree.</summary>
    private static SvgPath From(PdfPath path)
    {
        var result = new SvgPath();
        var points = path.Points;
        // Cursor into points: MoveTo and LineTo each take one point, and CubicTo takes three (two
        // control points, then the end point), so the cursor stays in step with the verbs.
        var p = 0;
        foreach (var verb in path.Verbs)
        {
            switch (verb)
            {
                case PdfPathVerb.MoveTo:
                    result.MoveTo(points[p].X, points[p].Y);
                    p++;
                    break;
                case PdfPathVerb.LineTo:
                    result.LineTo(points[p].X, points[p].Y);
                    p++;
                    break;
                case PdfPathVerb.CubicTo:
                    result.CubicTo(points[p].X, points[p].Y, points[p + 1].X, points[p + 1].Y, points[p + 2].X, points[p + 2].Y);
                    p += 3;
                    break;
                // Every other verb calls Close and consumes no point.
                default:
                    result.Close();
                    break;
            }
        }
        return result;
    }
}
