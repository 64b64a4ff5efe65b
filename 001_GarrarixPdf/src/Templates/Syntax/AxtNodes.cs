using System.Text;

namespace Garrarix.Pdf.Templates.Syntax;

/// <summary>Character data. The value is stored escaped, so entity references and unusual characters survive an edit.</summary>
public sealed class AxtText : AxtNode
{
    /// <summary>
    /// Held escaped, so references read from the source are written back as they were.
    /// </summary>
    private string _raw;

    /// <summary>Creates a text node from its decoded value.</summary>
    public AxtText(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        AxtEscaping.CheckCharacters(value, nameof(value));
        _raw = AxtEscaping.EscapeText(value);
    }

    /// <summary>
    /// Skips escaping and character checks. Used for layout whitespace.
    /// </summary>
    internal static AxtText Raw(string raw) => new(string.Empty) { _raw = raw };

    /// <summary>The escaped text exactly as it appears in the source.</summary>
    public string RawText => _raw;

    /// <summary>The decoded value, with entity and character references resolved.</summary>
    public string Value
    {
        get => AxtEscaping.Unescape(_raw, false);
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            AxtEscaping.CheckCharacters(value, nameof(value));
            // The whole text is escaped again, so earlier character references become literal
            // characters.
            _raw = AxtEscaping.EscapeText(value);
            Changed();
        }
    }

    /// <summary>True when the text is layout whitespace that carries no content.</summary>
    public bool IsWhitespace => AxtEscaping.IsWhitespace(_raw);

    /// <summary>True when the text is layout whitespace that ends a line. Spaces alone do not count.</summary>
    internal bool IsLineBreak => IsWhitespace && _raw.AsSpan().IndexOfAny('\n', '\r') >= 0;

    /// <summary>The last line break of a whitespace run together with the indentation after it.</summary>
    internal static string LastLine(string whitespace)
    {
        // A CRLF pair stays together. For "\n\r\n    " the result is "\r\n    ".
        int last = whitespace.AsSpan().LastIndexOfAny('\n', '\r');
        if (last > 0 && whitespace[last] == '\n' && whitespace[last - 1] == '\r')
            last--;
        return whitespace[last..];
    }

    internal override void Write(StringBuilder text)
    {
        SpanStart = text.Length;
        text.Append(_raw);
        SpanEnd = text.Length;
    }
}

/// <summary>A CDATA section. The content is verbatim, so entities and markup are not interpreted.</summary>
public sealed class AxtCData : AxtNode
{
    private string _value;

    /// <summary>Creates a CDATA node from its raw content.</summary>
    public AxtCData(string value) => _value = Check(value);

    /// <summary>
    /// Parsed content is taken without checks.
    /// </summary>
    internal AxtCData(string value, bool parsed) => _value = value;

    /// <summary>The raw content between the delimiters.</summary>
    public string Value
    {
        get => _value;
        set
        {
            _value = Check(value);
            Changed();
        }
    }

    internal override void Write(StringBuilder text)
    {
        SpanStart = text.Length;
        text.Append("<![CDATA[").Append(_value).Append("]]>");
        SpanEnd = text.Length;
    }

    private static string Check(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        AxtEscaping.CheckCharacters(value, nameof(value));
        // "]]>" would end the section early.
        if (value.Contains("]]>", StringComparison.Ordinal))
            throw new ArgumentException("A CDATA section cannot contain ']]>'.", nameof(value));
        return value;
    }
}

/// <summary>A comment. The content is verbatim and preserved across edits elsewhere in the tree.</summary>
public sealed class AxtComment : AxtNode
{
    private string _value;

    /// <summary>Creates a comment node from its raw content.</summary>
    public AxtComment(string value) => _value = Check(value);

    internal AxtComment(string value, bool parsed) => _value = value;

    /// <summary>The raw content between the delimiters.</summary>
    public string Value
    {
        get => _value;
        set
        {
            _value = Check(value);
            Changed();
        }
    }

    internal override void Write(StringBuilder text)
    {
        SpanStart = text.Length;
        text.Append("<!--").Append(_value).Append("-->");
        SpanEnd = text.Length;
    }

    private static string Check(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        AxtEscaping.CheckCharacters(value, nameof(value));
        // XML forbids "--" in a comment. A trailing '-' would form "--->".
        if (value.Contains("--", StringComparison.Ordinal) || value.EndsWith('-'))
            throw new ArgumentException("A comment cannot contain '--' or end with '-'.", nameof(value));
        return value;
    }
}

/// <summary>A processing instruction, including the XML declaration.</summary>
public sealed class AxtProcessingInstruction : AxtNode
{
    private readonly string _target;
    private readonly string _data;

    /// <summary>Creates an instruction from its target and data.</summary>
    public AxtProcessingInstruction(string target, string data)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(data);
        if (!AxtEscaping.IsName(target))
            throw new ArgumentException($"'{target}' is not an XML name.", nameof(target));
        // Any case mix of "xml" other than lowercase is reserved. Lowercase "xml" is the
        // declaration.
        if (string.Equals(target, "xml", StringComparison.OrdinalIgnoreCase) && target != "xml")
            throw new ArgumentException($"The target '{target}' is reserved.", nameof(target));
        AxtEscaping.CheckCharacters(data, nameof(data));
        if (data.Contains("?>", StringComparison.Ordinal))
            throw new ArgumentException("The data of a processing instruction cannot contain '?>'.", nameof(data));
        _target = target;
        // A space keeps the data apart from the target: target "a" with data "b" writes "<?a b?>",
        // not "<?ab?>".
        _data = data.Length > 0 && !AxtEscaping.IsWhitespace(data[0]) ? " " + data : data;
    }

    internal AxtProcessingInstruction(string target, string data, bool parsed)
    {
        _target = target;
        _data = data;
    }

    /// <summary>The first word of the instruction, for example <c>xml</c>.</summary>
    public string Target => _target;

    /// <summary>Everything after the target, up to but not including <c>?&gt;</c>.</summary>
    public string Data => _data;

    /// <summary>True for the XML declaration, <c>&lt;?xml ... ?&gt;</c>.</summary>
    public bool IsXmlDeclaration => _target == "xml";

    internal override void Write(StringBuilder text)
    {
        SpanStart = text.Length;
        text.Append("<?").Append(_target).Append(_data).Append("?>");
        SpanEnd = text.Length;
    }
}

/// <summary>A document type declaration. Kept verbatim.</summary>
public sealed class AxtDocumentType : AxtNode
{
    /// <summary>
    /// Kept verbatim, including its leading whitespace, for example " html".
    /// </summary>
    internal AxtDocumentType(string content) => Content = content;

    /// <summary>The text between <c>&lt;!DOCTYPE</c> and the closing <c>&gt;</c>, exactly as written.</summary>
    public string Content { get; }

    internal override void Write(StringBuilder text)
    {
        SpanStart = text.Length;
        text.Append("<!DOCTYPE").Append(Content).Append('>');
        SpanEnd = text.Length;
    }
}
