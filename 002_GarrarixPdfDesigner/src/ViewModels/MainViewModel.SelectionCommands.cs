using Garrarix.Pdf.Designer.Editing;
using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Templates;
using Garrarix.Pdf.Templates.Syntax;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Garrarix.Pdf.Designer.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>Whether the selection is a single element that holds only text, and so can be edited as text.</summary>
    public bool CanEditText(SourcePosition position, out string text)
    {
        // The out parameter is set before the first return, so callers get an empty string
        // whenever the method returns false.
        text = string.Empty;
        AxtElement? element = editor?.ElementAt(position);
        // All three must hold: the element exists, its catalog definition accepts text, and the
        // editor finds nothing but text inside it. Mixed content is refused even when the
        // definition accepts text.
        if (element is null || ElementCatalog.DefinitionOf(element) is not { AcceptsText: true } || !Editing.TemplateEditor.HoldsOnlyText(element))
            return false;
        text = element.InnerText;
        return true;
    }

    // Editing the text of the element that is already selected, whether or not the canvas can show it.

    [RelayCommand(CanExecute = nameof(CanEditSelectionText))]
    private void EditText() => StartTextEdit();

    [RelayCommand(CanExecute = nameof(CanEditSelectionText))]
    private void QuickInsert()
    {
        // The slash is written only when an inline edit actually opened; the null-conditional
        // assignment does nothing when there is no text edit.
        if (StartTextEdit())
            Canvas.TextEdit?.Text = "/";
    }

    private bool StartTextEdit()
    {
        OutlineNode? selected = SelectedOutlineNode;
        if (selected is null)
            return false;
        // A null rich text means the page editor cannot represent this element's text. The message
        // then tells apart an element that takes text but carries unknown markup from one that
        // takes no text at all.
        if (editor?.RichTextOf(selected.Position) is null)
        {
            AxtElement? element = editor?.ElementAt(selected.Position);
            string message = element is not null && ElementCatalog.DefinitionOf(element) is { AcceptsText: true }
                ? "The text of <" + element.Name + "> has markup the page editor does not know, such as a comment or a style class on a word. Edit it in the source view."
                : "This element has no text to edit. Change it in the properties.";
            StatusText = message;
            return false;
        }
        // Success is judged by BeginWriting returning an edit, not by the selection alone.
        return BeginWriting(selected.Position) is not null;
    }

    [RelayCommand(CanExecute = nameof(CanUndo))]
    private Task UndoAsync()
    {
        // While an inline edit is still open on an element, undo acts on the writing, and the task
        // is kept in LastWriting so later work can wait for it. Otherwise it goes through the
        // document's undo history.
        InlineTextEdit? text = Canvas.TextEdit;
        return text is { HasEnded: false, Element: { } element }
            ? LastWriting = UndoWhileWritingAsync(text, element)
            : UndoOrRedoAsync(undo: true);
    }

    [RelayCommand(CanExecute = nameof(CanRedo))]
    private Task RedoAsync()
    {
        InlineTextEdit? text = Canvas.TextEdit;
        return text is { HasEnded: false, Element: not null }
            ? LastWriting = RedoWhileWritingAsync(text)
            : UndoOrRedoAsync(undo: false);
    }

    /// <summary>
    /// An element whose parent is not an element has nothing to be removed from, so the root can
    /// never be deleted. SelectParent shares this check because it needs that same parent.
    /// </summary>
    public bool CanDeleteSelection => SelectedElement() is { Parent: AxtElement };
    /// <summary>
    /// Elements named in SingleParts are never duplicated.
    /// </summary>
    public bool CanDuplicateSelection => !HasMultipleSelection && SelectedElement() is { Parent: AxtElement } element
        && !SingleParts.Contains(element.LocalName);
    public bool CanMoveSelectionUp => !HasMultipleSelection && SelectedElement() is { Parent: AxtElement } element
        && SiblingElement(element, forward: false) is not null;
    public bool CanMoveSelectionDown => !HasMultipleSelection && SelectedElement() is { Parent: AxtElement } element
        && SiblingElement(element, forward: true) is not null;

    [RelayCommand(CanExecute = nameof(CanDeleteSelection))]
    private Task DeleteSelectionAsync()
    {
        // The positions are captured now, so the deferred delete acts on this selection even if
        // the selection changes before EditAsync runs it.
        IReadOnlyList<SourcePosition> selected = SelectedPositions;
        return selected.Count == 0
            ? Task.CompletedTask
            : EditAsync(() => editor?.DeleteAll(selected));
    }

    [RelayCommand(CanExecute = nameof(CanDuplicateSelection))]
    private Task DuplicateSelectionAsync()
    {
        if (SelectedOutlineNode is not { } selected)
            return Task.CompletedTask;
        return EditAsync(() => editor?.Duplicate(selected.Position));
    }

    [RelayCommand(CanExecute = nameof(CanMoveSelectionUp))]
    private Task MoveSelectionUpAsync()
    {
        if (SelectedOutlineNode is not { } selected)
            return Task.CompletedTask;
        return EditAsync(() => editor?.MoveStep(selected.Position, down: false));
    }

    [RelayCommand(CanExecute = nameof(CanMoveSelectionDown))]
    private Task MoveSelectionDownAsync()
    {
        if (SelectedOutlineNode is not { } selected)
            return Task.CompletedTask;
        return EditAsync(() => editor?.MoveStep(selected.Position, down: true));
    }

    /// <summary>
    /// Selects the element that holds the selected one, so that the parent can be inserted into,
    /// wrapped or restyled.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanDeleteSelection))]
    private void SelectParent()
    {
        OutlineNode? parent = SelectedOutlineNode?.Parent;
        if (parent is not null)
            SelectedOutlineNode = parent;
    }

    /// <summary>
    /// Removes the selected elements and puts the markup of the selection on the clipboard. The
    /// markup is read while the element is still in place.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanDeleteSelection))]
    private async Task CutSelectionAsync()
    {
        string? markup = SelectedMarkup();
        if (markup is null || SelectedOutlineNode is null)
            return;

        // Read the selection before anything else, because deleting changes it.
        IReadOnlyList<SourcePosition> selected = SelectedPositions;

        // The clipboard first. If it cannot be written there is no point in deleting, because the
        // element would otherwise be gone with nothing to paste it from.
        try
        {
            // The clipboard write is awaited before deleting. If it throws, the catch returns
            // early and the source is left as it was.
            await Clipboard!.SetTextAsync(markup).ConfigureAwait(true);
            NoteCopy(markup);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            StatusText = "Cannot copy to the clipboard: " + ex.Message;
            return;
        }

        // This deletes the positions read before the await, not the current selection, which the
        // clipboard round trip may have changed.
        await EditAsync(() => editor?.DeleteAll(selected)).ConfigureAwait(true);
    }

    /// <summary>
    /// Pastes element markup from the clipboard into the source.
    ///
    /// When the clipboard holds no markup, files on it are pasted instead, and with neither the
    /// status text says why. A paragraph being written takes the paste itself.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanEdit))]
    private async Task PasteAsync()
    {
        // A paragraph being edited takes the whole clipboard, markup or picture.
        if (Canvas.TextEdit is { HasEnded: false, Element: { } writtenElement } textEdit)
        {
            await PasteIntoAsync(textEdit, writtenElement).ConfigureAwait(true);
            return;
        }

        string? text = null;
        string? failure = null;
        try
        {
            // A read failure is only remembered here. Files on the clipboard may still be pasted,
            // and the message is shown only when there are none.
            text = await Clipboard!.GetTextAsync().ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            failure = ex.Message;
        }

        // Text that does not start with markup is tried as files.
        if (string.IsNullOrWhiteSpace(text) || !text.TrimStart().StartsWith('<'))
        {
            IReadOnlyList<OpenedFile> pictures = [];
            try
            {
                pictures = await Clipboard!.GetFilesAsync().ConfigureAwait(true);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // The text read's failure is kept in preference to the file read's, because it
                // happened first.
                failure ??= ex.Message;
            }

            // Files win even when a read failed, because something was found to paste.
            if (pictures.Count > 0)
            {
                await PasteFilesAsync(pictures).ConfigureAwait(true);
                return;
            }

            if (failure is not null)
            {
                StatusText = "Cannot read the clipboard: " + failure;
                return;
            }
            StatusText = string.IsNullOrWhiteSpace(text)
                ? "The clipboard holds nothing to paste: no AXT element, picture or file."
                : "The clipboard holds no AXT element or picture to paste. Double-click a paragraph to paste text into it.";
            return;
        }

        // Where it goes. Beside the selection when there is one and it can take it, and otherwise
        // at the end of the document, which insertion does by taking nothing at all.
        SourcePosition? anchor;
        DropPlacement placement;
        if (SelectedOutlineNode is { } selected
            && editor?.ElementAt(selected.Position) is { } selectedElement)
        {
            anchor = selected.Position;
            placement = ElementCatalog.AcceptsBlocks(selectedElement.LocalName)
                ? DropPlacement.Inside
                : DropPlacement.After;
        }
        else
        {
            anchor = null;
            placement = DropPlacement.Inside;
        }

        // Markup recognised by PasteFromOtherTabAsync is handled there, and the generic insert
        // below is skipped.
        if (await PasteFromOtherTabAsync(text, anchor, placement).ConfigureAwait(true))
            return;

        // Named from what is pasted, not from the command, because it appears in the undo lists.
        IReadOnlyList<string> roots = Editing.TemplateEditor.RootNames([text.Trim()]);
        string title = roots.Count > 0 ? "Paste <" + roots[0] + ">" : "Paste";
        // The pasted markup is wrapped as a toolbox item, so a paste goes through the same
        // insertion path as a block from the toolbox.
        await InsertAtSelectionOrEndAsync(new ToolboxItem("Pasted element", string.Empty, [text.Trim()]), title).ConfigureAwait(true);
    }

    /// <summary>Whether a block from the toolbox can be added inside the selected element.</summary>
    public bool CanInsertInsideSelection
    {
        get
        {
            if (SelectedOutlineNode is null)
                return false;
            return editor?.CanInsert(SelectedOutlineNode.Position!, DropPlacement.Inside) ?? false;
        }
    }

    /// <summary>Whether a block can be placed before or after the selected element, as its sibling.</summary>
    public bool CanInsertBesideSelection
    {
        get
        {
            if (SelectedOutlineNode is null)
                return false;
            return editor?.CanInsert(SelectedOutlineNode.Position, DropPlacement.After) ?? false;
        }
    }

    public bool CanWrapSelection => !HasMultipleSelection && SelectedOutlineNode is not null && editor?.CanWrap(SelectedOutlineNode.Position!) == true;
    public bool CanUnwrapSelection => !HasMultipleSelection && SelectedOutlineNode is not null && editor?.CanUnwrap(SelectedOutlineNode.Position!) == true;

    /// <summary>Whether the selection is one element, and that element takes text.</summary>
    public bool CanEditSelectionText => !HasMultipleSelection
        && SelectedOutlineNode is not null
        && editor?.ElementAt(SelectedOutlineNode.Position!) is { } element
        && ElementCatalog.DefinitionOf(element) is { AcceptsText: true };

    /// <summary>What to say when a command is off because more than one element is selected.</summary>
    private string OneElementReason(string otherwise) => HasMultipleSelection ? "It acts on one element. Select one element only." : otherwise;

    [RelayCommand(CanExecute = nameof(CanInsertInside))]
    private Task InsertInsideAsync(ToolboxItem? item) => InsertAtSelectionAsync(item, DropPlacement.Inside);

    [RelayCommand(CanExecute = nameof(CanInsertBeside))]
    private Task InsertBeforeAsync(ToolboxItem? item) => InsertAtSelectionAsync(item, DropPlacement.Before);

    [RelayCommand(CanExecute = nameof(CanInsertBeside))]
    private Task InsertAfterAsync(ToolboxItem? item) => InsertAtSelectionAsync(item, DropPlacement.After);

    [RelayCommand(CanExecute = nameof(CanWrap))]
    private Task WrapSelectionAsync(WrapContainer? container)
    {
        if (SelectedOutlineNode is not { } selected || container is null)
            return Task.CompletedTask;
        return EditAsync(() => editor?.Wrap(selected.Position, container));
    }

    [RelayCommand(CanExecute = nameof(CanUnwrapSelection))]
    private Task UnwrapSelectionAsync()
    {
        if (SelectedOutlineNode is not { } selected)
            return Task.CompletedTask;
        return EditAsync(() => editor?.Unwrap(selected.Position));
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private void ShowSelectionProperties()
    {
        ShowProperties = true;
        PropertiesRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Opens the source view and moves to the selected element there.</summary>
    [RelayCommand(CanExecute = nameof(HasSelection))]
    private void ShowSelectionInSource()
    {
        if (SelectedOutlineNode is not { } selected)
            return;
        ShowDataEditor = false;
        ShowSource = true;
        SourceNavigationRequested?.Invoke(this, new SourceNavigationEventArgs(selected.Position, selected.Name.Length));
    }

    public event EventHandler? PropertiesRequested;

    private bool CanInsertInside(ToolboxItem? item)
    {
        if (item is null)
            return false;
        if (!CanInsertInsideSelection)
        {
            // When the selection takes no blocks, what the item is made of may still go in inline,
            // if the source would accept it there.
            if (!CanInsertInlineInsideSelection)
                return false;
            // Null names come from block targets that are judged without names, so an inline check
            // cannot be made and the insert is refused, as it is for an item with no roots.
            IReadOnlyList<string>? still = NamesOf(item);
            return still is not null && still.Count > 0
                && editor!.PlacementProblem(SelectedOutlineNode!.Position!, DropPlacement.Inside, still) is null;
        }
        return true;
    }

    private bool CanInsertBeside(ToolboxItem? item) => item is not null && CanInsertBesideSelection;
    private bool CanWrap(WrapContainer? container) => container is not null && CanWrapSelection;

    private Task InsertAtSelectionAsync(ToolboxItem? item, DropPlacement placement)
    {
        if (item is null || SelectedOutlineNode is not { } selected)
            return Task.CompletedTask;
        return DropItemAsync(item, selected.Position!, placement);
    }

    /// <summary>
    /// Saves the selected element as a user building block in the toolbox. The source is left
    /// untouched.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasSelection))]
    private void SaveSelectionAsBlock()
    {
        if (SelectedMarkup() is not { } markup || SelectedOutlineNode is not { } selected)
            return;
        BuildingBlock block = Toolbox.AddUserBlock(selected, markup);
        StatusText = "Saved the building block " + block.Title + ". It is in the toolbox under My blocks.";
    }

    /// <summary>Removes a saved user block, with a way to undo it in the notification.</summary>
    [RelayCommand]
    private void DeleteUserBlock(ToolboxItem? item)
    {
        if (item?.Block is not { IsUserBlock: true } block)
            return;
        // The index is kept so that undo puts the block back in its old place in the toolbox
        // rather than at the end.
        int index = Toolbox.RemoveUserBlock(block);
        StatusText = "Deleted the building block " + block.Title;
        Notify(ToastKind.Info, "Deleted the building block " + block.Title + ".", "Undo",
            new CommunityToolkit.Mvvm.Input.RelayCommand(() =>
            {
                Toolbox.RestoreUserBlock(block, index);
                StatusText = "Restored the building block " + block.Title;
            }));
    }

    /// <summary>Toggles a pane's visibility.</summary>
    [RelayCommand]
    private void ToggleToolbox() => ShowToolbox = ToggledOutOfFocus(ShowToolbox);

    [RelayCommand]
    private void ToggleProperties() => ShowProperties = ToggledOutOfFocus(ShowProperties);

    /// <summary>Moves the selection in the outline to the element at a source position, expanding its ancestors.</summary>
    public void Select(SourcePosition position)
    {
        OutlineNode? node = OutlineNode.Find(Outline, position);
        if (node is null)
            return;
        // Ancestors are expanded before selecting so the selected row is visible in the outline.
        node.ExpandParents();
        SelectedOutlineNode = node;
    }

    /// <summary>Finds the element drawn under a point and where on the page its box is.</summary>
    public (SourcePosition Element, PageBox Page)? ElementAtPoint(int pageNumber, double x, double y)
    {
        // Positions that cannot be selected while a master page is edited are treated as no hit.
        if (sourceMap?.HitTest(pageNumber, x, y) is not { } position || !SelectableInMasterMode(position))
            return null;

        // Locate returns boxes on every page the element is drawn on, so only those on the
        // pointer's page are kept.
        List<PageBox> boxes = sourceMap.Locate(position).Where(b => b.PageNumber == pageNumber).ToList();

        // Prefer the drawn box that contains the point, since an element repeated by a for-each has
        // a box for every copy; otherwise take the first box on the page.
        PageBox page = boxes.FirstOrDefault(b => x >= b.X && x <= b.X + b.Width && y >= b.Y && y <= b.Y + b.Height);
        // When no box holds the point, the first box on the page is used. With no box at all, a
        // zero-size box at the point stands in, which makes the ratio below fall back to the
        // middle.
        return (position, page == default ? (boxes.Count > 0 ? boxes[0] : new PageBox(pageNumber, x, y, 0, 0)) : page);
    }

    /// <summary>
    /// Works out what a drop would do from where it lands on the page. Unlike the hit test used for
    /// selecting, this is not limited to painted content, so white space between elements, margins
    /// and empty page space are all valid places to drop onto.
    /// </summary>
    public DropTarget? DropTargetAt(int pageNumber, double x, double y, SourcePosition? moving = null)
        => DropTargetAt(pageNumber, x, y, moving, null);

    /// <summary>
    /// Works out what a drop would do from a point and the names the dropped markup would be made
    /// of.
    /// </summary>
    public DropTarget? DropTargetAt(int pageNumber, double x, double y, SourcePosition? moving, IReadOnlyList<string>? names)
    {
        if (editor is null)
            return null;

        // Without names, a drag is judged by the name of the element it moves.
        names ??= moving is { } from && editor.ElementAt(from) is { } movedElement
            ? [movedElement.Name]
            : null;

        (SourcePosition Element, PageBox Page)? hit = ElementAtPoint(pageNumber, x, y);

        // Nothing under the pointer. While a master page is edited the drop is refused with a hint;
        // otherwise it goes into the page's container, if there is one.
        if (hit is not { } point || editor.ElementAt(point.Element) is not { } element)
        {
            if (EditingMaster is { } master && editor.MasterNamed(master.Name) is { } emptyLayer)
                return new DropTarget(TemplateEditor.PositionOf(emptyLayer), DropPlacement.Inside, default)
                {
                    Refusal = "Drop onto the header, the footer or a layer of the master page, or press Escape to edit the pages."
                };
            // The gap between elements is tried first and the empty part of the page second. A
            // page with no container yields a refused target at the default position.
            return ContainerOfPage(pageNumber) is { } empty
                ? GapTarget(empty, pageNumber, y, names) ?? EmptyPageTarget(empty, pageNumber, names)
                : new DropTarget(default, DropPlacement.Inside, default)
                {
                    Refusal = NoContainerText
                };
        }

        // A dragged element cannot land inside itself.
        if (moving is { } movingFrom && editor.ElementAt(movingFrom) is { } drag)
        {
            // The walk starts at the element under the pointer itself, so dropping an element onto
            // itself also gives null, which means no target at all.
            for (AxtNode? node = element; node is not null; node = node.Parent)
            {
                if (node == drag)
                    return null;
            }
        }

        PageBox page = point.Page;
        // The ratio is how far down the box the point lies: Y 100, height 40 and a pointer at 130
        // give 0.75. A box of zero or negative height gives 0.5.
        double ratio = page.Height <= 0 ? 0.5 : (y - page.Y) / page.Height;

        // For a new item, a drop fixed to the point comes first.
        if (moving is null && FixedDropTarget(element, pageNumber, x, y, names) is { } fixedPosition)
            return fixedPosition;

        bool aContainer = element == editor.DefaultContainer()
            || element.LocalName is "flow" or "page" or "header" or "footer" or "story";

        if (aContainer)
        {
            // When no gap is found inside a container, the drop falls through to the ratio-based
            // resolution below.
            if (GapTarget(element, pageNumber, y, names) is { } gapTarget)
                return gapTarget.IsAllowed && RepeatNote(gapTarget) is { } repeatNote
                    ? gapTarget with { Note = repeatNote }
                    : gapTarget;
        }

        // Otherwise the drop is resolved from where on the element it lands.
        DropTarget? resolved = Resolve(point.Element, element, ratio, names, page);
        // The repeat note is added only to allowed targets, so a refusal keeps its own wording.
        return resolved is { IsAllowed: true } && RepeatNote(resolved) is { } resolvedNote
            ? resolved with { Note = resolvedNote }
            : resolved;
    }

    /// <summary>A block inside a repeat is easy to miss: it shows up once per item of the list.</summary>
    private string? RepeatNote(DropTarget target)
    {
        AxtNode? node = editor?.ElementAt(target.Element);
        // For Before and After the drop lands in the target's parent, so the search for an
        // enclosing repeat starts there. For Inside it starts at the target itself.
        if (node is not null && target.Placement != DropPlacement.Inside)
            node = node.Parent;
        while (node is AxtElement element)
        {
            if (element.LocalName == "for")
            {
                string each = element.GetAttribute("each") ?? string.Empty;
                // Only the nearest enclosing "for" is reported. From each="line in order.Lines"
                // the list is "order.Lines", and without " in " the whole trimmed value is used.
                string list = each.Contains(" in ", StringComparison.Ordinal)
                    ? each[(each.IndexOf(" in ", StringComparison.Ordinal) + 4)..].Trim()
                    : each.Trim();
                return "Inside a repeat: it shows once for each item of " + (list.Length > 0 ? list : "the list") + ".";
            }
            node = element.Parent;
        }
        return null;
    }

    /// <summary>
    /// What dropping the dragged markup onto an outline row would do, judged by where on the row it
    /// lands.
    /// </summary>
    public DropTarget? OutlineDropTarget(OutlineNode node, double ratio, IReadOnlyList<string> names)
    {
        ArgumentNullException.ThrowIfNull(node);
        if (editor?.ElementAt(node.Position) is not { } element)
            return null;
        return Resolve(node.Position, element, ratio, names, default);
    }

    /// <summary>What the markup a drag carries is made of.</summary>
    public static IReadOnlyList<string>? NamesOf(ToolboxItem item)
    {
        ArgumentNullException.ThrowIfNull(item);

        // Blocks with these targets are judged without names; otherwise the names are the roots of
        // the markup.
        return item.Block is { Target: BlockTarget.FlowLine or BlockTarget.AnyLine or BlockTarget.Document } ? null : TemplateEditor.RootNames(item.Markup);
    }
}
