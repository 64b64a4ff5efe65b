/*
 * Records the options and content of a fluent document chain and turns them into a DocumentSpec
 * when Build is called. Setting calls overwrite a single field, so the last call wins. Flows,
 * sections, pages, spreads, label sheets and imports each append a part to an ordered list, in
 * call order. A page numbering set by PageNumbering waits in a field until AddPart attaches it to
 * the next part and clears it, so that call's place in the chain matters. Masters, stories,
 * metadata, hyphenators and layers live in keyed collections whose names are checked as they are
 * added.
 */
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Text;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>
/// The builder <see cref="Pdf.Compose"/> hands out: it records what the fluent chain says, in order, and
/// turns it into the <see cref="DocumentSpec"/> the layout runs over.
/// </summary>
internal sealed class DocumentBuilder : IDocumentBuilder
{
    /// <summary>
    /// The master that Master(Action) shapes when no name is given; named masters live in _masters,
    /// keyed by exact, case-sensitive name.
    /// </summary>
    private readonly MasterSpec _defaultMaster = new(null!);
    private readonly Dictionary<string, MasterSpec> _masters = new(StringComparer.Ordinal);
    private readonly List<PartSpec> _parts = [];
    /// <summary>
    /// Story refuses a second story under the same ordinal name rather than replacing the first.
    /// </summary>
    private readonly Dictionary<string, StorySpec> _stories = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _metadata = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds spans only for keys last set from RichText; a plain Metadata call for the same key
    /// removes its entry here so the two maps agree.
    /// </summary>
    private readonly Dictionary<string, IReadOnlyList<TextSpan>> _richMetadata = new(StringComparer.Ordinal);
    /// <summary>
    /// Keys ignore case and Hyphenation trims them, so " EN " and "en" share one entry and the
    /// later call replaces the earlier.
    /// </summary>
    private readonly Dictionary<string, IHyphenator> _hyphenators = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<ContentLayerSpec> _layers = [];
    private readonly List<Attachment> _attachments = [];
    /// <summary>
    /// Run in the order OnSave added them.
    /// </summary>
    private readonly List<Func<byte[], byte[]>> _saveSteps = [];
    private readonly StyleSheet _styles = new();
    private readonly LayoutFonts _fonts = new();
    private readonly NumberingSpec _numbering = new();
    private DocumentInfoSpec? _info;
    /// <summary>
    /// Set by PageNumbering and consumed by the next AddPart; null means the next part carries no
    /// numbering of its own.
    /// </summary>
    private PageNumberingSpec? _pageNumbering;
    private IWordBreaker? _wordBreaker;
    private TimeProvider _clock = TimeProvider.System;
    private byte[]? _identifier;
    /// <summary>
    /// Matches the default of Bookmarks, so a chain that never calls it gets depth 6.
    /// </summary>
    private int _bookmarkDepth = 6;
    private bool _showBookmarks;
    private FootnoteNumbering _footnoteNumbering;
    private bool _footnoteSymbols;
    /// <summary>
    /// Null until Endnotes is called; only the Chapter placement changes the parts in Build.
    /// </summary>
    private (EndnotePlacement Placement, string? Title, int Level)? _endnotes;
    private bool _strict;
    private bool _strictStreaming;
    private bool _tagged;
    private bool _tagCellParagraphs;
    private bool _objectStreams = true;
    /// <summary>
    /// LayoutPasses accepts only values of 1 or more.
    /// </summary>
    private int _maxPasses = DocumentSpec.DefaultMaxPasses;
    private bool _reportStandardFallback;
    private Action<IReadOnlyList<StandardFallback>>? _standardFallbackCheck;
    private string? _visibilityStandard;

    /// <summary>The composition extension points the document runs with, such as a chart theme.</summary>
    public DocumentExtensions Extensions { get; } = new();

    /// <summary>Whether a flow, section, page or import has been added yet.</summary>
    public bool HasParts => _parts.Count > 0;

    /// <summary>
    /// Why <paramref name="key"/> can't name a custom metadata entry, or null when it can: the writer sets
    /// <c>Producer</c> itself, and a name needs at least one character that is not white space.
    /// </summary>
    public static string? MetadataKeyProblem(string key)
    {
        // A null key throws rather than returning a problem; the comparison with "Producer" is
        // ordinal, so "producer" is accepted.
        ArgumentNullException.ThrowIfNull(key);
        if (string.IsNullOrWhiteSpace(key))
            return "a metadata entry needs a name.";
        if (string.Equals(key, "Producer", StringComparison.Ordinal))
            return "'Producer' is written by the library itself; choose another name.";
        return null;
    }

    /// <summary>Has the layout report the text that fell back to a standard font, to <paramref name="check"/> where given.</summary>
    public void ReportStandardFallback(Action<IReadOnlyList<StandardFallback>>? check)
    {
        // Reporting is switched on even when check is null.
        _reportStandardFallback = true;
        _standardFallbackCheck = check;
    }

    /// <summary>Has the layout check text that would be invisible against the named standards.</summary>
    public void ReportVisibility(string? standards) => _visibilityStandard = standards;

    /// <summary>The specification of everything recorded.</summary>
    public DocumentSpec Build()
    {
        // The language comes from the last Info call that gave one, and is null when none did.
        var lang = _info?.Lang;
        var text = new TextContext(_styles, lang, _hyphenators, _fonts, _wordBreaker);
        var info = _info ?? new DocumentInfoSpec(null!, null!, null!, null!, null!, null!);
        // Endnotes collected per chapter close each chapter and each flow, wherever Endnotes was called.
        IReadOnlyList<PartSpec> parts = _endnotes is { Placement: EndnotePlacement.Chapter } endnotes
            ? [.. _parts.Select(p => p is SectionSpec s ? WithChapterNotes(s, endnotes.Title, endnotes.Level) : p)]
            : _parts;
        return new DocumentSpec(_defaultMaster, _masters, parts, info, text)
        {
            BookmarkDepth = _bookmarkDepth,
            ShowBookmarksPanel = _showBookmarks,
            FootnoteNumbering = _footnoteNumbering,
            FootnoteSymbols = _footnoteSymbols,
            Strict = _strict,
            StrictStreaming = _strictStreaming,
            Tagged = _tagged,
            TagCellParagraphs = _tagCellParagraphs,
            Attachments = _attachments,
            ContentLayers = _layers,
            ObjectStreams = _objectStreams,
            FileIdentifier = _identifier!,
            Numbering = _numbering,
            Clock = _clock,
            Metadata = _metadata,
            RichMetadataEntries = _richMetadata,
            Stories = _stories,
            MaxPasses = _maxPasses,
            SaveSteps = _saveSteps,
            ReportStandardFallback = _reportStandardFallback,
            StandardFallbackCheck = _standardFallbackCheck!,
            VisibilityStandard = _visibilityStandard!,
            Extensions = Extensions,
        };
    }

    /// <summary>The section with its endnotes listed before each level-1 heading that follows one and at its end.</summary>
    private static SectionSpec WithChapterNotes(SectionSpec section, string? title, int level)
    {
        // Example: a section holding heading A (level 1), a paragraph, heading B (level 1) and a
        // paragraph becomes A, paragraph, endnotes, B, paragraph, endnotes. The first level-1
        // heading gets no list before it because chapter is still false, and a section with no
        // level-1 heading still gets one list at its end.
        List<Node> nodes = [];
        bool chapter = false;
        foreach (var node in section.Content)
        {
            if (node is TextNode { HeadingLevel: 1 })
            {
                if (chapter)
                    nodes.AddRange(ContentBuilder.Build(c => c.Endnotes(title, level)));
                chapter = true;
            }
            nodes.Add(node);
        }
        nodes.AddRange(ContentBuilder.Build(c => c.Endnotes(title, level)));
        // The rebuilt section carries over the master, background, page rules and page numbering
        // of the old one.
        return new SectionSpec(section.Master, nodes, section.Background, section.Rules) { Numbering = section.Numbering };
    }

    public IDocumentBuilder Info(string? title = null, string? author = null, string? subject = null,
        string? keywords = null, string? creator = null, string? lang = null)
    {
        // Only the fields passed are set; the others keep what an earlier call gave them.
        var old = _info;
        // Example: Info(title: "A") and then Info(author: "B") keeps title "A" and sets author
        // "B". RichTitle survives only when no plain title is passed; a new plain title drops the
        // old spans.
        _info = new DocumentInfoSpec(title ?? old?.Title!, author ?? old?.Author!, subject ?? old?.Subject!,
            keywords ?? old?.Keywords!, creator ?? old?.Creator!, lang ?? old?.Lang!)
        { RichTitle = title is null ? old?.RichTitle! : null! };
        return this;
    }

    public IDocumentBuilder Info(RichText title, string? author = null, string? subject = null, string? keywords = null,
        string? creator = null, string? lang = null)
    {
        // The string overload sets the plain title from the rich text, which clears RichTitle; the
        // with expression then puts the spans back while keeping every other field.
        Info(title.ToString(), author, subject, keywords, creator, lang);
        _info = _info! with { RichTitle = title.Spans };
        return this;
    }

    public IDocumentBuilder Bookmarks(int depth = 6, bool showPanel = false)
    {
        // A depth of 0 is accepted.
        ArgumentOutOfRangeException.ThrowIfLessThan(depth, 0);
        _bookmarkDepth = depth;
        _showBookmarks = showPanel;
        return this;
    }

    public IDocumentBuilder Footnotes(FootnoteNumbering numbering = FootnoteNumbering.Document, bool symbols = false)
    {
        // IsDefined rejects integers cast to the enum that name none of its members.
        if (!Enum.IsDefined(numbering))
            throw new ArgumentOutOfRangeException(nameof(numbering), numbering, "Unknown footnote numbering.");
        _footnoteNumbering = numbering;
        _footnoteSymbols = symbols;
        return this;
    }

    public IDocumentBuilder Endnotes(EndnotePlacement placement, string? title = null, int level = 2)
    {
        if (!Enum.IsDefined(placement))
            throw new ArgumentOutOfRangeException(nameof(placement), placement, "Unknown endnote placement.");
        // A later call replaces the placement, title and level of an earlier one.
        _endnotes = (placement, title, level);
        return this;
    }

    public IDocumentBuilder Strict(bool strict = true)
    {
        _strict = strict;
        return this;
    }

    public IDocumentBuilder Tagged(bool tagged = true)
    {
        _tagged = tagged;
        return this;
    }

    public IDocumentBuilder TagCellParagraphs(bool paragraphs = true)
    {
        _tagCellParagraphs = paragraphs;
        return this;
    }

    public IDocumentBuilder Layer(string name, bool visible = true, string? parent = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        // Names are compared exactly. Because a parent must already be present, layers are added
        // parent first, and a layer cannot name itself as its parent.
        if (_layers.Exists(l => l.Name == name))
            throw new ArgumentException($"There is already a layer named '{name}'.", nameof(name));
        if (parent is not null && !_layers.Exists(l => l.Name == parent))
            throw new ArgumentException($"There is no layer named '{parent}' to nest '{name}' under; add the parent first.", nameof(parent));
        _layers.Add(new ContentLayerSpec(name, visible, parent));
        return this;
    }

    public IDocumentBuilder ObjectStreams(bool enabled = true)
    {
        _objectStreams = enabled;
        return this;
    }

    public IDocumentBuilder FileIdentifier(ReadOnlySpan<byte> identifier)
    {
        // ToArray copies the bytes, so the caller may reuse its buffer after the call.
        if (identifier.IsEmpty)
            throw new ArgumentException("A file identifier holds at least one byte.", nameof(identifier));
        _identifier = identifier.ToArray();
        return this;
    }

    public IDocumentBuilder Numbering(Action<INumbering> numbering)
    {
        ArgumentNullException.ThrowIfNull(numbering);
        // Each call wraps the same NumberingSpec, so several Numbering calls all edit one
        // specification.
        numbering(new NumberingBuilder(_numbering));
        return this;
    }

    public IDocumentBuilder PageNumbering(NumberStyle style = NumberStyle.Arabic, int start = 1, string? prefix = null)
    {
        if (!Enum.IsDefined(style))
            throw new ArgumentOutOfRangeException(nameof(style), style, "Unknown number style.");
        // A start of 0 is accepted.
        ArgumentOutOfRangeException.ThrowIfNegative(start);
        // The numbering starts again at the next part added.
        _pageNumbering = new PageNumberingSpec(style, start, prefix);
        return this;
    }

    public IDocumentBuilder Clock(TimeProvider clock)
    {
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        return this;
    }

    public IDocumentBuilder Metadata(string key, string value)
    {
        CheckMetadataKey(key);
        ArgumentNullException.ThrowIfNull(value);
        // The indexer replaces an earlier value under the same key, and the rich spans for that
        // key are dropped with it.
        _metadata[key] = value;
        _richMetadata.Remove(key);
        return this;
    }

    public IDocumentBuilder Metadata(string key, RichText value)
    {
        CheckMetadataKey(key);
        // Stores the plain text for readers of the string map alongside the spans.
        _metadata[key] = value.ToString();
        _richMetadata[key] = value.Spans;
        return this;
    }

    private static void CheckMetadataKey(string key)
    {
        ArgumentNullException.ThrowIfNull(key);
        if (MetadataKeyProblem(key) is { } problem)
            throw new ArgumentException(problem, nameof(key));
    }

    public IDocumentBuilder LayoutPasses(int max)
    {
        // A maximum of 1 allows a single layout pass.
        ArgumentOutOfRangeException.ThrowIfLessThan(max, 1);
        _maxPasses = max;
        return this;
    }

    public IDocumentBuilder Styles(Action<IStyles> styles)
    {
        ArgumentNullException.ThrowIfNull(styles);
        // The callback edits the builder's own style sheet directly, the same sheet that Theme
        // applies to.
        styles(_styles);
        return this;
    }

    public IDocumentBuilder Theme(Theme theme)
    {
        ArgumentNullException.ThrowIfNull(theme);
        _styles.ApplyTheme(theme);
        return this;
    }

    public IDocumentBuilder Hyphenation(string language, IHyphenator hyphenator)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(language);
        // The language is trimmed before use as a key, and a null hyphenator throws after the
        // language has been checked.
        _hyphenators[language.Trim()] = hyphenator ?? throw new ArgumentNullException(nameof(hyphenator));
        return this;
    }

    public IDocumentBuilder Fonts(Action<IFontSet> fonts)
    {
        ArgumentNullException.ThrowIfNull(fonts);
        fonts(_fonts);
        return this;
    }

    public IDocumentBuilder Master(Action<IMasterBuilder> master)
    {
        ArgumentNullException.ThrowIfNull(master);
        master(new MasterBuilder(_defaultMaster));
        return this;
    }

    public IDocumentBuilder Master(string name, Action<IMasterBuilder> master)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(master);
        // A named master is created on first use; later calls for the same name give a new builder
        // over the same spec, so their settings land on one master.
        if (!_masters.TryGetValue(name, out var spec))
            _masters[name] = spec = new MasterSpec(name);
        master(new MasterBuilder(spec));
        return this;
    }

    /// <summary>
    /// Each Flow and Section overload funnels into AddSection; they differ only in master name,
    /// background and page rules.
    /// </summary>
    public IDocumentBuilder Flow(Action<IContent> content) => AddSection(null, null, content, null);

    public IDocumentBuilder Flow(Action<ILayer> background, Action<IContent> content) =>
        AddSection(null, background ?? throw new ArgumentNullException(nameof(background)), content, null);

    public IDocumentBuilder Section(string master, Action<IContent> content) =>
        AddSection(CheckMaster(master), null, content, null);

    public IDocumentBuilder Section(string master, Action<ILayer> background, Action<IContent> content) =>
        AddSection(CheckMaster(master), background ?? throw new ArgumentNullException(nameof(background)), content, null);

    public IDocumentBuilder Section(PageMasters masters, Action<IContent> content) =>
        AddSection(null, null, content, masters ?? throw new ArgumentNullException(nameof(masters)));

    public IDocumentBuilder Section(PageMasters masters, Action<ILayer> background, Action<IContent> content) =>
        AddSection(null, background ?? throw new ArgumentNullException(nameof(background)), content,
            masters ?? throw new ArgumentNullException(nameof(masters)));

    private static string CheckMaster(string master)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(master);
        return master;
    }

    /// <summary>
    /// The content and background callbacks are run here through their builders, when the section
    /// is added, not at Build.
    /// </summary>
    private DocumentBuilder AddSection(string? master, Action<ILayer>? background, Action<IContent> content, PageMasters? rules)
    {
        ArgumentNullException.ThrowIfNull(content);
        var nodes = ContentBuilder.Build(content);
        var layers = background is null ? null : LayerBuilder.Build(background);
        return AddPart(new SectionSpec(master!, nodes, layers, rules));
    }

    private DocumentBuilder AddPart(PartSpec part)
    {
        // Example: PageNumbering(Roman), then Flow A, then Flow B gives A roman numbering and
        // leaves B with none of its own.
        part.Numbering = _pageNumbering;
        _pageNumbering = null;
        _parts.Add(part);
        return this;
    }

    public IDocumentBuilder Page(Action<IPageBuilder> page) => AddPart(FixedPage(null, null, page));

    public IDocumentBuilder Page(PageSize size, Action<IPageBuilder> page) => AddPart(FixedPage(null, size, page));

    public IDocumentBuilder Page(string master, Action<IPageBuilder> page) => AddPart(FixedPage(CheckMaster(master), null, page));

    public IDocumentBuilder Pages<T>(IEnumerable<T> items, Action<IPageBuilder, T> page)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(page);
        // Adds one fixed page per item in enumeration order; an empty sequence adds no page. Each
        // lambda captures its own item.
        foreach (var item in items)
            AddPart(FixedPage(null, null, p => page(p, item)));
        return this;
    }

    /// <summary>
    /// A spread is one fixed page wrapped with the gutter between its halves.
    /// </summary>
    public IDocumentBuilder Spread(Action<IPageBuilder> spread, double gutter = 0) =>
        AddPart(new SpreadSpec(FixedPage(null, null, spread), CheckGutter(gutter)));

    public IDocumentBuilder Spread(string master, Action<IPageBuilder> spread, double gutter = 0) =>
        AddPart(new SpreadSpec(FixedPage(CheckMaster(master), null, spread), CheckGutter(gutter)));

    private static double CheckGutter(double gutter)
    {
        // Rejects NaN and infinities as well as negative values.
        if (!double.IsFinite(gutter) || gutter < 0)
            throw new ArgumentOutOfRangeException(nameof(gutter), gutter, "The gutter is a finite number of points, zero or more.");
        return gutter;
    }

    /// <summary>An explicit page as its builder describes it.</summary>
    private static FixedPageSpec FixedPage(string? master, PageSize? size, Action<IPageBuilder> page)
    {
        ArgumentNullException.ThrowIfNull(page);
        var builder = new ContentBuilder();
        page(builder);
        // A page size set inside the page builder takes precedence over the size argument.
        return new FixedPageSpec(builder.PageLayers, master!, builder.PageSize ?? size, builder.PageMargins,
            builder.PageBackground, builder.Nodes, builder.PageOverflow)
        {
            Frames = builder.PageFrames,
            Marks = builder.PageMarks,
            Fold = builder.PageFold,
            Panels = builder.PagePanels,
        };
    }

    public IDocumentBuilder LabelSheet<T>(LabelFormat format, IEnumerable<T> items, Action<IContent, T> label,
        double padding = 6, int skip = 0, Overflow overflow = Overflow.Fail, bool outlines = false)
    {
        ArgumentNullException.ThrowIfNull(format);
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(label);
        // Example: a 100 by 50 label with padding 25 fails because 50 is not less than 50; padding
        // 24 leaves a 2-point-high area.
        if (!double.IsFinite(padding) || padding < 0 || 2 * padding >= Math.Min(format.Width, format.Height))
            throw new ArgumentOutOfRangeException(nameof(padding), padding, "The padding is zero or more, and leaves room inside the label.");
        // Skip counts labels already used on the first sheet, so it must leave at least one free
        // slot.
        if (skip < 0 || skip >= format.PerSheet)
            throw new ArgumentOutOfRangeException(nameof(skip), skip, $"Skip from 0 to {format.PerSheet - 1} labels of the first sheet.");
        if (!Enum.IsDefined(overflow))
            throw new ArgumentOutOfRangeException(nameof(overflow), overflow, "Unknown overflow mode.");

        // The items are enumerated once into a list so the sheet loop can index them.
        var list = items.ToList();
        // The first sheet starts after the labels already used; each further sheet is full.
        var slot = skip;
        var index = 0;
        while (index < list.Count)
        {
            var sheet = new List<(int Slot, T Item)>();
            // Example: PerSheet 10, skip 3 and 12 items fill slots 3 to 9 of the first sheet with
            // 7 items and slots 0 to 4 of the second with 5. No items means no page.
            for (; slot < format.PerSheet && index < list.Count; slot++, index++)
                sheet.Add((slot, list[index]));
            // Every sheet after the first starts at slot 0.
            slot = 0;
            AddPart(FixedPage(null, format.Page, p =>
            {
                p.Margin(0);
                if (outlines)
                    p.Background(l => l.Canvas((canvas, _) => Outlines(canvas, format)));
                // FixedPage always hands the callback a ContentBuilder, so this cast holds.
                var builder = (ContentBuilder) p;
                foreach (var (at, item) in sheet)
                {
                    // Slots fill rows left to right: with 3 columns, slot 7 lands in column 1 of
                    // row 2.
                    var column = at % format.Columns;
                    var row = at / format.Columns;
                    // Positions are measured from the top left of the page, moved in by the
                    // padding on each side, so the label's area shrinks by twice the padding in
                    // each direction.
                    var x = format.Left + column * format.HorizontalPitch + padding;
                    var y = format.Top + row * format.VerticalPitch + padding;
                    var placement = ContentBuilder.PositionAt((Length) x, (Length) y, (Length) (format.Width - 2 * padding)) with
                    {
                        MaxHeight = format.Height - 2 * padding,
                        Overflow = overflow,
                        What = "a label",
                        OnPage = true,
                    };
                    builder.AddPlace(placement, c => label(c, item));
                }
            }));
        }

        return this;
    }

    /// <summary>Draws the outline of every label of the sheet, as a guide.</summary>
    private static void Outlines(PdfCanvas canvas, LabelFormat format)
    {
        // The state is saved so the gray colour and thin line width stop at RestoreState and reach
        // no other drawing.
        canvas.SaveState().SetStrokeColor(DeviceGray.Of(0.6)).SetLineWidth(0.25);
        var height = format.Page.Height;
        for (var row = 0; row < format.Rows; row++)
            for (var column = 0; column < format.Columns; column++)
            {
                var x = format.Left + column * format.HorizontalPitch;
                var top = format.Top + row * format.VerticalPitch;
                // The canvas measures y upward from the page bottom, while the format measures
                // down from the top, so the rectangle's bottom edge is the page height minus the
                // top offset minus the label height.
                canvas.RoundedRectangle(x, height - top - format.Height, format.Width, format.Height, format.Radius).Stroke();
            }

        canvas.RestoreState();
    }

    public IDocumentBuilder Import(string path, Range? pages = null, PdfOpenOptions? open = null) =>
        Import(path, null, pages, open);

    public IDocumentBuilder Import(string path, ImportTagging tagging, Range? pages = null, PdfOpenOptions? open = null) =>
        Import(path, null, pages, open, tagging);

    public IDocumentBuilder Import(string path, PdfImportOptions? options, Range? pages = null, PdfOpenOptions? open = null,
        ImportTagging tagging = ImportTagging.Structure)
    {
        // A null or empty path throws; the file is named here, and ImportSource.FromFile receives
        // the path and open options.
        ArgumentException.ThrowIfNullOrEmpty(path);
        // Imports that give no tagging use ImportTagging.Structure.
        return AddPart(new ImportSpec(ImportSource.FromFile(path, open), pages, options, CheckTagging(tagging)));
    }

    public IDocumentBuilder Import(ReadOnlyMemory<byte> pdf, Range? pages = null, PdfOpenOptions? open = null) =>
        Import(pdf, null, pages, open);

    public IDocumentBuilder Import(ReadOnlyMemory<byte> pdf, ImportTagging tagging, Range? pages = null,
        PdfOpenOptions? open = null) =>
        Import(pdf, null, pages, open, tagging);

    public IDocumentBuilder Import(ReadOnlyMemory<byte> pdf, PdfImportOptions? options, Range? pages = null,
        PdfOpenOptions? open = null, ImportTagging tagging = ImportTagging.Structure)
    {
        // An empty buffer throws here, when Import is called.
        if (pdf.IsEmpty)
            throw new ArgumentException("There are no bytes to import.", nameof(pdf));
        return AddPart(new ImportSpec(ImportSource.FromMemory(pdf, open), pages, options, CheckTagging(tagging)));
    }

    private static ImportTagging CheckTagging(ImportTagging tagging) => Enum.IsDefined(tagging)
        ? tagging
        : throw new ArgumentOutOfRangeException(nameof(tagging), tagging, "Unknown import tagging.");

    public IDocumentBuilder Story(string name, Action<IContent> content, string continuedOn = "Continued on page {page}",
        string continuedFrom = "Continued from page {page}", Overflow overflow = Overflow.Fail,
        bool verticalJustify = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(content);
        // A second story under the same ordinal name throws rather than replacing the first.
        if (_stories.ContainsKey(name))
            throw new ArgumentException($"There is already a story named '{name}'.", nameof(name));
        // The content is built at once, and the continuation texts are stored as given,
        // placeholders included.
        _stories[name] = new StorySpec(name, ContentBuilder.Build(content), continuedOn, continuedFrom, overflow)
        {
            VerticalJustify = verticalJustify,
        };
        return this;
    }

    public IDocumentBuilder StrictStreaming(bool strict = true)
    {
        _strictStreaming = strict;
        return this;
    }

    public IDocumentBuilder OnSave(Func<byte[], byte[]> processor, string? name = null)
    {
        ArgumentNullException.ThrowIfNull(processor);
        // Steps are kept in call order; the name is not stored.
        _saveSteps.Add(processor);
        return this;
    }

    public IDocumentBuilder Attach(Attachment attachment)
    {
        ArgumentNullException.ThrowIfNull(attachment);
        _attachments.Add(attachment);
        return this;
    }

    public IDocumentBuilder WordBreaks(IWordBreaker breaker)
    {
        _wordBreaker = breaker ?? throw new ArgumentNullException(nameof(breaker));
        return this;
    }
}
