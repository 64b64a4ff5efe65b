using System.Buffers;
using System.Text;
using Garrarix.Pdf.Extract.ContentStreams;
using Garrarix.Pdf.Extract.TextLayout;
using Garrarix.Pdf.Extract.Tables;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Extract;

/// <summary>
/// A page's extracted text, images, and paths. Lines are built once per mode on first use, so a page
/// that is never asked for text pays nothing for it.
/// </summary>
public sealed class ExtractedPage
{
    private readonly ExtractionOptions _options;
    private readonly List<TextLayout.LayoutGlyph> _layout;
    private readonly IReadOnlyList<Segment> _segments;
    private readonly List<string> _warnings;
    private readonly System.Threading.Lock _gate = new();
    private readonly Dictionary<TextMode, IReadOnlyList<TextLine>> _lines = [];
    private IReadOnlyList<string>? _warningSnapshot;
    private IReadOnlyList<TextRun>? _runs;

    internal ExtractedPage(int index, PageInfo page, PageContent content, ExtractionOptions options)
    {
        Index = index;
        MediaBox = page.MediaBox;
        CropBox = page.CropBox;
        Rotation = page.Rotation;
        _options = options;

        // When hidden text is kept, glyphs is content.Glyphs itself, so deduplication edits that
        // list in place.
        var glyphs = options.ExcludeHiddenText ? content.Glyphs.FindAll(g => g.IsVisible) : content.Glyphs;
        if (options.RemoveDuplicateGlyphs)
            Deduplicate(glyphs);

        Glyphs = glyphs.AsReadOnly();
        Images = content.Images.ToArray();
        Paths = content.Paths.ToArray();
        // Warnings are kept distinct by ordinal comparison. DetectTables follows the same rule
        // when it appends.
        _warnings = [.. content.Warnings.Distinct(StringComparer.Ordinal)];
        IsIncomplete = content.Incomplete;
        HiddenTextLimits = content.HiddenTextLimits.Distinct(StringComparer.Ordinal).ToArray();
        HiddenTextFindings = content.HiddenTextFindings.ToArray();
        AnnotationTexts = content.AnnotationTexts.ToArray();
        _segments = content.Segments.ToArray();
        // The layout is built from the filtered glyphs, so every text mode and every region query
        // sees the same set.
        _layout = LayoutGlyph.Map(Glyphs, CropBox, Rotation);
    }

    private ExtractedPage(ExtractedPage page, IReadOnlyList<ExtractedPath> paths,
        IReadOnlyList<ExtractedImage> images)
    {
        Index = page.Index; MediaBox = page.MediaBox; CropBox = page.CropBox; Rotation = page.Rotation;
        _options = page._options;
        // This copy carries no text, so every text mode and region query returns empty. Its
        // completeness flag still comes from the source page.
        Glyphs = [];
        Images = images;
        Paths = paths;
        _warnings = [];
        IsIncomplete = page.IsIncomplete;
        HiddenTextLimits = [];
        HiddenTextFindings = [];
        AnnotationTexts = [];
        _segments = [];
        _layout = [];
    }

    /// <summary>A copy of the page that holds only the given paths and images; its text and warnings
    /// are left empty.</summary>
    internal ExtractedPage WithContent(IReadOnlyList<ExtractedPath> paths, IReadOnlyList<ExtractedImage> images) =>
        new(this, paths, images);

    internal bool IsIncomplete { get; }
    internal IReadOnlyList<string> HiddenTextLimits { get; }
    internal IReadOnlyList<string> HiddenTextFindings { get; }
    internal IReadOnlyList<string> AnnotationTexts { get; }

    /// <summary>Zero-based page index.</summary>
    public int Index { get; }
    /// <summary>One-based page number.</summary>
    public int PageNumber => Index + 1;
    public PdfRectangle MediaBox { get; }
    public PdfRectangle CropBox { get; }
    public int Rotation { get; }
    /// <summary>The page's glyphs in content-stream order.</summary>
    public IReadOnlyList<TextGlyph> Glyphs { get; }
    public IReadOnlyList<ExtractedImage> Images { get; }
    public IReadOnlyList<ExtractedPath> Paths { get; }
    /// <summary>Problems met while reading this page.</summary>
    public IReadOnlyList<string> Warnings { get { lock (_gate) return _warningSnapshot ??= [.. _warnings]; } }

    /// <summary>Text decomposed into runs in <see cref="TextMode.ReadingOrder"/>.</summary>
    public IReadOnlyList<TextRun> TextRuns
    {
        get
        {
            // Lines are fetched before taking the lock, because GetLines takes the same lock
            // itself.
            var lines = GetLines(TextMode.ReadingOrder);
            lock (_gate) return _runs ??= lines.SelectMany(l => l.Runs).ToArray();
        }
    }

    public IReadOnlyList<TextLine> GetLines(TextMode mode = TextMode.ReadingOrder)
    {
        lock (_gate)
        {
            if (_lines.TryGetValue(mode, out var existing))
                return existing;
        }
        // The build runs outside the lock. StructureOrder calls GetLines again, and other modes
        // need not wait.
        var tolerance = _options.WordSpacingTolerance;
        var built = mode switch
        {
            TextMode.ContentOrder => LineBuilder.BuildRows(LineBuilder.ContentOrder(_layout), tolerance).ToArray(),
            TextMode.Positional => LineBuilder.BuildRows(LineBuilder.Positional(_layout), tolerance).ToArray(),
            TextMode.StructureOrder => StructureOrder.Lines(GetLines(TextMode.ReadingOrder)).ToArray(),
            _ => ReadingOrderLines(tolerance),
        };
        // Two threads may build the same mode. The first one stored wins, so all callers get the
        // same instance.
        lock (_gate)
            return _lines.TryAdd(mode, built) ? built : _lines[mode];
    }

    public string GetText(TextMode mode = TextMode.ReadingOrder) => Join(GetLines(mode));

    /// <summary>Text lying inside <paramref name="region"/> (PDF user space), with lines grouped
    /// positionally.</summary>
    public string TextIn(PdfRectangle region) => Join(LinesIn(region));

    /// <summary>Lines confined to a region, built from exactly the glyphs whose centre lies inside it
    /// (PDF user space).</summary>
    internal IReadOnlyList<TextLine> LinesIn(PdfRectangle region)
    {
        var subset = _layout.Where(g =>
        {
            var cx = (g.Glyph.Bounds.Left + g.Glyph.Bounds.Right) / 2;
            var cy = (g.Glyph.Bounds.Bottom + g.Glyph.Bounds.Top) / 2;
            // The bounds are inclusive, so a glyph whose centre lies on an edge counts as inside.
            return cx >= region.Left && cx <= region.Right && cy >= region.Bottom && cy <= region.Top;
        }).ToList();
        var lines = new List<TextLine>();
        lines.AddRange(LineBuilder.Positional(subset)
            .Select(l => LineBuilder.BuildRow(l, _options.WordSpacingTolerance)));
        return lines.AsReadOnly();
    }

    /// <summary>Find table-like regions on this page. Recomputed on every call: it is not memoised, so
    /// call it once and keep the result. Per-call warnings are appended to <see cref="Warnings"/>
    /// (deduplicated).</summary>
    public IReadOnlyList<DetectedTable> DetectTables(TableDetectionOptions? options = null)
    {
        var new_ = new List<string>();
        var tables = TableDetector.Detect(PageNumber, _segments, _layout, Rotation,
            options ?? TableDetectionOptions.Default, _options.WordSpacingTolerance, new_);
        // Surface the warnings from this call on the page, under the same lock that guards the snapshot.
        if (new_.Count > 0)
            lock (_gate)
                foreach (var warning in new_.Where(w => !_warnings.Contains(w, StringComparer.Ordinal)))
                {
                    _warnings.Add(warning);
                    // A new warning invalidates the snapshot.
                    _warningSnapshot = null;
                }
        return tables;
    }

    private static string Join(IEnumerable<TextLine> lines)
    {
        var sb = new StringBuilder();
        foreach (var line in lines) { if (sb.Length > 0) sb.Append('\n'); sb.Append(line.Text); }
        return sb.ToString();
    }

    /// <summary>Removes duplicate glyphs in place, such as those drawn twice for faux emboldening. Two
    /// glyphs are duplicates when their text agrees and their positions lie within a small limit; glyphs
    /// are bucketed into a 2-unit grid so only neighbouring cells are compared. The first glyph wins,
    /// but a visible duplicate replaces an invisible survivor.</summary>
    private static void Deduplicate(List<TextGlyph> glyphs)
    {
        // Cells are floored (not truncated) by the callers, so consecutive cells stay consecutive
        // across zero.
        static long Cell(long x, long y) =>
            ((long)(int)Math.Clamp(x, int.MinValue, int.MaxValue) << 32) |
            (uint)(int)Math.Clamp(y, int.MinValue, int.MaxValue);
        // With fewer than two glyphs there is nothing to compare.
        var n = glyphs.Count;
        if (n < 2) return;
        // Rented arrays may be longer than n. Every sort and search is limited to the first n
        // entries, and stale tail values are never read.
        var key = ArrayPool<long>.Shared.Rent(n);
        var order = ArrayPool<int>.Shared.Rent(n);
        // For each glyph: the index of its kept position, or -1 if it was dropped as a duplicate.
        var repeat = ArrayPool<int>.Shared.Rent(n);
        try
        {
            for (var i = 0; i < n; i++)
            {
                // Flooring keeps cells consecutive across zero: X = -0.5 falls in cell -1 and X =
                // 0.5 in cell 0. Truncation would put both in cell 0.
                key[i] = Cell((long)Math.Floor(glyphs[i].X / 2), (long)Math.Floor(glyphs[i].Y / 2));
                order[i] = i;
            }
            // Sort by cell key so glyphs sharing a cell form contiguous runs, then sort each run by
            // original index so the first-drawn glyph is matched first.
            Array.Sort(key, order, 0, n);
            for (var i = 0; i < n;)
            {
                var start = i;
                while (i < n && key[i] == key[start]) i++;
                if (i - start > 1)
                    Array.Sort(order, start, i - start);
            }
            var kept = 0;
            for (var i = 0; i < n; i++)
            {
                var glyph = glyphs[i];
                // The match limit is a third of the advance per character, clamped to [0.1, 2].
                // For example, an advance of 6 for "ab" gives 1.0. The cap of 2 keeps every match
                // within one cell of the glyph, so the 3×3 probe finds it. Max(1, ...) guards
                // empty text.
                var limit = Math.Min(2.0, Math.Max(0.1, glyph.Advance / Math.Max(1, glyph.Text.Length) / 3));
                var gcx = (long)Math.Floor(glyph.X / 2);
                var gcy = (long)Math.Floor(glyph.Y / 2);
                var match = -1;
                // Probe the glyph's cell and its neighbours: at most 9 cells.
                for (var dx = -1; dx <= 1 && match < 0; dx++)
                    for (var dy = -1; dy <= 1 && match < 0; dy++)
                    {
                        var probe = Cell(gcx + dx, gcy + dy);
                        var find = Array.BinarySearch(key, 0, n, probe);
                        if (find < 0) continue;
                        while (find > 0 && key[find - 1] == probe) find--;
                        // Each run is sorted by index, so the scan stops at the first glyph drawn
                        // at or after i. Only earlier glyphs can be survivors.
                        for (; find < n && key[find] == probe && order[find] < i; find++)
                        {
                            // order holds original indices, and repeat maps them to compacted
                            // slots. A dropped glyph (-1) is skipped, because its survivor is met
                            // on its own.
                            var survivorIndex = repeat[order[find]];
                            if (survivorIndex < 0) continue;
                            var survivor = glyphs[survivorIndex];
                            if (!string.Equals(survivor.Text, glyph.Text, StringComparison.Ordinal)
                                || Math.Abs(survivor.X - glyph.X) > limit
                                || Math.Abs(survivor.Y - glyph.Y) > limit) continue;
                            match = survivorIndex;
                            break;
                        }
                    }
                if (match >= 0)
                {
                    // The visible duplicate takes over the survivor's slot, so the kept glyph
                    // stays at the position where it was first drawn.
                    if (glyph.IsVisible && !glyphs[match].IsVisible) glyphs[match] = glyph;
                    repeat[i] = -1;
                }
                else { repeat[i] = kept; glyphs[kept++] = glyph; }
            }
            if (kept < n) glyphs.RemoveRange(kept, n - kept);
        }
        finally
        {
            ArrayPool<long>.Shared.Return(key, false);
            ArrayPool<int>.Shared.Return(order, false);
            ArrayPool<int>.Shared.Return(repeat, false);
        }
    }

    private TextLine[] ReadingOrderLines(double tolerance)
    {
        // Lines are grouped by direction; each group is split at gaps and put into reading order.
        var lines = new List<TextLine>();
        // Groups are emitted in ascending direction key. Within a group, lines are split at gaps
        // before being ordered.
        foreach (var group in LineBuilder.Positional(_layout).GroupBy(l => l.Direction).OrderBy(g => g.Key))
        {
            var split = group.SelectMany(LineBuilder.SplitAtGaps).ToList();
            lines.AddRange(LineBuilder.BuildRows(ReadingOrder.Order(split).ToArray(), tolerance));
        }
        return [.. lines];
    }
}

/// <summary>Vector content of a page in PDF user space.</summary>
public sealed class ExtractedPath
{
    /// <summary>
    /// 10 is the PDF default miter limit.
    /// </summary>
    internal double MiterLimit { get; init; } = 10;
    internal PdfMatrix Transform { get; init; } = PdfMatrix.Identity;
    internal ExtractedPath(int index, bool isStroked, bool isFilled, bool isEvenOdd,
        ExtractedColor? strokeColor, ExtractedColor? fillColor, double lineWidth, PdfRectangle bounds,
        IReadOnlyList<ExtractedSubpath> subpaths, PdfRectangle? clipBounds = null)
    {
        Index = index; IsStroked = isStroked; IsFilled = isFilled; IsEvenOdd = isEvenOdd;
        // A colour is kept only for an operation that was applied, so a stroke-only path has no
        // fill colour.
        StrokeColor = isStroked ? strokeColor : null;
        FillColor = isFilled ? fillColor : null;
        LineWidth = lineWidth;
        Bounds = bounds; Subpaths = subpaths; ClipBounds = clipBounds;
    }
    internal MarkedContentInfo? Marked { get; init; }
    public int Index { get; }
    public bool IsStroked { get; }
    public bool IsFilled { get; }
    public bool IsEvenOdd { get; }
    public ExtractedColor? StrokeColor { get; }
    public ExtractedColor? FillColor { get; }
    public double LineWidth { get; }
    public PdfRectangle Bounds { get; }
    public IReadOnlyList<ExtractedSubpath> Subpaths { get; }
    public PdfRectangle? ClipBounds { get; }
    /// <summary>True when the stroke used a dash pattern.</summary>
    internal bool IsDashed { get; init; }
    /// <summary>PDF 32000-1:2008, 8.4.3.3: Line cap style (0 = butt, 1 = round, 2 = square).</summary>
    internal int LineCap { get; init; }
    /// <summary>PDF 32000-1:2008, 8.4.3.4: Line join style (0 = miter, 1 = round, 2 = bevel).</summary>
    internal int LineJoin { get; init; }
    /// <summary>The form XObject this path was drawn from, with its transform.</summary>
    internal ExtractedFormUse? Form { get; init; }
    internal ClipRegion[]? ClipShapes { get; init; }
    /// <summary>True for a single rectangular subpath.</summary>
    public bool IsRectangle => Subpaths.Count == 1 && Subpaths[0].IsRectangle;
}

internal sealed record ExtractedFormUse(PdfStream Stream, PdfMatrix Transform);

/// <summary>One flattened subpath; move destinations are carried by the next line or curve endpoint.</summary>
public sealed class ExtractedSubpath
{
    internal ExtractedSubpath(IReadOnlyList<PdfPoint> points, IReadOnlyList<ExtractedPathSegment> segments,
        bool isClosed, bool isRectangle, bool hasCurves)
    {
        Points = points; Segments = segments; IsClosed = isClosed; IsRectangle = isRectangle;
        HasCurves = hasCurves;
    }
    public IReadOnlyList<PdfPoint> Points { get; }
    public IReadOnlyList<ExtractedPathSegment> Segments { get; }
    public bool IsClosed { get; }
    public bool IsRectangle { get; }
    public bool HasCurves { get; }
}

/// <summary>A path command after flattening.</summary>
public sealed record ExtractedPathSegment(bool IsCurve, IReadOnlyList<PdfPoint> Points);
