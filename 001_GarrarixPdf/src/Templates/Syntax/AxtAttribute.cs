namespace Garrarix.Pdf.Templates.Syntax;

/// <summary>
/// An attribute: a qualified name and a decoded value. Re-encoding the value and replacing it keeps
/// the surrounding layout, so edits to one attribute leave its neighbours untouched.
/// </summary>
public sealed class AxtAttribute
{
    private string _raw;

    /// <summary>
    /// New attributes are always double-quoted, and the value is escaped at once.
    /// </summary>
    internal AxtAttribute(string name, string value)
    {
        ArgumentNullException.ThrowIfNull(name);
        if (!AxtEscaping.IsName(name))
            throw new ArgumentException($"'{name}' is not an XML name.", nameof(name));
        AxtEscaping.CheckCharacters(value, nameof(value));
        Name = name;
        Quote = '"';
        _raw = AxtEscaping.EscapeAttribute(value, Quote);
    }

    /// <summary>
    /// Parser path. The raw text is stored as read, so references and the quote style survive.
    /// </summary>
    internal AxtAttribute(string leading, string name, string beforeEquals, string afterEquals, char quote, string raw)
    {
        Leading = leading;
        Name = name;
        BeforeEquals = beforeEquals;
        AfterEquals = afterEquals;
        Quote = quote;
        _raw = raw;
    }

    /// <summary>
    /// Whitespace before the name. It is written before Start, so spans begin at the name.
    /// </summary>
    internal string Leading { get; init; } = " ";

    /// <summary>
    /// Whitespace around '=', as parsed. It is empty for attributes built in code.
    /// </summary>
    internal string BeforeEquals { get; } = string.Empty;
    internal string AfterEquals { get; } = string.Empty;

    /// <summary>The element that owns this attribute, or null.</summary>
    public AxtElement? Parent { get; internal set; }

    /// <summary>The qualified name, for example <c>layoutMaster-set</c> or <c>xmlns:xsl</c>.</summary>
    public string Name { get; }

    /// <summary>The local part of the name, after any prefix.</summary>
    public string LocalName
    {
        get
        {
            int colon = Name.IndexOf(':');
            return colon < 0 ? Name : Name[(colon + 1)..];
        }
    }

    /// <summary>The prefix of the name, or an empty string.</summary>
    public string Prefix
    {
        get
        {
            int colon = Name.IndexOf(':');
            return colon < 0 ? string.Empty : Name[..colon];
        }
    }

    /// <summary>The namespace the attribute name refers to. Unprefixed names are in no namespace.</summary>
    public string NamespaceUri
    {
        get
        {
            // "xmlns" and "xmlns:*" always belong to the reserved xmlns namespace, whatever is
            // declared.
            if (Name == "xmlns" || Prefix == "xmlns")
                return "http://www.w3.org/2000/xmlns/";

            // Unprefixed attribute names are in no namespace.
            return Prefix.Length == 0 ? string.Empty : Parent?.LookupNamespace(Prefix) ?? string.Empty;
        }
    }

    /// <summary>The quote character, <c>"</c> or <c>'</c>.</summary>
    public char Quote { get; }

    /// <summary>The raw, still escaped content between the quotes.</summary>
    public string RawValue => _raw;

    /// <summary>The unescaped value.</summary>
    public string Value
    {
        // Decoded on every read, with attribute normalisation: a literal tab or line break reads
        // as a space.
        get => AxtEscaping.Unescape(_raw, true);
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            AxtEscaping.CheckCharacters(value, nameof(value));
            // Escaped for this attribute's own quote, so a '"' in a double-quoted value becomes
            // &quot;.
            _raw = AxtEscaping.EscapeAttribute(value, Quote);
            Parent?.Document?.Invalidate();
        }
    }

    /// <summary>The source range of the whole attribute, name through closing quote.</summary>
    public AxtSpan Span
    {
        get
        {
            var layout = Layout();
            return layout.SpanOf(Start, End);
        }
    }

    /// <summary>The source range of the name, for diagnostics.</summary>
    public AxtSpan NameSpan
    {
        get
        {
            var layout = Layout();
            return layout.SpanOf(Start, Start + Name.Length);
        }
    }

    /// <summary>The source range of the value text, between the quotes.</summary>
    public AxtSpan ValueSpan
    {
        get
        {
            var layout = Layout();
            // The length of the raw text is used because the source holds the escaped form.
            return layout.SpanOf(ValueStart, ValueStart + _raw.Length);
        }
    }

    internal int Start { get; private set; }

    internal int ValueStart { get; private set; }

    internal int End { get; private set; }

    /// <summary>Returns the source text of the attribute.</summary>
    public override string ToString() => $"{Name}{BeforeEquals}={AfterEquals}{Quote}{_raw}{Quote}";

    internal void Write(System.Text.StringBuilder text)
    {
        text.Append(Leading);
        Start = text.Length;
        text.Append(Name).Append(BeforeEquals).Append('=').Append(AfterEquals).Append(Quote);
        ValueStart = text.Length;
        text.Append(_raw).Append(Quote);
        End = text.Length;
    }

    private AxtDocument Layout()
    {
        var document = Parent?.Document
            ?? throw new InvalidOperationException("The attribute is not in a document, so it has no span.");
        return document.Layout();
    }
}
