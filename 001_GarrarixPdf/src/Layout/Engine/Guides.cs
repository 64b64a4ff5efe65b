using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>
/// The view-only decoration of a laid-out run: the nonprinting guides — the fold
/// lines and the alignment grid — drawn as a screen-only background artifact.
/// A page that needs no guides carries none.
/// </summary>
internal static class Guides
{
    /// <summary>No grid closer together than this.</summary>
    public const double MinimumGridStep = 1;

    // The guide colour, a teal in sRGB.
    private static readonly PdfColor Color = DeviceRgb.FromHex("#00a3e0");

    /// <summary>Every page's guides, in one pass — the whole-document form of
    /// <see cref="AddPage"/>.</summary>
    public static void Add(LayoutRun run)
    {
        foreach (var page in run.Pages)
        {
            AddPage(page);
        }
    }

    /// <summary>One page's guides: its fold lines when the fold asks for guides, and
    /// the grid lines across its content area.</summary>
    public static void AddPage(LaidOutPage page)
    {
        // Everything collects here first so that a page gets one group at most.
        var paint = new List<Drawn>();

        if (page.Fold is { Guides: true } fold)
        {
            // The fold positions depend on whether the page is even or odd.
            foreach (var x in fold.Folds(page.Size.Width, page.Info.IsEven))
            {
                paint.Add(new RulePaint(x, 0, x, page.Size.Height, Color, 0.5));
            }
        }
        // A step below the minimum, including zero or a negative step, draws no grid.
        if (page.ShownGrid >= MinimumGridStep)
        {
            var area = page.ContentArea;
            // The first line sits one step below the top of the area. The tolerance lets a line
            // fall exactly on the bottom despite rounding accumulated over the steps.
            for (var y = area.Y + page.ShownGrid; y <= area.Bottom + 1e-6; y += page.ShownGrid)
            {
                paint.Add(new RulePaint(area.X, y, area.Right, y, Color, 0.2));
            }
        }
        // A page with nothing to paint gets no empty group.
        if (paint.Count > 0)
        {
            page.Over.Add(new Group(paint, 0, 0)
            {
                Visibility = Visibility.ScreenOnly,
                // The artifact's bounds are the whole page, not only its content area.
                Artifact = ArtifactKind.Background,
                ArtifactBounds = new Rect(0, 0, page.Size.Width, page.Size.Height)
            });
        }
    }
}
