using CommunityToolkit.Mvvm.ComponentModel;
using Garrarix.Pdf.Designer.Editing;
using Garrarix.Pdf.Designer.Rendering;
using Garrarix.Pdf.Designer.Services;

namespace Garrarix.Pdf.Designer.ViewModels;

/// <summary>
/// Writing on the page: the box that opens over an element's text, where what is typed goes, and
/// the work it hands on.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>The writing box open on the page, or null once it has ended.</summary>
    private InlineTextEdit? ActiveWriting => Canvas.TextEdit is { HasEnded: false } edit ? edit : null;

    /// <summary>The last change the writing box handed on, so later work can wait for it.</summary>
    private Task LastWriting { get; set; } = Task.CompletedTask;

    /// <summary>Whether the open box holds text that is not written to the template yet.</summary>
    private bool HasUnsavedWriting => ActiveWriting?.HasUnsavedChanges == true;

    /// <summary>Where an element's text stands on the pages of the current layout; empty when the
    /// layout is out of date or the element prints nothing.</summary>
    private IReadOnlyList<PageBox> WritingBoxes(SourcePosition position) =>
        sourceMap is { } map && sourceMapIsCurrent
            ? map.Locate(position).Where(box => box.Width > 0 && box.Height > 0).ToList()
            : [];

    /// <summary>
    /// Opens the writing box over an element's text: on the visible page when the text stands
    /// there, else on its first page. With <paramref name="typeName"/> the whole text is selected,
    /// so typing replaces it; otherwise the selection runs from <paramref name="start"/> to
    /// <paramref name="end"/>. <paramref name="kept"/> is text typed before that the box shows
    /// again. Null when the element has no text or no place on the pages.
    /// </summary>
    private InlineTextEdit? BeginWriting(SourcePosition position, bool typeName = true, int start = 0, int end = 0, RichText? kept = null)
    {
        if (editor?.RichTextOf(position) is not { } content || WritingBoxes(position) is not { Count: > 0 } boxes)
        {
            return null;
        }

        PageBox box = boxes.FirstOrDefault(candidate => candidate.PageNumber == Canvas.VisiblePage, boxes[0]);
        PageScene? scene = Canvas.Pages.FirstOrDefault(page => page.Scene.Number == box.PageNumber)?.Scene;
        Canvas.TextEdit?.CommitCommand.Execute(null);
        InlineTextEdit edit = null!;
        edit = new InlineTextEdit(box, content, typed => SaveWriting(edit, position, typed))
        {
            Element = position,
            SelectsAll = typeName,
            Style = scene is null ? InlineTextStyle.Default : InlineTextStyle.From(scene, box),
        };
        edit.Host = action => Write(edit, position, action);
        edit.FormatStep = (before, label) => SaveFormatStep(edit, position, before, label);
        if (kept is not null && !kept.Equals(content))
        {
            edit.SetContent(kept, start, end);
        }
        else if (!typeName)
        {
            edit.Select(start, end);
        }

        edit.PropertyChanged += OnWritingChanged;
        edit.Ended += OnWritingEnded;
        Canvas.TextEdit = edit;
        Canvas.FieldCompletion.Begin(edit.Text);
        RefreshFormatState();
        NotifyUndoState();
        edit.RequestFocus();
        return edit;
    }

    /// <summary>Writes what the box committed into its element, as one undo step.</summary>
    private void SaveWriting(InlineTextEdit edit, SourcePosition position, RichText typed)
    {
        // The element must still hold what the box opened with; otherwise the typed text is
        // shown in the status line so it is not lost.
        if (editor?.RichTextOf(position) is not { } current || !current.Equals(edit.OriginalContent))
        {
            StatusText = $"Cannot write the text: the element changed while you typed. Your text is: {typed.Text}";
            return;
        }

        int start = edit.SelectionStart;
        int end = edit.SelectionEnd;
        LastWriting = EditAsync(() => SaveTypingStep(edit, position, typed, start, end)!);
    }

    /// <summary>Lets the box go once it has ended, and the toolbar follow the selection again.</summary>
    private void OnWritingEnded(object? sender, EventArgs e)
    {
        if (sender is not InlineTextEdit edit)
        {
            return;
        }

        edit.PropertyChanged -= OnWritingChanged;
        edit.Ended -= OnWritingEnded;
        if (ReferenceEquals(Canvas.TextEdit, edit))
        {
            Canvas.TextEdit = null;
            // A quick-insert or field list opened from the box goes with it.
            Canvas.QuickInsert.Reset();
            Canvas.FieldCompletion.Reset();
        }

        RefreshFormatState();
        NotifyUndoState();
    }
}
