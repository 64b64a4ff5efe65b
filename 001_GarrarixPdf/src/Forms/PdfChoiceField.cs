namespace Garrarix.Pdf.Forms;

using System;
using System.Collections.Generic;
using System.Linq;
using Garrarix.Pdf.Objects;

/// <summary>A choice field: a list of options, or a combo box with an optional editable text field.</summary>
/// <remarks>
/// Each option has a <b>display text</b> and an <b>export value</b>: choosing a value sets the
/// field's value to the export value and shows the display text. Changing the choice regenerates
/// the field's appearance.
/// </remarks>
public sealed class PdfChoiceField : PdfFormField
{
    internal PdfChoiceField(PdfForm form, PdfDictionary dictionary, PdfReference? reference, string fullName)
        : base(form, dictionary, reference, fullName) { }

    /// <inheritdoc />
    public override PdfFieldKind Kind =>
        Flags.HasFlag(PdfFieldFlags.Combo) ? PdfFieldKind.ComboBox : PdfFieldKind.ListBox;

    /// <summary>The options a viewer offers, in order.</summary>
    public IReadOnlyList<PdfChoiceOption> Options
    {
        get
        {
            var options = new List<PdfChoiceOption>();
            // /Opt can sit on an ancestor field, hence the inherited lookup. A missing or
            // non-array entry yields no options.
            var entries = FormCos.Inherited(Dictionary, FormNames.Opt) as PdfArray;
            if (entries is not null)
            {
                foreach (var entry in entries)
                {
                    var resolved = entry.Resolve();
                    // A pair of two or more entries is read as export then display, and a missing
                    // display text falls back to the export. A plain string serves as both, and
                    // anything else is skipped.
                    if (resolved is PdfArray pair && pair.Count >= 2
                        && FormCos.Text(pair[0]) is { } export)
                    {
                        options.Add(new PdfChoiceOption(export, FormCos.Text(pair[1]) ?? export));
                    }
                    else if (FormCos.Text(resolved) is { } display)
                    {
                        options.Add(new PdfChoiceOption(display, display));
                    }
                }
            }

            return options;
        }
    }

    /// <summary>Whether the combo box lets the viewer type a value instead of choosing one.</summary>
    public bool IsEditable => Kind is PdfFieldKind.ComboBox && Flags.HasFlag(PdfFieldFlags.Edit);

    /// <summary>Whether more than one option can be selected.</summary>
    public bool IsMultiSelect => Flags.HasFlag(PdfFieldFlags.MultiSelect);

    /// <summary>
    /// The export value of the first chosen option (or, for an editable combo box, the typed text),
    /// or <c>null</c> when nothing is selected.
    /// </summary>
    public string? Value
    {
        get => GetValues() is [var value, ..] ? value : null;
        set => SetValue(value);
    }

    /// <summary>The export values of a multiple-selection field; empty when none is selected.</summary>
    public IReadOnlyList<string> SelectedValues => GetValues();

    /// <summary>
    /// Selects the given options, by export value or by display text, replacing the selection.
    /// </summary>
    /// <exception cref="ArgumentException">An option matches no option of the field.</exception>
    public void Select(params string[] values) => SetValues(values);

    /// <inheritdoc />
    public override IReadOnlyList<string> GetValues()
    {
        // Empty strings in the stored value are dropped, so an empty value reads as no selection.
        var raw = RawValue;
        return raw is null
            ? []
            : PdfFormField.ValuesOf(raw).Where(value => value.Length > 0).ToList();
    }

    /// <inheritdoc />
    public override void SetValues(IReadOnlyList<string> values)
    {
        ArgumentNullException.ThrowIfNull(values);

        if (values.Count > 1 && !IsMultiSelect)
        {
            throw new ArgumentException(
                $"The choice field \"{FullName}\" allows one selection, not {values.Count}.", nameof(values));
        }

        var options = Options;
        var exports = new List<string>(values.Count);
        // A SortedSet keeps /I ascending with each index once, even when the same option is named
        // twice.
        var indexes = new SortedSet<int>();
        foreach (var value in values)
        {
            var index = IndexOf(options, value);
            // An unknown value is rejected only when the field takes no free text and has options
            // to choose from. An editable combo box, or a field with no options, stores the text
            // as given.
            if (index < 0 && !IsEditable && options.Count > 0)
            {
                throw new ArgumentException(
                    $"The choice field \"{FullName}\" has no option \"{value}\".", nameof(values));
            }

            // A match on display text still stores that option's export value.
            exports.Add(index >= 0 ? options[index].ExportValue : value);
            if (index >= 0)
            {
                indexes.Add(index);
            }
        }

        // Every text goes through CheckText before anything is written, so if it throws, the
        // stored value is unchanged.
        foreach (var export in exports)
        {
            AppearanceGenerator.CheckText(this, DisplayOf(options, export));
        }

        // No values removes the value, one is stored as a string, and several as an array in the
        // order given.
        PdfObject? newValue = exports.Count switch
        {
            0 => null,
            1 => new PdfString(exports[0]),
            _ => new PdfArray(exports.Select(e => (PdfObject)new PdfString(e))),
        };

        WriteValue(newValue);
        // /I is kept only for a multiple-selection field with matched options. Otherwise it is
        // cleared so no indexes from an earlier selection remain.
        Dictionary[FormNames.I] = IsMultiSelect && indexes.Count > 0
            ? new PdfArray(indexes.Select(i => (PdfObject)PdfInteger.Of(i)))
            : null;
        UpdateAppearance();
    }

    /// <summary>
    /// An export value that matches no option, such as typed text, is shown as itself.
    /// </summary>
    internal static string DisplayOf(IReadOnlyList<PdfChoiceOption> options, string export)
    {
        foreach (var option in options)
        {
            if (option.ExportValue == export)
            {
                return option.DisplayText;
            }
        }

        return export;
    }

    /// <summary>
    /// Export values are searched before display texts. With options (a, "b") and (b, "c"), the
    /// value "b" selects the second option, not the first.
    /// </summary>
    private static int IndexOf(IReadOnlyList<PdfChoiceOption> options, string value)
    {
        for (var i = 0; i < options.Count; i++)
        {
            if (options[i].ExportValue == value)
            {
                return i;
            }
        }

        for (var i = 0; i < options.Count; i++)
        {
            if (options[i].DisplayText == value)
            {
                return i;
            }
        }

        return -1;
    }
}
