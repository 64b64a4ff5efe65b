using Garrarix.Pdf.Document;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Forms;

/// <summary>
/// An option of a choice field: what is recorded when the field is answered with it, and
/// the text it is shown as. The two are often the same.
/// </summary>
public sealed record PdfChoiceOption(string ExportValue, string DisplayText);

/// <summary>
/// A text field (ISO 32000-2 § 12.7.4.3).
/// </summary>
public sealed class PdfTextField : PdfFormField
{
    internal PdfTextField(PdfForm form, PdfDictionary dictionary, PdfReference reference, string fullName) : base(form, dictionary, reference, fullName)
    {
    }

    public override PdfFieldKind Kind => PdfFieldKind.Text;

    /// <summary>The value as entered: <c>null</c> when the field is empty.</summary>
    public string Value
    {
        // Only the first value counts; an empty field gives null, never an empty string.
        get => GetValues() is [var value, ..] ? value : null;
        set => SetValue(value);
    }

    /// <summary>The value as it is shown: on a password field as asterisks, otherwise after the field's JavaScript formatting.</summary>
    public string FormattedValue => Value is { } value ? Show(value).Text : null;

    /// <summary>At most how many characters the field accepts; <c>null</c> when it accepts as many as fit.</summary>
    public int? MaxLength
    {
        // /MaxLen may come from a parent field. Zero or a negative number means no limit, and a
        // value past int.MaxValue is clamped: /MaxLen 0 gives null.
        get => FormCos.Inherited(Dictionary, FormNames.MaxLen) is PdfInteger maximum && maximum.Value > 0 ? (int)Math.Min(maximum.Value, int.MaxValue) : null;
        // This writes only this field's own dictionary. A limit inherited from a parent is still
        // read by the getter but is not changed here.
        set => Dictionary[FormNames.MaxLen] = value is { } maximum ? PdfInteger.Of(maximum) : null;
    }

    /// <summary>Text is laid out over several lines rather than squeezed into one.</summary>
    public bool IsMultiline => Flags.HasFlag(PdfFieldFlags.Multiline);

    /// <summary>What is entered is shown as asterisks.</summary>
    public bool IsPassword => Flags.HasFlag(PdfFieldFlags.Password);

    /// <summary>
    /// The value is laid out one character to a <see cref="MaxLength"/> cell, the way a
    /// postcode is entered. It needs a <see cref="MaxLength"/>, and is never a multiline
    /// or <see cref="IsPassword">password</see> field.
    /// </summary>
    public bool IsComb => Flags.HasFlag(PdfFieldFlags.Comb) && MaxLength is not null && !IsMultiline && !IsPassword;

    /// <summary>Its value may hold formatting (a rich text string, not plain PDF text).</summary>
    public bool IsRichText => Flags.HasFlag(PdfFieldFlags.RichText);

    /// <summary>How the value is laid out across the widget (<c>/Q</c>).</summary>
    public PdfTextAlignment Alignment
    {
        get => Form.AlignmentOf(Dictionary);
        set => Dictionary[FormNames.Q] = PdfInteger.Of((int)value);
    }

    public override IReadOnlyList<string> GetValues()
    {
        // No /V and an empty string both mean no value.

        if (RawValue is { } raw && ValuesOf(raw) is [{ Length: > 0 } value, ..] )
            return [value];

        return [];
    }

    public override void SetValues(IReadOnlyList<string> values)
    {
        ArgumentNullException.ThrowIfNull(values);

        if (values.Count > 1)
            throw new ArgumentException($"The text field \"{FullName}\" holds one value, not {values.Count}.", nameof(values));

        // No values or a null value clears the field.
        var value = values.Count == 0 ? string.Empty : values[0] ?? string.Empty;

        // The limit counts characters of the raw value, before any formatting or password masking.
        if (MaxLength is { } maximum && value.Length > maximum)
            throw new ArgumentException($"The text field \"{FullName}\" holds at most {maximum} characters; got {value.Length}.", nameof(values));

        // What must fit is the value as it is shown, after the formatting.

        AppearanceGenerator.CheckText(this, Show(value).Text);

        // A stale rich-text value is dropped so it does not sit alongside the new plain /V.
        Dictionary.Remove(FormNames.RV);

        // An empty value is written as no value at all.
        WriteValue(value.Length == 0 ? null : new PdfString(value));

        // With its own /V gone, the field would inherit a parent's /V. An explicit empty string
        // keeps it empty: a parent holding "A" would otherwise show "A" again.
        if (value.Length == 0 && Dictionary.GetDictionary(PdfName.Parent) is { } parent && FormCos.Inherited(parent, FormNames.V) is not null)
            Dictionary[FormNames.V] = new PdfString(string.Empty);

        // The appearance is rebuilt only after the value is stored, so it reflects what was just
        // written.
        UpdateAppearance();
    }

    /// <summary>What the value is shown as: asterisks on a password, otherwise the field's JavaScript formatting.</summary>
    internal FormattedText Show(string value)
    {
        // No formatting script runs on a password. The mask has one asterisk per character, so
        // "abc" shows "***".
        if (IsPassword)
            return new(new string('*', value.Length));

        // Without a format script, the value is shown as entered.
        var formatted = FieldScripts.FormatOf(this)?.Apply(value) ?? new(value);

        // A comb field shows every character of its value, so formatting that makes it longer
        // than the cells is left out of the display rather than clipped.

        return IsComb && !AppearanceGenerator.FitsComb(formatted.Text, MaxLength!.Value) ? new(value) : formatted;
    }
}

/// <summary>
/// A check box (ISO 32000-2 § 12.7.4.2): checked, it is in its <i>on state</i> (<c>Yes</c>
/// unless a widget names another); unchecked, it is <c>Off</c>.
/// </summary>
public sealed class PdfCheckBoxField : PdfFormField
{
    internal PdfCheckBoxField(PdfForm form, PdfDictionary dictionary, PdfReference reference, string fullName) : base(form, dictionary, reference, fullName)
    {
    }

    public override PdfFieldKind Kind => PdfFieldKind.CheckBox;

    /// <summary>Whether the box is checked.</summary>
    public bool Checked
    {
        // A null state means Off; any other state counts as checked.
        get => CurrentState() is not null;
        set => SetState(value ? OnState : null);
    }

    /// <summary>The state a check box is in when it is checked (the field's <c>/V</c> is either it or <c>Off</c>).</summary>
    public string OnState => Widgets.Select(w => w.OnState).FirstOrDefault(s => s is not null) ?? "Yes";

    /// <summary>The value the form is answered with when the box is checked.</summary>
    public string ExportValue => ButtonStates.ExportValue(this, 0) ?? OnState;

    public override IReadOnlyList<string> GetValues() => CurrentState() is { } state ? [ButtonStates.ExportOfState(this, state)] : [];

    /// <remarks>
    /// A state's name or export value picks that state; <c>true</c>, <c>yes</c>, <c>on</c>,
    /// <c>1</c> and <c>X</c> check the box, and <c>false</c>, <c>no</c>, <c>off</c>, <c>0</c>
    /// and the empty string clear it.
    /// </remarks>
    public override void SetValues(IReadOnlyList<string> values)
    {
        ArgumentNullException.ThrowIfNull(values);

        if (values.Count > 1)
            throw new ArgumentException($"The check box \"{FullName}\" holds one value, not {values.Count}.", nameof(values));

        if (values.Count == 0)
        {
            SetState(null);
            return;
        }

        // A null value is treated as the empty string, which clears the box below.
        var value = values[0] ?? string.Empty;

        // A state's own name first, whatever it is: a state named "no" is that state,
        // not a cleared box.

        if (value.Length > 0 && ButtonStates.ExactStateOf(this, value) is { } exact)
        {
            SetState(exact);
            return;
        }

        // Words meaning off are tried before words meaning on, and both only after the exact state
        // names.
        if (IsOff(value))
        {
            SetState(null);
            return;
        }

        if (IsOn(value))
        {
            // The generic "on" words always pick OnState, the first widget's on state, even when
            // other widgets name different ones.
            SetState(OnState);
            return;
        }

        // Last, the value is matched as an export value; anything unmatched throws rather than
        // leaving the box unchanged.
        SetState(ButtonStates.StateOf(this, value) ?? throw new ArgumentException($"The check box \"{FullName}\" has no state \"{value}\"; use \"{ExportValue}\", true or false.", nameof(values)));
    }

    /// <summary>
    /// "1", "X" and "x" must match exactly; the words are compared without regard to case.
    /// </summary>
    internal static bool IsOn(string value) => value.Equals("true", StringComparison.OrdinalIgnoreCase) || value.Equals("yes", StringComparison.OrdinalIgnoreCase) || value.Equals("on", StringComparison.OrdinalIgnoreCase) || value is "1" or "X" or "x";

    /// <summary>
    /// The empty string counts as off here too, so a null value also clears the box.
    /// </summary>
    internal static bool IsOff(string value) => value.Length == 0 || value.Equals("false", StringComparison.OrdinalIgnoreCase) || value.Equals("no", StringComparison.OrdinalIgnoreCase) || value.Equals("off", StringComparison.OrdinalIgnoreCase) || value == "0";

    string CurrentState() => ButtonStates.Current(this);

    void SetState(string state) => ButtonStates.Set(this, state);
}
