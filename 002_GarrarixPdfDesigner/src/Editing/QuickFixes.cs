/*
 * Turns template diagnostics into corrective source edits. For finds the element at the
 * diagnostic's line and column, then picks a branch by diagnostic code; each Add helper appends
 * QuickFix entries in preference order. Each entry holds a delegate that runs later against a
 * TemplateEditor. The delegates capture source positions and names rather than element objects,
 * and several re-read the element through editor.ElementAt and return null when it no longer
 * matches. Name suggestions come from Closest, which uses a case-insensitive edit distance that
 * counts swapped neighbours as one edit, scales its limit with name length, and refuses ties.
 */
using System.Globalization;
using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Templates;
using Garrarix.Pdf.Templates.Syntax;

namespace Garrarix.Pdf.Designer.Editing;

/// <summary>
/// Source fixes for diagnostics.
///
/// <para>Every fix is an edit through <see cref="TemplateEditor"/> that re-resolves
/// its target before it applies, and yields nothing when the target has gone.</para>
/// </summary>
public static class QuickFixes
{
    /// <summary>The element a problem points at, from the typed document.</summary>
    public static AxtElement? ElementOf(AxtDocument document, PreviewDiagnostic problem)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(problem);

        // Diagnostics without a location, or whose line is past the end of the document, have no
        // element. A column of zero or less is clamped to 1, so a diagnostic that points at a
        // whole line still resolves to the element on that line.
        if (!problem.HasLocation || problem.Line > document.LineCount)
            return null;

        try
        {
            return document.FindElement(problem.Line, Math.Max(1, problem.Column));
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    /// <summary>The fixes for a problem, in preference order.</summary>
    public static IReadOnlyList<QuickFix> For(AxtDocument document, PreviewDiagnostic problem)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(problem);

        var element = ElementOf(document, problem);
        // Without an element no code gets any fix, so every branch below can assume a non-null
        // element.
        if (element is null)
            return Array.Empty<QuickFix>();

        // The attribute is looked up at the same location. The AXT0104 and AXT0106 branches use it
        // only when its Parent is this element, so they never edit an attribute that belongs to
        // another element through this element's position.
        var attribute = AttributeAt(document, problem);
        var fixes = new List<QuickFix>();

        // Codes not listed here fall through and yield an empty list. Within a branch, the order
        // of the Add calls is the preference order the summary promises.
        switch (problem.Code)
        {
            case "AXT0102":
                AddElementNameFix(fixes, element);
                break;

            case "AXT0104":
                if (attribute is not null && attribute.Parent == element)
                    AddAttributeNameFixes(fixes, element, attribute);
                break;

            case "AXT0106":
                if (attribute is not null && attribute.Parent == element)
                    AddChoiceFix(fixes, element, attribute);
                break;

            case "AXT0107":
                AddClassFixes(fixes, document, element);
                break;

            case "AXT0108":
                AddRequiredAttributeFixes(fixes, element);
                break;

            case "AXT0114":
                AddMasterFix(fixes, document, element);
                break;

            case "DSG0541":
                AddOverlapFixes(fixes, document, element, problem);
                break;

            case "DSG0701":
                if (element.LocalName == "page-break")
                {
                    // The position is captured now, and the delegate checks at apply time that a
                    // page-break still sits there before renaming it.
                    var position = TemplateEditor.PositionOf(element);
                    fixes.Add(new QuickFix(
                        "Make it a blank page",
                        editor =>
                        {
                            var current = editor.ElementAt(position);
                            if (current is null || current.LocalName != "page-break")
                                return null;
                            return editor.RenameElement(position, "blank-page");
                        }));
                }
                break;
        }

        return fixes;
    }

    /// <summary>The closest known name, when one is within a sensible edit distance.</summary>
    public static string? Closest(string name, IEnumerable<string> known)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(known);

        // Beyond this a "suggestion" is noise, not help.
        var threshold = name.Length <= 4 ? 1 : name.Length <= 8 ? 2 : 3;

        // With the threshold above, "colr" (length 4) allows 1 edit, so "color" qualifies.
        // "backgroud" (length 9) allows 3 edits.
        string? best = null;
        var bestDistance = int.MaxValue;
        var ambiguous = false;

        // Distinct keeps a name that is listed twice from counting as a tie with itself. Case
        // variants such as "Color" and "color" stay separate and, at equal distance, make the
        // result ambiguous.
        foreach (var candidate in known.Distinct(StringComparer.Ordinal))
        {
            // The exact ordinal match is skipped, but a candidate that differs only in case has
            // distance 0 and wins. For example, "Header" is suggested as "header".
            if (candidate.Length == 0 || candidate == name)
                continue;

            var distance = Distance(name.ToLowerInvariant(), candidate.ToLowerInvariant());
            if (distance > threshold)
                continue;

            // A strictly closer candidate clears an earlier tie, so only a tie at the final best
            // distance suppresses the suggestion. For example, "widht" gives "width" at distance 1
            // even when "wide" is at 2.
            if (distance < bestDistance)
            {
                best = candidate;
                bestDistance = distance;
                ambiguous = false;
            }
            else if (distance == bestDistance)
            {
                ambiguous = true;
            }
        }

        // Two equally-plausible suggestions are no suggestion at all.
        return ambiguous ? null : best;
    }

    // ---- fixes ---------------------------------------------------------------

    private static void AddOverlapFixes(
        List<QuickFix> fixes,
        AxtDocument document,
        AxtElement element,
        PreviewDiagnostic problem)
    {
        var related = problem.Related
                             .Where(p => p.Line > 0 && p.Line <= document.LineCount)
                             .ToList();

        if (related.Count > 0)
        {
            // The title reads "the element" for one match and, for example, "the 3 elements" for
            // three.
            var subject = related.Count == 1
                ? "the element"
                : "the " + related.Count.ToString(CultureInfo.InvariantCulture) + " elements";

            fixes.Add(new QuickFix(
                "Remove " + subject + " under the " + element.Name,
                editor => editor.DeleteAll(related)));
        }

        // Moving the flow below it is one edit, offered only when the offset is known.
        if (related.Count > 0 && problem.RelatedOffset > 0d)
        {
            // Only the first related element gets the extra space. Shifting it pushes the flow
            // that follows it.
            var first = related[0];
            var offset = problem.RelatedOffset;

            fixes.Add(new QuickFix(
                "Move the flow below the " + element.Name,
                editor =>
                {
                    var current = editor.ElementAt(first);
                    if (current is null)
                        return null;

                    var existing = current.GetAttribute("space-before");

                    // A value we cannot read is not one we are allowed to rewrite.
                    if (!string.IsNullOrEmpty(existing)
                        && !Lengths.TryParse(existing, out _))
                        return null;

                    // An empty or missing space-before counts as 0. For example, an existing value
                    // that parses to 5 mm plus an offset of 12 is written as ToMillimetres(17), so
                    // the offset is taken to be millimetres.
                    var base_ = Lengths.TryParse(existing, out var millimetres) ? millimetres : 0d;

                    return editor.SetAttributes(
                        first,
                        "Move the flow below the " + element.Name,
                        [new("space-before", Lengths.ToMillimetres(base_ + offset))]);
                }));
        }

        // Without its standard, an address window is put in the flow.
        if (element.LocalName == "address-window")
        {
            var standard = element.GetAttribute("standard");
            // This fix is offered only when there is a standard value to clear.
            if (!string.IsNullOrEmpty(standard))
            {
                var position = TemplateEditor.PositionOf(element);
                fixes.Add(new QuickFix(
                    "Put the address window in the flow",
                    editor => editor.SetAttributes(
                        position,
                        "Put the address window in the flow",
                        [new("standard", null)])));
            }
        }
    }

    /// <summary>
    /// For calls this only after ElementOf has succeeded, so the line range has already been
    /// checked. Out-of-range positions again mean no attribute.
    /// </summary>
    private static AxtAttribute? AttributeAt(AxtDocument document, PreviewDiagnostic problem)
    {
        try
        {
            return document.FindAttribute(problem.Line, Math.Max(1, problem.Column));
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    // The name is offered only while the element is still where the
    // diagnostic found it - otherwise it would be a guess.
    private static void AddElementNameFix(List<QuickFix> fixes, AxtElement element)
    {
        IReadOnlyList<string> expected;

        // Candidates are the children the parent allows, when the parent is an element with a
        // non-empty list. Otherwise they are every non-custom element name in a freshly built
        // default registry.
        if (element.Parent is AxtElement { LocalName: { } parentName } parent
            && ElementCatalog.AllowedChildren(parentName) is { Count: > 0 } children)
        {
            expected = children;
        }
        else
        {
            expected = TemplateElementRegistry.CreateDefault()
                .Elements.Where(d => !d.IsCustom)
                .Select(d => d.Name).ToList();
        }

        // With no suggestion, or an ambiguous one, this code adds no fix at all.
        var suggestion = Closest(element.LocalName, expected);
        if (suggestion is null)
            return;

        var position = TemplateEditor.PositionOf(element);
        var old = element.LocalName;

        fixes.Add(new QuickFix(
            "Change <" + old + "> to <" + suggestion + ">",
            editor =>
            {
                // Re-resolve: an earlier fix may already have renamed it.
                if (editor.ElementAt(position) is not { LocalName: var current } || current != old)
                    return null;

                return editor.RenameElement(position, suggestion);
            }));
    }

    private static void AddAttributeNameFixes(
        List<QuickFix> fixes,
        AxtElement element,
        AxtAttribute attribute)
    {
        var position = TemplateEditor.PositionOf(element);
        var name = attribute.Name;

        // A prefixed attribute gets no rename suggestion, only the removal below.
        if (attribute.Prefix.Length == 0)
        {
            // Only the names this element does not already carry are candidates.
            var definition = ElementCatalog.DefinitionOf(element);
            if (definition is not null)
            {
                // Names the element already carries are excluded, so a rename can never produce a
                // duplicate attribute. The query is evaluated inside Closest.
                var names = definition.Attributes.Select(a => a.Name)
                                      .Where(n => element.GetAttribute(n) is null);

                if (Closest(name, names) is { } suggestion)
                {
                    fixes.Add(new QuickFix(
                        "Change '" + name + "' to '" + suggestion + "'",
                        editor => editor.RenameAttribute(position, name, suggestion)));
                }
            }
        }

        // Removal is always offered, after any rename, so the rename stays the preferred fix.
        fixes.Add(new QuickFix(
            "Remove the attribute '" + name + "'",
            editor => editor.SetAttribute(position, name, null)));
    }

    private static void AddChoiceFix(
        List<QuickFix> fixes,
        AxtElement element,
        AxtAttribute attribute)
    {
        if (attribute.Prefix.Length > 0)
            return;

        // The definition is matched on LocalName, while the edit below uses the full Name.
        var definition = ElementCatalog.DefinitionOf(element)
                                       ?.Attributes.FirstOrDefault(a => a.Name == attribute.LocalName);

        // Attributes without an enumerated list of values get no choice fix.
        if (definition?.Values is not { Count: > 0 } values)
            return;

        // A value with markers or spaces in it is not a typo.
        if (attribute.Value.Contains('{', StringComparison.Ordinal)
            || attribute.Value.Trim().Contains(' ', StringComparison.Ordinal))
        {
            return;
        }

        // The value is trimmed before comparing, so surrounding spaces do not count as edits.
        if (Closest(attribute.Value.Trim(), values) is not { } suggestion)
            return;

        var position = TemplateEditor.PositionOf(element);
        var name = attribute.Name;

        fixes.Add(new QuickFix(
            "Change " + name + " to '" + suggestion + "'",
            editor => editor.SetAttribute(position, name, suggestion)));
    }

    private static void AddClassFixes(
        List<QuickFix> fixes,
        AxtDocument document,
        AxtElement element)
    {
        var value = element.GetAttribute("class");
        // An empty class, or one containing markers, is left alone.
        if (string.IsNullOrEmpty(value) || value.Contains('{', StringComparison.Ordinal))
            return;

        var known = ClassesOf(document);
        // Only single spaces separate class names here. Repeated spaces yield no empty names.
        var names = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var position = TemplateEditor.PositionOf(element);

        // Once per name: a class that is written twice is one problem.
        foreach (var unknown in names.Where(n => !known.Contains(n)).Distinct(StringComparer.Ordinal))
        {
            // A suggestion already present in the list is skipped, since renaming to it would only
            // duplicate that class. The removal below is still offered.
            if (Closest(unknown, known) is { } closest && !names.Contains(closest))
            {
                fixes.Add(new QuickFix(
                    "Change the class '" + unknown + "' to '" + closest + "'",
                    editor => ReplaceClass(editor, position, unknown, closest)));
            }

            // Both fixes go through ReplaceClass, which re-reads the attribute when the fix is
            // applied.
            fixes.Add(new QuickFix(
                "Remove the class '" + unknown + "'",
                editor => ReplaceClass(editor, position, unknown, null)));
        }
    }

    private static void AddRequiredAttributeFixes(List<QuickFix> fixes, AxtElement element)
    {
        var definition = ElementCatalog.DefinitionOf(element);
        if (definition is null)
            return;

        var position = TemplateEditor.PositionOf(element);

        foreach (var attribute in definition.Attributes.Where(
                     a => a.Required && element.GetAttribute(a.Name) is null))
        {
            // The value comes from the default when there is one, otherwise from the first allowed
            // value. A required attribute with neither, or whose text is empty, gets no fix.
            var value = attribute.Default
                        ?? (attribute.Values is { Count: > 0 } values ? values[0] : null);

            // InvariantCulture keeps a numeric default from picking up the current culture's
            // separators.
            var text = value is null
                ? null
                : Convert.ToString(value, CultureInfo.InvariantCulture);

            if (string.IsNullOrEmpty(text))
                continue;

            var name = attribute.Name;

            fixes.Add(new QuickFix(
                "Add " + name + "=\"" + text + "\"",
                editor => editor.SetAttribute(position, name, text)));
        }
    }

    private static void AddMasterFix(
        List<QuickFix> fixes,
        AxtDocument document,
        AxtElement element)
    {
        var value = element.GetAttribute("master");
        if (string.IsNullOrEmpty(value) || document.Root is not { } root)
            return;

        // Candidates are the name attributes of the master elements under the root. OfType drops
        // masters without a name.
        var masters = root.Elements("master")
                          .Select(m => m.GetAttribute("name"))
                          .OfType<string>();

        if (Closest(value, masters) is not { } suggestion)
            return;

        var position = TemplateEditor.PositionOf(element);

        fixes.Add(new QuickFix(
            "Change master to '" + suggestion + "'",
            editor => editor.SetAttribute(position, "master", suggestion)));
    }

    /// <summary>
    /// The set is ordinal, so AddClassFixes treats "Header" as unknown when only "header" is
    /// defined, and Closest then suggests "header".
    /// </summary>
    private static HashSet<string> ClassesOf(AxtDocument document)
    {
        var names = new HashSet<string>(StringComparer.Ordinal);

        if (document.Root is { } root)
        {
            foreach (var styles in root.Elements("styles"))
            foreach (var style in styles.Elements("class"))
            {
                if (style.GetAttribute("name") is { Length: > 0 } name)
                    names.Add(name);
            }
        }

        return names;
    }

    // Reads the class again when the fix is applied: an earlier fix may already have changed it,
    // and then this one changes nothing.
    private static EditResult? ReplaceClass(TemplateEditor editor, SourcePosition position, string unknown, string? replacement)
    {
        // If the element or its class attribute is gone, or the unknown name was already replaced
        // by another fix, nothing is edited.
        var now = editor.ElementAt(position)?.GetAttribute("class")
                        ?.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (now is null || !now.Contains(unknown))
            return null;
        return editor.SetAttribute(position, "class", Replace(now, unknown, replacement));
    }

    private static string Replace(IEnumerable<string> names, string old, string? replacement)
    {
        // Passing null removes the name, and Distinct folds duplicates. For example, in "a b a",
        // replacing "a" with "c" gives "c b", and removing "a" gives "b".
        return string.Join(' ', names.Select(n => n == old ? replacement : n)
                                     .OfType<string>()
                                     .Distinct(StringComparer.Ordinal));
    }

    // ---- distance ------------------------------------------------------------

    private static int Distance(string a, string b)
    {
        // Each cell d[i, j] holds the edits needed to turn the first i characters of a into the
        // first j characters of b. Row 0 and column 0 are pure insertions and deletions.
        var d = new int[a.Length + 1, b.Length + 1];

        for (var i = 0; i <= a.Length; i++) d[i, 0] = i;
        for (var j = 0; j <= b.Length; j++) d[0, j] = j;

        for (var i = 1; i <= a.Length; i++)
        for (var j = 1; j <= b.Length; j++)
        {
            // For example, "colour" against "color" costs 1 (one deletion), and "widht" against
            // "width" costs 1 through the transposition step below.
            var cost = a[i - 1] == b[j - 1] ? 0 : 1;

            var best = Math.Min(
                Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1),
                d[i - 1, j - 1] + cost);

            // Transposition: "<wrod>" is one edit, not two.
            if (i > 1 && j > 1 && a[i - 1] == b[j - 2] && a[i - 2] == b[j - 1])
                best = Math.Min(best, d[i - 2, j - 2] + 1);

            d[i, j] = best;
        }

        // The bottom-right cell is the distance between the whole strings. Callers pass both
        // strings already lowercased.
        return d[a.Length, b.Length];
    }
}
