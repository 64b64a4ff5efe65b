using Avalonia.Input;
using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Templates;
using Garrarix.Pdf.Templates.Syntax;

// The user-facing editing surface, kept apart from the view. Each edit is one
// undo entry, by document snapshot.
namespace Garrarix.Pdf.Designer.Editing;

/// <summary>
/// Turns authoring verbs into template edits and keeps an undo history.
/// </summary>
public sealed partial class TemplateEditor
{
    private static readonly TemplateLimits Limits = new();
    private static readonly string[] NumberFormats = ["{1}.", "{1}.{2}", "{1}.{2}.{3}"];

    /// <summary>
    /// The registry is built on first use and shared by all editors.
    /// </summary>
    private static readonly Lazy<TemplateElementRegistry> Registry = new(TemplateElementRegistry.CreateDefault);

    /// <summary>Marker choices that denote a bulleted list.</summary>
    public static IReadOnlySet<string> BulletMarkers { get; } =
        new HashSet<string>(StringComparer.Ordinal) { "disc", "dash" };

    /// <summary>
    /// The list-marker choices offered to an author: the engine's <c>list-style</c>
    /// markers, by what they look like.
    /// </summary>
    public static IReadOnlyList<(string Marker, string Description)> ListMarkers { get; } =
    [
        ("disc", "Bullet (\u2022)"),
        ("dash", "Dash (\u2013)"),
        ("decimal", "Numbers (1, 2, 3)"),
        ("lower-alpha", "Small letters (a, b, c)"),
        ("upper-alpha", "Capital letters (A, B, C)"),
        ("lower-roman", "Small Roman numbers (i, ii, iii)"),
        ("upper-roman", "Capital Roman numbers (I, II, III)"),
    ];

    /// <summary>
    /// The numbering choices for page numbering, by what the numbers look like.
    /// </summary>
    public static IReadOnlyList<string> PageNumberingStyles { get; } =
        ["decimal", "lower-roman", "upper-roman", "lower-alpha", "upper-alpha"];

    /// <summary>The named sizes a page (and the cover) may be set to.</summary>
    public static IReadOnlyList<string> PageSizes { get; } =
        ["A4", "A5", "A3", "Letter", "Legal"];

    /// <summary>CSS declarations the style pane manages.</summary>
    private static readonly string[] FormattingCss =
    [
        "font-family", "font-size", "font-weight", "font-style",
        "text-decoration", "text-decoration-line", "color", "text-align", "line-height",
        "margin-top", "margin-bottom", "text-indent",
        "background-color", "background", "border", "padding",
    ];

    /// <summary>XML attributes the style pane manages.</summary>
    private static readonly string[] FormattingAttributes =
    [
        "font", "size", "bold", "weight", "italic", "underline", "strike",
        "color", "align", "line-height", "space-before", "space-after", "text-indent",
        "fill", "stroke", "stroke-width", "padding",
    ];

    /// <summary>The elements that continue a conditional chain.</summary>
    private static readonly HashSet<string> ChainTail = new(StringComparer.Ordinal) { "else-if", "else" };

    /// <summary>The table's content: its rows, and the groupings that repeat or condition them.</summary>
    private static readonly HashSet<string> RowNames = new(StringComparer.Ordinal) { "row", "head", "foot" };
    private static readonly HashSet<string> RowGroups = new(StringComparer.Ordinal) { "for", "if", "else" };

    private static readonly string[] LatinUs = ["tus", "rus", "nus", "pus", "bus"];

    /// <summary>Nouns without a separate plural form.</summary>
    private static readonly HashSet<string> UncountableNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "news", "series", "species", "data", "info", "information", "status", "means", "goods",
    };

    /// <summary>Elements that form a paragraph.</summary>
    private static readonly HashSet<string> ParagraphNames = new(StringComparer.Ordinal)
    {
        "text", "heading", "h1", "h2", "h3", "h4", "h5", "h6", "item",
    };

    /// <summary>Inline elements.</summary>
    private static readonly HashSet<string> InlineNames = new(StringComparer.Ordinal)
    {
        "span", "strong", "em", "link", "br",
    };

    /// <summary>
    /// Collects, in document order, each element with an outline level of one or
    /// more, together with that level; styles, masters, definitions and generated
    /// lists are skipped.
    /// </summary>
    internal static void CollectOutline(AxtElement parent, List<(AxtElement Element, int Level)> into)
    {
        // Elements with an outline level are collected without visiting their children. Any other
        // element is searched for nested ones.
        foreach (AxtElement child in parent.Elements())
        {
            // The whole subtree of these elements is skipped.
            if (child.LocalName is "styles" or "master" or "define" or "toc" or "list-of" or "index")
            {
                continue;
            }

            int? level = ParagraphLevelOf(child);
            // Both a null level and zero mean the element is not an outline entry.
            if (level is >= 1)
            {
                into.Add((child, level.Value));
            }
            else
            {
                CollectOutline(child, into);
            }
        }
    }

    /// <summary>One undo step: the document as it was and as it is after an edit.</summary>
    private sealed record UndoEntry(
        string Label,
        byte[] Before,
        byte[] After,
        SourcePosition? SelectionBefore,
        SourcePosition? SelectionAfter);

    /// <summary>One section of the flow under a master: the range of siblings it spans.</summary>
    private sealed class FlowSection(string master, int breakIndex, int start, int end)
    {
        public string Master { get; } = master;
        public int BreakIndex { get; } = breakIndex;
        public int Start { get; } = start;
        /// <summary>
        /// End is the only bound that can change after construction.
        /// </summary>
        public int End { get; set; } = end;
    }

    /// <summary>One section's end: the unit holding it, the unit after it and its first element.</summary>
    private sealed record SectionEnd(AxtElement Unit, AxtElement? After, AxtElement? First);

    /// <summary>
    /// Writes style changes into the template's XML class definitions and CSS stylesheets.
    /// </summary>
    private sealed partial class StyleWriter
    {
        private readonly TemplateEditor editor;
        private readonly DocumentStyles styles;
        private readonly AxtElement root;
        private readonly string newline;

        /// <summary>The stylesheets held in the template, one host each.</summary>
        private readonly List<Host> hosts = [];

        public StyleWriter(TemplateEditor editor, DocumentStyles styles)
        {
            this.editor = editor;
            this.styles = styles;
            // A document without a root cannot be styled, so construction fails.
            root = editor.Document.Root ?? throw new InvalidOperationException("The template has no root element.");
            newline = editor.NewlineOf();
            // Only sheets flagged as stylesheets become hosts. Other sheets are never rewritten or
            // committed.
            foreach (var (owner, sheet, node, isStylesheet) in DocumentStyles.CssSheets(root))
            {
                if (isStylesheet)
                {
                    // Whether the sheet sits in CDATA is recorded with its host.
                    hosts.Add(new Host(owner, node, node is AxtCData, sheet.Text));
                }
            }

            // Current is read once here; later edits do not update it, and Sync compares against
            // this snapshot.
            Current = ClassModel.Read(editor.Document);
        }

        public ClassModel Current { get; }

        public void SetBuiltIn(BuiltInStyle builtIn, StyleOrigin origin, IReadOnlyList<KeyValuePair<StyleProperty, string>> changes)
        {
            // A style that lives in CSS, or a new one where the template has no
            // XML class for it, is written as a CSS rule; the body's rule goes to
            // the base selectors.
            if (origin == StyleOrigin.Css || (origin == StyleOrigin.None && (styles.Form == StyleForm.Css || builtIn.XmlClass is null)))
            {
                SetCssRule(builtIn.Key == "@normal" ? DocumentStyles.BaseSelectors : [builtIn.Selector], builtIn.Selector, changes);
                return;
            }

            AxtElement definition = XmlRule(builtIn.XmlClass!);
            ApplyXml(definition, changes);
            // Once a class keeps only its name attribute it carries no styling, so its element is
            // removed.
            if (definition.Attributes.All(a => a.Name == "name"))
            {
                definition.Remove();
            }
        }

        public void RenameClass(string name, string newName)
        {
            // Inside the stylesheets: selectors naming the class are rewritten one
            // rule at a time, then the style notes that name it.
            foreach (Host host in hosts)
            {
                // Each pass rewrites one rule and stores a new sheet, so the sheet is read again
                // and scanned from the start. The guard caps the passes at 10000.
                for (int guard = 0; guard < 10000; guard++)
                {
                    CssSheet sheet = host.Sheet;
                    CssRule? rule = sheet.Rules.FirstOrDefault(r => r.Selectors.Any(s => HasClassToken(s, name)));
                    if (rule is null)
                    {
                        break;
                    }

                    host.Set(sheet.SetSelectors(rule, [.. rule.Selectors.Select(s => ReplaceClassInSelector(s, name, newName))]));
                }

                // The notes: the renamed class's own, and a class whose `based-on` names it.
                for (int guard = 0; guard < 10000; guard++)
                {
                    CssSheet sheet = host.Sheet;
                    (CssRule Rule, StyleNote Note)? owner = null;
                    foreach (CssRule rule in sheet.Rules)
                    {
                        // The note's own label is renamed only when the rule's first class is
                        // already the new name, which holds only because the selector loop above
                        // has run first; reordering the two loops would leave the notes of the
                        // renamed class with their old label.
                        if (sheet.StyleCommentOf(rule) is { Item3: var note }
                            && RenamedNote(note, ofRenamed: IsClassOnly(rule, out List<string> names) && names[0] == newName, name, newName) is { } renamedNote)
                        {
                            owner = (rule, renamedNote);
                            break;
                        }
                    }

                    if (owner is null)
                    {
                        break;
                    }

                    host.Set(sheet.SetStyleComment(owner.Value.Rule, host.Escape(owner.Value.Note.Format())));
                }
            }

            // Only the first styles element is searched.
            AxtElement? definitions = root.Elements("styles").FirstOrDefault();
            if (definitions is null)
            {
                return;
            }

            // The XML classes, and class references in xml notes and style instructions.
            foreach (AxtElement element in definitions.Elements("class").Where(c => c.GetAttribute("name")?.Trim() == name))
            {
                // Matching trims the name, but the new name is written as given, so surrounding
                // whitespace is dropped.
                element.SetAttribute("name", newName);
            }

            // The list is copied first because each pass inserts and removes comment nodes among
            // these children.
            foreach (AxtElement element in definitions.Elements("class").ToList())
            {
                // Names were rewritten just above, so a renamed class is recognised here by its
                // new name.
                if (ClassModel.XmlNoteOf(element) is { Item1: var comment, Item2: var note } && RenamedNote(note, ofRenamed: element.GetAttribute("name")?.Trim() == newName, name, newName) is { } renamed)
                {
                    comment.AddBeforeSelf(new AxtComment(" " + renamed.Format() + " "));
                    comment.Remove(keepWhitespace: false);
                }
            }

            // The list is copied because matching instructions are replaced in the node list being
            // walked.
            foreach (AxtProcessingInstruction instruction in definitions.Nodes.OfType<AxtProcessingInstruction>().Where(p => p.Target == "garrarix-style").ToList())
            {
                var values = DocumentStyles.PiAttributes(instruction.Data);
                bool changed = false;
                foreach (string key in new[] { "class", "based-on" })
                {
                    // Unlike the class names above, these values are compared untrimmed.
                    if (values.TryGetValue(key, out string? value) && value == name)
                    {
                        values[key] = newName;
                        changed = true;
                    }
                }

                if (changed)
                {
                    // The replacement is inserted before the old instruction so it keeps its
                    // place. PiData drops attributes with empty values.
                    instruction.AddBeforeSelf(new AxtProcessingInstruction("garrarix-style", PiData(values)));
                    instruction.Remove(keepWhitespace: false);
                }
            }
        }

        public void Sync(ClassModel desired)
        {
            // Removal first, by each class's origin.
            foreach (string name in Current.Order.Where(n => !desired.Classes.ContainsKey(n)))
            {
                // A removed class is absent from the desired model, so its origin comes from
                // Current, the model read when the writer was built.
                if (Current.Classes[name].Origin == StyleOrigin.Xml)
                {
                    RemoveXmlClass(name);
                }
                else
                {
                    RemoveCssClass(name);
                }
            }

            // Then additions and updates, ancestors first.
            foreach (string name in TopologicalOrder(desired))
            {
                ClassDefinition definition = desired.Classes[name];
                if (definition.Origin == StyleOrigin.Xml)
                {
                    SyncXmlClass(desired, definition);
                }
                else
                {
                    SyncCssClass(desired, definition);
                }
            }
        }

        /// <summary>Writes every changed stylesheet back into its host.</summary>
        public void Commit()
        {
            // Hosts left unchanged are not written, so their text stays as it was.
            foreach (Host host in hosts.Where(h => h.Changed))
            {
                host.Write();
            }
        }

        // -- Shared -----------------------------------------------------------------

        private static List<string> TopologicalOrder(ClassModel model)
        {
            HashSet<string> written = new(StringComparer.Ordinal);
            List<string> order = [];
            foreach (string start in model.Order)
            {
                // The ancestors are taken in reverse of the order Ancestors yields, then the class
                // itself. The written set keeps a shared ancestor to one entry: for Order [c, b],
                // where c is based on b and b on a, the order is a, b, c.
                foreach (string name in model.Ancestors(start).Reverse().Append(start))
                {
                    if (written.Add(name))
                    {
                        order.Add(name);
                    }
                }
            }

            return order;
        }

        // -- CSS selectors -----------------------------------------------------------

        /// <summary>Whether the selector names the class as a whole token.</summary>
        private static bool HasClassToken(string selector, string name)
        {
            int index = 0;
            while ((index = selector.IndexOf("." + name, index, StringComparison.Ordinal)) >= 0)
            {
                // A match must end at the end of the selector or at a character that cannot
                // continue a class name. For ".h" in ".h-deep" the next character is '-', so it is
                // skipped; in ".h:hover" it is ':', so it matches.
                int end = index + name.Length + 1;
                if (end >= selector.Length
                    || !char.IsAsciiLetterOrDigit(selector[end])
                    && selector[end] != '-'
                    && selector[end] != '_')
                {
                    return true;
                }

                index = end;
            }

            return false;
        }

        /// <summary>
        /// One occurrence at a time, so <c>.h-deep</c> is left where it is when
        /// <c>.h</c> is renamed — the same whole-token rule the selector scan uses.
        /// </summary>
        private static string ReplaceClassInSelector(string selector, string name, string replacement)
        {
            string text = selector;
            int index = 0;
            while ((index = text.IndexOf("." + name, index, StringComparison.Ordinal)) >= 0)
            {
                int end = index + name.Length + 1;
                if (end >= text.Length
                    || !char.IsAsciiLetterOrDigit(text[end])
                    && text[end] != '-'
                    && text[end] != '_')
                {
                    // The dot is kept and only the name is spliced. For ".h .h-deep" renamed from
                    // h to title, the result is ".title .h-deep".
                    text = text[..(index + 1)] + replacement + text[end..];
                    // Scanning resumes just past the inserted name, so a new name that itself
                    // contains ".name" is not matched again.
                    index += replacement.Length + 1;
                }
                else
                {
                    index = end;
                }
            }

            return text;
        }

        /// <summary>The note with the rename applied, or null when it does not change.</summary>
        private static StyleNote? RenamedNote(StyleNote note, bool ofRenamed, string name, string newName)
        {
            StyleNote renamed = note with
            {
                Label = ofRenamed ? newName : note.Label,
                BasedOn = note.BasedOn == name ? newName : note.BasedOn,
            };

            // Change is judged on the formatted text, so a note whose fields differ but format
            // identically counts as unchanged.
            return renamed.Format() != note.Format() ? renamed : null;
        }

        /// <summary>The data of a style instruction: its non-empty attributes, space-separated.</summary>
        private static string PiData(Dictionary<string, string> attributes)
        {
            // For class="a" and based-on="", the result is just class="a".
            return string.Join(' ', attributes.Where(a => a.Value.Length > 0).Select(a => a.Key + "=\"" + a.Value + "\""));
        }

        /// <summary>Whether every selector of the rule is a bare class selector, with their class names.</summary>
        private static bool IsClassOnly(CssRule rule, out List<string> names)
        {
            names = [];
            foreach (string selector in rule.Selectors)
            {
                // One selector that is not a bare class makes the whole rule fail, and the names
                // are cleared. An empty selector list also gives false, so names[0] is valid
                // whenever this returns true.
                if (!CssSheet.IsClassSelector(selector, out string className))
                {
                    names.Clear();
                    return false;
                }

                names.Add(className);
            }

            return names.Count > 0;
        }

        /// <summary>The class-only rules, across all stylesheets, whose first class is the given one.</summary>
        private List<(Host Host, CssRule Rule)> OwnRules(string name)
        {
            List<(Host Host, CssRule Rule)> rules = [];
            foreach (Host host in hosts)
            {
                foreach (CssRule rule in host.Sheet.Rules)
                {
                    // A rule counts as the class's own only when the class is listed first.
                    if (IsClassOnly(rule, out List<string> names) && names[0] == name)
                    {
                        rules.Add((host, rule));
                    }
                }
            }

            return rules;
        }

        /// <summary>
        /// Removes a CSS class: a rule that leads with it goes whole; a rule that
        /// shares it with other classes only loses its selector.
        /// </summary>
        private void RemoveCssClass(string name)
        {
            foreach (Host host in hosts)
            {
                for (int guard = 0; guard < 10000; guard++)
                {
                    CssSheet sheet = host.Sheet;
                    CssRule? own = null;
                    CssRule? shared = null;
                    foreach (CssRule rule in sheet.Rules)
                    {
                        // Only the first matching rule is handled per pass, then the sheet is
                        // scanned again. For ".a, .b", removing a drops the whole rule; removing b
                        // leaves ".a".
                        if (IsClassOnly(rule, out List<string> names) && names.Contains(name, StringComparer.Ordinal))
                        {
                            if (names[0] == name)
                            {
                                own = rule;
                                break;
                            }

                            shared = rule;
                            break;
                        }
                    }

                    if (own is not null)
                    {
                        host.Set(sheet.RemoveRule(own));
                    }
                    else
                    {
                        if (shared is null)
                        {
                            break;
                        }

                        // Only the exact selector "." + name is dropped; the other selectors and
                        // the declarations stay.
                        host.Set(sheet.SetSelectors(shared, [.. shared.Selectors.Where(s => s != "." + name)]));
                    }
                }
            }
        }
    }
}
