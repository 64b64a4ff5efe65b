using Garrarix.Pdf.Layout;

namespace Garrarix.Pdf.Templates;

/// <summary>The outline a float's text wraps along, for the shapes a style sheet names rather than draws.</summary>
internal static class FloatShapeOutlines
{
    /// <summary>
    /// The corners of the outline of <paramref name="shape"/>, as fractions of the float's box from its top-left, the
    /// way a <c>polygon()</c> gives them: the box itself, or the ellipse inside it with a corner every few points of
    /// the width and gap, so a wider float wraps along a smoother curve.
    /// </summary>
    public static IReadOnlyList<(double X, double Y)> Offsets(this FloatShape shape, double width, double gap)
    {
        if (shape != FloatShape.Ellipse)
            return [(0, 0), (1, 0), (1, 1), (0, 1)];
        // One corner for every 4 points round the box, from 16 to 64.
        int corners = Math.Clamp((int)Math.Ceiling((width + gap) * Math.PI / 4), 16, 64);
        var outline = new (double X, double Y)[corners];
        for (int i = 0; i < corners; i++)
        {
            double angle = 2 * Math.PI * i / corners;
            outline[i] = (0.5 + 0.5 * Math.Cos(angle), 0.5 + 0.5 * Math.Sin(angle));
        }
        return outline;
    }
}
