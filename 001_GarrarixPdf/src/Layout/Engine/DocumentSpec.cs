namespace Garrarix.Pdf.Layout.Engine;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Garrarix.Pdf.Document;

/// <summary>
/// Complete instructions of a logical document, given to <see cref="DocumentRunner"/> to render: the master regions, the content parts laid into them,
/// the text content (sections, initials, bookmarks, annotations), the document information, and the options. It is the form <c>Document.Compose</c> and the <see cref="DocHost"/> describe a document in, so a
/// document is declared once as code, not re-stated at each call site.
/// </summary>
internal sealed class DocumentSpec
{
    public DocumentSpec(
        MasterSpec defaultMaster, IReadOnlyDictionary<string, MasterSpec> masters, IReadOnlyList<PartSpec> parts,
        DocumentInfoSpec info, TextContext text)
    {
        // Defaults are set before any init assignment runs, so a caller overrides only what it
        // names. The collections start empty rather than null so readers can enumerate them
        // without checks.
        this.BookmarkDepth = 6;
        this.Text = text;
        this.DefaultMaster = defaultMaster;
        this.Masters = masters;
        this.Parts = parts;
        this.Info = info;
        this.Attachments = Array.Empty<Attachment>();
        this.ContentLayers = Array.Empty<ContentLayerSpec>();
        this.ObjectStreams = true;
        // Dates come from this provider, so assigning a fixed TimeProvider makes the stamped dates
        // repeatable.
        this.Clock = TimeProvider.System;
        this.Metadata = new Dictionary<string, string>();
        this.RichMetadataEntries = new Dictionary<string, IReadOnlyList<TextSpan>>();
        this.Stories = new Dictionary<string, StorySpec>();
        // Taken from the constant so the default has a single source.
        this.MaxPasses = DefaultMaxPasses;
        this.SaveSteps = Array.Empty<Func<byte[], byte[]>>();
        // A fresh instance per document, so extensions are not shared between specs unless a
        // caller assigns the same one.
        this.Extensions = new DocumentExtensions();
    }

    /// <summary>
    /// The deepest heading level a bookmark is generated for, 1-based. <c>6</c> by default.
    /// </summary>
    public int BookmarkDepth { get; init; }

    /// <summary>The numbering scheme of footnotes across the document.</summary>
    public FootnoteNumbering FootnoteNumbering { get; init; }

    /// <summary>Whether footnotes are marked with symbols rather than numbers.</summary>
    public bool FootnoteSymbols { get; init; }

    /// <summary>True for a viewer to show the bookmarks panel when the document opens. False by default.</summary>
    public bool ShowBookmarksPanel { get; init; }

    /// <summary>
    /// The kinds-to-presentation mapping for the declared text - heading presentation by level, list formatting, initial weight, link and annotation emphasis, and the character-style colors. <c>null</c> on a document with no
    /// text declared (a document that only composes its content flow).
    /// </summary>
    public TextContext Text { get; }

    /// <summary>The master a part without one is rendered in, and the one the part builder starts from.</summary>
    public MasterSpec DefaultMaster { get; }

    /// <summary>Every master the document makes available, by name, for a part to choose (<see cref="PartSpec.Master"/>).</summary>
    public IReadOnlyDictionary<string, MasterSpec> Masters { get; }

    /// <summary>The parts of the document, in order, each with its flow.</summary>
    public IReadOnlyList<PartSpec> Parts { get; }

    /// <summary>The document information dictionary's fields (title, author, subject, keywords, creator's application, language).</summary>
    public DocumentInfoSpec Info { get; }

    /// <summary>Whether the strict profile is applied.</summary>
    public bool Strict { get; init; }

    /// <summary>
    /// Whether strict mode also enforces the streaming model, refusing constructs that need whole-document state.
    /// </summary>
    public bool StrictStreaming { get; init; }

    /// <summary>Whether the document is built as a tagged PDF.</summary>
    public bool Tagged { get; init; }

    /// <summary>
    /// Whether each <see cref="BlockKind.TableCell"/> holding loose content is tagged a <c>P</c> paragraph instead of holding the content directly.
    /// </summary>
    public bool TagCellParagraphs { get; init; }

    /// <summary>Files to embed in the document as <see cref="Attachment"/>s. Empty by default.</summary>
    public IReadOnlyList<Attachment> Attachments { get; init; }

    /// <summary>The optional-content layers of the document. Empty by default.</summary>
    public IReadOnlyList<ContentLayerSpec> ContentLayers { get; init; }

    /// <summary>Whether indirect objects are compressed into object streams. <c>true</c> by default.</summary>
    public bool ObjectStreams { get; init; }

    /// <summary>The document's permanent file identifier, or <c>null</c> for none given.</summary>
    public byte[] FileIdentifier { get; init; }

    /// <summary>The numbering scheme of the document.</summary>
    public NumberingSpec Numbering { get; init; }

    /// <summary>The clock the document's dates are stamped from; the system clock by default.</summary>
    public TimeProvider Clock { get; init; }

    /// <summary>
    /// Text metadata strings by entry name. Empty by default.
    /// </summary>
    public IReadOnlyDictionary<string, string> Metadata { get; init; }

    /// <summary>Spans by metadata key — the renderable counterpart of the key's string under
    /// <see cref="Metadata"/>. Empty by default.</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<TextSpan>> RichMetadataEntries { get; init; }

    /// <summary>The spans of one metadata entry — the rich entry when there is one, the document information's
    /// <see cref="DocumentInfoSpec.RichTitle"/> for a <c>Title</c> with no string entry, or <c>null</c> otherwise.</summary>
    public IReadOnlyList<TextSpan> RichMetadata(string key)
    {
        // A rich entry wins over everything, even when Metadata holds a string under the same key.
        if (this.RichMetadataEntries.TryGetValue(key, out var rich)) {
            return rich;
        }
        // Only a Title key falls back, matched case-insensitively, and only when Metadata holds no
        // string for it. For example, "title" with both maps empty yields Info.RichTitle, but once
        // Metadata has a "Title" string the answer is null.
        if (this.Metadata.ContainsKey(key) || !string.Equals(key, "Title", StringComparison.OrdinalIgnoreCase)) {
            return null;
        }
        // Info may be null here, which gives null rather than throwing.
        return this.Info?.RichTitle;
    }

    /// <summary>Every named story of the document by story name. Empty for a
    /// document with none.</summary>
    public System.Collections.Generic.IReadOnlyDictionary<string, StorySpec> Stories { get; init; }

    /// <summary>The most lay-out passes a stabilizing document takes
    /// before accepting the last as reached (<see cref="DefaultMaxPasses"/> by default).</summary>
    public int MaxPasses { get; init; }

    /// <summary>Steps applied to the document's bytes after all other processing, in order. Empty by default.</summary>
    public IReadOnlyList<System.Func<byte[], byte[]>> SaveSteps { get; init; }

    /// <summary>Whether uses of the standard font fallback are reported.</summary>
    public bool ReportStandardFallback { get; init; }

    /// <summary>Receives the standard font fallbacks of the document.</summary>
    public System.Action<System.Collections.Generic.IReadOnlyList<StandardFallback>> StandardFallbackCheck { get; init; }

    /// <summary>The visibility standard applied to text drawn with the fallback font.</summary>
    public string VisibilityStandard { get; init; }

    /// <summary>The composition extension points the document runs with; a default instance unless one is assigned.</summary>
    public DocumentExtensions Extensions { get; init; }

    /// <summary>
    /// The document's built structure, built once on first use and shared by every consumer.
    /// </summary>
    public DocumentStructure Structure => LazyInitializer.EnsureInitialized(ref this._structure, () => DocumentStructure.Build(this));

    /// <summary>
    /// Discards the built structure, letting the next <see cref="Structure"/> read build it once more.
    /// </summary>
    internal void ForgetStructure() => this._structure = null;
    /// <summary>
    /// Null means not yet built. EnsureInitialized stores the first result that is published, and
    /// on racing first reads the build may run more than once, though only one instance is kept.
    /// ForgetStructure sets this back to null.
    /// </summary>
    private DocumentStructure _structure;

    /// <summary>The master named <paramref name="name"/>, the <see cref="DefaultMaster"/> for <see langword="null"/> (the unnamed default master of a part). Throws if
    /// <paramref name="name"/> names a master the document has not described.</summary>
    public MasterSpec Master(string name)
    {
        // Null names no master and is answered before the dictionary lookup, so it never reaches
        // the dictionary as a key.
        if (name == null) {
            return this.DefaultMaster;
        }
        if (this.Masters.TryGetValue(name, out var master)) {
            return master;
        }
        // Names are sorted by ordinal order so the message reads the same whatever the
        // dictionary's enumeration order. An empty map shows "none" instead of an empty list.
        var names = this.Masters.Count == 0 ? "none" : string.Join(", ", this.Masters.Keys.Order(StringComparer.Ordinal).Select(k => $"'{k}'"));
        // The message carries the missing name, the call that would describe it, and the known
        // names, so the caller can correct the spec from the message alone.
        throw new InvalidOperationException(
            $"There is no master named '{name}'. Describe it with d.Master(\"{name}\", m => ...) or use one of the known masters: {names}. See {"https://docs.example/layout/compose.html#when-content-does-not-fit".Replace("#when-content-does-not-fit", "#masters", StringComparison.Ordinal)}");
    }

    /// <summary>The default of <see cref="MaxPasses"/>.</summary>
    public const int DefaultMaxPasses = 8;
}
