using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Garrarix.Pdf.Designer.Editing;
using Garrarix.Pdf.Designer.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Garrarix.Pdf.Designer.ViewModels;

/// <summary>The in-place editor of a text block: one editing session.</summary>
/// <remarks>
/// A rich editor: the <see cref="Content"/> carries each run's format, the plain <see cref="Text"/>
/// stays bound to the view and is kept in step with it, and the formatting commands act on the selection.
/// <para/>
/// The session ends by a commit, which applies the content when it changed, or by a cancel.
/// </remarks>
public sealed partial class InlineTextEdit : ObservableObject
{
    private readonly Action<RichText> commit;
    private bool ended;
    private bool updatingText;
    /// <summary>
    /// A value of -1 means no typing format is pending.
    /// </summary>
    private int typingAt = -1;

    /// <summary>Whether the loaded text is still selected — true on a new session, until the caret is placed.</summary>
    public bool SelectsAll { get; set; } = true;

    /// <summary>A session editing one element's plain <paramref name="text"/> located at <paramref name="box"/>.</summary>
    /// <remarks>The text-only path commits the plain text to the element as <paramref name="commit"/>'s value.</remarks>
    public InlineTextEdit(PageBox box, string text, Action<string> commit)
        : this(box, RichText.Plain(text ?? throw new ArgumentNullException(nameof(text))), content => commit?.Invoke(content.Text))
    {
        // The wrapping lambda is never null, so the other constructor cannot catch a null commit.
        // The check has to be made here.
        ArgumentNullException.ThrowIfNull(commit);
    }

    /// <summary>A session over the element's <paramref name="content"/>, completed by <paramref name="commit"/>.</summary>
    public InlineTextEdit(PageBox box, RichText content, Action<RichText> commit)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(commit);

        Box = box;
        OriginalContent = content;
        // Content is assigned before Text, so the Text assignment runs through OnTextChanged
        // against the loaded content instead of returning early on null.
        Content = content;
        Text = content.Text;
        // Caret at the end — the first keystroke extends the run's format, as in any editor.
        SelectionEnd = content.Length;
        this.commit = commit;
    }

    /// <summary>The in-place editor ended — committed or cancelled — the shell closes this session.</summary>
    public event EventHandler? Ended;

    /// <summary>The view should take keyboard focus.</summary>
    public event EventHandler? FocusRequested;

    /// <summary>The element's box in page coordinates — where the view puts the editor over the canvas.</summary>
    public PageBox Box { get; }

    /// <summary>The text element being edited.</summary>
    public SourcePosition? Element { get; init; }

    /// <summary>The element's content before editing, as plain text.</summary>
    public string Original => OriginalContent.Text;

    /// <summary>The rich content the session started from, or was last saved as.</summary>
    public RichText OriginalContent { get; private set; }

    /// <summary>The element's style.</summary>
    public InlineTextStyle Style { get; set; }

    /// <summary>The shell's handler of editing actions; answers whether it handled one.</summary>
    public Func<TextEditAction, bool>? Host { get; set; }

    /// <summary>Records one formatting change, with the content before it and a label.</summary>
    public Action<RichText, string>? FormatStep { get; set; }

    /// <summary>Whether the session has been committed or cancelled.</summary>
    public bool HasEnded => ended;

    /// <summary>
    /// The plain text as affected by editing, to be applied to the element; is updated if <see cref="Content"/> changes for other reasons.
    /// </summary>
    [ObservableProperty]
    public partial string Text { get; set; }

    /// <summary>The content as affected by editing, to be applied to the element; is updated if <see cref="Text"/> changes for other reasons.</summary>
    [ObservableProperty]
    public partial RichText Content { get; private set; }

    /// <summary>One end of a selection, in the plain text's character units; two-way against the box's <c>SelectionStart</c>.</summary>
    [ObservableProperty]
    public partial int SelectionStart { get; set; }

    /// <summary>The other end of a selection, in the plain text's character units; two-way against the box's <c>SelectionEnd</c>.</summary>
    [ObservableProperty]
    public partial int SelectionEnd { get; set; }

    /// <summary>The format the next typed characters take, held apart from <see cref="Content"/> until there is something to type into — a format changed with no selection (<see langword="null"/> otherwise).</summary>
    [ObservableProperty]
    public partial RunFormat? TypingFormat { get; private set; }

    /// <summary>The selection's low end.</summary>
    public int RangeStart => Math.Clamp(Math.Min(SelectionStart, SelectionEnd), 0, Content.Length);

    /// <summary>The selection's high end.</summary>
    public int RangeEnd => Math.Clamp(Math.Max(SelectionStart, SelectionEnd), 0, Content.Length);

    /// <summary>Whether the caret is over a range rather than a point — what the formatting commands act on.</summary>
    public bool HasRange => RangeEnd > RangeStart;

    /// <summary>
    /// Whether <paramref name="test"/> holds of the whole selection — or of the format a caret
    /// would type with.
    /// </summary>
    public bool SelectionHas(Func<RunFormat, bool> test)
    {
        ArgumentNullException.ThrowIfNull(test);
        return HasRange || TypingFormat is null ? Content.All(RangeStart, RangeEnd, test) : test(TypingFormat);
    }

    /// <summary>The format a toggle would change — the caret's typing format when nothing is selected.</summary>
    public RunFormat SelectionFormat => HasRange
        ? Content.FormatAt(RangeStart + 1)
        : TypingFormat ?? Content.FormatAt(RangeStart);

    /// <summary>
    /// Applies <paramref name="change"/> to the selection, or to the typing format for the next keystroke;
    /// recorded as <paramref name="label"/> when a selection was there to change.
    /// </summary>
    public void ApplyFormat(Func<RunFormat, RunFormat> change, string label = "Format text")
    {
        ArgumentNullException.ThrowIfNull(change);

        if (HasRange)
        {
            var before = Content;
            Content = Content.Format(RangeStart, RangeEnd, change);
            // Nothing is recorded after the session ends, or when the change left the content as
            // it was, such as bolding text that is already bold.
            if (!ended && !Content.Equals(before))
            {
                FormatStep?.Invoke(before, label);
            }
        }
        else
        {
            var at = RangeStart;
            // With no selection, the change only affects the next keystroke, so no format step is
            // recorded.
            TypingFormat = change(TypingFormat ?? Content.FormatAt(at));
            // The caret position is remembered so that ForgetTypingFormat can tell when the caret
            // has left it.
            typingAt = at;
        }
    }

    /// <summary>Toggles one flip of format on the selection — on when any of it lacks it.</summary>
    public void Toggle(TextProperty property)
    {
        // Any property other than Bold, Italic or Underline is treated as Strike.
        Func<RunFormat, bool> holds = property switch
        {
            TextProperty.Bold => f => f.Bold,
            TextProperty.Italic => f => f.Italic,
            TextProperty.Underline => f => f.Underline,
            _ => f => f.Strike
        };
        // The new value is worked out once, before anything changes. A mixed selection turns fully
        // on, and a fully formatted one turns off.
        var on = !SelectionHas(holds);
        var label = property switch
        {
            TextProperty.Bold => "Bold",
            TextProperty.Italic => "Italic",
            TextProperty.Underline => "Underline",
            _ => "Strike through"
        };
        ApplyFormat(f => property switch
        {
            TextProperty.Bold => f with { Bold = on },
            TextProperty.Italic => f with { Italic = on },
            TextProperty.Underline => f with { Underline = on },
            _ => f with { Strike = on }
        }, label);
    }

    /// <summary>Back to plain formatting; a link keeps its target.</summary>
    public void ClearFormat()
    {
        ApplyFormat(f => RunFormat.Plain with { Link = f.Link }, "Clear formatting");
    }

    /// <summary>The content has just been saved — it is the session's original content now.</summary>
    public void MarkSaved(RichText content)
    {
        ArgumentNullException.ThrowIfNull(content);
        OriginalContent = content;
        // OriginalContent does not raise change notifications, so the derived flag is announced
        // here.
        OnPropertyChanged(nameof(HasUnsavedChanges));
    }

    /// <summary>Whether <see cref="Content"/> differs from <see cref="OriginalContent"/> — it's what the commit will apply.</summary>
    public bool HasUnsavedChanges => !Content.Equals(OriginalContent);

    /// <summary>Replaces the selection with <paramref name="content"/>'s text; a plain <paramref name="content"/> adopts the format at its place.</summary>
    public void Insert(RichText content)
    {
        ArgumentNullException.ThrowIfNull(content);
        var at = RangeStart;
        // Content whose runs are all plain and not link parts takes the caret's format. Empty
        // content also takes this path. Anything else is inserted as it is.
        var pasted = content.Runs.All(r => r.Format.IsPlain && !r.IsPart)
            ? RichText.Plain(content.Text, TypingFormat ?? Content.FormatAt(at))
            : content;
        // The pending format is consumed here even when the caret does not move, which would not
        // trigger ForgetTypingFormat.
        TypingFormat = null;
        // The caret lands after the inserted text. Inserting 3 characters at 5 puts it at 8.
        SetContent(Content.Replace(at, RangeEnd, pasted), at + content.Length, at + content.Length);
    }

    /// <summary>Installs <paramref name="content"/> as the session's content, with the selection over <paramref name="start"/>..<paramref name="end"/>.</summary>
    public void SetContent(RichText content, int start, int end)
    {
        ArgumentNullException.ThrowIfNull(content);
        Content = content;
        // The guard stops OnTextChanged from treating this plain text as a user edit and deriving
        // the content again. The finally block clears the guard even if a handler throws.
        updatingText = true;
        try
        {
            Text = content.Text;
        }
        finally
        {
            updatingText = false;
        }

        // Select runs after the new content is installed, so the ends are clamped to the new
        // length.
        Select(start, end);
    }

    /// <summary>Places the caret/selection over <paramref name="start"/>..<paramref name="end"/> and takes it back into the editor.</summary>
    public void Select(int start, int end)
    {
        SelectsAll = false;
        // Ends are clamped to the content: 12 on a 10-character text becomes 10.
        SelectionStart = Math.Clamp(start, 0, Content.Length);
        SelectionEnd = Math.Clamp(end, 0, Content.Length);
        RequestFocus();
    }

    /// <summary>Takes the caret back into the editor.</summary>
    public void RequestFocus()
    {
        SelectsAll = false;
        FocusRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Hands <paramref name="action"/> to the shell; answers <see langword="false"/> when the session has ended or the shell had nothing to say.</summary>
    public bool Act(TextEditAction action)
    {
        // Once the session has ended, the host is never called.
        return !ended && (Host?.Invoke(action) ?? false);
    }

    [RelayCommand]
    private void Commit()
    {
        // Commit and Cancel raise Ended at most once between them.
        if (ended)
        {
            return;
        }

        // Ended is set before the Ended event fires, so a handler that calls Commit or Cancel
        // again returns at once. The commit callback runs only after the Ended handlers.
        ended = true;
        Ended?.Invoke(this, EventArgs.Empty);
        // Unchanged content is never passed to the commit callback.
        if (!Content.Equals(OriginalContent))
        {
            commit(Content);
        }
    }

    [RelayCommand]
    private void Cancel()
    {
        if (ended)
        {
            return;
        }

        ended = true;
        Ended?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The caret moved out of a link part: a one-step move goes on to the end in its direction,
    /// any other jump goes to the nearer end.
    /// </summary>
    public int CaretOutsideParts(int caret, int previous)
    {
        (int start, int end) part;
        if (Content.PartAround(caret) is (int s, int e))
        {
            part = (s, e);
        }
        else
        {
            // A caret that is outside any part is returned unchanged.
            return caret;
        }

        if (Math.Abs(caret - previous) != 1)
        {
            // After a jump, the caret goes to the nearer end of the part, and a tie goes to the
            // start. For part 4..10, caret 7 moves to 4.
            return caret - part.start <= part.end - caret ? part.start : part.end;
        }

        // After a one-character step, the caret goes on to the end it was heading for. A step from
        // 6 to 7 inside 4..10 moves it to 10.
        return caret > previous ? part.end : part.start;
    }

    private void ForgetTypingFormat()
    {
        // A pending typing format lives only while both selection ends stay at the caret where it
        // was set. Moving either end drops it.
        if (TypingFormat is not null && (SelectionStart != typingAt || SelectionEnd != typingAt))
        {
            TypingFormat = null;
            typingAt = -1;
        }
    }

    // The plain text arriving from the view is an edit the content didn't make; the content
    // works out the changed region and carries the format over to it.
    partial void OnTextChanged(string value)
    {
        if (updatingText || Content is null)
        {
            return;
        }

        var typed = TypingFormat;
        var outcome = value ?? string.Empty;
        var edited = Content.WithText(outcome, typed, out var caret);
        // A typing format applies to a single text change and is used up by it.
        if (typed is not null)
        {
            TypingFormat = null;
            typingAt = -1;
        }

        // WithText could not produce the typed text. The rich result wins, and SetContent rewrites
        // Text to match it, with the caret at the position WithText reported.
        if (edited.Text != outcome)
        {
            // A change the content didn't reproduce — push the rich text its own way and let
            // SetContent bring the plain text back into line.
            SetContent(edited, caret, caret);
        }
        else
        {
            Content = edited;
        }
    }

    partial void OnContentChanged(RichText value) => OnPropertyChanged(nameof(HasUnsavedChanges));

    partial void OnSelectionStartChanged(int value) => ForgetTypingFormat();

    partial void OnSelectionEndChanged(int value) => ForgetTypingFormat();
}
