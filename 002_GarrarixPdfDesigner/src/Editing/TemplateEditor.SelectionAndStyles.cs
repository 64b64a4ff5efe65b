using System.Globalization;
using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Templates.Syntax;

namespace Garrarix.Pdf.Designer.Editing;

/// <summary>
/// Edits a template model in place, keeping the <see cref="AxtDocument"/> as the single copy of the content: the source, the
/// preview and the style model are all reloaded from it rather than being kept in step by hand. Nothing here touches the view.
/// </summary>
public sealed partial class TemplateEditor
{
    /// <summary>
    /// Deletes the elements that were selected together. Together with their content, since taking out a header and leaving its
    /// text behind is not a delete. Stopping at the first one selected would silently change what was asked for, so the batch is
    /// removed in one step and one undo step; a single element goes through <see cref="Delete"/>.
    /// </summary>
    public EditResult? DeleteAll(IReadOnlyList<SourcePosition> positions)
    {
        ArgumentNullException.ThrowIfNull(positions);
        var elements = Outermost(positions);
        if (elements.Count == 0) return null;
        // A single element goes through Delete so it gets that method's label and handling.
        if (elements.Count == 1) return Delete(PositionOf(elements[0]));
        if (elements.Any(e => e.Parent is not AxtElement))
            throw new InvalidOperationException("The root element cannot be deleted.");

        var selected = new HashSet<AxtElement>(elements, ReferenceEqualityComparer.Instance);
        // The cursor has to land somewhere specific. Left where it was, the preview hunts for a node that is gone and settles on an
        // earlier one, so deleting the last group would select the group before it and leave the delete button pressable. The
        // element that followed the batch is used, falling back to the one just before it, then to whatever holds them.
        AxtElement? next = null;
        // The elements are sorted by position, so elements[^1] is the last in the document. The
        // search walks forward past any selected siblings, then backward from the first, then
        // falls back to the parent.
        for (var sibling = Sibling(elements[^1], true); sibling is not null && next is null; sibling = Sibling(sibling, true))
            next = selected.Contains(sibling) ? null : sibling;
        for (var sibling = Sibling(elements[0], false); sibling is not null && next is null; sibling = Sibling(sibling, false))
            next = selected.Contains(sibling) ? null : sibling;
        // The check above guarantees every parent is an element, so this cast cannot yield a
        // document.
        next ??= (AxtElement?)elements[0].Parent;
        return Apply(string.Create(CultureInfo.InvariantCulture, $"Delete {elements.Count} elements"), PositionOf(elements[0]), () =>
            {
                // Outermost has dropped nested selections, so nothing here is removed twice
                // through an ancestor.
                foreach (var element in elements) element.Remove();
                return next;
            });
    }

    /// <summary>
    /// Returns the source of the selected elements as markup, in document order and without what comes after them. Meant for
    /// putting elements somewhere else, such as another document or a reusable piece.
    /// </summary>
    public string MarkupOfAll(IReadOnlyList<SourcePosition> positions)
    {
        ArgumentNullException.ThrowIfNull(positions);
        return string.Join(NewlineOf(), Outermost(positions).Select(MarkupOf));
    }

    /// <summary>
    /// Drops every selection that is inside another one, since removing a group removes what is inside it and the rest of a
    /// batch should not be read as something that is still there. Document order is kept, so the batch lands where the parts do.
    /// </summary>
    private List<AxtElement> Outermost(IReadOnlyList<SourcePosition> positions)
    {
        var all = new HashSet<AxtElement>(ReferenceEqualityComparer.Instance);
        foreach (var position in positions)
            if (ElementAt(position) is { } element) all.Add(element);
        // Positions that resolve to the same element collapse in the reference set. An empty
        // result makes DeleteAll return null and MarkupOfAll return an empty string.
        return [.. all.Where(e => !all.Any(other => !ReferenceEquals(other, e) && BelongsTo(e, other)))
                      .OrderBy(e => e.NameSpan.Start)];
    }

    // ========================================================================== The model against the text around it ==========

    /// <summary>
    /// Reloading the document gives every element a new instance, so an element the user had marked came out of the round trip
    /// as a new, unmarked one and everything keyed by it lost its subject. The marked elements are carried over from the old tree
    /// to the new one, and those that cannot be found again are dropped.
    /// </summary>
    private void RetagAfterReload(AxtDocument before)
    {
        // With nothing marked, or the same document instance, there is nothing to carry over.
        if (tags.Count == 0 || ReferenceEquals(before, Document)) return;
        var old = TreeOrder(before);
        var fresh = TreeOrder(Document);
        // The shape counts as unchanged only when both walks have the same length and match name
        // and depth at every step. Only then does an old index point to the same element in the
        // fresh walk.
        var stayed = old.Count == fresh.Count
            && old.Zip(fresh).All(p => p.First.name == p.Second.name && p.First.depth == p.Second.depth);

        // Identity first, so an edit that left every matching element where it was changes nothing. When the shape changed, the old
        // position is walked back over the edit: an element whose name lies before it is where it was, one after it moved by
        // exactly the difference, and one whose name the edit touched did not survive. Anything that did not survive is forgotten
        // rather than carried to whatever reused the place, which a name alone could not tell apart.
        var oldIndex = new Dictionary<AxtElement, int>(ReferenceEqualityComparer.Instance);
        for (var i = 0; i < old.Count; i++) oldIndex[old[i].element] = i;

        Func<AxtElement, AxtElement?> carryOver;
        if (stayed) carryOver = e => oldIndex.TryGetValue(e, out var i) ? fresh[i].element : null;
        else
        {
            var oldText = before.ToString();
            var newText = Document.ToString();
            var prefix = 0;
            var shared = Math.Min(oldText.Length, newText.Length);
            while (prefix < shared && oldText[prefix] == newText[prefix]) prefix++;
            var suffix = 0;
            while (suffix < shared - prefix && oldText[^(suffix + 1)] == newText[^(suffix + 1)]) suffix++;
            var byOffset = fresh.ToDictionary(e => e.element.NameSpan.Start, e => e.element);
            carryOver = e =>
            {
                if (!oldIndex.ContainsKey(e)) return null;
                var start = e.NameSpan.Start;
                // Worked example: the old text is 200 long, the new one 212, with a shared prefix
                // of 40 and a shared suffix of 60. A name at 30 that is 5 long ends by 35, inside
                // the prefix, so it stays at 30. A name at 150 lies at or past 140 (200 − 60), so
                // it maps to 150 − 200 + 212 = 162. Anything in between gets −1 and is dropped.
                var expected = start + e.Name.Length <= prefix ? start
                    : start >= oldText.Length - suffix ? start - oldText.Length + newText.Length
                    : -1;
                // The name must match as well as the offset, so a different element that happens
                // to start at the expected offset is not taken as the old one.
                return expected >= 0 && byOffset.TryGetValue(expected, out var found) && found.Name == e.Name ? found : null;
            };
        }
        // The entries are walked over a copy, since each of them is replaced as it goes.
        foreach (var (name, elements) in tags.ToList())
        {
            var kept = new List<AxtElement>();
            foreach (var element in elements)
            {
                var remaining = carryOver(element);
                // Two old entries that carry over to the same new element are kept once.
                if (remaining is not null && !kept.Contains(remaining)) kept.Add(remaining);
            }
            // A name whose elements all went stays in the table with an empty list.
            tags[name] = kept;
        }
    }

    /// <summary>Every element with its name and nesting depth, root first, for telling a kept element from one that went.</summary>
    private static List<(AxtElement element, string name, int depth)> TreeOrder(AxtDocument document)
    {
        var result = new List<(AxtElement, string, int)>();
        if (document.Root is not { } root) return result;
        var pending = new Stack<(AxtElement element, int depth)>();
        pending.Push((root, 0));
        while (pending.Count > 0)
        {
            var (element, depth) = pending.Pop();
            result.Add((element, element.Name, depth));
            // Children are pushed last first, so walking the stack keeps them in document order.
            var children = element.Elements().ToList();
            for (var i = children.Count - 1; i >= 0; i--) pending.Push((children[i], depth + 1));
        }
        return result;
    }

    // ========================================================================== Styles ========================================

    /// <summary>What the template's named formattings are, and which of them can be adjusted.</summary>
    public DocumentStyles ReadStyles() => DocumentStyles.Read(Document);

    /// <summary>
    /// Sets one or more settings of a named formatting. A formatting defined in the template is rewritten where it is defined; a
    /// built in one is written through the style writer. Nothing is done when every value already matches what is there.
    /// </summary>
    public EditResult? SetStyle(string key, IReadOnlyList<KeyValuePair<StyleProperty, string>> changes)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        ArgumentNullException.ThrowIfNull(changes);

        var styles = ReadStyles();
        var style = styles.Find(key) ?? throw new InvalidOperationException($"The template has no style {key}.");
        if (style.ReadOnlyReason is { } reason) throw new InvalidOperationException(reason);

        // Every value is checked before anything is written, so a bad one leaves the template untouched.
        var parsed = changes.Select(c => (property: c.Key, value: StyleValues.Parse(c.Key, c.Value))).ToList();
        // Only the first invalid value's error is reported, and it is thrown before Apply, so no
        // undo step is made.
        if (parsed.FirstOrDefault(p => !p.value.IsValid).value is { Error: { } error })
            throw new ArgumentException(error, nameof(changes));
        // A setting the style does not hold compares as null. A parsed null value therefore means
        // removal, as handled in Write.
        var normalized = parsed.Where(p => (style.Own.TryGetValue(p.property, out var had) ? had : null) != p.value.Value)
            .Select(p => new KeyValuePair<StyleProperty, string>(p.property, p.value.Value)).ToList();
        if (normalized.Count == 0) return null;      // The change set already matched what is there.

        return Apply($"Modify style {style.Name}", null, Write);

        AxtNode? Write()
        {
            var writer = new StyleWriter(this, styles);
            if (style.BuiltIn is { } builtIn) writer.SetBuiltIn(builtIn, style.Origin, normalized);
            else
            {
                var model = writer.Current.Clone();
                var own = model.Classes[key].Own;
                foreach (var (property, value) in normalized)
                    if (value is null) own.Remove(property);
                    else own[property] = value;
                writer.Sync(model);
            }
            writer.Commit();
            return null;                      // Writing the text is the change, and it selects nothing.
        }
    }

    /// <summary>
    /// Gives a template a set of named formattings, adjusting each built in one that it can edit to the set and leaving whatever
    /// else it has alone. Each one is reduced to the settings in it that differ, and a template in which none differ has nothing
    /// to undo.
    /// </summary>
    public EditResult? ApplyTheme(StyleTheme theme)
    {
        ArgumentNullException.ThrowIfNull(theme);

        var styles = ReadStyles();
        if (!theme.Styles.Any(t =>
                styles.Find(t.Key) is { } style && style.CanEdit
                    && (style.Own.Count != t.Value.Count
                        || t.Value.Any(s => !style.Own.TryGetValue(s.Key, out var was) || was != s.Value))))
            return null;

        return Apply($"Apply the style set {theme.Name}", null, Write);

        AxtNode? Write()
        {
            var writer = new StyleWriter(this, styles);
            foreach (var (key, settings) in theme.Styles)
            {
                var style = styles.Find(key);
                // Styles that are not built in, or cannot be edited, are left alone.
                if (style?.BuiltIn is not { } builtIn || !style.CanEdit) continue;

                // Settings the style has but the theme lacks are removed by passing a null value,
                // then the differing ones are set. Own {A:1, B:2} with theme {A:1, C:3} gives
                // B:null, C:3.
                var changes = style.Own.Keys.Where(p => !settings.ContainsKey(p)).Select(p => new KeyValuePair<StyleProperty, string>(p, null))
                    .Concat(from s in settings where !style.Own.TryGetValue(s.Key, out var was) || was != s.Value
                            select new KeyValuePair<StyleProperty, string>(s.Key, s.Value)).ToList();
                if (changes.Count > 0) writer.SetBuiltIn(builtIn, style.Origin, changes);
            }
            writer.Commit();
            return null;
        }
    }

    /// <summary>
    /// Defines a new named formatting and gives it to the selected elements. <paramref name="basedOn"/> is the formatting the new
    /// one is built on, which decides its origin (see <see cref="StyleOrigin"/>).
    /// </summary>
    public EditResult? CreateStyle(string name, IReadOnlyDictionary<StyleProperty, string> settings, string? basedOn = null, IReadOnlyList<SourcePosition>? applyTo = null)
    {
        ArgumentNullException.ThrowIfNull(settings);

        var styles = ReadStyles();
        CheckNewName(styles, name);
        var existing = ClassModel.Read(Document);
        if (basedOn is not null && !existing.Classes.ContainsKey(basedOn))
            throw new InvalidOperationException($"There is no style {basedOn} to base the new style on.");
        // A new style takes the origin of the style it is based on. Without one, the origin
        // follows the template's style form.
        var origin = basedOn is not null ? existing.Classes[basedOn].Origin
            : styles.Form == StyleForm.Xml ? StyleOrigin.Xml : StyleOrigin.Css;

        // The elements are resolved before the edit, while the positions still describe the
        // current text. Positions that resolve to no element are left out.
        List<AxtElement> elements = [.. (applyTo ?? []).Select(ElementAt).OfType<AxtElement>()];
        return Apply($"New style {name}",
            applyTo is { Count: > 0 } ? applyTo[0] : null,
            () =>
            {
                var writer = new StyleWriter(this, styles);
                var model = writer.Current.Clone();
                model.Add(new ClassDefinition(name, basedOn, origin,
                    new Dictionary<StyleProperty, string>(settings)));
                writer.Sync(model);
                writer.Commit();

                foreach (var element in elements) SetStyleClass(element, name, model);
                return elements.FirstOrDefault();
            });
    }

    /// <summary>
    /// Gives the selected element a new named formatting holding whatever it has adjusted in place, and clears that adjustment so
    /// the element picks the formatting up. The source is left looking the same; only where the attributes come from changes.
    /// </summary>
    public EditResult? NewStyleFromSelection(SourcePosition position, string name)
    {
        var element = ElementAt(position) ?? throw new InvalidOperationException("Select an element first.");
        CheckTakesClass(element);
        var styles = ReadStyles();
        CheckNewName(styles, name);

        var existing = ClassModel.Read(Document);
        // The last custom class the element carries becomes the base of the new style.
        var basedOn = CustomClassesOf(element, existing).LastOrDefault();
        // The adjustment is read before Apply, since it is cleared inside the edit.
        var settings = OwnFormatting(element);
        var origin = basedOn is not null ? existing.Classes[basedOn].Origin
            : styles.Form == StyleForm.Xml ? StyleOrigin.Xml : StyleOrigin.Css;

        return Apply($"New style {name} from the selection", position, () =>
        {
            var writer = new StyleWriter(this, styles);
            var model = writer.Current.Clone();
            model.Add(new ClassDefinition(name, basedOn, origin, settings));
            writer.Sync(model);
            writer.Commit();

            // The adjustment became the formatting; clearing it leaves the element exactly as it looked.
            ClearOwnFormatting(element);
            SetStyleClass(element, name, model);
            return element;
        });
    }

    /// <summary>
    /// Changes the formatting the selected element is drawn with to match the element: every setting it has adjusted in place is
    /// copied into that formatting, and the adjustment is cleared. The selection is on one element, so this reaches only the
    /// elements that share the formatting elsewhere. Nothing is changed when the element has adjusted nothing in place.
    /// </summary>
    public EditResult? UpdateStyleFromSelection(SourcePosition position)
    {
        var element = ElementAt(position) ?? throw new InvalidOperationException("Select an element first.");
        var key = StyleKeyOf(element) ?? throw new InvalidOperationException($"<{element.Name}> has no style to update.");
        var styles = ReadStyles();
        var style = styles.Find(key) ?? throw new InvalidOperationException($"The template has no style {key}.");
        if (style.ReadOnlyReason is { } reason) throw new InvalidOperationException(reason);

        var settings = OwnFormatting(element);
        // No adjustment means no change and no undo step.
        if (settings.Count == 0) return null;

        return Apply($"Update style {style.Name} to match the selection", position, () =>
        {
            var writer = new StyleWriter(this, styles);
            var changes = settings.Select(s => new KeyValuePair<StyleProperty, string>(s.Key, s.Value)).ToList();
            if (style.BuiltIn is { } builtIn) writer.SetBuiltIn(builtIn, style.Origin, changes);
            else
            {
                var model = writer.Current.Clone();
                // Only the adjusted settings are overwritten; others already in the style are
                // kept.
                foreach (var (property, value) in settings) model.Classes[key].Own[property] = value;
                writer.Sync(model);
            }
            writer.Commit();

            // The adjustment is now the formatting, so it is cleared and every element sharing the formatting changes with it.
            ClearOwnFormatting(element);
            return element;
        });
    }
}
