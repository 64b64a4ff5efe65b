using System.Globalization;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>A description of one number or string to draw.</summary>
internal sealed class FieldSpec
{
    /// <summary>Initializes a new instance of the <see cref="FieldSpec"/> class.</summary>
    /// <param name="kind">The kind.</param>
    /// <param name="name">The name it is registered under, or a generated one for an anonymous reference.</param>
    public FieldSpec(FieldKind kind, string name)
    {
        Kind = kind;
        Name = name;
        // These defaults apply unless an initializer overrides them: references show number and
        // term joined by a space, and reading time assumes 200 words per minute.
        WithNumber = true;
        ShowTerm = true;
        WithSpaces = true;
        WordsPerMinute = 200;
    }

    /// <summary>Gets the kind.</summary>
    public FieldKind Kind { get; }

    /// <summary>Gets the name.</summary>
    public string Name { get; }

    /// <summary>Gets the drawn element to reference, for a page-text field over one element.</summary>
    public ElementRef? Target { get; init; }

    /// <summary>Gets the inline edge measured, for a run-area field.</summary>
    public InlineAreaEdge? AreaEdge { get; init; }

    /// <summary>Gets the data key.</summary>
    public string? Key { get; init; }

    /// <summary>Gets the text this reference stands for: a keyword, a section label, a running label.</summary>
    public string? Text { get; init; }

    /// <summary>Gets a reference's text with its own tags, over <see cref="Text"/>.</summary>
    public IReadOnlyList<TextSpan>? Spans { get; init; }

    /// <summary>Gets or sets the value used, on a first pass, to pick the width of a number.</summary>
    public string? Reserve { get; set; }

    /// <summary>Gets or sets the .NET picture, such as <c>D3</c> or <c>0.000</c>, or null.</summary>
    public string? Format { get; set; }

    /// <summary>Gets or sets the culture used for formatting, or null.</summary>
    public CultureInfo? Culture { get; set; }

    /// <summary>Gets the numbering style.</summary>
    public NumberStyle? Style { get; init; }

    /// <summary>Gets the heading level.</summary>
    public int Level { get; init; }

    /// <summary>Gets a value indicating whether a reference shows the number.</summary>
    public bool WithNumber { get; init; }

    /// <summary>Gets a value indicating whether a reference shows the term.</summary>
    public bool ShowTerm { get; init; }

    /// <summary>Gets a value indicating whether a reference joins number and term with a space.</summary>
    public bool WithSpaces { get; init; }

    /// <summary>Gets a value indicating whether an amount names the part's currency.</summary>
    public bool InPart { get; init; }

    /// <summary>The amount a monetary field converts into words.</summary>
    public decimal Amount { get; init; }

    /// <summary>Gets the words per minute of a reading-time field.</summary>
    public int WordsPerMinute { get; init; }

    /// <summary>Gets the value computed at page finalization, for a sheet placeholder.</summary>
    public Func<FieldContext, string>? Compute { get; init; }

    /// <summary>Gets the structure entry, for a tally.</summary>
    public StructureEntry? Entry { get; init; }

    /// <summary>Gets the words an index marks.</summary>
    public IndexKey? Term { get; init; }

    /// <summary>Gets a value indicating whether the field draws nothing by itself.</summary>
    public bool IsMarker => Kind is FieldKind.Mark or FieldKind.Tally or FieldKind.Footnote or FieldKind.SideNote
        or FieldKind.IndexTerm or FieldKind.InlineMark;

    /// <summary>Copies the field with its reserve value.</summary>
    /// <param name="reserve">The value.</param>
    public FieldSpec WithReserve(string reserve)
    {
        // The copy is shallow, so Target, Spans, Compute, Entry and Term stay shared with the
        // original. Only Reserve differs.
        var copy = (FieldSpec)MemberwiseClone();
        copy.Reserve = reserve;
        return copy;
    }

    /// <summary>Copies the field with its formatting.</summary>
    /// <param name="format">The .NET picture, or null.</param>
    /// <param name="culture">The culture, or null.</param>
    public FieldSpec WithFormat(string? format, CultureInfo? culture)
    {
        // The picture is checked before copying, so a rejected format produces no copy.
        FormatLimits.Check(format);
        var copy = (FieldSpec)MemberwiseClone();
        copy.Format = format;
        copy.Culture = culture;
        return copy;
    }

    /// <inheritdoc />
    public override string ToString() => Name;
}
