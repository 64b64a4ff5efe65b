using System;
using System.Collections.Generic;
using Garrarix.Pdf.Designer.Editing;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Garrarix.Pdf.Designer.ViewModels;

/// <summary>One place a page break can go.</summary>
/// <param name="Section">The editable section the break sits in.</param>
/// <param name="BeforePage">The page the break is inserted before, or
/// <c>null</c> to put it at the end of that section.</param>
public sealed record PageDropTarget(int Section, int? BeforePage);

/// <summary>
/// The positions of a paragraph's indent markers on a page ruler,
/// plus the limits a drag of them is clamped to.
/// </summary>
public sealed record IndentMarks(
    int PageNumber,
    double Left,
    double Right,
    double FirstLine)
{
    /// <summary>The lowest position the left and first-line markers may
    /// take; the left indent <see cref="IndentsAt"/> returns is measured
    /// from it.</summary>
    public double Base { get; init; }

    /// <summary>The paragraph's right indent: how far its right edge
    /// falls in from the page.</summary>
    public double RightIndent { get; init; }

    /// <summary>The three indent values a drag of <paramref name="marker"/>
    /// to <paramref name="points"/> leaves the paragraph with, each
    /// clamped where the model would refuse them: the left and first-line
    /// markers stay at <see cref="Base"/> or beyond it, and the right
    /// indent never goes below zero.</summary>
    public (double Left, double Base, double RightIndent) IndentsAt(
        IndentMarker marker, double points)
    {
        // Only a left drag moves this marker, and it cannot go past Base.
        var left = marker == IndentMarker.Left ? Math.Max(Base, points) : Left;
        // A NaN first line means there is no separate first-line marker, so it follows left. A
        // left drag moves the first-line marker by the same distance, and it never goes below
        // Base.
        var first = double.IsNaN(FirstLine)
            ? left
            : marker == IndentMarker.FirstLine
                ? Math.Max(Base, points)
                : marker == IndentMarker.Left
                    ? Math.Max(Base, FirstLine + (left - Left))
                    : FirstLine;
        if (marker == IndentMarker.Left && !double.IsNaN(FirstLine))
        {
            // Keeps the gap between the first-line and left markers when the first-line marker was
            // stopped at Base. For example, with Left 50, FirstLine 30 and Base 20, a drag to 25
            // gives first 20, and left becomes max(25, 20 + 20) = 40, so the left marker stops at
            // 40.
            left = Math.Max(left, first - (FirstLine - Left));
        }
        // Dragging the right marker toward the page's left edge (points below Right) adds that
        // distance to the right indent. For example, RightIndent 10, Right 500 and a drag to 480
        // give 30.
        var right = marker == IndentMarker.Right
            ? Math.Max(0, RightIndent + (Right - points))
            : RightIndent;
        // The first element is the smaller of the two markers less Base, so it is never negative.
        // The second is first minus left, which is negative when the first line hangs out. For
        // example, left 40, first 20 and Base 20 give (0, -20, right).
        return (Math.Min(left, first) - Base, first - left, right);
    }
}

/// <summary>
/// One of the fixed choices a template editor's margin box offers: its
/// name, its value and a line of detail about it.
/// </summary>
public sealed record MarginChoice(string Name, string Value, string Detail);

/// <summary>
/// One field the template's data offers for binding.
/// </summary>
/// <param name="Path">Where the field sits in the data.</param>
/// <param name="IsList">Whether the field holds a list.</param>
/// <param name="Sample">A sample of the field's value.</param>
public sealed record DataField(string Path, bool IsList, string Sample);

/// <summary>
/// One property a named style will accept, as an editable form.
/// </summary>
/// <param name="choices">The named values the styles panel's drop-down
/// offers — empty where a free text field is the right form of the
/// property.</param>
public sealed partial class StyleField(
    StyleProperty property,
    string label,
    string hint,
    IReadOnlyList<string>? choices = null) : ObservableObject
{
    /// <summary>The value the form started from, to tell whether it has
    /// changed.</summary>
    internal string Original { get; set; } = string.Empty;

    /// <summary>The property being edited.</summary>
    public StyleProperty Property { get; } = property;

    /// <summary>The property's name, as the form shows it.</summary>
    public string Label { get; } = label;

    /// <summary>What writing here does, for the hint.</summary>
    public string Hint { get; } = hint;

    /// <summary>The choices this property takes by name, offered by its
    /// drop-down.</summary>
    public IReadOnlyList<string> Choices { get; } = choices ?? [];

    /// <summary>Whether this field takes a drop-down at all — the named
    /// choices, or a colour a well picks.</summary>
    public bool HasChoices => Choices.Count > 0 || IsColor;

    /// <summary>Whether the form holds a colour.</summary>
    public bool IsColor => Property is StyleProperty.Color or
        StyleProperty.Fill;

    /// <summary>The name of the drop-down the popup picks from.</summary>
    public string ChoicesName => $"Pick a value for {Label}";

    /// <summary>What the form says where it is empty.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Swatch))]
    private string? _placeholder = string.Empty;

    /// <summary>What the form writes; blank for the property's
    /// default.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Swatch))]
    private string _value = string.Empty;

    /// <summary>What the form will say when written: the value where
    /// there is one, the placeholder where there is none.</summary>
    public string? Swatch =>
        Value.Trim().Length > 0 ? Value.Trim() : Placeholder;

    /// <summary>Whether what the form now says is a change waiting to be
    /// written.</summary>
    public bool IsPending => Value.Trim() != Original;

    /// <summary>The problem the value shows on the field, or
    /// <see langword="null"/> when there is none.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string? _error;

    /// <summary>Whether there is a problem to show on the field.</summary>
    public bool HasError => Error is not null;

    partial void OnValueChanged(string value)
    {
        // Any edit clears the shown problem, since it belonged to the value before the edit.
        Error = null;
    }
}

/// <summary>
/// One on/off property a named style may set, or take from the style it
/// builds on.
/// </summary>
public sealed partial class StyleFlag(StyleProperty property, string label)
    : ObservableObject
{
    /// <summary>Called whenever <see cref="Value"/> changes.</summary>
    internal Action<StyleFlag>? Changed { get; set; }

    /// <summary>The property being edited.</summary>
    public StyleProperty Property { get; } = property;

    /// <summary>The property's name, as the form shows it.</summary>
    public string Label { get; } = label;

    /// <summary>Whether the property is asked for.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Hint))]
    private bool _value;

    /// <summary>Whether what is being asked is the value the style
    /// inherits.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Hint))]
    private bool _isInherited;

    /// <summary>A plain-language account of where the value comes from
    /// and what a click does.</summary>
    public string Hint => (IsInherited ? "Taken from the style it builds on: " : "Set by this style: ")
        + (Value ? "on" : "off") + ". A click turns it " + (Value ? "off" : "on")
        + (IsInherited ? " for this style." : ". A click back to the inherited value removes the setting.");

    partial void OnValueChanged(bool value)
    {
        // The generated setter only calls this when the value actually differs, so setting the
        // same value reports nothing. A change to IsInherited alone never calls Changed.
        Changed?.Invoke(this);
    }
}

/// <summary>
/// One form a table's border lines may take.
/// </summary>
public sealed record TableLinesChoice(string Name, string Value);

/// <summary>
/// One colour a table's header row may be shaded with.
/// </summary>
public sealed record ShadingChoice(string Name, string Color);
