using System.Linq;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Layout.Engine;

namespace Garrarix.Pdf.Layout;

/// <summary>
/// Text spans and fields to compose with.
/// </summary>
public static class Rich
{
    /// <summary>Bold text.</summary>
    public static TextSpan Strong(string text) => new(Check(text), "strong");

    /// <summary>
    /// An inline graphic occupying <paramref name="width"/> by <paramref name="height"/>
    /// points within the line, drawn by <paramref name="draw"/>.
    /// <paramref name="baselineShift"/> lifts it above, or lowers it below, that line's
    /// baseline.
    /// </summary>
    public static TextSpan Inline(double width, double height,
        Action<PdfCanvas, Size> draw, string? alt = null, double baselineShift = 0)
    {
        // The delegate is checked here, before anything is built, so a null one fails at the call
        // that supplied it. Width, height and shift go to InlineObject.Create unchecked.
        ArgumentNullException.ThrowIfNull(draw);
        // U+FFFC, the Unicode object replacement character, holds the object's place in the run.
        // It gives the span one character of text and no style, link or field.
        return new TextSpan("\uFFFC", null, null, null, null)
        {
            Object = InlineObject.Create(width, height, baselineShift, draw, alt),
        };
    }

    /// <summary>As above, with an explicit vertical alignment.</summary>
    internal static TextSpan Inline(double width, double height, Action<PdfCanvas, Size> draw,
        string? alt, double baselineShift, InlineAlign align)
    {
        // Same as the public overload, except Align is set on a copy of the created object through
        // a with-expression.
        ArgumentNullException.ThrowIfNull(draw);
        return new TextSpan("\uFFFC", null, null, null, null)
        {
            Object = InlineObject.Create(width, height, baselineShift, draw, alt) with { Align = align },
        };
    }

    /// <summary>
    /// An image occupying <paramref name="width"/> by <paramref name="height"/> points within
    /// the line.
    /// </summary>
    public static TextSpan Inline(PdfImageXObject image, double width, double height,
        string? alt = null, double baselineShift = 0)
    {
        ArgumentNullException.ThrowIfNull(image);
        // The captured image is drawn at the box origin and stretched to whatever size layout
        // hands the delegate, not to its own pixel size.
        return Inline(width, height, (c, size) => c.DrawImage(image, 0, 0, size.Width, size.Height), alt, baselineShift);
    }

    /// <summary>Italic text.</summary>
    public static TextSpan Em(string text) => new(Check(text), "em");

    /// <summary>
    /// A span under a named character style; a blank name means none.
    /// </summary>
    public static TextSpan Styled(string text, string? cls = null) =>
        new(Check(text), string.IsNullOrWhiteSpace(cls) ? null : cls);

    /// <summary>A link to a web address.</summary>
    public static TextSpan Link(string uri, string text, string? description = null) =>
        new(Check(text), "link", link: LinkSpec.ToUri(uri, description));

    /// <summary>A link to another element.</summary>
    public static TextSpan LinkTo(ElementRef target, string text, string? description = null) =>
        new(Check(text), "link", link: LinkSpec.ToElement(target, description));

    /// <summary>
    /// A link to an embedded attachment.
    /// </summary>
    public static TextSpan AttachmentLink(string name, string text, string? description = null) =>
        new(Check(text), "link", link: LinkSpec.ToAttachment(name, description));

    /// <summary>
    /// A link to a web address whose description is rich text.
    /// </summary>
    public static TextSpan Link(string uri, string text, RichText description) =>
        new(Check(text), "link", link: LinkSpec.ToUri(uri, description));

    /// <summary>As <see cref="Link(string,string,RichText)"/>, to another element.</summary>
    public static TextSpan LinkTo(ElementRef target, string text, RichText description) =>
        new(Check(text), "link", link: LinkSpec.ToElement(target, description));

    /// <summary>A footnote reference carrying the note's text.</summary>
    public static TextSpan Footnote(string text) =>
        new(string.Empty, "footnote-ref", field: new FieldSpec(FieldKind.Footnote, "Footnote")
        {
            Text = Check(text),
        });

    /// <summary>
    /// A footnote reference whose note is rich text; the note may hold no fields and no links
    /// with rich descriptions.
    /// </summary>
    public static TextSpan Footnote(RichText text)
    {
        // Fields and links with rich descriptions are rejected, and a footnote is a field, so
        // nested notes are rejected too. Plain-text links pass.
        if (text.Spans.Any(span => span.Field is not null || span.Hyperlink?.RichDescription is not null))
        {
            throw new ArgumentException(
                "The text of a footnote holds no fields, footnotes or other notes.", nameof(text));
        }
        // Text keeps the flattened words, for example spans "a" and "b" give "ab". Spans is a new
        // list of the same span objects, so later changes to the caller's list don't reach the
        // note.
        return new TextSpan(string.Empty, "footnote-ref", field: new FieldSpec(FieldKind.Footnote, "Footnote")
        {
            Text = string.Concat(text.Spans.Select(s => s.Text)),
            Spans = [.. text.Spans],
        });
    }

    /// <summary>
    /// An endnote reference carrying the note's text.
    /// </summary>
    public static TextSpan Endnote(string text) =>
        new(string.Empty, "endnote-ref", field: new FieldSpec(FieldKind.Endnote, "Endnote") { Text = Check(text) });

    /// <summary>
    /// A note set beside the text it refers to.
    /// </summary>
    public static TextSpan SideNote(string text) =>
        new(string.Empty, field: new FieldSpec(FieldKind.SideNote, "SideNote") { Text = Check(text) });

    /// <summary>
    /// A cross-reference to the element, see <see cref="Field.Reference(ElementRef)"/>.
    /// </summary>
    public static TextSpan CrossRef(ElementRef element) => Field.Reference(element);

    /// <summary>The page the element starts on.</summary>
    public static TextSpan PageOf(ElementRef element) =>
        Field.PageOf(element);

    /// <summary>
    /// An anchor named <paramref name="id"/>, see
    /// <see cref="ElementRef.Named(string)"/>.
    /// </summary>
    public static TextSpan Mark(string id)
    {
        // A blank id throws. The id also appears, quoted, in the field's label.
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        return new TextSpan(string.Empty, field: new FieldSpec(FieldKind.InlineMark, $"Mark('{id}')")
        {
            Target = ElementRef.Named(id),
        });
    }

    /// <summary>
    /// One of the two edges of a range.
    /// </summary>
    internal static TextSpan Area(ElementRef target, bool start) =>
        new(string.Empty, field: new FieldSpec(FieldKind.InlineMark,
            start ? "AreaStart" : "AreaEnd")
        {
            Target = target,
            AreaEdge = start ? InlineAreaEdge.Start : InlineAreaEdge.End,
        });

    /// <summary>
    /// An index entry for <paramref name="term"/>.
    /// </summary>
    /// <param name="show">When false, an anchor only: the term is remembered, the word not drawn.</param>
    /// <param name="sub">A subordinate key beneath the term.</param>
    public static TextSpan IndexTerm(string term, bool show = true, string? sub = null)
    {
        // A blank term throws. A blank or whitespace sub is stored as null, so the entry has no
        // subordinate key.
        ArgumentException.ThrowIfNullOrWhiteSpace(term);
        return new TextSpan(string.Empty, field: new FieldSpec(FieldKind.IndexTerm, $"IndexTerm('{term}')")
        {
            Text = term,
            Key = string.IsNullOrWhiteSpace(sub) ? null : sub,
            ShowTerm = show,
        });
    }

    /// <summary>
    /// Only null is rejected. An empty or whitespace string passes through unchanged.
    /// </summary>
    private static string Check(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return text;
    }

    /// <summary>Page tokens.</summary>
    public static PageTokens Page { get; } = new();

    /// <summary>
    /// Running heading and aggregate references.
    /// </summary>
    public static RunningValues Running { get; } = new();
}

/// <summary>The <c>Rich.Running</c> members.</summary>
public sealed class RunningValues
{
    /// <summary>
    /// The constructor is internal, so Rich.Running is the only instance callers get.
    /// </summary>
    internal RunningValues()
    {
    }

    /// <summary>The last heading at the given level.</summary>
    /// <param name="number">Whether to include the heading's own computed number.</param>
    public TextSpan Heading(int level = 1, bool number = true) =>
        Field.RunningHeading(level, number);

    /// <summary>The sum of a named column on this page.</summary>
    public TextSpan Sum(string name) => new(string.Empty,
        field: new FieldSpec(FieldKind.TableSum, $"Running.Sum({Quote(name)})") { Key = name });

    /// <summary>The number of rows of a named column on this page.</summary>
    public TextSpan Count(string name) => new(string.Empty,
        field: new FieldSpec(FieldKind.TableCount, $"Running.Count({Quote(name)})") { Key = name });

    /// <summary>
    /// A blank name throws here, while the label is being built. Sum and Count therefore never
    /// create a field with an empty Key.
    /// </summary>
    private static string Quote(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        return $"'{name}'";
    }
}

/// <summary>
/// Page tokens for running headers and footers.
/// </summary>
public sealed class PageTokens
{
    /// <summary>
    /// The constructor is internal, and each token is created once per instance. Every use of
    /// Rich.Page.Number or Rich.Page.Count returns the same span object.
    /// </summary>
    internal PageTokens()
    {
    }

    /// <summary>The current page's number.</summary>
    public TextSpan Number { get; } = new(string.Empty,
        field: new FieldSpec(FieldKind.PhysicalPageNumber, "Page.Number"));

    /// <summary>The page count.</summary>
    public TextSpan Count { get; } = new(string.Empty,
        field: new FieldSpec(FieldKind.PageCount, "Page.Count"));
}
