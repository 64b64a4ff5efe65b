using System;
using System.Collections.Generic;
namespace Garrarix.Pdf.Barcodes
{
    /// <summary>
    /// Locates and decodes QR symbols in the luminance plane of a rendered page.
    /// </summary>
    internal static class QrBitmapReader
    {
        /// <summary>
        /// Most finders, the best corroborated first, that corner triples are formed from.
        /// </summary>
        private const int MaxCandidates = 16;

        /// <summary>
        /// Most finder candidates the pattern search collects before giving a page up.
        /// </summary>
        internal const int MaxFinders = 512;

        /// <summary>
        /// Most finder-ratio matches the search tolerates per page, whether or not they join
        /// into candidates.
        /// </summary>
        internal const int MaxFinderHits = 200000;

        /// <summary>
        /// Most sampled candidates tried per page before the reader gives up on it.
        /// </summary>
        internal const int MaxDecodeAttempts = 96;

        /// <summary>
        /// Most alignment searches and perspective models tried per bitmap.
        /// </summary>
        internal const int MaxPerspectiveAttempts = 16;

        /// <summary>Side of the blocks the threshold is computed over.</summary>
        private const int Block = 8;

        /// <summary>
        /// Widest luminance range a block may span and still count as flat.
        /// </summary>
        private const int MinBlockContrast = 24;

        /// <summary>How far, in modules, the alignment search reaches from its predicted centre.</summary>
        private const int AlignmentReach = 12;

        /// <summary>
        /// Every symbol the page yields: the global threshold first, then its inversion, then
        /// a block-local threshold.
        /// </summary>
        public static List<QrBitmapHit> Read(ReadOnlySpan<byte> luminance, int width, int height)
        {
            List<QrBitmapHit> hits = new List<QrBitmapHit>();
            // 21 pixels is the smallest version's side at one pixel per module. The long cast
            // keeps width * height from overflowing int. Trailing bytes past the plane are
            // ignored.
            if (width < 21 || height < 21 || luminance.Length < (long)width * height)
            {
                return hits;
            }
            bool[]? dark = Threshold(luminance[..(width * height)]);
            if (dark == null)
            {
                return hits;
            }
            ReadBitmap(new Bitmap(dark, width, height), hits);
            if (hits.Count == 0)
            {
                // The buffer is inverted in place for light-on-dark symbols, once the first pass
                // has finished with it.
                for (int i = 0; i < dark.Length; i++)
                {
                    dark[i] = !dark[i];
                }
                ReadBitmap(new Bitmap(dark, width, height), hits);
            }
            if (hits.Count == 0)
            {
                // A page whose shades do not fit one number gets a threshold decided block by
                // block.
                ReadBitmap(new Bitmap(LocalThreshold(luminance[..(width * height)], width, height), width, height), hits);
            }
            return hits;
        }

        /// <summary>
        /// A threshold decided block by block rather than once, for pages whose shades do not
        /// fit one number.
        /// <para>
        /// Each <see cref="Block"/> takes its mean as its shade where it has contrast; a flat
        /// block takes half its darkest value, or the weighted shade of its upper and left
        /// neighbours where that is darker than nothing in it. Each pixel is then compared
        /// with the mean shade of the 5x5 blocks around its own.
        /// </para>
        /// </summary>
        internal static bool[] LocalThreshold(ReadOnlySpan<byte> luminance, int width, int height)
        {
            int columns = (width + Block - 1) / Block;
            int rows = (height + Block - 1) / Block;
            int[] block = new int[columns * rows];
            for (int row = 0; row < rows; row++)
            {
                for (int column = 0; column < columns; column++)
                {
                    // Opposite extremes let the first pixel set both values. Every block holds at
                    // least one pixel, so count is never zero.
                    int darkest = 255;
                    int lightest = 0;
                    int sum = 0;
                    int count = 0;
                    int bottom = Math.Min(height, (row + 1) * Block);
                    int right = Math.Min(width, (column + 1) * Block);
                    for (int y = row * Block; y < bottom; y++)
                    {
                        ReadOnlySpan<byte> line = luminance.Slice(y * width + column * Block, right - column * Block);
                        for (int i = 0; i < line.Length; i++)
                        {
                            byte value = line[i];
                            sum += value;
                            darkest = Math.Min(darkest, value);
                            lightest = Math.Max(lightest, value);
                            count++;
                        }
                    }
                    // The block's own mean where it has contrast, otherwise a shade derived
                    // from its darkest pixel or its neighbours.
                    int shade = sum / count;
                    if (lightest - darkest <= MinBlockContrast)
                    {
                        // A flat block at 200 gets the shade 100, so all of it reads light.
                        shade = darkest / 2;
                        if (column > 0 && row > 0)
                        {
                            // Blocks are filled row by row, so the upper, left and upper-left
                            // shades are already set. The left neighbour weighs double.
                            int neighbourhood = (block[(row - 1) * columns + column] + 2 * block[row * columns + column - 1] + block[(row - 1) * columns + column - 1]) / 4;
                            if (darkest < neighbourhood)
                            {
                                shade = neighbourhood;
                            }
                        }
                    }
                    block[row * columns + column] = shade;
                }
            }
            bool[] dark = new bool[width * height];
            for (int row = 0; row < rows; row++)
            {
                for (int column = 0; column < columns; column++)
                {
                    // Each pixel is judged against its whole neighbourhood, so the threshold
                    // does not step at block borders.
                    int total = 0;
                    int samples = 0;
                    // Edge blocks average fewer neighbours. A corner block averages 3 x 3.
                    for (int dy = Math.Max(0, row - 2); dy <= Math.Min(rows - 1, row + 2); dy++)
                    {
                        for (int dx = Math.Max(0, column - 2); dx <= Math.Min(columns - 1, column + 2); dx++)
                        {
                            total += block[dy * columns + dx];
                            samples++;
                        }
                    }
                    int shade = total / samples;
                    int bottom = Math.Min(height, (row + 1) * Block);
                    int right = Math.Min(width, (column + 1) * Block);
                    for (int y = row * Block; y < bottom; y++)
                    {
                        for (int x = column * Block; x < right; x++)
                        {
                            dark[y * width + x] = luminance[y * width + x] <= shade;
                        }
                    }
                }
            }
            return dark;
        }

        /// <summary>Finds the finders on one bitmap and decodes the symbols they outline.</summary>
        private static void ReadBitmap(Bitmap bitmap, List<QrBitmapHit> hits)
        {
            List<Finder>? finders = FindFinders(bitmap);
            if (finders == null)
            {
                return;
            }
            // Most corroborated finders first.
            finders.Sort((Finder a, Finder b) => b.Count.CompareTo(a.Count));
            // Sixteen finders form at most 560 triples.
            if (finders.Count > MaxCandidates)
            {
                finders.RemoveRange(MaxCandidates, finders.Count - MaxCandidates);
            }
            // Once a triple decodes, its finders are left out of later triples, so one symbol is
            // not reported twice.
            bool[] used = new bool[finders.Count];
            int attempts = MaxDecodeAttempts;
            int perspectives = MaxPerspectiveAttempts;
            foreach ((int i, int j, int k) in Triples(finders))
            {
                if (attempts <= 0)
                {
                    return;
                }
                if (used[i] || used[j] || used[k])
                {
                    continue;
                }
                QrBitmapHit? hit = TryCorner(finders[i], finders[j], finders[k], bitmap, ref attempts, ref perspectives);
                if (hit != null)
                {
                    hits.Add(hit);
                    used[i] = used[j] = used[k] = true;
                }
            }
        }

        /// <summary>
        /// A threshold that separates the page's two shades, or <c>null</c> where there is
        /// nothing worth separating.
        /// </summary>
        /// <remarks>
        /// Otsu maximises the between-class variance of a grayscale histogram - no parameter
        /// to tune.
        /// </remarks>
        private static bool[]? Threshold(ReadOnlySpan<byte> luminance)
        {
            Span<int> histogram = stackalloc int[256];
            histogram.Clear();
            foreach (byte value in luminance)
            {
                histogram[value]++;
            }
            // A page whose darkest and lightest shades lie close together has nothing to
            // separate.
            int lo = 0;
            while (lo < 255 && histogram[lo] == 0)
            {
                lo++;
            }
            int hi = 255;
            while (hi > 0 && histogram[hi] == 0)
            {
                hi--;
            }
            // A range under 32 levels is treated as having nothing to separate.
            if (hi - lo < 32)
            {
                return null;
            }
            long total = luminance.Length;
            double sum = 0;
            for (int i = 0; i < 256; i++)
            {
                sum += i * (double)histogram[i];
            }
            double weighted = 0;
            long below = 0;
            double best = 0;
            // This fallback holds only if no split scores above zero.
            int threshold = (lo + hi) / 2;
            for (int i = 0; i < 256; i++)
            {
                below += histogram[i];
                if (below == 0)
                {
                    continue;
                }
                long above = total - below;
                if (above == 0)
                {
                    // Once every pixel is below, no further split exists.
                    break;
                }
                weighted += i * (double)histogram[i];
                double meanBelow = weighted / below;
                double meanAbove = (sum - weighted) / above;
                // This omits division by total squared, a constant that does not move the maximum.
                double variance = below * (double)above * (meanBelow - meanAbove) * (meanBelow - meanAbove);
                if (variance > best)
                {
                    best = variance;
                    threshold = i;
                }
            }
            bool[] dark = new bool[luminance.Length];
            for (int i = 0; i < luminance.Length; i++)
            {
                // Pixels equal to the threshold count as dark.
                dark[i] = luminance[i] <= threshold;
            }
            return dark;
        }

        /// <summary>Finds the three square markers by their 1:1:3:1:1 cross-section.</summary>
        private static List<Finder>? FindFinders(Bitmap bitmap)
        {
            // Every row is split into alternating runs, each recorded by its start; a match on
            // the ratio is confirmed by a vertical and then a horizontal walk through its
            // centre.
            Span<int> run = stackalloc int[5];
            List<Finder> finders = new List<Finder>();
            int hits = 0;
            for (int y = 0; y < bitmap.Height; y++)
            {
                int start = 0;
                // Leading light pixels are skipped so the first recorded run is dark. A row with
                // no dark pixel records only the sentinel.
                while (start < bitmap.Width && !bitmap[start, y])
                {
                    start++;
                }
                List<int> runs = new List<int>();
                while (start < bitmap.Width)
                {
                    runs.Add(start);
                    bool color = bitmap[start, y];
                    while (start < bitmap.Width && bitmap[start, y] == color)
                    {
                        start++;
                    }
                }
                // The sentinel closes the last run, so n starts give n - 1 runs.
                runs.Add(bitmap.Width);
                // The first run is dark; starting at i = 0, 2, 4, ... keeps every window
                // dark-first.
                for (int i = 0; i + 5 < runs.Count; i += 2)
                {
                    for (int k = 0; k < 5; k++)
                    {
                        run[k] = runs[i + k + 1] - runs[i + k];
                    }
                    if (!IsFinderRatio(run))
                    {
                        continue;
                    }
                    // Every ratio match counts, even one that fails the cross-checks. Past the
                    // limit the whole bitmap is given up.
                    if (++hits > MaxFinderHits)
                    {
                        return null;
                    }
                    int length = runs[i + 5] - runs[i];
                    // Centre pixel of the middle run. A run starting at 10 with length 3 gives 11.
                    double x = runs[i + 2] + (run[2] - 1) / 2.0;
                    // The vertical walk expects the horizontal length. The horizontal re-walk then
                    // passes through the vertically measured centre row, so X comes from the row
                    // walk and Y from the column walk.
                    if (CrossCheck(bitmap, (int)x, y, true, length) is not { } column)
                    {
                        continue;
                    }
                    if (CrossCheck(bitmap, (int)x, (int)column.Center, false, column.Total) is not { } row)
                    {
                        continue;
                    }
                    // Each walk spans the 7 modules of a finder, so two totals cover 14. For
                    // example, totals of 35 and 35 give 5 px per module.
                    if (!Add(finders, row.Center, column.Center, (row.Total + column.Total) / 14.0))
                    {
                        return null;
                    }
                }
            }
            return finders;
        }

        /// <summary>
        /// True when the five runs are in the finder's own 1:1:3:1:1 proportion - tolerance
        /// half a module, not a fraction of the run, so small modules are not rejected for
        /// being coarse measurements.
        /// </summary>
        private static bool IsFinderRatio(ReadOnlySpan<int> runs)
        {
            int total = 0;
            foreach (int r in runs)
            {
                if (r == 0)
                {
                    return false;
                }
                total += r;
            }
            // Fewer than 7 pixels cannot give each module a pixel.
            if (total < 7)
            {
                return false;
            }
            double unit = total / 7.0;
            // The 0.75 px floor matters for small finders. At a total of 7, the outer runs must be
            // exactly 1 px.
            double tolerance = Math.Max(unit / 2, 0.75);
            return Math.Abs(unit - runs[0]) < tolerance
                && Math.Abs(unit - runs[1]) < tolerance
                && Math.Abs(3 * unit - runs[2]) < 3 * tolerance
                && Math.Abs(unit - runs[3]) < tolerance
                && Math.Abs(unit - runs[4]) < tolerance;
        }

        /// <summary>
        /// Re-walks a candidate along the other axis through its centre and measures the same
        /// five runs again. Returns the measured centre along the walk and the total length of
        /// the five runs, or <c>null</c> when the walk does not show a finder of about the
        /// expected size.
        /// </summary>
        private static (double Center, int Total)? CrossCheck(
            Bitmap bitmap, int x, int y, bool vertical, int expected)
        {
            bool At(int j) => vertical ? bitmap[x, j] : bitmap[j, y];
            int size = vertical ? bitmap.Height : bitmap.Width;
            int origin = vertical ? y : x;
            // The walk is capped at 7/5 of the expected length. With integer division, an expected
            // 35 gives a cap of 50, counted over both directions together.
            int max = expected * 7 / 5 + 1;
            int total = 0;
            // The walk must start on the dark centre.
            if (!At(origin))
            {
                return null;
            }
            Span<int> counts = stackalloc int[5];
            counts.Clear();
            int start = origin;
            while (start >= 0 && total < max && At(start))
            {
                counts[2]++;
                start--;
                total++;
            }
            for (int expect = 1; expect >= 0; expect--)
            {
                bool dark = expect == 0;
                while (start >= 0 && total < max && At(start) == dark)
                {
                    counts[expect]++;
                    start--;
                    total++;
                }
            }
            // Leftmost pixel of the outer dark run. Adding the first two counts reaches the start
            // of the centre run.
            int leftEdge = start + 1;
            start = origin + 1;
            while (start < size && total < max && At(start))
            {
                counts[2]++;
                start++;
                total++;
            }
            for (int expect = 3; expect <= 4; expect++)
            {
                bool dark = expect == 4;
                while (start < size && total < max && At(start) == dark)
                {
                    counts[expect]++;
                    start++;
                    total++;
                }
            }
            if (!IsFinderRatio(counts))
            {
                return null;
            }
            int run = counts[0] + counts[1] + counts[2] + counts[3] + counts[4];
            // Rejects a length off by 40 % or more. For an expected 35, only 22 to 48 pass.
            if (5 * Math.Abs(run - expected) >= 2 * expected)
            {
                return null;
            }
            return (leftEdge + counts[0] + counts[1] + (counts[2] - 1) / 2.0, run);
        }

        /// <summary>Folds a new estimate into an existing finder by weighted mean.</summary>
        private static bool Add(List<Finder> finders, double x, double y, double module)
        {
            for (int i = 0; i < finders.Count; i++)
            {
                Finder f = finders[i];
                // Within a finder, horizontal and vertical estimates differ by a module; two
                // real finders are many apart.
                if (Math.Abs(f.X - x) <= 2 * f.Module
                    && Math.Abs(f.Y - y) <= 2 * f.Module
                    && Math.Abs(f.Module - module) <= Math.Max(1, f.Module))
                {
                    // The existing finder weighs as many estimates as it has absorbed.
                    int count = f.Count + 1;
                    finders[i] = new Finder(
                        (f.X * f.Count + x) / count,
                        (f.Y * f.Count + y) / count,
                        (f.Module * f.Count + module) / count,
                        count);
                    return true;
                }
            }
            // Returning false makes the caller abandon the whole bitmap.
            if (finders.Count >= MaxFinders)
            {
                return false;
            }
            finders.Add(new Finder(x, y, module, 1));
            return true;
        }

        /// <summary>
        /// Index triples in a stable order - most-corroborated finders first, so a genuine
        /// symbol is reached before the attempt budget is spent on generated patterns.
        /// </summary>
        private static IEnumerable<(int, int, int)> Triples(List<Finder> finders)
        {
            // With i < j < k in lexicographic order, triples of the top-ranked finders come first.
            for (int i = 0; i < finders.Count; i++)
            {
                for (int j = i + 1; j < finders.Count; j++)
                {
                    for (int k = j + 1; k < finders.Count; k++)
                    {
                        yield return (i, j, k);
                    }
                }
            }
        }

        /// <summary>
        /// Decodes a symbol from three finders, trying each of them as the top-left corner.
        /// Returns <c>null</c> for geometry no square symbol can produce, when no assignment
        /// decodes, or when the attempt budget runs out.
        /// </summary>
        private static QrBitmapHit? TryCorner(
            Finder f1,
            Finder f2,
            Finder f3,
            Bitmap bitmap,
            ref int attempts,
            ref int perspectives)
        {
            // Plausible symbol geometry: roughly the same module size throughout, two sides
            // roughly equal, and square (vectors meeting at a right angle).
            double module = Math.Min(f1.Module, Math.Min(f2.Module, f3.Module));
            // Finders of one symbol measure about the same module. With a smallest module of 4 px,
            // the others may reach 6.9 px.
            if (Math.Max(f1.Module, Math.Max(f2.Module, f3.Module)) > 1.6 * module + 0.5)
            {
                return null;
            }
            (Finder q, Finder r, Finder s)[] corners =
            {
                (f1, f2, f3), (f2, f3, f1), (f3, f1, f2),
            };
            foreach ((Finder tl, Finder p, Finder q) in corners)
            {
                // With y growing downward, tl (0,0), p (10,0) and q (0,10) give the cross product
                // +100, so p is taken as top-right.
                double dx1 = p.X - tl.X;
                double dy1 = p.Y - tl.Y;
                double dx2 = q.X - tl.X;
                double dy2 = q.Y - tl.Y;
                double d1 = Math.Sqrt(dx1 * dx1 + dy1 * dy1);
                double d2 = Math.Sqrt(dx2 * dx2 + dy2 * dy2);
                if (d1 == 0 || d2 == 0)
                {
                    continue;
                }
                // Near-equal legs.
                if (Math.Abs(d1 - d2) > 0.2 * Math.Max(d1, d2))
                {
                    continue;
                }
                // Square corner: the two legs meet at roughly a right angle.
                if (Math.Abs(dx1 * dx2 + dy1 * dy2) > 0.2 * d1 * d2)
                {
                    continue;
                }
                // The sign of the cross product of the two legs decides which finder is the
                // top-right one.
                (Finder topRight, Finder bottomLeft) = dx1 * dy2 - dy1 * dx2 > 0
                    ? (p, q)
                    : (q, p);

                // The version follows from the mean leg length in modules; its two neighbours
                // are tried as well.
                double meanModule = (tl.Module + topRight.Module + bottomLeft.Module) / 3;
                // A symbol of version v is 17 + 4v modules wide, and its finder centres sit 3.5
                // modules in from each edge, so a leg spans 10 + 4v modules. That gives v = (leg /
                // module - 10) / 4. For example, a 150 px leg at 5 px per module is 30 modules,
                // which gives version 5 and a 37-module side.
                int version = (int)Math.Round(((d1 + d2) / 2 / meanModule + 7 - 17) / 4.0);
                // The neighbouring versions cover a module size measured slightly off. Each
                // version in range costs one attempt from the budget shared across the whole
                // bitmap.
                foreach (int attempt in new[] { version, version - 1, version + 1 })
                {
                    if (attempt < 1 || attempt > 40)
                    {
                        continue;
                    }
                    // An exhausted budget ends this triple. The caller then stops at its next
                    // check.
                    if (--attempts < 0)
                    {
                        return null;
                    }
                    QrBitmapHit? hit = Sample(bitmap, tl, topRight, bottomLeft, attempt * 4 + 17, ref perspectives);
                    if (hit != null)
                    {
                        return hit;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Samples a symbol's modules through an affine model of its three corner finders and
        /// decodes them; returns <c>null</c> where the sample does not decode, leaving the
        /// acceptance decision entirely to the decoder.
        ///
        /// From version 2 on, a failed affine sample is retried through a perspective model
        /// whose fourth point is the alignment pattern found near its predicted centre.
        /// </summary>
        private static QrBitmapHit? Sample(
            Bitmap bitmap,
            Finder topLeft,
            Finder topRight,
            Finder bottomLeft,
            int size,
            ref int perspectives)
        {
            AffineFrame frame = new AffineFrame();
            frame.topLeft = topLeft;
            // Finder centres lie size - 7 modules apart, so u and v are the pixel step per module
            // along the top and left edges.
            double denominator = size - 7.0;
            frame.ux = (topRight.X - frame.topLeft.X) / denominator;
            frame.uy = (topRight.Y - frame.topLeft.Y) / denominator;
            frame.vx = (bottomLeft.X - frame.topLeft.X) / denominator;
            frame.vy = (bottomLeft.Y - frame.topLeft.Y) / denominator;
            QrBitmapHit? affine = Read(bitmap, size, frame.ModuleToImage);
            if (affine != null)
            {
                return affine;
            }
            // Version 1 (21 modules) has no alignment pattern. From version 2 on, the bottom-right
            // alignment centre sits at module size - 6.5. The perspective budget comes from the
            // caller and is shared by every triple on this bitmap.
            if (size < 25
                || --perspectives < 0
                || FindAlignment(bitmap, frame.ModuleToImage(size - 6.5, size - 6.5), (frame.ux, frame.uy), (frame.vx, frame.vy)) is not { } centre)
            {
                return null;
            }
            (double, double)[] modules =
            {
                (3.5, 3.5), (size - 3.5, 3.5), (size - 6.5, size - 6.5), (3.5, size - 3.5),
            };
            (double, double)[] image =
            {
                frame.ModuleToImage(3.5, 3.5), frame.ModuleToImage(size - 3.5, 3.5), centre, frame.ModuleToImage(3.5, size - 3.5),
            };
            // The first, second and fourth images are the three finder centres, each shifted by
            // the same half pixel. Only the fourth point comes from the alignment search, because
            // the bottom-right corner has no finder.
            Perspective? model = Perspective.Of(modules, image);
            return model == null ? null : Read(bitmap, size, model.Map);
        }

        /// <summary>
        /// Samples every module centre through <paramref name="map"/> and decodes the matrix;
        /// <c>null</c> when a centre falls off the bitmap or the matrix does not decode.
        /// </summary>
        private static QrBitmapHit? Read(Bitmap bitmap, int size, Func<double, double, (double, double)> map)
        {
            ModuleMatrix matrix = new ModuleMatrix(size, size);
            for (int row = 0; row < size; row++)
            {
                for (int column = 0; column < size; column++)
                {
                    (double x, double y) = map(column + 0.5, row + 0.5);
                    // A centre off the page fails the whole sample rather than being clamped.
                    if (double.IsNaN(x) || double.IsNaN(y) || x < 0 || y < 0 || x >= bitmap.Width || y >= bitmap.Height)
                    {
                        return null;
                    }
                    matrix[column, row] = bitmap[(int)x, (int)y];
                }
            }
            QrDecoded? decoded = QrDecoder.Decode(matrix, true);
            if (decoded == null)
            {
                return null;
            }
            // The outer symbol corners go clockwise from top-left, in module coordinates.
            return new QrBitmapHit(decoded, new[] { map(0, 0), map(size, 0), map(size, size), map(0, size) });
        }

        /// <summary>
        /// The centre of the alignment pattern near <paramref name="expected"/>: the mean of the
        /// best-scoring positions nearest to the prediction, or <c>null</c> where none scores.
        /// </summary>
        private static (double, double)? FindAlignment(Bitmap bitmap, (double X, double Y) expected, (double X, double Y) u, (double X, double Y) v)
        {
            // Uses the longer per-module step. Below 1 px per module the symbol is too small to
            // sample.
            double module = Math.Sqrt(Math.Max(u.X * u.X + u.Y * u.Y, v.X * v.X + v.Y * v.Y));
            if (module < 1)
            {
                return null;
            }
            // Candidate positions lie every third of a module, at least 1 px apart. For example, 6
            // px modules give a 2 px step and a reach of 36 steps, so 73 x 73 positions.
            double step = Math.Max(1, module / 3);
            int reach = (int)Math.Ceiling(AlignmentReach * module / step);
            // Distances are measured in steps, so the tie band is one module wide.
            double tie = module / step;
            // At most one of the 25 sampled modules may disagree.
            int best = 24;
            double sumX = 0;
            double sumY = 0;
            double nearest = double.MaxValue;
            int count = 0;
            for (int dy = -reach; dy <= reach; dy++)
            {
                for (int dx = -reach; dx <= reach; dx++)
                {
                    double x = expected.X + dx * step;
                    double y = expected.Y + dy * step;
                    int score = Score(bitmap, x, y, u, v);
                    if (score < best)
                    {
                        continue;
                    }
                    double distance = Math.Sqrt(dx * dx + dy * dy);
                    // A higher score, or a position more than a module nearer, restarts the
                    // average. Positions within a module of the nearest join it.
                    if (score > best || distance < nearest - tie)
                    {
                        best = score;
                        count = 0;
                        sumX = 0;
                        sumY = 0;
                        nearest = distance;
                    }
                    else if (distance > nearest + tie)
                    {
                        continue;
                    }
                    sumX += x;
                    sumY += y;
                    count++;
                    nearest = Math.Min(nearest, distance);
                }
            }
            if (count != 0)
            {
                return (sumX / count, sumY / count);
            }
            return null;
        }

        /// <summary>
        /// How many of the 5x5 modules around a centre match the alignment pattern - dark
        /// centre, light ring, dark ring; counting stops at the second mismatch.
        /// </summary>
        private static int Score(Bitmap bitmap, double cx, double cy, (double X, double Y) u, (double X, double Y) v)
        {
            int score = 0;
            int misses = 0;
            for (int dy = -2; dy <= 2; dy++)
            {
                for (int dx = -2; dx <= 2; dx++)
                {
                    double x = cx + dx * u.X + dy * v.X;
                    double y = cy + dx * u.Y + dy * v.Y;
                    // The centre and the outer ring (Chebyshev distance 0 and 2) are dark;
                    // distance 1 is light. Off-page samples count as misses.
                    bool light = Math.Max(Math.Abs(dx), Math.Abs(dy)) == 1;
                    if (x >= 0 && y >= 0 && x < bitmap.Width && y < bitmap.Height && bitmap[(int)x, (int)y] != light)
                    {
                        score++;
                    }
                    else if (++misses > 1)
                    {
                        // Stopping at the second miss keeps partial scores below 24, the lowest
                        // score the search accepts.
                        return score;
                    }
                }
            }
            return score;
        }

        /// <summary>Where a module lands on the page, through the affine model of three finders.</summary>
        private sealed class AffineFrame
        {
            public Finder topLeft;
            public double ux;
            public double vx;
            public double uy;
            public double vy;

            /// <summary>
            /// Module coordinate 3.5 is the top-left finder's centre. The added 0.5 turns that
            /// centre's pixel index into the middle of that pixel, matching the (int) truncation
            /// used when sampling.
            /// </summary>
            internal (double, double) ModuleToImage(double u, double v)
                => (topLeft.X + 0.5 + ((u - 3.5) * ux) + ((v - 3.5) * vx),
                    topLeft.Y + 0.5 + ((u - 3.5) * uy) + ((v - 3.5) * vy));
        }

        /// <summary>
        /// The projective transform that maps four points onto four others, solved once and
        /// applied forward.
        /// </summary>
        internal sealed class Perspective
        {
            private readonly double[] _h;
            private Perspective(double[] h) => _h = h;

            public static Perspective? Of(
                ReadOnlySpan<(double X, double Y)> from,
                ReadOnlySpan<(double X, double Y)> to)
            {
                // The unknowns h0..h7 (h8 = 1) of p' ~ H * p for four correspondences, solved by
                // Gaussian elimination with partial pivoting on the 8x9 system.
                double[] m = new double[8 * 9];
                for (int i = 0; i < 4; i++)
                {
                    (double x, double y) = from[i];
                    (double X, double Y) = to[i];
                    int a = i * 2 * 9;
                    int b = a + 9;
                    // x' = h0*x + h1*y + h2 - x'*((h6)*x + (h7)*y)
                    (m[a], m[a + 1], m[a + 2], m[a + 3], m[a + 4], m[a + 5], m[a + 6], m[a + 7], m[a + 8])
                        = (x, y, 1, 0, 0, 0, -x * X, -y * X, X);
                    // y' = h3*x + h4*y + h5 - y'*((h6)*x + (h7)*y)
                    (m[b + 3], m[b + 4], m[b + 5], m[b], m[b + 1], m[b + 2], m[b + 6], m[b + 7], m[b + 8])
                        = (x, y, 1, 0, 0, 0, -x * Y, -y * Y, Y);
                }
                for (int j = 0; j < 8; j++)
                {
                    int pivot = j;
                    for (int i = j + 1; i < 8; i++)
                    {
                        if (Math.Abs(m[i * 9 + j]) > Math.Abs(m[pivot * 9 + j]))
                        {
                            pivot = i;
                        }
                    }
                    // A pivot near zero means a degenerate point set, such as three collinear
                    // points.
                    if (Math.Abs(m[pivot * 9 + j]) < 1e-9)
                    {
                        return null;
                    }
                    for (int k = 0; k < 9; k++)
                    {
                        (m[j * 9 + k], m[pivot * 9 + k]) = (m[pivot * 9 + k], m[j * 9 + k]);
                    }
                    // Every other row is cleared, not just those below the pivot. The matrix ends
                    // up diagonal, so each h is simply its right-hand side over the diagonal
                    // entry.
                    for (int i = 0; i < 8; i++)
                    {
                        double factor = m[i * 9 + j] / m[j * 9 + j];
                        if (i != j && factor != 0)
                        {
                            // Columns before j are already zero in the pivot row.
                            for (int k = j; k < 9; k++)
                            {
                                m[i * 9 + k] -= factor * m[j * 9 + k];
                            }
                        }
                    }
                }
                double[] h = new double[8];
                for (int i = 0; i < 8; i++)
                {
                    h[i] = m[i * 9 + 8] / m[i * 9 + i];
                }
                return new Perspective(h);
            }

            public (double X, double Y) Map(double x, double y)
            {
                double w = (_h[6] * x) + (_h[7] * y) + 1;
                // w near zero sends the point to infinity. NaN makes Read reject the sample.
                if (Math.Abs(w) < 1e-12)
                {
                    return (double.NaN, double.NaN);
                }
                return ((((_h[0] * x) + (_h[1] * y) + _h[2]) / w),
                        (((_h[3] * x) + (_h[4] * y) + _h[5]) / w));
            }
        }

        /// <summary>A confirmed finder pattern: page position and measured module size.</summary>
        private readonly record struct Finder(double X, double Y, double Module, int Count);

        private sealed class Bitmap
        {
            private readonly bool[] _pixels;
            private readonly int _width;
            private readonly int _height;

            public Bitmap(bool[] dark, int width, int height)
            {
                _pixels = dark;
                _width = width;
                _height = height;
            }

            public int Width => _width;
            public int Height => _height;
            /// <summary>
            /// Callers keep x within [0, Width), since the index alone would wrap into a
            /// neighbouring row. True means dark.
            /// </summary>
            public bool this[int x, int y] => _pixels[(y * _width) + x];
        }
    }
}
