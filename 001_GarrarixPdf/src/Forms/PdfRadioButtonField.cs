namespace Garrarix.Pdf.Forms;

using System;
using System.Collections.Generic;
using System.Linq;
using Garrarix.Pdf.Objects;

/// <summary>A set of mutually exclusive choices; one of them is chosen.</summary>
/// <remarks>
/// Choosing a value sets the set's value to that choice. Each choice is a named state — its
/// <b>export value</b> — and is shown by the widget whose appearance uses it; the other
/// widgets show the off state, as the set requires.
/// </remarks>
public sealed class PdfRadioButtonField : PdfFormField
{
    internal PdfRadioButtonField(PdfForm form, PdfDictionary dictionary, PdfReference? reference, string fullName)
        : base(form, dictionary, reference, fullName) { }

    /// <inheritdoc />
    public override PdfFieldKind Kind => PdfFieldKind.RadioButton;

    /// <summary>The choices the set offers, each shown by the widget that uses it.</summary>
    public IReadOnlyList<string> Options =>
        [.. Widgets.Select((w, i) => ButtonStates.ExportValue(this, i) ?? w.OnState).OfType<string>().Distinct(StringComparer.Ordinal)];

    /// <summary>The choice now selected, or <c>null</c> when the set is off.</summary>
    public string? Selected => GetValues() is [var value] ? value : null;

    /// <summary>Whether all the widgets of a selected choice switch on together.</summary>
    public bool InUnison => Flags.HasFlag(PdfFieldFlags.RichText);

    /// <summary>Whether a selected choice can be switched off without choosing another.</summary>
    public bool NoToggleToOff => Flags.HasFlag(PdfFieldFlags.NoToggleToOff);

    /// <summary>Chooses the given option; selects none when it is <c>null</c>.</summary>
    /// <exception cref="ArgumentException">The set offers no such option.</exception>
    public void Select(string? option) => SetValue(option);

    /// <inheritdoc />
    public override IReadOnlyList<string> GetValues()
    {
        // Current yields a state name, which can differ from the export value that /Opt maps onto
        // it, so it is translated before being returned.
        var state = ButtonStates.Current(this);
        return state is null ? [] : [ButtonStates.ExportOfState(this, state)];
    }

    /// <inheritdoc />
    public override void SetValues(IReadOnlyList<string> values)
    {
        ArgumentNullException.ThrowIfNull(values);

        // A set holds at most one state, so a second value has nowhere to go.
        if (values.Count > 1)
        {
            throw new ArgumentException(
                $"The radio buttons \"{FullName}\" hold one value, not {values.Count}.", nameof(values));
        }

        // An empty list, an empty string and "Off" all mean no choice, and every widget is
        // switched to the off state.
        if (values.Count is 0 || values[0].Length is 0 || values[0] == "Off")
        {
            ButtonStates.Set(this, null);
            return;
        }

        // An export value is matched before a state name. When neither matches, the message lists
        // Options so the caller can see what would be accepted.
        var state = ButtonStates.StateOf(this, values[0])
            ?? throw new ArgumentException(
                $"The radio buttons \"{FullName}\" have no option \"{values[0]}\"; " +
                $"the options are {string.Join(", ", Options)}.", nameof(values));
        ButtonStates.Set(this, state);
    }
}
