using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>
/// Disposal closes every PdfFile that Open handed out; none of them may be used after the run is
/// disposed.
/// </summary>
internal sealed class LayoutRun : IDisposable
{
    public LayoutResult? Result { get; set; }
    public int BlankPages { get; set; }
    public int CountEstimate { get; init; }
    public FieldEvaluator? Fields { get; init; }
    public FieldSnapshot? Snapshot { get; set; }
    public bool HasPageNumbering { get; set; }
    public StructNode? Structure { get; init; }
    public Fonts.SharedFonts? SharedFonts { get; set; }
    internal Engine.PageRelease? Release { get; set; }
    /// where section parts start counting: high enough to stay clear of the parts stamped on pages
    private int _sectionParts = 1_000_000;
    /// section parts continue upward from here so the two sets can never collide, whichever order
    /// layout reaches them in
    internal int NextSectionPart() => ++_sectionParts;
    public string? DefaultLanguage { get; set; }
    /// <summary>
    /// When null, Number falls back to Arabic numbers counted from the first page.
    /// </summary>
    internal PageNumberingSpec? Numbering { get; set; }
    internal int NumberingStart { get; set; }
    /// stamps a laid page with where it falls in the part it belongs to and, when the part sets a
    /// start, the value this page shows
    internal void Number(LaidOutPage page)
    {
        // Number must run after the page is appended to Pages, because the index is taken as Count
        // - 1; calling it first stamps the previous page's position.
        var index = Pages.Count - 1;
        page.Part = Part;
        // For example, PartStart 4 and index 6 give SectionPage 3.
        page.SectionPage = index - PartStart + 1;
        if (Numbering is { } numbering)
        {
            // NumberingStart is the Pages index where this numbering takes effect. For example,
            // Start 5, NumberingStart 2 and index 4 give 7.
            page.LogicalNumber = numbering.Start + (index - NumberingStart);
            page.NumberStyle = numbering.Style;
            page.LabelPrefix = numbering.Prefix;
            page.Label = (numbering.Prefix ?? string.Empty) + NumberStyleExtensions.Format(numbering.Style, page.LogicalNumber);
        }
        else
        {
            // Invariant culture keeps the label's digits the same whatever the thread's culture.
            page.LogicalNumber = index + 1;
            page.NumberStyle = NumberStyle.Arabic;
            page.Label = page.LogicalNumber.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    internal int Part { get; set; }
    /// <summary>
    /// A Pages index, set where a part begins, so the part's first page gets SectionPage 1.
    /// </summary>
    internal int PartStart { get; set; }



    /// a StyledText item always refers to a recipe's import. Layout opens it on request and
    /// disposes every handle it opened, so no stream reads stay live into writing. Two sources
    /// are the same recipe when they are the same object — not when their paths agree, which
    /// would answer the same file twice over.

    private readonly Dictionary<ImportSource, PdfFile> _files =
        new(ReferenceEqualityComparer.Instance);

    public PdfFile Open(ImportSource source)
    {
        if (!_files.TryGetValue(source, out var file))
        {
            // The file is opened before it is cached, so a source whose Open throws is not
            // recorded and the next call tries again.
            file = source.Open();
            _files.Add(source, file);
        }
        return file;
    }

    public void Dispose()
    {
        foreach (var file in _files.Values) file.Dispose();
        // Clearing after disposing means a second Dispose closes nothing twice, and a later Open
        // opens the source anew.
        _files.Clear();
    }

    public List<LaidOutPage> Pages { get; } = new();
    /// StandardEncoding approximations used, set after layout drains its run
    public IReadOnlyList<StandardFallback> StandardFallback { get; set; }
        = Array.Empty<StandardFallback>();
    /// markup annotations accumulated by layout, drawn after all content — see PdfAnnotation
    public IReadOnlyList<LayerItem> Overlay { get; init; } = Array.Empty<LayerItem>();

    /// region question: "is any of the element within the rectangle, over ANY part of it" — a subset
    /// failed cleanly on anything crossing the edge, so a note pinned on a margin printed on no page
    internal List<(int PageIndex, Rect Area, bool Above)> Avoided { get; } = new();
    internal IReadOnlyList<(int First, Rect Area, bool Above)> Avoid { get; init; }
        = Array.Empty<(int, Rect, bool)>();
    /// note space each page reserves for its notes' mark/text boxes — set by the renderer
    internal IReadOnlyDictionary<int, HashSet<FieldSpec>> NoteRoom { get; init; }
        = new Dictionary<int, HashSet<FieldSpec>>();
    /// notes a page could not reserve room for, kept so the page does not abandon its flow there
    internal Dictionary<int, HashSet<FieldSpec>> Unroomed { get; } = new();
    /// the page each note was laid out on — layout's pages are counted from one, so a note pinned to
    /// page 3 there is two list positions in, and measuring by position put every note one page early
    internal Dictionary<FieldSpec, int> NotePages { get; } = new(ReferenceEqualityComparer.Instance);
    internal SortedSet<int> Covered { get; } = new();
    /// positioned pages for frames, keyed by frame code (or frame name) — the single place
    /// frame placement reports where a frame's content landed, so FrameBefore/FrameAfter can
    /// interleave without re-deriving another engine's pages
    internal Dictionary<string, List<PlacedFrame>> Frames { get; } = new(StringComparer.Ordinal);
}
