using Garrarix.Pdf.Templates;
using Garrarix.Pdf.Templates.Syntax;

namespace Garrarix.Pdf.Designer.Editing;

/// <summary>
/// The Toolbox: every element of the template vocabulary, taken from live metadata. <c>TemplateElementRegistry</c> gives the
/// names, attributes, requiredness, enum values and descriptions, and the generated schema gives the content model. The common
/// elements get a group, a readable name and a small sample markup; the rest get a derived default.
/// </summary>
public static class ElementCatalog
{
    /// <summary>
    /// AcceptsBlocks reads this set, and CanContain uses it for custom children. It includes
    /// structural names that the Toolbox hides, such as flow, page and for.
    /// </summary>
    private static readonly HashSet<string> BlockContainers = new(StringComparer.Ordinal)
    {
        "flow", "page", "box", "cell", "item", "keep-together",
        "columns", "span-columns", "float", "rotate", "header", "footer",
        "place", "for", "if", "else", "else-if", "case", "default",
        "define", "slot", "story", "background", "foreground", "merge",
        "row", "master",
    };

    /// <summary>The common ones, with a name that reads as English and a small sample that actually renders.</summary>
    private static readonly Dictionary<string, (ToolboxGroup Group, string Name, string Markup)> Known = new(StringComparer.Ordinal)
    {
        ["text"] = (ToolboxGroup.Text, "Paragraph", "<text>New paragraph</text>"),
        ["h1"] = (ToolboxGroup.Text, "Heading 1", "<h1>Heading</h1>"),
        ["h2"] = (ToolboxGroup.Text, "Heading 2", "<h2>Heading</h2>"),
        ["h3"] = (ToolboxGroup.Text, "Heading 3", "<h3>Heading</h3>"),
        ["h4"] = (ToolboxGroup.Text, "Heading 4", "<h4>Heading</h4>"),
        ["h5"] = (ToolboxGroup.Text, "Heading 5", "<h5>Heading</h5>"),
        ["h6"] = (ToolboxGroup.Text, "Heading 6", "<h6>Heading</h6>"),
        ["list"] = (ToolboxGroup.Text, "List", "<list>\n  <item>First item</item>\n  <item>Second item</item>\n</list>"),
        ["drop-cap"] = (ToolboxGroup.Text, "Drop cap", "<drop-cap>Once upon a time, a paragraph started with a large letter.</drop-cap>"),
        ["caption"] = (ToolboxGroup.Text, "Caption", "<caption kind=\"figure\">Caption</caption>"),
        ["toc"] = (ToolboxGroup.Text, "Table of contents", "<toc/>"),
        ["list-of"] = (ToolboxGroup.Text, "List of figures", "<list-of kind=\"figures\"/>"),
        ["index"] = (ToolboxGroup.Text, "Index", "<index/>"),
        ["box"] = (ToolboxGroup.Layout, "Box", "<box padding=\"4mm\" stroke=\"#c4ccd6\" radius=\"2mm\">\n  <text>Text in a box</text>\n</box>"),
        ["row"] = (ToolboxGroup.Layout, "Side by side", "<row tracks=\"1fr 1fr\" gap=\"6mm\">\n  <text>Left</text>\n  <text>Right</text>\n</row>"),
        ["columns"] = (ToolboxGroup.Layout, "Columns", "<columns count=\"2\">\n  <text>Text that runs down two columns.</text>\n</columns>"),
        ["span-columns"] = (ToolboxGroup.Layout, "Across columns", "<span-columns>\n  <text>Across all columns</text>\n</span-columns>"),
        ["keep-together"] = (ToolboxGroup.Layout, "Keep together", "<keep-together>\n  <text>Content that stays on one page</text>\n</keep-together>"),
        ["float"] = (ToolboxGroup.Layout, "Float", "<float side=\"right\" width=\"50mm\">\n  <text>Floating content</text>\n</float>"),
        ["rotate"] = (ToolboxGroup.Layout, "Rotated content", "<rotate degrees=\"90\">\n  <text>Turned text</text>\n</rotate>"),
        ["space"] = (ToolboxGroup.Layout, "Space", "<space height=\"5mm\"/>"),
        ["page-break"] = (ToolboxGroup.Layout, "Page break", "<page-break/>"),
        ["blank-page"] = (ToolboxGroup.Layout, "Blank page", "<blank-page/>"),
        ["place"] = (ToolboxGroup.Layout, "Placed content", "<place x=\"20mm\" y=\"20mm\" width=\"60mm\">\n  <text>Placed text</text>\n</place>"),
        ["table"] = (ToolboxGroup.Tables, "Table", "<table columns=\"1fr 1fr\" padding=\"3pt 5pt\" line-color=\"#c4ccd6\" line-width=\"0.5\">\n  <head>\n    <cell bold=\"true\">Column 1</cell>\n    <cell bold=\"true\">Column 2</cell>\n  </head>\n  <row>\n    <cell>Cell</cell>\n    <cell>Cell</cell>\n  </row>\n</table>"),
        ["grid"] = (ToolboxGroup.Tables, "Grid", "<grid columns=\"auto 1fr\" column-gap=\"4mm\">\n  <cell>Label</cell>\n  <cell>Value</cell>\n</grid>"),
        // An image the toolbox can hand you: an inline PNG placeholder as a data: URL, no file needed.
        ["image"] = (ToolboxGroup.Images, "Image", "<image src=\"data:image/png;base64,iVBORw0KGgoAAAANSUhEUgAAADAAAAAgCAIAAADbtmxLAAAAiklEQVR42u3OsQ2AIBCFYfYfwQkcwMLaCZyCxsoNJCExkSAcx8mdyUv+V7zuc9O8msqF+eM0EkAAAQQQQAC1tGy7FVCgxPRBN0UflFA0QVmKDqhAGQ2qUsaBiJQHKB5dSgYkyGJQXkGdLDalAmKwOikkEJElQmkAFViClGZQwhKnMEFfB9BfQaa6AHwRMcYlwDlgAAAAAElFTkSuQmCC\" width=\"40mm\" alt=\"Placeholder image\"/>"),
        ["svg"] = (ToolboxGroup.Images, "SVG drawing", "<svg src=\"data:image/svg+xml;base64,PHN2ZyB4bWxucz0iaHR0cDovL3d3dy53My5vcmcvMjAwMC9zdmciIHZpZXdCb3g9IjAgMCA0OCAzMiI+PHJlY3Qgd2lkdGg9IjQ4IiBoZWlnaHQ9IjMyIiBmaWxsPSIjZGRlM2VhIi8+PHBhdGggZD0iTTQgMjggTDE4IDEyIEwyOCAyMiBMMzQgMTYgTDQ0IDI4IFoiIGZpbGw9IiM5YWE4YjgiLz48Y2lyY2xlIGN4PSIzNiIgY3k9IjkiIHI9IjQiIGZpbGw9IiNjNGNjZDYiLz48L3N2Zz4=\" width=\"40mm\" alt=\"Placeholder drawing\"/>"),
        ["shape"] = (ToolboxGroup.Layout, "Shape with text", "<shape kind=\"ellipse\" width=\"50mm\" height=\"30mm\" stroke=\"#1f3a5f\">Text in a shape</shape>"),
        ["qr-code"] = (ToolboxGroup.Barcodes, "QR code", "<qr-code data=\"https://example.com\" size=\"25mm\"/>"),
        ["barcode"] = (ToolboxGroup.Barcodes, "Barcode", "<barcode value=\"12345678\" height=\"12mm\"/>"),
        ["footnote"] = (ToolboxGroup.Text, "Footnote", "<footnote>Note</footnote>"),
        ["watermark"] = (ToolboxGroup.Layout, "Watermark", "<watermark text=\"DRAFT\"/>"),
        ["switch"] = (ToolboxGroup.Data, "Switch", "<switch value=\"value\">\n  <case when=\"1\"/>\n  <default/>\n</switch>"),
        ["include"] = (ToolboxGroup.Data, "Include", "<include src=\"./part.axt\"/>"),
        ["text-field"] = (ToolboxGroup.Forms, "Text field", "<text-field name=\"text1\" width=\"60mm\"/>"),
        ["check-box"] = (ToolboxGroup.Forms, "Check box", "<check-box name=\"check1\"/>"),
        ["combo-box"] = (ToolboxGroup.Forms, "Drop-down list", "<combo-box name=\"choice1\" options=\"Option 1|Option 2|Option 3\" width=\"60mm\"/>"),
        ["list-box"] = (ToolboxGroup.Forms, "List box", "<list-box name=\"list1\" options=\"Option 1|Option 2|Option 3\" width=\"60mm\"/>"),
        ["radio-buttons"] = (ToolboxGroup.Forms, "Option buttons", "<radio-buttons name=\"option1\" options=\"Yes|No\"/>"),
        ["push-button"] = (ToolboxGroup.Forms, "Button", "<push-button name=\"button1\" caption=\"Reset\" reset=\"true\"/>"),
        ["signature-field"] = (ToolboxGroup.Forms, "Signature field", "<signature-field name=\"signature1\" width=\"70mm\"/>"),
        ["address-window"] = (ToolboxGroup.Letters, "Address window", "<address-window sender=\"Sender Ltd · 1 Example Street · 12345 Sample Town\" recipient=\"Jane Doe&#10;2 Sample Road&#10;54321 Example City\"/>")
    };

    /// <summary>
    /// These override the registry description, but only for names that are in Known. Derived
    /// entries always use the registry's first sentence.
    /// </summary>
    private static readonly Dictionary<string, string> Descriptions = new(StringComparer.Ordinal)
    {
        ["caption"] = "A numbered caption under a picture or a table.",
        ["row"] = "Blocks side by side, in columns of set widths.",
    };

    /// <summary>The content model: element → allowed children, read from the schema generated for the default registry.</summary>
    private static readonly Lazy<Dictionary<string, List<string>>> ContentModel = new(
        () => ReadContentModel(TemplateSchema.GenerateXsd(TemplateElementRegistry.CreateDefault())));

    /// <summary>The inline vocabulary: the elements that may stand inside a <c>text</c>.</summary>
    private static readonly Lazy<HashSet<string>> InlineNames = new(
        () => new HashSet<string>(AllowedChildren("text"), StringComparer.Ordinal));

    /// <summary>
    /// DefinitionOf resolves against this when no registry is given.
    /// </summary>
    private static readonly Lazy<TemplateElementRegistry> DefaultRegistry = new(TemplateElementRegistry.CreateDefault);

    /// <summary>
    /// Extracts element → allowed-children from a generated <c>template.xsd</c>. Anchored on the generator's two-space
    /// indentation: only top-level <c>xs:element name=</c> declarations count, and only the refs between this element and
    /// the next top-level one.
    /// </summary>
    internal static Dictionary<string, List<string>> ReadContentModel(string xsd)
    {
        // ReadContentModel is internal, so a caller can hand it any schema text. A null text is
        // rejected here rather than failing later inside Replace.
        ArgumentNullException.ThrowIfNull(xsd);
        var model = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        // Windows line endings are folded to "\n" first. Otherwise the "\n  " anchor below would
        // never match CRLF text, and the model would come out empty.
        var text = xsd.Replace("\r\n", "\n", StringComparison.Ordinal);
        // Exactly two spaces of indentation mark a top-level declaration. A nested "\n
        // <xs:element name=" has "  <" where this pattern expects "<", so it is skipped.
        const string preamble = "\n  <xs:element name=\"";
        var start = text.IndexOf(preamble, StringComparison.Ordinal);
        while (start >= 0)
        {
            var nameStart = start + preamble.Length;
            // A name with no closing quote means the text is cut off. The loop stops and keeps
            // what it has read so far.
            var nameEnd = text.IndexOf('"', nameStart);
            if (nameEnd < 0) break;
            var name = text[nameStart..nameEnd];
            // The search starts at nameEnd so the current declaration is not found again. The next
            // declaration's start is also where this one's ref scan ends.
            var nextStart = text.IndexOf(preamble, nameEnd, StringComparison.Ordinal);
            // The last top-level declaration runs to the end of the text.
            var end = nextStart < 0 ? text.Length : nextStart;
            var refs = new List<string>();
            var ref_ = text.IndexOf("<xs:element ref=\"", nameEnd, StringComparison.Ordinal);
            // Refs are counted only up to the next top-level declaration, so a later element's
            // children never leak into this one.
            while (ref_ >= 0 && ref_ < end)
            {
                var refStart = ref_ + "<xs:element ref=\"".Length;
                var refEnd = text.IndexOf('"', refStart);
                // This skips an empty ref="" and a ref with no closing quote, where refEnd is -1.
                if (refEnd > refStart)
                {
                    var child = text[refStart..refEnd];
                    // Duplicates are dropped and the first occurrence keeps its place. For
                    // example, box with refs text, space, text becomes box → [text, space].
                    if (!refs.Contains(child)) refs.Add(child);
                }
                // The search moves past the current match. Searching from ref_ again would find
                // the same ref forever.
                ref_ = text.IndexOf("<xs:element ref=\"", ref_ + "<xs:element ref=\"".Length, StringComparison.Ordinal);
            }
            // A name may have several declarations: merge, keep first occurrence.
            if (model.TryGetValue(name, out var known)) known.AddRange(refs.Where(c => !known.Contains(c)));
            else model[name] = refs;
            // When there is no next declaration, nextStart is -1 and the loop ends.
            start = nextStart;
        }
        return model;
    }

    /// <summary>
    /// The containers a selected run of siblings can be wrapped in, with the opening tag to wrap them with.
    /// </summary>
    public static IReadOnlyList<WrapContainer> Wrappers { get; } =
    [
        new("box", "Box", "<box>"),
        new("keep-together", "Keep together", "<keep-together>"),
        new("columns", "Columns", "<columns count=\"2\">"),
        new("span-columns", "Across columns", "<span-columns>"),
        new("float", "Float", "<float side=\"right\" width=\"50mm\">"),
        new("rotate", "Rotated content", "<rotate degrees=\"90\">"),
    ];

    /// <summary>The toolbox under the default registry — one shared instance. Custom templates build their own via <see cref="Build"/>.</summary>
    private static readonly Lazy<IReadOnlyList<CatalogElement>> Default = new(() => Build(TemplateElementRegistry.CreateDefault()));

    public static IReadOnlyList<CatalogElement> Elements => Default.Value;

    public static bool IsWrapper(string name) => Wrappers.Any(w => w.Name == name);

    /// <summary>A block-level element: one the Toolbox offers, or one of the constructs it leaves out (<c>for</c>, <c>include</c>).</summary>
    public static bool IsBlock(string name) => name is "for" or "include"
                                               || Elements.Any(e => e.Name == name);

    /// <summary>An element the reader treats as inline flow: embeddable but not wrappable.</summary>
    public static bool IsInline(string name) => InlineNames.Value.Contains(name);

    /// <summary>An element accepted only inside inline flow (<c>footnote</c>).</summary>
    public static bool IsInlineOnly(string name) => name == "footnote";

    /// <summary>True for an element whose content is inline flow: own text, then inline elements in any order.</summary>
    public static bool TakesInlineText(string name) => name is "text" or "cell" or "item" or "link" or "span" or "strong" or "em"
        or "h1" or "h2" or "h3" or "h4" or "h5" or "h6" or "caption"
        or "heading" or "drop-cap";

    /// <summary>True if the element contains child ELEMENTS (vs inline flow text).</summary>
    public static bool AcceptsBlocks(string name) => BlockContainers.Contains(name);

    /// <summary>
    /// Whether <paramref name="parent"/> may contain <paramref name="child"/>, by the content model. An unknown parent
    /// allows anything; a custom child is allowed wherever blocks are.
    /// </summary>
    public static bool CanContain(string parent, string child, bool childIsCustom = false)
    {
        ArgumentNullException.ThrowIfNull(parent);
        ArgumentNullException.ThrowIfNull(child);
        // A parent the schema does not declare puts no limit on its children.
        if (!ContentModel.Value.TryGetValue(parent, out var allowed)) return true;
        // A built-in child must be listed for this parent by the schema.
        if (!childIsCustom) return allowed.Contains(child);
        // Custom elements are not in the generated schema. They are judged by whether the parent
        // holds blocks at all.
        return AcceptsBlocks(parent);
    }

    /// <summary>The names that may be directly inside <paramref name="parent"/>, in document order. Empty for unknown parents.</summary>
    public static IReadOnlyList<string> AllowedChildren(string parent)
    {
        // A copy is returned so callers cannot change the cached model.
        if (!ContentModel.Value.TryGetValue(parent, out var allowed)) return [];
        return [.. allowed];
    }

    /// <summary>
    /// The Toolbox from a registry: every element except the <see cref="Hidden"/> ones (custom elements are always offered).
    /// The same method serves the default registry and extended ones.
    /// </summary>
    public static IReadOnlyList<CatalogElement> Build(TemplateElementRegistry registry)
    {
        ArgumentNullException.ThrowIfNull(registry);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var result = new List<CatalogElement>();
        foreach (var d in registry.Elements)
        {
            var name = d.Name;
            // Only the first declaration of a name becomes a Toolbox entry. Later same-named
            // shapes are told apart only by DefinitionOf.
            if (!seen.Add(name)) continue;
            // A custom element is offered even if its name matches a hidden built-in one.
            if (!d.IsCustom && Hidden.Contains(name)) continue;
            var description = FirstSentence(d.Description);
            // A custom element that shares a name with a Known one gets the derived entry, not the
            // hand-written sample.
            if (!d.IsCustom && Known.TryGetValue(name, out var known))
                result.Add(new CatalogElement(name, known.Name, known.Group,
                    Descriptions.GetValueOrDefault(name, description), known.Markup));
            else
                result.Add(new CatalogElement(name, TitleOf(name), GroupOf(name), description, DefaultMarkup(d)));
        }
        // OrderBy is stable. Entries sort by the enum order of ToolboxGroup, and within a group
        // they keep registry order.
        return [.. result.OrderBy(e => e.Group)];
    }

    /// <summary>The definition of an existing element node, resolved against the registry it was loaded under (default when none). Same-named declarations of different shapes are told apart by where the element stands.</summary>
    public static TemplateElementDefinition? DefinitionOf(AxtElement element, TemplateElementRegistry? registry = null)
    {
        ArgumentNullException.ThrowIfNull(element);
        var candidates = (registry ?? DefaultRegistry.Value).Elements
            .Where(d => d.Name == element.LocalName).ToList();
        // No match gives null and a single match gives itself. The rules below apply only when a
        // name has several declarations.
        if (candidates.Count <= 1) return candidates.FirstOrDefault();
        // The parent is null for an element whose parent is not an AxtElement, so the switch below
        // uses ?. on it.
        var parent = element.Parent as AxtElement;
        var ancestors = Ancestors(element);
        return element.LocalName switch
        {
            // A row inside a table is the table row; elsewhere the other shape.
            "row" => ancestors.Contains("table") ? candidates[0]
                : ancestors.Contains("grid") ? candidates[^1]
                : candidates[^1],
            // A cell inside a table is the table cell; elsewhere the other shape.
            "cell" => ancestors.Contains("table") ? candidates[0] : candidates[^1],
            // Link forms: with rel or directly in the document — the first form; otherwise the last.
            "link" => (element.GetAttribute("rel") is not null || parent?.LocalName == "document")
                ? candidates[0] : candidates[^1],
            // Under numbering — the first declaration; elsewhere the last.
            "caption" or "appendix" => parent?.LocalName == "numbering" ? candidates[0] : candidates[^1],
            _ => candidates[^1],
        };
    }

    /// <summary>
    /// This yields names from the nearest parent outward. It stops at the first parent that is not
    /// an AxtElement.
    /// </summary>
    private static IEnumerable<string> Ancestors(AxtElement element)
    {
        for (var parent = element.Parent as AxtElement; parent is not null; parent = parent.Parent as AxtElement)
            yield return parent.LocalName;
    }

    /// <summary>
    /// Elements the Toolbox does not offer on their own: document structure, styling, inline markup, control flow and
    /// helpers that only make sense inside other elements.
    /// </summary>
    private static readonly HashSet<string> Hidden = new(StringComparer.Ordinal)
    {
        "document", "fragment", "styles", "style", "link", "numbering", "level", "appendix", "base",
        "class", "master", "header", "footer", "region", "background", "foreground",
        "flow", "merge", "page", "span", "strong", "em", "br", "mark", "index-term", "head", "foot", "running",
        "carried-forward", "brought-forward", "cell", "item", "boxes", "frame", "story",
        "for", "if", "else-if", "else", "case", "default", "slot", "define",
        "heading", "connect", "meta", "field", "spread", "fold-panel", "step-picture", "notice-symbol",
        "chart", "chart-theme", "qr-bill", "radio-button",
        "ai", "di", "gender-switch", "when", "otherwise", "inline", "layer",
        "label-sheet", "attachment", "attachment-link",
    };

    /// <summary>
    /// The order of checks decides ties. A name holding both "chart" and "table" goes to Charts.
    /// Any name merely containing "qr" lands in Barcodes.
    /// </summary>
    private static ToolboxGroup GroupOf(string name)
    {
        if (name.Contains("chart", StringComparison.OrdinalIgnoreCase)) return ToolboxGroup.Charts;
        if (name.Contains("barcode", StringComparison.OrdinalIgnoreCase) || name.Contains("qr", StringComparison.OrdinalIgnoreCase)) return ToolboxGroup.Barcodes;
        if (name.Contains("image", StringComparison.OrdinalIgnoreCase) || name.Contains("svg", StringComparison.OrdinalIgnoreCase)) return ToolboxGroup.Images;
        if (name.Contains("letter", StringComparison.OrdinalIgnoreCase) || name.Contains("address", StringComparison.OrdinalIgnoreCase)) return ToolboxGroup.Letters;
        if (name.Contains("table", StringComparison.OrdinalIgnoreCase)) return ToolboxGroup.Tables;
        return name switch
        {
            "endnote" or "endnotes" or "markdown" or "side-note" or "tally" or "steps" or "notice" => ToolboxGroup.Text,
            "backdrop" => ToolboxGroup.Layout,
            _ => ToolboxGroup.Custom
        };
    }

    /// <summary>Builds a sample from the definition itself: required attributes with sample values + placeholder text.</summary>
    private static string DefaultMarkup(TemplateElementDefinition definition)
    {
        var sb = new System.Text.StringBuilder("<").Append(definition.Name);
        foreach (var a in definition.Attributes.Where(a => a.Required))
        {
            // The value is chosen in this order: the declared default, then the first allowed enum
            // value, then a sample for the kind.
            var value = a.Default ?? (a.Values is [var first, ..] ? first : null)
                ?? a.Kind switch
                {
                    TemplateAttributeKind.Length => "10mm",
                    TemplateAttributeKind.Number or TemplateAttributeKind.Integer => "1",
                    TemplateAttributeKind.Boolean => "true",
                    TemplateAttributeKind.Color => "#1f3a5f",
                    _ => "value"
                };
            // The value is escaped because it sits inside a double-quoted attribute.
            sb.Append(' ').Append(a.Name).Append("=\"").Append(System.Security.SecurityElement.Escape(value)).Append('"');
        }
        // An element that takes no text gets a self-closing sample.
        if (!definition.AcceptsText) return sb.Append("/>").ToString();
        // The placeholder text is the readable name. For example, side-note with no required
        // attributes gives "<side-note>Side note</side-note>".
        return sb.Append('>').Append(TitleOf(definition.Name)).Append("</").Append(definition.Name).Append('>').ToString();
    }

    private static string TitleOf(string name)
    {
        // Both "-" and ":" become spaces and only the first letter is raised. For example,
        // "index-term" becomes "Index term".
        var spaced = name.Replace('-', ' ').Replace(':', ' ');
        return spaced.Length == 0 ? name : char.ToUpper(spaced[0], System.Globalization.CultureInfo.InvariantCulture) + spaced[1..];
    }

    /// <summary>The first sentence of a description: cut at the first ". ", or at an earlier ": " that lies beyond the first 20 characters.</summary>
    private static string FirstSentence(string description)
    {
        // A null or blank description yields an empty string, never null.
        if (string.IsNullOrWhiteSpace(description)) return string.Empty;
        var dot = description.IndexOf(". ", StringComparison.Ordinal);
        var colon = description.IndexOf(": ", StringComparison.Ordinal);
        // A colon counts only past index 20, so a short lead such as "Note: …" is not taken as the
        // whole sentence. For example, "Places content at fixed coordinates: x, y. More." has its
        // colon at 35 and gives "Places content at fixed coordinates."
        if (colon > 20 && (dot < 0 || colon < dot)) dot = colon;
        // A ". " at index 0 does not count. With no cut point, the whole description is returned
        // as it is, with no period added.
        return dot > 0 ? description[..dot] + "." : description;
    }
}
