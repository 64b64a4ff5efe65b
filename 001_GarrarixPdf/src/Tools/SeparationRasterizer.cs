using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Garrarix.Pdf.Conformance;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Parsing;

namespace Garrarix.Pdf.Tools;

/// <summary>
/// Measures ink <em>without</em> a renderer.
///
/// <para>
/// One pass over a page's own content streams and its printable annotation appearances
/// accumulates a coverage value per pixel PER SEPARATION: the four process plates and one plate
/// per spot colour. With supersampling, coverage is measured on a finer grid and averaged back
/// down to the reported resolution.
/// </para>
///
/// <para>
/// What the numbers mean: the first percentage of a separation is its coverage averaged over
/// the measured box; <b>Maximum</b> is the largest coverage that separation reached at any
/// single pixel. The total area coverage is the sum of all plates at one pixel, and the area
/// above the limit is the share of pixels whose sum exceeds it.
/// </para>
/// </summary>
internal sealed partial class SeparationRasterizer
{
    /// <summary>The coverage floor applied to glyphs.</summary>
    internal const double TextDensity = 0.35;

    /// <summary>Form XObjects can nest; bounded so a self-reference cannot recurse to exhaustion.</summary>
    private const int MaxFormDepth = 16;

    /// <summary>Tokens one page may run before the rest is not measured.</summary>
    private const int MaxOperators = 4_000_000;
    private const int MaxImagePixels = 64 << 20;
    private const int MaxSaveDepth = 256;
    private const int MaxArrayDepth = 32;

    /// <summary>The longest side of the raster, in pixels.</summary>
    private const int MaxDimension = 32768;

    // The work budget of one page: so much per raster pixel, never less than the minimum.
    private const long WorkPerPixel = 256;
    private const long MinWork = 128L << 20;

    private const int MaxWidthEntries = 2_000_000;

    /// <summary>The most points one polyline may queue.</summary>
    internal const int MaxShownPoints = 1_048_576;

    /// <summary>The same cap for a CLIP path, with more headroom.</summary>
    internal const int MaxClipPoints = 4_194_304;

    /// <summary>One dash pattern has at most this many on-off pieces.</summary>
    private const int MaxDashPieces = 100_000;

    private const long MaxTransparencyBytes = 256L << 20;
    private const int MaxTransparencyDepth = 8;
    private const string ClipWarning = "Some clipping paths were approximated by their bounding boxes to keep memory bounded.";

    private const int MaxMeshTriangles = 1_048_576;
    private const long MaxMeshBytes = 64L << 20;
    private const int MaxPatchSteps = 64;
    private const long TriangleBytes = 112;
    private const long VertexBytes = 24;

    private readonly InkRaster _raster;
    private readonly HashSet<string> _warnings = new(StringComparer.Ordinal);
    private readonly Dictionary<PdfDictionary, FontWidths> _fonts = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<PdfStream, TilingCell> _tilingCells;
    private readonly Stack<GraphicsState> _stack = new();
    private readonly HashSet<PdfStream> _activeForms = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<PdfStream, byte[]?> _formData = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<PdfStream, ImageSamples?> _images = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<PdfDictionary, Dictionary<int, string>> _type3Names = new(ReferenceEqualityComparer.Instance);
    private readonly long _maxMaskBytes;
    private readonly InkMeasureCache _cache;
    private double _penScale = 1;
    private int _patternDepth;
    private InkValue? _forceInk;

    private GraphicsState _state;
    private int _operators;

    /// <summary>Bytes of the clip masks the live graphics states own.</summary>
    private long _maskBytes;
    private int _ignoredSaves;

    /// <summary>Saved states below this are the content stream's own and must not be popped.</summary>
    private int _floor;

    /// <summary>
    /// The measurement's one group-memory ceiling. A root pass creates it; a transparency group
    /// child shares it, so nested groups cannot each spend a fresh budget.
    /// </summary>
    private readonly TransparencyBudget _transparency;
    private readonly SoftMaskCache _softMasks;
    private readonly int _transparencyDepth;
    private readonly int _originLeft;
    private readonly int _originTop;

    private SeparationRasterizer(
        InkRaster raster,
        PdfMatrix device,
        InkMeasureCache? cache = null,
        Dictionary<PdfStream, TilingCell>? tilingCells = null)
    {
        _raster = raster;
        _cache = cache ?? new InkMeasureCache();
        _tilingCells = tilingCells ?? new Dictionary<PdfStream, TilingCell>(ReferenceEqualityComparer.Instance);
        _state = new GraphicsState { Ctm = device, PatternBase = device };
        // Four bytes per pixel, clamped between 16 MiB and 256 MiB. A 1000 x 1000 raster needs
        // 4,000,000 bytes, so it gets the 16 MiB floor.
        _maxMaskBytes = Math.Clamp(4L * raster.Width * raster.Height, 16L << 20, MaxTransparencyBytes);
        // Only the root constructor creates a budget; children take the parent's.
        _transparency = new TransparencyBudget(MaxTransparencyBytes);
        _softMasks = new SoftMaskCache();
    }

    private SeparationRasterizer(InkRaster raster, SeparationRasterizer parent, GraphicsState state, int left, int top)
    {
        _raster = raster;
        // The shared per-measurement cache: every child (a form, an annotation, a pattern) reads
        // and fills the same state.
        _cache = parent._cache;
        _tilingCells = parent._tilingCells;
        _fonts = parent._fonts;
        // Transparency child rasters use the parent's EXISTING dictionaries, so what is already
        // cached stays valid for every group on the page.
        _activeForms = parent._activeForms;
        _formData = parent._formData;
        _images = parent._images;
        _type3Names = parent._type3Names;
        _transparency = parent._transparency;
        _softMasks = parent._softMasks;
        // Offsets add up, so a nested group knows where it sits on the root raster.
        _originLeft = parent._originLeft + left;
        _originTop = parent._originTop + top;
        _transparencyDepth = parent._transparencyDepth + 1;
        _patternDepth = parent._patternDepth;
        _forceInk = parent._forceInk;
        // A child continues from the parent's tally, so its operators count toward the same
        // MaxOperators cap.
        _operators = parent._operators;
        _state = state;
        _maxMaskBytes = Math.Clamp(4L * raster.Width * raster.Height, 16L << 20, MaxTransparencyBytes);
    }

    /// <summary>
    /// What the process-colour numbers mean at this resolution, for the header.
    /// </summary>
    public static string Method(double resolution, int supersampling = 1, string? colorSource = null) =>
        $"Managed separation rasterizer at {resolution.ToString("0.#", CultureInfo.InvariantCulture)} dpi" +
        $"{(supersampling > 1 ? $" with {supersampling}x{supersampling} supersampling" : string.Empty)}: " +
        "each page is rendered into cyan, magenta, yellow, black and one plate per spot colour; " +
        "coverage is averaged over the crop box." +
        $"{(colorSource is null ? string.Empty : " Colours are converted through the ICC output profile from " + colorSource + ".")}";

    public static PdfPageInk Measure(PdfPage page, int index, PdfInkOptions options,
        CancellationToken cancellationToken = default) =>
        Measure(page, index, options, null, null, cancellationToken);

    /// <summary>
    /// Measures a crop. <paramref name="cache"/> lets a whole measurement share one set of
    /// device-independent representations, so they are built once, not once per crop.
    /// </summary>
    public static PdfPageInk Measure(PdfPage page, int index, PdfInkOptions options, PdfRectangle? region,
        InkMeasureCache? cache, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        PdfRectangle box = region ?? page.CropBox;
        double userUnit = UserUnit(page.Dictionary);
        double widthPt = Finite(Math.Abs(box.Width)) * userUnit;
        double heightPt = Finite(Math.Abs(box.Height)) * userUnit;
        // A page larger than the raster ceiling shrinks the resolution. That is printed, never hidden.
        double scaleUp = options.Resolution / 72.0;
        List<string> warnings = [];
        (int pixelWidth, int pixelHeight, bool shrank) = Fit(widthPt, heightPt, ref scaleUp);
        if (shrank)
        {
            warnings.Add(string.Create(CultureInfo.InvariantCulture,
                $"The page is too large for {options.Resolution:0} dpi and was measured at {scaleUp * 72.0:0.###} dpi."));
        }
        int factor = options.Supersampling;
        // Supersampling drops one step at a time until both sides stay within MaxDimension and the
        // pixel count within MaxMeshBytes. For example, a 20000-pixel-wide page at 2x would need
        // 40000 columns, so it falls back to 1x.
        while (factor > 1 && ((long)pixelWidth * factor > MaxDimension ||
                              (long)pixelHeight * factor > MaxDimension ||
                              (long)pixelWidth * factor * pixelHeight * factor > MaxMeshBytes))
        {
            factor--;
        }
        if (factor < options.Supersampling)
        {
            warnings.Add(string.Create(CultureInfo.InvariantCulture,
                $"The page is too large for {options.Supersampling}x supersampling and was measured with {factor}x."));
        }
        // Coverage is measured at the finer resolution and averaged back down.
        double widthScale = scaleUp * factor * userUnit;

        // Box corners may come in either order; Min/Max picks the left edge and the upper edge
        // whichever way round they are stored.
        double left = Finite(Math.Min(box.Left, box.Right));
        double top = Finite(Math.Max(box.Top, box.Bottom));
        // Flips y and moves the box's top-left corner to device (0,0). At 72 dpi, 1x and a
        // UserUnit of 1, widthScale is 1, so a point 10 below the top lands on row 10.
        var device = new PdfMatrix(widthScale, 0, 0, -widthScale, -left * widthScale, top * widthScale);
        int rasterWidth = pixelWidth * factor;
        int rasterHeight = pixelHeight * factor;
        // Example: a 1000 x 1000 raster gets 256 x 1,000,000 = 256,000,000 units, which is above
        // the 134,217,728 minimum.
        long workBudget = Math.Max(MinWork, WorkPerPixel * rasterWidth * rasterHeight);
        InkMeasureCache shared = cache ?? new InkMeasureCache();
        shared.FontResolver ??= options.FontResolver;
        shared.ResolveColor(options, page.Document);
        if (shared.ColorWarning is { } colorWarning)
        {
            warnings.Add(colorWarning);
        }
        // Taken before the run, so only profiles skipped while measuring this page raise the
        // warning below.
        int profilesSkipped = shared.SkippedProfiles;
        var raster = new InkRaster(rasterWidth, rasterHeight, workBudget, cancellationToken)
        {
            Color = shared.ColorOf(options, page.Dictionary)
        };
        var runner = new SeparationRasterizer(raster, device, shared);
        runner.RunPage(page);
        // Soft-mask memory retained on this page is added to the shared measurement's total.
        shared.SoftMaskBytes += runner._softMasks.RetainedBytes;
        if (shared.SkippedProfiles > profilesSkipped)
        {
            runner._warnings.Add("An ICC profile was not used because the profiles take too much memory; " +
                "its colours were converted without it.");
        }
        if (raster.Exhausted)
        {
            runner._warnings.Add("The page needs more work than the measurement allows; the rest was not measured.");
        }
        if (raster.Folded)
        {
            runner._warnings.Add("The page has more spot colours than plates fit at this resolution; the extra " +
                "ones were measured on the last plate. Lower the resolution to measure them separately.");
        }
        warnings.AddRange(runner._warnings);

        device.TryInvert(out PdfMatrix inverse);
        if (factor > 1)
        {
            // Downsampling averages coverage; positions are reported at device-pixel centres.
            inverse = new PdfMatrix(factor, 0, 0, factor, 0, 0) * inverse;
        }
        var planes = factor <= 1
            ? raster.Planes
            : (IReadOnlyList<byte[]>)raster.Planes.Select(plane =>
                  Downsample(plane, rasterWidth, pixelWidth, pixelHeight, factor)).ToArray();
        return Summarize(planes, raster.Names, pixelWidth, pixelHeight, index, options, inverse, warnings);
    }

    /// <summary>
    /// stride is the full raster width. Each output pixel averages one factor x factor block.
    /// </summary>
    private static byte[] Downsample(byte[] plane, int stride, int width, int height, int factor)
    {
        var output = new byte[width * height];
        int n = factor * factor;
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                int sum = 0;
                for (int v = 0; v < factor; v++)
                {
                    int row = (y * factor + v) * stride + x * factor;
                    for (int u = 0; u < factor; u++)
                    {
                        sum += plane[row + u];
                    }
                }
                // Adding n/2 rounds half up. With factor 2, the values 255,255,0,0 sum to 510 and
                // give (510+2)/4 = 128.
                output[y * width + x] = (byte)((sum + n / 2) / n);
            }
        }
        return output;
    }

    /// <summary>
    /// Fits a crop into a raster whose side lengths and pixel count are both bounded, lowering
    /// <paramref name="scale"/> where it must and reporting whether it did.
    /// </summary>
    internal static (int Width, int Height, bool Reduced) Fit(double width, double height, ref double scale)
    {
        // Each side is first capped at MaxDimension on its own. The height check runs after the
        // width one, so it sees the already lowered scale.
        bool reduced = false;
        if (width * scale > MaxDimension)
        {
            scale = MaxDimension / width;
            reduced = true;
        }
        if (height * scale > MaxDimension)
        {
            scale = MaxDimension / height;
            reduced = true;
        }
        long w = 1;
        long h = 1;
        // Rounding the sides up with Ceiling can push w*h back over the cap. Each pass therefore
        // shrinks by the square root of the excess, times 0.999 for margin, and gives up after
        // sixteen passes.
        for (int pass = 0; pass < MaxFormDepth; pass++)
        {
            w = Math.Clamp((long)Math.Ceiling(width * scale), 1, MaxDimension);
            h = Math.Clamp((long)Math.Ceiling(height * scale), 1, MaxDimension);
            if (w * h <= MaxMeshBytes)
            {
                return ((int)w, (int)h, reduced);
            }
            scale *= Math.Sqrt((double)MaxMeshBytes / (w * h)) * 0.999;
            reduced = true;
        }
        // If the passes run out, the height is cut so that w*h still stays at or below
        // MaxMeshBytes (67,108,864 pixels, e.g. 8192 x 8192).
        return ((int)w, (int)Math.Max(1, Math.Min(h, MaxMeshBytes / w)), true);
    }

    private static double Finite(double value) => double.IsFinite(value) ? value : 0;

    /// <summary>
    /// PDF 32000-1: the user unit is the size of one default user space unit in multiples of
    /// 1/72 inch, so a page's widths and heights must be multiplied by it before they become points.
    /// </summary>
    private static double UserUnit(PdfDictionary page)
    {
        // Missing or unreadable entries count as 1. Other values are kept within 0.001 to 75,000.
        double value = Number(page.Get(PdfName.Of("UserUnit"))?.Resolve(), 1);
        return double.IsFinite(value) && value > 0 ? Math.Clamp(value, 0.001, 75_000) : 1;
    }

    private static PdfPageInk Summarize(
        IReadOnlyList<byte[]> planes, IReadOnlyList<string> names, int width, int height, int index,
        PdfInkOptions options, PdfMatrix inverse, List<string> warnings)
    {
        int count = width * height;
        var totals = new long[planes.Count];
        var maxima = new int[planes.Count];
        // The limit is given in percent of one plate; the plate sum is in bytes. A 300% limit
        // becomes 765, and a pixel counts only when its sum is strictly above that.
        double limit = options.TotalAreaCoverageLimit / 100 * 255;
        // Starting at -1 makes the first pixel always recorded. A result of 0 means no ink
        // anywhere, and then no location is reported.
        int highest = -1;
        int highestAt = 0;
        long above = 0;
        for (int i = 0; i < count; i++)
        {
            int sum = 0;
            for (int k = 0; k < planes.Count; k++)
            {
                byte v = planes[k][i];
                totals[k] += v;
                if (v > maxima[k])
                {
                    maxima[k] = v;
                }
                sum += v;
            }
            if (sum > highest)
            {
                highest = sum;
                highestAt = i;
            }
            if (sum > limit)
            {
                above++;
            }
        }

        var separations = new List<PdfSeparationInk>();
        for (int k = 0; k < planes.Count; k++)
        {
            // Percentages are coverage, never dot percentages.
            separations.Add(new PdfSeparationInk(names[k], Percent(totals[k] / (double)count), Percent(maxima[k])));
        }
        PdfPoint? at = highest <= 0 ? null
            : inverse.Transform(new PdfPoint(highestAt % width + 0.5, highestAt / width + 0.5));

        return new PdfPageInk
        {
            PageNumber = index + 1,
            Separations = separations,
            MaximumTotalAreaCoverage = Percent(Math.Max(0, highest)),
            MaximumAt = at is { } p ? new PdfPoint(Math.Round(p.X, 1), Math.Round(p.Y, 1)) : null,
            AreaAboveLimit = Math.Round(100.0 * above / count, 3),
            PixelWidth = width,
            PixelHeight = height,
            HeatMapPng = options.HeatMap
                ? InkRaster.HeatMap(planes, width, height, options.TotalAreaCoverageLimit)
                : ReadOnlyMemory<byte>.Empty,
            Warnings = warnings
        };
    }

    /// <summary>
    /// 255 maps to 100.0 and 128 to 50.2.
    /// </summary>
    private static double Percent(double value) => Math.Round(value / 255.0 * 100, 2);

    private void RunPage(PdfPage page)
    {
        PdfDictionary? resources = PdfReportBuilder.Inherited(page.Dictionary, ResourcesKey) as PdfDictionary;
        // The page content runs inside its own saved state, so annotations start from a clean one.
        int pageDepth = _stack.Count;
        int pageFloor = _floor;
        Save();
        _floor = _stack.Count;
        foreach (PdfStream contentStream in PdfReportBuilder.ContentStreams(page.Dictionary).ToList())
        {
            byte[]? data = Decode(contentStream);
            if (data is not null && !_raster.Exhausted)
            {
                Run(data, resources, 0);
            }
        }
        RestoreTo(pageDepth);
        _floor = pageFloor;
        // Annotation appearances are drawn after the page content.
        foreach (PdfAnnotation annotation in page.Annotations)
        {
            if (_raster.Exhausted)
            {
                return;
            }
            PaintAnnotation(annotation, resources);
        }
    }

    private void PaintAnnotation(PdfAnnotation annotation, PdfDictionary? pageResources)
    {
        // Only printable, non-hidden annotations reach the plates; pop-ups are never drawn.
        int flags = (int)annotation.Flags;
        // Bit value 4 is the Print flag and 2 is Hidden in the annotation flags. Without Print, or
        // with Hidden set, nothing is drawn.
        if ((flags & 4) == 0 || (flags & 2) != 0 || annotation.Subtype == "Popup")
        {
            return;
        }
        PdfObject? appearance = annotation.Dictionary.GetDictionary(PdfName.Of("AP"))?.Get(PdfName.Of("N"));
        // A dictionary holds one appearance per state. /AS picks one, and without /AS nothing is
        // drawn.
        if (appearance is PdfDictionary states)
        {
            string? state = PdfReportBuilder.Name(annotation.Dictionary.Get(PdfName.Of("AS")));
            appearance = state is not null ? states.Get(PdfName.Of(state)) : null;
        }
        if (appearance is not PdfStream form)
        {
            return;
        }
        // PDF 32000-1 12.5.5: the annotation's /Rect maps the appearance's transformed /BBox.
        PdfRectangle shape = Rect(form.Dictionary.GetArray(PdfName.Of("BBox")));
        PdfMatrix matrix = Matrix(form.Dictionary.GetArray(PdfName.Of("Matrix")));
        PdfRectangle target = annotation.Rectangle;
        IEnumerable<PdfPoint> corners = new[]
        {
            new PdfPoint(shape.Left, shape.Bottom), new PdfPoint(shape.Right, shape.Bottom),
            new PdfPoint(shape.Right, shape.Top), new PdfPoint(shape.Left, shape.Top)
        }.Select(matrix.Transform);
        List<PdfPoint> mapped = corners.ToList();
        double meshLeft = mapped.Min(c => c.X);
        double meshBottom = mapped.Min(c => c.Y);
        double meshWidth = mapped.Max(c => c.X) - meshLeft;
        double meshHeight = mapped.Max(c => c.Y) - meshBottom;
        if (meshWidth <= 0 || meshHeight <= 0)
        {
            return;
        }
        // Maps the transformed BBox onto /Rect by scaling and translation. For example, a BBox of
        // 0 0 100 50 with a Rect of 200 300 400 400 gives scale 2,2 and offset 200,300.
        var placement = new PdfMatrix(
            Math.Abs(target.Right - target.Left) / meshWidth,
            0, 0,
            Math.Abs(target.Top - target.Bottom) / meshHeight,
            Math.Min(target.Left, target.Right) - meshLeft * Math.Abs(target.Right - target.Left) / meshWidth,
            Math.Min(target.Top, target.Bottom) - meshBottom * Math.Abs(target.Top - target.Bottom) / meshHeight);
        // Whatever state the appearance leaves behind is discarded.
        int depth = _stack.Count;
        Save();
        _state.Ctm = placement * _state.Ctm;
        DrawForm(form, pageResources, 0);
        RestoreTo(depth);
    }

    private byte[]? Decode(PdfStream stream)
    {
        try
        {
            byte[] data = stream.ReadDecoded();
            // Decoded bytes count against the page's work budget, so huge streams use it up.
            _raster.Spend(data.Length);
            return data;
        }
        catch (PdfLimitExceededException exception)
        {
            _warnings.Add("A content stream was skipped because a decode limit was reached: " + exception.Message);
            return null;
        }
        catch (Exception exception) when (exception is InvalidDataException or NotSupportedException
                                              or IOException or FormatException)
        {
            _warnings.Add("A content stream could not be decoded and was skipped.");
            return null;
        }
    }

    /// <summary>
    /// Decodes a FONT program for measurement, spent through the same <see cref="InkRaster"/>
    /// budget every other decode in this run uses.
    /// </summary>
    private byte[]? DecodeResource(PdfStream stream)
    {
        try
        {
            byte[] data = stream.ReadDecoded();
            _raster.Spend(data.Length);
            return data;
        }
        catch (PdfLimitExceededException exception)
        {
            _warnings.Add("A font program was skipped because a decode limit was reached: " + exception.Message);
            return null;
        }
        catch (Exception exception) when (exception is InvalidDataException or NotSupportedException
                                                  or IOException or FormatException)
        {
            // An undecodable font program is dropped without a warning; only limit breaches are
            // reported.
            return null;
        }
    }

    private void Save()
    {
        // The pushed state stays untouched while work continues on a clone. A restore then pops
        // back to the saved values.
        _stack.Push(_state);
        _state = _state.Clone();
    }

    private void RestoreTo(int depth)
    {
        while (_stack.Count > depth)
        {
            // The state being dropped gives back its mask bytes before the saved one replaces it.
            Release(_state);
            _state = _stack.Pop();
        }
    }

    private void Release(GraphicsState state)
    {
        if (state.OwnsClip)
        {
            // Bytes are subtracted only once: OwnsClip is cleared, so a second Release of the same
            // state does nothing.
            _maskBytes -= state.Clip?.Bytes ?? 0;
            state.OwnsClip = false;
        }
    }

    /// <summary>
    /// Intersects the current clip with the pending path's shape; the result is owned by the
    /// current state.
    /// </summary>
    private void ClipToShape()
    {
        bool clipped;
        // Only the remaining mask allowance is offered. When it does not fit, the clip is reduced
        // to its bounding box and the warning is recorded.
        ClipMask result = _raster.TakeShapeAsClip(_state.Clip, _maxMaskBytes - _maskBytes, out clipped);
        if (clipped)
        {
            _warnings.Add(ClipWarning);
        }
        // An unchanged clip keeps its current owner and is not counted twice.
        if (ReferenceEquals(result, _state.Clip))
        {
            return;
        }
        // The old mask's bytes are returned before the new one's are added.
        Release(_state);
        _state.Clip = result;
        // A result without a mask is not owned, so Release never subtracts bytes for it.
        _state.OwnsClip = result.Mask is not null;
        _maskBytes += result.Bytes;
    }

    private void Run(byte[] data, PdfDictionary? resources, int depth)
    {
        var lexer = new PdfLexer(data, 0);
        var operands = new List<object?>();
        var path = new PathBuilder();
        var text = new TextState();
        int compatibility = 0;
        while (true)
        {
            PdfTokenKind kind = lexer.Next();
            if (kind == PdfTokenKind.EndOfInput || _raster.Exhausted)
            {
                return;
            }
            // Cancellation is checked once every 1024 tokens.
            if ((++_operators & 0x3ff) == 0)
            {
                _raster.ThrowIfCancelled();
            }
            if (_operators > MaxOperators)
            {
                _warnings.Add("The page has too many operators; the rest was not measured.");
                return;
            }
            switch (kind)
            {
                case PdfTokenKind.Integer:
                    // Integers are stored as double so operators read one numeric type.
                    operands.Add((double)lexer.IntegerValue);
                    break;
                case PdfTokenKind.Real:
                    operands.Add(lexer.RealValue);
                    break;
                case PdfTokenKind.Name:
                    operands.Add(lexer.NameValue);
                    break;
                case PdfTokenKind.LiteralString:
                case PdfTokenKind.HexString:
                    operands.Add(lexer.DecodeString());
                    break;
                case PdfTokenKind.ArrayStart:
                    operands.Add(ReadArray(ref lexer, 0));
                    break;
                case PdfTokenKind.DictionaryStart:
                    // Inline dictionaries are not read; the null keeps the operand count and
                    // positions intact.
                    SkipDictionary(ref lexer);
                    operands.Add(PdfNull.Instance);
                    break;
                case PdfTokenKind.Keyword:
                    string keyword = Encoding.ASCII.GetString(lexer.TokenBytes);
                    // Runs before every operator, so the raster paints with the current blend
                    // mode, soft mask and intent.
                    Sync();
                    try
                    {
                        if (keyword == "BI")
                        {
                            InlineImage(ref lexer, data, resources);
                        }
                        else
                        {
                            Execute(keyword, operands, resources, path, text, ref compatibility, depth);
                        }
                    }
                    catch (Exception exception) when (exception is InvalidCastException or ArgumentException or
                                                 IndexOutOfRangeException or InvalidDataException or
                                                 NotSupportedException or FormatException or OverflowException or InvalidOperationException)
                    {
                        // One malformed operator must not discard the rest of the page.
                    }
                    // Operands are cleared even after a failed operator, so they never leak into
                    // the next one.
                    operands.Clear();
                    break;
                default:
                    // Any other token drops the pending operands.
                    operands.Clear();
                    break;
            }
        }
    }

    private void Sync()
    {
        _raster.Blend = _state.Blend;
        _raster.SoftMask = _state.SoftMask;
        _raster.Intent = _state.Intent;
    }
}
