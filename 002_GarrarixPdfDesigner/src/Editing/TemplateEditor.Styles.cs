/*
 * Implements the editor's style operations: applying, renaming, duplicating, deleting and rebasing
 * named styles, counting class uses, and reading an element's style key and own formatting. Each
 * mutating method first validates against a ClassModel read from Document (and, where needed,
 * ReadStyles). It then hands Apply a label, a position and a closure that performs the change.
 * Inside the closures, style definitions go through a StyleWriter that is synced and committed
 * before element class tokens are rewritten. Class attributes are treated as space-separated
 * tokens compared ordinally, and a class value containing '{' is either refused or left untouched.
 */
namespace Garrarix.Pdf.Designer.Editing;

using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Templates.Syntax;
using Garrarix.Pdf.Templates;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using System;

public sealed partial class TemplateEditor
{
    /// <summary>
    /// Replaces each selected element's document style classes and quote class with name. Returns
    /// null when no element would change. Every check runs before Apply, so one unknown style or
    /// unsuitable element aborts the whole call with nothing edited.
    /// </summary>
    public EditResult ApplyStyle(IReadOnlyList<SourcePosition> positions, string name)
    {
        ArgumentNullException.ThrowIfNull(positions);
        var model = ClassModel.Read(Document);
        if (!model.Classes.ContainsKey(name))
        {
            throw new InvalidOperationException($"There is no style {name}.");
        }

        // Positions whose ElementAt result is not an AxtElement are dropped. If none remain,
        // changing is empty and null is returned, so elements[0] below is never read from an empty
        // list.
        var elements = positions.Select(ElementAt).OfType<AxtElement>().ToList();
        foreach (var element in elements)
        {
            // Validation covers all elements first; throwing midway through the closure instead
            // would leave some elements restyled.
            CheckTakesClass(element);
        }

        // A missing class attribute compares as the empty string. Only elements whose class text
        // would actually differ are rewritten; an element already carrying exactly the wanted
        // tokens in that order is left alone.
        var changing = elements.Where(e => ClassesAfter(e, name, model) != (e.GetAttribute("class") ?? string.Empty)).ToList();
        return changing.Count == 0 ? null : Apply(
            $"Apply style {name}",
            positions[0],
            () =>
            {
                foreach (var element in changing)
                {
                    SetStyleClass(element, name, model);
                }

                return elements[0];
            });
    }

    /// <summary>
    /// Changes every style class and style definition using <paramref name="name"/> to <paramref name="newName"/>,
    /// as a single edit. Built-in styles cannot be renamed.
    /// </summary>
    public EditResult RenameStyle(string name, string newName)
    {
        ArgumentNullException.ThrowIfNull(newName);
        // Trimming happens before the equality test, so renaming "Title" to " Title " is a no-op
        // returning null.
        newName = newName.Trim();
        if (name == newName)
        {
            return null;
        }

        var styles = ReadStyles();
        var from = styles.Find(name);
        // A built-in style that exists but is not custom gets the same error as one that does not
        // exist.
        if (from is null || !from.IsCustom)
        {
            throw new InvalidOperationException($"There is no style {name} to rename.");
        }

        // Rejects an invalid name, or one that any existing style already uses, before the edit
        // starts.
        CheckNewName(styles, newName);
        return Apply(
            $"Rename style {name} to {newName}",
            null,
            () =>
            {
                var writer = new StyleWriter(this, styles);
                writer.RenameClass(name, newName);
                writer.Commit();
                // Runs after Commit, so the definitions are renamed first. Class values containing
                // '{' are skipped by ReplaceClassToken and keep the old name.
                foreach (var element in Document.Root?.Descendants() ?? [])
                {
                    ReplaceClassToken(element, name, newName);
                }

                return null;
            });
    }

    /// <summary>
    /// Copies the style's own formatting into a new style based on the same style as the original.
    /// </summary>
    public EditResult DuplicateStyle(string name, string newName)
    {
        if (!ClassModel.Read(Document).Classes.TryGetValue(name, out var from))
        {
            throw new InvalidOperationException($"There is no style {name} to copy.");
        }

        // Only Own formatting and BasedOn are copied, so inherited properties still come from the
        // same parent; the with-expression swaps CreateStyle's label for a duplicate label.
        return CreateStyle(newName, from.Own, from.BasedOn) with { Label = $"Duplicate style {name}" };
    }

    /// <summary>
    /// Deletes a style. Usages of it are removed unless a <paramref name="replacement"/> style is given
    /// instead; usages of the styles basing on it become based on what it was itself based on.
    /// </summary>
    public EditResult DeleteStyle(string name, string replacement = null)
    {
        var styles = ReadStyles();
        var model = ClassModel.Read(Document);
        if (!model.Classes.TryGetValue(name, out var deleted))
        {
            throw new InvalidOperationException($"There is no style {name} to delete.");
        }

        // A replacement equal to the deleted style, or not a known class, is refused rather than
        // silently dropping usages.
        if (replacement is not null && (replacement == name || !model.Classes.ContainsKey(replacement)))
        {
            throw new InvalidOperationException($"There is no style {replacement} to use instead.");
        }

        return Apply(
            $"Delete style {name}",
            null,
            () =>
            {
                var writer = new StyleWriter(this, styles);
                // Changes are made on a clone of the writer's current state and written back
                // through Sync.
                var desired = writer.Current.Clone();
                // ToList fixes the child names before the loop reassigns entries in
                // desired.Classes.
                foreach (var child in desired.Order.Where(n => desired.Classes[n].BasedOn == name).ToList())
                {
                    // A child keeps its own formatting, and inherits what the style was built on instead.
                    var own = new Dictionary<StyleProperty, string>(deleted.Own);
                    // Child values overwrite the copied ones. Example: deleted has Size 12 and
                    // Bold true, and the child has Size 10, so the child ends with Size 10, Bold
                    // true, based on the deleted style's parent.
                    foreach (var (property, value) in desired.Classes[child].Own)
                    {
                        own[property] = value;
                    }

                    desired.Classes[child] = desired.Classes[child] with { BasedOn = deleted.BasedOn, Own = own };
                }

                // Removal comes after every child is re-parented, so no remaining style is based
                // on the removed name.
                desired.Remove(name);
                writer.Sync(desired);
                writer.Commit();
                foreach (var element in Document.Root?.Descendants() ?? [])
                {
                    // With no replacement, the token maps to null and is filtered out, and an
                    // attribute left empty is removed entirely.
                    ReplaceClassToken(element, name, replacement);
                }

                return null;
            });
    }

    /// <summary>Sets the style the named style is based on; <c>null</c> bases it on none.</summary>
    public EditResult SetBasedOn(string name, string basedOn)
    {
        var styles = ReadStyles();
        var model = ClassModel.Read(Document);
        if (!model.Classes.TryGetValue(name, out var current))
        {
            throw new InvalidOperationException($"There is no style {name}.");
        }

        // Both null counts as equal too, so clearing an already unbased style is a no-op.
        if (current.BasedOn == basedOn)
        {
            return null;
        }

        if (basedOn is not null)
        {
            if (!model.Classes.TryGetValue(basedOn, out var target))
            {
                throw new InvalidOperationException($"There is no style {basedOn}.");
            }

            // Prevents a cycle. Example: A is based on B, so basing B on A is refused because A's
            // ancestors include B.
            if (basedOn == name || model.Ancestors(basedOn).Contains(name, StringComparer.Ordinal))
            {
                throw new InvalidOperationException($"{basedOn} is based on {name} already. A style cannot be based on itself.");
            }

            // Parent and child must share an Origin, so a CSS style cannot base itself on a
            // <styles> definition or the reverse.
            if (target.Origin != current.Origin)
            {
                throw new InvalidOperationException($"{basedOn} and {name} are written in different forms (CSS and <styles>). Base a style on one of the same form.");
            }
        }

        return Apply(
            basedOn is null ? $"Base style {name} on none" : $"Base style {name} on {basedOn}",
            null,
            () =>
            {
                var writer = new StyleWriter(this, styles);
                var desired = writer.Current.Clone();
                desired.Classes[name] = desired.Classes[name] with { BasedOn = basedOn };
                writer.Sync(desired);
                writer.Commit();
                return null;
            });
    }

    /// <summary>The number of elements that carry the class <paramref name="name"/>.</summary>
    public int CountStyleUses(string name)
    {
        var root = Document.Root;
        if (root is null)
        {
            return 0;
        }

        return root.Descendants().Count(e => ClassTokens(e).Contains(name, StringComparer.Ordinal));
    }

    /// <summary>For every class token in the document, the number of elements that carry it.</summary>
    public Dictionary<string, int> CountClassUses()
    {
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var element in Document.Root?.Descendants() ?? [])
        {
            // Distinct keeps class="a a" from counting one element twice for a.
            foreach (var token in ClassTokens(element).Distinct(StringComparer.Ordinal))
            {
                counts[token] = counts.GetValueOrDefault(token) + 1;
            }
        }

        return counts;
    }

    /// <summary>
    /// The style an element shows with: its last document class, else the built-in style of its kind
    /// (<c>@normal</c>, <c>@h1</c>, <c>@cell</c> and so on); <c>null</c> when none applies.
    /// </summary>
    public static string StyleKeyOf(AxtElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        // Prefixed elements and the root element never get a style key.
        if (!string.IsNullOrEmpty(element.Prefix) || element.Parent is null)
        {
            return null;
        }

        var root = element;
        // Climbs to the topmost element to reach its Document; a detached tree has none, so custom
        // classes are skipped.
        while (root.Parent is AxtElement parent)
        {
            root = parent;
        }

        if (root.Document is { } document
            && CustomClassesOf(element, ClassModel.Read(document)).LastOrDefault() is { } custom)
        {
            return custom;
        }

        if (ClassTokens(element).Contains(QuoteClass, StringComparer.Ordinal) && element.LocalName == "text")
        {
            return "@quote";
        }

        return element.LocalName switch
        {
            "text" => "@normal",
            "h1" or "h2" or "h3" or "h4" or "h5" or "h6" => "@" + element.LocalName,
            "heading" when ParagraphLevelOf(element) is int level && level > 0 => "@h" + level.ToString(CultureInfo.InvariantCulture),
            "caption" => "@caption",
            "list" => "@list",
            "item" when element.Parent is AxtElement { LocalName: "list" } => "@list",
            "table" => "@table",
            "cell" => element.Parent is AxtElement { Parent: AxtElement { LocalName: "head" } } ? "@table-header" : "@cell",
            "strong" => "@strong",
            "em" => "@em",
            _ => null,
        };
    }

    /// <summary>
    /// Collects formatting from the element's attributes via DocumentStyles.FromXml, merges
    /// declarations parsed from its style attribute, and drops Size on master.
    /// </summary>
    public static Dictionary<StyleProperty, string> OwnFormatting(AxtElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        var formatting = DocumentStyles.FromXml(element, true);
        var styleAttribute = element.GetAttribute("style");
        if (styleAttribute is { Length: > 0 })
        {
            // Inline declarations are wrapped as CssDeclaration with zero for the four numeric
            // arguments.
            DocumentStyles.Merge(formatting, TextFormat.ParseCss(styleAttribute).Select(d => new CssDeclaration(d.Name, d.Value, 0, 0, 0, 0)));
        }

        if (element.LocalName == "master")
        {
            // Keeps master consistent with ClearOwnFormatting, which also leaves master's size
            // attribute in place.
            formatting.Remove(StyleProperty.Size);
        }

        return formatting;
    }

    /// <summary>Whether the element's definition has a <c>class</c> attribute.</summary>
    public static bool TakesClass(AxtElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        // True when any registry definition with the element's local name lists a class attribute;
        // prefixed and root elements are never eligible.
        return string.IsNullOrEmpty(element.Prefix) && element.Parent is not null
            && Registry.Value.Elements
                .Where(d => d.Name == element.LocalName)
                .SelectMany(d => d.Attributes)
                .Any(a => a.Name == "class");
    }

    private static void CheckTakesClass(AxtElement element)
    {
        if (!TakesClass(element))
        {
            throw new InvalidOperationException($"<{element.Name}> takes no style. Select a paragraph, a heading, a cell or a box.");
        }

        // A '{' marks a class filled from data, which a style edit here could not rewrite
        // reliably.
        if ((element.GetAttribute("class") ?? string.Empty).Contains('{', StringComparison.Ordinal))
        {
            throw new InvalidOperationException($"The class of this element comes from the data ({element.GetAttribute("class")}). Change it in the source.");
        }
    }

    private static void CheckNewName(DocumentStyles styles, string name)
    {
        var problem = DocumentStyles.NameProblem(name);
        if (problem is not null)
        {
            throw new InvalidOperationException(problem);
        }

        if (styles.Find(name) is not null)
        {
            throw new InvalidOperationException($"There is a style {name} already. Pick another name.");
        }
    }

    private static List<string> ClassTokens(AxtElement element)
        => (element.GetAttribute("class") ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();

    /// <summary>The document's own classes on <paramref name="element"/>, in the order written.</summary>
    private static IEnumerable<string> CustomClassesOf(AxtElement element, ClassModel model)
        => ClassTokens(element).Where(model.Classes.ContainsKey);

    /// <summary>
    /// The class attribute wanted once <paramref name="name"/> is applied: the element's style classes and the
    /// quote class replaced by it, other tokens kept.
    /// </summary>
    private static string ClassesAfter(AxtElement element, string name, ClassModel model)
    {
        // Example: class "note Title", with Title a style and note not, applying Body yields "note
        // Body"; the new style always ends up last, where StyleKeyOf reads it.
        var tokens = ClassTokens(element).Where(t => !model.Classes.ContainsKey(t) && t != QuoteClass).ToList();
        tokens.Add(name);
        return string.Join(' ', tokens);
    }

    private static void SetStyleClass(AxtElement element, string name, ClassModel model)
        => element.SetAttribute("class", ClassesAfter(element, name, model));

    private static void ReplaceClassToken(AxtElement element, string name, string replacement)
    {
        var attribute = element.GetAttribute("class");
        if (attribute is null || attribute.Contains('{', StringComparison.Ordinal))
        {
            return;
        }

        var tokens = ClassTokens(element);
        if (!tokens.Contains(name, StringComparer.Ordinal))
        {
            return;
        }

        // Distinct folds a duplicate: replacing a with b in "a b" gives "b", not "b b".
        var result = tokens.Select(t => t == name ? replacement : t).OfType<string>().Distinct(StringComparer.Ordinal).ToList();
        // An empty list removes the attribute instead of writing class="".
        if (result.Count == 0)
        {
            element.RemoveAttribute("class");
        }
        else
        {
            element.SetAttribute("class", string.Join(' ', result));
        }
    }

    /// <summary>Removes every property a style carries from the element — the plain formatting attributes and its <c>style</c>.</summary>
    private static void ClearOwnFormatting(AxtElement element)
    {
        foreach (var attribute in FormattingAttributes)
        {
            // master keeps its size, matching OwnFormatting, which excludes it.
            if (attribute == "size" && element.LocalName == "master")
            {
                continue;
            }

            element.RemoveAttribute(attribute);
        }

        var styleAttribute = element.GetAttribute("style");
        if (styleAttribute is { Length: > 0 })
        {
            // Declarations named in FormattingCss are stripped and the rest are kept; when
            // FormatCss gives null, the style attribute is removed.
            var kept = TextFormat.ParseCss(styleAttribute).Where(d => !FormattingCss.Contains(d.Name)).ToList();
            var value = TextFormat.FormatCss(kept);
            if (value is null)
            {
                element.RemoveAttribute("style");
            }
            else
            {
                element.SetAttribute("style", value);
            }
        }
    }
}
