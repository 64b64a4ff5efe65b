using System.Linq;

namespace Garrarix.Pdf.Layout.Engine;

/// <summary>What a form field asks for, as it was written. Copy a record with a <c>with</c>
/// expression.</summary>
internal sealed record FormFieldSpec(FormFieldKind Kind, string Name)
{
    /// <summary>How wide the field is.</summary>
    public double? Width { get; init; }
    /// <summary>How tall the field is.</summary>
    public double? Height { get; init; }
    /// <summary>What the field holds, for a text field or a combo box.</summary>
    public string? Value { get; init; }
    /// <summary>Whether a check box is checked, or a radio button selected.</summary>
    public bool Checked { get; init; }
    /// <summary>What a screen reader says, and a tooltip otherwise; <see cref="Description"/> falls back to the name.</summary>
    public string? Tooltip { get; init; }
    /// <summary>What checking this box or this radio button puts in the form — "Yes" unless set here.</summary>
    public string ExportValue { get; init; } = "Yes";
    /// <summary>True for a text field where Enter starts a new line.</summary>
    public bool Multiline { get; init; }
    /// <summary>The most characters the field takes.</summary>
    public int MaxLength { get; init; }
    /// <summary>True when the field must be filled in before the form can be submitted.</summary>
    public bool Required { get; init; }
    /// <summary>True when the user can't change what the field holds.</summary>
    public bool ReadOnly { get; init; }
    /// <summary>The size of the text in the field.</summary>
    public double? FontSize { get; init; }
    /// <summary>What a combo box or a list box offers, in the order it's shown.</summary>
    public IReadOnlyList<FormOption> Options { get; init; } = [];
    /// <summary>The export values of the options that are selected, in a list box where more than one can be.</summary>
    public IReadOnlyList<string> Selected { get; init; } = [];
    /// <summary>True for a combo box the user may type an answer of their own into.</summary>
    public bool Editable { get; init; }
    /// <summary>True for a list box the user can select several of the options in.</summary>
    public bool MultiSelect { get; init; }
    /// <summary>What a push button says on it.</summary>
    public string? Caption { get; init; }
    /// <summary>What a push button does when a person uses it.</summary>
    public FormButtonAction? Action { get; init; }

    /// <summary>What a reader is shown where the field is: the tooltip, else the name.</summary>
    public string Description => Tooltip ?? Name;

    /// <summary>True for a field that has a checked state: a check box or a radio button.</summary>
    public bool HasStates => Kind is FormFieldKind.CheckBox or FormFieldKind.RadioButton;

    /// <summary>The field as a short call-like text naming its kind and name.</summary>
    public string Describe() => Kind switch
    {
        FormFieldKind.Text => $"TextField('{Name}')",
        FormFieldKind.CheckBox => $"CheckBox('{Name}')",
        FormFieldKind.ComboBox => $"ComboBox('{Name}')",
        FormFieldKind.ListBox => $"ListBox('{Name}')",
        FormFieldKind.RadioButton => $"RadioButton('{Name}', '{ExportValue}')",
        FormFieldKind.PushButton => $"PushButton('{Name}')",
        _ => $"SignatureField('{Name}')",
    };

    /// <summary>Whether two fields match in kind, required and read-only, and, unless they are
    /// radio buttons, in their value, state and settings too.</summary>
    public bool SameField(FormFieldSpec other) =>
        other.Kind == Kind && other.Required == Required && other.ReadOnly == ReadOnly
        && (Kind == FormFieldKind.RadioButton
            || (other.Value == Value && other.Checked == Checked && other.ExportValue == ExportValue
                && other.Multiline == Multiline && other.MaxLength == MaxLength
                && other.Editable == Editable && other.MultiSelect == MultiSelect && other.Caption == Caption
                && object.Equals(other.Action, Action)
                && other.Options.SequenceEqual(Options) && other.Selected.SequenceEqual(Selected)));

    /// <summary>The text of the listed option whose value is <see cref="Value"/>, else the value itself.</summary>
    public string? DisplayValue =>
        Value is null ? null : Options.FirstOrDefault(o => o.Value == Value)?.Text ?? Value;

    /// <summary>Checks a choice field's options: at least one, each with an export value that's not
    /// empty and a display text, and none repeated.</summary>
    public static List<FormOption> CheckOptions(IEnumerable<FormOption> options, string parameter)
    {
        ArgumentNullException.ThrowIfNull(options, parameter);
        // The sequence is read only once, and the returned list is exactly what was checked.
        List<FormOption> all = options.ToList();
        if (all.Count == 0)
            throw new ArgumentException("A choice field needs at least one option.", parameter);

        // Ordinal comparison makes "a" and "A" two different values; only exact matches count as
        // repeats.
        HashSet<string> values = new(StringComparer.Ordinal);
        foreach (FormOption option in all)
        {
            // A null entry is rejected too. The display text may be empty but not null, while the
            // export value must have at least one character.
            if (option is null || string.IsNullOrEmpty(option.Value) || option.Text is null)
                throw new ArgumentException("Every option needs an export value that is not empty, and a display text.", parameter);
            // Add returns false on a repeat, so the first duplicate in list order is the one
            // reported.
            if (!values.Add(option.Value))
                throw new ArgumentException($"The option '{option.Value}' is given twice.", parameter);
        }
        return all;
    }

    /// <summary>Checks a field's name: not empty, and no empty part between its periods.</summary>
    public static string CheckName(string name)
    {
        // Null throws ArgumentNullException. Empty or whitespace-only throws ArgumentException.
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        // Splitting catches leading, trailing and doubled periods, so ".a", "a." and "a..b" fail
        // while "a.b" passes. Only length is checked, so a part made of spaces, as in "a. .b",
        // passes.
        if (name.Split('.').Any(p => p.Length == 0))
            throw new ArgumentException($"\"{name}\" is not a valid field name: no part between periods may be empty.", nameof(name));
        return name;
    }

    /// <summary>Checks a height or a width: greater than 0, finite and at most 1e12; <c>null</c> passes.</summary>
    public static double? Positive(double? value, string parameter) =>
        value is { } v && (!(v > 0) || !double.IsFinite(v) || v > 1e12)
            ? throw new ArgumentOutOfRangeException(parameter, v, "The value is greater than 0 and finite.")
            : value;
}
