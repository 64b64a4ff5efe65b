using Garrarix.Pdf.Templates.Syntax;

namespace Garrarix.Pdf.Designer.Editing;

/// <summary>One named style.</summary>
/// <param name="Name">The class name.</param>
/// <param name="BasedOn">The next style up the chain - <c>null</c> for none.</param>
/// <param name="Origin">Whether it was read from XML or CSS.</param>
/// <param name="Own">Its own declarations - what its basis chain provides is not repeated here.</param>
/// <param name="Label">A label set in a style comment, where the source form has one.</param>
internal sealed record ClassDefinition(
    string Name,
    string? BasedOn,
    StyleOrigin Origin,
    Dictionary<StyleProperty, string> Own,
    string? Label = null);

/// <summary>A <c>/* style: Name; based-on: Basis; key: value */</c> comment, the one form CSS gives to a style's label and basis.</summary>
/// <remarks>
/// Entries are <c>key: value</c> pairs split at semicolons, the first one <c>style</c>. A value keeps its own
/// semicolons when what follows them is not the start of an entry, and the last <c>based-on</c> wins.
/// <c>*/</c> and <c>--</c> are broken apart on write, so a value cannot close the comment.
/// </remarks>
internal sealed record StyleNote(string? Label, string? BasedOn, IReadOnlyList<KeyValuePair<string, string>> Others)
{
    public const string BasedOnKey = "based-on";

    /// <summary>Builds a note from a label and a basis, with no other entries.</summary>
    public static StyleNote Of(string? label, string? basedOn)
    {
        return new StyleNote(label, basedOn, Array.Empty<KeyValuePair<string, string>>());
    }

    /// <summary><c>null</c> when the body is not a note (no <c>style:</c> first entry).</summary>
    public static StyleNote? Parse(string body)
    {
        ArgumentNullException.ThrowIfNull(body);
        var entries = new List<KeyValuePair<string, string>>();
        foreach (var part in body.Split(';'))
        {
            int colon = part.IndexOf(':', StringComparison.Ordinal);
            // A colon at the very start makes no key.
            string key = colon > 0 ? part[..colon].Trim().ToLowerInvariant() : string.Empty;
            if (key.Length > 0 && IsKey(key))
            {
                entries.Add(new(key, part[(colon + 1)..].Trim()));
            }
            else if (entries.Count > 0)
            {
                var last = entries[^1];
                // A part that does not start a known key continues the previous value, semicolon
                // included. A first part like that means the body is not a note.
                entries[^1] = new(last.Key, (last.Value + ";" + part).Trim());
            }
            else
            {
                return null;
            }
        }
        if (entries.Count == 0 || entries[0].Key != "style")
        {
            return null;
        }
        // The default pair has a null Value, so a missing or empty based-on gives no basis.
        // Skip(1) keeps the style entry itself out.
        string? basedOn = entries.Skip(1).LastOrDefault(static e => e.Key == BasedOnKey).Value;
        var others = entries.Skip(1).Where(static e => e.Key != BasedOnKey && e.Key != "style").ToList();
        return new StyleNote(entries[0].Value, string.IsNullOrEmpty(basedOn) ? null : basedOn, others);
    }

    /// <summary>The comment body as the file form holds it.</summary>
    public string Format()
    {
        // Label must be set; a note without one cannot be written.
        var entries = new List<string> { "style: " + Safe(Label!) };
        if (BasedOn is not null)
        {
            entries.Add("based-on: " + Safe(BasedOn));
        }
        entries.AddRange(Others.Select(o => o.Key + ": " + Safe(o.Value)));
        return string.Join("; ", entries);
    }

    /// <summary>An entry key is a lower-case attribute name.</summary>
    private static bool IsKey(string key)
    {
        return char.IsAsciiLetterLower(key[0]) && key.All(static c => char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c) || c == '-');
    }

    /// <summary>A value safe to write into a comment - <c>*/</c> and <c>--</c> would close it, so they are broken apart.</summary>
    private static string Safe(string value)
    {
        string s = value.Trim();
        // This repeats because a single pass can leave a new pair. Example: "---" becomes "- --",
        // then "- - -".
        while (s.Contains("*/", StringComparison.Ordinal) || s.Contains("--", StringComparison.Ordinal))
        {
            s = s.Replace("*/", "* /", StringComparison.Ordinal)
                .Replace("--", "- -", StringComparison.Ordinal);
        }
        return s;
    }
}

/// <summary>
/// One document's classes - their own declarations and the bases they reach back to.
/// </summary>
internal sealed class ClassModel
{
    /// <summary>Every class, in document order.</summary>
    public List<string> Order { get; } = new();

    /// <summary>The definitions, by name.</summary>
    public Dictionary<string, ClassDefinition> Classes { get; } = new(StringComparer.Ordinal);

    /// <summary>Reads the classes a document holds - its <c>&lt;styles&gt;</c> children, and the CSS in its stylesheets.</summary>
    /// <remarks>
    /// A CSS rule defines classes only where every selector is a single class; the first class of such a
    /// rule becomes the basis of the others it names.
    /// </remarks>
    public static ClassModel Read(AxtDocument document)
    {
        var model = new ClassModel();
        if (document.Root is not { } root)
        {
            return model;
        }

        var basisOf = new Dictionary<string, string>(StringComparer.Ordinal);
        if (root.Elements("styles").FirstOrDefault() is { } styles)
        {
            var notes = PiNotes(styles);
            foreach (var element in styles.Elements("class"))
            {
                if (element.GetAttribute("name")?.Trim() is not { Length: > 0 } name ||
                    DocumentStyles.ReservedClassNames.Contains(name) || !CssSheet.IsName(name.AsSpan()))
                {
                    continue;
                }
                var own = DocumentStyles.FromXml(element, false);
                string? xmlBasis = null;
                string? xmlLabel = null;
                // A comment note takes precedence; the processing-instruction note is read only
                // when there is none.
                if (XmlNoteOf(element) is (_, var note))
                {
                    xmlLabel = note.Label;
                    if (note.BasedOn is { } underXml)
                    {
                        basisOf[name] = underXml;
                    }
                }
                else if (notes.TryGetValue(name, out var piNote))
                {
                    // A processing-instruction basis is set directly. It skips the same-form
                    // check, and its class is not pruned later because it never enters basisOf.
                    xmlBasis = piNote.TryGetValue("based-on", out var basis) && basis.Length > 0 ? basis : null;
                    if (piNote.TryGetValue("own", out var kept))
                    {
                        // The note names the class's own properties; the rest are left out.
                        HashSet<string> keptSet = kept.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.Ordinal);
                        own = own.Where(p => keptSet.Contains(DocumentStyles.XmlAttributeOf(p.Key)))
                            .ToDictionary(p => p.Key, p => p.Value);
                    }
                }
                model.Add(new ClassDefinition(name, xmlBasis, StyleOrigin.Xml, own, xmlLabel));
            }
        }
        var parents = new Dictionary<string, (string Name, int Parts)>(StringComparer.Ordinal);
        var labels = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (_, sheet, _, _) in DocumentStyles.CssSheets(root))
        {
            foreach (var rule in sheet.Rules)
            {
                // Every selector has to be a single class; any other rule is skipped.
                List<string> names = [];
                foreach (var selector in rule.Selectors)
                {
                    if (!CssSheet.IsClassSelector(selector, out var part))
                    {
                        names.Clear();
                        break;
                    }
                    names.Add(part);
                }
                // A rule whose first class is reserved is skipped entirely.
                if (names.Count == 0 || DocumentStyles.ReservedClassNames.Contains(names[0]))
                {
                    continue;
                }
                string main = names[0];
                if (sheet.StyleCommentOf(rule) is (_, _, var note))
                {
                    // When several rules label the same class, the first label wins.
                    labels.TryAdd(main, note.Label!);
                    if (names.Count == 1 && note.BasedOn is { } basis)
                    {
                        basisOf[main] = basis;
                    }
                }
                // An existing class reuses its Own dictionary, which Merge then changes in place.
                // The replacement keeps its basis but takes CSS as its origin and drops any label.
                var own = model.Classes.TryGetValue(main, out var already) ? already.Own : new Dictionary<StyleProperty, string>();
                DocumentStyles.Merge(own, rule.Declarations);
                model.Add(new ClassDefinition(main, already?.BasedOn, StyleOrigin.Css, own));
                foreach (var name in names.Skip(1).Where(static n => !DocumentStyles.ReservedClassNames.Contains(n)))
                {
                    // When several rules group a class under another, the rule with the fewest
                    // selectors decides its parent. On a tie, the first one stays.
                    if (!parents.TryGetValue(name, out var taken) || names.Count < taken.Parts)
                    {
                        parents[name] = (main, names.Count);
                    }
                    // Only the first class gets the declarations. The others start empty and
                    // inherit through their basis.
                    if (!model.Classes.ContainsKey(name))
                    {
                        model.Add(new ClassDefinition(name, null, StyleOrigin.Css, new()));
                    }
                }
            }
        }
        // A CSS class named after the first class of a rule is based on that first class.
        foreach (var (name, parent) in parents)
        {
            // Classes read from XML keep their own basis, and a class grouped under itself gets
            // none.
            if (model.Classes[name] is { Origin: StyleOrigin.Css } definition && parent.Name != name)
            {
                model.Classes[name] = definition with { BasedOn = parent.Name };
            }
        }
        foreach (var (name, label) in labels)
        {
            if (model.Classes.TryGetValue(name, out var definition) && definition.Origin == StyleOrigin.Css)
            {
                model.Classes[name] = definition with { Label = label };
            }
        }
        // This runs after the grouping parents, so a noted basis overrides the basis a grouping
        // rule gave.
        foreach (var (name, basis) in basisOf)
        {
            // A noted basis holds only where both classes come from the same form.
            if (model.Classes.TryGetValue(name, out var definition) && basis != name &&
                model.Classes.TryGetValue(basis, out var underneath) && underneath.Origin == definition.Origin)
            {
                model.Classes[name] = definition with { BasedOn = basis };
            }
        }
        // This must run before the pruning. If a and b were based on each other with the same
        // value, each would drop it as inherited from the other, and both would lose it.
        model.BreakCycles();
        // Own declarations that only repeat what the basis chain provides are dropped.
        foreach (var name in basisOf.Keys.Where(n => model.Classes.TryGetValue(n, out var d) && d.BasedOn is not null).ToDictionary(n => n, model.InheritedOf, StringComparer.Ordinal))
        {
            var (key, from) = name;
            var definition = model.Classes[key];
            model.Classes[key] = definition with { Own = definition.Own.Where(p => !from.TryGetValue(p.Key, out var vector) || vector != p.Value).ToDictionary(p => p.Key, p => p.Value) };
        }
        return model;
    }

    /// <summary>The note comment directly above a <c>&lt;class&gt;</c> element, if that is what precedes it.</summary>
    /// <remarks>
    /// Only whitespace may stand between them; a comment that is not a note, or any other content, ends the search.
    /// </remarks>
    internal static (AxtComment Comment, StyleNote Note)? XmlNoteOf(AxtElement element)
    {
        if (element.Parent is not AxtElement owner)
        {
            return null;
        }
        var nodes = owner.Nodes;
        int at = 0;
        while (at < nodes.Count && !ReferenceEquals(nodes[at], element))
        {
            at++;
        }
        for (int i = at - 1; i >= 0; i--)
        {
            if (nodes[i] is AxtText { IsWhitespace: true })
            {
                continue;
            }
            // The first node that is not whitespace decides; anything but a note comment gives no
            // note.
            return nodes[i] is AxtComment comment && StyleNote.Parse(comment.Value) is { } note ? (comment, note) : null;
        }
        return null;
    }

    /// <summary>Every property a class inherits from its basis chain, nearest basis last so it wins.</summary>
    public Dictionary<StyleProperty, string> InheritedOf(string name)
    {
        var result = new Dictionary<StyleProperty, string>();
        // Farthest first, so nearer bases overwrite it.
        foreach (var baseName in Ancestors(name).Reverse())
        {
            foreach (var (key, vector) in Classes[baseName].Own)
            {
                result[key] = vector;
            }
        }
        return result;
    }

    /// <summary>The classes a class is based on, nearest first.</summary>
    public IEnumerable<string> Ancestors(string name)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal) { name };
        // The seen set stops the walk at a loop, and a basis naming no class ends it.
        for (string? basis = Classes.TryGetValue(name, out var d) ? d.BasedOn : null;
            basis is not null && Classes.TryGetValue(basis, out var definition) && seen.Add(basis);
            basis = definition.BasedOn)
        {
            yield return basis;
        }
    }

    /// <summary>The classes that are based, directly or not, on the named class.</summary>
    public List<string> Descendants(string name) =>
        Order.Where(n => n != name && Ancestors(n).Contains(name, StringComparer.Ordinal)).ToList();

    /// <summary>Adds or replaces a definition.</summary>
    public void Add(ClassDefinition definition)
    {
        // A replaced class keeps its first place in Order.
        if (!Classes.ContainsKey(definition.Name))
        {
            Order.Add(definition.Name);
        }
        Classes[definition.Name] = definition;
    }

    /// <summary>Removes a definition.</summary>
    public void Remove(string name)
    {
        Classes.Remove(name);
        // Classes based on this one keep the name; their chains then end here.
        Order.Remove(name);
    }

    /// <summary>A model a dialog may edit without the document knowing.</summary>
    public ClassModel Clone()
    {
        var copy = new ClassModel();
        foreach (var name in Order)
        {
            var definition = Classes[name];
            // The dictionary is copied because a with-expression shares it, and Read changes Own
            // dictionaries in place.
            copy.Add(definition with { Own = new(definition.Own) });
        }
        return copy;
    }

    /// <summary>The <c>&lt;?garrarix-style?&gt;</c> notes in a <c>&lt;styles&gt;</c> element, by class.</summary>
    internal static Dictionary<string, Dictionary<string, string>> PiNotes(AxtElement styles)
    {
        var notes = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        foreach (var pi in styles.Nodes.OfType<AxtProcessingInstruction>().Where(static p => p.Target == "garrarix-style"))
        {
            var note = DocumentStyles.PiAttributes(pi.Data);
            if (note.TryGetValue("class", out var name))
            {
                // A later instruction for the same class replaces an earlier one.
                notes[name] = note;
            }
        }
        return notes;
    }

    /// <summary>
    /// Clears an inheritance link whose chain returns to the class starting it - a loop would otherwise
    /// hang every walk of the chain.
    /// </summary>
    private void BreakCycles()
    {
        foreach (var start in Order)
        {
            var seen = new HashSet<string>(StringComparer.Ordinal) { start };
            string? basis = Classes[start].BasedOn;
            // A basis naming no class ends the walk and does not count as a loop.
            while (basis is not null && Classes.ContainsKey(basis))
            {
                if (!seen.Add(basis))
                {
                    // Only the starting class loses its link, and classes are visited in document
                    // order.
                    Classes[start] = Classes[start] with { BasedOn = null };
                    break;
                }
                basis = Classes.TryGetValue(basis, out var definition) ? definition.BasedOn : null;
            }
        }
    }
}
