/*
 * Rasterizes PDF paint into ink separations: one byte plane per colorant, with Cyan, Magenta,
 * Yellow and Black at fixed indices 0 to 3 and spot colorants appended by name. A fill writes
 * coverage into a shared shape buffer and widens a dirty rectangle. Then either PaintShape
 * composites ink through that shape pixel by pixel, or TakeShapeAsClip turns it into a ClipMask,
 * and each clears the shape so the next fill starts empty. Transparency groups are child rasters
 * with their own coverage buffer, made by Group or MaskGroup and merged back with Composite. Most
 * loops add estimated cost to Work and stop once it passes Budget.
 */
using Garrarix.Pdf.Imaging.Codecs;
using Garrarix.Pdf.Graphics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Garrarix.Pdf.Tools;

internal sealed partial class InkRaster
{
    /// <summary>
    /// One Width*Height byte array per colorant, holding tints from 0 to 255; index i pairs with
    /// _names[i].
    /// </summary>
    private readonly List<byte[]> _planes;
    private readonly List<string> _names;
    /// <summary>
    /// Per-pixel coverage of the current fill, from 0 to 255. Only pixels inside the dirty
    /// rectangle may be nonzero, because ClearShape wipes just that box.
    /// </summary>
    private readonly byte[] _shape;
    private readonly CancellationToken _cancellationToken;
    /// <summary>
    /// Created by PaintPixel the first time an all-planes ink is painted. It records those marks so
    /// that any spot plane added later by PlaneOf starts as a clone of it rather than blank.
    /// </summary>
    private byte[]? _unseenSpot;
    /// <summary>
    /// Bounding box of nonzero shape pixels. ResetDirty inverts it (left and top at int.MaxValue)
    /// so HasShape reads false until Touch grows it.
    /// </summary>
    private int _dirtyLeft;
    private int _dirtyTop;
    private int _dirtyRight;
    private int _dirtyBottom;
    /// <summary>
    /// Accumulated group coverage per pixel; its presence is what makes PaintPixel and Paint use
    /// group compositing.
    /// </summary>
    private byte[]? _groupAlpha;
    /// <summary>
    /// Snapshot of the planes when the group opened. It stays index-aligned with _planes because
    /// PlaneOf appends to both, and it serves as the knockout backdrop and as the backdrop
    /// Composite subtracts.
    /// </summary>
    private List<byte[]>? _initial;
    private byte[]? _initialUnseen;
    private bool _isolated;
    private bool _knockout;

    /// <summary>
    /// Cap on plane count; past it, new colorants fold into the last plane.
    /// </summary>
    public const int MaxPlanes = 68;
    /// <summary>
    /// The same 2 and 8 are charged per pixel as literals in Composite and the two PaintShape
    /// overloads.
    /// </summary>
    public const int PaintCost = 2;
    public const int ImagePixelCost = 8;
    public int Width { get; }
    public int Height { get; }
    public int PlaneCount => _planes.Count;
    public IReadOnlyList<string> Names => _names;
    /// <summary>Fixed process planes first, then every spot plane in the order it was added.</summary>
    public IReadOnlyList<byte[]> Planes => _planes;
    public bool HasShape => _dirtyRight >= _dirtyLeft && _dirtyBottom >= _dirtyTop;
    public long Work { get; private set; }
    public long Budget { get; }
    public InkColorManagement? Color { get; set; }
    /// <summary>
    /// Strictly greater, so a run that lands exactly on Budget can still continue.
    /// </summary>
    public bool Exhausted => Work > Budget;

    /// Spends bounded estimated work without changing page paths.
    public void Spend(long amount) => Work += Math.Max(0, amount);

    /// <summary>True once a colorant could not get its own plane and was folded into the last one.</summary>
    public bool Folded { get; private set; }
    /// <summary>
    /// PaintPixel treats every value from Hue upward as non-separable, so the enum's order matters.
    /// </summary>
    public InkBlendMode Blend { get; set; }
    public InkIntent Intent { get; set; }
    /// <summary>
    /// When set, PaintPixel multiplies each pixel's alpha by the mask value at that pixel.
    /// </summary>
    public SoftMaskPlane? SoftMask { get; set; }
    /// Group coverage per pixel; null when this raster is not a group.
    public byte[]? GroupAlpha => _groupAlpha;

    public CancellationToken CancellationToken => _cancellationToken;
    /// Lets long loops stop cooperatively without inventing a second failure result.
    public void ThrowIfCancelled() => _cancellationToken.ThrowIfCancellationRequested();

    /// Maps a colorant to its plane, folding into the last plane once capacity runs out.
    public int PlaneOf(string colorant)
    {
        // Process names never allocate, even when capacity is exhausted.
        var builtIn = colorant switch { "Cyan" => 0, "Magenta" => 1, "Yellow" => 2, "Black" => 3, _ => -1 };
        if (builtIn >= 0) return builtIn;
        // The search starts at 4, so only spot names are looked up; process names were already
        // resolved above.
        var existing = _names.IndexOf(colorant, 4);
        if (existing >= 0) return existing;
        var allocated = _planes.Count;
        // The memory estimate counts the existing planes plus two more buffers, and one more when
        // the unseen plane exists. At 10000×10000 (1e8 bytes a plane) with no unseen plane, 9
        // planes gives 11e8 > 2^30, so a tenth colorant folds.
        if (allocated >= MaxPlanes || (allocated + 2L + (_unseenSpot is null ? 0 : 1)) * _shape.Length > MaxRasterBytes)
        { Folded = true; return _planes.Count - 1; }
        _names.Add(colorant);
        // Seeding from the unseen plane keeps earlier all-planes marks visible in the new
        // colorant.
        _planes.Add(_unseenSpot is null ? new byte[Width * Height] : (byte[])_unseenSpot.Clone());
        // Adding to the snapshot as well keeps knockout lookups by plane index in bounds.
        _initial?.Add(_initialUnseen is null ? new byte[Width * Height] : (byte[])_initialUnseen.Clone());
        return _planes.Count - 1;
    }

    /// Opens a transparency group over a region, seeded with the backdrop unless isolated.
    public InkRaster Group(int left, int top, int width, int height, bool isolated, bool knockout, long budget)
    {
        // The child covers only the region, with its own budget and all-zero group coverage.
        var group = new InkRaster(width, height, budget, _cancellationToken) { Color = Color, _isolated = isolated, _knockout = knockout,
            _groupAlpha = new byte[width * height] };
        // Spot names are copied in order so child spot planes line up with the parent's, which
        // Composite later matches by name.
        for (var plane = 4; plane < _names.Count; plane++)
        { group._names.Add(_names[plane]); group._planes.Add(new byte[width * height]); }
        if (!isolated)
        {
            // Pixels of the region that fall outside this raster stay zero in the child.
            for (var i = 0; i < _planes.Count; i++) CopyRegion(_planes[i], group._planes[i], left, top, width, height);
            if (_unseenSpot is not null)
            {
                group._unseenSpot = new byte[width * height];
                CopyRegion(_unseenSpot, group._unseenSpot, left, top, width, height);
            }
            // Knockout resets to the group's initial backdrop, not current bands.
            group._initial = [.. group._planes.Select(plane => (byte[])plane.Clone())];
            group._initialUnseen = group._unseenSpot is null ? null : (byte[])group._unseenSpot.Clone();
            // The backdrop copy is charged to this raster, not to the group.
            Work += (long)width * height * _planes.Count;
        }
        return group;
    }

    /// True transparency group whose shape comes from painting, not process luminance.
    public static InkRaster MaskGroup(int width, int height, Func<InkRaster, InkValue?>? backdrop, bool knockout, long budget,
        CancellationToken cancellationToken, InkColorManagement? color = null)
    {
        // A null backdrop makes the group isolated and leaves its planes zero with no snapshot.
        var group = new InkRaster(width, height, budget, cancellationToken)
        { Color = color, _isolated = backdrop is null, _knockout = knockout, _groupAlpha = new byte[width * height] };
        if (backdrop is not null)
        {
            // The callback receives the new group, and a null result counts as unpainted
            // everywhere.
            var ink = backdrop(group) ?? InkValue.None;
            for (var i = 0; i < group._planes.Count; i++)
            {
                var value = Source(ink, i, out var painted);
                // Each plane is filled uniformly with the backdrop tint. For example 0.5 gives
                // Math.Round(127.5), which is 128 under banker's rounding, and unpainted planes
                // get 0.
                Array.Fill(group._planes[i], (byte)Math.Round(Math.Clamp(painted ? value : 0d, 0d, 1d) * 255d));
            }
            group._initial = [.. group._planes.Select(plane => (byte[])plane.Clone())];
            // Unlike Group, the fill cost here is charged to the group itself.
            group.Work += (long)width * height * group._planes.Count;
        }
        return group;
    }

    /// Composites a finished group back onto this raster through its group coverage.
    public void Composite(InkRaster group, int left, int top, double alpha, ClipMask? clip)
    {
        var groupAlpha = group._groupAlpha;
        // Writing !(alpha > 0) also rejects NaN.
        if (groupAlpha is null || !(alpha > 0) || Exhausted) return;
        var targets = new int[group._planes.Count];
        // Resolving by name can allocate or fold planes here, so values and paintedPlanes are
        // sized only after this loop.
        for (var plane = 0; plane < targets.Length; plane++) targets[plane] = PlaneOf(group._names[plane]);
        var values = new double[_planes.Count];
        var paintedPlanes = new bool[_planes.Count];
        foreach (var target in targets) paintedPlanes[target] = true;
        // ink keeps a reference to values, so clearing and refilling values for each pixel changes
        // what PaintPixel sees without a new allocation.
        var ink = new InkValue(values, paintedPlanes, false);
        for (var row = 0; row < group.Height; row++)
        {
            var y = row + top;
            if (y < 0 || y >= Height) continue;
            _cancellationToken.ThrowIfCancellationRequested();
            for (var col = 0; col < group.Width; col++)
            {
                var x = col + left;
                var source = row * group.Width + col;
                var coverage = groupAlpha[source] / 255d;
                // Pixels off this raster, with zero group coverage, or outside the clip are
                // skipped.
                if (x < 0 || x >= Width || coverage <= 0 || clip is not null && !clip.Contains(x, y)) continue;
                Array.Clear(values);
                for (var plane = 0; plane < targets.Length; plane++)
                {
                    var tint = group._planes[plane][source] / 255d;
                    // Non-isolated groups hold backdrop plus source; recover the source contribution.
                    if (!group._isolated && group._initial is { } initial)
                    {
                        var backdrop = initial[plane][source] / 255d;
                        // Undoes the group's blend toward its backdrop. With backdrop 0.2, stored
                        // tint 0.5 and coverage 0.5, the source is 0.2 + 0.3/0.5 = 0.8.
                        tint = Math.Clamp(backdrop + (tint - backdrop) / coverage, 0d, 1d);
                    }
                    // Several child planes can fold into one target; the darkest tint wins.
                    values[targets[plane]] = Math.Max(values[targets[plane]], tint);
                }
                // Coverage then works as alpha, and overprint is always off for the merge.
                PaintPixel(y * Width + x, ink, alpha * coverage, false, 0);
            }
            // Rows outside the raster are skipped before this charge, so they cost nothing; a
            // break after it can leave the group partly merged.
            Work += 2L * group.Width;
            if (Exhausted) break;
        }
    }

    /// Soft-mask luminosity and isolated-group input without pretending RGB can recompose colorants.
    public double Luminosity(int index)
    {
        // A plain CMYK-to-RGB estimate that ignores spot planes. Cyan 255 with no black gives red
        // 0, green 1 and blue 1, so a luminosity of 0.70.
        var black = _planes[3][index] / 255d;
        var red = 1 - Math.Min(1d, _planes[0][index] / 255d + black);
        var green = 1 - Math.Min(1d, _planes[1][index] / 255d + black);
        var blue = 1 - Math.Min(1d, _planes[2][index] / 255d + black);
        return 0.30d * red + 0.59d * green + 0.11d * blue;
    }

    /// <summary>
    /// Copies a width×height window at left,top of a full-size plane into a compact buffer, leaving
    /// entries outside the raster untouched.
    /// </summary>
    private void CopyRegion(byte[] source, byte[] destination, int left, int top, int width, int height)
    {
        for (var row = 0; row < height; row++)
        {
            var y = row + top;
            if (y < 0 || y >= Height) continue;
            for (var col = 0; col < width; col++)
            {
                var x = col + left;
                if (x >= 0 && x < Width) destination[row * width + col] = source[y * Width + x];
            }
        }
    }

    /// Fills a path's painted or noncoincident interior; overlapping shades never stack.
    public void FillPolygons(List<List<PdfPoint>> polygons, bool evenOdd, byte value = 255)
    {
        // Scanline fill with binary coverage: every pixel whose centre lies inside the path
        // receives value.
        var edges = new List<Edge>();
        var minY = double.MaxValue; var maxY = double.MinValue;
        var minX = double.MaxValue; var maxX = double.MinValue;
        foreach (var polygon in polygons)
            for (var index = 0; index < polygon.Count; index++)
            {
                // Wrapping to index 0 closes each polygon, and every vertex is a first point once,
                // so minX and maxX see all of them.
                var first = polygon[index]; var second = polygon[(index + 1) % polygon.Count];
                // One non-finite coordinate abandons the whole fill before any work is charged.
                if (!double.IsFinite(first.X) || !double.IsFinite(first.Y) ||
                    !double.IsFinite(second.X) || !double.IsFinite(second.Y)) return;
                minX = Math.Min(minX, first.X); maxX = Math.Max(maxX, first.X);
                // Horizontal edges never cross a scanline centre and would divide by zero below.
                if (first.Y == second.Y) continue;
                // Edges are stored top-down, with Direction +1 for those that ran downward and -1
                // for the rest, so the nonzero rule can sum them.
                edges.Add(first.Y < second.Y
                    ? new Edge(first.X, first.Y, second.X, second.Y, 1)
                    : new Edge(second.X, second.Y, first.X, first.Y, -1));
                minY = Math.Min(minY, Math.Min(first.Y, second.Y));
                maxY = Math.Max(maxY, Math.Max(first.Y, second.Y));
            }
        Work += edges.Count;
        if (edges.Count == 0 || Exhausted) return;
        // Rows are widened by half a pixel around the y range and clamped to the raster.
        var top = (int)Math.Max(0, Math.Floor(minY - 0.5));
        var bottom = (int)Math.Min(Height - 1, Math.Ceiling(maxY + 0.5));
        var left = (int)Math.Max(0, Math.Floor(minX));
        var right = (int)Math.Min(Width - 1, Math.Ceiling(maxX));
        if (top > bottom || left > right) return;
        // Sorting by top lets the sweep activate edges with a single forward index.
        edges.Sort((x, y) => x.Y0.CompareTo(y.Y0));
        var activeEdges = new List<Edge>(); var intersections = new List<(double X, int Direction)>();
        var index0 = 0;
        for (var y = top; y <= bottom; y++)
        {
            _cancellationToken.ThrowIfCancellationRequested();
            var sampleY = y + 0.5;
            while (index0 < edges.Count && edges[index0].Y0 <= sampleY) activeEdges.Add(edges[index0++]);
            // An edge covers the half-open range [Y0, Y1), so a vertex shared by two edges is
            // crossed once, not twice.
            activeEdges.RemoveAll(edge => edge.Y1 <= sampleY);
            Work += activeEdges.Count + 1;
            if (Exhausted) return;
            intersections.Clear();
            foreach (var edge in activeEdges)
                if (edge.Y0 <= sampleY && sampleY < edge.Y1)
                    intersections.Add((edge.X0 + (sampleY - edge.Y0) * (edge.X1 - edge.X0) / (edge.Y1 - edge.Y0), edge.Direction));
            // With fewer than two crossings there is no span to fill.
            if (intersections.Count < 2) continue;
            intersections.Sort((a, b) => a.X.CompareTo(b.X));
            var winding = 0;
            var rowOffset = y * Width;
            for (var crossing = 0; crossing < intersections.Count - 1; crossing++)
            {
                // Even-odd counts every crossing, while nonzero sums directions; the span up to
                // the next crossing is inside when the count is odd or the sum is nonzero.
                winding += evenOdd ? 1 : intersections[crossing].Direction;
                if (evenOdd ? (winding & 1) == 0 : winding == 0) continue;
                // A pixel is filled when its centre x+0.5 lies in [xa, xb). For xa = 2.3 and xb =
                // 5.5 this gives runLeft 2 and runRight 4.
                var runLeft = (int)Math.Max(left, Math.Ceiling(intersections[crossing].X - 0.5));
                var runRight = (int)Math.Min(right, Math.Ceiling(intersections[crossing + 1].X - 0.5) - 1);
                // Keeping the maximum means overlapping subpaths never raise coverage past value.
                for (var x = runLeft; x <= runRight; x++) if (_shape[rowOffset + x] < value) _shape[rowOffset + x] = value;
                if (runLeft <= runRight)
                {
                    Work += runRight - runLeft + 1;
                    // Touch is called only for nonempty runs, so the dirty box holds every written
                    // pixel.
                    Touch(runLeft, y, runRight, y);
                }
            }
        }
    }

    /// Marks the whole clipped raster as shape, as for a shading fill.
    public void FillAll(ClipMask? clip)
    {
        int left, top, right, bottom;
        // Only the clip's bounding rectangle is used here; the PaintShape overloads test
        // clip.Contains pixel by pixel later.
        if (clip is not null) (left, top, right, bottom) = Intersect(0, 0, Width - 1, Height - 1, clip);
        else (left, top, right, bottom) = (0, 0, Width - 1, Height - 1);
        if (left > right || top > bottom) return;
        for (var y = top; y <= bottom; y++) Array.Fill(_shape, (byte)255, y * Width + left, right - left + 1);
        Work += (long)(right - left + 1) * (bottom - top + 1);
        Touch(left, top, right, bottom);
    }

    /// Converts the shape to a clip, falling back to its bounding box when the mask would not fit.
    public ClipMask TakeShapeAsClip(ClipMask? parent, long maskBytesAvailable, out bool approximated)
    {
        approximated = false;
        if (!HasShape) return ClipMask.Empty;
        int left, top, right, bottom;
        // The scan is limited to the dirty box inside the parent's bounds.
        if (parent is not null) (left, top, right, bottom) = Intersect(_dirtyLeft, _dirtyTop, _dirtyRight, _dirtyBottom, parent);
        else (left, top, right, bottom) = (_dirtyLeft, _dirtyTop, _dirtyRight, _dirtyBottom);
        // True when the dirty box reaches every edge of the parent's rectangle.
        var wholeParent = parent is not null && _dirtyLeft <= parent.Left &&
            _dirtyTop <= parent.Top && _dirtyRight >= parent.Right && _dirtyBottom >= parent.Bottom;
        var minX = int.MaxValue; var minY = int.MaxValue; var maxX = int.MinValue; var maxY = int.MinValue;
        for (var y = top; y <= bottom; y++)
        {
            var offset = y * Width;
            for (var x = left; x <= right; x++)
                if (_shape[offset + x] != 0 && (parent is null || parent.Contains(x, y)))
                { minX = Math.Min(minX, x); maxX = Math.Max(maxX, x); minY = Math.Min(minY, y); maxY = Math.Max(maxY, y); }
        }
        if (left <= right && top <= bottom) Work += (long)(right - left + 1) * (bottom - top + 1);
        // No painted pixel lies inside the parent, so the result is empty.
        if (maxX < minX) { ClearShape(); return ClipMask.Empty; }
        var fullBoxes = true;
        var oneSidePartial = false;
        // True when the tight painted bounds equal the parent's rectangle exactly.
        var inheritRoundedParent = parent is not null && parent.Left == minX && parent.Top == minY &&
            parent.Right == maxX && parent.Bottom == maxY;
        // The scan stops once fullBoxes is false and an unpainted in-parent pixel has been seen,
        // because both answers are then settled.
        for (var y = minY; y <= maxY && (fullBoxes || !oneSidePartial); y++)
        {
            var offset = y * Width;
            for (var x = minX; x <= maxX; x++)
            {
                var inParent = parent is null || parent.Contains(x, y);
                var painted = _shape[offset + x] != 0;
                fullBoxes &= inParent && painted;
                oneSidePartial |= inParent && !painted;
            }
        }
        ClipMask clip;
        // When the shape covers every in-parent pixel of the parent's exact box, the parent mask
        // object itself is returned.
        if (parent is not null && inheritRoundedParent && wholeParent && !oneSidePartial) clip = parent;
        else if (fullBoxes) clip = new ClipMask(minX, minY, maxX, maxY, null);
        else
        {
            var width = maxX - minX + 1;
            var byteCount = (long)width * (maxY - minY + 1);
            // A mask larger than the allowance is replaced by its bounding box, and the caller is
            // told through approximated.
            if (byteCount > maskBytesAvailable) { approximated = true; clip = new ClipMask(minX, minY, maxX, maxY, null); }
            else
            {
                // Row-major mask relative to minX,minY, 255 where painted and inside the parent,
                // else 0.
                var mask = new byte[byteCount];
                for (var y = minY; y <= maxY; y++)
                {
                    var source = y * Width;
                    var target = (y - minY) * width;
                    for (var x = minX; x <= maxX; x++)
                        mask[target + x - minX] = _shape[source + x] != 0 && (parent is null || parent.Contains(x, y)) ? (byte)255 : (byte)0;
                }
                Work += byteCount;
                clip = new ClipMask(minX, minY, maxX, maxY, mask);
            }
        }
        // The shape is consumed, so the next fill starts from an empty buffer.
        ClearShape();
        return clip;
    }

    /// <summary>
    /// Paints one ink through the shape, scaling alpha by each pixel's coverage over 255.
    /// </summary>
    public void PaintShape(InkValue ink, double alpha, bool overprint, int overprintMode, ClipMask? clip)
    {
        if (HasShape && alpha > 0 && !Exhausted)
        {
            int left, top, right, bottom;
            if (clip is not null) (left, top, right, bottom) = Intersect(_dirtyLeft, _dirtyTop, _dirtyRight, _dirtyBottom, clip);
            else (left, top, right, bottom) = (_dirtyLeft, _dirtyTop, _dirtyRight, _dirtyBottom);
            for (var painted = top; painted <= bottom; painted++)
            {
                _cancellationToken.ThrowIfCancellationRequested();
                var offset = painted * Width;
                for (var column = left; column <= right; column++)
                {
                    var index = offset + column;
                    var shape = _shape[index];
                    if (shape == 0 || clip is not null && !clip.Contains(column, painted)) continue;
                    PaintPixel(index, ink, alpha * shape / 255d, overprint, overprintMode);
                }
                Work += 2L * (right - left + 1);
            }
        }
        // The shape is cleared even when nothing was painted, such as alpha ≤ 0 or an exhausted
        // budget.
        ClearShape();
    }

    /// <summary>
    /// Per-pixel variant: inkAt gets raster x,y, and a null result skips that pixel. Unlike the
    /// flat overload it stops after any row that exhausts the budget.
    /// </summary>
    public void PaintShape(Func<int, int, InkValue?> inkAt, double alpha, bool overprint, int overprintMode, ClipMask? clip)
    {
        if (HasShape && alpha > 0 && !Exhausted)
        {
            int left, top, right, bottom;
            if (clip is not null) (left, top, right, bottom) = Intersect(_dirtyLeft, _dirtyTop, _dirtyRight, _dirtyBottom, clip);
            else (left, top, right, bottom) = (_dirtyLeft, _dirtyTop, _dirtyRight, _dirtyBottom);
            for (var painted = top; painted <= bottom; painted++)
            {
                _cancellationToken.ThrowIfCancellationRequested();
                var offset = painted * Width;
                for (var column = left; column <= right; column++)
                {
                    var index = offset + column;
                    var rawShape = _shape[index];
                    if (rawShape == 0 || clip is not null && !clip.Contains(column, painted)) continue;
                    if (inkAt(column, painted) is { } pixelInk)
                        PaintPixel(index, pixelInk, alpha * rawShape / 255d, overprint, overprintMode);
                }
                Work += 8L * (right - left + 1); // per-pixel image/function decode is priced above a flat paint
                if (Exhausted) break;
            }
        }
        ClearShape();
    }

    public void PaintPixel(int index, InkValue ink, double alpha, bool overprint, int overprintMode)
    {
        // The pixel index is split back into x (index % Width) and y (index / Width) to sample the
        // soft mask.
        if (SoftMask is { } mask) alpha *= mask.At(index % Width, index / Width);
        // Negative, zero and NaN alpha leave the pixel unchanged; alpha above 1 is capped next.
        if (!(alpha > 0)) return;
        alpha = Math.Min(alpha, 1);
        // The unseen plane is created lazily, under the same capacity test as PlaneOf, before this
        // pixel is painted so the mark is recorded.
        if (ink.AllPlanes && _unseenSpot is null && _planes.Count < MaxPlanes && (_planes.Count + 2L) * _shape.Length <= MaxRasterBytes)
            _unseenSpot = new byte[_shape.Length];
        // Coverage the group already had here; outside a group it counts as fully covered.
        var before = _groupAlpha is null ? 1 : _groupAlpha[index] / 255d;
        // In a knockout group, planes blend against the opening snapshot instead of current tints.
        // Isolated groups have no snapshot, so Paint writes the tint directly.
        var knockout = _knockout && _groupAlpha is not null ? _initial : null;
        Span<double> mixedRgb = stackalloc double[4];
        // Isolated knockout groups skip the non-separable path.
        var nonseparable = Blend >= InkBlendMode.Hue && (!_isolated || !_knockout);
        if (nonseparable)
        {
            // mixedRgb goes in holding the source tints of planes 0 to 3. After NonSeparable it is
            // handed to Paint as the blended value for those planes.
            for (var plane = 0; plane < 4; plane++)
            {
                var value = Source(ink, plane, out var painted);
                mixedRgb[plane] = painted ? Math.Clamp(value, 0d, 1d) : 0d;
            }
            var destination = knockout ?? _planes;
            InkBlending.NonSeparable(
                Blend, destination[0][index] / 255d, destination[1][index] / 255d,
                destination[2][index] / 255d, destination[3][index] / 255d, mixedRgb);
        }
        for (var plane = 0; plane < _planes.Count; plane++)
        {
            // Set changes only painted colorants; absent spots are an unseen backdrop.
            var value = Source(ink, plane, out var painted);
            Paint(_planes[plane], knockout?[plane], index, painted, value, ink.IsDeviceCmyk, alpha, before, overprint, overprintMode,
                nonseparable && plane < 4 ? mixedRgb[plane] : null);
        }
        // Discovery alone never composites an unseen plane it may fold away.
        if (_unseenSpot is not null)
            Paint(_unseenSpot, knockout is null ? null : _initialUnseen, index, ink.AllPlanes, ink.AllPlanes ? ink.Values[0] : 0d,
                ink.IsDeviceCmyk, alpha, before, overprint, overprintMode, null);
        if (_groupAlpha is not null)
        {
            // Knockout replaces coverage with this alpha; otherwise it is a union. For example,
            // before 0.5 and alpha 0.5 give 0.75, stored as 191.
            var coverage = _knockout ? alpha : before + alpha * (1 - before);
            _groupAlpha[index] = (byte)Math.Clamp(Math.Round(coverage * 255), 0, 255);
        }
    }

    /// <summary>
    /// All-planes ink applies Values[0] to every plane. Otherwise a plane beyond either array
    /// counts as unpainted with tint 0, so InkValue.None paints nothing.
    /// </summary>
    private static double Source(InkValue ink, int plane, out bool painted)
    {
        painted = ink.AllPlanes || plane < ink.Painted.Length && ink.Painted[plane];
        return ink.AllPlanes ? ink.Values[0] : plane < ink.Values.Length ? ink.Values[plane] : 0;
    }

    private void Paint(byte[] plane, byte[]? initial, int index, bool painted, double value, bool isDeviceCmyk,
        double alpha, double before, bool overprint, int overprintMode, double? mixed)
    {
        // Overprint leaves unpainted planes alone, and in mode 1 it also leaves DeviceCMYK zero
        // tints alone.
        if (overprint)
        {
            // PDF 1.7 Table 148: Mode 1 lets zero CMYK tints through with DeviceCMYK.
            // Prepared colorant sets are sparse by definition, including DeviceN colorants
            // named Black/Cyan/Magenta/Yellow that are painted even at zero tint.
            // DeviceN colorants that never rendered have no influence; prepared CMYK leaves zero untouched.
            if (!painted || isDeviceCmyk && overprintMode == 1 && value <= 0) return;
        }
        else if (!painted) value = 0;
        // Outside overprint an unpainted plane reaches here with value 0 and is pulled toward no
        // ink.
        var tint = Math.Clamp(value, 0d, 1d);
        var b = plane[index] / 255d;
        double composed;
        if (_knockout && _groupAlpha is not null)
        {
            // Resolve this colorant and alpha against the group's initial backdrop.
            if (initial is null) composed = tint;
            else
            {
                var source = initial[index] / 255d;
                var blended = mixed ?? InkBlending.Separable(Blend, source, tint);
                // Blends against the snapshot and ignores current tints, so later paint replaces
                // earlier paint inside the group.
                composed = source + (blended - source) * alpha;
            }
        }
        else if (_isolated && _groupAlpha is not null)
        {
            // Isolated groups start transparent, then composite with source-over.
            var accumulated = before + alpha * (1 - before);
            var blended = mixed ?? InkBlending.Separable(Blend, b, tint);
            // For a transparent pixel (before 0, alpha 0.5), accumulated is 0.5 and composed works
            // out to the tint itself; opacity goes to group coverage instead of the plane.
            composed = accumulated > 0 ? ((accumulated - alpha) * b + alpha * ((1 - before) * tint + before * blended)) / accumulated : 0;
        }
        else composed = b + ((mixed ?? InkBlending.Separable(Blend, b, tint)) - b) * alpha;
        plane[index] = (byte)Math.Clamp(Math.Round(composed * 255), 0, 255);
    }

    /// <summary>
    /// 2^30 bytes, the memory ceiling that PlaneOf and PaintPixel apply before adding planes.
    /// </summary>
    public const long MaxRasterBytes = 1073741824L;

    public void ClearShape()
    {
        // Only the dirty rows are cleared, which is correct because every shape write goes through
        // Touch.
        if (HasShape)
            for (var y = _dirtyTop; y <= _dirtyBottom; y++)
                Array.Clear(_shape, y * Width + _dirtyLeft, _dirtyRight - _dirtyLeft + 1);
        ResetDirty();
    }

    /// Per-pixel total ink coverage, red past the limit.
    public byte[] HeatMap(double limit) => HeatMap(_planes, Width, Height, limit);

    /// <summary>
    /// Sums every plane per pixel; limit is a percentage of one plane's 255. For a limit of 300,
    /// totals above 765 turn red (230,20,20), and lower totals are grey from 255 at no ink down to
    /// 95 at the limit.
    /// </summary>
    public static byte[] HeatMap(IReadOnlyList<byte[]> planes, int width, int height, double limit)
    {
        var bytes = new byte[width * height * 3];
        var maxTotal = limit / 100 * 255d;
        for (var index = 0; index < width * height; index++)
        {
            var total = 0;
            foreach (var plane in planes) total += plane[index];
            // Math.Max keeps a limit of 0 from dividing by zero.
            bytes[index * 3] = total > maxTotal ? (byte)230 : (byte)Math.Clamp(255 - total * 160d / Math.Max(1, maxTotal), 0, 255);
            bytes[index * 3 + 1] = total > maxTotal ? (byte)20 : bytes[index * 3];
            bytes[index * 3 + 2] = total > maxTotal ? (byte)20 : bytes[index * 3];
        }
        return Png(width, height, bytes);
    }

    /// <summary>
    /// rgb is interleaved three bytes per pixel, width*height*3 long.
    /// </summary>
    internal static byte[] Png(int width, int height, ReadOnlySpan<byte> rgb) => PngWriter.Encode(rgb, width, height, 3);

    /// <summary>
    /// Only grows the box; starting from the reset state, the first call sets it exactly.
    /// </summary>
    private void Touch(int left, int top, int right, int bottom)
    {
        _dirtyLeft = Math.Min(_dirtyLeft, left); _dirtyTop = Math.Min(_dirtyTop, top);
        _dirtyRight = Math.Max(_dirtyRight, right); _dirtyBottom = Math.Max(_dirtyBottom, bottom);
    }

    /// <summary>
    /// The result can be inverted (left &gt; right) when the two do not overlap; callers treat that
    /// as empty.
    /// </summary>
    private static (int Left, int Top, int Right, int Bottom) Intersect(int left, int top, int right, int bottom, ClipMask clip)
        => (Math.Max(left, clip.Left), Math.Max(top, clip.Top), Math.Min(right, clip.Right), Math.Min(bottom, clip.Bottom));

    private void ResetDirty() { _dirtyLeft = int.MaxValue; _dirtyTop = int.MaxValue; _dirtyRight = int.MinValue; _dirtyBottom = int.MinValue; }

    /// <summary>
    /// Constructed with Y0 &lt; Y1; Direction keeps the original vertical orientation for winding.
    /// </summary>
    private readonly record struct Edge(double X0, double Y0, double X1, double Y1, int Direction);
}

/// <summary>
/// Tints indexed by plane, with a parallel flag array telling which planes this ink actually
/// paints.
/// </summary>
internal sealed class InkValue(double[] values, bool[] painted, bool isDeviceCmyk, bool allPlanes = false)
{
    /// <summary>
    /// Empty arrays, so every plane reads as unpainted.
    /// </summary>
    public static InkValue None { get; } = new([], [], false);
    public double[] Values { get; } = values;
    public bool[] Painted { get; } = painted;
    /// DeviceCMYK has normative zero-tint semantics in OPM Mode 1.
    public bool IsDeviceCmyk { get; } = isDeviceCmyk;
    /// <summary>
    /// When true, Values[0] paints every plane, including the unseen one.
    /// </summary>
    public bool AllPlanes { get; } = allPlanes;

    public static InkValue Process(double c, double m, double y, double k, bool isDeviceCmyk = false)
        => new([c, m, y, k], [true, true, true, true], isDeviceCmyk);

    /// <summary>
    /// A single tint on every plane, as AllPlanes is true.
    /// </summary>
    public static InkValue Registration(double tint) => new([tint], [true], false, true);

    /// Scales every tint by a factor, keeping which planes are painted.
    public InkValue Scaled(double factor) => new(Values.Select(v => v * factor).ToArray(), Painted, IsDeviceCmyk, AllPlanes);
}
