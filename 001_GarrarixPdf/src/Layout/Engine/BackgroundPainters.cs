/*
 * Builds painter closures that fill a rectangle on a PdfCanvas with a brush, an image,
 * caller-drawn vector content or a generated tiling pattern. The image and drawing painters first
 * clip to the rectangle. They then either place the content once, sized through the Fit rules and
 * positioned on the 3×3 grid from Cell, or tile it. Tiled and pattern output goes through
 * PatternCache.Get, which derives the pattern matrix from the rectangle's top-left corner and the
 * canvas transform. A cache is made per factory call and shared, under a lock, by every later call
 * of the returned closure.
 */
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Imaging;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>
/// Creates painters that fill a rectangle with a background fill, image, vector drawing
/// or decorative pattern. Tiled and pattern output shares tiling patterns cached for the
/// lifetime of a painter so their resources are emitted once and reused on every page.
/// </summary>
internal static class BackgroundPainters
{
    /// <summary>Fills the rectangle with a solid or gradient brush.</summary>
    public static Action<PdfCanvas, PdfRectangle> Fill(PdfBrush brush) => (canvas, rect) =>
        canvas.FillPath(PdfShapes.Rectangle(rect.Left, rect.Bottom, rect.Width, rect.Height), brush, PdfFillRule.NonZero);

    /// <summary>Paints an image into the rectangle according to <paramref name="fit"/> and <paramref name="align"/>.</summary>
    public static Action<PdfCanvas, PdfRectangle> Image(PdfImageXObject image, Fit fit, Anchor align, double dpi,
        ImageOrientation orientation = ImageOrientation.Normal)
    {
        // Created once per call to Image and captured by the closure, so every rectangle this
        // painter fills shares one cache, while separate Image calls never share one.
        PatternCache tiles = new();
        return (canvas, rect) => DrawImage(canvas, rect, image, fit, align, dpi, orientation, tiles);
    }

    /// <summary>
    /// Paints vector content into the rectangle. <paramref name="draw"/> receives the canvas
    /// and the box occupied by the content (origin and size in points); <paramref name="naturalWidth"/>
    /// and <paramref name="naturalHeight"/> are the content's unscaled size used for scaling and tiling.
    /// </summary>
    public static Action<PdfCanvas, PdfRectangle> Drawing(Action<PdfCanvas, double, double, double, double> draw,
        double naturalWidth, double naturalHeight, Fit fit, Anchor align)
    {
        PatternCache tiles = new();
        return (canvas, rect) =>
        {
            // Cover and Tile output can extend past the rectangle, so the clip trims it; EndPath
            // ends the path without painting it.
            canvas.Rectangle(rect.Left, rect.Bottom, rect.Width, rect.Height).Clip().EndPath();

            if (fit == Fit.Tile)
            {
                // Passing naturalHeight as the tile height puts the first tile's top-left corner
                // on the rectangle's top-left corner.
                PdfTilingPattern pattern = tiles.Get(canvas, rect, naturalHeight, matrix =>
                {
                    // The cell bounds and both step sizes equal the natural size, so tiles butt
                    // against each other with no gap or overlap.
                    PdfTilingPattern created = new(new PdfRectangle(0, 0, naturalWidth, naturalHeight), naturalWidth, naturalHeight, colored: true) { Matrix = matrix };
                    draw(created.Canvas, 0, 0, naturalWidth, naturalHeight);
                    return created;
                });
                canvas.FillPath(PdfShapes.Rectangle(rect.Left, rect.Bottom, rect.Width, rect.Height), new PdfPatternBrush(pattern), PdfFillRule.NonZero);
                return;
            }

            (double x, double y, double width, double height) = Placed(rect, naturalWidth, naturalHeight, fit, align);
            draw(canvas, x, y, width, height);
        };
    }

    /// <summary>
    /// Worked example: rect 200×100 at (0,0), natural 50×50, Center. Contain scales by min(4,2)=2
    /// to 100×100 at x=50, y=0. Cover scales by max(4,2)=4 to 200×200 at y=100−200−(100−200)/2=−50,
    /// centring the overflow.
    /// </summary>
    private static (double, double, double, double) Placed(PdfRectangle rect, double naturalWidth, double naturalHeight, Fit fit, Anchor align)
    {
        // Stretch ignores the natural aspect ratio and fills the rectangle exactly.
        if (fit == Fit.Stretch)
        {
            return (rect.Left, rect.Bottom, rect.Width, rect.Height);
        }

        (double width, double height) = fit switch
        {
            Fit.Cover => (naturalWidth, naturalHeight).Scale(Math.Max(rect.Width / naturalWidth, rect.Height / naturalHeight)),
            Fit.Contain => (naturalWidth, naturalHeight).Scale(Math.Min(rect.Width / naturalWidth, rect.Height / naturalHeight)),
            _ => (naturalWidth, naturalHeight),
        };
        (int ax, int ay) = Cell(align);
        // Column and row are 0, 1 or 2, so halving gives none, half or all of the leftover space.
        // Row counts down from the top edge, and a negative leftover (Cover) shifts the content
        // outward instead.
        return (rect.Left + ax * (rect.Width - width) / 2, rect.Top - height - ay * (rect.Height - height) / 2, width, height);
    }

    /// <summary>The image's natural size in points at the given source resolution.</summary>
    internal static (double Width, double Height) NaturalSize(PdfImageXObject image, double dpi, ImageOrientation orientation)
    {
        // Pixels are converted at 72 points per inch, e.g. 300 px at 150 dpi gives 144 pt.
        double width = image.Width * 72 / dpi;
        double height = image.Height * 72 / dpi;

        // Orientations that rotate by a quarter turn swap the displayed width and height.
        return orientation.SwapsWidthAndHeight() ? (height, width) : (width, height);
    }

    private static void DrawImage(PdfCanvas canvas, PdfRectangle rect, PdfImageXObject image, Fit fit, Anchor align,
        double dpi, ImageOrientation orientation, PatternCache tiles)
    {
        (double naturalWidth, double naturalHeight) = NaturalSize(image, dpi, orientation);

        canvas.Rectangle(rect.Left, rect.Bottom, rect.Width, rect.Height).Clip().EndPath();
        // The placement arithmetic matches Placed. Images go through DrawImageUpright with the
        // orientation's unit matrix so rotated or mirrored sources land upright in the computed
        // box.
        switch (fit)
        {
            case Fit.Stretch:
                canvas.DrawImageUpright(image, orientation.ToUnitMatrix(), rect.Left, rect.Bottom, rect.Width, rect.Height);
                break;
            case Fit.Tile:
            {
                PdfTilingPattern pattern = tiles.Get(canvas, rect, naturalHeight, matrix =>
                {
                    PdfTilingPattern created = new(new PdfRectangle(0, 0, naturalWidth, naturalHeight), naturalWidth, naturalHeight, colored: true) { Matrix = matrix };
                    // The tile is drawn at the cell origin; the pattern matrix supplies its
                    // position on the page.
                    created.Canvas.DrawImageUpright(image, orientation.ToUnitMatrix(), 0, 0, naturalWidth, naturalHeight);
                    return created;
                });
                canvas.FillPath(PdfShapes.Rectangle(rect.Left, rect.Bottom, rect.Width, rect.Height), new PdfPatternBrush(pattern), PdfFillRule.NonZero);
                break;
            }
            default:
            {
                (double width, double height) = fit switch
                {
                    Fit.Cover => (naturalWidth, naturalHeight).Scale(Math.Max(rect.Width / naturalWidth, rect.Height / naturalHeight)),
                    Fit.Contain => (naturalWidth, naturalHeight).Scale(Math.Min(rect.Width / naturalWidth, rect.Height / naturalHeight)),
                    _ => (naturalWidth, naturalHeight),
                };

                (int column, int row) = Cell(align);
                double x = rect.Left + column * (rect.Width - width) / 2;
                double y = rect.Top - height - row * (rect.Height - height) / 2;
                canvas.DrawImageUpright(image, orientation.ToUnitMatrix(), x, y, width, height);
                break;
            }
        }
    }

    /// <summary>Tiles a repeated pattern across the rectangle.</summary>
    public static Action<PdfCanvas, PdfRectangle> Pattern(PatternKind kind, double size, PdfColor color, PdfColor? background, double lineWidth)
    {
        PatternCache tiles = new();
        return (canvas, rect) =>
        {
            // size is the tile height, so the top row of cells starts at the rectangle's top edge.
            PdfTilingPattern pattern = tiles.Get(canvas, rect, size, matrix => CreatePattern(kind, size, color, background, lineWidth, matrix));
            canvas.FillPath(PdfShapes.Rectangle(rect.Left, rect.Bottom, rect.Width, rect.Height), new PdfPatternBrush(pattern), PdfFillRule.NonZero);
        };
    }

    private static PdfTilingPattern CreatePattern(PatternKind kind, double size, PdfColor color, PdfColor? background, double lineWidth, PdfMatrix matrix)
    {
        PdfTilingPattern pattern = new(new PdfRectangle(0, 0, size, size), size, size, colored: true) { Matrix = matrix };
        PdfCanvas cell = pattern.Canvas;

        // The background is painted first so the motif lies on top. Its own save/restore keeps the
        // fill colour from leaking into later drawing.
        if (background is { } fill)
        {
            cell.SaveState().SetFillColor(fill).Rectangle(0, 0, size, size).Fill().RestoreState();
        }

        // Both colours are set because Dots fills while every other kind strokes. This state,
        // including Guilloche's narrower width, is undone at the RestoreState below.
        cell.SaveState().SetStrokeColor(color).SetFillColor(color).SetLineWidth(lineWidth);

        switch (kind)
        {
            case PatternKind.Dots:
                cell.Circle(size / 2, size / 2, size * 0.15).Fill();
                break;
            case PatternKind.Lines:
                // The line runs one unit past each cell edge so the strokes of neighbouring tiles
                // join without a seam.
                cell.MoveTo(-1, size / 2).LineTo(size + 1, size / 2).Stroke();
                break;
            case PatternKind.Grid:
                cell.MoveTo(-1, size / 2).LineTo(size + 1, size / 2).Stroke();
                cell.MoveTo(size / 2, -1).LineTo(size / 2, size + 1).Stroke();
                break;
            case PatternKind.Hatch:
                // Three diagonals of slope 1, spaced one cell apart. The middle one crosses the
                // cell corner to corner, and the outer two cover the opposite corners where
                // neighbouring tiles' strokes meet.
                cell.MoveTo(-size, -size).LineTo(2 * size, 2 * size).Stroke();
                cell.MoveTo(-size, 0).LineTo(size, 2 * size).Stroke();
                cell.MoveTo(0, -size).LineTo(2 * size, size).Stroke();
                break;
            default:
                Guilloche(cell, size, lineWidth);
                break;
        }

        cell.RestoreState();
        return pattern;
    }

    private static void Guilloche(PdfCanvas cell, double size, double lineWidth)
    {
        // Each strand has 41 points across the cell.
        const int strands = 6, steps = 40;
        cell.SetLineWidth(lineWidth * 0.6);
        double amplitude = size * 0.4;

        for (int strand = 0; strand < strands; strand++)
        {
            // Phases step by π/6, so the six strands spread over half a period.
            double phase = strand * Math.PI / strands;
            for (int step = 0; step <= steps; step++)
            {
                // x runs from −0.05·size to 1.05·size, overshooting both edges; e.g. step 20 gives
                // 0.5·size.
                double x = (step / (double)steps * 1.1 - 0.05) * size;
                // The sine period equals the cell width, so each wave continues smoothly into the
                // next tile.
                double y = size / 2 + amplitude * Math.Sin(Math.PI * 2 * x / size + phase);

                if (step == 0)
                {
                    cell.MoveTo(x, y);
                }
                else
                {
                    cell.LineTo(x, y);
                }
            }

            cell.Stroke();
        }
    }

    /// <summary>
    /// Columns count left to right and rows top to bottom. Any anchor not listed, including
    /// BottomRight, maps to (2,2).
    /// </summary>
    internal static (int Column, int Row) Cell(Anchor anchor) => anchor switch
    {
        Anchor.TopLeft => (0, 0),
        Anchor.TopCenter => (1, 0),
        Anchor.TopRight => (2, 0),
        Anchor.LeftMiddle => (0, 1),
        Anchor.Center => (1, 1),
        Anchor.RightMiddle => (2, 1),
        Anchor.BottomLeft => (0, 2),
        Anchor.BottomCenter => (1, 2),
        _ => (2, 2),
    };

    private static (double, double) Scale(this (double Width, double Height) size, double factor) =>
        (size.Width * factor, size.Height * factor);

    /// <summary>
    /// Caches one tiling pattern per page pattern matrix, so a background is emitted once per
    /// matrix and reused on every page that shares it. The cache is bounded by the number of
    /// distinct page positions rather than by the page count.
    /// </summary>
    private sealed class PatternCache
    {
        private readonly System.Threading.Lock _lock = new();
        private readonly Dictionary<PdfMatrix, PdfTilingPattern> _patterns = new();

        public PdfTilingPattern Get(PdfCanvas canvas, PdfRectangle rect, double tileHeight, Func<PdfMatrix, PdfTilingPattern> create)
        {
            // The translation to the tile origin is composed with the canvas's current transform.
            // Rectangles at the same spot under the same transform therefore yield equal matrices
            // and hit the same entry.
            PdfMatrix matrix = PdfMatrix.Translation(rect.Left, rect.Top - tileHeight) * canvas.CurrentTransform;

            using System.Threading.Lock.Scope _ = _lock.EnterScope();

            // create runs while the lock is held, so concurrent callers build at most one pattern
            // per matrix and all receive that instance.
            if (!_patterns.TryGetValue(matrix, out PdfTilingPattern? pattern))
            {
                pattern = create(matrix);
                _patterns.Add(matrix, pattern);
            }

            return pattern;
        }
    }
}
