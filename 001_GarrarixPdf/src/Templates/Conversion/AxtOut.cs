/*
 * Builds an XML element tree in memory and serializes it to indented text. Callers create a root,
 * set attributes with Attr, attach children with Add, Insert, Text and Comment, then call Write
 * with a StringBuilder and depth 0. Write recurses into child elements with depth + 1. When an
 * element's children are all text or inline elements, WriteInline writes the whole run on one
 * line.
 */
using System.Text;

namespace Garrarix.Pdf.Templates.Conversion;

/// <summary>
/// A small XML writer for converted AXT sources: elements in author order,
/// attributes as written, two-space indentation. Text and attribute values
/// are escaped.
/// </summary>
internal sealed class AxtOut
{
    /// <summary>
    /// Kept in first-set order; a replaced value keeps the position its name first had.
    /// </summary>
    private readonly List<(string Name, string Value)> _attributes = new();
    /// <summary>
    /// Holds strings, AxtOut elements and CommentText entries; Write and WriteInline branch on
    /// these three types.
    /// </summary>
    private readonly List<object> _children = new();

    public AxtOut(string name)
    {
        Name = name;
    }

    public string Name { get; }
    public IReadOnlyList<object> Children => _children;
    public bool IsEmpty => _children.Count == 0;

    /// <summary>Sets an attribute, replacing an earlier value rather than writing the name twice.</summary>
    public AxtOut Attr(string name, string? value)
    {
        // A null value leaves any existing attribute untouched, so callers can pass optional
        // values without checking them first.
        if (value is null)
        {
            return this;
        }

        var existing = _attributes.FindIndex(a => a.Name == name);
        if (existing >= 0)
        {
            _attributes[existing] = (name, value);
        }
        else
        {
            _attributes.Add((name, value));
        }

        return this;
    }

    public string? Get(string name) =>
        _attributes.FirstOrDefault(a => a.Name == name).Value;

    public AxtOut Add(AxtOut child)
    {
        _children.Add(child);
        // Returns the child rather than this, so callers can keep building inside it.
        return child;
    }

    public AxtOut Insert(int index, AxtOut child)
    {
        _children.Insert(index, child);
        return child;
    }

    public AxtOut Text(string text)
    {
        // Empty text is dropped, so it cannot turn a self-closing element into an open and close
        // pair.
        if (text.Length > 0)
        {
            _children.Add(text);
        }

        return this;
    }

    public AxtOut Comment(string text)
    {
        _children.Add(new CommentText(text));
        return this;
    }

    public void Write(StringBuilder output, int depth)
    {
        Indent(output, depth);
        output.Append('<').Append(Name);
        foreach (var (name, value) in _attributes)
        {
            output.Append(' ').Append(name).Append("=\"").Append(Escape(value, true)).Append('"');
        }

        if (_children.Count == 0)
        {
            // An element with no children self-closes, for example <br/>.
            output.Append("/>\n");
            return;
        }

        // Content made only of text and inline elements stays on one line, so
        // no whitespace is added between the runs.
        if (_children.All(c => c is string || (c is AxtOut o && o.IsInline)))
        {
            output.Append('>');
            WriteInline(output);
            output.Append("</").Append(Name).Append(">\n");
            return;
        }

        output.Append(">\n");
        foreach (var child in _children)
        {
            if (child is AxtOut element)
            {
                element.Write(output, depth + 1);
            }
            else if (child is CommentText comment)
            {
                // A comment child fails the inline test above, so it always sits on its own
                // indented line.
                Indent(output, depth + 1);
                output.Append("<!-- ").Append(CommentSafe(comment.Text)).Append(" -->\n");
            }
            else if (child is string text)
            {
                // In block layout each text run gets its own indented line, so whitespace around
                // it changes in the output.
                Indent(output, depth + 1);
                output.Append(Escape(text, false)).Append('\n');
            }
        }

        Indent(output, depth);
        output.Append("</").Append(Name).Append(">\n");
    }

    private bool IsInline =>
        Name is "strong" or "em" or "span" or "br" or "inline";

    private void WriteInline(StringBuilder output)
    {
        foreach (var child in _children)
        {
            if (child is string text)
            {
                output.Append(Escape(text, false));
            }
            else if (child is AxtOut element)
            {
                output.Append('<').Append(element.Name);
                foreach (var (name, value) in element._attributes)
                {
                    output.Append(' ').Append(name).Append("=\"").Append(Escape(value, true)).Append('"');
                }

                if (element._children.Count == 0)
                {
                    output.Append("/>");
                }
                else
                {
                    output.Append('>');
                    // Descendants of an inline element are always written inline, whatever their
                    // own names.
                    element.WriteInline(output);
                    output.Append("</").Append(element.Name).Append('>');
                }
            }
        }
    }

    /// <summary>Breaks up double hyphens, which an XML comment may not contain.</summary>
    internal static string CommentSafe(string text)
    {
        // Loops because a single Replace leaves runs behind: "---" becomes "- --", and the second
        // pass gives "- - -".
        while (text.Contains("--", StringComparison.Ordinal))
        {
            text = text.Replace("--", "- -", StringComparison.Ordinal);
        }

        return text;
    }

    private static void Indent(StringBuilder output, int depth)
    {
        output.Append(' ', depth * 2);
    }

    private static string Escape(string text, bool attribute)
    {
        var output = new StringBuilder(text.Length);
        foreach (var c in text)
        {
            // In attributes, quote, newline and tab become character references so XML attribute
            // normalization keeps them. Carriage return is escaped everywhere.
            output.Append(c switch
            {
                '&' => "&amp;",
                '<' => "&lt;",
                '>' => "&gt;",
                '"' when attribute => "&quot;",
                '\n' when attribute => "&#10;",
                '\r' => "&#13;",
                '\t' when attribute => "&#9;",
                _ => c.ToString(),
            });
        }

        return output.ToString();
    }

    private sealed record CommentText(string Text);
}
