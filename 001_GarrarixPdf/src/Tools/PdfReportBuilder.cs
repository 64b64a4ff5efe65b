/*
 * Builds an inspection report for a committed PDF document from one pass over its pages, followed
 * by a series of derived summaries. For each page, the loop scans resources and content for color,
 * transparency and font use, extracts glyphs, images and reading-order text lines, and records
 * pages whose text could not be read. After the loop come text statistics, per-page summaries, the
 * color report, fonts, the file byte breakdown and structure, all built from what the loop
 * gathered. The preflight findings are built last from the finished report. The instance fields
 * are sets and flags that only grow during one Build, and the later steps read them.
 */
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Garrarix.Pdf.Decoding;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Extract;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Parsing;

namespace Garrarix.Pdf.Tools;

internal sealed class PdfReportBuilder
{
    /// <summary>
    /// Resource and page dictionary keys used by the walkers below, built once as static names
    /// rather than on every lookup.
    /// </summary>
    private static readonly PdfName Font = PdfName.Of("Font");
    private static readonly PdfName XObject = PdfName.Of("XObject");
    private static readonly PdfName ColorSpaceKey = PdfName.Of("ColorSpace");
    private static readonly PdfName ExtGState = PdfName.Of("ExtGState");
    private static readonly PdfName Shading = PdfName.Of("Shading");
    private static readonly PdfName Pattern = PdfName.Of("Pattern");
    private static readonly PdfName Resources = PdfName.Of("Resources");
    private static readonly PdfName Parent = PdfName.Of("Parent");
    private static readonly PdfName Contents = PdfName.Of("Contents");
    /// <summary>
    /// MaxResourceDepth bounds recursion through nested resources (Type3 fonts, patterns, form
    /// XObjects) in VisitResources and MarkUncountedFonts. MaxStructureElements stops
    /// StructureCount.Walk once that many elements have been counted.
    /// </summary>
    private const int MaxResourceDepth = 32;
    private const int MaxStructureElements = 200000;
    private readonly PdfDocument _document;
    private readonly PdfInspectOptions _options;
    private readonly CancellationToken _cancellationToken;
    /// <summary>
    /// These flags and the sets below are filled while pages are scanned and read when the color
    /// report is assembled. Nothing ever turns a flag off or removes an entry.
    /// </summary>
    private bool _transparency;
    private bool _overprint;
    private bool _overprintMode1;
    private readonly HashSet<string> _colorSpaces = new(StringComparer.Ordinal);
    private readonly HashSet<string> _spots = new(StringComparer.Ordinal);
    private readonly HashSet<string> _blendModes = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by the profile stream object itself, so a profile shared by several color spaces or
    /// output intents is decoded and described only once.
    /// </summary>
    private readonly Dictionary<PdfObject, PdfIccProfileInfo> _iccProfiles = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Shared by VisitResources for resource dictionaries and form XObjects, so content reached
    /// from several pages, or from itself, is scanned once per build.
    /// </summary>
    private readonly HashSet<PdfObject> _visited = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Every font dictionary met in any visited resources, with its FontEntry. DescribeFonts and
    /// DescribeFile read it after the page loop.
    /// </summary>
    private readonly Dictionary<PdfDictionary, FontEntry> _fontDictionaries = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Pairs a decode budget with an Exhausted flag, so DecodedLength can stop decoding for the
    /// rest of the file once one stream has spent the whole limit.
    /// </summary>
    private sealed class CompressionBudget(long limit)
    {
        public DecodeBudget Budget { get; } = new(limit);
        public long Limit => limit;
        public bool Exhausted { get; set; }
    }
    /// <summary>
    /// Fonts reachable from pages whose text was not read in full; DescribeFonts reports them as
    /// used even without measured glyphs. _uncountedVisited is kept apart from _visited because a
    /// resources dictionary already scanned for colors must still be walked for marking.
    /// </summary>
    private readonly HashSet<PdfDictionary> _uncountedFonts = new(ReferenceEqualityComparer.Instance);
    private readonly HashSet<PdfObject> _uncountedVisited = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// One-based page numbers whose extraction failed or was incomplete; each becomes a
    /// text-not-read finding.
    /// </summary>
    private readonly List<int> _unreadPages = [];

    public PdfReportBuilder(PdfDocument document, PdfInspectOptions options,
        CancellationToken cancellationToken = default)
    {
        _document = document;
        _options = options;
        _cancellationToken = cancellationToken;
    }

    /// <summary>
    /// Set by Build from the reading-order lines and the structure map; null until Build has run.
    /// </summary>
    internal InspectedText? InspectedText { get; private set; }

    /// <summary>
    /// Runs the page loop first and derives everything else afterwards; several later steps depend
    /// on that order, as noted at each step.
    /// </summary>
    public PdfReport Build()
    {
        _document.Commit();
        var file = _document.File;
        long budgetLimit = file.Limits.MaxDecodedBytesPerFile;
        using var budgetScope = DecodeBudget.Open(budgetLimit);
        // Two budget instances with the same per-file limit. decodeBudget is entered around
        // resource and content scanning, and compressionBudget around text extraction, so the two
        // kinds of decoding are counted separately.
        var decodeBudget = new DecodeBudget(budgetLimit);
        var compressionBudget = new DecodeBudget(budgetLimit);
        var language = ChooseLanguage();
        var extractor = new PdfExtractor(file);
        var pages = new List<PdfPageReport>();
        var images = new List<PdfImageReport>();
        var glyphs = new Dictionary<ExtractedFont, GlyphUsage>(ReferenceEqualityComparer.Instance);
        // Tagged here only means the structure map is not empty. It chooses between
        // structure-based and geometric heading counts, disables table exclusion and enables
        // reading-order checks. DescribeStructure applies its own, stricter test for IsTagged.
        var structure = StructureMap.Build(file.Catalog);
        bool tagged = !structure.IsEmpty;
        // Text lines are attributed to the catalog Lang by default, or to "und" when Lang is
        // missing or empty.
        string declaredLanguage = Text(file.Catalog.Get(PdfName.Of("Lang"))) is { Length: > 0 } catalogLanguage
            ? catalogLanguage
            : "und";
        var readingOrderLines = new List<TextLineInfo>();
        var pageBoxes = new List<PdfRectangle>();
        var pageImageCounts = new List<(PdfPage Page, int Images)>();
        int readingOrderIssues = 0;
        // Geometric table detection is used to drop table text only for untagged documents, and
        // only when the Tables exclusion is requested.
        bool tableExclusion = (_options.TextExclusions & PdfTextExclusions.Tables) != 0 && !tagged;
        for (int pageIndex = 0; pageIndex < _document.Pages.Count; pageIndex++)
        {
            _cancellationToken.ThrowIfCancellationRequested();
            var page = _document.Pages[pageIndex];
            // Resources may be inherited from an ancestor Pages node, so the Parent chain is
            // searched rather than the page alone.
            var resources = Inherited(page.Dictionary, Resources) as PdfDictionary;
            using (decodeBudget.Enter())
            {
                // Because _visited persists across pages, a resources dictionary shared by every
                // page is scanned on the first page only.
                VisitResources(resources, 0);
                ScanContentColors(page.Dictionary);
            }

            // A page-level transparency group turns on UsesTransparency even when no content uses
            // alpha or blend modes.
            var group = page.Dictionary.GetDictionary(PdfName.Of("Group"));
            if (group is not null && Name(group.Get(PdfName.Of("S"))) == "Transparency")
                _transparency = true;
            ExtractedPage? extracted = null;
            // Only the listed exception types are absorbed, and the page is then handled as
            // unread. Any other exception type still propagates out of Build.
            try
            {
                using (compressionBudget.Enter())
                    extracted = extractor.GetPage(pageIndex);
            }
            catch (Exception exception) when (
                exception is InvalidDataException or NotSupportedException or FormatException or ArgumentException
                    or InvalidOperationException)
            {
                // A damaged page still leaves the rest of the report intact.
            }

            // The crop box is recorded for every page, whether or not extraction succeeded, so
            // pageBoxes stays indexed by page for CountText.
            pageBoxes.Add(page.CropBox);
            // Fonts of an unread page are marked as uncounted so missing glyph counts cannot make
            // them look unused. For example, an unembedded font on a failed page still yields a
            // font-not-embedded finding.
            if (extracted is null || extracted.IsIncomplete)
            {
                _unreadPages.Add(pageIndex + 1);
                MarkUncountedFonts(resources, 0);
            }

            if (extracted is not null)
            {
                // Usage is keyed by the extracted font object. A font drawn on pages 1 and 3
                // collects its distinct codes, a total glyph count and the page set {1, 3}.
                foreach (var glyph in extracted.Glyphs)
                {
                    if (!glyphs.TryGetValue(glyph.Font, out var usage))
                        glyphs[glyph.Font] = usage = new GlyphUsage(glyph.Font);
                    usage.Codes.Add(glyph.CharacterCode);
                    usage.Count++;
                    usage.Pages.Add(pageIndex + 1);
                }
                // Table bounds are computed only when table text is to be excluded; otherwise an
                // empty array is passed and no line is tagged as table text by geometry.
                var tableBounds = tableExclusion
                    ? extracted.DetectTables().Select(table => table.Bounds).ToArray()
                    : Array.Empty<PdfRectangle>();
                // Lines come in reading order and are given roles and languages from the structure
                // map, the declared language and any table bounds.
                readingOrderLines.AddRange(TextRoles.Lines(pageIndex, page.Dictionary,
                    extracted.GetLines(TextMode.ReadingOrder), structure, declaredLanguage, tableBounds));
                // Reading-order checks need the structure tree, so untagged documents always
                // report zero issues.
                if (tagged)
                    readingOrderIssues += TextRoles.ReadingOrderIssues(page.Dictionary, extracted.Glyphs, structure);
                // The page's UserUnit scales placed image sizes before resolution is computed.
                double userUnit = UserUnit(page.Dictionary);
                foreach (var image in extracted.Images)
                    images.Add(Describe(image, userUnit));
            }
            // A page without extraction still gets an entry with zero images, keeping
            // pageImageCounts aligned with pageCounters and pageHasText by index.
            pageImageCounts.Add((page, extracted?.Images.Count ?? 0));
        }

        // Text statistics are computed once all lines from every page are known, because untagged
        // heading detection and section assignment look across pages.
        var text = CountText(readingOrderLines, pageBoxes, structure, language, declaredLanguage,
            out var pageCounters, out var pageHasText);
        InspectedText = new InspectedText(readingOrderLines, structure, language, declaredLanguage, _options);
        for (int pageIndex = 0; pageIndex < pageImageCounts.Count; pageIndex++)
            pages.Add(DescribePage(pageImageCounts[pageIndex].Page, pageIndex, pageImageCounts[pageIndex].Images,
                pageCounters[pageIndex], pageHasText[pageIndex]));
        // Output-intent profiles are added to _iccProfiles here, before the initializer below
        // copies _iccProfiles.Values. OutputIntents later finds those same profiles in the cache.
        VisitCatalogColors(file.Catalog);
        // Fonts are described only after every page has filled _fontDictionaries and
        // _uncountedFonts.
        var fonts = DescribeFonts(glyphs, extractor.LoadedFonts());
        var report = new PdfReport
        {
            File = DescribeFile(),
            Pages = pages,
            Fonts = fonts,
            Images = images,
            Color = new PdfColorReport
            {
                ColorSpaces = Sorted(_colorSpaces),
                SpotColors = Sorted(_spots),
                IccProfiles = _iccProfiles.Values.ToArray(),
                OutputIntents = OutputIntents(file.Catalog),
                UsesTransparency = _transparency || images.Any(i => i.HasSoftMask),
                BlendModes = Sorted(_blendModes),
                UsesOverprint = _overprint,
                UsesOverprintMode1 = _overprintMode1,
            },
            Structure = DescribeStructure(language) with { ReadingOrderIssues = readingOrderIssues },
            Text = text,
            Findings = [],
            Ink = _options.Ink is { } ink ? PdfAnalyzer.InkCoverage(_document, ink, _cancellationToken) : null,
        };
        // Findings read the finished report's images, fonts and ink, so they are added in a second
        // step on a copy of the report.
        return report with { Findings = Findings(report) };
    }

    /// <summary>
    /// Returns the value of key from the nearest dictionary on the Parent chain that has it. The
    /// walk gives up after 64 levels, so a Parent cycle ends with null instead of looping.
    /// </summary>
    internal static PdfObject? Inherited(PdfDictionary page, PdfName key)
    {
        var cursor = page;
        for (int depth = 0; cursor is not null && depth < 64; depth++)
        {
            if (cursor.Get(key) is { } found) return found;
            cursor = cursor.GetDictionary(Parent);
        }
        return null;
    }

    /// <summary>
    /// Both helpers resolve indirect references first. For any other object type, Name yields null
    /// and Text yields an empty string.
    /// </summary>
    internal static string? Name(PdfObject? value) =>
        value?.Resolve() is PdfName name ? name.ToString() : null;

    internal static string Text(PdfObject? value) =>
        value?.Resolve() is PdfString text ? text.ToText() : string.Empty;

    /// <summary>
    /// Ordinal ordering keeps the listed names in a stable, culture-independent order.
    /// </summary>
    private static List<string> Sorted(IEnumerable<string> values) =>
        values.Order(StringComparer.Ordinal).ToList();

    /// <summary>
    /// The option wins over the catalog Lang, and only the primary subtag is kept. Unsupported or
    /// empty values fall back to English: "pt_BR" gives "pt", "it-IT" gives "en", and an empty
    /// string gives "en".
    /// </summary>
    private string ChooseLanguage()
    {
        string value = _options.Language ?? Text(_document.File.Catalog.Get(PdfName.Of("Lang")));
        value = value.Split('-', '_')[0].Trim().ToLowerInvariant();
        return value is "en" or "de" or "es" or "fr" or "pt" ? value : "en";
    }

    /// <summary>
    /// Splits lines into excluded and inspected ones, then counts inspected text per page, per
    /// outline section, per language and for the whole document.
    /// </summary>
    private PdfTextStatistics CountText(List<TextLineInfo> lines, List<PdfRectangle> pageBoxes, StructureMap structure,
        string language, string declaredLanguage, out TextCounter[] pageCounters, out bool[] pageHasText)
    {
        // Tagged files take heading and note counts from the structure tree. Untagged ones
        // classify lines by their geometry against the page boxes.
        int headings, footnotes;
        if (structure.IsEmpty)
            (headings, footnotes) = TextRoles.Classify(lines, pageBoxes);
        else
        {
            headings = structure.Headings;
            footnotes = structure.Notes;
        }
        var excluded = ExcludedRoles(_options.TextExclusions);
        int excludedLines = 0, excludedWords = 0;
        var inspected = new List<TextLineInfo>(lines.Count);
        var hasText = new bool[pageBoxes.Count];
        foreach (var line in lines)
        {
            // A page has text if any of its lines has words, excluded or not. A page holding only
            // a running header is therefore not reported as unreadable.
            hasText[line.PageIndex] = hasText[line.PageIndex] || TextCounter.CountWords(line.Text) > 0;
            // A line is excluded when any of its role bits matches an excluded role. Its words are
            // counted apart and it feeds none of the counters below.
            if ((line.Role & excluded) != 0)
            {
                excludedLines++;
                excludedWords += TextCounter.CountWords(line.Text);
            }
            else
                inspected.Add(line);
        }
        // One counter per page and one per outline section. The section indexes match the list
        // returned by Sections.
        pageCounters = pageBoxes.Select(_ => new TextCounter()).ToArray();
        var sections = Sections(pageBoxes.Count);
        var sectionCounters = sections.Select(_ => new TextCounter()).ToArray();
        // Sets each line's Section, so that AddText also splits paragraphs where a section
        // changes.
        AssignSections(inspected, sections);
        var document = new TextCounter();
        var languages = new Dictionary<string, TextCounter>(StringComparer.Ordinal);
        int paragraphs = 0, crossParagraph = 0;
        // Paragraphs are built page by page, so none joins text across a page break. Every flushed
        // paragraph feeds its page's counter and the document counter.
        foreach (var pageLines in inspected.GroupBy(l => l.PageIndex))
        {
            var sinks = new List<TextCounter> { pageCounters[pageLines.Key], document };
            (int p, int h) = AddText(pageLines.ToList(), language, sinks, sectionCounters, languages);
            paragraphs += p;
            crossParagraph += h;
        }
        // One-based numbers of pages where no line had any words.
        var unreadablePages = new List<int>();
        for (int i = 0; i < hasText.Length; i++)
            if (!hasText[i])
                unreadablePages.Add(i + 1);
        pageHasText = hasText;
        var result = document.ToStatistics(language, paragraphs, crossParagraph, unreadablePages, _options) with
        {
            Headings = headings,
            Footnotes = footnotes,
            ExcludedLines = excludedLines,
            ExcludedWords = excludedWords,
        };
        // Languages with no characters are dropped; the rest are ordered by character count,
        // largest first, with ties broken by ordinal language code.
        result = result with { Languages = languages
            .Where(l => l.Value.Characters > 0)
            .Select(l => new PdfLanguageStatistics(l.Key, l.Value.Characters, l.Value.Words, l.Value.Sentences))
            .OrderByDescending(l => l.Characters).ThenBy(l => l.Language, StringComparer.Ordinal).ToArray() };
        // Section pages are reported one-based, and reading time is the section's word count
        // divided by WordsPerMinute, rounded to two decimals.
        result = result with { Sections = sections.Select((section, s) => new PdfSectionStatistics(
            section.Title, section.First + 1, section.Last + 1, sectionCounters[s].Characters,
            sectionCounters[s].Words, sectionCounters[s].Sentences,
            Math.Round(sectionCounters[s].Words / _options.WordsPerMinute, 2))
        { Level = section.Level }).ToArray() };
        return result;
    }

    /// <summary>
    /// Maps exclusion flags to role bits. Artifacts also covers HeaderFooter, so excluding
    /// artifacts drops running headers and footers as well. For example, HeadersAndFooters | Tables
    /// gives HeaderFooter | Table.
    /// </summary>
    internal static TextRole ExcludedRoles(PdfTextExclusions exclusions)
    {
        var roles = TextRole.None;
        if ((exclusions & PdfTextExclusions.HeadersAndFooters) != 0) roles |= TextRole.HeaderFooter;
        if ((exclusions & PdfTextExclusions.Artifacts) != 0) roles |= TextRole.Artifact | TextRole.HeaderFooter;
        if ((exclusions & PdfTextExclusions.Footnotes) != 0) roles |= TextRole.Footnote;
        if ((exclusions & PdfTextExclusions.Tables) != 0) roles |= TextRole.Table;
        return roles;
    }

    /// <summary>
    /// Turns outline items into sections that start on the page and height of their destination.
    /// Each section runs until the page before the next section starts.
    /// </summary>
    private List<TextSection> Sections(int pageCount)
    {
        var sections = new List<TextSection>();
        try
        {
            // Only items whose walk depth is below SectionDepth are kept, and at most 10,000 of
            // them are taken.
            foreach (var (item, depth) in _document.Outline.Walk().Where(e => e.Item2 < _options.SectionDepth).Take(10000))
            {
                var destination = item.Destination is { } d ? _document.NamedDestinations.Resolve(d) : null;
                int page = destination?.PageIndex ?? -1;
                // Items whose destination does not resolve to a page inside the document are
                // dropped.
                if (destination is not null && page >= 0 && page < pageCount)
                    sections.Add(new TextSection(item.Title, page,
                        destination.Top is { } top ? double.IsFinite(top) ? top : null : null) { Level = depth + 1 });
            }
        }
        catch (Exception exception) when (exception is InvalidDataException or PdfParseException
                                              or InvalidOperationException or FormatException or ArgumentException)
        {
            // Any outline or destination failure drops every section, not just the failing item.
            return [];
        }
        // Sorted by start page, then from the top of the page down. A null Top sorts as +infinity,
        // so it comes first on its page.
        sections = sections.OrderBy(s => s.First).ThenByDescending(s => s.Top ?? double.PositiveInfinity).ToList();
        // Sections starting on pages 0, 3, 3 and 7 of a 10-page file get Last values of 2, 3, 6
        // and 9. Max keeps a section that shares its start page with the next one from ending
        // before it starts.
        for (int i = 0; i < sections.Count; i++)
            sections[i].Last = i + 1 < sections.Count
                ? Math.Max(sections[i].First, sections[i + 1].First - 1)
                : pageCount - 1;
        return sections;
    }

    /// <summary>
    /// Gives each line the index of the section it falls in, or -1 when it precedes every section.
    /// </summary>
    private static void AssignSections(List<TextLineInfo> lines, List<TextSection> sections)
    {
        if (sections.Count == 0) return;
        foreach (var line in lines)
        {
            // Binary search for the last section whose first page is at or before the line's page.
            int low = 0, high = sections.Count - 1, last = -1;
            while (low <= high)
            {
                int middle = (low + high) >>> 1;
                if (sections[middle].First <= line.PageIndex) { last = middle; low = middle + 1; }
                else high = middle - 1;
            }
            // The search then steps back over sections that start on this page below the line. For
            // a line with top 700 and height 10 (tolerance 5), a section whose Top is 500 starts
            // below it, so the line stays in the earlier section.
            double tolerance = Math.Max(1d, 0.5 * line.Bounds.Height);
            while (last >= 0 && sections[last].First == line.PageIndex && sections[last].Top is { } top
                   && line.Bounds.Top > top + tolerance) last--;
            line.Section = last;
            // Keeps a section's Last covering every page that received one of its lines.
            if (last >= 0 && line.PageIndex > sections[last].Last) sections[last].Last = line.PageIndex;
        }
    }

    /// <summary>
    /// Joins consecutive lines into paragraphs and flushes each one to the counters. Paragraphs end
    /// at vertical gaps, column jumps, short lines that end a sentence, and changes of language or
    /// section. The second count is the number of hyphenated word breaks that were joined.
    /// </summary>
    internal static (int Paragraphs, int CrossParagraph) AddText(
        IReadOnlyList<TextLineInfo> lines, string language, List<TextCounter> counters, TextCounter[] sectionCounters,
        Dictionary<string, TextCounter> languages)
    {
        var paragraph = new StringBuilder();
        string declared = string.Empty;
        int declaredSection = -1;
        int paragraphs = 0, crossParagraph = 0;
        // A line that ends a sentence short of the widest line on the page
        // closes its paragraph.
        double pageWidth = lines.Count == 0 ? 0 : lines.Max(l => l.Bounds.Width);
        // previousText is kept with previous so that the break and hyphen tests below look at the
        // text of the line just appended.
        TextLineInfo? previous = null;
        string previousText = string.Empty;
        foreach (var line in lines)
        {
            var text = line.Text;
            paragraphs++;
            if (previous is not null)
            {
                double tolerance = Math.Max(1d, Math.Max(previous.Bounds.Height, line.Bounds.Height));
                double gap = previous.Bounds.Bottom - line.Bounds.Top;
                bool sentenceEnd = previousText.Length > 0 && previousText[^1] is '.' or '!' or '?' or ':' or '。';
                // The short-line rule only applies when the previous line is under three quarters
                // of the widest line on the page and ends with sentence punctuation.
                bool breaks = gap > 0.8 * tolerance || gap < -2 * tolerance
                              || previous.Bounds.Width < 0.75 * pageWidth && sentenceEnd;
                if (breaks || line.Language != declared || line.Section != declaredSection)
                    Flush(paragraph, language, declared, counters, SectionCounter(sectionCounters, declaredSection),
                        languages);
                else
                {
                    // A word split by a hyphen is rejoined. "inter-" followed by "national" drops
                    // the hyphen and gives "international", with no space between.
                    bool broken = previousText.Length > 1 && previousText[^1] is '-' or '\u00AD' or '\u2010'
                                  && char.IsLetter(previousText[^2]) && char.IsLower(text[0]);
                    if (broken)
                    {
                        paragraph.Length--;
                        crossParagraph++;
                    }
                    else
                    {
                        paragraph.Append(' ');
                    }
                }
            }
            // A paragraph takes the language and section of its first line; these are reset only
            // when the buffer is empty, which happens after a flush.
            if (paragraph.Length == 0) { declared = line.Language; declaredSection = line.Section; }
            paragraph.Append(text);
            previous = line;
            previousText = text;
        }
        // The last paragraph is still in the buffer after the loop, so it is flushed here.
        Flush(paragraph, language, declared, counters, SectionCounter(sectionCounters, declaredSection), languages);
        return (paragraphs, crossParagraph);
    }

    /// <summary>
    /// Lines before the first section (-1) or with an index past the list map to null, so they are
    /// counted in no section.
    /// </summary>
    private static TextCounter? SectionCounter(TextCounter[] sectionCounters, int section) =>
        section < 0 || section >= sectionCounters.Length ? null : sectionCounters[section];

    /// <summary>
    /// Sends one paragraph to every counter that should see it, then empties the buffer. An empty
    /// buffer is ignored, so a flush with nothing pending adds no paragraph.
    /// </summary>
    private static void Flush(StringBuilder paragraph, string language, string declared, List<TextCounter> counters,
        TextCounter? section, Dictionary<string, TextCounter> languages)
    {
        if (paragraph.Length == 0) return;
        var text = paragraph.ToString();
        foreach (var sink in counters) sink.AddParagraph(text, language);
        section?.AddParagraph(text, language);
        // The per-language counter is keyed by the paragraph's declared language and created on
        // first use.
        if (!languages.TryGetValue(declared, out var counter)) languages[declared] = counter = new TextCounter();
        counter.AddParagraph(text, language);
        paragraph.Clear();
    }

    /// <summary>
    /// Builds one page's summary from its annotations, boxes and content size, and from the word
    /// and image counts collected earlier.
    /// </summary>
    private PdfPageReport DescribePage(PdfPage page, int index, int imageCount, TextCounter text, bool hasText)
    {
        int annotations = 0, fields = 0, links = 0;
        foreach (var annotation in page.Annotations)
        {
            annotations++;
            if (annotation.Subtype == "Widget") fields++;
            else if (annotation.Subtype == "Link") links++;
        }
        // ContentBytes sums the stored, still-encoded sizes of the page's content streams.
        // LikelyScanned needs both no words on the page and at least one image.
        return new PdfPageReport
        {
            Number = index + 1,
            Label = _document.PageLabels.GetLabel(index),
            Width = Math.Round(page.Width, 2),
            Height = Math.Round(page.Height, 2),
            MediaBox = page.MediaBox,
            CropBox = page.CropBox,
            BleedBox = page.BleedBox,
            TrimBox = page.TrimBox,
            Rotation = page.Rotation,
            ContentBytes = ContentStreams(page.Dictionary).Sum(s => (long)s.RawData.Length),
            Annotations = annotations,
            FormFields = fields,
            Links = links,
            Images = imageCount,
            Characters = text.Characters,
            Words = text.Words,
            LikelyScanned = !hasText && imageCount > 0,
        };
    }

    /// <summary>
    /// Contents may be a single stream or an array of them; array items are resolved and any that
    /// are not streams are skipped. Any other value gives no streams.
    /// </summary>
    internal static IEnumerable<PdfStream> ContentStreams(PdfDictionary page)
    {
        var value = page.Get(Contents);
        if (value is PdfStream stream) return [stream];
        if (value is PdfArray array)
            return array.Select(item => item.Resolve()).OfType<PdfStream>();
        return [];
    }

    /// <summary>
    /// Non-numeric, non-finite or non-positive values fall back to 1, and others are clamped to
    /// 0.001–75000. For example, 0 gives 1 and 100000 gives 75000.
    /// </summary>
    internal static double UserUnit(PdfDictionary page)
    {
        var value = page.Get(PdfName.Of("UserUnit"))?.Resolve();
        double unit = value switch
        {
            PdfInteger i => i.Value,
            PdfReal r => r.Value,
            _ => 1d,
        };
        return double.IsFinite(unit) && unit > 0 ? Math.Clamp(unit, 0.001, 75000) : 1;
    }

    private PdfImageReport Describe(ExtractedImage image, double userUnit)
    {
        // The effective resolution of image data: how many of its pixels the
        // page supplies per inch of the page it is printed over.
        double width = image.PlacedWidth * userUnit;
        // Resolution is pixels divided by the placed size in inches (points / 72). An image 1200
        // pixels wide placed 288 points wide with UserUnit 1 spans 4 inches, which gives 300 ppi.
        // A zero, negative or infinite placed size yields 0.
        double height = image.PlacedHeight * userUnit;
        double horizontal = width > 0 && double.IsFinite(width) ? image.Width / (width / 72) : 0;
        double vertical = height > 0 && double.IsFinite(height) ? image.Height / (height / 72) : 0;
        // The weaker axis decides: 300 ppi across and 150 ppi down gives 150 ppi. A zero from
        // either axis is never flagged as low resolution, and neither is anything when
        // MinimumImageResolution is 0.
        double weakest = Math.Min(horizontal, vertical);
        return new PdfImageReport
        {
            PageNumber = image.PageNumber,
            Index = image.Index,
            Name = image.ResourceName,
            Width = image.Width,
            Height = image.Height,
            Bounds = image.Bounds,
            HorizontalPpi = Math.Round(horizontal, 1),
            VerticalPpi = Math.Round(vertical, 1),
            ColorSpace = image.ColorSpace,
            BitsPerComponent = image.BitsPerComponent,
            Filters = image.Filters,
            StoredBytes = image.EncodedData.Length,
            HasSoftMask = image.HasSoftMask,
            HasMask = image.HasMask,
            IsImageMask = image.IsImageMask,
            IsInline = image.IsInline,
            IsLowResolution = _options.MinimumImageResolution > 0 && weakest > 0
                                                                  && weakest < _options.MinimumImageResolution,
        };
    }

    /// <summary>
    /// Records the fonts, color spaces, graphics states, shadings and patterns of one resources
    /// dictionary, then descends into Type3 font resources, pattern resources and form XObjects.
    /// Form content streams are also scanned for color operators.
    /// </summary>
    private void VisitResources(PdfDictionary? resources, int depth)
    {
        // Missing dictionaries, depth past MaxResourceDepth and dictionaries already visited all
        // stop the walk.
        if (resources is null || depth > MaxResourceDepth || !_visited.Add(resources)) return;
        if (resources.GetDictionary(Font) is { } fonts)
            foreach (var (_, value) in fonts)
                if (value.Resolve() is PdfDictionary font && !_fontDictionaries.ContainsKey(font))
                {
                    // A font dictionary is described once, however many resources share it.
                    _fontDictionaries[font] = FontEntry.From(font);
                    // Type3 glyphs are drawn by content with their own resources, so those
                    // resources are visited and their fonts marked as uncounted.
                    if (Name(font.Get(PdfName.Subtype)) == "Type3")
                    {
                        VisitResources(font.GetDictionary(Resources), depth + 1);
                        MarkUncountedFonts(font.GetDictionary(Resources), depth + 1);
                    }
                }
        // Each entry starts a new color-space depth of 0, independent of how deep these resources
        // are nested.
        if (resources.GetDictionary(ColorSpaceKey) is { } spaces)
            foreach (var (_, value) in spaces) AddColorSpace(value, 0);
        if (resources.GetDictionary(ExtGState) is { } states)
            foreach (var (_, value) in states)
                if (value.Resolve() is PdfDictionary state) AddExtGState(state);
        if (resources.GetDictionary(Shading) is { } shadings)
            foreach (var (_, shading) in shadings) AddShading(shading.Resolve());
        if (resources.GetDictionary(Pattern) is { } patterns)
            foreach (var (_, value) in patterns)
            {
                // A tiling pattern is a stream and a shading pattern is a plain dictionary; both
                // expose the same keys used here.
                var pattern = value.Resolve() is PdfStream stream ? stream.Dictionary : value.Resolve() as PdfDictionary;
                if (pattern is null) continue;
                AddShading(pattern.Get(Shading));
                // A shading pattern's ExtGState holds one graphics state directly, not a map of
                // named states.
                if (pattern.GetDictionary(ExtGState) is { } patternStates) AddExtGState(patternStates);
                VisitResources(pattern.GetDictionary(Resources), depth + 1);
                MarkUncountedFonts(pattern.GetDictionary(Resources), depth + 1);
            }
        // Only image and form XObjects are examined; any other subtype is ignored.
        if (resources.GetDictionary(XObject) is { } xObjects)
            foreach (var (_, value) in xObjects)
            {
                if (value.Resolve() is not PdfStream xObject) continue;
                var dictionary = xObject.Dictionary;
                switch (Name(dictionary.Get(PdfName.Subtype)))
                {
                    case "Image":
                        // Stencil masks carry no color space of their own, so theirs is not
                        // recorded.
                        if (dictionary.Get(PdfName.Of("ImageMask")) is not PdfBoolean { Value: true })
                            AddColorSpace(dictionary.Get(ColorSpaceKey), 0);
                        if (dictionary.Get(PdfName.Of("SMask")) is PdfStream)
                            _transparency = true;
                        break;
                    case "Form":
                        // Adding the form to _visited stops a form reached from several pages, or
                        // from inside itself, from being scanned again.
                        if (!_visited.Add(xObject)) break;
                        if (dictionary.GetDictionary(PdfName.Of("Group")) is { } group &&
                            Name(group.Get(PdfName.Of("S"))) == "Transparency")
                            _transparency = true;
                        ScanColorOperators(xObject);
                        VisitResources(dictionary.GetDictionary(Resources), depth + 1);
                        break;
                }
            }
    }

    /// <summary>
    /// Adds every font reachable from these resources to _uncountedFonts, following font, pattern
    /// and form resources down to MaxResourceDepth.
    /// </summary>
    private void MarkUncountedFonts(PdfDictionary? resources, int depth)
    {
        if (resources is null || depth > MaxResourceDepth || !_uncountedVisited.Add(resources)) return;
        // A missing font, pattern or XObject map is replaced by an empty dictionary, so those
        // loops simply do nothing.
        foreach (var (_, value) in resources.GetDictionary(Font) ?? new PdfDictionary())
            if (value.Resolve() is PdfDictionary font)
            {
                _uncountedFonts.Add(font);
                MarkUncountedFonts(font.GetDictionary(Resources), depth + 1);
            }
        foreach (var (_, value) in resources.GetDictionary(Pattern) ?? new PdfDictionary())
        {
            var pattern = value.Resolve() is PdfStream stream ? stream.Dictionary : value.Resolve() as PdfDictionary;
            MarkUncountedFonts(pattern?.GetDictionary(Resources), depth + 1);
        }
        foreach (var (_, value) in resources.GetDictionary(XObject) ?? new PdfDictionary())
            if (value.Resolve() is PdfStream { } xObject && Name(xObject.Dictionary.Get(PdfName.Subtype)) == "Form")
                MarkUncountedFonts(xObject.Dictionary.GetDictionary(Resources), depth + 1);
    }

    /// <summary>
    /// Sets the transparency and overprint flags from one graphics state. Alpha values that are not
    /// numbers give NaN from Number, which never compares below 1.
    /// </summary>
    private void AddExtGState(PdfDictionary state)
    {
        if (state.Get(PdfName.Of("CA")) is { } strokeAlpha && Number(strokeAlpha) < 1) _transparency = true;
        if (state.Get(PdfName.Of("ca")) is { } fillAlpha && Number(fillAlpha) < 1) _transparency = true;
        // A soft mask given as the name None is not a dictionary and does not count.
        if (state.Get(PdfName.Of("SMask")) is PdfDictionary) _transparency = true;
        // BM may be a single name or an array of names; non-name items in an array are skipped.
        var blendModes = state.Get(PdfName.Of("BM")) is PdfName name ? new[] { name.ToString() }
            : (state.Get(PdfName.Of("BM")) is PdfArray array
                ? array.Select(item => Name(item)).OfType<string>()
                : Array.Empty<string>());
        foreach (var mode in blendModes)
        {
            // Normal and Compatible blend like opaque painting; any other mode is recorded and
            // also counts as transparency.
            if (mode is not ("Normal" or "Compatible")) { _blendModes.Add(mode); _transparency = true; }
        }
        if (state.Get(PdfName.Of("OP")) is PdfBoolean { Value: true } || state.Get(PdfName.Of("op")) is PdfBoolean { Value: true })
            _overprint = true;
        // Overprint mode 1 is recorded separately from the overprint flags.
        if (state.Get(PdfName.Of("OPM")) is { } blackMode && Number(blackMode) == 1)
            _overprintMode1 = true;
    }

    /// <summary>
    /// Accepts a shading given as a stream or a dictionary and records its color space; anything
    /// else is ignored.
    /// </summary>
    private void AddShading(PdfObject? shading)
    {
        var dictionary = shading?.Resolve() is PdfStream stream ? stream.Dictionary : shading?.Resolve() as PdfDictionary;
        if (dictionary is not null)
            AddColorSpace(dictionary.Get(ColorSpaceKey), 0);
    }

    /// <summary>
    /// Records the family of a color space and any nested bases, spot names and ICC profiles. Depth
    /// stops nesting chains after 8 levels.
    /// </summary>
    private void AddColorSpace(PdfObject? value, int depth)
    {
        if (depth > 8) return;
        string? structure;
        if (value?.Resolve() is PdfName name)
        {
            // The short names G, RGB and CMYK map to their device names. Only device families and
            // Pattern are recorded from a bare name, so a resource name such as /CS0 adds nothing.
            structure = name.ToString() switch { "G" => "DeviceGray", "RGB" => "DeviceRGB", "CMYK" => "DeviceCMYK", var n => n };
            if (structure is "DeviceGray" or "DeviceRGB" or "DeviceCMYK" or "Pattern") _colorSpaces.Add(structure);
            return;
        }
        if (value?.Resolve() is not PdfArray array || array.Count == 0) return;
        // For an array, the first element names the family ("ICCBased", "Separation", "Lab", and
        // so on). "I" is expanded to Indexed, and any family name is recorded as given.
        string? kind = Name(array[0]);
        structure = kind == "I" ? "Indexed" : kind;
        if (structure is null) return;
        _colorSpaces.Add(structure);
        switch (structure)
        {
            case "ICCBased":
                // The profile stream sits at index 1 and is decoded once through AddIccProfile.
                if (array.Count > 1 && array[1].Resolve() is PdfStream profile)
                    AddIccProfile(profile);
                break;
            case "Indexed":
                // For Indexed and Pattern, the base space at index 1 is followed.
                if (array.Count > 1) AddColorSpace(array[1], depth + 1);
                break;
            case "Pattern":
                if (array.Count > 1) AddColorSpace(array[1], depth + 1);
                break;
            case "Separation":
                // For Separation, index 1 is the colorant name and index 2 is the alternate space.
                // For DeviceN, index 1 is an array of colorant names.
                if (array.Count > 2) { AddSpot(Name(array[1])); AddColorSpace(array[2], depth + 1); }
                break;
            case "DeviceN":
                if (array.Count > 2)
                {
                    if (array[1].Resolve() is PdfArray names)
                        foreach (var item in names) AddSpot(Name(item));
                    AddColorSpace(array[2], depth + 1);
                }
                break;
        }
    }

    /// <summary>
    /// Process colorants and the special names None and All are not counted as spot colors.
    /// </summary>
    private void AddSpot(string? name)
    {
        if (name is not null and not ("Cyan" or "Magenta" or "Yellow" or "Black" or "None" or "All"))
            _spots.Add(name);
    }

    /// <summary>
    /// Returns the cached description when the profile stream has been seen before. Otherwise it
    /// decodes and parses the profile and caches the result.
    /// </summary>
    private PdfIccProfileInfo AddIccProfile(PdfStream profile)
    {
        if (_iccProfiles.TryGetValue(profile, out var known)) return known;
        byte[] data;
        // A profile that cannot be decoded is described from empty data, so it is still listed
        // with a size of 0.
        try { data = profile.ReadDecoded(); }
        catch (Exception exception)
            when (exception is InvalidDataException or NotSupportedException or IOException or FormatException)
        { data = []; }
        string colorSpace, description;
        try
        {
            // Parse errors leave the color space and description empty instead of dropping the
            // profile.
            colorSpace = IccProfiles.ColorSpace(data);
            description = IccProfiles.Description(data);
        }
        catch (Exception exception)
            when (exception is ArgumentException or IndexOutOfRangeException or OverflowException)
        {
            colorSpace = description = string.Empty;
        }
        // The component count comes from the stream dictionary's N entry and the size from the
        // decoded bytes.
        var info = new PdfIccProfileInfo(profile.Dictionary.GetInt(PdfName.Of("N")), colorSpace, description,
            data.LongLength);
        _iccProfiles[profile] = info;
        return info;
    }

    /// <summary>
    /// Scans every content stream of one page for device color operators.
    /// </summary>
    private void ScanContentColors(PdfDictionary page)
    {
        foreach (var stream in ContentStreams(page))
            ScanColorOperators(stream);
    }

    /// <summary>
    /// Finds device color spaces set directly by content operators, which resource dictionaries do
    /// not reveal. An undecodable stream is skipped.
    /// </summary>
    private void ScanColorOperators(PdfStream stream)
    {
        byte[] data;
        try { data = stream.ReadDecoded(); }
        catch (Exception exception)
            when (exception is InvalidDataException or NotSupportedException or IOException or FormatException)
        { return; }
        var lexer = new PdfLexer(data);
        // Holds the most recent name operand; cs and CS read it as their color space.
        string? pendingName = null;
        int tokens = 0;
        // Scanning stops at end of input, at an invalid token, or after 5,000,000 tokens.
        while (lexer.Next() != PdfTokenKind.EndOfInput && tokens++ < 5_000_000)
        {
            if (lexer.Kind == PdfTokenKind.Name)
            {
                pendingName = lexer.NameValue.ToString();
                continue;
            }
            if (lexer.Kind == PdfTokenKind.Invalid) break;
            if (lexer.Kind != PdfTokenKind.Keyword) continue;
            var token = lexer.TokenBytes;
            // For example, "0.5 g" records DeviceGray and "/DeviceCMYK cs" records DeviceCMYK.
            // "/CS0 cs" adds nothing here, because named spaces are recorded from resources.
            if (token.SequenceEqual("g"u8) || token.SequenceEqual("G"u8)) _colorSpaces.Add("DeviceGray");
            else if (token.SequenceEqual("rg"u8) || token.SequenceEqual("RG"u8)) _colorSpaces.Add("DeviceRGB");
            else if (token.SequenceEqual("k"u8) || token.SequenceEqual("K"u8)) _colorSpaces.Add("DeviceCMYK");
            else if ((token.SequenceEqual("cs"u8) || token.SequenceEqual("CS"u8)) && pendingName is
                         "DeviceGray" or "DeviceRGB" or "DeviceCMYK" or "Pattern")
                _colorSpaces.Add(pendingName);
            else if (token.SequenceEqual("ID"u8))
            {
                // An inline image: skim to its EI rather than scanning binary
                // data for operators.
                int found = data.AsSpan(lexer.Position).IndexOf("EI"u8);
                // Position moves just past the first "EI" after the image data; when none is
                // found, the scan ends.
                lexer.Position = found < 0 ? data.Length : lexer.Position + found + 2;
            }
        }
    }

    /// <summary>
    /// Adds the destination profiles of the catalog's output intents to the ICC profile cache.
    /// </summary>
    private void VisitCatalogColors(PdfDictionary catalog)
    {
        if (catalog.GetArray(PdfName.Of("OutputIntents")) is { } intents)
            foreach (var item in intents)
                if (item.Resolve() is PdfDictionary intent &&
                    intent.Get(PdfName.Of("DestOutputProfile")) is PdfStream profile)
                    AddIccProfile(profile);
    }

    /// <summary>
    /// Describes each output intent by its subtype name, condition identifier, info text and
    /// profile description. Entries that are not dictionaries are skipped.
    /// </summary>
    private List<PdfOutputIntentInfo> OutputIntents(PdfDictionary catalog)
    {
        var intents = new List<PdfOutputIntentInfo>();
        if (catalog.GetArray(PdfName.Of("OutputIntents")) is not { } array) return intents;
        foreach (var item in array)
        {
            if (item.Resolve() is not PdfDictionary intent) continue;
            var profile = intent.Get(PdfName.Of("DestOutputProfile")) is PdfStream stream
                ? AddIccProfile(stream)?.Description ?? string.Empty
                : string.Empty;
            intents.Add(new PdfOutputIntentInfo(
                Name(intent.Get(PdfName.Of("S"))) ?? string.Empty,
                Text(intent.Get(PdfName.Of("OutputConditionIdentifier"))),
                Text(intent.Get(PdfName.Of("Info"))), profile));
        }
        return intents;
    }

    /// <summary>
    /// Merges glyph usage into one report entry per (PostScriptName, Subtype, IsEmbedded) key.
    /// Usage is tied to font dictionaries where that is possible, and otherwise to the extracted
    /// font itself.
    /// </summary>
    private List<PdfFontReport> DescribeFonts(Dictionary<ExtractedFont, GlyphUsage> usage,
        IEnumerable<(PdfDictionary Dictionary, ExtractedFont Font)> loaded)
    {
        var usageByDictionary = new Dictionary<PdfDictionary, GlyphUsage>(ReferenceEqualityComparer.Instance);
        var matched = new HashSet<ExtractedFont>(ReferenceEqualityComparer.Instance);
        // A font loaded through several dictionaries cannot tell which of them
        // drew its glyphs, so its usage is reported once under the font itself.
        var embeddedFonts = loaded.GroupBy(l => (object)l.Font, ReferenceEqualityComparer.Instance)
            .Where(g => g.Count() > 1).Select(g => (ExtractedFont)g.Key).ToHashSet(ReferenceEqualityComparer.Instance);
        // Only fonts loaded through exactly one dictionary are matched to it; their usage is then
        // found through that dictionary below.
        foreach (var (dictionary, font) in loaded)
        {
            if (embeddedFonts.Contains(font)) continue;
            if (usage.TryGetValue(font, out var glyphUse))
            {
                usageByDictionary[dictionary] = glyphUse;
                matched.Add(font);
            }
        }
        // byKey stores tuples by value, but Usage is a class, so found.Usage.Add updates the
        // stored entry in place. order keeps the first-seen order of keys.
        var byKey = new Dictionary<(string PostScriptName, string Subtype, bool IsEmbedded), (FontEntry Entry, GlyphUsage Usage)>();
        var order = new List<(string, string, bool)>();
        // Fonts on pages whose text could not be read in full count as used
        // even without measured glyphs.
        var uncounted = new HashSet<(string, string, bool)>();
        // Each font dictionary from the resources contributes its usage, or none, to its key, so
        // two dictionaries describing the same font collapse into one entry.
        foreach (var (dictionary, entry) in _fontDictionaries)
        {
            var key = (entry.PostScriptName, entry.Subtype, entry.IsEmbedded);
            var usedGlyphs = usageByDictionary.GetValueOrDefault(dictionary);
            if (_uncountedFonts.Contains(dictionary)) uncounted.Add(key);
            if (!byKey.TryGetValue(key, out var found))
            {
                // A fresh accumulator is used so that later merges never change the GlyphUsage
                // held in the caller's glyph map.
                byKey[key] = (entry, new GlyphUsage(null).Add(usedGlyphs));
                order.Add(key);
            }
            else
                found.Usage.Add(usedGlyphs);
        }
        // Usage not tied to a dictionary is merged by the extracted font's own name, subtype and
        // embedding, or starts a new entry.
        foreach (var (font, glyphUse) in usage)
        {
            if (matched.Contains(font)) continue;
            var entry = new FontEntry(font.PostScriptName, font.Subtype, font.Subtype, font.IsEmbedded, string.Empty, false);
            var key = (entry.PostScriptName, entry.Subtype, entry.IsEmbedded);
            if (byKey.TryGetValue(key, out var found))
                found.Usage.Add(glyphUse);
            else
            {
                byKey[key] = (entry, new GlyphUsage(null).Add(glyphUse));
                order.Add(key);
            }
        }
        // The subset prefix is stripped for the display name, and a font is a subset when it is
        // embedded and stripping shortened its name. GlyphCount counts distinct codes and
        // CharacterCount counts every glyph.
        return order.Select(key =>
        {
            var (entry, glyphUse) = byKey[key];
            var name = StripSubsetPrefix(entry.PostScriptName);
            return new PdfFontReport
            {
                Name = name,
                PostScriptName = entry.PostScriptName,
                Type = entry.Type,
                IsEmbedded = entry.IsEmbedded,
                IsSubset = entry.IsEmbedded && name.Length != entry.PostScriptName.Length,
                Encoding = entry.Encoding,
                HasToUnicode = entry.HasToUnicode,
                Pages = glyphUse.Pages.Order().ToArray(),
                GlyphCount = glyphUse.Codes.Count,
                CharacterCount = glyphUse.Count,
                IsUsed = glyphUse.Count > 0 || uncounted.Contains(key),
            };
        })
            .OrderBy(f => f.Name, StringComparer.Ordinal).ThenBy(f => f.Type, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Accumulates distinct character codes, one-based pages and a total glyph count for one font
    /// or one report key.
    /// </summary>
    private sealed class GlyphUsage(ExtractedFont? font)
    {
        public ExtractedFont? Font { get; } = font;
        public HashSet<int> Codes { get; } = [];
        public HashSet<int> Pages { get; } = [];
        public int Count { get; set; }
        /// <summary>
        /// Merges another usage into this one and returns this instance, so a new accumulator can
        /// be created and filled in one expression. Null adds nothing.
        /// </summary>
        public GlyphUsage Add(GlyphUsage? other)
        {
            if (other is not null)
            {
                Codes.UnionWith(other.Codes);
                Pages.UnionWith(other.Pages);
                Count += other.Count;
            }
            return this;
        }
    }

    /// <summary>
    /// Describes the file: version, linearization, incremental updates, object and stream counts, a
    /// byte breakdown by stream kind and, optionally, decoded sizes.
    /// </summary>
    private PdfFileStatistics DescribeFile()
    {
        var file = _document.File;
        var data = file.Data.Span;
        bool linearized = IsLinearized(data);
        // The parsed xref sections are counted when available; otherwise the count of %%EOF
        // markers in the raw bytes is used.
        int xrefSections = file.XrefSections.Count > 0 ? file.XrefSections.Count : Count(data, "%%EOF"u8);
        // The first section is the original file, and a linearized file has one more section of
        // its own. Three sections in a linearized file give one incremental update.
        int incremental = Math.Max(0, xrefSections - 1 - (linearized ? 1 : 0));
        // Page content streams and font programs are collected first, so that streams can be
        // classified by identity in the loop below.
        var contentStreams = new HashSet<PdfStream>(ReferenceEqualityComparer.Instance);
        foreach (var page in _document.Pages)
            foreach (var stream in ContentStreams(page.Dictionary)) contentStreams.Add(stream);
        var fontPrograms = new HashSet<PdfStream>(ReferenceEqualityComparer.Instance);
        foreach (var dictionary in _fontDictionaries.Keys)
            foreach (var stream in FontEntry.Programs(dictionary)) fontPrograms.Add(stream);

        long content = 0, fonts = 0, images = 0, metadata = 0, attachments = 0, other = 0, stored = 0, decoded = 0;
        var compression = new CompressionBudget(file.Limits.MaxDecodedBytesPerFile);
        int objectCount = 0, streamCount = 0;
        // The object numbers are copied to a list first, so that the loop does not enumerate the
        // live collection while objects are loaded. An object that fails to load still counts
        // toward ObjectCount.
        foreach (int number in file.Objects.Numbers.ToList())
        {
            objectCount++;
            PdfObject value;
            try { value = file.Objects[number]; }
            catch (Exception exception) when (exception is InvalidDataException or PdfParseException
                                                  or KeyNotFoundException or FormatException or NotSupportedException)
            { continue; }
            if (value is not PdfStream stream) continue;
            streamCount++;
            int length = stream.RawData.Length;
            stored += length;
            // Without MeasureCompression, the decoded size equals the stored size, so the ratio
            // stays 1.
            decoded += _options.MeasureCompression ? DecodedLength(stream, compression) : length;
            var dictionary = stream.Dictionary;
            string? type = Name(dictionary.Get(PdfName.Type));
            string? subtype = Name(dictionary.Get(PdfName.Subtype));
            // The checks run in order and the first match wins. Images come first, then content
            // (forms, PostScript, page content, patterns), then font data, metadata and
            // attachments.
            if (subtype == "Image") images += length;
            else if (subtype is "Form" or "PS" || contentStreams.Contains(stream) ||
                     dictionary.ContainsKey(PdfName.Of("PatternType"))) content += length;
            else if (fontPrograms.Contains(stream) || type == "CMap" ||
                     dictionary.ContainsKey(PdfName.Of("Length1")) ||
                     subtype is "Type1C" or "CIDFontType0C" or "OpenType") fonts += length;
            else if (type == "Metadata") metadata += length;
            else if (type == "EmbeddedFile") attachments += length;
            else other += length;
        }

        // Other is the rest of the file, including non-stream objects and cross-reference data.
        // When the classified streams already reach the file size, the unclassified stream bytes
        // are used instead.
        long classified = content + fonts + images + metadata + attachments;
        return new PdfFileStatistics
        {
            FileSize = data.Length,
            Version = file.Version.ToString(),
            EffectiveVersion = file.EffectiveVersion.ToString(),
            IsLinearized = linearized,
            IncrementalUpdates = incremental,
            IsEncrypted = file.IsEncrypted,
            WasRepaired = file.WasRepaired,
            ObjectCount = objectCount,
            StreamCount = streamCount,
            Bytes = new Garrarix.Pdf.Tools.PdfByteBreakdown
            {
                Content = content, Fonts = fonts, Images = images, Metadata = metadata,
                Attachments = attachments,
                Other = data.Length > classified
                    ? data.Length - classified
                    : other,
            },
            StoredStreamBytes = stored,
            DecodedStreamBytes = decoded,
            CompressionRatio = stored == 0 ? 1 : Math.Round((double)decoded / stored, 3),
        };
    }

    /// <summary>
    /// Measures a stream's decoded size without keeping the decoded bytes. Unfiltered streams,
    /// streams that fail to decode and every stream after the budget is spent report their stored
    /// size.
    /// </summary>
    private static long DecodedLength(PdfStream stream, CompressionBudget compression)
    {
        if (stream.Dictionary.Get(PdfName.Filter) is null || compression.Exhausted)
            return stream.RawData.Length;
        try
        {
            using var entry = compression.Budget.Enter();
            using var decoded = stream.OpenDecoded();
            // Reading in 80 KB chunks keeps memory flat however large the decoded stream is.
            var buffer = new byte[81920];
            long length = 0;
            int read;
            while ((read = decoded.Read(buffer)) > 0)
                length += read;
            return length;
        }
        catch (PdfLimitExceededException) when (compression.Budget.Total > compression.Limit)
        {
            // One pathological stream (an oversized predictor, a run-length
            // expansion) spends the whole budget, so that the streams that
            // follow are reported at their stored size instead of being
            // decoded one by one, each of them bounded only by its own limit.
            compression.Exhausted = true;
            return stream.RawData.Length;
        }
        catch (Exception exception) when (exception is InvalidDataException or NotSupportedException
                                              or IOException or FormatException or ArgumentException)
        {
            return stream.RawData.Length;
        }
    }

    /// <summary>
    /// A linearized file declares itself in its first object, so only the first 1024 bytes are
    /// searched.
    /// </summary>
    private static bool IsLinearized(ReadOnlySpan<byte> data) =>
        data[..Math.Min(data.Length, 1024)].IndexOf("/Linearized"u8) >= 0;

    /// <summary>
    /// Counts non-overlapping occurrences by slicing past each match: "%%EOF" twice in the data
    /// gives 2.
    /// </summary>
    private static int Count(ReadOnlySpan<byte> data, ReadOnlySpan<byte> marker)
    {
        int count = 0, found;
        while ((found = data.IndexOf(marker)) >= 0)
        {
            count++;
            data = data[(found + marker.Length)..];
        }
        return count;
    }

    /// <summary>
    /// Walks the structure tree and counts elements, their maximum depth, figures and figures with
    /// alternate text.
    /// </summary>
    private sealed class StructureCount
    {
        private const int MaxDepth = 256;
        private const int MaxNodes = 4_000_000;
        private readonly HashSet<PdfObject> _visited = new(ReferenceEqualityComparer.Instance);
        public int Elements { get; private set; }
        public int Depth { get; private set; }
        public int Figures { get; private set; }
        public int FiguresWithAlt { get; private set; }

        /// <summary>
        /// Iterative so that deep trees cannot overflow the call stack. Arrays are pushed in
        /// reverse so that kids are popped in document order.
        /// </summary>
        public void Walk(PdfObject? kids, PdfDictionary? roles, int depth)
        {
            var stack = new Stack<(PdfObject? Value, int Depth, int Chain)>();
            stack.Push((kids, depth, 0));
            int visited = 0;
            // The walk stops after MaxStructureElements elements or MaxNodes popped items,
            // whichever comes first.
            while (stack.Count > 0 && Elements <= MaxStructureElements && visited++ < MaxNodes)
            {
                var (value, currentDepth, chain) = stack.Pop();
                // Chain counts nested arrays between elements without raising the element depth,
                // but it still counts toward MaxDepth, so deeply nested arrays are cut off too.
                if (currentDepth + chain > MaxDepth) continue;
                var resolved = value?.Resolve();
                if (resolved is PdfArray array)
                {
                    if (!_visited.Add(array)) continue;
                    for (int i = array.Count - 1; i >= 0; i--) stack.Push((array[i], currentDepth, chain + 1));
                    continue;
                }
                // Only dictionaries with an S entry count as elements; marked-content and object
                // references, which have none, are skipped.
                if (resolved is not PdfDictionary element) continue;
                // A reference reached twice is the same node, not two nested
                // elements; counted again it would report a tree of arbitrary
                // depth out of a file no bigger than one reference.
                if (element.ContainsKey(PdfName.Of("S")) && _visited.Add(element))
                {
                    Elements++;
                    Depth = Math.Max(Depth, currentDepth);
                    string? role = Name(element.Get(PdfName.Of("S")));
                    // A role is mapped through RoleMap one step, so a custom type mapped to Figure
                    // is counted as a figure. Roles already named Figure are not remapped.
                    if (role is not null && role != "Figure" &&
                        roles?.Get(PdfName.Of(role)) is PdfName mapped)
                        role = mapped.ToString();
                    if (role == "Figure")
                    {
                        Figures++;
                        if (element.ContainsKey(PdfName.Of("Alt")) || element.ContainsKey(PdfName.Of("ActualText")))
                            FiguresWithAlt++;
                    }
                    // An element's kids are one level deeper, and the array chain starts again at
                    // 0.
                    stack.Push((element.Get(PdfName.Of("K")), currentDepth + 1, 0));
                }
            }
        }
    }

    /// <summary>
    /// Reports tagging, navigation, forms, security and scripting for the document, together with a
    /// few catalog fields.
    /// </summary>
    private PdfStructureReport DescribeStructure(string language)
    {
        var file = _document.File;
        var catalog = file.Catalog;
        var structure = new StructureCount();
        if (catalog.GetDictionary(PdfName.Of("StructTreeRoot")) is { } tree)
        {
            var roles = tree.GetDictionary(PdfName.Of("RoleMap"));
            structure.Walk(tree.Get(PdfName.Of("K")), roles, 1);
        }
        // A document counts as tagged only when MarkInfo has Marked set to true and the walk found
        // at least one element.
        bool tagged = catalog.GetDictionary(PdfName.Of("MarkInfo")) is { } mark &&
                      mark.Get(PdfName.Of("Marked")) is PdfBoolean { Value: true };
        var (fields, signatureFields, signatures) = CountFields(catalog);
        int links = 0;
        bool hasActions = false;
        bool hasPageOrAnnotationActions = false;
        foreach (var page in _document.Pages)
        {
            // Page and annotation additional-action dictionaries are recorded as actions whether
            // or not any of them runs JavaScript.
            hasPageOrAnnotationActions |= page.Dictionary.ContainsKey(PdfName.Of("AA"));
            hasActions |= HasJavaScriptAction(page.Dictionary.GetDictionary(PdfName.Of("AA")));
            foreach (var annotation in page.Annotations)
            {
                if (annotation.Subtype == "Link") links++;
                hasActions |= IsJavaScript(annotation.Dictionary.Get(PdfName.Of("A")));
                hasActions |= HasJavaScriptAction(annotation.Dictionary.GetDictionary(PdfName.Of("AA")));
                hasPageOrAnnotationActions |= annotation.Dictionary.ContainsKey(PdfName.Of("AA"));
            }
        }
        // JavaScript counts when the document name tree has a JavaScript entry, or when an open
        // action, catalog action, page action or annotation action chain contains a JavaScript
        // action.
        bool hasJavaScript = (catalog.GetDictionary(PdfName.Of("Names"))?.ContainsKey(PdfName.Of("JavaScript")) == true
                              || IsJavaScript(catalog.Get(PdfName.Of("OpenAction")))
                              || HasJavaScriptAction(catalog.GetDictionary(PdfName.Of("AA")))) || hasActions;
        bool encrypted = file.IsEncrypted;
        // Permissions are listed only for encrypted files whose Encrypt dictionary has an integer
        // P; otherwise the list is empty.
        var permissions = encrypted && file.Trailer.GetDictionary(PdfName.Encrypt) is { } encrypt
                          && encrypt.TryGetInteger(PdfName.Of("P"), out long p)
            ? Permissions(p)
            : [];
        var info = file.Trailer.GetDictionary(PdfName.Of("Info"));
        return new PdfStructureReport
        {
            Title = Text(info?.Get(PdfName.Of("Title"))),
            Language = Text(catalog.Get(PdfName.Of("Lang"))),
            IsTagged = structure.Elements > 0 && tagged,
            StructureDepth = structure.Depth,
            StructureElements = structure.Elements,
            Figures = structure.Figures,
            FiguresWithAltText = structure.FiguresWithAlt,
            Bookmarks = SafeCount(() => _document.Outline.TotalCount),
            Links = links,
            Layers = SafeCount(() => _document.Layers.Count),
            Attachments = SafeCount(() => _document.Attachments.Count),
            FormFields = fields,
            SignatureFields = signatureFields,
            Signatures = signatures,
            IsEncrypted = encrypted,
            Permissions = permissions,
            HasJavaScript = hasJavaScript,
            HasOpenAction = catalog.ContainsKey(PdfName.Of("OpenAction")),
            HasAdditionalActions = catalog.ContainsKey(PdfName.Of("AA")) || hasPageOrAnnotationActions,
        };
    }

    /// <summary>
    /// Returns 0 when counting outline items, layers or attachments fails with one of the listed
    /// exceptions, so one damaged tree does not stop the report.
    /// </summary>
    private static int SafeCount(Func<int> count)
    {
        try { return count(); }
        catch (Exception e) when (e is InvalidDataException or PdfParseException or InvalidOperationException
                                      or FormatException or ArgumentException)
        { return 0; }
    }

    /// <summary>
    /// Follows an action and its Next chain, where Next may be one action or an array of them, and
    /// returns true at the first JavaScript action. The walk stops after 1024 distinct
    /// dictionaries, and an array is skipped if it would grow the pending stack past 4096 items.
    /// </summary>
    private static bool IsJavaScript(PdfObject? action)
    {
        var pending = new Stack<PdfObject?>();
        pending.Push(action);
        var seen = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
        while (pending.Count > 0 && seen.Count < 1024)
        {
            var value = pending.Pop()?.Resolve();
            if (value is not PdfDictionary dictionary)
            {
                if (value is PdfArray array && pending.Count + array.Count <= 4096)
                    foreach (var item in array) pending.Push(item);
                continue;
            }
            if (!seen.Add(dictionary)) continue;
            if (Name(dictionary.Get(PdfName.Of("S"))) == "JavaScript") return true;
            pending.Push(dictionary.Get(PdfName.Of("Next")));
        }
        return false;
    }

    /// <summary>
    /// Checks at most the first 64 entries of an additional-actions dictionary.
    /// </summary>
    private static bool HasJavaScriptAction(PdfDictionary? additionalActions) =>
        additionalActions?.Take(64).Any(entry => IsJavaScript(entry.Value)) == true;

    /// <summary>
    /// Bits are numbered from 1, so bit n is tested with the mask 1 &lt;&lt; (n - 1). P = 12 sets
    /// bits 3 and 4 and gives "print" and "modify".
    /// </summary>
    private static List<string> Permissions(long p) =>
        new[] { (3, "print"), (4, "modify"), (5, "copy"), (6, "annotate"), (9, "fill-forms"),
            (10, "extract-for-accessibility"), (11, "assemble"), (12, "print-high-quality") }
        .Where(b => (p & (1L << (b.Item1 - 1))) != 0).Select(b => b.Item2).ToList();

    /// <summary>
    /// Counts terminal form fields, signature fields and signed signature fields. The field tree is
    /// walked from the AcroForm Fields array with FT passed down to kids.
    /// </summary>
    private static (int Fields, int SignatureFields, int Signatures) CountFields(PdfDictionary catalog)
    {
        if (catalog.GetDictionary(PdfName.Of("AcroForm"))?.GetArray(PdfName.Of("Fields")) is not { } roots)
            return (0, 0, 0);
        var visited = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
        var stack = new Stack<(PdfObject Value, string? Type)>(roots.Select(r => (r, (string?)null)));
        int fields = 0, signatureFields = 0, signatures = 0;
        while (stack.Count > 0 && visited.Count < 100_000)
        {
            var (item, inherited) = stack.Pop();
            if (item.Resolve() is not PdfDictionary field || !visited.Add(field)) continue;
            string? type = Name(field.Get(PdfName.Of("FT"))) ?? inherited;
            // A node is a non-terminal when any of its kids has a T entry; its kids are then
            // walked and the node itself is not counted. Kids without T are widgets of a terminal
            // field.
            if (field.GetArray(PdfName.Of("Kids")) is { } kids && kids.Any(k =>
                    k.Resolve() is PdfDictionary kid && kid.ContainsKey(PdfName.Of("T"))))
            {
                foreach (var kid in kids) stack.Push((kid, type));
                continue;
            }
            fields++;
            if (type == "Sig")
            {
                signatureFields++;
                // A signature field is signed when its value is a signature dictionary.
                if (field.Get(PdfName.Of("V")) is PdfDictionary) signatures++;
            }
        }
        return (fields, signatureFields, signatures);
    }

    /// <summary>
    /// Turns low-resolution images, used unembedded fonts, unread pages and pages over the total
    /// ink limit into findings. Numbers are formatted with the invariant culture.
    /// </summary>
    private List<PdfPreflightFinding> Findings(PdfReport report)
    {
        var findings = new List<PdfPreflightFinding>();
        foreach (var image in report.Images.Where(i => i.IsLowResolution))
            findings.Add(new PdfPreflightFinding("image-resolution",
                string.Create(CultureInfo.InvariantCulture,
                    $"Image {image.Name ?? "(inline)"} has {image.EffectivePpi:0} ppi at its placed size, below {_options.MinimumImageResolution:0} ppi."),
                image.PageNumber));
        // A font counts as used through glyphs or because it sat on an unread page, so an
        // unembedded font there is still reported.
        foreach (var font in report.Fonts.Where(f => !f.IsEmbedded && f.IsUsed))
            findings.Add(new PdfPreflightFinding("font-not-embedded",
                $"Font {font.Name} ({font.Type}) is not embedded.", null));
        foreach (int page in _unreadPages)
            findings.Add(new PdfPreflightFinding("text-not-read",
                string.Create(CultureInfo.InvariantCulture,
                    $"The text of page {page} could not be read in full (damaged content, or a decode limit was reached); the report's text figures leave out what is missing."),
                page));
        if (report.Ink is { } ink)
        {
            foreach (var page in ink.Pages.Where(p => p.MaximumTotalAreaCoverage > ink.TotalAreaCoverageLimit))
                findings.Add(new PdfPreflightFinding("total-ink",
                    string.Create(CultureInfo.InvariantCulture,
                        $"Total area coverage reaches {page.MaximumTotalAreaCoverage:0} % at ({page.MaximumAt.GetValueOrDefault().X:0}, {page.MaximumAt.GetValueOrDefault().Y:0}), above {ink.TotalAreaCoverageLimit:0} %; {page.AreaAboveLimit:0.##} % of the page is above the limit."),
                    page.PageNumber));
        }
        return findings;
    }

    /// <summary>
    /// A subset prefix is six capital letters and a plus sign: "ABCDEF+Helvetica" gives
    /// "Helvetica", while "Abcdef+Helvetica" stays unchanged.
    /// </summary>
    private static string StripSubsetPrefix(string name) =>
        name.Length > 7 && name[6] == '+' && name.AsSpan(0, 6).IndexOfAnyExceptInRange('A', 'Z') < 0
            ? name[7..] : name;

    /// <summary>
    /// Anything other than an integer or real gives NaN, which makes every comparison in the
    /// callers false.
    /// </summary>
    private static double Number(PdfObject value) => value.Resolve() switch
    {
        PdfInteger exact => exact.Value,
        PdfReal real => real.Value,
        _ => double.NaN,
    };
}
