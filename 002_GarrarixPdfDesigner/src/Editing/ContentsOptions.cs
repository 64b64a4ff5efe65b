/*
 * Models the options of a toc or list-of element and turns them into markup and back. From reads a
 * parsed element, Attributes lists each option in a fixed order with null for default values, and
 * Markup writes only the non-null ones as a self-closing tag. The records at the end hold text
 * offsets of CSS rules and declarations, and the layout to use when editing them.
 */
using System.Globalization;

using Garrarix.Pdf.Templates.Syntax;

namespace Garrarix.Pdf.Designer.Editing;

/// <summary>
/// The contents/lists of option set on a contents element's open tag.
/// Markup remains the source of truth; this model is the human editor view.
/// </summary>
public sealed record ContentsOptions(
    ContentsKind Kind,
    int Depth = ContentsOptions.DefaultDepth,
    string? Title = null,
    bool Leader = true,
    bool Links = true,
    bool ChapterOnly = false)
{
    public const int DefaultDepth = 3;
    public string ElementName => Kind == ContentsKind.TableOfContents ? "toc" : "list-of";
    public string Noun => Kind switch
    {
        ContentsKind.TableOfContents => "table of contents",
        ContentsKind.Figures => "list of figures",
        ContentsKind.Tables => "list of tables",
        ContentsKind.Equations => "list of equations",
        _ => "list of listings",
    };

    /// Non-default attributes, canonical order; null = omitted.
    public IReadOnlyList<KeyValuePair<string, string?>> Attributes()
    {
        var list = new List<KeyValuePair<string, string?>>();
        if (Kind == ContentsKind.TableOfContents)
        {
            // Depth is kept within 1 to 6, so 9 is written as "6"; 3 equals DefaultDepth and is
            // left out.
            var depth = Math.Clamp(Depth, 1, 6);
            list.Add(new("depth", depth == DefaultDepth ? null : depth.ToString(CultureInfo.InvariantCulture)));
        }
        else
        {
            list.Add(new("kind", KindValue(Kind)));
        }
        list.Add(new("title", Title));
        list.Add(new("leader", Leader ? null : "none"));
        list.Add(new("links", Links ? null : "false"));
        if (Kind == ContentsKind.TableOfContents)
        {
            // Scope exists only for toc; list-of never writes it.
            list.Add(new("scope", ChapterOnly ? "chapter" : null));
        }
        return list;
    }

    public string Markup()
    {
        var open = "<" + ElementName;
        foreach (var (key, value) in Attributes())
        {
            if (value is not null)
            {
                // SecurityElement.Escape replaces XML special characters, so a title with quotes
                // or angle brackets still gives a valid attribute.
                open += " " + key + "=\"" + System.Security.SecurityElement.Escape(value) + "\"";
            }
        }
        return open + "/>";
    }

    public static ContentsOptions? From(AxtElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        // An element with a namespace prefix is not one of these elements, even if its local name
        // matches.
        if (!string.IsNullOrEmpty(element.Prefix))
        {
            return null;
        }
        // Only the exact value "none" turns the leader off, and only "false" turns links off. Any
        // other value keeps the default.
        var leader = element.GetAttribute("leader") != "none";
        var links = element.GetAttribute("links") != "false";
        var title = element.GetAttribute("title");
        if (element.LocalName == "toc")
        {
            // NumberStyles.None rejects signs and spaces, so "-2" or " 4" falls back to 3, while
            // "10" becomes 6.
            var depth = int.TryParse(element.GetAttribute("depth"), System.Globalization.NumberStyles.None,
                CultureInfo.InvariantCulture, out var parsed) ? Math.Clamp(parsed, 1, 6) : DefaultDepth;
            return new(
                ContentsKind.TableOfContents,
                depth,
                title,
                leader,
                links,
                element.GetAttribute("scope") == "chapter");
        }
        if (element.LocalName == "list-of")
        {
            // Singular and plural names are both accepted. An unknown kind reads as Figures, which
            // KindValue then writes as "figures".
            var kind = element.GetAttribute("kind") switch
            {
                "tables" or "table" => ContentsKind.Tables,
                "equations" or "equation" => ContentsKind.Equations,
                "listings" or "listing" => ContentsKind.Listings,
                _ => ContentsKind.Figures,
            };
            // Depth and scope on a list-of are ignored.
            return new(kind, DefaultDepth, title, leader, links);
        }
        return null;
    }

    static string KindValue(ContentsKind kind) => kind switch
    {
        ContentsKind.Tables => "tables",
        ContentsKind.Equations => "equations",
        ContentsKind.Listings => "listings",
        _ => "figures",
    };
}

/// <summary>
/// One declaration: spans are offsets into the file's text, ValueEnd before the ';'.
/// </summary>
public sealed record CssDeclaration(string Name, string Value, int Start, int End, int ValueStart, int ValueEnd);

/// <summary>
/// One rule: Open/Close offsets of its braces, text spans for declarations.
/// </summary>
public sealed record CssRule(
    IReadOnlyList<string> Selectors,
    int Start,
    int SelectorEnd,
    int Open,
    int Close,
    IReadOnlyList<CssDeclaration> Declarations)
{
    public string SelectorText => string.Join(", ", Selectors);
    /// <summary>
    /// When a name is declared more than once in a rule, the last declaration wins.
    /// </summary>
    public string? ValueOf(string name) =>
        Declarations.LastOrDefault(d => d.Name == name)?.Value;
}

/// <summary>
/// Layout style learned from the document, so edits read as hand-written.
/// </summary>
public sealed record CssLayout(string Newline, string Indent, string ClosingIndent);
