using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json;
using System.Threading;
using Garrarix.Pdf.Designer.Editing;
using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Templates.Syntax;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Garrarix.Pdf.Designer.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>The element the outline selects, in the editor's tree — or <c>null</c>.</summary>
    private AxtElement? SelectedElement()
    {
        if (SelectedOutlineNode is not { } node)
        {
            return null;
        }

        return editor?.ElementAt(node.Position);
    }

    /// <summary>The nearest sibling element in <paramref name="forward"/> direction.</summary>
    private static AxtElement? SiblingElement(AxtElement element, bool forward)
    {
        var sibling = forward ? element.NextSibling : element.PreviousSibling;

        while (sibling is not null)
        {
            // Non-element siblings, such as text or comments, are passed over.
            if (sibling is AxtElement axtElement)
            {
                return axtElement;
            }

            sibling = forward ? sibling.NextSibling : sibling.PreviousSibling;
        }

        return null;
    }

    /// <summary>The markup of the selected element, for the inspector's Markup tab.</summary>
    private string? SelectedMarkup()
    {
        if (HasMultipleSelection && editor is not null)
        {
            // An empty combined markup is treated as none.
            return editor.MarkupOfAll(SelectedPositions) is { Length: > 0 } all ? all : null;
        }

        if (SelectedOutlineNode is not { } node || editor?.ElementAt(node.Position) is not { } element)
        {
            return null;
        }

        return TemplateEditor.MarkupOf(element);
    }

    /// <summary>Whether the last edit can be undone — a held keystroke counts as one already made.</summary>
    private bool CanUndo() => editor?.CanUndo == true || HasUnsavedWriting;

    /// <summary>Whether an undone edit can be redone — a new keystroke first replaces it.</summary>
    private bool CanRedo() => editor?.CanRedo == true && !HasUnsavedWriting;

    /// <summary>Tells Undo and Redo that their availability has changed.</summary>
    private void NotifyUndoState()
    {
        OnPropertyChanged(nameof(UndoTip));
        OnPropertyChanged(nameof(RedoTip));
        UndoCommand.NotifyCanExecuteChanged();
        RedoCommand.NotifyCanExecuteChanged();
    }

    private string CannotEditText()
    {
        return "The template cannot be edited: " + (editProblem ?? "no template is open")
            + ". Fix the source first.";
    }

    /// <summary>The work of the last edit, so that a hidden action can say so before continuing.</summary>
    internal Task LastEdit { get; private set; } = Task.CompletedTask;

    /// <summary>Applies an edit to the tree and shows the result — layout, selection and sample data.</summary>
    private Task EditAsync(Func<EditResult> edit) => LastEdit = RunEditAsync(edit);

    private async Task RunEditAsync(Func<EditResult> edit)
    {
        // A keystroke held in the inspector is one edit, and what the edit is applied to.
        var typed = pendingEdit is not null;

        CancelPendingEdit();
        // The tree is rebuilt only when the staged source differs from it, so the edit always
        // works on what the source holds now, not on a stale tree.
        SyncEditor();

        if (editor is null || document is null)
        {
            // Without an editor, a held keystroke is still laid out from its source before the
            // problem is reported.
            await LayOutIfTypedAsync(typed).ConfigureAwait(true);
            StatusText = CannotEditText();
            return;
        }

        string? refusal = null;
        EditResult? result;
        try
        {
            // Only these three exception types become a refusal. Any other propagates out of the
            // task held in LastEdit.
            result = edit();
        }
        catch (Exception e) when (e is InvalidOperationException or FormatException or ArgumentException)
        {
            // A null result with no exception leaves StatusText as it was.
            result = null;
            refusal = "Cannot do that: " + e.Message;
        }

        // A refusal must equally leave the picture and the properties holding the source as it
        // stands — otherwise a number typed beyond the model sits unapplied in the fields.
        if (result is null)
        {
            await LayOutIfTypedAsync(typed).ConfigureAwait(true);
            if (refusal is not null)
            {
                StatusText = refusal;
            }

            return;
        }

        await ShowEditAsync(result.Label, result.Selection).ConfigureAwait(true);
    }

    /// <summary>Applies a typed keystroke to the model — or only restages its source, on a refusal.</summary>
    private Task LayOutIfTypedAsync(bool typed) =>
        typed
            ? LayOutSourceEditAsync()
            // The panel's values must keep telling the truth of the staged source, not of an
            // edit the model refused.
            : Task.CompletedTask;

    /// <summary>Steps through the edits made, back or forward.</summary>
    private async Task UndoOrRedoAsync(bool undo)
    {
        // The held keystroke is applied, not cancelled, so it becomes a step of its own that this
        // undo then steps back over. This matches CanUndo counting HasUnsavedWriting.
        await ApplyPendingEditAsync().ConfigureAwait(true);
        SyncEditor();

        await (undo ? ApplyUndoAsync(editor?.Undo(), "Undid ") : ApplyUndoAsync(editor?.Redo(), "Redid "))
            .ConfigureAwait(true);
    }

    /// <summary>Applies a step to the model and says what was undone or redone.</summary>
    private async Task ApplyUndoAsync(UndoStep? step, string verb)
    {
        if (step is null)
        {
            return;
        }

        // The step's label is lowered to follow the verb, so "Insert field" is shown as "Undid
        // insert field".
        await ShowEditAsync(verb + step.Label.ToLower(CultureInfo.CurrentCulture), step.Selection, isUndo: true).ConfigureAwait(true);
        await FollowEmbeddedDataAsync().ConfigureAwait(true);
    }

    /// <summary>Shows the result of an edit: restages the source, re-lays and re-selects.</summary>
    private async Task ShowEditAsync(string label, SourcePosition? selection, bool isUndo = false)
    {
        if (editor is null || document is null)
        {
            return;
        }

        // The source is restaged first.
        document = document with { Source = editor.Source };
        // A null savedSource counts as modified. Comparing the bytes means undoing back to the
        // saved source clears the flag again.
        IsModified = savedSource is null || !editor.Source.AsSpan().SequenceEqual(savedSource);
        ShowSourceText(selection);
        KeepOrDropDraft();
        OnEditStateChanged();

        // The label must hold at least one character, since the range slice throws on an empty
        // one. For example, "insert field" becomes "Insert field". Undo labels already begin with
        // "Undid " or "Redid " and are left as they are.
        var message = isUndo ? label : label[..1].ToUpper(CultureInfo.CurrentCulture) + label[1..];

        var suffix = await RenderAsync(CancellationToken.None, true).ConfigureAwait(true);
        StatusText = message + suffix;

        if (!isUndo)
        {
            // Undo and redo skip the automatic sync. ApplyUndoAsync follows the embedded data
            // instead, once this returns.
            await MirrorSampleDataAsync().ConfigureAwait(true);
        }
    }

    /// <summary>Opens the document's tree for editing.</summary>
    private void LoadEditor()
    {
        // The pending edit is applied against the tree it was made on — in the finish, or not at all.
        if (document?.Name != editorDocumentName)
        {
            // A text edit still open on another document's tree is dropped, not applied.
            Canvas.CancelTextEdit();
        }

        // The same document's tree is carried over, with the annotations that named its
        // elements — a layout change must not make every comment vanish.
        var previous = document?.Name == editorDocumentName ? editor : null;
        // This must come after previous is taken, since that comparison reads the old name.
        editorDocumentName = document?.Name;

        ForgetSchema();
        DismissKeepStandard();
        // The editor is cleared before the new one is built, so a FormatException leaves editor
        // null with editProblem set, and never the old tree.
        editor = null;
        editProblem = null;

        if (document is { } d)
        {
            try
            {
                editor = new TemplateEditor(d.Source);
                if (previous is not null)
                {
                    // Tags are carried over only within the same document, as previous is null
                    // otherwise.
                    editor.TakeTagsFrom(previous);
                }
            }
            catch (FormatException e)
            {
                editProblem = e.Message;
            }
        }

        // The loaded source counts as saved, so a freshly opened template is unmodified.
        savedSource = document?.Source;
        IsModified = false;
        OnEditStateChanged();
    }

    /// <summary>Picks up a source change the model has not seen — a paste, a data follow.</summary>
    private void SyncEditor()
    {
        if (document is not { } doc)
        {
            return;
        }

        if (editor is not null && editor.Source.AsSpan().SequenceEqual(doc.Source))
        {
            return;
        }

        editor = null;
        editProblem = null;

        try
        {
            // Undo and redo are read from the editor, so a rebuild here replaces the steps they go
            // through. Unlike LoadEditor, no tags are carried over.
            editor = new TemplateEditor(doc.Source);
        }
        catch (FormatException e)
        {
            editProblem = e.Message;
        }

        OnEditStateChanged();
    }

    /// <summary>Keeps a changed template as a draft, or drops the drafts of an unchanged one.</summary>
    private void KeepOrDropDraft()
    {
        if (document is not { } doc)
        {
            return;
        }

        if (!IsModified)
        {
            // Once the source matches the saved one again, every draft is dropped.
            drafts.Clear();
            PendingDraft = null;
            return;
        }

        KeepDraft(doc);
    }

    /// <summary>Forgets the tree — the source has been staged away under it.</summary>
    private void CloseEditor()
    {
        DismissKeepStandard();
        editor = null;
        editProblem = null;
        savedSource = null;
        IsModified = false;
        Canvas.CancelTextEdit();
        ContentsDialog.Close();
        OnEditStateChanged();
    }

    /// <summary>Records the staged source as the one that went to Save.</summary>
    private void MarkSaved(byte[] source)
    {
        savedSource = source;
        // This compares against the source staged now, not the bytes written. An edit made while
        // saving keeps the template marked modified.
        IsModified = document is not null && !source.AsSpan().SequenceEqual(document.Source);

        // An unchanged source needs no draft.
        if (!IsModified)
        {
            drafts.Clear();
            PendingDraft = null;
        }

        OnPropertyChanged(nameof(DocumentTitle));
    }

    /// <summary>Tells everything that reads the editor that it has changed.</summary>
    private void OnEditStateChanged()
    {
        OnPropertyChanged(nameof(CanEdit));
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(UndoTip));
        OnPropertyChanged(nameof(RedoTip));
        OnPropertyChanged(nameof(EditProblem));
        UndoCommand.NotifyCanExecuteChanged();
        RedoCommand.NotifyCanExecuteChanged();
        PasteCommand.NotifyCanExecuteChanged();
        InsertPictureCommand.NotifyCanExecuteChanged();
        InsertFieldAtCursorCommand.NotifyCanExecuteChanged();
        InsertPageFieldCommand.NotifyCanExecuteChanged();
        NotifyMasterCommands();
        NotifySelectionCommands();
        RefreshHeadingState();
        RefreshDocumentSettings();
        // Chapters are refreshed here only when no editor could be opened.
        if (editor is null)
        {
            RefreshChapters();
        }
    }

    /// <summary>Tells everything that depends on the selection that it has changed.</summary>
    private void NotifySelectionCommands()
    {
        OnPropertyChanged(nameof(HasSelection));
        NotifyImageCommands();
        DeleteSelectionCommand.NotifyCanExecuteChanged();
        DuplicateSelectionCommand.NotifyCanExecuteChanged();
        MoveSelectionUpCommand.NotifyCanExecuteChanged();
        MoveSelectionDownCommand.NotifyCanExecuteChanged();
        SelectParentCommand.NotifyCanExecuteChanged();
        CopyElementCommand.NotifyCanExecuteChanged();
        CutSelectionCommand.NotifyCanExecuteChanged();
        SaveSelectionAsBlockCommand.NotifyCanExecuteChanged();
        EditTextCommand.NotifyCanExecuteChanged();
        QuickInsertCommand.NotifyCanExecuteChanged();
        InsertInsideCommand.NotifyCanExecuteChanged();
        InsertBeforeCommand.NotifyCanExecuteChanged();
        InsertAfterCommand.NotifyCanExecuteChanged();
        WrapSelectionCommand.NotifyCanExecuteChanged();
        UnwrapSelectionCommand.NotifyCanExecuteChanged();
        ShowSelectionPropertiesCommand.NotifyCanExecuteChanged();
        ShowSelectionInSourceCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanInsertInsideSelection));
        OnPropertyChanged(nameof(CanInsertBesideSelection));
        OnPropertyChanged(nameof(CanWrapSelection));
        OnPropertyChanged(nameof(CanUnwrapSelection));
        OnPropertyChanged(nameof(CanEditSelectionText));
        OnPropertyChanged(nameof(CanDeleteSelection));
        OnPropertyChanged(nameof(CanDuplicateSelection));
        OnPropertyChanged(nameof(CanMoveSelectionUp));
        OnPropertyChanged(nameof(CanMoveSelectionDown));
        NotifyArrangeCommands();
    }

    /// <summary>Shows the selection's attributes in the inspector — text among them.</summary>
    private void UpdateProperties(OutlineNode? node)
    {
        NotifySelectionCommands();
        RefreshHeadingState();

        var element = node is not null ? editor?.ElementAt(node.Position) : null;

        // A group common to every selected element is edited once, applied to all of them.
        var others = element is not null && editor is not null
            ? otherSelected.Select(editor.ElementAt).OfType<AxtElement>().ToList()
            : [];

        Properties.Show(
            element,
            element is not null && CanEditText(node!.Position, out var source) ? source : null,
            others);
        RefreshParagraph();
        RefreshColumns();
        // Empty when nothing is selected — the element group then covers every tag present.
        Properties.HideAttributes([..(element is not null && others.Count == 0 ? LayoutAttributes(node!.Position) : []), ..ParagraphAttributes()]);
        Properties.ShowProblems(
            others.Count == 0 ? element : null,
            Problems);
        // The section panel is shown only when no element is in the inspector.
        SectionProperties.SetShown(!Properties.HasElement);
        RefreshStatusInfo();
    }

    /// <summary>Which outline nodes are open — to be opened again at the next relay.</summary>
    private HashSet<SourcePosition> ExpandedPositions()
    {
        var expanded = new HashSet<SourcePosition>();

        // Positions are the keys, so a node whose position moves in the relay is not reopened.
        // Traversal order does not matter to the set.
        var pending = new Stack<OutlineNode>(Outline);

        while (pending.Count > 0)
        {
            var node = pending.Pop();
            if (node.IsExpanded)
            {
                expanded.Add(node.Position);
            }

            foreach (var child in node.Children)
            {
                pending.Push(child);
            }
        }

        return expanded;
    }

    /// <summary>Opens the nodes a relay built closed, where they were open before.</summary>
    private void RestoreExpanded(HashSet<SourcePosition> expanded)
    {
        // Nothing was open, so the walk is skipped.
        if (expanded.Count == 0)
        {
            return;
        }

        var pending = new Stack<OutlineNode>(Outline);

        while (pending.Count > 0)
        {
            var node = pending.Pop();

            if (expanded.Contains(node.Position))
            {
                node.IsExpanded = true;
            }

            foreach (var child in node.Children)
            {
                pending.Push(child);
            }
        }
    }

    /// <summary>The toolbox items that can be dropped at the given placement — all of them, without one.</summary>
    public IReadOnlyList<ToolboxItem> InsertableElements(DropPlacement? placement)
    {
        if (editor is null)
        {
            return [];
        }

        // With no selection, element is null and items are checked with no position, placed inside
        // by default.
        var element = SelectedOutlineNode!=null?editor.ElementAt(SelectedOutlineNode.Position):null;

        // An explicit placement needs an element to place against, so nothing is offered without a
        // selection.
        if (placement is not null && element is null)
        {
            return [];
        }

        var allowed = new List<ToolboxItem>();

        // Only the catalogue's elements are offered, by their group; items that name no elements never are.
        foreach (var item in from item in Toolbox.AllItems where item.Group is not null && NamesOf(item) is { Count: > 0 } select item)
        {
            var names = NamesOf(item);

            var where = placement ?? (element is null ? DropPlacement.Inside : DefaultPlacement(element, names!));

            if (editor.PlacementProblem(element is null ? null : SelectedOutlineNode!.Position, where, names!) is null)
            {
                allowed.Add(item);
            }
        }

        return allowed;
    }

    public bool CanInsertInlineInsideSelection
    {
        get
        {
            if (HasMultipleSelection || SelectedOutlineNode is not { } node ||  editor?.ElementAt(node.Position) is not { } element)
            {
                return false;
            }

            // Only unprefixed elements take inline text here.
            return string.IsNullOrEmpty(element.Prefix) && ElementCatalog.TakesInlineText(element.LocalName);
        }
    }

    /// <summary>Where it goes by default: into anything that takes children, else right after a block.</summary>
    private static DropPlacement DefaultPlacement(AxtElement element, IReadOnlyList<string> names)
    {
        // A paragraph holds words, not blocks — a picture dropped on one goes after it instead.
        if (ElementCatalog.AcceptsBlocks(element.LocalName)
            || (names.Count > 0 && names.All(ElementCatalog.IsInlineOnly) && ElementCatalog.TakesInlineText(element.LocalName)))
        {
            return DropPlacement.Inside;
        }

        return DropPlacement.After;
    }

    /// <summary>Inserts a tag inside the text being typed — or says why it cannot.</summary>
    private bool InsertInlineAtCaret(ToolboxItem item)
    {
        // Only an item with a single markup naming one inline-only element fits a text run.
        // Returning false lets the caller insert it as an element instead.
        if (Canvas.TextEdit is not { HasEnded: false } edit || item.Markup.Count != 1
            || NamesOf(item) is not { Count: 1 } names || !ElementCatalog.IsInlineOnly(names[0]))
        {
            return false;
        }

        // The run shows the name between «» while carrying the real markup with it.
        edit.Insert(new RichText([new RichRun("«" + names[0] + "»", RunFormat.Plain) { Markup = item.Markup[0] }]));
        edit.RequestFocus();
        StatusText = "Inserted a " + item.Title.ToLowerInvariant()
            + " at the text cursor. Its text is in the source and the properties.";
        return true;
    }

    /// <summary>The toolbox entry that inserts the named data field or the named list.</summary>
    public ToolboxItem FieldBlockItem(FieldTreeNode field)
    {
        ArgumentNullException.ThrowIfNull(field);

        if (field.Kind == DataFieldKind.List)
        {
            var columns = ListItemFields(field.Path);

            return new ToolboxItem("Table of " + field.Path, "A table with a row for each entry of " + field.Path + ".",
                [FieldBlocks.ListTable(field.Path, columns)])
            { Icon = "IconTable" };
        }

        if (field.Kind == DataFieldKind.Group)
        {
            // Only insertable value children become lines. Nested groups and lists are left out.
            var values = field.Children
                .Where(c => c.Kind == DataFieldKind.Value && c.CanInsert)
                .Select(c => c.Path)
                .ToList();

            return new ToolboxItem("Fields of " + field.Path, "The values of " + field.Path + ", one per line.",
                [FieldBlocks.ObjectText(field.Path, values)])
            { Icon = "IconField" };
        }

        return FieldItem(field.Path);
    }

    /// <summary>The values an entry of a list holds — the template's own, then any more the sample has.</summary>
    public IReadOnlyList<string> ListItemFields(string list)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(list);

        var columns = new List<string>();

        // Walks the dotted path through the schema, where any missing step yields null. For
        // example, "order.lines" reads root.Fields["order"].Fields["lines"] and then takes its
        // Item.
        if (TemplateSchema().Root is { } root
            && list.Split('.').Aggregate((DataSchemaNode?)root, (node, name) => node?.Fields.GetValueOrDefault(name)) is
                { Item: { } item })
        {
            columns.AddRange(item.Fields.Where(f => f.Value.Kind == DataFieldKind.Value).Select(f => f.Key));
        }

        var sample = SampleAt(list);

        // Only the first entry of the sample list is consulted, so columns that appear only in
        // later entries are not offered.
        if (sample is { ValueKind: JsonValueKind.Array } array && array.GetArrayLength() > 0
            && array[0] is { ValueKind: JsonValueKind.Object } first)
        {
            foreach (var property in first.EnumerateObject())
            {
                // Nested objects and arrays are skipped, as are names already listed (compared
                // ordinally) and names not starting with a letter or '_'. For example, "_id" is
                // kept, while "2nd" and "" are skipped.
                if (property.Value.ValueKind is JsonValueKind.Object or JsonValueKind.Array
                    || columns.Contains(property.Name, StringComparer.Ordinal) || property.Name.Length == 0
                    || !(char.IsLetter(property.Name[0]) || property.Name[0] == '_'))
                {
                    continue;
                }

                columns.Add(property.Name);
            }
        }

        return columns;
    }

    /// <summary>The sample data at a dotted path, if the template has it.</summary>
    private JsonElement? SampleAt(string path)
    {
        // An out-of-range record index, such as -1 when nothing is selected, means there is no
        // sample.
        if (data is not { } file || document is null || SelectedRecordIndex < 0 || SelectedRecordIndex >= file.Set.Records.Count)
        {
            return null;
        }

        var value = default(JsonElement);
        try
        {
            // A record that cannot be bound gives no sample at all instead of throwing.
            value = DataSet.Bind(file.Set.Records[SelectedRecordIndex], SourceText, document.Companions);
        }
        catch (Exception e) when (e is JsonException or FormatException or InvalidOperationException)
        {
            return null;
        }

        foreach (var member in path.Split('.'))
        {
            // Each member must be a property of an object. A path that runs through an array or a
            // plain value, such as "lines.price" where lines is an array, yields null.
            if (value.ValueKind != JsonValueKind.Object || !value.TryGetProperty(member, out value))
            {
                return null;
            }
        }

        return value;
    }

    /// <summary>Inserts a data field (leaf), or the insertion of a block of the fields of a group field.</summary>
    [RelayCommand(CanExecute = nameof(CanEdit))]
    private Task InsertFieldNodeAsync(FieldTreeNode? field)
    {
        // A field that cannot be inserted does nothing at all, not even show a status.
        if (field is null || !field.CanInsert)
        {
            return Task.CompletedTask;
        }

        if (field.Kind == DataFieldKind.Value)
        {
            return InsertFieldAtCursorAsync(field.Path);
        }

        // The held keystroke is committed before a block goes in. A value field skips this because
        // it may be typed into the open text.
        CommitWriting();
        return InsertItemAsync(FieldBlockItem(field));
    }

    /// <summary>The fields arranged by their nesting — a child of each group or list.</summary>
    public ObservableCollection<FieldTreeNode> FieldTree { get; } = [];

    /// <summary>Whether the panel has nothing — telling a template's author what to do to get there.</summary>
    public bool IsFieldTreeEmpty => FieldTree.Count == 0;

    /// <summary>Everything that may be typed into a <c>{…}</c> field, named the two ways at once.</summary>
    public IReadOnlyList<FieldChoice> FieldChoices()
    {
        var choices = new List<FieldChoice>();
        var named = new HashSet<string>(StringComparer.Ordinal);

        // Inside a repeated list, the bare names mean the item's own values — the first to be offered.
        foreach (var field in ItemFields().Where(f => !f.IsList))
        {
            // named keeps the first source to offer a path. A bare item field therefore hides the
            // same path from the template and from the sample.
            if (named.Add(field.Path))
            {
                choices.Add(new FieldChoice(field.Path, "A field of the repeated item", true));
            }
        }

        // ToDictionary throws if two non-list fields share a path, so DataFields must give each
        // path once.
        var samples = DataFields().Where(f => !f.IsList).ToDictionary(f => f.Path, f => f.Sample, StringComparer.Ordinal);

        var schema = TemplateSchema();

        foreach (var (path, node) in schema.Flatten())
        {
            // Paths inside a list are left out here, since outside the repeated item they have no
            // single value.
            if (node.Kind != DataFieldKind.Value || IsInList(schema, path) || !named.Add(path))
            {
                continue;
            }

            choices.Add(new FieldChoice(
                path,
                samples.TryGetValue(path, out var sample) ? "Sample: " + sample : "A field of the template",
                false));
        }

        // A path a sample supplies, over and above the template.
        foreach (var (path, sample) in samples)
        {
            if (named.Add(path))
            {
                choices.Add(new FieldChoice(path, "Sample: " + sample, false));
            }
        }

        return choices;
    }

    /// <summary>Inserts a data field at the caret — or, without one, as an element at the selection.</summary>
    [RelayCommand(CanExecute = nameof(CanEdit))]
    private Task InsertFieldAtCursorAsync(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return Task.CompletedTask;
        }

        if (Canvas.TextEdit is { HasEnded: false } edit)
        {
            // The status message shows the path as formatted, which is what went into the text.
            path = FormattedField(path);
            edit.Insert(RichText.Plain("{" + path + "}"));
            edit.RequestFocus();
            StatusText = "Inserted the field " + path + " at the text cursor.";
            return Task.CompletedTask;
        }

        return InsertFieldAsync(path);
    }

    /// <summary>Every page field that can be inserted, by its label.</summary>
    public static IReadOnlyList<PageField> PageFields { get; } =
    [
        new(PageField.NumberKey, "the page number"),
        new(NumberingField.SectionNumberKey, "the section's number"),
        new(NumberingField.PageInSectionKey, "the page in the section"),
        new(PageField.TotalKey, "the total number of pages"),
        new(PageField.CapsKey, "the page number with capitals"),
        new(PageField.DecadePartKey, "the part of the page number after its last ten"),
        new(PageField.DecadeKey, "the page number, rounded to the nearest ten")
    ];

    /// <summary>Inserts a page field in the text being typed — or as an element at the selection.</summary>
    [RelayCommand(CanExecute = nameof(CanEdit))]
    private Task InsertPageFieldAsync(string key)
    {
        // An unknown key does nothing.
        if (PageFields.FirstOrDefault(f => f.Key == key) is not { } field)
        {
            return Task.CompletedTask;
        }

        if (Canvas.TextEdit is { HasEnded: false } edit)
        {
            edit.Insert(RichText.Plain(field.Token));
            edit.RequestFocus();
            StatusText = "Inserted " + field.Token + " at the text cursor.";
            return Task.CompletedTask;
        }

        // Outside text there is no run to hold it — the element goes in as a fragment.
        var fragment = "<text>" + System.Security.SecurityElement.Escape(field.Token) + "</text>";
        return InsertTokenAsync(field.Token, "Insert " + field.Name.ToLowerInvariant(),
            new ToolboxItem(field.Name, field.Detail, [fragment]));
    }

    private void InitializeFields()
    {
        // The list beside the editor, for the text a run is given.
        Canvas.FieldCompletion.Connect(FieldChoices);
        // The chosen field takes the place of the brace and the name typed after it.
        Canvas.FieldCompletion.Chosen += (_, e) =>
        {
            Canvas.TextEdit?.Select(e.Start, e.End);
            Canvas.TextEdit?.Insert(RichText.Plain(e.Field.Placeholder));
        };

        // IsFieldTreeEmpty is computed, so any change to the collection must raise it.
        FieldTree.CollectionChanged += (_, _) => OnPropertyChanged(nameof(IsFieldTreeEmpty));
    }
}
