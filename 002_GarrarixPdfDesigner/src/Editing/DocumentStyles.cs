/*
 * Turns a template's styling into one list of styles, each split into the settings it sets itself
 * and the settings it inherits. The styling comes from CSS `style` elements or from an XML
 * `styles` block. `Read` gathers the parsed sheets (through `CssSheets`), the block's `base` and
 * `class` entries and the stylesheet links. It then reads the built-ins in `BuiltIns` order and
 * the document's classes after them. Normal text is read first, and its inheritable settings
 * become the starting point of every later built-in and class. `FromXml` and `Merge` turn stored
 * attributes or declarations into `StyleProperty` settings, while `ToXml` and `ToCss` turn edits
 * back into attribute or declaration changes, where `null` means remove.
 */
using Syntax = Garrarix.Pdf.Templates.Syntax;

namespace Garrarix.Pdf.Designer.Editing;

/// <summary>
/// The named looks of a document: its built-in styles and the classes it defines, read
/// from its CSS <c>&lt;style&gt;</c> elements or from its <c>&lt;styles&gt;</c> block.
/// </summary>
/// <remarks>
/// <para>
/// A built-in style's <b>own</b> settings come from the XML block (when it has an entry for
/// it) and then from the CSS rules whose single selector is exactly the style's selector.
/// Rules that name the selector among others only add to what the style inherits.
/// </para>
/// </remarks>
public sealed class DocumentStyles
{
    /// <summary>The target of the processing instruction that describes the document's styles.</summary>
    public const string StylePi = "garrarix-style";

    /// <summary>
    /// The constructor is private, so instances come from `Read`.
    /// </summary>
    private DocumentStyles(StyleForm form, IReadOnlyList<StyleInfo> styles,
        IReadOnlyList<LinkedSheet> linked) => (Form, Styles, LinkedSheets) = (form, styles, linked);

    /// <summary>
    /// How the document's styles are recorded: as CSS <c>&lt;style&gt;</c> elements or as an
    /// XML <c>&lt;styles&gt;</c> block.
    /// </summary>
    public StyleForm Form { get; }
    /// <summary>
    /// The built-in styles, then the classes of the document. Each carries the properties it
    /// sets itself (<see cref="StyleInfo.Own"/>) and those it inherits
    /// (<see cref="StyleInfo.Inherited"/>).
    /// </summary>
    public IReadOnlyList<StyleInfo> Styles { get; }

    /// <summary>The styles the document defines itself (<see cref="StyleInfo.IsCustom"/>).</summary>
    public IEnumerable<StyleInfo> Custom => Styles.Where(static s => s.IsCustom);
    /// <summary>
    /// The sheets the document lists with a <c>&lt;link rel="stylesheet"&gt;</c> element.
    /// </summary>
    public IReadOnlyList<LinkedSheet> LinkedSheets { get; }

    /// <summary>The style named <paramref name="key"/> (a class name, or a built-in key such as <c>@h1</c>).</summary>
    public StyleInfo? Find(string key) => Styles.FirstOrDefault(s => s.Key == key);

    /// <summary>The built-in style with the key <paramref name="key"/>; <c>null</c> when there is none.</summary>
    public static BuiltInStyle? BuiltInOf(string key) =>
        BuiltIns.FirstOrDefault(b => b.Key == key);

    /// <summary>
    /// Why <paramref name="name"/> cannot be a class name, as a message for the user;
    /// <c>null</c> when it can.
    /// </summary>
    public static string? NameProblem(string name)
    {
        // The blank check comes first, so an empty or whitespace name gets this message and not
        // the format message below.
        if (string.IsNullOrWhiteSpace(name))
            return "Type a name for the style.";
        if (!CssSheet.IsName(name))
            return "A style name starts with a letter and has only letters, digits, hyphens and underscores, such as warning or note-small.";
        // The set compares ordinally, so case matters here: "H1" passes this check while "h1" does
        // not.
        if (ReservedClassNames.Contains(name))
            return "\"" + name + "\" is the name of a built-in style. Pick another name.";
        return null;
    }

    /// <summary>Read the styles of <paramref name="document"/>, in either form.</summary>
    public static DocumentStyles Read(Syntax.AxtDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        var root = document.Root;
        // With no root element every list is empty, and only the parsed sheet of each style
        // element is kept for reading.
        var sheets = root is null ? [] : CssSheets(root).Select(static s => s.Css).ToList();
        // Only the first `styles` block counts; any later block is not read.
        var block = root?.Elements("styles").FirstOrDefault();
        // Only `base` and `class` children count as rules of the block; other children are passed
        // over.
        var xmlRules = block is null ? [] : block.Elements().Where(static e =>
            e.LocalName is "base" or "class").ToList();
        // CSS wins whenever the root has any `style` element, and it is also the form when the
        // block has no rules. A document with neither is CSS, and one with both is CSS.
        var form = (root is not null && root.Elements("style").Any()) || xmlRules.Count == 0
            ? StyleForm.Css : StyleForm.Xml;
        // A link counts only when `rel` is exactly "stylesheet" and `href` is present and
        // non-empty.
        var linked = root is null
            ? new List<LinkedSheet>()
            : root.Elements("link")
                .Where(l => l.GetAttribute("rel") == "stylesheet"
                    && l.GetAttribute("href") is { Length: > 0 })
                .Select(l => new LinkedSheet(l.GetAttribute("href")!, TemplateEditor.PositionOf(l)))
                .ToList();

        var styles = new List<StyleInfo>();
        // This starts empty because Normal text itself inherits nothing but its own defaults. It
        // is replaced once `@normal` has been read.
        var normal = new Dictionary<StyleProperty, string>();
        foreach (var builtIn in BuiltIns)
        {
            var style = ReadBuiltIn(builtIn, form, sheets, xmlRules, normal);
            // This works only because `@normal` is the first entry of `BuiltIns`. Every later
            // built-in then inherits Normal's effective settings, minus spacing, indents, fill,
            // border and padding.
            if (builtIn.Key == "@normal")
                normal = Inheritable(style.Effective);
            styles.Add(style);
        }
        // The class model decides which classes there are and in what order they follow the
        // built-ins.
        var model = ClassModel.Read(document);
        foreach (var name in model.Order)
        {
            var definition = model.Classes[name];
            // Each class starts from what Normal text passes on. Any value `InheritedOf` returns
            // for the same property then replaces it.
            var inherited = new Dictionary<StyleProperty, string>(normal);
            foreach (var (property, value) in model.InheritedOf(name))
                inherited[property] = value;

            // When the class has a blank label, its name doubles as the display name.
            styles.Add(new StyleInfo
            {
                Key = name,
                Name = string.IsNullOrWhiteSpace(definition.Label) ? name : definition.Label,
                BasedOn = definition.BasedOn,
                Origin = definition.Origin,
                Own = definition.Own,
                Inherited = inherited,
            });
        }
        return new DocumentStyles(form, styles, linked);
    }

    /// <summary>
    /// The <c>style</c> elements of <paramref name="root"/> in document order, each with its
    /// parsed sheet. The third part is the node that holds the sheet's text, the fourth
    /// whether that text sits in a single node (<c>null</c> and <c>false</c> when it is spread
    /// over several).
    /// </summary>
    internal static IEnumerable<(Syntax.AxtElement Style, CssSheet Css, Syntax.AxtNode? Source, bool Embedded)> CssSheets(Syntax.AxtElement root)
    {
        foreach (var style in root.Elements("style"))
        {
            // Whitespace-only text is dropped unless it is the element's only child. So `<style>
            // </style>` keeps its one node, while several whitespace nodes leave the list empty.
            var nodes = style.Nodes.Where(n => n is not Syntax.AxtText t || !t.IsWhitespace || style.Nodes.Count == 1).ToList();
            // Empty here means either no children at all (the source is `null`) or only several
            // whitespace text nodes. In that case the first node stands as the source.
            if (nodes is [])
                yield return (style,
                    CssSheet.Parse(style.Nodes.OfType<Syntax.AxtText>().FirstOrDefault()?.RawText ?? string.Empty),
                    style.Nodes.Count > 0 ? style.Nodes[0] : null, true);
            else if (nodes is [Syntax.AxtText whole])
                yield return (style, CssSheet.Parse(whole.RawText), whole, true);
            else if (nodes is [Syntax.AxtCData cdata])
                yield return (style, CssSheet.Parse(cdata.Value), cdata, true);
            else
            {
                // With mixed children, only the direct text nodes are joined. CDATA and other
                // nodes are left out of the text, and no single source node is reported.
                var nested = string.Concat(style.Nodes.OfType<Syntax.AxtText>().Select(static t => t.RawText));
                yield return (style, CssSheet.Parse(nested), null, false);
            }
        }
    }

    /// <summary>
    /// Reads the attributes of a `base` or `class` entry into settings. Later steps can override
    /// earlier ones: `bold` overrides `weight`, `italic` overrides `style`. When `styleIsCss` is
    /// true, the `style` attribute is not read as a font style.
    /// </summary>
    internal static Dictionary<StyleProperty, string> FromXml(
        Syntax.AxtElement element, bool styleIsCss = false)
    {
        var result = new Dictionary<StyleProperty, string>();
        // An attribute that is missing or blank leaves the property unset. Any other value is
        // stored trimmed.
        void Take(StyleProperty property, string attribute)
        {
            if (element.GetAttribute(attribute) is { } value && value.Trim().Length > 0)
                result[property] = value.Trim();
        }
        Take(StyleProperty.Font, "font");
        Take(StyleProperty.Size, "size");
        // A named or numeric weight sets Bold: weight="700" gives "true" and weight="normal" gives
        // "false". A `bold` attribute read next replaces it.
        if (Flag(element.GetAttribute("weight")) is null
            && element.GetAttribute("weight") is { } weightName
            && Weight(weightName) is { } weighted)
            result[StyleProperty.Bold] = weighted ? "true" : "false";
        Take(StyleProperty.Bold, "bold");
        // "italic" or "oblique" gives "true", and any other non-blank value gives "false". An
        // `italic` attribute read next replaces it.
        if (!styleIsCss && element.GetAttribute("style") is { } fontStyle && fontStyle.Trim().Length > 0)
            result[StyleProperty.Italic] = fontStyle.Trim() is "italic" or "oblique" ? "true" : "false";
        Take(StyleProperty.Italic, "italic");
        Take(StyleProperty.Underline, "underline");
        Take(StyleProperty.Strike, "strike");
        Take(StyleProperty.Color, "color");
        Take(StyleProperty.Align, "align");
        Take(StyleProperty.LineHeight, "line-height");
        Take(StyleProperty.SpaceBefore, "space-before");
        Take(StyleProperty.SpaceAfter, "space-after");
        Take(StyleProperty.Indent, "text-indent");
        Take(StyleProperty.LeftIndent, "margin-left");
        Take(StyleProperty.RightIndent, "margin-right");
        Take(StyleProperty.Fill, "fill");
        Take(StyleProperty.Border, "stroke");
        // A one-word stroke takes the width in front: stroke="red" with stroke-width="2" becomes
        // "2 red". A stroke such as "1 red" already has a width and is left alone.
        if (result.TryGetValue(StyleProperty.Border, out var border)
            && element.GetAttribute("stroke-width") is { Length: > 0 } width
            && !border.Contains(' ', StringComparison.Ordinal))
            result[StyleProperty.Border] = width.Trim() + " " + border;
        Take(StyleProperty.Padding, "padding");
        return result;
    }

    /// <summary>
    /// Every change sets the attribute `XmlAttributeOf` names, or removes it when the value is
    /// `null`. For example, changing Bold on an element with weight="700" gives bold plus the
    /// removal of weight.
    /// </summary>
    internal static List<KeyValuePair<string, string?>> ToXml(Syntax.AxtElement element,
        IEnumerable<KeyValuePair<StyleProperty, string?>> changes)
    {
        var result = new List<KeyValuePair<string, string?>>();
        foreach (var (property, value) in changes)
        {
            var attribute = XmlAttributeOf(property);
            result.Add(new KeyValuePair<string, string?>(attribute, value));
            switch (property)
            {
                // Another spelling of the same setting on the element would disagree with the
                // new value, so it goes.
                case StyleProperty.Bold
                    when element.GetAttribute("weight") is not null:
                    result.Add(new KeyValuePair<string, string?>("weight", null));
                    break;
                case StyleProperty.Italic
                    when element.GetAttribute("style") is not null:
                    result.Add(new KeyValuePair<string, string?>("style", null));
                    break;
                case StyleProperty.Border
                    when element.GetAttribute("stroke-width") is not null:
                    result.Add(new KeyValuePair<string, string?>("stroke-width", null));
                    break;
            }
        }
        return result;
    }

    /// <summary>
    /// These names match the ones `FromXml` reads. Padding, and any property not listed above, maps
    /// to "padding".
    /// </summary>
    internal static string XmlAttributeOf(StyleProperty property) => property switch
    {
        StyleProperty.LineHeight => "line-height",
        StyleProperty.SpaceBefore => "space-before",
        StyleProperty.SpaceAfter => "space-after",
        StyleProperty.Indent => "text-indent",
        StyleProperty.LeftIndent => "margin-left",
        StyleProperty.RightIndent => "margin-right",
        StyleProperty.Font => "font",
        StyleProperty.Size => "size",
        StyleProperty.Bold => "bold",
        StyleProperty.Italic => "italic",
        StyleProperty.Underline => "underline",
        StyleProperty.Strike => "strike",
        StyleProperty.Color => "color",
        StyleProperty.Align => "align",
        StyleProperty.Fill => "fill",
        StyleProperty.Border => "stroke",
        _ => "padding",
    };

    internal static Dictionary<StyleProperty, string> FromCss(IEnumerable<CssDeclaration> declarations)
    {
        var result = new Dictionary<StyleProperty, string>();
        Merge(result, declarations);
        return result;
    }

    /// <summary>Add the settings of <paramref name="declarations"/> to <paramref name="result"/>.</summary>
    internal static void Merge(Dictionary<StyleProperty, string> result,
        IEnumerable<CssDeclaration> declarations)
    {
        // Declarations are applied in order, so a later one overwrites an earlier one for the same
        // property. Names not handled below are ignored.
        foreach (var declaration in declarations)
        {
            var value = declaration.Value;
            switch (declaration.Name)
            {
                case "font-family":
                    // Only the first family of a list is kept, without its quotes.
                    result[StyleProperty.Font] = Family(value);
                    break;
                case "font-size":
                    // A point size loses its unit: "12pt" and "12 PT" give "12". A size such as
                    // "1.2em" or "14px" is stored as written.
                    result[StyleProperty.Size] = value.EndsWith("pt", StringComparison.OrdinalIgnoreCase)
                        && double.TryParse(value[..^2],
                            System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out _)
                            ? value[..^2].Trim() : value;
                    break;
                // An unknown weight such as "inherit" matches no case, so Bold keeps whatever it
                // had.
                case "font-weight" when Weight(value) is { } weight:
                    result[StyleProperty.Bold] = weight ? "true" : "false";
                    break;
                case "font-style":
                    // The comparison is exact and case-sensitive, so any other value, "Italic"
                    // included, turns italic off.
                    result[StyleProperty.Italic] = value == "italic" || value == "oblique" ? "true" : "false";
                    break;
                case "text-decoration":
                case "text-decoration-line":
                    {
                        // "text-decoration: underline line-through" stands for both lines;
                        // a line it does not name is off.
                        var lines = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        result[StyleProperty.Underline] = lines.Contains("underline") ? "true" : "false";
                        result[StyleProperty.Strike] = lines.Contains("line-through") ? "true" : "false";
                    }
                    break;
                case "color":
                    result[StyleProperty.Color] = value;
                    break;
                case "text-align":
                    // The logical values are mapped to the physical ones the editor uses: "start"
                    // becomes "left" and "end" becomes "right".
                    result[StyleProperty.Align] = value == "start" ? "left"
                        : value == "end" ? "right" : value;
                    break;
                case "line-height":
                    result[StyleProperty.LineHeight] = value;
                    break;
                case "margin-top":
                    result[StyleProperty.SpaceBefore] = value;
                    break;
                case "margin-bottom":
                    result[StyleProperty.SpaceAfter] = value;
                    break;
                case "margin":
                    {
                        // The CSS shorthand takes one to four values in the order top, right,
                        // bottom, left. For example, "2 4 6" gives before 2, right 4, after 6 and
                        // left 4, with left copying right. An empty value changes nothing.
                        var values = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        if (values.Length > 0)
                        {
                            result[StyleProperty.SpaceBefore] = values[0];
                            result[StyleProperty.SpaceAfter] = values.Length > 2 ? values[2] : values[0];
                            result[StyleProperty.RightIndent] = values.Length > 1 ? values[1] : values[0];
                            result[StyleProperty.LeftIndent] = values.Length > 3 ? values[3]
                                : values.Length > 1 ? values[1] : values[0];
                        }
                    }
                    break;
                case "margin-left":
                    result[StyleProperty.LeftIndent] = value;
                    break;
                case "margin-right":
                    result[StyleProperty.RightIndent] = value;
                    break;
                case "text-indent":
                    result[StyleProperty.Indent] = value;
                    break;
                case "background":
                case "background-color":
                    // The whole `background` value becomes the fill, whatever else it names.
                    result[StyleProperty.Fill] = value;
                    break;
                case "border":
                    // Line-style words are dropped because the editor keeps only width and colour:
                    // "1pt solid red" becomes "1pt red". Any other word stays.
                    result[StyleProperty.Border] = value == "none" ? "none"
                        : string.Join(' ', value.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                            .Where(w => w is not ("solid" or "dashed" or "dotted" or "double")));
                    break;
                case "padding":
                    result[StyleProperty.Padding] = value;
                    break;
            }
        }
    }

    /// <summary>
    /// The declaration changes that carry <paramref name="changes"/> into
    /// <paramref name="rule"/>: pairs of a CSS property and its new value, <c>null</c> to
    /// remove it. <paramref name="current"/> holds the settings the rule gives now; a
    /// shorthand of the rule that would override a change is removed.
    /// </summary>
    internal static List<KeyValuePair<string, string?>> ToCss(CssRule? rule,
        IReadOnlyList<KeyValuePair<StyleProperty, string?>> changes,
        IReadOnlyDictionary<StyleProperty, string> current)
    {
        // Entries follow the order of `changes`. Decoration, and any margin side fill-ins, are
        // added after the loop.
        var result = new List<KeyValuePair<string, string?>>();
        var lines = false; // underline and strike-through write one declaration together
        foreach (var (property, value) in changes)
        {
            switch (property)
            {
                case StyleProperty.Font:
                    result.Add(new KeyValuePair<string, string?>("font-family",
                        value is null ? null : CssFamily(value)));
                    break;
                case StyleProperty.Size:
                    // A plain number gets the pt unit back: "12" becomes "12pt", while "1.2em" is
                    // written unchanged.
                    result.Add(new KeyValuePair<string, string?>("font-size",
                        value is null ? null
                        : double.TryParse(value, System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out _)
                        ? value + "pt" : value));
                    break;
                // Any value other than "true" is written as "normal".
                case StyleProperty.Bold:
                    result.Add(new KeyValuePair<string, string?>("font-weight",
                        value is null ? null : value == "true" ? "bold" : "normal"));
                    break;
                case StyleProperty.Italic:
                    result.Add(new KeyValuePair<string, string?>("font-style",
                        value is null ? null : value == "true" ? "italic" : "normal"));
                    break;
                case StyleProperty.Underline:
                case StyleProperty.Strike:
                    // Nothing is written yet. The single text-decoration declaration is built
                    // after the loop from both sides.
                    lines = true;
                    break;
                case StyleProperty.Color: result.Add(new(("color"), value)); break;
                case StyleProperty.Align: result.Add(new(("text-align"), value)); break;
                case StyleProperty.LineHeight: result.Add(new(("line-height"), value)); break;
                case StyleProperty.SpaceBefore: result.Add(new(("margin-top"), value)); break;
                case StyleProperty.SpaceAfter: result.Add(new(("margin-bottom"), value)); break;
                case StyleProperty.Indent: result.Add(new(("text-indent"), value)); break;
                case StyleProperty.LeftIndent: result.Add(new(("margin-left"), value)); break;
                case StyleProperty.RightIndent: result.Add(new(("margin-right"), value)); break;
                case StyleProperty.Fill:
                    result.Add(new KeyValuePair<string, string?>("background-color", value));
                    // A `background` shorthand left in the rule would disagree with the new
                    // `background-color`, so it is removed.
                    if (Has("background"))
                        result.Add(new KeyValuePair<string, string?>("background", null));
                    break;
                // `CssBorder` puts back the "solid" line style that `Merge` drops when reading.
                case StyleProperty.Border:
                    result.Add(new KeyValuePair<string, string?>("border",
                        value is null ? null : value == "none" ? "none" : CssBorder(value)));
                    break;
                case StyleProperty.Padding: result.Add(new(("padding"), value)); break;
            }
        }
        if (lines)
        {
            // A side's value is its last change. When the side is not changed, it is the rule's
            // current setting, or `null` if the rule has none.
            string? Side(StyleProperty side) =>
                changes.Where(c => c.Key == side).Select(static c => c.Value)
                    .DefaultIfEmpty(current.TryGetValue(side, out var v) ? v : null).Last();
            var under = Side(StyleProperty.Underline);
            var through = Side(StyleProperty.Strike);
            var names = new List<string>();
            if (under == "true") names.Add("underline");
            if (through == "true") names.Add("line-through");
            // For example, Underline set to "true" while Strike is currently "true" gives
            // "underline line-through". Both "false" gives "none", and both unknown removes the
            // declaration.
            var value = names.Count > 0 ? string.Join(' ', names)
                : under is null && through is null ? null : "none";
            result.Add(new KeyValuePair<string, string?>("text-decoration", value));
            // A longhand `text-decoration-line` would override the new shorthand, so it is
            // removed.
            if (Has("text-decoration-line"))
                result.Add(new KeyValuePair<string, string?>("text-decoration-line", null));
        }
        // A changed side of a margin shorthand: the shorthand goes, and the sides that are
        // not changed are written out one by one with the values it gave them.
        if (changes.Any(static c => c.Key is StyleProperty.SpaceBefore or StyleProperty.SpaceAfter
                or StyleProperty.LeftIndent or StyleProperty.RightIndent)
            && Has("margin"))
        {
            // `Has` already requires `rule` to be non-null here.
            var values = rule!.ValueOf("margin").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            result.Add(new KeyValuePair<string, string?>("margin", null));
            if (values.Length > 0)
            {
                var horizontal = values.Length > 1 ? values[1] : values[0];
                // For example, with "margin: 2 4" and SpaceBefore changed, the shorthand goes.
                // margin-right 4, margin-bottom 2 and margin-left 4 are written, and margin-top
                // comes from the change itself.
                foreach (var (property, name, fallback) in new[]
                {
                    (StyleProperty.SpaceBefore, "margin-top", values[0]),
                    (StyleProperty.RightIndent, "margin-right", horizontal),
                    (StyleProperty.SpaceAfter, "margin-bottom", values.Length > 2 ? values[2] : values[0]),
                    (StyleProperty.LeftIndent, "margin-left", values.Length > 3 ? values[3] : horizontal),
                })
                    if (!changes.Any(c => c.Key == property))
                        result.Add(new KeyValuePair<string, string?>(name, fallback));
            }
        }
        return result;

        // Only an exact declaration name in this rule counts.
        bool Has(string name) => rule is not null && rule.Declarations.Any(d => d.Name == name);
    }

    /// <summary>
    /// The pseudo-attributes of a processing instruction's data: pairs of a lower-case name
    /// and a double-quoted value.
    /// </summary>
    internal static Dictionary<string, string> PiAttributes(string data)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        // For example, `name="x" size="10"` gives two entries. A repeated name keeps its last
        // value, and names are lower-case letters and hyphens only.
        foreach (System.Text.RegularExpressions.Match match in PiAttribute.Matches(data))
            result[match.Groups[1].Value] = match.Groups[2].Value;
        return result;
    }

    /// <summary>The settings a built-in style has before any sheet or block changes it.</summary>
    internal static Dictionary<StyleProperty, string> DefaultsOf(string key)
    {
        var result = new Dictionary<StyleProperty, string>();
        // Any key not listed here has no defaults of its own.
        switch (key)
        {
            case "@normal":
                result[StyleProperty.Font] = "Helvetica";
                result[StyleProperty.Size] = "10";
                result[StyleProperty.LineHeight] = "1.25";
                break;
            // Matches "@h1" to "@h6" and indexes the sizes by level minus one, so "@h3" takes
            // index 2, which is "13".
            case ['@', 'h', var n] when n is >= '1' and <= '6':
                result[StyleProperty.Size] = HeadingSizes[n - '1'];
                result[StyleProperty.Bold] = "true";
                break;
            case "@strong" or "@table-header":
                result[StyleProperty.Bold] = "true";
                break;
            case "@em":
                result[StyleProperty.Italic] = "true";
                break;
        }
        return result;
    }

    /// <summary>The settings that pass on to what lies inside: all but spacing, indents, fill, border and padding.</summary>
    private static Dictionary<StyleProperty, string> Inheritable(
        IReadOnlyDictionary<StyleProperty, string> settings) =>
        settings.Where(s => s.Key is not (StyleProperty.SpaceBefore or StyleProperty.SpaceAfter
            or StyleProperty.LeftIndent or StyleProperty.RightIndent
            or StyleProperty.Fill or StyleProperty.Border or StyleProperty.Padding))
            .ToDictionary(static s => s.Key, static s => s.Value);

    /// <summary>
    /// Read one built-in style: its defaults on top of what <paramref name="normal"/> passes
    /// on, then its entry in the XML block, then the CSS rules of <paramref name="sheets"/>.
    /// </summary>
    private static StyleInfo ReadBuiltIn(BuiltInStyle builtIn, StyleForm form,
        IReadOnlyList<CssSheet> sheets, IReadOnlyList<Syntax.AxtElement> xmlRules,
        IReadOnlyDictionary<StyleProperty, string> normal)
    {
        // `own` starts empty and is filled only by the style's XML entry and its single-selector
        // CSS rules.
        var own = new Dictionary<StyleProperty, string>();
        var inherited = new Dictionary<StyleProperty, string>(normal);
        // The style's own defaults come on top of what Normal text passes on.
        foreach (var (key, value) in DefaultsOf(builtIn.Key))
            inherited[key] = value;
        var origin = StyleOrigin.None;

        // No entry when the style has no XML class. "base" takes the last `base` entry, and any
        // other class takes the last `class` entry whose name matches. So a repeated entry is read
        // from its last copy only.
        var xml = builtIn.XmlClass is null
            ? null
            : builtIn.XmlClass == "base"
                ? xmlRules.LastOrDefault(r => r.LocalName == "base")
                : xmlRules.LastOrDefault(r =>
                    r.LocalName == "class" && r.GetAttribute("name") == builtIn.XmlClass);
        if (xml is not null)
        {
            foreach (var (property, value) in FromXml(xml))
                own[property] = value;
            origin = StyleOrigin.Xml;
        }

        // Normal text is styled by any of the base selectors, and every other built-in only by its
        // own selector.
        var selectors = builtIn.Key == "@normal" ? BaseSelectors : [builtIn.Selector];
        foreach (var sheet in sheets)
        foreach (var rule in sheet.Rules)
        {
            // Sheets and their rules are read in order, so later rules override earlier ones. For
            // example, "h1 { color: red }" sets Heading 1's own colour, while "h1, h2 { color: red
            // }" only adds to what it inherits.
            if (rule.Selectors.Count == 1 && selectors.Contains(rule.Selectors[0], StringComparer.Ordinal))
            {
                Merge(own, rule.Declarations);
                // A CSS rule outranks the XML entry as the reported origin, because it is read
                // later.
                origin = StyleOrigin.Css;
            }
            else if (rule.Selectors.Any(s => selectors.Contains(s, StringComparer.Ordinal)))
                Merge(inherited, rule.Declarations);
        }

        string? why = null;
        // In XML form, a built-in with no XML class (Caption, List, Table) has no entry to write
        // to. It gets a reason to show instead of being editable.
        if (form == StyleForm.Xml && origin != StyleOrigin.Css && builtIn.XmlClass is null)
            why = "The <styles> block of this template has no " + builtIn.Name.ToLower(
                System.Globalization.CultureInfo.InvariantCulture) + " style. Templates with CSS styles (<style>) can change it.";
        return new StyleInfo
        {
            Key = builtIn.Key,
            Name = builtIn.Name,
            BuiltIn = builtIn,
            Origin = origin,
            Own = own,
            Inherited = inherited,
            ReadOnlyReason = why,
        };
    }

    private static string Family(string value)
    {
        // For example, "'Times New Roman', serif" gives "Times New Roman". When the first part is
        // empty, as in ", serif", the whole value trimmed is returned.
        var family = value.Split(',')[0].Trim().Trim('\'', '"');
        return family.Length > 0 ? family : value.Trim();
    }

    /// <summary>Quote a font family that needs it (it has spaces and is not already quoted).</summary>
    private static string CssFamily(string family)
    {
        // A value with a comma is taken as a family list and left unquoted. "Times New Roman"
        // becomes "\"Times New Roman\"".
        var quote = family.Contains(' ', StringComparison.Ordinal)
            && !family.Contains(',', StringComparison.Ordinal)
            && family[0] is not ('"' or '\'');
        return quote ? "\"" + family + "\"" : family;
    }

    private static string CssBorder(string value)
    {
        var parts = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A single part is either a width ("2" becomes "2 solid") or a colour ("red" becomes "1pt
        // solid red"). Otherwise the first part is the width: "2 red" becomes "2 solid red".
        return parts.Length == 1
            ? (char.IsAsciiDigit(parts[0][0]) ? parts[0] + " solid" : "1pt solid " + parts[0])
            : parts[0] + " solid " + string.Join(' ', parts.Skip(1));
    }

    /// <summary>
    /// The match ignores case and surrounding spaces. Anything but true or false is `null`.
    /// </summary>
    private static bool? Flag(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        "true" => true,
        "false" => false,
        _ => null,
    };

    /// <summary>
    /// Keywords map directly to bold or not. Numbers count as bold from 600 up: "600" is bold and
    /// "400" is not. Signed or malformed numbers give `null`.
    /// </summary>
    private static bool? Weight(string? value)
    {
        var v = value?.Trim().ToLowerInvariant();
        return v switch
        {
            "bold" or "bolder" => true,
            "normal" or "lighter" => false,
            _ => int.TryParse(v, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var weight) ? weight >= 600 : null,
        };
    }

    /// <summary>The selectors whose rules style Normal text.</summary>
    internal static readonly string[] BaseSelectors = [":root", "document", "body", "html", "*"];

    /// <summary>
    /// The one-second timeout caps how long matching the data of one instruction can take.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex PiAttribute = new(
        @"([a-z-]+)\s*=\s*""([^""]*)""",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));

    /// <summary>
    /// Point sizes for heading levels 1 to 6, in that order, read by `DefaultsOf`.
    /// </summary>
    private static readonly string[] HeadingSizes = ["22", "16", "13", "11.5", "10.5", "10"];

    /// <summary>The built-in styles, in the order the panel lists them.</summary>
    public static IReadOnlyList<BuiltInStyle> BuiltIns { get; } =
    [
        new("@normal", "Normal text", ":root", "base", 0,
            "The look all text starts from: font, size, colour and line height."),
        new("@h1", "Heading 1", "h1", "h1", 1, "Every first-level heading."),
        new("@h2", "Heading 2", "h2", "h2", 2, "Every second-level heading."),
        new("@h3", "Heading 3", "h3", "h3", 3, "Every third-level heading."),
        new("@h4", "Heading 4", "h4", "h4", 4, "Every fourth-level heading."),
        new("@h5", "Heading 5", "h5", "h5", 5, "Every fifth-level heading."),
        new("@h6", "Heading 6", "h6", "h6", 6, "Every sixth-level heading."),
        new("@quote", "Quote", ".quote", "quote", 7, "A quoted paragraph: a paragraph with the class quote."),
        new("@caption", "Caption", "caption", null, 8, "The caption of a figure or a table."),
        new("@list", "List", "list", null, null, "Bulleted and numbered lists."),
        new("@table", "Table", "table", null, null,
            "Every table: the text of its cells, its lines and its shading."),
        new("@table-header", "Table header", "table > head cell", "th", null, "The cells of the header rows of a table."),
        new("@cell", "Table cell", "cell", "td", null, "Every cell of a table."),
        new("@strong", "Strong", "strong", "strong", null, "Strong text inside a paragraph."),
        new("@em", "Emphasis", "em", "em", null, "Emphasised text inside a paragraph."),
    ];

    /// <summary>
    /// The names a class may not take, as they belong to built-in styles
    /// (see <see cref="NameProblem"/>).
    /// </summary>
    public static IReadOnlySet<string> ReservedClassNames { get; } =
        new HashSet<string>(StringComparer.Ordinal)
        {
            "h1", "h2", "h3", "h4", "h5", "h6", "strong", "em", "th", "td", "quote"
        };
}
