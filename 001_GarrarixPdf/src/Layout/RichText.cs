using System.Runtime.CompilerServices;
using System.Text;
using Garrarix.Pdf.Layout.Engine;

namespace Garrarix.Pdf.Layout;

/// <summary>
/// Text made of spans, built from an interpolated string: literal parts become
/// plain spans, an interpolated <see cref="TextSpan"/> keeps its styling and field,
/// and any other value is formatted in the current culture.
/// </summary>
[InterpolatedStringHandler]
public struct RichText
{
    /// <summary>
    /// Null only for a default(RichText); the constructor always creates the list, and Spans reads
    /// null as empty.
    /// </summary>
    private List<TextSpan>? _spans;

    /// <summary>
    /// The spans, in order (empty when nothing was interpolated).
    /// </summary>
    internal readonly IReadOnlyList<TextSpan> Spans => _spans ?? (IReadOnlyList<TextSpan>)[];

    /// <summary>
    /// Makes a text of a single span.
    /// </summary>
    public static implicit operator RichText(TextSpan span)
    {
        ArgumentNullException.ThrowIfNull(span);
        // One formatted value gives a list capacity of 3.
        var m = new RichText(0, 1);
        // m is a local, so the append changes it rather than a copy.
        m.AppendFormatted(span);
        return m;
    }

    #region Constructors

    /// <summary>
    /// Constructor for interpolated string.
    /// </summary>
    public RichText(int literalLength, int formattedCount) =>
        _spans = new(capacity: formattedCount * 2 + 1);

    #endregion
    #region Append Methods

    /// <summary>
    /// Appends a fixed string to this handler.
    /// </summary>
    public void AppendLiteral(string value)
    {
        // Empty and null text add no span, so an empty interpolation leaves no empty span behind.
        if (!string.IsNullOrEmpty(value))
            Add(new(value));
    }

    /// <summary>
    /// Appends a span that styles its text.
    /// </summary>
    public void AppendFormatted(TextSpan span)
    {
        // A TextSpan-typed hole binds here, so a null span throws; a null reaching the generic
        // overload becomes empty text instead.
        ArgumentNullException.ThrowIfNull(span);
        Add(span);
    }

    /// <summary>
    /// Appends a string as plain text.
    /// </summary>
    public void AppendFormatted(string? value) =>
        AppendLiteral(value ?? string.Empty);

    /// <summary>
    /// Appends a value.
    /// </summary>
    public void AppendFormatted<T>(T value) =>
        AppendFormatted(value, 0, format: null);

    /// <summary>
    /// Appends a value with a format.
    /// </summary>
    public void AppendFormatted<T>(T value, string? format) =>
        AppendFormatted(value, 0, format);

    /// <summary>
    /// Appends a value with an alignment.
    /// </summary>
    public void AppendFormatted<T>(T value, int alignment) =>
        AppendFormatted(value, alignment, format: null);

    /// <summary>
    /// Appends a value with an alignment and a format.
    /// </summary>
    public void AppendFormatted<T>(T value, int alignment, string? format)
    {
        // A span that reaches the generic overload, for example typed as object, is still kept as
        // a span.
        if (value is TextSpan span)
        {
            // A format applies to a field's value; alignment does not apply to spans.
            TextSpan result = span.Field is { } field && format is not null
                ? span.Format(format)
                : span;
            AppendFormatted(result);
            return;
        }

        // Any other value becomes plain text, formatted in the current culture
        // and padded to the alignment.
        string text = value switch
        {
            null => string.Empty,
            IFormattable formattable => formattable.ToString(format,
                System.Globalization.CultureInfo.CurrentCulture),
            _ => value.ToString() ?? string.Empty
        };

        // A positive alignment pads on the left, a negative one on the right: "42" with 5 gives "
        // 42", with −5 "42   "; longer text is left as is.
        text = alignment switch
        {
            > 0 => text.PadLeft(alignment),
            < 0 => text.PadRight(-alignment),
            _ => text
        };

        // Through AppendLiteral, so a value that formats as empty adds no span.
        AppendLiteral(text);
    }

    #endregion
    #region Helpers

    /// <summary>
    /// Full text.
    /// </summary>
    public readonly override string ToString()
    {
        // A plain-text view: fields show "#", and marks, tallies and side notes show nothing, so
        // this is not the laid-out text.
        StringBuilder sb = new();

        // Spans rather than _spans, so a default instance gives an empty string.
        foreach (TextSpan span in Spans)
            sb.Append(span.ToString());

        return sb.ToString();
    }

    /// <summary>
    /// Adds a span to the accumulated list.
    /// </summary>
    private void Add(TextSpan span) =>
        (_spans ?? (_spans = [])).Add(span);

    #endregion
}

/// <summary>
/// One span of a <see cref="RichText"/>: plain text or a field, with overrides
/// to the paragraph's style that apply to this span only.
/// </summary>
public sealed class TextSpan
{
    /// <summary>
    /// Internal constructor.
    /// </summary>
    internal TextSpan(string text, string? classes = null, FieldSpec? field = null,
                      StyleProps? overrides = null, LinkSpec? link = null)
    {
        // Spans are immutable; every override below builds a new one and leaves this one as it
        // was.
        Text = text;
        Classes = classes;
        Field = field;
        // Never null, so the with expressions in the overrides always have a value to copy.
        Overrides = overrides ?? StyleProps.None;
        Hyperlink = link;
    }

    #region Properties

    /// <summary>
    /// The plain text.
    /// </summary>
    public string Text { get; }
    /// <summary>
    /// The style classes.
    /// </summary>
    internal string? Classes { get; }
    /// <summary>
    /// The field this span shows, if any.
    /// </summary>
    internal FieldSpec? Field { get; }
    /// <summary>
    /// Simple styling modifications.
    /// </summary>
    internal StyleProps Overrides { get; }
    /// <summary>
    /// The link this span carries, if any.
    /// </summary>
    internal LinkSpec? Hyperlink { get; }

    /// <summary>
    /// Whether this span is the label of a note.
    /// </summary>
    internal bool IsNoteLabel { get; init; }

    /// <summary>
    /// Inline object (such as an image).
    /// </summary>
    internal InlineObject? Object { get; init; }

    #endregion
    #region Methods

    /// <summary>
    /// The span's plain text.
    /// </summary>
    public override string ToString() => Field switch
    {
        null => Text,

        // Marks, tallies and side notes print no text.
        { Kind: FieldKind.Mark or FieldKind.Tally or FieldKind.SideNote } => string.Empty,

        // An index term prints its text only when the term is shown.
        { Kind: FieldKind.IndexTerm } field => field.ShowTerm ? field.Text ?? string.Empty : string.Empty,

        _ => "#"
    };

    /// <summary>
    /// Style props with updated overrides.
    /// </summary>
    private TextSpan With(StyleProps overrides) => new(Text, Classes, Field, overrides, Hyperlink)
    {
        Object = Object
    };

    #endregion
    #region Overrides

    /// <summary>Text color for this span only.</summary>
    public TextSpan Color(Graphics.PdfColor color) =>
        With(Overrides with { Color = color });

    /// <summary>Font size, points, for this span only.</summary>
    public TextSpan Size(double points) =>
        With(Overrides with { Size = Engine.ContentBuilder.Positive(points, nameof(points)) });

    /// <summary>Bold, for this span only.</summary>
    public TextSpan Bold(bool bold = true) =>
        With(Overrides with { Bold = bold });

    /// <summary>Italic, for this span only.</summary>
    public TextSpan Italic(bool italic = true) =>
        With(Overrides with { Italic = italic });

    /// <summary>Underline, for this span only.</summary>
    public TextSpan Underline(bool underline = true) =>
        With(Overrides with { Underline = underline });

    /// <summary>Strikethrough, for this span only.</summary>
    public TextSpan Strike(bool strike = true) =>
        With(Overrides with { Strike = strike });

    /// <summary>Highlight for this span only.</summary>
    public TextSpan Highlight(Graphics.PdfColor color) =>
        With(Overrides with { Highlight = color });

    /// <summary>The language of this span (for example <c>"en-GB"</c>), marked on its text.</summary>
    public TextSpan Lang(string language)
    {
        // Null, empty and all-blank tags are refused before validation.
        ArgumentException.ThrowIfNullOrWhiteSpace(language);

        // For the check only, surrounding blanks are trimmed and underscores read as hyphens.
        if (!Garrarix.Pdf.Text.LanguageTag.IsValid(language.Trim().Replace('_', '-')))
        {
            throw new ArgumentException(
                $"'{language}' is not a language identifier (BCP 47), such as 'en' or 'en-GB'.",
                nameof(language));
        }

        // The stored tag is the input with its surrounding blanks trimmed.
        return With(Overrides with { Lang = language.Trim() });
    }

    /// <summary>Makes this span a clickable link to an address.</summary>
    public TextSpan Link(string uri, string? description = null) =>
        new(Text, Classes, Field, Overrides, LinkSpec.ToUri(uri, description))
        {
            Object = Object
        };

    /// <summary>Makes this span a clickable link to a named element.</summary>
    public TextSpan LinkTo(ElementRef target, string? description = null) =>
        new(Text, Classes, Field, Overrides, LinkSpec.ToElement(target, description))
        {
            Object = Object
        };

    /// <summary>Makes this span a clickable reference to an embedded file, by its name in the
    /// document's Attachments, opened with its own viewer.</summary>
    public TextSpan LinkToAttachment(string name, string? description = null) =>
        new(Text, Classes, Field, Overrides, LinkSpec.ToAttachment(name, description))
        {
            Object = Object
        };

    /// <summary>Makes this span a clickable link to an address, the tooltip drawn as text.</summary>
    public TextSpan Link(string uri, RichText description) =>
        new(Text, Classes, Field, Overrides, LinkSpec.ToUri(uri, description))
        {
            Object = Object
        };

    /// <summary>Makes this span a clickable link to a named element, the tooltip drawn as text.</summary>
    public TextSpan LinkTo(ElementRef target, RichText description) =>
        new(Text, Classes, Field, Overrides, LinkSpec.ToElement(target, description))
        {
            Object = Object
        };

    /// <summary>A font family for this span only (see <see cref="Engine.FontFamily"/>).</summary>
    public TextSpan Font(string family)
    {
        (FontFamily resolved, string chain) = FontFamilies.ParseList(family);
        // The resolved family and the chain from the parsed list are stored together as this
        // span's override.
        return With(Overrides with { Family = resolved, Chain = chain });
    }

    /// <summary>The <see cref="TextSpan"/> with its formats/cultures updated.</summary>
    /// <remarks>
    /// Non-<c>null</c> parameters are used preferentially, otherwise
    /// existing <c>FieldSpec</c> properties are used as fallbacks.
    /// </remarks>
    public TextSpan Format(string? format, System.Globalization.CultureInfo? culture = null)
    {
        // Only a field takes a format; a null format or culture keeps the field's own.
        if (Field is { } spec)
            return new(Text, Classes, spec.WithFormat(format ?? spec.Format,
                culture ?? spec.Culture), Overrides, Hyperlink);

        // Without a field the same instance comes back, not a copy.
        return this;
    }

    /// <summary>Updates the field reserve.</summary>
    internal TextSpan WithReserve(string? reserve) =>
        Field is { } spec ? new TextSpan(Text, Classes, spec.WithReserve(reserve), Overrides, Hyperlink) : this;

    /// <summary>The same span, with <paramref name="link"/> on it.</summary>
    internal TextSpan WithLink(LinkSpec? link) =>
        new(Text, Classes, Field, Overrides, link)
        {
            Object = Object
        };

    #endregion
}
