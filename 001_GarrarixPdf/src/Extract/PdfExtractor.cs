using System.Collections.Concurrent;
using Garrarix.Pdf.Extract.ContentStreams;
using Garrarix.Pdf.Extract.FontDecoding;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Extract;

/// <summary>Extracts readable content from an opened PDF.</summary>
/// <remarks>
/// Page content, fonts, forms and the structure tree are read on demand; fonts, forms and the structure
/// tree are cached and shared by every page.
/// This class is thread safe: distinct pages may be read concurrently.
/// </remarks>
public sealed class PdfExtractor
{
    private readonly ExtractionOptions _options;
    private readonly System.Collections.Generic.List<ContentStreams.PageInfo> _pages;

    // Fonts and form content are keyed by their dictionary, so every page, annotation and form that
    // uses the same object shares one decoder instead of parsing the font program again each time.
    private readonly ConcurrentDictionary<PdfDictionary, TextFont> _fonts;
    private readonly ConcurrentDictionary<PdfStream, System.Lazy<byte[]>> _forms;

    /// <summary>
    /// Null either when hidden-text options are off or when no group is off by default. Read only
    /// after _groupsOffRead is seen true.
    /// </summary>
    private System.Collections.Generic.IReadOnlySet<PdfDictionary>? _groupsOff;
    /// <summary>
    /// Volatile, and set only after _groupsOff is assigned, so a thread that sees true without
    /// taking the lock also sees the finished set.
    /// </summary>
    private volatile bool _groupsOffRead;
    private readonly System.Lazy<StructureTree?> _structure;
    /// <summary>
    /// Glyph count of the page read last. It is only a capacity hint, so concurrent pages may
    /// overwrite it freely.
    /// </summary>
    private int _glyphHint;
    private readonly System.Threading.Lock _groupsGate = new();

    /// <summary>The fonts decoded so far, with the dictionary each was loaded from.</summary>
    internal System.Collections.Generic.IEnumerable<(PdfDictionary, ExtractedFont)> LoadedFonts() =>
        _fonts.Select(entry => (entry.Key, entry.Value.Info)).ToList();

    /// <summary>
    /// Creates an extractor over an opened file.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="file" /> is <see langword="null"/>.</exception>
    public PdfExtractor(PdfFile file, ExtractionOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(file);
        this.File = file;
        _options = options ?? ExtractionOptions.Default;
        _pages = PageTree.Collect(file.Catalog);
        // Keyed by reference, so two dictionaries with equal entries still get separate decoders.
        _fonts = new ConcurrentDictionary<PdfDictionary, TextFont>(ReferenceEqualityComparer.Instance);
        _forms = new ConcurrentDictionary<PdfStream, System.Lazy<byte[]>>(ReferenceEqualityComparer.Instance);
        // ExecutionAndPublication reads the tree once even when several pages ask for it at the
        // same time. This constructor never tracks edits.
        _structure = new System.Lazy<StructureTree?>(
            () => StructureTree.Read(file.Catalog, false),
            System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);
    }

    /// <summary>Shares another extractor's caches, options and parsed page list.</summary>
    internal PdfExtractor(PdfFile file, System.Collections.Generic.List<ContentStreams.PageInfo> pages,
        ExtractionOptions? options, PdfExtractor? cachesFrom = null)
    {
        File = file;
        _options = options ?? ExtractionOptions.Default;
        _pages = pages;
        // A null cachesFrom gets fresh caches. Otherwise both extractors fill and read the same
        // dictionaries.
        _fonts = cachesFrom?._fonts ?? new ConcurrentDictionary<PdfDictionary, TextFont>(ReferenceEqualityComparer.Instance);
        _forms = cachesFrom?._forms ?? new ConcurrentDictionary<PdfStream, System.Lazy<byte[]>>(ReferenceEqualityComparer.Instance);
        // The lambda reads TrackStructureEdits on first use, after construction, so a value set by
        // an object initializer takes effect.
        _structure = new System.Lazy<StructureTree?>(
            () => StructureTree.Read(file.Catalog, TrackStructureEdits),
            System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);
    }

    /// <summary>Whether the structure tree is read so that edits to it can be tracked.</summary>
    internal bool TrackStructureEdits { get; init; }

    /// <summary>The pages, in reading order, with inherited attributes already resolved.</summary>
    internal System.Collections.Generic.IReadOnlyList<ContentStreams.PageInfo> Pages => _pages;

    /// <summary>The logical structure of the document, used when it serves order and tags.</summary>
    internal StructureTree? Structure => _structure.Value;

    /// <summary>Whether the structure tree has been read already, without triggering the read.</summary>
    internal bool HasReadStructure => _structure.IsValueCreated;

    /// <summary>The number of pages in the document.</summary>
    public int PageCount => _pages.Count;

    /// <summary>The page dictionary at <paramref name="index" />, used to plan text extraction from its structure tree.</summary>
    internal PdfDictionary GetPageDictionary(int index) => _pages[index].Dictionary;

    /// <summary>The file read, once its xref and catalogue have been parsed.</summary>
    public PdfFile File { get; }

    /// <summary>
    /// Returns all the text of a PDF, pages in order and separated by a blank line.
    /// </summary>
    public static string ExtractText(PdfFile file, TextMode mode = TextMode.ReadingOrder,
        ExtractionOptions? options = null) =>
        new PdfExtractor(file, options).ExtractText(mode);

    /// <summary>Reads the content of the page at the zero-based <paramref name="index" />.</summary>
    public ExtractedPage GetPage(int index)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, _pages.Count);
        ContentStreams.PageInfo info = _pages[index];
        System.Collections.Generic.List<string> warnings = [];
        byte[] contents = ReadContents(info.Dictionary, warnings);
        // Starts from the previous page's glyph count, capped by the content length, so an empty
        // page starts at zero.
        PageContent content = new(index + 1,
            System.Math.Min(System.Threading.Volatile.Read(ref _glyphHint), contents.Length));
        content.Warnings.AddRange(warnings);
        // A warning raised while decoding the contents already marks the page incomplete.
        content.Incomplete = content.Warnings.Count > 0;
        // With no content bytes, the interpreter and annotation appearances are skipped entirely.
        if (contents.Length != 0)
        {
            ContentInterpreter interpreter = new(_options, content, _fonts, _forms, PdfMatrix.Identity);
            interpreter.SetCropBox(info.CropBox);
            // Must be set before Run so that groups which are off are seen from the first
            // operator.
            interpreter.SetOptionalContentOff(GroupsOff());
            try
            {
                interpreter.Run(contents, info.Resources, 0);
                // Annotation appearances are read only when the page content ran to the end.
                interpreter.RunAnnotationAppearances(info.Dictionary, info.Rotation);
            }
            catch (System.Exception exception) when (PdfValue.IsRecoverable(exception))
            {
                content.Incomplete = true;
                string warning = "The page content could not be read to the end: " + exception.Message;
                content.Warnings.Add(warning);
                // Records that hidden-text detection or exclusion did not cover the whole page.
                if (_options.DetectHiddenText || _options.ExcludeHiddenText)
                    content.HiddenTextLimits.Add(warning);
            }
        }
        // Runs even after a failed read, so glyphs read before the failure keep their structure
        // tags.
        ResolveStructure(info.Dictionary, content);
        System.Threading.Volatile.Write(ref _glyphHint, content.Glyphs.Count);
        return new ExtractedPage(index, info, content, _options);
    }

    private void ResolveStructure(PdfDictionary page, PageContent content)
    {
        System.Collections.Generic.List<string> warnings = content.Warnings;
        StructureTree? tree;
        try
        {
            tree = Structure;
        }
        catch (System.Exception exception) when (PdfValue.IsRecoverable(exception))
        {
            warnings.Add("The structure tree could not be read: " + exception.Message);
            return;
        }
        if (tree is null)
            return;

        // The first tree failure stops resolving the page, leaving one warning rather than one per
        // mark.
        foreach (TextGlyph glyph in content.Glyphs)
        {
            if (!ResolveMark(glyph.Marked, tree, page, warnings))
                return;
        }
        foreach (ExtractedPath path in content.Paths)
        {
            if (!ResolveMark(path.Marked, tree, page, warnings))
                return;
        }
        foreach (ExtractedImage image in content.Images)
        {
            if (!ResolveMark(image.Marked, tree, page, warnings))
                return;
        }
    }

    private System.Collections.Generic.IReadOnlySet<PdfDictionary>? GroupsOff()
    {
        if (!_options.DetectHiddenText && !_options.ExcludeHiddenText)
            return null;
        // Lock-free fast path once the set is published.
        if (_groupsOffRead)
            return _groupsOff;
        lock (_groupsGate)
        {
            if (!_groupsOffRead)
            {
                _groupsOff = ReadGroupsOff();
                _groupsOffRead = true;
            }
            return _groupsOff;
        }
    }

    private System.Collections.Generic.HashSet<PdfDictionary>? ReadGroupsOff()
    {
        try
        {
            PdfDictionary? properties = PdfValue.Dictionary(File.Catalog.Get(PdfName.Of("OCProperties")));
            PdfDictionary? defaults = PdfValue.Dictionary(properties?.Get(PdfName.Of("D")));
            if (defaults is null)
                return null;

            System.Collections.Generic.HashSet<PdfDictionary> off = new(ReferenceEqualityComparer.Instance);
            // With BaseState OFF, every group in OCGs is off unless it is listed in ON. defaults
            // being non-null implies properties is too.
            if (PdfValue.Name(defaults.Get(PdfName.Of("BaseState"))) == "OFF")
            {
                System.Collections.Generic.HashSet<PdfDictionary> on =
                    new(DictionariesIn(defaults.Get(PdfName.Of("ON"))), ReferenceEqualityComparer.Instance);
                off.UnionWith(DictionariesIn(properties!.Get(PdfName.Of("OCGs"))).Where(group => !on.Contains(group)));
            }
            // Groups in the OFF list are off whatever the base state.
            off.UnionWith(DictionariesIn(defaults.Get(PdfName.Of("OFF"))));
            // An empty set becomes null, the same value used when nothing is hidden.
            return off.Count > 0 ? off : null;
        }
        catch (System.Exception exception) when (PdfValue.IsRecoverable(exception))
        {
            // A damaged OCProperties is treated as having no group off, so no content is hidden on
            // that account.
            return null;
        }
    }

    /// <summary>Reads the pages one after another, in order.</summary>
    public System.Collections.Generic.IEnumerable<ExtractedPage> GetPages()
    {
        for (int i = 0; i < _pages.Count; i++)
            yield return GetPage(i);
    }

    /// <summary>Returns all the text, pages in order and separated by a blank line.</summary>
    public string ExtractText(TextMode mode = TextMode.ReadingOrder)
    {
        System.Text.StringBuilder text = new();
        foreach (ExtractedPage page in GetPages())
        {
            // Index is zero-based, so the separator goes before every page but the first.
            if (page.Index > 0)
                text.Append("\n\n");
            text.Append(page.GetText(mode));
        }
        return text.ToString();
    }

    /// <summary>Returns the images of every page, pages in order.</summary>
    public System.Collections.Generic.IEnumerable<ExtractedImage> ExtractImages() =>
        GetPages().SelectMany(page => page.Images);

    private static byte[] ReadContents(PdfDictionary page, System.Collections.Generic.List<string> warnings)
    {
        switch (page.Get(PdfName.Contents))
        {
            case PdfStream stream:
                return PdfValue.Decode(stream, warnings) ?? System.Array.Empty<byte>();
            case PdfArray array:
                using (System.IO.MemoryStream buffer = new())
                {
                    for (int i = 0; i < array.Count; i++)
                    {
                        // Array entries that are not streams, or that fail to decode, are skipped.
                        if (array.Get(i) is PdfStream part && PdfValue.Decode(part, warnings) is { } bytes)
                        {
                            buffer.Write(bytes);
                            // The newline keeps a token at the end of one stream from joining a
                            // token at the start of the next.
                            buffer.WriteByte((byte)'\n');
                        }
                    }
                    return buffer.ToArray();
                }
            default:
                return System.Array.Empty<byte>();
        }
    }

    // Returns false once the structure tree fails, so the rest of the page is left unresolved.
    private static bool ResolveMark(MarkedContentInfo? mark, StructureTree tree, PdfDictionary page,
        System.Collections.Generic.List<string> warnings)
    {
        // Artifacts and marks without an MCID have no structure element. Resolved is set before
        // the lookup, so a mark shared by many glyphs is looked up once and a failure is not
        // retried.
        if (mark is null || mark.Resolved || mark.Mcid is not int mcid || mark.IsArtifact)
            return true;

        mark.Resolved = true;
        try
        {
            (PdfStructureElement element, int order) = tree.Resolve(page, mark.Stream, mcid);
            mark.Element = element;
            mark.Order = order;
            return true;
        }
        catch (System.Exception exception) when (PdfValue.IsRecoverable(exception))
        {
            warnings.Add("The structure tree could not be read: " + exception.Message);
            return false;
        }
    }

    /// <summary>The dictionaries held by an array, or none when the value is not an array.</summary>
    internal static System.Collections.Generic.IEnumerable<PdfDictionary> DictionariesIn(PdfObject? value)
    {
        if (value is not PdfArray array)
            return System.Array.Empty<PdfDictionary>();
        // Reads at most 10000 entries and drops entries that are not dictionaries.
        return array.Take(10000).Select(PdfValue.Dictionary).OfType<PdfDictionary>();
    }
}
