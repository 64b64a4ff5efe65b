namespace Garrarix.Pdf.Forms;

using System;
using System.Globalization;
using System.Linq;
using Garrarix.Pdf.Objects;

/// <summary>
/// What a button set's value and the paint state its widgets show are, and how the two line up
/// (ISO 32000-2 §12.7.5.6).
/// </summary>
/// <remarks>
/// The value may be <c>Off</c>, a paint state of a widget, or that paint state's
/// <i>export value</i>, which <tt>/Opt</tt> maps onto it.
/// </remarks>
internal static class ButtonStates
{
    /// <summary>The referenced value of the set: <c>Off</c>, or the state the widgets show.</summary>
    public static string? Current(PdfFormField field)
    {
        // A name other than Off is the state itself.
        if (field.RawValue is PdfName name && !name.Equals(FormNames.Off))
        {
            return FormCos.NameText(name);
        }

        // A value stored as a string is accepted too, and an empty string or "Off" counts as off.
        if (field.RawValue is PdfString text)
        {
            var value = text.ToText();
            if (value is { Length: > 0 } && value != "Off")
            {
                return value;
            }
        }

        // Widget /AS entries decide only when no value is stored, so an explicit Off is not
        // overridden by a widget still showing on.
        if (field.RawValue is null)
        {
            foreach (var widget in field.Widgets)
            {
                var on = widget.Dictionary.GetName(FormNames.AS);
                if (on is not null && !on.Equals(FormNames.Off))
                {
                    return FormCos.NameText(on);
                }
            }
        }

        return null;
    }

    /// <summary>The export value <c>/Opt</c> maps onto widget <paramref name="index"/>, if any.</summary>
    public static string? ExportValue(PdfFormField field, int index)
    {
        // With no /Opt, or an index past its end, there is no export value and callers fall back
        // to the state name.
        if (FormCos.Inherited(field.Dictionary, FormNames.Opt) is not PdfArray entries
            || index >= entries.Count)
        {
            return null;
        }

        return FormCos.Text(entries[index]);
    }

    /// <summary>The export value a widget shows in state <paramref name="state"/>.</summary>
    public static string? ExportOfState(PdfFormField field, string state)
    {
        for (var index = 0; index < field.Widgets.Count; index++)
        {
            if (field.Widgets[index].OnState == state && ExportValue(field, index) is { } export)
            {
                return export;
            }
        }

        // A state made only of digits is read as a position in /Opt: state "1" with /Opt [(A) (B)]
        // gives "B". NumberStyles.None rejects signs and spaces, and a number too large to parse
        // stays a name.
        if (FormCos.Inherited(field.Dictionary, FormNames.Opt) is PdfArray entries
            && int.TryParse(state, NumberStyles.None, CultureInfo.InvariantCulture, out var number)
            && number < entries.Count
            && FormCos.Text(entries[number]) is { } position)
        {
            return position;
        }

        // With no mapping, the state name is the export value.
        return state;
    }

    /// <summary>The paint state showing export value <paramref name="value"/>, if it is one.</summary>
    public static string? StateOf(PdfFormField field, string value)
    {
        // Only when every widget lacks a named on state is any value taken as the state, because
        // Set regenerates those widgets' appearances.
        return ExactStateOf(field, value)
            ?? (field.Widgets.Count > 0 && field.Widgets.All(w => w.OnState is null) ? value : null);
    }

    /// <summary>The paint state showing export value <paramref name="value"/>, if it is the export of one.</summary>
    public static string? ExactStateOf(PdfFormField field, string value)
    {
        // A widget whose export value matches but which has no on state is passed over, and the
        // search goes on to state names.
        for (var index = 0; index < field.Widgets.Count; index++)
        {
            if (ExportValue(field, index) == value)
            {
                if (field.Widgets[index].OnState is { } named)
                {
                    return named;
                }
            }
        }

        foreach (var widget in field.Widgets)
        {
            if (widget.OnState == value)
            {
                return value;
            }
        }

        return null;
    }

    /// <summary>Makes the set hold the state its widgets show one of; <c>null</c> means <c>Off</c>.</summary>
    public static void Set(PdfFormField field, string? state)
    {
        var on = state is null ? FormNames.Off : FormCos.NameOf(state);

        field.WriteValue(on);
        foreach (var widget in field.Widgets)
        {
            // A widget without an on state shows whatever state is chosen. Any other widget shows
            // on only for its own state.
            var paint = state is not null && (widget.OnState ?? state) == state;
            widget.Dictionary[FormNames.AS] = paint ? on : FormNames.Off;
            if (widget.OnState is null)
            {
                // These widgets have no named state to switch to, so their appearance is generated
                // again for the new /AS.
                AppearanceGenerator.Generate(field, widget);
            }
        }
    }
}
