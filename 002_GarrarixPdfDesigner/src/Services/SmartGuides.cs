namespace Garrarix.Pdf.Designer.Services;

/// <summary>A line the canvas draws next to an edit, in page points.</summary>
/// <param name="Axis">The line's orientation.</param>
/// <param name="Position">Its position along the other axis.</param>
/// <param name="Start">Where the line begins.</param>
/// <param name="End">Where it ends.</param>
public sealed record SmartGuideLine(GuideAxis Axis, double Position, double Start, double End);

/// <summary>
/// Adds neighbour edges to snapping.
/// </summary>
public static class SmartGuides
{
    /// <summary>Snaps the box, gathering every guide a move can reach: the manual ones, the page's centres, and every other element's edges and centres.</summary>
    /// <param name="box">The frame the gesture has proposed.</param>
    /// <param name="handle">Which handle is moving, or negative while the box moves whole.</param>
    /// <param name="guides">The manual guides.</param>
    /// <param name="neighbours">The other elements, as the canvas sees them.</param>
    /// <param name="pageWidth">The page's width in points.</param>
    /// <param name="pageHeight">The page's height in points.</param>
    /// <param name="tolerance">How close a guide must be to snap, in points.</param>
    /// <returns>The snapped frame and the lines to draw against it.</returns>
    public static (PageBox Box, IReadOnlyList<SmartGuideLine> Lines) Snap(PageBox box, int handle,
        IReadOnlyList<Guide> guides, IReadOnlyList<PageBox> neighbours, double pageWidth, double pageHeight,
        double tolerance)
    {
        ArgumentNullException.ThrowIfNull(guides);
        ArgumentNullException.ThrowIfNull(neighbours);

        var candidates = Candidates(neighbours, pageWidth, pageHeight);
        var all = new List<Guide>(guides);
        all.AddRange(candidates.Select(c => c.Guide));
        var snapped = handle < 0 ? Snapping.Move(box, all, tolerance) : Snapping.Resize(box, handle, all, tolerance);

        var edges = new[] { snapped.X, snapped.X + snapped.Width / 2, snapped.X + snapped.Width };
        var ordinates = new[] { snapped.Y, snapped.Y + snapped.Height / 2, snapped.Y + snapped.Height };

        var lines = new Dictionary<(GuideAxis Axis, double Position), SmartGuideLine>();
        foreach (var (guide, neighbour) in candidates)
        {
            var landed = (guide.Axis == GuideAxis.Vertical ? edges : ordinates).Any(e => Math.Abs(e - guide.Position) < 0.01);
            if (!landed)
            {
                continue;
            }

            double start, end;
            if (neighbour is { } b)
            {
                start = guide.Axis == GuideAxis.Vertical ? Math.Min(snapped.Y, b.Y) : Math.Min(snapped.X, b.X);
                end = guide.Axis == GuideAxis.Vertical
                    ? Math.Max(snapped.Y + snapped.Height, b.Y + b.Height)
                    : Math.Max(snapped.X + snapped.Width, b.X + b.Width);
            }
            else
            {
                start = 0;
                end = guide.Axis == GuideAxis.Vertical ? pageHeight : pageWidth;
            }

            var key = (guide.Axis, Math.Round(guide.Position, 2));
            if (lines.TryGetValue(key, out var existing))
            {
                start = Math.Min(start, existing.Start);
                end = Math.Max(end, existing.End);
            }

            lines[key] = new SmartGuideLine(guide.Axis, guide.Position, start, end);
        }

        return (snapped, lines.Values.ToList());
    }

    /// <summary>The edges and centres a move can land on: the page's, then each element's, keeping which element each came from.</summary>
    private static List<(Guide Guide, PageBox? Owner)> Candidates(IReadOnlyList<PageBox> neighbours,
        double pageWidth, double pageHeight)
    {
        var guides = new List<(Guide, PageBox?)>();
        if (pageWidth > 0 && pageHeight > 0)
        {
            guides.Add((new Guide(GuideAxis.Vertical, pageWidth / 2), null));
            guides.Add((new Guide(GuideAxis.Horizontal, pageHeight / 2), null));
        }

        foreach (var n in neighbours)
        {
            if (!double.IsFinite(n.X) || !double.IsFinite(n.Y) || n.Width < 0 || n.Height < 0)
            {
                continue;
            }

            guides.Add((new Guide(GuideAxis.Vertical, n.X), n));
            guides.Add((new Guide(GuideAxis.Vertical, n.X + n.Width / 2), n));
            guides.Add((new Guide(GuideAxis.Vertical, n.X + n.Width), n));
            guides.Add((new Guide(GuideAxis.Horizontal, n.Y), n));
            guides.Add((new Guide(GuideAxis.Horizontal, n.Y + n.Height / 2), n));
            guides.Add((new Guide(GuideAxis.Horizontal, n.Y + n.Height), n));
        }

        return guides;
    }
}
