using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Imaging;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>A drawn copy: its natural size in point and how to render it.</summary>
internal sealed record BoxDrawing(double Width, double Height, Action<PdfCanvas, double, double, double, double> Draw);

/// <summary>One axis of an offset: a distance from a corner, or — when
/// FromEnd is set, from the other side of the box.  Percentages resolve
/// against the space the copies have to move in, as CSS defines it.</summary>
internal readonly record struct PicturePosition(bool FromEnd, Length Offset)
{
    public double Resolve(double box, double copy)
    {
        // Free space goes negative when the copy is larger than the box, so a percentage offset
        // then moves the copy the other way.
        var free = box - copy;
        var offset = Offset.ToPoints(free, 0d);
        // For example, a 200 pt box with a 50 pt copy leaves 150 pt free, so 20% gives 30 from the
        // start, or 120 with FromEnd.
        return FromEnd ? free - offset : offset;
    }
}

/// <summary>One picture layer: a raster, a drawn copy, or none for a swatch or
/// a gradient.  The copy size is computed on resolved values, here in
/// points, so the painter stays dimension-agnostic.  Draw trusts the axis
/// modes and offsets it is given; the caller resolves CSS's shorthands.</summary>
internal sealed class BoxPicture(
    PdfImageXObject image,
    ImageOrientation orientation,
    Fit fit,
    Length? width,
    Length? height,
    bool repeat,
    Anchor align,
    double dpi)
{
    public PdfImageXObject? Image => image;

    public BoxDrawing? Drawing { get; init; }

    public Fit Fit => fit;

    public bool Repeat => repeat;

    public Anchor Align => align;

    /// <summary>The copy's axis modes and its position: when set and differing
    /// from what {Repeat} implies, or when an offset is set, the copy is laid
    /// out axis by axis; otherwise {Repeat} and {Align} decide.</summary>
    public (PictureRepeat X, PictureRepeat Y)? Modes { get; init; }

    public (PicturePosition X, PicturePosition Y)? Offset { get; init; }

    /// <summary>More copies across one repeating axis than this, the copy is
    /// scaled up until no more than this many cover the box: the axis keeps
    /// its mode, only the tiles grow.</summary>
    internal const int MaxTilesAcross = 500;

    // Copies onto the same grid resolve to one pattern, so a repeated tile is
    // drawn once per transform, size and period.
    private readonly Dictionary<(PdfMatrix Ctm, double W, double H, double Ox, double Oy), PdfTilingPattern> _tiles = new();
    /// <summary>
    /// Draw may run from several threads at once, and the tile cache is read and filled only under
    /// this lock.
    /// </summary>
    private readonly Lock _lock = new();

    /// <summary>
    /// The fit modes size both axes themselves, so neither axis counts as automatic under them.
    /// </summary>
    private bool AutoWidth => fit is not (Fit.Stretch or Fit.Cover or Fit.Contain) && !width.HasValue;

    private bool AutoHeight => fit is not (Fit.Stretch or Fit.Cover or Fit.Contain) && !height.HasValue;

    /// <summary>The size one copy is drawn at, resolved against the box it is
    /// drawn in — stretched, proportional, or one axis with the other held from
    /// it.  Zero when the natural size is empty: the picture is not drawn.</summary>
    public (double Width, double Height) CopySize(double boxWidth, double boxHeight)
    {
        double w;
        double h;
        if (Drawing is { } drawing)
        {
            (w, h) = (drawing.Width, drawing.Height);
        }
        else if (image is not null)
        {
            (w, h) = BackgroundPainters.NaturalSize(image, dpi, orientation);
        }
        else
        {
            (w, h) = (0d, 0d);
        }
        // Returning here also keeps the divisions by w and h below from dividing by zero.
        if (w <= 0 || h <= 0) return (0d, 0d);

        switch (fit)
        {
            case Fit.Stretch:
                return (boxWidth, boxHeight);
            case Fit.Cover:
                {
                    var scale = Math.Max(boxWidth / w, boxHeight / h);
                    return (w * scale, h * scale);
                }
            case Fit.Contain:
                {
                    var scale = Math.Min(boxWidth / w, boxHeight / h);
                    return (w * scale, h * scale);
                }
        }

        double? pw = width is { } pwx ? pwx.ToPoints(boxWidth, 0d) : null;
        double? ph = height is { } phx ? phx.ToPoints(boxHeight, 0d) : null;
        // When only one size is given, the other follows from the natural proportions. For
        // example, a 200 × 100 natural size with a width of 50 gives a height of 25.
        return pw is { } fw
            ? (fw, ph is { } fh ? fh : h * fw / w)
            : ph is { } oh ? (w * oh / h, oh)
            : (w, h);
    }

    public void Draw(
        PdfCanvas canvas,
        double left,
        double bottom,
        double boxWidth,
        double boxHeight,
        PdfPath outline)
    {
        var (cw, ch) = CopySize(boxWidth, boxHeight);
        // Infinite or NaN sizes, which a zero-size box can produce in Cover or Contain, are
        // rejected along with empty ones.
        if (cw <= 0 || ch <= 0 || !double.IsFinite(cw) || !double.IsFinite(ch)
            || boxWidth <= 0 || boxHeight <= 0) return;

        // the modes Repeat implies; explicit modes that differ, or an
        // explicit offset, are laid out axis by axis in DrawPerAxis
        var modes = repeat
            ? (PictureRepeat.Repeat, PictureRepeat.Repeat)
            : (PictureRepeat.NoRepeat, PictureRepeat.NoRepeat);
        if (!Offset.HasValue && (!Modes.HasValue || Modes.GetValueOrDefault() == modes))
        {
            // Too minute to tile within the shared limit, the copy grows in
            // both axes until no more than MaxTilesAcross cover the box.
            if (repeat)
            {
                // For example, a 1000 pt box with a 1 pt copy gives a factor of 2, so 500 copies
                // of 2 pt each. Only factors above 1 change the size.
                var coarsen = Math.Max(boxWidth / MaxTilesAcross / cw, boxHeight / MaxTilesAcross / ch);
                if (coarsen > 1)
                {
                    cw *= coarsen;
                    ch *= coarsen;
                }
            }

            var (hx, hy) = BackgroundPainters.Cell(align);
            var rx = left + hx * (boxWidth - cw) / 2d;
            // A Cell factor of 0, 1 or 2 puts the copy at the start, centre or end of the axis. On
            // the vertical axis, 0 is the top.
            var ry = bottom + boxHeight - ch - hy * (boxHeight - ch) / 2d;
            canvas.SaveState();
            if (repeat)
            {
                // A pattern's matrix is taken in the page's default space, not the current one, so
                // the current transform is folded in. This is also why the cache key must hold it.
                var matrix = PdfMatrix.Translation(rx, ry) * canvas.CurrentTransform;
                PdfTilingPattern pattern;
                using (_lock.EnterScope())
                {
                    // The period equals the copy size here, so this key matches the one
                    // DrawPerAxis uses for repeat on both axes, and the two share cached patterns.
                    if (!_tiles.TryGetValue((matrix, cw, ch, cw, ch), out pattern!))
                    {
                        pattern = new PdfTilingPattern(new PdfRectangle(0, 0, cw, ch), cw, ch, true) { Matrix = matrix };
                        DrawCopy(pattern.Canvas, 0, 0, cw, ch);
                        _tiles[(matrix, cw, ch, cw, ch)] = pattern;
                    }
                }
                canvas.FillPath(outline, new PdfPatternBrush(pattern), PdfFillRule.NonZero);
            }
            else
            {
                canvas.ClipPath(outline, PdfFillRule.NonZero);
                DrawCopy(canvas, rx, ry, cw, ch);
            }
            canvas.RestoreState();
            return;
        }

        DrawPerAxis(canvas, left, bottom, boxWidth, boxHeight, outline, cw, ch, Modes ?? modes);
    }

    private void DrawCopy(PdfCanvas canvas, double x, double y, double w, double h)
    {
        if (Drawing is { } drawing)
        {
            // The saved state keeps anything the drawing changes from leaking into later painting.
            canvas.SaveState();
            drawing.Draw(canvas, x, y, w, h);
            canvas.RestoreState();
        }
        else if (image is not null)
        {
            canvas.DrawImageUpright(image, orientation.ToUnitMatrix(), x, y, w, h);
        }
    }

    /// <summary>Axis by axis: each axis has its own mode, and the copy sits by
    /// the explicit offset when there is one, else by the alignment.</summary>
    private void DrawPerAxis(PdfCanvas canvas, double left, double bottom, double boxWidth, double boxHeight,
        PdfPath outline, double w, double h, (PictureRepeat X, PictureRepeat Y) modes)
    {
        // Any repeating axis that would need more than MaxTilesAcross copies
        // grows the copy, in both axes alike, until it no longer does.
        if (modes.X != PictureRepeat.NoRepeat || modes.Y != PictureRepeat.NoRepeat)
        {
            var coarsen = Math.Max(
                modes.X == PictureRepeat.NoRepeat ? 0d : boxWidth / MaxTilesAcross / w,
                modes.Y == PictureRepeat.NoRepeat ? 0d : boxHeight / MaxTilesAcross / h);
            if (coarsen > 1)
            {
                w *= coarsen;
                h *= coarsen;
            }
        }

        // round fits a whole number of copies, at least one, across its axis;
        // with only one axis round and the other's size automatic, that other
        // keeps the copy's proportions
        var copy = w;
        var copyH = h;
        var width = copy;
        var height = copyH;
        if (modes.X == PictureRepeat.Round)
        {
            // For example, a 100 pt box with a 30 pt copy rounds 3.33 to 3, giving 33.33 pt per
            // copy. A copy over twice the box rounds to 0, and the floor of 1 then makes it fill
            // the box.
            width = boxWidth / Math.Max(1d, Math.Round(boxWidth / copy));
        }
        if (modes.Y == PictureRepeat.Round)
        {
            height = boxHeight / Math.Max(1d, Math.Round(boxHeight / copyH));
        }
        // For example, a 30 × 20 copy rounded to 33.33 wide becomes 22.22 high.
        if (modes.X == PictureRepeat.Round && modes.Y != PictureRepeat.Round && AutoHeight)
            height = copyH * width / copy;
        else if (modes.Y == PictureRepeat.Round && modes.X != PictureRepeat.Round && AutoWidth)
            width = copy * height / copyH;
        (h, w) = (height, width);

        // A repeated or spaced copy smaller than the box over MaxTilesAcross
        // is widened to that
        if (modes.X is PictureRepeat.Repeat or PictureRepeat.Space && boxWidth / MaxTilesAcross > w)
            w = boxWidth / MaxTilesAcross;
        if (modes.Y is PictureRepeat.Repeat or PictureRepeat.Space && boxHeight / MaxTilesAcross > h)
            h = boxHeight / MaxTilesAcross;

        var (hkx, hky) = BackgroundPainters.Cell(align);
        var originX = Offset?.X.Resolve(boxWidth, w) ?? hkx * (boxWidth - w) / 2d;
        var originY = Offset?.Y.Resolve(boxHeight, h) ?? hky * (boxHeight - h) / 2d;
        var (sx, dx) = TilePeriod(modes.X, boxWidth, w, originX);
        var (sy, py) = TilePeriod(modes.Y, boxHeight, h, originY);
        var left0 = left + dx;
        // Offsets are measured from the top, but PDF's y axis points up, so the copy's bottom edge
        // is taken from the box top.
        var bottom0 = bottom + boxHeight - h - py;

        canvas.SaveState();
        if (modes == (PictureRepeat.NoRepeat, PictureRepeat.NoRepeat))
        {
            // neither axis repeats: the copy is drawn once, clipped to the outline
            canvas.ClipPath(outline, PdfFillRule.NonZero);
            DrawCopy(canvas, left0, bottom0, w, h);
        }
        else
        {
            var matrix = PdfMatrix.Translation(left0, bottom0) * canvas.CurrentTransform;
            PdfTilingPattern pattern;
            using (_lock.EnterScope())
            {
                if (!_tiles.TryGetValue((matrix, w, h, sx, sy), out pattern!))
                {
                    // the pattern's steps are the tiling period, so the gaps
                    // between spaced copies and the isolation of a lone copy
                    // on a non-repeating axis stay in the pattern
                    pattern = new PdfTilingPattern(
                        new PdfRectangle(0, 0, w, h),
                        sx,
                        sy,
                        true) { Matrix = matrix };
                    DrawCopy(pattern.Canvas, 0, 0, w, h);
                    _tiles[(matrix, w, h, sx, sy)] = pattern;
                }
            }
            canvas.FillPath(outline, new PdfPatternBrush(pattern), PdfFillRule.NonZero);
        }
        canvas.RestoreState();
    }

    /// <summary>One axis's tiling step and the copy's first offset.  CSS's
    /// space keyword: when two or more full copies fit, they start at the box
    /// edge separated by equal gaps; otherwise the lone copy stays at its
    /// position, as with no repeat.  Every other axis packs copies at their
    /// own size from the position.</summary>
    internal static (double Step, double First) TilePeriod(PictureRepeat mode, double box, double copy, double start)
    {
        if (mode == PictureRepeat.NoRepeat)
        {
            // the step past the box is what separates the lone copy in the
            // matrix of a pattern the caller tiles
            return (box + copy + 1, start);
        }

        if (mode != PictureRepeat.Space) return (copy, start);

        // For example, a 100 pt box with a 30 pt copy fits 3 copies with gaps of (100 − 90) / 2 =
        // 5, so the step is 35 and the copies sit at 0, 35 and 70.
        var count = Math.Floor(box / copy);
        // With fewer than two full copies, space falls back to the lone-copy step and keeps the
        // given position.
        return count >= 2 ? (copy + (box - count * copy) / (count - 1), 0) : (box + copy + 1, start);
    }
}
