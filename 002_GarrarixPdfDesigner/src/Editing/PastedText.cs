using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Garrarix.Pdf.Designer.Editing;

/// <summary>What a pasted block becomes: a body paragraph or a list point.</summary>
public enum PastedKind { Paragraph, Bullet, Numbered }

/// <summary>One block parsed from clipboard text or HTML.</summary>
/// <param name="Content">The block's formatted text.</param>
/// <param name="Kind">Whether it is a paragraph or a list point.</param>
public readonly record struct PastedBlock(RichText Content, PastedKind Kind);

/// <summary>
/// Converts clipboard text into editable paragraphs and layout-neutral rich text. HTML is handled
/// deliberately rather than as markup to discard: `<b>` becomes real bold text, a list becomes
/// real list points, `<a href>` stays a clickable link, and unknown wrappers scope inherited
/// formatting. The parser has no layout engine and grants no data or network access.
/// </summary>
public static partial class PastedText
{
    /// <summary>
    /// Turns pasted plain text into paragraphs, recognising common list markers so a pasted
    /// list comes back as a list rather than literal dashes.
    /// </summary>
    public static IReadOnlyList<PastedBlock> FromPlainText(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var lines = text.Replace("\r\n", "\n", StringComparison.Ordinal)
                        .Replace('\r', '\n')
                        .Split('\n');

        // This drops the empty part left by a final line break: "a\nb\n" splits into three parts
        // and keeps two. Blank lines elsewhere stay as empty paragraphs.
        if (lines.Length > 1 && lines[^1].Length == 0)
        {
            lines = lines[..^1];
        }

        var blocks = new List<PastedBlock>();
        foreach (var raw in lines)
        {
            // A single line is never read as a list point, so pasting "- x" alone keeps its dash.
            var (kind, content) = lines.Length == 1
                ? (PastedKind.Paragraph, raw)
                : ListMarker(raw);
            blocks.Add(new PastedBlock(RichText.Plain(content.Replace('\t', ' '), null), kind));
        }

        return blocks.Count == 0
            ? [new PastedBlock(RichText.Empty, PastedKind.Paragraph)]
            : blocks;
    }

    /// <summary>
    /// Converts an HTML fragment (a browser selection, or the CF_HTML clipboard format) into
    /// paragraphs and list points, preserving bold, italic, underline, colour, links,
    /// and common list/heading structure. Wrapper markup is skipped while its text content
    /// remains; styles and scripts never become literal text. This is intentionally a
    /// conservative designer paste parser, not a full browser CSS/layout engine.
    /// </summary>
    public static IReadOnlyList<PastedBlock> FromHtml(string html)
    {
        ArgumentNullException.ThrowIfNull(html);

        // A CF_HTML clipboard payload wraps the fragment in offset comments.
        var start = html.IndexOf("<!--StartFragment-->", StringComparison.OrdinalIgnoreCase);
        var end = html.IndexOf("<!--EndFragment-->", StringComparison.OrdinalIgnoreCase);
        if (start >= 0 && end > start)
        {
            html = html[(start + "<!--StartFragment-->".Length)..end];
        }
        else
        {
            // or a descriptive preamble ("Version:0.9..." etc.) before the markup.
            var markup = html.IndexOf('<', StringComparison.Ordinal);
            // The preamble is dropped only when the text starts with "Version:" and has markup
            // after it.
            if (markup > 0 && html.StartsWith("Version:", StringComparison.Ordinal))
            {
                html = html[markup..];
            }
        }

        var reader = new HtmlReader();
        reader.Read(html);
        return reader.Blocks;
    }

    /// <summary>Whether text opens with a bullet or numbered-list marker, and its remainder.</summary>
    public static (PastedKind Kind, string Content) ListMarker(string line)
    {
        ArgumentNullException.ThrowIfNull(line);
        var trimmed = line.TrimStart();

        // Each marker needs its trailing space, so "-5" or "*bold*" stay paragraphs.
        foreach (var bullet in new[] { "- ", "* ", "• ", "– " })
        {
            if (trimmed.StartsWith(bullet, StringComparison.Ordinal))
            {
                return (PastedKind.Bullet, trimmed[bullet.Length..]);
            }
        }

        var numbered = NumberMarker().Match(trimmed);
        // A list point keeps only the text after its marker, while a paragraph keeps the line
        // untouched.
        return numbered.Success
            ? (PastedKind.Numbered, trimmed[numbered.Length..])
            : (PastedKind.Paragraph, line);
    }

    /// <summary>
    /// This needs one to three digits, then "." or ")", then a space. "12. x" matches; "2024. x"
    /// and "1.x" do not.
    /// </summary>
    [GeneratedRegex(@"^\d{1,3}[.)] ", RegexOptions.CultureInvariant)]
    private static partial Regex NumberMarker();

    private static readonly HashSet<string> BlockTags = new(StringComparer.OrdinalIgnoreCase)
    {
        "p", "div", "h1", "h2", "h3", "h4", "h5", "h6",
        "li", "ul", "ol", "blockquote", "pre", "tr", "table",
        "section", "article", "header", "footer",
    };

    private sealed class HtmlReader
    {
        // Active formatting. Unknown elements push a copy of it, so any text they contain
        // inherits even what they do not render themselves.
        private readonly Stack<(string Name, RunFormat Format)> open = new();

        private readonly Stack<PastedKind> lists = new();

        public List<PastedBlock> Blocks { get; } = [];

        private readonly List<RichRun> current = [];
        private PastedKind kind;
        private int skip;

        private RunFormat Format => open.Count > 0 ? open.Peek().Format : RunFormat.Plain;

        public void Read(string html)
        {
            var position = 0;
            foreach (Match tag in Tag().Matches(html))
            {
                Text(html[position..tag.Index]);
                position = tag.Index + tag.Length;

                // Only element tags capture a name. Comments, doctypes and processing instructions
                // are matched just so their text is not emitted.
                if (!tag.Groups[2].Success)
                {
                    continue; // a comment, doctype, or processing instruction
                }

                var name = tag.Groups[2].Value.ToLowerInvariant();
                var closing = tag.Groups[1].Value == "/";
                var selfClosing = tag.Groups[3].Value.TrimEnd().EndsWith('/');

                if (name is "style" or "script" or "head" or "title")
                {
                    // This is a depth counter, so every nested skipped element has to close. A
                    // stray closer never takes it below zero, and a self-closing tag leaves it
                    // unchanged.
                    skip = Math.Max(0, skip + (closing ? -1 : selfClosing ? 0 : 1));
                    continue;
                }

                if (closing)
                {
                    Close(name);
                }
                else
                {
                    Open(name, tag.Groups[3].Value, selfClosing);
                }
            }

            Text(html[position..]);
            Flush();
        }

        private void Open(string name, string attributes, bool selfClosing)
        {
            // A line break is a newline run in the current formatting. It pushes nothing, so no
            // closer is expected.
            if (name == "br")
            {
                current.Add(new RichRun("\n", Format));
                return;
            }

            if (name is "ul" or "ol")
            {
                // Pending text is flushed so it does not run into the first item.
                Flush();
                lists.Push(name == "ol" ? PastedKind.Numbered : PastedKind.Bullet);
                return;
            }

            if (BlockTags.Contains(name))
            {
                Flush();
                // An li outside any ul or ol becomes a bullet.
                kind = name == "li" && lists.Count > 0
                    ? lists.Peek()
                    : name == "li" ? PastedKind.Bullet : PastedKind.Paragraph;
            }

            if (selfClosing)
            {
                return;
            }

            var format = Format;
            var attrs = Attributes(attributes);

            switch (name)
            {
                case "strong" or "b":
                    format = format with { Bold = true };
                    break;
                case "em" or "i" or "cite" or "var":
                    format = format with { Italic = true };
                    break;
                case "u" or "ins":
                    format = format with { Underline = true };
                    break;
                case "s" or "strike" or "del":
                    format = format with { Strike = true };
                    break;
                case "a":
                    // Empty and javascript: targets are dropped. The text still appears, just
                    // without a link.
                    if (attrs.TryGetValue("href", out var target) && target.Length > 0
                        && !target.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase))
                    {
                        format = format with { Link = target };
                    }
                    break;
                case "h1" or "h2" or "h3" or "h4" or "h5" or "h6":
                    format = format with { Bold = true };
                    break;
            }

            // Inline style is applied after the tag's own formatting, so `<b
            // style="font-weight:normal">` ends up not bold.
            if (attrs.TryGetValue("style", out var style))
            {
                format = Css(style, format);
            }

            // Every element reaching here is pushed, unknown ones included, so their closers have
            // something to match.
            open.Push((name, format));
        }

        private void Close(string name)
        {
            if (name is "ul" or "ol")
            {
                Flush();
                if (lists.Count > 0)
                {
                    lists.Pop();
                }
                return;
            }

            // A closer with no matching open element is ignored. One that matches also pops
            // everything opened after it, so unclosed inner formatting ends with its parent.
            if (open.Any(o => o.Name == name))
            {
                while (open.Count > 0 && open.Pop().Name != name)
                {
                    // discard out-of-order closers
                }
            }

            if (BlockTags.Contains(name))
            {
                Flush();
            }
        }

        private void Text(string raw)
        {
            if (skip > 0 || raw.Length == 0)
            {
                return;
            }

            // Non-breaking spaces become plain spaces first, so they collapse with the rest.
            var decoded = WebUtility.HtmlDecode(raw)
                .Replace('\u00A0', ' ');

            // Collapse whitespace the way the browser rendered it.
            var text = new StringBuilder();
            foreach (var c in decoded)
            {
                if (char.IsWhiteSpace(c))
                {
                    // Any run of whitespace becomes one space, but only within this piece of text.
                    // Trim tidies just the block ends.
                    if (text.Length == 0 || text[^1] != ' ')
                    {
                        text.Append(' ');
                    }
                }
                else
                {
                    text.Append(c);
                }
            }

            current.Add(new RichRun(text.ToString(), Format));
        }

        private void Flush()
        {
            var collected = new RichText(current);
            current.Clear();
            var content = Trim(collected);
            // Blocks left empty after trimming are dropped, so empty wrappers add nothing.
            if (content.Length > 0)
            {
                Blocks.Add(new PastedBlock(content, kind));
            }

            // After each block the kind falls back to the innermost open list. Loose text between
            // list items still becomes a point of that list.
            kind = lists.Count > 0 ? lists.Peek() : PastedKind.Paragraph;
        }

        private static RichText Trim(RichText content)
        {
            var text = content.Text;
            var start = 0;
            // Spaces and newlines are stripped from the two ends of a block only. A leading or
            // trailing <br> vanishes, while inner ones stay as line breaks.
            while (start < text.Length && text[start] is '\n' or ' ')
            {
                start++;
            }

            var end = text.Length;
            while (end > start && text[end - 1] is '\n' or ' ')
            {
                end--;
            }

            return content.Slice(start, end);
        }

        private static Dictionary<string, string> Attributes(string attributes)
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (Match attribute in HtmlAttribute().Matches(attributes))
            {
                var value = attribute.Groups[2].Success ? attribute.Groups[2].Value
                    : attribute.Groups[3].Success ? attribute.Groups[3].Value
                    : attribute.Groups[4].Value;
                values[attribute.Groups[1].Value] = WebUtility.HtmlDecode(value);
            }

            return values;
        }

        private static RunFormat Css(string style, RunFormat format)
        {
            foreach (var (property, value) in TextFormat.ParseCss(style))
            {
                switch (property)
                {
                    case "font-weight":
                        // NumberStyles.None accepts bare digits only. 600 or more is bold, so
                        // "normal", "400" or "500" clear bold.
                        format = format with { Bold = value is "bold" or "bolder"
                            || int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var weight)
                                && weight >= 600 };
                        break;
                    case "font-style":
                        format = format with { Italic = value is "italic" or "oblique" };
                        break;
                    // One value sets both flags. "underline" clears an inherited strike, and
                    // "none" clears both.
                    case "text-decoration" or "text-decoration-line":
                        format = format with
                        {
                            Underline = value.Contains("underline", StringComparison.Ordinal),
                            Strike = value.Contains("line-through", StringComparison.Ordinal),
                        };
                        break;
                    // Only #rgb or #rrggbb are kept, lower-cased. Named colours and rgb() leave
                    // the inherited colour.
                    case "color" when value.StartsWith('#') && value.Length is 4 or 7:
                        format = format with { Color = value.ToLowerInvariant() };
                        break;
                }
            }

            return format;
        }
    }

    /// <summary>
    /// Group 1 is a closer's slash, group 2 the element name, and group 3 the rest up to the first
    /// '&gt;'.
    /// </summary>
    [GeneratedRegex(@"<(/?)([a-zA-Z][a-zA-Z0-9]*)([^>]*)>|<!--.*?-->|<![^>]*>|<\?[^>]*>",
        RegexOptions.Singleline | RegexOptions.CultureInvariant)]
    private static partial Regex Tag();

    /// <summary>
    /// Values may be double-quoted, single-quoted or bare. An attribute without a value is not
    /// captured.
    /// </summary>
    [GeneratedRegex(@"([a-zA-Z-]+)\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s>]+))",
        RegexOptions.CultureInvariant)]
    private static partial Regex HtmlAttribute();
}
