using System.Net;
using System.Text;

namespace Garrarix.Pdf.Markdown;

/// <summary>
/// The HTML that Markdown text may hold (CommonMark §4.6 and §6.6): the block-level tag names, the length and name of a
/// tag, and the text a raw HTML block shows.
/// </summary>
internal static class Html
{
    /// <summary>The tag names that start an HTML block of kind 6, lower-cased.</summary>
    public static IReadOnlySet<string> BlockTags { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        "address", "article", "aside", "base", "basefont", "blockquote", "body", "caption", "center", "col",
        "colgroup", "dd", "details", "dialog", "dir", "div", "dl", "dt", "fieldset", "figcaption", "figure", "footer",
        "form", "frame", "frameset", "h1", "h2", "h3", "h4", "h5", "h6", "head", "header", "hr", "html", "iframe",
        "legend", "li", "link", "main", "menu", "menuitem", "nav", "noframes", "ol", "optgroup", "option", "p",
        "param", "search", "section", "summary", "table", "tbody", "td", "tfoot", "th", "thead", "title", "tr",
        "track", "ul",
    };

    /// <summary>The elements whose content is never shown.</summary>
    private static readonly string[] Hidden = ["script", "style", "head", "title", "template"];

    /// <summary>The elements that end a line of the shown text.</summary>
    private static readonly HashSet<string> Breaking = new(StringComparer.Ordinal)
    {
        "br", "p", "div", "li", "tr", "h1", "h2", "h3", "h4", "h5", "h6", "blockquote", "pre", "table", "ul", "ol",
        "dl", "dt", "dd", "section", "article", "header", "footer", "hr",
    };

    /// <summary>
    /// The length of the open tag (<c>&lt;name attribute="value"/&gt;</c>) or closing tag (<c>&lt;/name&gt;</c>) at
    /// <paramref name="start"/>, or 0 when none stands there.
    /// </summary>
    public static int TagLength(string text, int start)
    {
        if (start >= text.Length || text[start] != '<') return 0;
        int at = start + 1;
        bool closing = at < text.Length && text[at] == '/';
        if (closing) at++;
        int name = at;
        if (at >= text.Length || !char.IsAsciiLetter(text[at])) return 0;
        while (at < text.Length && (char.IsAsciiLetterOrDigit(text[at]) || text[at] == '-')) at++;
        if (name == at) return 0;
        if (closing)
        {
            at = SkipSpace(text, at);
            return at < text.Length && text[at] == '>' ? at + 1 - start : 0;
        }

        while (true)
        {
            int spaced = SkipSpace(text, at);
            if (spaced >= text.Length) return 0;
            if (text[spaced] == '>') return spaced + 1 - start;
            if (text[spaced] == '/') return spaced + 1 < text.Length && text[spaced + 1] == '>' ? spaced + 2 - start : 0;
            // An attribute needs whitespace before it, then a name of letters, digits, '_', '.', ':' and '-' that
            // starts with a letter, '_' or ':'.
            if (spaced == at || !(char.IsAsciiLetter(text[spaced]) || text[spaced] is '_' or ':')) return 0;
            at = spaced + 1;
            while (at < text.Length && (char.IsAsciiLetterOrDigit(text[at]) || text[at] is '_' or '.' or ':' or '-')) at++;
            int beforeValue = SkipSpace(text, at);
            if (beforeValue < text.Length && text[beforeValue] == '=')
            {
                at = SkipSpace(text, beforeValue + 1);
                if (at >= text.Length) return 0;
                if (text[at] is '"' or '\'')
                {
                    int close = text.IndexOf(text[at], at + 1);
                    if (close < 0) return 0;
                    at = close + 1;
                }
                else
                {
                    int value = at;
                    while (at < text.Length && !char.IsWhiteSpace(text[at]) && text[at] is not ('"' or '\'' or '=' or '<' or '>' or '`')) at++;
                    if (at == value) return 0;
                }
            }
        }
    }

    /// <summary>The lower-cased name of the tag at <paramref name="start"/>, open or closing, or null when none stands there.</summary>
    public static string? TagName(string text, int start)
    {
        if (start >= text.Length || text[start] != '<') return null;
        int at = start + 1;
        if (at < text.Length && text[at] == '/') at++;
        int name = at;
        while (at < text.Length && (char.IsAsciiLetterOrDigit(text[at]) || text[at] == '-')) at++;
        return at > name && char.IsAsciiLetter(text[name]) ? text[name..at].ToLowerInvariant() : null;
    }

    /// <summary>
    /// The text an HTML block shows: its tags, comments and declarations left out, the content of scripts and styles
    /// dropped and its entities decoded. In a <c>pre</c> or <c>textarea</c> the spaces and line ends stay; elsewhere
    /// they collapse, and a line ends where a block element or <c>br</c> stands. Null when nothing is shown.
    /// </summary>
    public static string? Visible(string html, string tag)
    {
        if (tag is "!--" or "?" or "!" || Array.IndexOf(Hidden, tag) >= 0 && tag is not ("pre" or "textarea")) return null;
        bool preformatted = tag is "pre" or "textarea";
        var text = new StringBuilder();
        for (int at = 0; at < html.Length;)
        {
            if (html[at] == '<')
            {
                if (string.CompareOrdinal(html, at, "<!--", 0, 4) == 0)
                {
                    int end = html.IndexOf("-->", at + 4, StringComparison.Ordinal);
                    at = end < 0 ? html.Length : end + 3;
                    continue;
                }

                if (at + 1 < html.Length && html[at + 1] is '!' or '?')
                {
                    int end = html.IndexOf('>', at + 1);
                    at = end < 0 ? html.Length : end + 1;
                    continue;
                }

                int length = TagLength(html, at);
                if (length > 0)
                {
                    string name = TagName(html, at)!;
                    bool closing = html[at + 1] == '/';
                    at += length;
                    if (!closing && Array.IndexOf(Hidden, name) >= 0)
                    {
                        // The content of a hidden element is skipped up to its closing tag.
                        int end = html.IndexOf("</" + name, at, StringComparison.OrdinalIgnoreCase);
                        at = end < 0 ? html.Length : end;
                    }
                    else if (!preformatted && Breaking.Contains(name))
                    {
                        text.Append('\n');
                    }

                    continue;
                }
            }

            text.Append(html[at]);
            at++;
        }

        string decoded = WebUtility.HtmlDecode(text.ToString());
        if (!preformatted)
        {
            // Runs of spaces collapse within a line, and blank lines are dropped.
            var lines = decoded.Split('\n')
                .Select(line => string.Join(' ', line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)))
                .Where(line => line.Length > 0);
            decoded = string.Join('\n', lines);
        }
        else
        {
            decoded = decoded.Trim('\n');
        }

        return decoded.Trim().Length == 0 ? null : decoded;
    }

    private static int SkipSpace(string text, int at)
    {
        while (at < text.Length && char.IsWhiteSpace(text[at])) at++;
        return at;
    }
}
