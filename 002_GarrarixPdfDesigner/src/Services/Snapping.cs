/*
 * Snaps a label's page box to guide lines. Move shifts the whole box so that its left, centre or
 * right (and top, middle or bottom) lands on a guide. Resize snaps only the edges that the dragged
 * handle owns. Both use Nearest, so one tolerance and one nearest-wins rule apply to each drag.
 */
namespace Garrarix.Pdf.Designer.Services;

/// <summary>A label's edge or centre near a guide pulls onto it.</summary>
public sealed record Guide(GuideAxis Axis, double Position);

public sealed class MarginChangeEventArgs : EventArgs
{
    public MarginChangeEventArgs(int pageNumber, MarginSide side, double points)
    {
        PageNumber = pageNumber;
        Side = side;
        Points = points;
    }

    public int PageNumber { get; }

    public MarginSide Side { get; }

    public double Points { get; }
}

public sealed class GuideEventArgs : EventArgs
{
    public GuideEventArgs(Guide guide) => Guide = guide;

    public Guide Guide { get; }
}

public sealed class GuidesClearedEventArgs : EventArgs
{
    public GuidesClearedEventArgs(IReadOnlyList<Guide> guides) => Guides = guides;

    public IReadOnlyList<Guide> Guides { get; }
}

/// <summary>The snapping rule, which has to be one rule for moving and resizing.</summary>
public static class Snapping
{
    public const double Distance = 6;

    public static PageBox Move(PageBox box, IReadOnlyList<Guide> guides, double tolerance)
    {
        ArgumentNullException.ThrowIfNull(guides);

        // Each axis is snapped on its own, so a box can snap on both axes at once or on only one.
        var dx = Nearest(guides, GuideAxis.Vertical, tolerance, box.X, box.X + box.Width / 2, box.X + box.Width);
        var dy = Nearest(guides, GuideAxis.Horizontal, tolerance, box.Y, box.Y + box.Height / 2, box.Y + box.Height);
        return box with { X = box.X + dx, Y = box.Y + dy };
    }

    public static PageBox Resize(PageBox box, int handle, IReadOnlyList<Guide> guides, double tolerance)
    {
        ArgumentNullException.ThrowIfNull(guides);

        var left = box.X;
        var top = box.Y;
        var right = box.X + box.Width;
        var bottom = box.Y + box.Height;

        // Handles are numbered 0 to 2 along the top, 3 and 4 on the left and right sides, and 5 to
        // 7 along the bottom, so 0, 3 and 5 carry the left edge.
        if (handle is 0 or 3 or 5)
        {
            // Clamping to right - 2 keeps the box at least 2 wide, even when the guide lies past
            // the opposite edge.
            left = Math.Min(left + Nearest(guides, GuideAxis.Vertical, tolerance, left), right - 2);
        }

        if (handle is 2 or 4 or 7)
        {
            right = Math.Max(right + Nearest(guides, GuideAxis.Vertical, tolerance, right), left + 2);
        }

        if (handle is 0 or 1 or 2)
        {
            top = Math.Min(top + Nearest(guides, GuideAxis.Horizontal, tolerance, top), bottom - 2);
        }

        if (handle is 5 or 6 or 7)
        {
            bottom = Math.Max(bottom + Nearest(guides, GuideAxis.Horizontal, tolerance, bottom), top + 2);
        }

        return box with { X = left, Y = top, Width = right - left, Height = bottom - top };
    }

    /// <summary>The smallest adjustment that puts one of the edges on a guide line, or none inside the tolerance.</summary>
    private static double Nearest(IReadOnlyList<Guide> guides, GuideAxis axis, double tolerance, params ReadOnlySpan<double> edges)
    {
        var best = double.PositiveInfinity;
        foreach (var guide in guides)
        {
            if (guide.Axis != axis)
            {
                continue;
            }
            foreach (var edge in edges)
            {
                var adjustment = guide.Position - edge;
                // The strict < keeps the first of equally near candidates. With edges 100 and 110,
                // guides at 104 and 106 and tolerance 6, the adjustments 4 and -4 tie, so 4 wins.
                if (Math.Abs(adjustment) <= tolerance && Math.Abs(adjustment) < Math.Abs(best))
                {
                    best = adjustment;
                }
            }
        }
        // With no guide within tolerance, best stays infinite and becomes a zero shift.
        return double.IsFinite(best) ? best : 0;
    }
}
