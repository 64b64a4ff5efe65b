using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using Garrarix.Pdf.Designer.Editing;
using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Templates;
using Garrarix.Pdf.Templates.Syntax;

namespace Garrarix.Pdf.Designer.ViewModels;

/// <summary>
/// What the Properties panel shows for the element the selection points at: its attributes as
/// text rows, its own text, and a plain description of what it is for.
/// <para>
/// It describes rather than decides. The facts are the document's: an element's attributes and
/// text, the diagnostics a check produced. This holds them for a view to show and turns an edit
/// back into a request. Nothing here checks the template, resolves a font, or measures anything,
/// because that is the compiler's job and a second check is the same rule twice with two answers.
/// </para>
/// </summary>
public sealed partial class PropertiesViewModel : ObservableObject
{
    private readonly Action<string, string> setAttribute;
    private readonly Action<string> setText;

    /// <summary>
    /// True while <see cref="Show"/> is filling the rows in, so writing the values it reads from
    /// the document back does not ask for an edit. Filling a panel from the document and editing
    /// the document from the panel are both assignments, and only one of them should be a change.
    /// </summary>
    private bool showing;

    /// <summary>
    /// Which rows are hidden. Keeping the set rather than the rows means <see cref="Show"/> can
    /// refill the panel without losing that, or asking the caller again on every selection change.
    /// </summary>
    private HashSet<string> hidden = new();

    public ObservableCollection<PropertyItem> Items { get; } = new();

    public PropertiesViewModel(Action<string, string> setAttribute, Action<string> setText)
    {
        ArgumentNullException.ThrowIfNull(setAttribute);
        ArgumentNullException.ThrowIfNull(setText);
        this.setAttribute = setAttribute;
        this.setText = setText;
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasElement), nameof(Heading))]
    public partial string ElementName { get; private set; } = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Heading), nameof(IsMultiple))]
    public partial int Count { get; private set; }

    public bool IsMultiple => Count > 1;

    [ObservableProperty]
    public partial string Description { get; private set; } = string.Empty;

    public bool HasElement => ElementName.Length > 0;

    public string Heading
    {
        get
        {
            if (!HasElement)
            {
                return string.Empty;
            }
            // For example, "3 elements selected" for a multiple selection, or "<image>" for one
            // element.
            return IsMultiple
                ? Count.ToString(CultureInfo.InvariantCulture) + " elements selected"
                : "<" + ElementName + ">";
        }
    }

    [ObservableProperty]
    public partial bool HasText { get; private set; }

    [ObservableProperty]
    public partial string Text { get; set; } = string.Empty;

    /// <summary>
    /// Fills the panel in from the selected element. <c>null</c> when nothing is selected.
    /// </summary>
    public void Show(AxtElement? element, string? text)
    {
        Show(element, text, Array.Empty<AxtElement>());
    }

    /// <summary>
    /// Fills the panel in from the element being edited, together with the others selected when
    /// there was more than one, so a change applies to all of them and only the properties they
    /// all have are shown. <paramref name="element"/> is the element the text and a reset refer
    /// to.
    /// </summary>
    public void Show(AxtElement? element, string? text, IReadOnlyList<AxtElement> others)
    {
        // Asserted because a panel that quietly showed the wrong element would have the user
        // editing the wrong thing, and showing nothing is what the callers mean by not passing them.
        ArgumentNullException.ThrowIfNull(others);

        // This is set before any property is written. The finally clears it even on the early
        // return for no element or on a throw, so edits are not suppressed afterwards.
        showing = true;
        try
        {
            if (element is null)
            {
                ElementName = string.Empty;
                Description = string.Empty;
                Count = 0;
                HasText = false;
                Text = string.Empty;
                Items.Clear();
                return;
            }

            List<AxtElement> selected = new() { element };
            // The edited element always comes first, so the Skip(1) below and the reset and text
            // refer to it. Repeats of it or of the others collapse here, so Count is the number of
            // distinct elements.
            selected.AddRange(others.Where(o => !ReferenceEquals(o, element)).Distinct());

            TemplateElementDefinition? definition = ElementCatalog.DefinitionOf(element);
            // An element the registry does not describe has no shared attributes. For a single
            // one, all of its attributes then appear as undescribed text rows.
            IReadOnlyList<TemplateAttributeDefinition> shared = definition?.Attributes
                ?? Array.Empty<TemplateAttributeDefinition>();

            List<(TemplateAttributeDefinition Attribute, string? Value, bool Mixed)> together = new();
            foreach (TemplateAttributeDefinition attribute in shared)
            {
                // Worth offering only where a change would reach every element selected: with
                // more than one, shared by them all, otherwise by the one it is.
                if (selected.Count > 1 && !selected.Skip(1).All(o =>
                        ElementCatalog.DefinitionOf(o)?.Attributes.Any(a => a.Name == attribute.Name) == true))
                {
                    continue;
                }

                // A missing attribute reads as null. So if one element has it and another lacks
                // it, the row is mixed. If none has it, the row is unset and not mixed, and it
                // goes to the unset group.
                List<string?> values = selected.Select(e => e.GetAttribute(attribute.Name)).Distinct().ToList();
                together.Add(values.Count == 1
                    ? (attribute, values[0], false)
                    : (attribute, null, true));
            }

            if (selected.Count == 1)
            {
                // Attributes the element carries that the registry does not describe are still
                // real, so they are shown under the name they were written under. Only this
                // element can have more than the registry described, so there is nothing to
                // union across a selection the way a missing shared attribute is dropped.
                foreach (AxtAttribute attribute in element.Attributes)
                {
                    // Names are compared ordinally, so a name differing only in case counts as
                    // undescribed.
                    if (shared.All(a => a.Name != attribute.Name))
                    {
                        together.Add((new TemplateAttributeDefinition(
                            attribute.Name, TemplateAttributeKind.Text, "Not described by the registry."),
                            attribute.Value, false));
                    }
                }
            }

            // Rows with a value, or mixed ones, come first; the unset ones follow.
            List<(TemplateAttributeDefinition Attribute, string? Value, bool Mixed)> rows = together
                .Where(w => w.Value != null || w.Mixed)
                .Concat(together.Where(w => w.Value == null && !w.Mixed))
                .ToList();

            // ElementName and Count still hold the previous call's values here, because they are
            // assigned only further down. The same kind, count and row names in the same order
            // mean the existing rows are kept and only their values and mixed flags change. Their
            // other state, such as IsShown and TemplateError, is left as it was.
            if (ElementName == element.LocalName && Count == selected.Count && Items.Count == rows.Count
                && Items.Select(i => i.Name).SequenceEqual(rows.Select(o => o.Attribute.Name)))
            {
                for (int i = 0; i < rows.Count; i++)
                {
                    Items[i].Update(rows[i].Value, rows[i].Mixed);
                }
            }
            else
            {
                Items.Clear();
                foreach ((TemplateAttributeDefinition attribute, string? value, bool mixed) in rows)
                {
                    // The commit goes through CommitIfShown, so a row dropped by a later refill
                    // can no longer write to the document.
                    Items.Add(new PropertyItem(attribute, value, CommitIfShown)
                    {
                        IsMixed = mixed,
                        IsShown = !hidden.Contains(attribute.Name),
                        IsPictureSource = selected.Count == 1 && attribute.Name == "src"
                            && element.LocalName is "image" or "svg",
                    });
                }
            }

            ElementName = element.LocalName;
            Count = selected.Count;
            Description = selected.Count == 1
                ? definition?.Description ?? "An element the registry does not describe."
                : DescribeSelection(selected);
            HasText = selected.Count == 1 && text is not null;
            // This assignment runs while showing is true, so OnTextChanged returns early and the
            // document is not edited.
            Text = HasText ? text! : string.Empty;
        }
        finally
        {
            showing = false;
        }
    }

    /// <summary>
    /// Keeps the named rows out of the panel. Set from outside because which rows to hide
    /// depends on what the element is inside, not on the element, and holding that here would
    /// be this type deciding something the document decides.
    /// </summary>
    public void HideAttributes(IReadOnlyCollection<string> names)
    {
        ArgumentNullException.ThrowIfNull(names);
        HashSet<string> next = new();
        foreach (string name in names)
        {
            next.Add(name);
        }

        // The set is replaced rather than edited, and duplicate names collapse. Rows already shown
        // are updated at once, and later fills read the new set.
        hidden = next;
        foreach (PropertyItem item in Items)
        {
            item.IsShown = !hidden.Contains(item.Name);
        }
    }

    /// <summary>
    /// What a selection's elements are, counting those of the same kind, and noting when they
    /// are of more than one kind.
    /// </summary>
    private static string DescribeSelection(IReadOnlyList<AxtElement> all)
    {
        IEnumerable<string> counts = all
            .GroupBy(e => e.LocalName)
            .Select(g => (g.Count() > 1 ? g.Count().ToString(CultureInfo.InvariantCulture) + " × " : string.Empty)
                + "<" + g.Key + ">");
        // GroupBy keeps first-seen order. For example, three text elements and an image give "3 ×
        // <text>, <image>. Only the properties they all have show. A change applies to all of
        // them. Mixed means the values differ."
        string mixed = all.Select(e => e.LocalName).Distinct().Count() == 1
            ? string.Empty
            : " Only the properties they all have show.";

        return string.Join(", ", counts) + "." + mixed
            + " A change applies to all of them. Mixed means the values differ.";
    }

    /// <summary>
    /// Shows what's wrong with the element being edited, on the rows the problems are about.
    /// A problem about no particular attribute lands on none of them, which is what the
    /// preview panel is for; one in the start tag names the attribute it is in, and the rest
    /// are no one's.
    /// </summary>
    public void ShowProblems(AxtElement? element, IEnumerable<PreviewDiagnostic> problems)
    {
        ArgumentNullException.ThrowIfNull(problems);
        Dictionary<string, string> byAttribute = new(StringComparer.Ordinal);
        // Only the local name is compared, not identity. When it differs, byAttribute stays empty
        // and the loop below clears every row's problem.
        if (element is not null && element.LocalName == ElementName)   // the element these rows show
        {
            foreach (PreviewDiagnostic problem in problems)
            {
                if (problem is not { HasLocation: true })
                {
                    continue;
                }
                // This reads the attribute name out of the message. "The attribute 'width' is ..."
                // gives "width". The check on end skips an empty name. TryAdd keeps the first
                // message per attribute.
                if (element.StartTagSpan.Contains(problem.Line, problem.Column)
                    && problem.Message.StartsWith("The attribute '", StringComparison.Ordinal))
                {
                    const string Prefix = "The attribute '";
                    int end = problem.Message.IndexOf('\'', Prefix.Length);
                    if (end > Prefix.Length)
                    {
                        byAttribute.TryAdd(problem.Message[Prefix.Length..end], problem.Message);
                    }
                }
            }
        }

        foreach (PropertyItem item in Items)
        {
            // Every row is assigned, so a row with no problem now loses any it showed before.
            item.TemplateError = byAttribute.GetValueOrDefault(item.Name);
        }
    }

    private void CommitIfShown(PropertyItem item, string value)
    {
        if (Items.Contains(item))
        {
            setAttribute(item.Name, value);
        }
    }

    partial void OnTextChanged(string value)
    {
        if (showing)
        {
            return;
        }

        // With no text shown, such as for a multiple selection or an element without text, a text
        // edit from the view is dropped.
        if (HasText)
        {
            setText(value);
        }
    }
}
