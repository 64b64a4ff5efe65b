using System.Diagnostics.CodeAnalysis;
using Garrarix.Pdf.Extract;
using Garrarix.Pdf.Extract.ContentStreams;
using Garrarix.Pdf.Extract.Images;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Imaging;
using Garrarix.Pdf.Imaging.Codecs;
using ImageConverter = Garrarix.Pdf.Extract.Images.ImageConverter;

namespace Garrarix.Pdf.Barcodes;

/// <summary>Reads QR codes.</summary>
public static class QrCodeReader
{
    /// <summary>The largest image that is even tried. A JPEG header can claim anything; decoding one bigger
    /// than this would spend the reader's time on a picture no QR code could fit on anyway.</summary>
    const int MaxImagePixels = 40_000_000;

    /// <summary>The target resolution of a path render.</summary>
    const int TargetRasterSide = 1400;
    /// <summary>The largest scale a path render uses.</summary>
    const double MaxRasterScale = 24;
    /// <summary>Steps per curve. Eight is enough for the finder marks to read as circles, which is all the
    /// reader needs.</summary>
    const int CurveSteps = 8;
    /// <summary>Bounds the image and mask decodes of one page together.</summary>
    internal const long MaxPagePixels = 120_000_000;
    /// <summary>The inspected dark regions per page. A QR code paints three finder marks; a page with more
    /// separate dark objects is a document of some other kind, and rendering each of them at 1400 pixels would
    /// cost too much. The largest regions are the ones that are tried.</summary>
    internal const int MaxClusters = 24;
    /// <summary>The point count a fill is allowed before its curves are flattened.</summary>
    internal const int MaxPathPoints = 100_000;
    /// <summary>Pixel-row operations a page's paints may spend. The budget is charged per path, so a page
    /// that runs out stops painting at once.</summary>
    internal const long MaxPaintWork = 400_000_000;

    static readonly PdfImageOptions ImageLimits = new() { MaxPixels = MaxImagePixels };

    /// <summary>Reads a QR code from a module matrix.</summary>
    internal static bool TryDecode(ModuleMatrix modules, [NotNullWhen(true)] out string? text)
    {
        ArgumentNullException.ThrowIfNull(modules);
        // A matrix that does not decode leaves the text null and returns false.
        text = QrDecoder.Decode(modules)?.Text;
        return text is not null;
    }

    // ----- Reading -----

    /// <summary>Finds the QR codes on a page — in its images, which is where a scanned code lives — and
    /// verifies each with its Reed–Solomon check.</summary>
    public static IReadOnlyList<FoundQrCode> Find(PdfFile file)
    {
        ArgumentNullException.ThrowIfNull(file);
        // Paths must be extracted for FindInPaths to see vector-drawn codes.
        PdfExtractor extractor = new(file, new ExtractionOptions { IncludePaths = true });
        List<FoundQrCode> found = new();
        foreach (ExtractedPage page in extractor.GetPages())
            found.AddRange(Find(page));
        return found;
    }

    /// <summary>Finds the QR codes on one extracted page.</summary>
    public static IReadOnlyList<FoundQrCode> Find(ExtractedPage page)
        => Find(page, CancellationToken.None);

    /// <summary>Finds the QR codes on one extracted page, abandoning the search if
    /// <paramref name="cancellationToken"/> is cancelled.</summary>
    public static IReadOnlyList<FoundQrCode> Find(ExtractedPage page, CancellationToken cancellationToken)
        => Find(page, cancellationToken, out _);

    /// <param name="complete"><c>false</c> if one of the page's budgets ran out — the codes found so far are
    /// still reported, but a caller that found nothing must not remember a page that was not fully looked at.</param>
    internal static IReadOnlyList<FoundQrCode> Find(ExtractedPage page, CancellationToken cancellationToken,
        out bool complete, QrImageCache? images = null)
    {
        ArgumentNullException.ThrowIfNull(page);
        cancellationToken.ThrowIfCancellationRequested();
        List<FoundQrCode> result = new();
        // A symbol drawn as vector paths — already black on white. The dark areas are bounded, rendered
        // at a fixed resolution, and read like a bitmap.
        complete = FindInPaths(page, result, cancellationToken);
        // One budget per page, shared by the images and their masks.
        long pixels = MaxPagePixels;
        foreach (ExtractedImage image in page.Images)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // &= lets the remaining images still be searched after one runs out of budget, while
            // the page is still marked incomplete.
            complete &= FindInImage(page.PageNumber, image, result, ref pixels, images);
        }
        return result;
    }

    /// <returns><c>false</c> when this image's own pixels would exceed what is left of the page budget — the
    /// caller reports the page as unexamined rather than quietly remembering it as empty.</returns>
    static bool FindInImage(int pageNumber, ExtractedImage image, List<FoundQrCode> result, ref long pixels,
        QrImageCache? images)
    {
        // A version 1 QR symbol is 21 modules wide, so a smaller image cannot hold one. The image
        // counts as examined.
        if (image.Width < 21 || image.Height < 21)
            return true;
        // An image drawn twice is decoded once.
        List<QrBitmapHit> hits;
        int width;
        int height;
        long area = (long)image.Width * image.Height;
        // Inline images never read from or write to the cache.
        if (images is not null && !image.IsInline && images.TryGet(image.Dictionary, out (List<QrBitmapHit>, int width, int height)? cached))
        {
            if (cached is null)
                return true; // decoded before and did not decode
            (hits, width, height) = cached.Value;
        }
        else
        {
            // A cached image costs no budget. Only a fresh decode is charged.
            if (area > MaxImagePixels || area > pixels)
                return false;
            // The area is charged before decoding, so an image that then fails to decode still
            // uses up budget.
            pixels -= area;
            bool declined = false;
            try
            {
                byte[] luminance = ImageLuminance(image, out width, out height);
                byte[]? alpha = Alpha(pageNumber, image, width, height, ref pixels, out declined);
                if (alpha is not null)
                    // Composited over white through the alpha.
                    for (int i = 0; i < luminance.Length; i++)
                        luminance[i] = (byte)(255 - (alpha[i] * (255 - luminance[i]) + 127) / 255);
                hits = QrBitmapReader.Read(luminance, width, height);
            }
            catch (Exception exception) when (PdfValue.IsRecoverable(exception))
            {
                // A failure is cached as null, so the same image is not decoded again on a later
                // page.
                if (!image.IsInline)
                    images?.Add(image.Dictionary, null);
                return true;
            }
            // Never remembered when the mask was declined for lack of budget: the image was not fully
            // examined.
            if (!image.IsInline && !declined)
                images?.Add(image.Dictionary, (hits, width, height));
        }
        foreach (QrBitmapHit hit in hits)
        {
            // Corners are mapped into the unit square, with y flipped because image rows descend,
            // then placed on the page by the image's transform.
            IEnumerable<PdfPoint> corners = hit.Corners.Select(c => image.Transform.Transform(
                new PdfPoint(c.Item1 / width, 1 - c.Item2 / height)));
            result.Add(Found(pageNumber, hit.Code, corners, QrCodeSource.Image));
        }
        return true;
    }

    static FoundQrCode Found(int pageNumber, QrDecoded code, IEnumerable<PdfPoint> corners, QrCodeSource source)
    {
        // The lazy corner sequence is materialised once, instead of once for each of the four
        // Min/Max calls.
        PdfPoint[] points = corners as PdfPoint[] ?? corners.ToArray();
        PdfRectangle bounds = new(points.Min(p => p.X), points.Min(p => p.Y),
            points.Max(p => p.X), points.Max(p => p.Y));
        return new FoundQrCode(pageNumber, code.Text, code.Version, code.ErrorCorrection, bounds, source);
    }

    /// <summary>
    /// The image's light value per pixel, decoded with at most <paramref name="maxPixels"/> pixels.
    /// </summary>
    internal static byte[] ImageLuminance(ExtractedImage image, out int width, out int height, int maxPixels = MaxImagePixels)
    {
        // Exactly what the renderer decodes: the original stream where the filters pass through, otherwise
        // the whole image re-encoded as a PNG.
        byte[] file = image.ToImageFile();
        ImageFrame frame = PdfImages.Decode(file, false,
            maxPixels == MaxImagePixels ? ImageLimits : new() { MaxPixels = maxPixels })[0];
        width = frame.Width;
        height = frame.Height;
        // The Decode mapping is applied only to a passed-through DCT or JPX stream, never to a
        // file re-encoded as PNG.
        return Luminance(frame, Passthrough(image) && !ImageConverter.IsPng(file)
            ? DecodeArray(image.Dictionary, frame, AdobeInverted(image, file, frame)) : null);
    }

    static bool Passthrough(ExtractedImage image)
        => image.Filters.Count > 0
           && image.Filters[^1] is "DCTDecode" or "DCT" or "JPXDecode";

    /// <summary>A CMYK JPEG with an Adobe marker stores its samples inverted.</summary>
    static bool AdobeInverted(ExtractedImage image, byte[] data, ImageFrame frame)
    {
        // Only CMYK frames that are not JPX are checked for the Adobe marker.
        if (frame.Format != ImagePixelFormat.Cmyk || image.Filters[^1] is "JPXDecode")
            return false;
        // A header that cannot be read counts as not inverted.
        try { return JpegHeader.Read(data).HasAdobe; }
        catch (Exception e) when (PdfValue.IsRecoverable(e)) { return false; }
    }

    /// <summary><c>null</c> when the image's own samples are what a viewer shows; otherwise the effective
    /// values per component — the image's <b>Decode</b>, inverted where the frame itself is inverted.</summary>
    static double[]? DecodeArray(PdfDictionary dictionary, ImageFrame frame, bool invertedFrame)
    {
        int n = frame.ComponentCount;
        // An indexed image's two values are palette indexes — inverting them would swap rows of the
        // palette instead.
        if (frame.Format == ImagePixelFormat.Indexed)
            return null;
        PdfArray? decode = dictionary.Get(PdfName.Of("Decode")) as PdfArray;
        // A Decode array with fewer than two values per component is ignored.
        if (decode is not null && decode.Count < 2 * n)
            decode = null;
        // The frame's own inversion and the Decode inversion are two of these transforms, and two
        // inverses make none.
        if (decode is null && !invertedFrame)
            return null;
        double[] effective = new double[2 * n];
        bool identity = true;
        for (int i = 0; i < effective.Length; i++)
        {
            // i ^ 1 swaps each pair's low and high values, which inverts the component. For
            // example, [0 1] becomes [1 0].
            int k = invertedFrame ? i ^ 1 : i;
            // Without a Decode array, the defaults are 0 for each low entry and 1 for each high
            // entry. Given values are clamped to 0..1.
            effective[i] = decode is null ? k % 2 : Math.Clamp(PdfValue.Number(decode[k], k % 2), 0, 1);
            identity = identity && effective[i] == i % 2;
        }
        // A mapping that works out to [0 1] for every component is reported as null, so Scaled
        // takes its plain path.
        return identity ? null : effective;
    }

    /// <summary>The image's soft mask or stencil, if it has one and it survives conversion, as 255 = opaque,
    /// at the image's own size.</summary>
    static byte[]? Alpha(int pageNumber, ExtractedImage image, int width, int height, ref long pixels,
        out bool overBudget)
    {
        overBudget = false;
        // SMask first, then Mask.
        PdfStream? softMask = image.Dictionary.Get(PdfName.Of("SMask")) as PdfStream;
        PdfStream? stream = softMask ?? image.Dictionary.Get(PdfName.Of("Mask")) as PdfStream;
        if (stream is null)
            return null;
        // The mask is treated as a DeviceGray image with the parent's placement, so its own size
        // and filters are used.
        ExtractedImage mask = new(pageNumber, image.Index, image.Bounds, image.Transform, stream.Dictionary,
            stream.RawData, ColorSpaceInfo.DeviceGray, null, false, stream.Decoder);
        long area = (long)mask.Width * mask.Height;
        // A mask that is empty or too large is skipped rather than declined. The image is then
        // read unmasked, and the page still counts as examined.
        if (mask.Width < 1 || mask.Height < 1 || area > MaxImagePixels)
            return null;
        // The mask is charged against the same page budget as the images, and one that would exceed it is
        // not decoded: it is reported back, as a page that was not examined rather than as one without codes.
        if (area > pixels)
        {
            overBudget = true;
            return null;
        }
        pixels -= area;
        byte[] alpha;
        int mw;
        int mh;
        try
        {
            ImageFrame frame = PdfImages.Decode(mask.ToImageFile(), false, ImageLimits)[0];
            mw = frame.Width;
            mh = frame.Height;
            alpha = Luminance(frame, Passthrough(mask) ? DecodeArray(stream.Dictionary, frame, false) : null);
        }
        catch (Exception exception) when (PdfValue.IsRecoverable(exception))
        {
            return null;
        }
        // A stencil paints where its samples are zero, so its values are inverted to read as 255 =
        // opaque. A soft mask is used as it stands.
        bool invert = softMask is null; // a stencil's sense
        byte[] result = new byte[width * height];
        for (int y = 0; y < height; y++)
        {
            // Nearest-neighbour scaling of the mask to the image's size. For example, a 50-wide
            // mask under a 100-wide image maps x = 99 to mask column 49.
            int my = (int)((long)y * mh / height) * mw;
            for (int x = 0; x < width; x++)
            {
                byte d = alpha[my + (int)((long)x * mw / width)];
                result[y * width + x] = invert ? (byte)(255 - d) : d;
            }
        }
        return result;
    }

    /// <summary>A decoded frame's light value per pixel.</summary>
    internal static byte[] Luminance(ImageFrame frame)
        => Luminance(frame, null);

    /// <param name="decode">The image's effective <b>Decode</b> values (two per component), or <c>null</c>
    /// for the identity.</param>
    internal static byte[] Luminance(ImageFrame frame, double[]? decode)
    {
        int width = frame.Width;
        int height = frame.Height;
        ReadOnlySpan<byte> samples = frame.Samples.Span;
        ReadOnlySpan<byte> palette = frame.Palette.Span;
        int bits = frame.BitsPerComponent;
        int components = frame.ComponentCount;
        int rowBytes = frame.RowBytes;
        byte[] result = new byte[width * height];
        // 16-bit samples are read by their high byte only, so max stays 255 for them.
        int max = (1 << Math.Min(bits, 8)) - 1;
        for (int y = 0; y < height; y++)
        {
            // Each row is sliced by RowBytes, so any padding at the end of a row is skipped.
            ReadOnlySpan<byte> row = samples.Slice(y * rowBytes, rowBytes);
            for (int x = 0; x < width; x++)
            {
                long at = (long)x * components;
                int c0 = ReadSample(row, at, bits, max);
                double light = frame.Format switch
                {
                    ImagePixelFormat.Gray => Scaled(c0, 0, max, decode),
                    ImagePixelFormat.Rgb => Gray(
                        Scaled(c0, 0, max, decode),
                        Scaled(ReadSample(row, at + 1, bits, max), 1, max, decode),
                        Scaled(ReadSample(row, at + 2, bits, max), 2, max, decode)),
                    ImagePixelFormat.Cmyk => Cmyk(Scaled(c0, 0, max, decode),
                        Scaled(ReadSample(row, at + 1, bits, max), 1, max, decode),
                        Scaled(ReadSample(row, at + 2, bits, max), 2, max, decode),
                        Scaled(ReadSample(row, at + 3, bits, max), 3, max, decode)),
                    _ => Indexed(palette, c0),
                };
                result[y * width + x] = (byte)Math.Clamp(Math.Round(light), 0, 255);
            }
        }
        return result;
    }

    /// <summary>The component value on a 0–255 scale, mapped through the image's <b>Decode</b> where it has
    /// one: an inverted image's white is sample zero.</summary>
    static double Scaled(int sample, int component, int max, double[]? decode)
        => decode is null
            ? sample * 255d / max
            : (decode[2 * component] + sample * (decode[2 * component + 1] - decode[2 * component]) / max) * 255d;

    static int ReadSample(ReadOnlySpan<byte> row, long index, int bits, int max)
        => bits switch
        {
            8 => row[(int)index],
            16 => row[(int)(index * 2)],
            _ => (row[(int)(index * bits / 8)] >> (8 - bits - (int)(index * bits % 8))) & max,
        };

    static double Indexed(ReadOnlySpan<byte> palette, int index)
    {
        // A palette shorter than one entry reads as black.
        if (palette.Length < 3)
            return 0;
        // An index beyond the palette reads the last entry.
        int at = Math.Min(index, palette.Length / 3 - 1) * 3;
        return Gray(palette[at], palette[at + 1], palette[at + 2]);
    }

    static double Cmyk(double c, double m, double y, double k)
        => Gray((255 - c) * (255 - k) / 255, (255 - m) * (255 - k) / 255, (255 - y) * (255 - k) / 255);

    static double Gray(double r, double g, double b) => 0.299 * r + 0.587 * g + 0.114 * b;

    /// <summary>Regions of dark filled paths that could be a code, each rendered on its own bitmap.</summary>
    /// <returns><c>false</c> when the page was too dense or too costly to be examined completely.</returns>
    static bool FindInPaths(ExtractedPage page, List<FoundQrCode> result, CancellationToken cancellationToken)
    {
        // A stroked line crossing a code obscures it and has no place in a fill map.
        List<ExtractedPath> dark = page.Paths.Where(p => p.IsFilled && p.FillColor is not null
            && p.Bounds.Width > 0 && p.Bounds.Height > 0).ToList();
        List<ExtractedPath> candidates = dark.Where(p => IsDark(p.FillColor!.Value)).ToList();
        // No dark fill means no symbol, and nothing per-page is allocated.
        if (candidates.Count == 0)
            return true;
        double left = Math.Floor(candidates.Min(p => p.Bounds.Left)) - 2;
        double bottom = Math.Floor(candidates.Min(p => p.Bounds.Bottom)) - 2;
        double right = Math.Ceiling(candidates.Max(p => p.Bounds.Right)) + 2;
        double top = Math.Ceiling(candidates.Max(p => p.Bounds.Top)) + 2;
        // The grid is coarsened so that it stays bounded however large the page is.
        double cell = Math.Max(1, Math.Sqrt((right - left) * (top - bottom) / 4_000_000));
        int columns = (int)Math.Ceiling((right - left) / cell);
        int rows = (int)Math.Ceiling((top - bottom) / cell);
        // Ceiling can push the grid past the 4,000,000 target, and the 8,000,000 cap is the hard
        // limit. A page over it is reported as not examined.
        if (columns <= 0 || rows <= 0 || (long)columns * rows > 8_000_000)
            return false;
        bool[] field = new bool[columns * rows];
        foreach (ExtractedPath path in candidates)
        {
            // Each path is widened by one cell on every side, so modules separated by a gap of up
            // to about two cells merge into one region rather than many.
            int l = Math.Clamp((int)Math.Floor((path.Bounds.Left - left) / cell) - 1, 0, columns - 1);
            int r = Math.Clamp((int)Math.Ceiling((path.Bounds.Right - left) / cell) + 1, 0, columns - 1);
            int b = Math.Clamp((int)Math.Floor((path.Bounds.Bottom - bottom) / cell) - 1, 0, rows - 1);
            int t = Math.Clamp((int)Math.Ceiling((path.Bounds.Top - bottom) / cell) + 1, 0, rows - 1);
            for (int row = b; row <= t; row++)
                field.AsSpan(row * columns + l, r - l + 1).Fill(true);
        }
        // Cluster extents are inclusive cell indexes, hence +1 on the right and top when they are
        // converted back to page units.
        List<PdfRectangle> regions = Clusters(field, columns, rows).Select(r => new PdfRectangle(
                left + r.Left * cell, bottom + r.Bottom * cell,
                left + (r.Right + 1) * cell, bottom + (r.Top + 1) * cell))
            .Where(r => r.Width >= 8 && r.Height >= 8)
            .ToList();
        // More dark objects than a code paints — a document, not a template — and each region would be
        // rendered at 1400 pixels; the regions kept are the largest, in their original order.
        bool complete = regions.Count <= MaxClusters;
        // The largest 24 regions by area are kept, then their original order is restored, so
        // results still follow scan order.
        List<PdfRectangle> inspected = regions.Select((r, index) => (r, index))
            .OrderByDescending(r => r.r.Width * r.r.Height)
            .Take(MaxClusters).OrderBy(r => r.index).Select(r => r.r)
            .ToList();
        // Shared across the page's regions: a page with many code-like dark objects would otherwise
        // repaint the whole page many times over.
        long work = MaxPaintWork;
        foreach (PdfRectangle region in inspected)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The long side is rendered at 1400 pixels, with the scale capped for small regions.
            double scale = Math.Min(MaxRasterScale, TargetRasterSide / Math.Max(region.Width, region.Height));
            int width = (int)Math.Ceiling(region.Width * scale);
            int height = (int)Math.Ceiling(region.Height * scale);
            byte[] luminance = new byte[width * height];
            Array.Fill(luminance, (byte)255);
            // Every filled path is painted, light ones too and in page order, so a white fill
            // drawn over a dark one clears it as the page would.
            foreach (ExtractedPath path in dark)
            {
                // A path whose bounds merely touch the region is painted, and the parts outside it
                // are clipped to the bitmap.
                if (path.Bounds.Right < region.Left || path.Bounds.Left > region.Right
                    || path.Bounds.Top < region.Bottom || path.Bounds.Bottom > region.Top)
                    continue;
                cancellationToken.ThrowIfCancellationRequested();
                // Out of budget: the codes found in earlier regions stay in the result.
                if (!Paint(path, region, scale, luminance, width, height, ref work, ref complete))
                    return false;
            }
            foreach (QrBitmapHit hit in QrBitmapReader.Read(luminance, width, height))
            {
                IEnumerable<PdfPoint> corners = hit.Corners.Select(c => new PdfPoint(
                    region.Left + c.Item1 / scale, region.Top - c.Item2 / scale));
                result.Add(Found(page.PageNumber, hit.Code, corners, QrCodeSource.Paths));
            }
        }
        return complete;
    }

    /// <summary>A fill dark enough to be one of a code's modules.</summary>
    static bool IsDark(ExtractedColor color) => Gray(color.R, color.G, color.B) < 0.5;

    /// <summary>4-connected components of the set cells, in scan order of their first cell.</summary>
    static List<(int Left, int Bottom, int Right, int Top)> Clusters(bool[] cells, int columns, int rows)
    {
        List<(int, int, int, int)> result = new();
        bool[] seen = new bool[cells.Length];
        Stack<int> stack = new();
        // Flood fill without recursion.
        void Visit(int k) { if (cells[k] && !seen[k]) { seen[k] = true; stack.Push(k); } }
        for (int start = 0; start < cells.Length; start++)
        {
            if (!cells[start] || seen[start])
                continue;
            int l = int.MaxValue;
            int b = int.MaxValue;
            int r = -1;
            int t = -1;
            // A cell is marked as seen when it is pushed, so each cell enters the stack at most
            // once.
            seen[start] = true;
            stack.Push(start);
            while (stack.Count > 0)
            {
                int at = stack.Pop();
                int x = at % columns;
                int y = at / columns;
                l = Math.Min(l, x);
                r = Math.Max(r, x);
                b = Math.Min(b, y);
                t = Math.Max(t, y);
                if (x > 0) Visit(at - 1);
                if (x < columns - 1) Visit(at + 1);
                if (y > 0) Visit(at - columns);
                if (y < rows - 1) Visit(at + columns);
            }
            // Extents are inclusive cell indexes, with row 0 at the bottom.
            result.Add((l, b, r, t));
        }
        return result;
    }

    /// <param name="work">The page's remaining pixel-row budget. <c>false</c> return: the path could not be
    /// given its share — the caller unwinds at once, because the next path would spend against nothing.</param>
    /// <param name="complete">Set to <c>false</c> when the path has too many points to be painted.</param>
    static bool Paint(ExtractedPath path, PdfRectangle region, double scale,
        byte[] luminance, int width, int height, ref long work, ref bool complete)
    {
        // Checked before a polygon is even built. A curve's points count as many as it emits when
        // flattened.
        long spent = 0;
        foreach (ExtractedSubpath measured in path.Subpaths)
            spent += measured.HasCurves ? measured.Points.Count * (long)CurveSteps : measured.Points.Count;
        // A path with too many points is skipped, but the rest are still painted, and the page is
        // marked incomplete.
        if (spent > MaxPathPoints)
        {
            complete = false;
            return true;
        }
        // Every curve is flattened first: a round finder mark or module would otherwise be missed and
        // the symbol go unreported.
        List<(double AX, double AY, double BX, double BY)> edges = new();
        foreach (ExtractedSubpath subpath in path.Subpaths)
        {
            if (subpath.Points.Count < 2)
                continue;
            List<PdfPoint> samples = new();
            if (subpath.HasCurves)
            {
                PdfPoint at = subpath.Points[0];
                samples.Add(at);
                // Curves are flattened segment by segment.
                foreach (ExtractedPathSegment segment in subpath.Segments)
                {
                    if (!segment.IsCurve || segment.Points.Count < 3)
                    {
                        at = segment.Points[^1];
                        samples.Add(at);
                        continue;
                    }
                    for (int step = 1; step <= CurveSteps; step++)
                        samples.Add(Bezier(at, segment.Points[0], segment.Points[1], segment.Points[2], (double)step / CurveSteps));
                    at = segment.Points[2];
                }
            }
            else
                samples.AddRange(subpath.Points);
            for (int i = 0; i < samples.Count; i++)
            {
                PdfPoint a = samples[i];
                // The last point wraps to the first, closing every subpath, as a fill does.
                PdfPoint b = samples[(i + 1) % samples.Count];
                // Image scanlines descend, the page ascends.
                double ax = (a.X - region.Left) * scale;
                double ay = (region.Top - a.Y) * scale;
                double bx = (b.X - region.Left) * scale;
                double by = (region.Top - b.Y) * scale;
                // A horizontal edge never crosses a half-row scanline, and keeping it would divide
                // by zero in the crossing formula.
                if (ay != by)
                    edges.Add((ax, ay, bx, by));
            }
        }
        if (edges.Count == 0)
            return true;
        ExtractedColor color = path.FillColor!.Value;
        // A fill's colour components are on a 0–1 scale, and are stored here as 0–255.
        byte value = (byte)Math.Clamp(Math.Round(Gray(color.R, color.G, color.B) * 255), 0, 255);
        // Rows are clamped to the bitmap. A path outside it leaves low above high, costing nothing
        // and painting nothing.
        int low = Math.Max(0, (int)Math.Floor(edges.Min(e => Math.Min(e.AY, e.BY))));
        int high = Math.Min(height - 1, (int)Math.Ceiling(edges.Max(e => Math.Max(e.AY, e.BY))));
        // What the vertical extent costs. Counted as spent whether or not it is given, so the next path
        // has less to ask for.
        work -= edges.Count * (long)Math.Max(0, high - low + 1);
        if (work < 0)
            return false;
        List<(double X, int Direction)> crossings = new();
        for (int y = low; y <= high; y++)
        {
            // Each row is sampled at its pixel centre.
            double scan = y + 0.5;
            crossings.Clear();
            foreach ((double ax, double ay, double bx, double by) in edges)
            {
                double top = Math.Min(ay, by);
                double bottom = Math.Max(ay, by);
                // The half-open range makes a vertex shared by two edges count once, so a span
                // does not open and close on the same point.
                if (scan < top || scan >= bottom)
                    continue;
                crossings.Add((ax + (scan - ay) * (bx - ax) / (by - ay), by > ay ? 1 : -1));
            }
            if (crossings.Count < 2)
                continue;
            crossings.Sort((p, q) => p.X.CompareTo(q.X));
            int winding = 0;
            for (int i = 0; i < crossings.Count - 1; i++)
            {
                // Even-odd counts crossings, while nonzero sums their directions. The count is
                // taken before the span to the next crossing is filled.
                winding += path.IsEvenOdd ? 1 : crossings[i].Direction;
                if (path.IsEvenOdd ? winding % 2 != 0 : winding != 0)
                {
                    // A pixel is covered when its centre x + 0.5 lies in [left crossing, right
                    // crossing). Crossings at 2.3 and 5.7 fill pixels 2 through 5.
                    int from = Math.Max(0, (int)Math.Ceiling(crossings[i].X - 0.5));
                    int to = Math.Min(width - 1, (int)Math.Ceiling(crossings[i + 1].X - 0.5) - 1);
                    if (from <= to)
                        luminance.AsSpan(y * width + from, to - from + 1).Fill(value);
                }
            }
        }
        return true;
    }

    internal static PdfPoint Bezier(PdfPoint p0, PdfPoint p1, PdfPoint p2, PdfPoint p3, double t)
    {
        double u = 1 - t;
        double c0 = u * u * u;
        double c1 = 3 * u * u * t;
        double c2 = 3 * u * t * t;
        double c3 = t * t * t;
        return new PdfPoint(
            c0 * p0.X + c1 * p1.X + c2 * p2.X + c3 * p3.X,
            c0 * p0.Y + c1 * p1.Y + c2 * p2.Y + c3 * p3.Y);
    }
}
