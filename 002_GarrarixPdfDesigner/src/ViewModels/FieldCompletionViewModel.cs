using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Garrarix.Pdf.Designer.ViewModels;

/// <summary>
/// Offers field names once an opening brace is typed, filtered by the name typed after it.
/// </summary>
public sealed partial class FieldCompletionViewModel : ObservableObject
{
    /// <summary>
    /// The fields on offer, asked for each time a brace is typed rather than held here.
    /// </summary>
    private Func<IReadOnlyList<FieldChoice>> source = () => [];

    private IReadOnlyList<FieldChoice> fields = [];

    /// <summary>
    /// The text as it was before the edit being classified: <see cref="Update"/> compares the new text against it to
    /// tell a typed character from any other edit.
    /// </summary>
    private string previous = string.Empty;

    /// <summary>The index of the opening brace, or -1 when no completion is open.</summary>
    private int anchor = -1;

    public FieldCompletionViewModel()
    {
    }

    /// <summary>
    /// Wires in the source of the fields. A delegate rather than a list, so the fields are always current.
    /// </summary>
    public void Connect(Func<IReadOnlyList<FieldChoice>> choices)
    {
        ArgumentNullException.ThrowIfNull(choices);
        // Fields already fetched for an open completion stay until the next brace.
        source = choices;
    }

    /// <summary>
    /// Closes any open completion and takes <paramref name="text"/> as the current text.
    /// </summary>
    public void Begin(string text)
    {
        Reset();
        // Null is taken as empty text.
        previous = text ?? string.Empty;
    }

    /// <summary>Sees each edit; <paramref name="text"/> is the whole document after it.</summary>
    public void Update(string? text)
    {
        text ??= string.Empty;
        string before = previous;
        // Every edit becomes the new baseline, including edits that return early, so each call
        // compares against the edit just before it.
        previous = text;

        if (anchor < 0)
        {
            // Only a single typed opening brace starts a completion.
            if (text.Length != before.Length + 1 || TypedAt(before, text) is not { } typed || text[typed] != '{')
            {
                return;
            }

            anchor = typed;
            // The fields are fetched once per brace. A later change in the source shows only after
            // the next brace is typed.
            fields = source();
        }
        else if (anchor >= text.Length || text[anchor] != '{' || !text.AsSpan(0, anchor).SequenceEqual(before.AsSpan(0, Math.Min(anchor, before.Length))))
        {
            // The brace or anything ahead of it changed: this is no longer the name being typed.
            Reset();
            return;
        }

        int end = NameEnd(text, anchor + 1);
        // Whitespace and a closing brace never close the popup. Other characters close it only
        // when just typed at the name's end, not when they were already there.
        if (end < text.Length && !char.IsWhiteSpace(text[end]) && text[end] != '}')
        {
            // A character typed right at the name's end that cannot be part of a name closes the completion.
            if (TypedAt(before, text) is int typedAt && typedAt == end)
            {
                Reset();
                return;
            }
        }

        // For "a{total x" the anchor is 1, the end is 7 and the filter is "total".
        Filter = text[(anchor + 1)..end];
        Results.Clear();
        foreach (FieldChoice choice in fields.Where(field => field.Matches(Filter)))
        {
            Results.Add(choice);
        }
        SelectedItem = Results.FirstOrDefault();
        // Open whenever any field exists, even with no match, so the popup can show NoMatchText.
        IsOpen = fields.Count > 0;
        HasNoMatch = IsOpen && Results.Count == 0;
    }

    public void Move(int delta)
    {
        if (Results.Count == 0)
        {
            return;
        }
        int index = SelectedItem is { } selected ? Results.IndexOf(selected) : -1;
        // The double modulo lets a negative delta wrap. With 3 results at index 0, delta -1 gives
        // ((-1 % 3) + 3) % 3 = 2. With nothing selected, delta 1 gives 0.
        SelectedItem = Results[((index + delta) % Results.Count + Results.Count) % Results.Count];
    }

    public void Dismiss() => Reset();

    public void Reset()
    {
        anchor = -1;
        IsOpen = false;
        HasNoMatch = false;
        Results.Clear();
        SelectedItem = null;
        Filter = string.Empty;
    }

    /// <summary>
    /// Reports the chosen field and the range of text, from the brace to the end of the typed name, that it replaces.
    /// </summary>
    [RelayCommand]
    public void Choose(FieldChoice? item)
    {
        item ??= SelectedItem;
        if (item is null || !IsOpen || anchor < 0)
        {
            return;
        }

        int start = anchor;
        // Uses the text from the last Update, so the range matches what the editor last reported.
        int end = NameEnd(previous, anchor + 1);
        // A closing brace right after the name is replaced as well.
        if (end < previous.Length && previous[end] == '}')
        {
            end++;
        }

        // Reset comes first, so a handler that edits the text finds the completion already closed.
        Reset();
        // Start is inclusive and end exclusive. For "{tot}" with the anchor at 0 the range is 0 to
        // 5, which covers the closing brace.
        Chosen?.Invoke(this, new FieldCompletionEventArgs(item, start, end));
    }

    public event EventHandler<FieldCompletionEventArgs>? Chosen;

    /// <summary>
    /// Where a field name ends: at the first character that is not a letter, a digit or one of <c>. - _ [ ]</c>.
    /// </summary>
    private static int NameEnd(string text, int start)
    {
        int end = start;
        while (end < text.Length && (char.IsLetterOrDigit(text[end])
            || text[end] is '.' or '-' or '_' or '[' or ']'))
        {
            end++;
        }
        return end;
    }

    /// <summary>
    /// The index of the one character <paramref name="after"/> has inserted into <paramref name="before"/>, or null
    /// when the edit was anything other than a single insertion.
    /// </summary>
    private static int? TypedAt(string before, string after)
    {
        if (after.Length != before.Length + 1)
        {
            return null;
        }

        int index = 0;
        while (index < before.Length && before[index] == after[index])
        {
            index++;
        }
        // A character inserted beside an identical one is reported at the rightmost position: "aa"
        // to "aaa" gives 2.
        return after.AsSpan(index + 1).SequenceEqual(before.AsSpan(index)) ? (int?)index : null;
    }

    /// <summary>
    /// The fields matching the name typed so far.
    /// </summary>
    public ObservableCollection<FieldChoice> Results { get; } = [];

    [ObservableProperty]
    public partial bool IsOpen { get; private set; }

    /// <summary>The name typed after the brace, which is what the fields are matched against.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NoMatchText))]
    public partial string Filter { get; private set; } = string.Empty;

    /// <summary>Whether <see cref="Results"/> is empty while the popup is open.</summary>
    [ObservableProperty]
    public partial bool HasNoMatch { get; private set; }

    /// <summary>Shown when <see cref="HasNoMatch"/>: what has been typed.</summary>
    public string NoMatchText => "No field matches \"" + Filter + "\". Type on: the name becomes a new field.";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Announcement))]
    public partial FieldChoice? SelectedItem { get; set; }

    /// <summary>
    /// What is announced for the selected field: its path and its detail, or nothing when none is selected.
    /// </summary>
    public string Announcement => SelectedItem is { } selected ? selected.Path + ". " + selected.Detail : string.Empty;

    /// <summary>The index of the opening brace, or -1 when no completion is open.</summary>
    public int Anchor => anchor;
}

/// <summary>What the editor has to carry out once the popup reports a choice.</summary>
public sealed class FieldCompletionEventArgs(FieldChoice field, int start, int end) : EventArgs
{
    public FieldChoice Field { get; } = field;
    public int Start { get; } = start;
    public int End { get; } = end;
}
