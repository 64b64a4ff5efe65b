namespace Garrarix.Pdf.Templates;

/// <summary>A position in a template source: the line and column a diagnostic points at, and the template it is in.</summary>
internal readonly record struct SourcePos(int Line, int Column, string Template = null)
{
    /// <summary>The position reached by walking <paramref name="text"/> from its start up to <paramref name="offset"/>.</summary>
    public SourcePos Advance(string text, int offset) => Advance(text, 0, offset);

    /// <summary>The position reached by walking <paramref name="text"/> from <paramref name="from"/> up to
    /// <paramref name="to"/>; a line feed starts a new line at column 1.</summary>
    public SourcePos Advance(string text, int from, int to)
    {
        var line = Line;
        var column = Column;
        // The start is clamped to 0 and the end to the text length. When from is at or past to,
        // the position comes back unchanged.
        for (var i = Math.Max(from, 0); i < to && i < text.Length; i++)
        {
            // Only '\n' starts a line. In "\r\n" the '\r' adds a column that the '\n' then resets,
            // so CRLF text still gets correct columns.
            if (text[i] == '\n')
            {
                line++;
                column = 1;
            }
            else
            {
                column++;
            }
        }
        return new SourcePos(line, column, Template);
    }
}

/// <summary>Walks a template's characters in order and gives the line and column of each position, reporting a diagnostic
/// at a token's exact place rather than at the start of its whole element.</summary>
/// <remarks>Positions only move forwards, so a run of queries walks the text once in total, with no allocation.
/// A later query for an earlier position starts over rather than going wrong, so asking out of order is always safe.</remarks>
internal sealed class SourceCursor(SourcePos start, string text)
{
    private readonly SourcePos _start = start;
    private int _offset;
    private SourcePos _pos = start;

    /// <summary>The position of the character at <paramref name="offset"/>.</summary>
    public SourcePos At(int offset)
    {
        // An earlier offset cannot be reached by walking forwards, so the walk starts again from
        // the template's start.
        if (offset < _offset)
        {
            _offset = 0;
            _pos = _start;
        }
        // Only the gap since the previous query is walked. From (1,1) over "a\nbc" to offset 4,
        // this gives (2,3).
        _pos = _pos.Advance(text, _offset, offset);
        // The stored offset is clamped to the text length, so a query past the end stays at the
        // last position and is not walked again.
        _offset = Math.Min(offset, text.Length);
        return _pos;
    }
}

/// <summary>A node of the source tree, with its position in the template.</summary>
internal abstract class XNodeBase(SourcePos pos)
{
    /// <summary>The node's position in the template</summary>
    public SourcePos Pos { get; } = pos;
}

/// <summary>A run of text between tags.</summary>
internal sealed class XText(string text, SourcePos pos) : XNodeBase(pos)
{
    /// <summary>The text, exactly as the reader reports it, entity references expanded.</summary>
    public string Text { get; } = text;

    /// <summary>Whether the text is only whitespace.</summary>
    public bool IsWhitespace => string.IsNullOrWhiteSpace(Text);
}

/// <summary>One attribute of an element's start tag, with the position of the element's <c>&lt;</c>, the position of the
/// attribute's value within the template, and what is needed to report a diagnostic at the value's exact place.</summary>
internal sealed record XAttr(string Name, string Namespace, string Value, SourcePos Pos)
{
    /// <summary>The position where the attribute's value begins: <see cref="ValueStart"/> where it is known, otherwise
    /// counted from the element's <c>&lt;</c> past the prefix, the name and <c>="</c>.</summary>
    public SourcePos ValuePos => ValueStart ?? Pos with { Column = Pos.Column + Prefix + Name.Length + 2 };

    /// <summary>The characters written between the element's <c>&lt;</c> and the attribute's name.</summary>
    public int Prefix { get; init; }

    /// <summary>The position where the attribute's value begins, inside its quotes, in the markup as written.
    /// Null when it is not known, and <c>ValuePos</c> then falls back on counting from the tag's <c>&lt;</c>.</summary>
    public SourcePos? ValueStart { get; init; }

    /// <summary>Whether the value is written literally and read as written rather than as a template.</summary>
    public bool Verbatim { get; init; }

    /// <summary>The start of a span cut out of the markup as written, when <see cref="RemoveLength"/> is not negative.</summary>
    public SourcePos? RemoveStart { get; init; }

    /// <summary>The length of the span from <see cref="RemoveStart"/> in the markup as written; negative where nothing
    /// is cut out.</summary>
    public int RemoveLength { get; init; } = -1;
}
