using Garrarix.Pdf.Document;
using Garrarix.Pdf.Fonts;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Text;

namespace Garrarix.Pdf.Layout;

/// <summary>
/// The page-sequence builder (fluent): metadata, masters, flows, explicit pages, imports and attachments.
/// </summary>
public interface IDocumentBuilder
{
    /// <summary>
    /// Every field is optional; only the ones passed are set.
    /// </summary>
    IDocumentBuilder Info(string? title = null, string? author = null, string? subject = null,
        string? keywords = null, string? creator = null, string? lang = null);

    /// <summary>Document metadata with a rich-text title.</summary>
    IDocumentBuilder Info(RichText title, string? author = null, string? subject = null, string? keywords = null,
        string? creator = null, string? lang = null);

    /// <summary>Outline/bookmark panel from heading levels 1..depth; <paramref name="showPanel"/> opens the panel.</summary>
    IDocumentBuilder Bookmarks(int depth = 6, bool showPanel = false);

    /// <summary>Enable footnotes with the given numbering; <paramref name="symbols"/> marks them with symbols.</summary>
    IDocumentBuilder Footnotes(FootnoteNumbering numbering = FootnoteNumbering.Document, bool symbols = false);
    /// <summary>
    /// Placement decides where endnotes are collected; title and level are the same as on
    /// IContent.Endnotes.
    /// </summary>
    IDocumentBuilder Endnotes(EndnotePlacement placement, string? title = null, int level = 2);
    /// <summary>strict = PDF/UA-conformance demands; default (off): relaxed checks.</summary>
    IDocumentBuilder Strict(bool strict = true);
    /// <summary>Tag the document for accessibility (true) or emit no tags (false).</summary>
    IDocumentBuilder Tagged(bool tagged = true);
    /// <summary>Tag the paragraphs inside table cells.</summary>
    IDocumentBuilder TagCellParagraphs(bool paragraphs = true);
    /// <summary>An optional content layer, visible by default, optionally nested under <paramref name="parent"/>.</summary>
    IDocumentBuilder Layer(string name, bool visible = true, string? parent = null);
    /// <summary>Enable cross-reference streams + object streams (PDF 1.5+).</summary>
    IDocumentBuilder ObjectStreams(bool enabled = true);

    /// <summary>Set the file identifier (ID), e.g. for reproducible builds.</summary>
    IDocumentBuilder FileIdentifier(ReadOnlySpan<byte> identifier);
    /// <summary>
    /// Configures the counters used by numbered headings and captions.
    /// </summary>
    IDocumentBuilder Numbering(Action<INumbering> numbering);
    /// <summary>Page number style, starting number and prefix.</summary>
    IDocumentBuilder PageNumbering(NumberStyle style = NumberStyle.Arabic, int start = 1, string? prefix = null);

    /// <summary>Inject the clock used for dates.</summary>
    IDocumentBuilder Clock(TimeProvider clock);
    /// <summary>A custom metadata entry.</summary>
    IDocumentBuilder Metadata(string key, string value);

    /// <summary>Rich-text version of a custom metadata entry.</summary>
    IDocumentBuilder Metadata(string key, RichText value);

    /// <summary>Maximum number of layout passes.</summary>
    IDocumentBuilder LayoutPasses(int max);

    // ----- T5: document defaults, themes, masters, flow, import ----------------------------------

    /// <summary>Document-wide run/block style presets and paint defaults.</summary>
    IDocumentBuilder Styles(Action<IStyles> styles);
    /// <summary>Named styles and fonts as a bundle.</summary>
    IDocumentBuilder Theme(Theme theme);
    /// <summary>Register a <paramref name="hyphenator"/> for a <paramref name="language"/> (BCP 47).</summary>
    IDocumentBuilder Hyphenation(string language, IHyphenator hyphenator);

    /// <summary>The document's font families (<see cref="IFontSet"/>).</summary>
    IDocumentBuilder Fonts(Action<IFontSet> fonts);

    /// <summary>The default page master (size, margins, optional two-sided/facing settings).</summary>
    IDocumentBuilder Master(Action<IMasterBuilder> master);
    /// <summary>A named page master.</summary>
    IDocumentBuilder Master(string name, Action<IMasterBuilder> master);

    /// <summary>Append content as a page flow; pages overflow onto new pages automatically.</summary>
    IDocumentBuilder Flow(Action<IContent> content);
    /// <summary>Append a page flow with a per-page <paramref name="background"/> layer.</summary>
    IDocumentBuilder Flow(Action<ILayer> background, Action<IContent> content);

    // ----- T3: explicit pages and spreads (mixed-size PDFs, comics) -------------------------------

    /// <summary>Start a section with the named <paramref name="master"/>.</summary>
    IDocumentBuilder Section(string master, Action<IContent> content);
    /// <summary>Like <see cref="Section(string,Action{IContent})"/>, with a per-page <paramref name="background"/>.</summary>
    IDocumentBuilder Section(string master, Action<ILayer> background, Action<IContent> content);
    /// <summary>An explicit page with the default master.</summary>
    IDocumentBuilder Page(Action<IPageBuilder> page);
    /// <summary>An explicit page of the given <paramref name="size"/>.</summary>
    IDocumentBuilder Page(PageSize size, Action<IPageBuilder> page);
    /// <summary>
    /// Explicit page using a named master; see the Master(string, …) registration.
    /// </summary>
    IDocumentBuilder Page(string master, Action<IPageBuilder> page);

    /// <summary>One explicit page per item.</summary>
    IDocumentBuilder Pages<T>(IEnumerable<T> items, Action<IPageBuilder, T> page);

    /// <summary>A two-page spread: a left page and a right page, separated by a <paramref name="gutter"/> in points.</summary>
    IDocumentBuilder Spread(Action<IPageBuilder> spread, double gutter = 0);
    /// <summary>
    /// Same as Spread(Action, double), but with a named master; gutter is in points.
    /// </summary>
    IDocumentBuilder Spread(string master, Action<IPageBuilder> spread, double gutter = 0);

    // ----- T4: label sheets with per-sheet aggregate data ----------------------------------------

    /// <summary>
    /// A sheet of labels: each item is laid out as one label in the grid of the <paramref name="format"/>.
    /// </summary>
    IDocumentBuilder LabelSheet<T>(LabelFormat format, IEnumerable<T> items, Action<IContent, T> label,
        double padding = 6, int skip = 0, Overflow overflow = Overflow.Fail, bool outlines = false);

    // ----- T8: arranging others' pages (cover, back cover) ---------------------------------------

    /// <summary>
    /// Bring in pages of a PDF file.
    /// </summary>
    IDocumentBuilder Import(string path, Range? pages = null, PdfOpenOptions? open = null);
    /// <summary>Import with an explicit <see cref="ImportTagging"/> mode (see <see cref="Import(string,Range?,PdfOpenOptions?)"/>).
    /// </summary>
    IDocumentBuilder Import(string path, ImportTagging tagging, Range? pages = null, PdfOpenOptions? open = null);
    /// <summary>Import with full options.</summary>
    IDocumentBuilder Import(string path, PdfImportOptions? options, Range? pages = null, PdfOpenOptions? open = null,
        ImportTagging tagging = ImportTagging.Structure);
    /// <summary>Import from in-memory bytes.</summary>
    IDocumentBuilder Import(ReadOnlyMemory<byte> pdf, Range? pages = null, PdfOpenOptions? open = null);
    /// <summary>
    /// In-memory form of Import(string, ImportTagging, …); the bytes are used in place of a file
    /// path.
    /// </summary>
    IDocumentBuilder Import(ReadOnlyMemory<byte> pdf, ImportTagging tagging, Range? pages = null,
        PdfOpenOptions? open = null);
    /// <summary>
    /// The full-options overloads default tagging to ImportTagging.Structure, the same default as
    /// the path overload.
    /// </summary>
    IDocumentBuilder Import(ReadOnlyMemory<byte> pdf, PdfImportOptions? options, Range? pages = null,
        PdfOpenOptions? open = null, ImportTagging tagging = ImportTagging.Structure);

    /// <summary>A named story whose content continues across pages, with "continued on/from" notes.</summary>
    IDocumentBuilder Story(string name, Action<IContent> content, string continuedOn = "Continued on page {page}",
        string continuedFrom = "Continued from page {page}", Overflow overflow = Overflow.Fail,
        bool verticalJustify = false);

    // ----- T8: other PDF flavours -------------------------------------------------------------

    /// <summary>Stream the document strictly in one pass.</summary>
    IDocumentBuilder StrictStreaming(bool strict = true) {
        // The default always throws. Builders that cannot stream in one pass keep this default.
        throw new NotSupportedException("This document builder does not support strict streaming.");
    }
    /// <summary>
    /// Like <see cref="Section(string,Action{IContent})"/>, but the pages follow the rules of <paramref name="masters"/>.</summary>
    IDocumentBuilder Section(PageMasters masters, Action<IContent> content) {
        // The default always throws, so PageMasters sections need an implementation that overrides
        // both PageMasters overloads.
        throw new NotSupportedException($"{GetType().Name} does not support page rules.");
    }
    /// <summary>Like <see cref="Section(PageMasters,Action{IContent})"/>, with a per-page <paramref name="background"/>.</summary>
    IDocumentBuilder Section(PageMasters masters, Action<ILayer> background, Action<IContent> content) {
        // The default throws for the same reason as the overload without a background.
        throw new NotSupportedException($"{GetType().Name} does not support page rules.");
    }

    /// <summary>
    /// Register a processor that runs over the <b>finished PDF bytes</b> as a last step before the document is saved.</summary>
    IDocumentBuilder OnSave(Func<byte[], byte[]> processor, string? name = null) {
        // The default always throws. A registered processor gets the finished bytes and returns
        // the bytes that are saved.
        throw new NotSupportedException("This document builder does not support save steps.");
    }

    /// <summary>Attach a file to the document.</summary>
    IDocumentBuilder Attach(Attachment attachment) {
        // The default always throws, and the Attach(string, …) convenience overload routes through
        // here, so overriding this one method enables both.
        throw new NotSupportedException("This document builder does not attach files.");
    }
    /// <summary>
    /// Attach a file to the document with <paramref name="name"/>, <paramref name="content"/>, an optional
    /// MIME type and AF relationship/description.</summary>
    IDocumentBuilder Attach(string name, ReadOnlyMemory<byte> content, string? mediaType = null,
        AFRelationship relationship = AFRelationship.Unspecified, string? description = null) {
        // Only name is checked; content is a struct and cannot be null, and a null mediaType just
        // leaves MimeType unset.
        ArgumentNullException.ThrowIfNull(name);
        // Wraps the bytes in an Attachment and hands it to Attach(Attachment). On a builder that
        // does not override that method, this throws NotSupportedException after the name check.
        return Attach(new Attachment { Name = name, Content = AttachmentContent.FromBytes(content), MimeType = mediaType, Relationship = relationship, Description = description });
    }

    /// <summary>Register a word <paramref name="breaker"/>.</summary>
    IDocumentBuilder WordBreaks(IWordBreaker breaker) {
        // The default always throws; word breaking then stays with the builder's own rules.
        throw new NotSupportedException("This document builder does not support word breakers.");
    }
}
