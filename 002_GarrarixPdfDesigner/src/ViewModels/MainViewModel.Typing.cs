using System.ComponentModel;
using Garrarix.Pdf.Designer.Editing;
using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Templates.Syntax;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Garrarix.Pdf.Designer.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    [RelayCommand(CanExecute = nameof(CanFormatText))]
    private async Task SetLinkAsync(string address)
    {
        // A blank address means removing the link, so null is what gets written.
        string? link = string.IsNullOrWhiteSpace(address) ? null : address.Trim();
        if (ActiveWriting is { } editing)
        {
            // Adding a link needs a selection. An empty address with no selection removes the link
            // under the caret instead.
            if (!editing.HasRange && link != null)
            {
                StatusText = "Select the text of the link first.";
                editing.RequestFocus();
                return;
            }
            if (!editing.HasRange)
            {
                // With no selection, the link the caret is on is the one that is removed.
                (int linkStart, int linkEnd) = LinkAround(editing.Content, editing.RangeStart);
                if (linkStart == linkEnd)
                {
                    editing.RequestFocus();
                    return;
                }
                editing.Select(linkStart, linkEnd);
            }
            editing.ApplyFormat(formatting => formatting with { Link = link }, "Format text");
            LinkAddress = link ?? string.Empty;
            editing.RequestFocus();
            return;
        }
        // With no box open, the whole text of the element selected in the outline is formatted,
        // from 0 to its length.
        RichText? content = editor == null || SelectedOutlineNode == null
            ? null
            : editor.RichTextOf(SelectedOutlineNode.Position);
        if (content == null)
        {
            StatusText = "Select a paragraph, a heading or a cell, or select text on the page.";
            return;
        }
        OutlineNode selected = SelectedOutlineNode!;
        string label = link == null ? "Remove the link" : $"Link to {link}";
        await RefreshFormatAfterAsync(EditAsync(() =>
            editor!.FormatRange(selected.Position, 0, content.Length,
                formatting => formatting with { Link = link }, label)));
    }

    /// <summary>
    /// The extent of the link under a caret, counting the caret touching either end of it, or the
    /// caret itself when there is none there.
    /// </summary>
    private static (int Start, int End) LinkAround(RichText content, int at)
    {
        int start = 0;
        foreach (RichRun run in content.Runs)
        {
            int end = start + run.Text.Length;
            // Both ends are inclusive, so a caret touching a link counts. At a boundary shared by
            // two linked runs, the earlier run is returned. The extent is that of one run only.
            if (run.Format.Link != null && at >= start && at <= end)
            {
                return (start, end);
            }
            start = end;
        }
        return (at, at);
    }

    /// <summary>
    /// Writes one formatting change to the box being typed in. False when no box is open, or when
    /// the property is not a character format, in which case the box is committed.
    /// </summary>
    private bool ApplyInlineFormat(Editing.TextProperty property, string? value, string label)
    {
        InlineTextEdit? editing = ActiveWriting;
        if (editing == null)
        {
            return false;
        }
        // Toggles are on for any non-null value. Colour, font and size are cleared to null for an
        // empty value.
        Func<RunFormat, RunFormat>? change = property switch
        {
            Editing.TextProperty.Bold => formatting => formatting with { Bold = value != null },
            Editing.TextProperty.Italic => formatting => formatting with { Italic = value != null },
            Editing.TextProperty.Underline => formatting => formatting with { Underline = value != null },
            Editing.TextProperty.Strike => formatting => formatting with { Strike = value != null },
            Editing.TextProperty.Color => formatting => formatting with { Color = string.IsNullOrEmpty(value) ? null : value },
            Editing.TextProperty.FontFamily => formatting => formatting with { Font = string.IsNullOrEmpty(value) ? null : value },
            Editing.TextProperty.Size => formatting => formatting with { Size = string.IsNullOrEmpty(value) ? null : value },
            _ => null,
        };
        // A property that is not a character format is not applied here. The box is committed, and
        // false tells the caller to apply it some other way.
        if (change == null)
        {
            editing.CommitCommand.Execute(null);
            return false;
        }
        editing.ApplyFormat(change, label);
        editing.RequestFocus();
        // The toggles are re-read at once instead of waiting for the next caret move.
        RefreshFormatState();
        return true;
    }

    /// <summary>Commits the box open on the canvas, if there is one.</summary>
    private void CommitWriting()
    {
        if (Canvas.TextEdit is { } editing)
        {
            editing.CommitCommand.Execute(null);
        }
    }

    /// <summary>
    /// The toolbar's toggle state for a box being typed in: the element's resolved style, or a
    /// format the selection has.
    /// </summary>
    private void RefreshInlineFormatState(ResolvedTextStyle? resolved)
    {
        InlineTextEdit? editing = ActiveWriting;
        if (editing == null)
        {
            LinkAddress = string.Empty;
            return;
        }
        // A toggle shows on when the element's resolved style sets it or the selection has it.
        IsBold = resolved?.Bold == true || editing.SelectionHas(format => format.Bold);
        IsItalic = resolved?.Italic == true || editing.SelectionHas(format => format.Italic);
        IsUnderline = resolved?.Underline == true || editing.SelectionHas(format => format.Underline);
        IsStrike = resolved?.Strike == true || editing.SelectionHas(format => format.Strike);
        RunFormat format = editing.SelectionFormat;
        // Colour, font and size keep their current toolbar values when the selection sets none.
        if (editing.SelectionHas(candidate => candidate.Color != null) && format.Color is { } colour)
        {
            TextColor = colour;
            OwnTextColor = colour;
        }
        if (format.Font != null)
        {
            FontFamilyText = format.Font;
        }
        if (format.Size != null)
        {
            FontSizeText = format.Size;
        }
        // The Link box reads the link under the caret (or the typing run) like the toggles do.
        LinkAddress = format.Link ?? string.Empty;
    }

    /// <summary>Follows the open box: a typed list marker, the undo state and the formatting toggles.</summary>
    private void OnWritingChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Changes from a box that has ended are ignored.
        if (sender is not InlineTextEdit editing || editing.HasEnded)
        {
            return;
        }
        switch (e.PropertyName)
        {
            case nameof(InlineTextEdit.Text):
                StartListFromTyping(editing);
                FollowQuickInsert(editing);
                Canvas.FieldCompletion.Update(editing.Text);
                return;
            case nameof(InlineTextEdit.HasUnsavedChanges):
                NotifyUndoState();
                return;
            case nameof(InlineTextEdit.SelectionStart):
            case nameof(InlineTextEdit.SelectionEnd):
            case nameof(InlineTextEdit.Content):
            case nameof(InlineTextEdit.TypingFormat):
                // A format toggle (and Ctrl+B's) moves no text, so the toggles still have to follow.
                if (ActiveWriting == editing)
                {
                    RefreshFormatState();
                }
                return;
        }
    }

    /// <summary>
    /// Opens the quick-insert list when the box holds only a typed "/", remembering the paragraph
    /// it would replace, and filters it by what follows the slash.
    /// </summary>
    private void FollowQuickInsert(InlineTextEdit edit)
    {
        if (edit.Text == "/" && edit.Element is { } position)
        {
            Canvas.QuickInsert.Begin(edit.OriginalContent.Text);
            quickInsertTarget = new QuickInsertTarget(edit, position, edit.OriginalContent);
        }
        Canvas.QuickInsert.Update(edit.Text);
    }

    /// <summary>
    /// Turns a typed "- ", "* ", "1. " or "1) " at the start of a text element into a list
    /// through <see cref="TemplateEditor.StartList"/>, unless the text already began with it.
    /// </summary>
    private void StartListFromTyping(InlineTextEdit edit)
    {
        // Only "text" elements turn into lists; items and headings do not.
        if (edit.Element is not { } position
            || editor?.ElementAt(position) is not { LocalName: "text" })
        {
            return;
        }
        string text = edit.Content.Text;
        // Only these four markers count, and only the digit 1. For example, "1. Apples" gives
        // prefix 3 and a numbered item "Apples", while "2. " gives 0.
        int prefix = text.StartsWith("- ", StringComparison.Ordinal) || text.StartsWith("* ", StringComparison.Ordinal) ? 2
            : text.StartsWith("1. ", StringComparison.Ordinal) || text.StartsWith("1) ", StringComparison.Ordinal) ? 3
                : 0;
        // Every keystroke raises Text, so a marker the element already started with is left alone.
        // Otherwise text that began with "- " would become a list on every change.
        if (prefix == 0 || edit.OriginalContent.Text.StartsWith(text[..prefix], StringComparison.Ordinal))
        {
            return;
        }
        bool numbered = prefix == 3;
        // The marker comes off; the text after it becomes the item's.
        RichText rest = edit.Content.Slice(prefix, edit.Content.Length);
        TemplateEditor list = editor!;
        LastWriting = WriteAsync(edit, position, () => list.StartList(position, rest, numbered));
    }

    /// <summary>
    /// Carries out a key action of the writing box through the model. False hands the key back to
    /// the box.
    /// </summary>
    private bool Write(InlineTextEdit edit, SourcePosition position, TextEditAction action)
    {
        // An element that cannot be found hands the key back to the box.
        if (editor?.ElementAt(position) is not { } element)
        {
            return false;
        }
        RichText content = edit.Content;
        int caret = edit.RangeStart;
        switch (action)
        {
            case TextEditAction.NewParagraph:
                if (!IsParagraph(element))
                {
                    return false;
                }
                // The selection is deleted first and the split falls at its start. For example,
                // "Hello world" with 3..7 selected gives "Helorld", split at 3.
                RichText kept = content.Replace(edit.RangeStart, edit.RangeEnd, RichText.Empty);
                LastWriting = WriteAsync(edit, position, () => editor!.SplitParagraph(position, kept, caret));
                return true;
            case TextEditAction.JoinPrevious:
                if (!IsParagraph(element))
                {
                    return false;
                }
                // Checked before WriteAsync so the box is not closed for a join that cannot
                // happen. Returning true swallows the key.
                if (!editor!.CanJoin(position, forward: false))
                {
                    // Backspace at the head of a paragraph that has nothing above it keeps doing
                    // nothing: the box does not close onto a silent refusal.
                    return true;
                }
                LastWriting = WriteAsync(edit, position, () =>
                    editor.JoinWithPrevious(position, content) ?? Refuse("Nothing before this paragraph to join it with."));
                return true;
            case TextEditAction.JoinNext:
                if (!IsParagraph(element))
                {
                    return false;
                }
                if (!editor!.CanJoin(position, forward: true))
                {
                    return true;
                }
                LastWriting = WriteAsync(edit, position, () =>
                    editor.JoinWithNext(position, content) ?? Refuse("Nothing after this paragraph to join it with."));
                return true;
            case TextEditAction.PreviousParagraph:
            case TextEditAction.NextParagraph:
                LastWriting = MoveToParagraphAsync(edit, position, forward: action == TextEditAction.NextParagraph);
                return true;
            case TextEditAction.SelectFlow:
                SelectFlowOf(edit, element);
                return true;
            case TextEditAction.PageBreak:
                if (!IsParagraph(element))
                {
                    return false;
                }
                RichText rest = content.Replace(edit.RangeStart, edit.RangeEnd, RichText.Empty);
                // Either a blank page goes in before the paragraph, or the paragraph is split
                // with a page break at the caret.
                LastWriting = TakesBlankPage(element, rest)
                    ? WriteAsync(edit, position, () => editor!.InsertBlankPageBefore(position, rest, 0))
                    : WriteAsync(edit, position, () => editor!.SplitWithPageBreak(position, rest, caret));
                return true;
            case TextEditAction.Indent:
            case TextEditAction.Outdent:
                if (element.LocalName != "item")
                {
                    // Outside a list item, Tab in a cell moves to the next or previous cell.
                    if (editor.CellOf(position) == null)
                    {
                        return false;
                    }
                    LastWriting = MoveToCellAsync(edit, position, forward: action == TextEditAction.Indent);
                    return true;
                }
                bool indent = action == TextEditAction.Indent;
                // The caret stays at the same offset within the item after it moves level.
                LastWriting = WriteAsync(edit, position, () =>
                    KeepCaret(indent ? editor.Indent(position, content) : editor.Outdent(position, content), caret));
                return true;
            case TextEditAction.Paste:
                LastWriting = PasteIntoAsync(edit, position);
                return true;
            case TextEditAction.Link:
                ShowLink();
                return true;
            case TextEditAction.IncreaseIndent:
            case TextEditAction.DecreaseIndent:
                return StepIndentWhileWriting(edit, position, element, content, caret,
                    action == TextEditAction.IncreaseIndent ? 1 : -1);
            case TextEditAction.Undo:
                // What was typed is saved first, then the step behind it is undone.
                LastWriting = UndoWhileWritingAsync(edit, position);
                return true;
            case TextEditAction.Redo:
                LastWriting = RedoWhileWritingAsync(edit);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Ends the writing, saves what was typed as its own step, runs the change through the model
    /// and opens the box again where the change puts the caret. When the element changed under
    /// the box, nothing is done and the typed text is shown in the status line.
    /// </summary>
    private async Task WriteAsync(InlineTextEdit edit, SourcePosition position, Func<WritingResult?> change)
    {
        // The element must still hold what the box opened with. If it changed elsewhere, nothing
        // is applied and the typed text is shown in the status line so it is not lost.
        if (editor?.RichTextOf(position) is not { } current || !current.Equals(edit.OriginalContent))
        {
            StatusText = $"Cannot do that: the element changed while you typed. Your text is: {edit.Content.Text}";
            return;
        }
        RichText kept = edit.Content;
        bool typed = edit.HasUnsavedChanges;
        int start = edit.SelectionStart;
        int end = edit.SelectionEnd;
        // Cancel rather than commit: the typed text is written below as its own undo step, so
        // committing here would write it a second time.
        edit.CancelCommand.Execute(null);
        WritingResult? result = null;
        string? refusal = null;
        await EditAsync(() =>
        {
            // The typed text is saved as its own step first.
            EditResult? typedStep = typed && !edit.OriginalContent.Equals(kept)
                ? SaveTypingStep(edit, position, kept, start, end)
                : null;
            if (typedStep != null)
            {
                edit.MarkSaved(kept);
            }
            // A refusal is caught inside the edit, so the typed step returned below is still kept
            // as an undo step when the change itself is refused.
            try
            {
                result = change();
            }
            catch (AxtSyntaxException exception)
            {
                refusal = exception.Message;
            }
            catch (InvalidOperationException exception)
            {
                refusal = exception.Message;
            }
            // The change is what is shown; the typed text alone when the change was refused.
            return result is { } changed ? new EditResult(changed.Label, changed.Selection) : typedStep;
        });
        if (refusal != null)
        {
            StatusText = $"Cannot do that: {refusal}";
        }
        // A result with no selection leaves the box closed.
        if (result != null)
        {
            if (result.Selection is { } selected)
            {
                BeginWriting(selected, typeName: false, result.Caret, result.Caret);
            }
            return;
        }
        // Nothing came back (a refusal): what was typed opens again, with the selection where it ended.
        BeginWriting(position, typeName: false, start, end, kept);
    }

    /// <summary>Ends the writing and puts the caret in the paragraph before or after.</summary>
    private async Task MoveToParagraphAsync(InlineTextEdit edit, SourcePosition position, bool forward)
    {
        if (editor == null)
        {
            return;
        }
        // Commit, then wait for that edit, so the neighbours are read from the model after the
        // typed text is written.
        edit.CommitCommand.Execute(null);
        await LastEdit;
        // The first writable neighbour that has a box on the page takes the caret.
        foreach (SourcePosition candidate in editor.WritableNeighbours(position, forward).Take(200))
        {
            if (WritingBoxes(candidate).Count == 0)
            {
                continue;
            }
            int length = editor.RichTextOf(candidate)?.Length ?? 0;
            int caret = forward ? 0 : length;
            // A neighbour whose box cannot open is passed over for the next one.
            if (BeginWriting(candidate, typeName: false, caret, caret) != null)
            {
                return;
            }
        }
        // No writable paragraph that way: the writing reopens where it was, at its end in that direction.
        int ownLength = editor.RichTextOf(position)?.Length ?? 0;
        int end = forward ? ownLength : 0;
        BeginWriting(position, typeName: false, end, end);
    }

    /// <summary>
    /// Ends the writing and selects, in the outline, the flow, page, cell, header or footer that
    /// holds the element.
    /// </summary>
    private void SelectFlowOf(InlineTextEdit edit, AxtElement element)
    {
        edit.CommitCommand.Execute(null);
        AxtElement flow = element;
        // Climbs to the nearest flow, page, cell, header or footer. Without one, it stops at the
        // topmost element.
        while (flow.Parent is AxtElement up
            && flow.LocalName is not ("flow" or "page" or "cell" or "header" or "footer"))
        {
            flow = up;
        }
        OutlineNode? node = OutlineNode.Find(Outline, TemplateEditor.PositionOf(flow));
        if (node != null)
        {
            node.ExpandParents();
            SelectedOutlineNode = node;
            StatusText = $"Selected the <{flow.Name}>. Copy, cut or delete act on all of it.";
        }
    }

    /// <summary>
    /// Pastes the clipboard into the box: its HTML when that has paragraphs, its text otherwise,
    /// and its pictures when there is no text. More than one paragraph pasted into a paragraph
    /// splits it; anywhere else they go in as lines.
    /// </summary>
    private async Task PasteIntoAsync(InlineTextEdit edit, SourcePosition position)
    {
        string? html = null;
        string? text = null;
        try
        {
            html = await Clipboard.GetHtmlAsync();
            text = await Clipboard.GetTextAsync();
        }
        catch (Exception exception) when (exception is InvalidOperationException or NotSupportedException
            or TaskCanceledException or UnauthorizedAccessException)
        {
            StatusText = $"Cannot read the clipboard: {exception.Message}";
        }
        // The box can end while the clipboard is being read, and a paste into it would then go
        // nowhere.
        if (edit.HasEnded)
        {
            return;
        }
        IReadOnlyList<PastedBlock> blocks =
            !string.IsNullOrEmpty(html) && PastedText.FromHtml(html) is { Count: > 0 } fromHtml ? fromHtml
            : !string.IsNullOrEmpty(text) ? PastedText.FromPlainText(text)
            : Array.Empty<PastedBlock>();
        // Pictures are also tried when the clipboard text is blank, even if its HTML gave blocks.
        if (blocks.Count == 0 || string.IsNullOrWhiteSpace(text))
        {
            IReadOnlyList<OpenedFile> pictures = Array.Empty<OpenedFile>();
            try
            {
                pictures = await Clipboard.GetFilesAsync();
            }
            catch (Exception exception) when (exception is InvalidOperationException or NotSupportedException
                or TaskCanceledException or UnauthorizedAccessException or IOException)
            {
                StatusText = $"Cannot read the clipboard: {exception.Message}";
            }
            if (pictures.Count > 0 && !edit.HasEnded)
            {
                await PasteFilesAsync(pictures);
                return;
            }
        }
        if (blocks.Count == 0)
        {
            edit.RequestFocus();
            return;
        }
        AxtElement? element = editor?.ElementAt(position);
        // One block, or any target that is not a paragraph, gets the blocks joined with line
        // breaks. For example, blocks a, b, c become "a\nb\nc" inserted at the caret.
        if (blocks.Count == 1 || element is null || !IsParagraph(element))
        {
            RichText joined = blocks[0].Content;
            foreach (PastedBlock block in blocks.Skip(1))
            {
                joined = joined.Concat(RichText.Plain("\n", null)).Concat(block.Content);
            }
            edit.Insert(joined);
            return;
        }
        // The selection is dropped. The text before and after it goes to the model with the
        // blocks, which splits the paragraph.
        RichText before = edit.Content.Slice(0, edit.RangeStart);
        RichText after = edit.Content.Slice(edit.RangeEnd, edit.Content.Length);
        await WriteAsync(edit, position, () => editor!.PasteParagraphs(position, before, blocks, after));
    }

    /// <summary>Whether an element is a paragraph: text, a list item or a heading.</summary>
    private static bool IsParagraph(AxtElement element) =>
        element.LocalName is "text" or "item" or "heading" or "h1" or "h2" or "h3" or "h4" or "h5" or "h6";

    /// <summary>The same result with the caret kept where it was.</summary>
    private static WritingResult? KeepCaret(WritingResult? result, int caret) =>
        result is null ? null : result with { Caret = caret };

    /// <summary>Refuses a writing action with a reason for the status line.</summary>
    private static WritingResult Refuse(string reason) => throw new InvalidOperationException(reason);

    /// <summary>
    /// Saves typed text as an undo step, noting where undo puts the caret (where the typing
    /// began) and where redo puts it (the selection it ended with).
    /// </summary>
    private EditResult? SaveTypingStep(InlineTextEdit edit, SourcePosition position, RichText content, int start, int end)
    {
        // When nothing is saved, no carets are noted.
        EditResult? saved = editor?.SetRichText(position, content, "Edit text");
        if (saved is null)
        {
            return null;
        }
        // Undo puts the caret where the old and new texts first differ. For example, "Hello" typed
        // into "Help me" gives 3.
        int common = CommonStart(edit.OriginalContent.Text, content.Text);
        NoteWritingCarets((common, common), (start, end));
        return saved;
    }

    /// <summary>
    /// Saves a format change in the box as an undo step of its own, after the text typed before it
    /// when that differs from the element's.
    /// </summary>
    private void SaveFormatStep(InlineTextEdit edit, SourcePosition position, RichText before, string label)
    {
        TemplateEditor? model = editor;
        if (model?.RichTextOf(position) is not { } current || !current.Equals(edit.OriginalContent))
        {
            return;
        }
        RichText formatted = edit.Content;
        int start = edit.RangeStart;
        int end = edit.RangeEnd;
        bool saved = false;
        EditAsync(() =>
        {
            // Typing done before the format change is saved as a step of its own first, so undoing
            // the format leaves the typing in place.
            EditResult? typed = before.Equals(edit.OriginalContent)
                ? null
                : SaveTypingStep(edit, position, before, start, end);
            if (typed is not null)
            {
                edit.MarkSaved(before);
            }
            EditResult? format = model!.SetRichText(position, formatted, label);
            saved = true;
            if (format is null)
            {
                return typed;
            }
            // Undo and redo of a format change both restore the selection it was made on.
            NoteWritingCarets((start, end), (start, end));
            return format;
        });
        // Only true when the delegate has already run by the time EditAsync hands back its task.
        if (saved)
        {
            edit.MarkSaved(formatted);
        }
    }

    /// <summary>Saves what was typed, closes the box, undoes one step and reopens the writing where it was.</summary>
    private async Task UndoWhileWritingAsync(InlineTextEdit edit, SourcePosition position)
    {
        if (editor == null || edit.HasEnded)
        {
            return;
        }
        if (edit.HasUnsavedChanges)
        {
            // Same guard as WriteAsync: typed text is only saved onto the element it was typed
            // into.
            if (editor.RichTextOf(position) is not { } current || !current.Equals(edit.OriginalContent))
            {
                StatusText = $"Cannot undo: the element changed while you typed. Your text is: {edit.Content.Text}";
                return;
            }
            // If the typed text cannot be written, undo stops here and the box keeps it.
            try
            {
                SaveTypingStep(edit, position, edit.Content, edit.SelectionStart, edit.SelectionEnd);
            }
            catch (Exception exception) when (exception is InvalidOperationException or FormatException
                or ArgumentException)
            {
                StatusText = $"Cannot write the typed text, so undo keeps it: {exception.Message}";
                edit.RequestFocus();
                return;
            }
        }
        if (!editor.CanUndo)
        {
            edit.RequestFocus();
            return;
        }
        // The carets were noted under the source that the step produced, so the source is read
        // before undo replaces it.
        byte[] source = editor.Source;
        // Cancel, not commit: anything typed has already been saved as a step.
        edit.CancelCommand.Execute(null);
        UndoStep? step = editor.Undo();
        (int, int)? caret = CaretsOf(source, undo: true);
        await ApplyUndoAsync(step, "Undid ");
        ReopenWriting(step?.Selection, caret);
    }

    /// <summary>Redoes one step while writing, unless new typing has taken the place of the undone steps.</summary>
    private async Task RedoWhileWritingAsync(InlineTextEdit edit)
    {
        if (editor == null || edit.HasEnded)
        {
            return;
        }
        // Unsaved typing blocks redo. The message only shows when there were undone steps to redo.
        if (edit.HasUnsavedChanges || !editor.CanRedo)
        {
            if (edit.HasUnsavedChanges && editor.CanRedo)
            {
                StatusText = "Nothing to redo: your new typing takes the place of the undone steps.";
            }
            edit.RequestFocus();
            return;
        }
        edit.CancelCommand.Execute(null);
        // After a redo the source equals the one that step produced, so the carets are looked up
        // by the new source.
        UndoStep? step = editor.Redo();
        (int, int)? caret = CaretsOf(editor.Source, undo: false);
        await ApplyUndoAsync(step, "Redid ");
        ReopenWriting(step?.Selection, caret);
    }

    /// <summary>Opens the writing again on an element after undo or redo, at the noted caret or at its end.</summary>
    private void ReopenWriting(SourcePosition? selection, (int Start, int End)? caret)
    {
        // Without an element, its text, or a box on the page, the writing stays closed.
        if (selection is not { } position
            || editor?.RichTextOf(position) is not { } content
            || WritingBoxes(position).Count == 0)
        {
            return;
        }
        (int start, int end) = caret ?? (content.Length, content.Length);
        // A noted caret can lie past the text after the step, so both ends are clamped to its
        // length.
        BeginWriting(position, typeName: false,
            Math.Clamp(start, 0, content.Length), Math.Clamp(end, 0, content.Length));
    }

    /// <summary>Notes the carets for undo and redo of the step that produced the current source.</summary>
    private void NoteWritingCarets((int, int) undo, (int, int) redo)
    {
        if (editor == null)
        {
            return;
        }
        // Carets are keyed by the source bytes after the step. Only the newest 200 are kept.
        writingCarets.Add(new WritingCarets(editor.Source, undo, redo));
        if (writingCarets.Count > 200)
        {
            writingCarets.RemoveAt(0);
        }
    }

    /// <summary>The carets noted for a source, the latest first; null when none were noted.</summary>
    private (int, int)? CaretsOf(byte[] after, bool undo)
    {
        for (int index = writingCarets.Count - 1; index >= 0; index--)
        {
            WritingCarets entry = writingCarets[index];
            // The reference check is a shortcut; otherwise the bytes are compared. Searching from
            // the newest means a repeated source gives its latest carets.
            if (entry.After == after || entry.After.AsSpan().SequenceEqual(after))
            {
                return undo ? entry.Undo : entry.Redo;
            }
        }
        return null;
    }

    /// <summary>How many characters two texts have in common from their start.</summary>
    private static int CommonStart(string first, string second)
    {
        int length = Math.Min(first.Length, second.Length);
        int index = 0;
        // Compared character by character with ordinal equality. For example, "Hello" and "Help"
        // give 3.
        while (index < length && first[index] == second[index])
        {
            index++;
        }
        return index;
    }

    partial void OnShowChaptersChanged(bool value)
    {
        // Only one side pane shows at a time.
        if (value)
        {
            ShowMasters = false;
            ShowStyles = false;
        }
        OnPropertyChanged(nameof(ShowElementTree));
    }

    partial void OnSelectedChapterChanged(ChapterItem? value)
    {
        // While the chapter list is being rebuilt, the selection changes without navigating.
        if (!rebuildingChapters && value != null)
        {
            GoToChapter(value);
        }
    }

    partial void OnSelectedParagraphStyleChanged(int value)
    {
        // A negative index means no style is selected, so nothing is applied.
        if (!updatingParagraphStyle && value >= 0)
        {
            SetParagraphStyleAsync(value);
        }
    }

    partial void OnBookmarksEnabledChanged(bool value)
    {
        WriteBookmarks();
    }

    partial void OnBookmarkDepthIndexChanged(int value)
    {
        WriteBookmarks();
    }

    partial void OnOpenBookmarksPanelChanged(bool value)
    {
        WriteBookmarks();
    }

    partial void OnNumberHeadingsChanged(bool value)
    {
        // While settings are loaded into the toggles, they are not written back.
        if (!updatingDocumentSettings && editor != null)
        {
            KeepSelection(() => editor.SetHeadingNumbering(value));
        }
    }
}
