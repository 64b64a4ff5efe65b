/*
 * Implements the main view model's shell commands. The CommunityToolkit source generator turns
 * each [RelayCommand] method into a bound command, and each CanExecute name gates it on document,
 * selection, undo or edit state. File commands go through the storage picker service, load text
 * into DataJson or the document, and report their outcome only through StatusMessage. Editing
 * commands first resolve a toolbox snippet or the current selection. They then run the document
 * edit through EditSelectionAsync or ApplyContextEditsAsync and move the caret with
 * EditDocumentSelection. FlushSourceToModels runs before the models are serialized or relied on,
 * so the source text and the models agree.
 */
using System.Text;
using System.Globalization;
using System.IO;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garrarix.Pdf.Designer.Editing;
using Garrarix.Pdf.Designer.Editing.Profiles;
using Garrarix.Pdf.Designer.Editing.Snippets;
using Garrarix.Pdf.Designer.Hr;
using Garrarix.Pdf.Designer.Services;

namespace Garrarix.Pdf.Designer.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// HasDocument gates this command. The generator strips the Async suffix, so it is exposed as
    /// OpenDataCommand, and the token parameter makes it cancellable although the body never reads
    /// it.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasDocument))]
    private async Task OpenDataAsync(CancellationToken _)
    {
        var picked = await _storageFiles.PickJsonFileAsync();
        // A null pick leaves DataJson and the sync panel untouched; only the status text changes.
        if (picked is null)
        {
            StatusMessage = "Data load command not implemented yet.";
            return;
        }

        // The editor text is set first, then the sync panel is rebuilt from the same content and
        // the picked file name, so both views hold the same JSON.
        DataJson.Text = picked.Value.Content;
        DataSyncPanel.RefreshFromContent(picked.Value.Content, picked.Value.SuggestedFileName);
        StatusMessage = $"Loaded data for the current template: {picked.Value.SuggestedFileName}.";
    }

    [RelayCommand(CanExecute = nameof(CanExportDocument))]
    private async Task ExportPdfAsync(CancellationToken _)
    {
        // Document.Name seeds the suggested file name, falling back to document.pdf when it is
        // null.
        var picked = await _storageFiles.PickPdfSaveFileAsync(Document.Name ?? "document.pdf");
        if (picked is null)
        {
            StatusMessage = "PDF export command not implemented yet.";
            return;
        }

        // Pending source edits are pushed into the models before Serialize, otherwise the PDF
        // would be built from the model as it stood before those edits.
        FlushSourceToModels();
        var bytes = Document.Serialize();
        // The sample data reaches the runner as UTF-8 bytes next to the serialized template.
        var dataBytes = Encoding.UTF8.GetBytes(DataJson.Text);

        // File.Create creates or overwrites the target. await using keeps the stream open until
        // this method returns, after the runner has finished writing to it.
        await using var stream = File.Create(picked.Value.FullPath);
        var result = await _documentRunner.GeneratePdfAsync(new DocumentJob
        {
            DocumentBytes = bytes,
            DataJson = dataBytes,
            OutputStream = stream
        });

        // The runner reports success as a boolean; the status text is the only feedback either
        // way.
        if (result)
        {
            StatusMessage = $"PDF exported to '{picked.Value.FullPath}'.";
        }
        else
        {
            StatusMessage = "PDF export failed.";
        }
    }

    [RelayCommand]
    private async Task LoadLicenseAsync(CancellationToken _)
    {
        // The license file is read as text and handed to the service as a JWT.
        var jwt = await _storageFiles.PickLicenseFileTextAsync();
        if (jwt is null)
        {
            StatusMessage = "License load command not implemented yet.";
            return;
        }

        _licenseService.ApplyFromJwt(jwt);
        // IsAnyModuleActive is read after ApplyFromJwt, so the message reflects whether at least
        // one module became active with this license.
        StatusMessage = _licenseService.IsAnyModuleActive
            ? "License loaded. Preview no longer shows the trial stamp (valid for the modules in your license)."
            : "License applied, but no valid module is active (trial layout may still apply).";
    }

    [RelayCommand]
    private void ClearRecentFiles()
    {
        // The list is cleared, then persisted, then the change is announced, so bindings on
        // RecentFiles re-read state that is already saved.
        _shell.ClearRecentFiles();
        _shell.SaveState();
        _shell.RaiseStateChanged(nameof(ShellStateService.RecentFiles));
    }

    [RelayCommand]
    private void GoToProblem(PreviewDiagnostic problem)
    {
        // The diagnostic's start offset and length select the offending source range, and its
        // message becomes the status.
        EditDocumentSelectionRange(problem.StartOffset, problem.Length);
        StatusMessage = problem.Message;
    }

    [RelayCommand]
    private async Task AddFontAsync(CancellationToken _)
    {
        var picked = await _storageFiles.PickFontFileAsync();
        if (picked is null)
        {
            StatusMessage = "Add font command not implemented yet.";
            return;
        }

        // AddFontFromBytes returns null when the bytes could not be added as a family; in that
        // case the font list is not rebuilt.
        var family = _designerFontService.AddFontFromBytes(picked.Value.Content, picked.Value.SuggestedFileName);
        if (family is null)
        {
            StatusMessage = "Font file could not be added.";
            return;
        }

        // The list is rebuilt so the new family appears; its display name is localized through
        // _localization.
        RefreshDesignerFonts();
        StatusMessage = $"Font '{family.DisplayName(_localization)}' added.";
    }

    [RelayCommand]
    private async Task RemoveFontAsync(DesignerFontFamily? family, CancellationToken _)
    {
        if (family is null)
        {
            return;
        }

        // Whether the removed family was the selected one is captured before removal, so the
        // selection is only moved when it pointed at that family.
        var wasSelected = SelectedDesignerFont == family;
        if (!await _designerFontService.RemoveFontAsync(family.InternalName))
        {
            StatusMessage = "Font could not be removed.";
            return;
        }

        RefreshDesignerFonts();
        // The selection falls back to the first remaining font, or to null when none remain, and
        // only while a document is loaded.
        if (Document.IsLoaded && wasSelected)
        {
            SelectedDesignerFont = AvailableDesignerFonts.FirstOrDefault();
        }

        StatusMessage = "Font removed.";
    }

    private void RefreshDesignerFonts()
    {
        // The collection is cleared and refilled in place, so bindings to this same instance see
        // the new contents.
        AvailableDesignerFonts.Clear();
        // The library resolves the document's own fonts together with the user font directory, and
        // the order it returns is kept.
        foreach (var family in _designerFontLibrary.Resolve(Document.Fonts, _designerFontService.GetUserFontDirectory()))
        {
            AvailableDesignerFonts.Add(family);
        }
    }

    [RelayCommand]
    private async Task OpenFromUrlAsync(string? url, CancellationToken cancellationToken)
    {
        // Surrounding whitespace is trimmed; a null, empty or all-blank URL stops here with a
        // prompt.
        var trimmed = url?.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            StatusMessage = "Enter a URL first.";
            // IsTemplateFetchError is raised by hand on each failure path so its getter is re-read
            // after StatusMessage changes.
            OnPropertyChanged(nameof(IsTemplateFetchError));
            return;
        }

        try
        {
            // A null payload means the fetch produced no template. Cancellation does not return
            // null here; it arrives as OperationCanceledException and is caught below.
            var payload = await _templateFetch.TryFetchAsync(trimmed, cancellationToken);
            if (payload is null)
            {
                StatusMessage = DesignerText.Get(DesignerTextKey.StatusTemplateFetchFailed);
                OnPropertyChanged(nameof(IsTemplateFetchError));
                return;
            }

            // A null answer from ConfirmOpenAsync aborts the open silently. Otherwise its boolean
            // decides whether the newly loaded document is saved right away.
            var autoSave = await ConfirmOpenAsync();
            if (autoSave is null)
            {
                return;
            }

            // The payload's template, data, file name, origin and source URL all go into
            // LoadDocument.
            LoadDocument(
                payload.Value.Template,
                payload.Value.Data,
                payload.Value.SuggestedFileName,
                payload.Value.Origin,
                payload.Value.SourceUrl);
            StatusMessage = $"URL template loaded ({payload.Value.SuggestedFileName}).";

            // The save runs inside the same try with the same token, so a cancel during the save
            // is also reported as a cancelled template fetch.
            if (autoSave.Value)
            {
                await SaveDocumentAsync(cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
            StatusMessage = DesignerText.Get(DesignerTextKey.StatusTemplateFetchCancelled);
            OnPropertyChanged(nameof(IsTemplateFetchError));
        }
        catch (Exception ex)
        {
            // Any other failure is traced together with the URL and reduced to a generic status
            // text.
            DesignerTrace.WriteException($"OpenFromUrl failed for '{trimmed}'", ex);
            StatusMessage = "URL load failed.";
            OnPropertyChanged(nameof(IsTemplateFetchError));
        }
    }

    [RelayCommand]
    private async Task RestoreDraftAsync(CancellationToken _)
    {
        // Both the draft bytes and the draft name are required; the draft data and origin are
        // optional.
        if (_draftBytes is null || _draftName is null)
        {
            StatusMessage = "Restore draft command not implemented yet.";
            return;
        }

        // Without stored draft data the current sample data is used, and a missing origin becomes
        // an empty string.
        var data = _draftDataJson ?? CurrentSampleData;
        LoadDocument(_draftBytes, data, _draftName, _draftOrigin ?? string.Empty);
        // The sync panel is refreshed after LoadDocument, so it reads the restored template.
        DataSyncPanel.RefreshFromCurrentTemplate();
        StatusMessage = "Recovery draft restored.";
        // The prompt and the stored draft fields are cleared last, after LoadDocument has used
        // them.
        _draftPrompt.Clear();
        ClearDraft();
    }

    [RelayCommand]
    private void DiscardDraft()
    {
        // Same clearing as in RestoreDraftAsync, but nothing is loaded.
        _draftPrompt.Clear();
        ClearDraft();
        StatusMessage = "Recovery draft discarded.";
    }

    [RelayCommand]
    private void SaveEdits()
    {
        if (!IsEditing)
        {
            StatusMessage = "Stop editing command not implemented yet.";
            return;
        }

        // Editing mode ends before the dialog appears, whichever answer is chosen.
        IsEditing = false;

        // The dialog offers a keep button and a discard button, plus an accept action labelled
        // keep editing that returns Yes.
        var dialog = new LazyDialog
        {
            Title = DesignerText.Get(DesignerTextKey.DialogStopEditingTitle),
            Text = DesignerText.Get(DesignerTextKey.DialogStopEditingExplanation),
            Description1 = DesignerText.Get(DesignerTextKey.DialogStopEditingKeep),
            Description2 = DesignerText.Get(DesignerTextKey.DialogStopEditingDiscard)
        };

        dialog.AddButton(DesignerText.Get(DesignerTextKey.ButtonKeepChanges), DialogResult.OK);
        dialog.AddButton(DesignerText.Get(DesignerTextKey.ButtonDiscardChanges), DialogResult.Cancel, input: true);
        dialog.AcceptText = DesignerText.Get(DesignerTextKey.ButtonKeepEditing);
        dialog.AcceptResult = DialogResult.Yes;

        var result = dialog.ShowDialog();

        // OK from keep and Yes from the accept action both push the source into the models. Any
        // other result, including Cancel from discard, rebuilds the block panel from the model and
        // re-raises TemplatePreview, which drops the source edits.
        if (result is DialogResult.OK or DialogResult.Yes)
        {
            FlushSourceToModels();
        }
        else
        {
            BlockBuilderPanel.RefreshFromModel();
            OnPropertyChanged(nameof(TemplatePreview));
        }
    }

    [RelayCommand]
    private void DiscardEdits()
    {
        if (!IsEditing)
        {
            StatusMessage = "Discard edits command not implemented yet.";
            return;
        }

        // Same rollback as the discard branch of SaveEdits, but without asking.
        IsEditing = false;
        BlockBuilderPanel.RefreshFromModel();
        OnPropertyChanged(nameof(TemplatePreview));
        StatusMessage = "Source edits discarded.";
    }

    [RelayCommand]
    private void KeepEditing()
    {
        StatusMessage = "Keep edit window open (returns control to the editor).";
    }

    [RelayCommand(CanExecute = nameof(HasDocument))]
    private void EditSampleData()
    {
        // EditSampleData and SyncData differ only in this flag, which is set before RefreshPreview
        // so the rebuilt preview uses it.
        _showCustomData = true;
        RefreshPreview();
        StatusMessage = "Edit sample data (sample data tab is being shown).";
    }

    [RelayCommand]
    private void ShowSourceEditor()
    {
        StatusMessage = "Source editor opened.";
    }

    [RelayCommand(CanExecute = nameof(HasDocument))]
    private async Task PrettyPrintDataAsync()
    {
        // TryFormatJson fails on invalid JSON, and the text is then left unchanged.
        if (_dataSyncService.TryFormatJson(DataJson.Text, out var formatted))
        {
            // The text is replaced only when formatting actually changed it, by ordinal
            // comparison, which avoids a needless replacement of the editor content.
            if (!string.Equals(DataJson.Text, formatted, StringComparison.Ordinal))
            {
                DataJson.Text = formatted;
            }

            StatusMessage = "Sample data cleaned up.";
        }
        else
        {
            StatusMessage = "Cannot pretty-print because the sample data is not valid JSON.";
        }
    }

    [RelayCommand(CanExecute = nameof(HasDocument))]
    private void SyncData()
    {
        _showCustomData = false;
        RefreshPreview();
        StatusMessage = "Preview updated (sample data tab is being shown).";
    }

    [RelayCommand]
    private async Task ApplyDataSyncAsync()
    {
        // While the panel reports input errors, nothing is applied.
        if (HasPanelInputErrors)
        {
            StatusMessage = "Fix problem areas before applying data.";
            return;
        }

        // The panel's JSON is applied through the sync service first and copied into the editor
        // text only after ApplyAsync completes.
        var json = DataSyncPanel.DataJson;
        await _dataSyncService.ApplyAsync(json);
        DataJson.Text = json;
        StatusMessage = "Data from panel updated (query preview).";
    }

    [RelayCommand]
    private void CancelDataSync()
    {
        // The panel is reset from the editor's current JSON and labelled with the document name,
        // or with the default sample file name when the name is null.
        DataSyncPanel.ResetFromContent(DataJson.Text, Document.Name ?? DesignerStrings.DefaultSampleFileName);
        StatusMessage = "Data changes discarded (content back to editor).";
    }

    [RelayCommand(CanExecute = nameof(HasDocument))]
    private async Task SaveDataAsync(CancellationToken _)
    {
        var picked = await _storageFiles.PickJsonSaveFileAsync(DesignerStrings.SampleDataDefaultFileName);
        if (picked is null)
        {
            StatusMessage = "Save data command not implemented yet.";
            return;
        }

        // The editor text is written as-is. WriteAllTextAsync overwrites an existing file and
        // writes UTF-8 without a byte order mark by default.
        await File.WriteAllTextAsync(picked.Value.FullPath, DataJson.Text);
        StatusMessage = $"Data saved to '{picked.Value.FullPath}'.";
    }

    [RelayCommand]
    private async Task InsertItemAsync(ToolboxItem? item)
    {
        if (item is null || DocumentTextBox is null)
        {
            return;
        }

        // Offset and length are read before any await, so the edit targets the selection as it was
        // when the command started.
        var offset = DocumentTextBox.SelectionStart;
        var length = DocumentTextBox.SelectionLength;

        // A null snippet from binding resolution ends the command without an edit.
        var (snippet, _) = await ResolveToolboxItemBindingsAsync(item);
        if (snippet is null)
        {
            return;
        }

        // Routing order: a script-block tool with a selection wraps it, an item with a MoreTagsTag
        // inserts a child snippet, and every other item takes the generic insert below.
        if (IsScriptBlockTool(item) && HasSelection)
        {
            await WrapSelectionWithScriptBlockAsync(item, snippet, offset, length);
            return;
        }

        if (!string.IsNullOrEmpty(item.MoreTagsTag))
        {
            InsertMoreTagsChildSnippet(item, snippet, offset, length);
            return;
        }

        // ApplyContextEditsForPalette runs first. ApplyContextEditsAsync then performs the insert
        // and returns its start offset, where the caret lands with an empty selection.
        ApplyContextEditsForPalette(item);
        var start = await ApplyContextEditsAsync(_ => Document.InsertSnippetAsync(
            item.Handle,
            snippet,
            offset,
            length,
            DesignerText.EditDescription(DesignerTextKey.EditDescriptionInsertElement, item.Name)));
        EditDocumentSelection(start, 0);
    }

    [RelayCommand(CanExecute = nameof(CanEditSelectionText))]
    private void EditText()
    {
        if (Tags.Count == 0)
        {
            return;
        }

        LargeInsertText = null;
        // The auto-selected tag index is clamped. A non-negative result opens that tag's editor
        // instead of toggling the plain text edit.
        SelectedInsertTag = ClampInsertTagIndex(AutoSelectedTagIndex);
        if (SelectedInsertTag >= 0)
        {
            EditInsertTag(SelectedInsertTag);
            return;
        }

        // With no tag chosen, the command toggles text editing on and off.
        IsEditingText = !IsEditingText;
        StatusMessage = IsEditingText ? "Editing selected text." : "Source text edit closed.";
    }

    [RelayCommand(CanExecute = nameof(CanEditSelectionText))]
    private void QuickInsert()
    {
        if (Tags.Count == 0)
        {
            StatusMessage = "No property found. Easy input is for entering properties.";
            return;
        }

        LargeInsertText = null;
        SelectedInsertTag = ClampInsertTagIndex(AutoSelectedTagIndex);
        if (SelectedInsertTag >= 0)
        {
            // InsertTagAsync is started without being awaited, so the command returns at once.
            _ = InsertTagAsync(SelectedInsertTag);
            return;
        }

        StatusMessage = "Choose a property before using Easy insert.";
    }

    [RelayCommand(CanExecute = nameof(CanUndo))]
    private async Task UndoAsync()
    {
        if (!CanUndo())
        {
            StatusMessage = "Undo command not implemented yet.";
            return;
        }

        await Document.UndoAsync();
        StatusMessage = "Command undone.";
    }

    [RelayCommand(CanExecute = nameof(CanRedo))]
    private async Task RedoAsync()
    {
        if (!CanRedo())
        {
            StatusMessage = "Redo command not implemented yet.";
            return;
        }

        await Document.RedoAsync();
        StatusMessage = "Command redone.";
    }

    /// <summary>
    /// This and the next three selection edits share EditSelectionAsync, which receives a localized
    /// description and the document operation to run.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanDeleteSelection))]
    private async Task DeleteSelectionAsync() =>
        await EditSelectionAsync(DesignerText.Get(DesignerTextKey.EditDescriptionDeleteSelection), () => Document.DeleteSelectionAsync());

    [RelayCommand(CanExecute = nameof(CanDuplicateSelection))]
    private async Task DuplicateSelectionAsync() =>
        await EditSelectionAsync(DesignerText.Get(DesignerTextKey.EditDescriptionDuplicateSelection), () => Document.DuplicateSelectionAsync());

    [RelayCommand(CanExecute = nameof(CanMoveSelectionUp))]
    private async Task MoveSelectionUpAsync() =>
        await EditSelectionAsync(DesignerText.Get(DesignerTextKey.EditDescriptionMoveUp), () => Document.MoveSelectionUpAsync());

    [RelayCommand(CanExecute = nameof(CanMoveSelectionDown))]
    private async Task MoveSelectionDownAsync() =>
        await EditSelectionAsync(DesignerText.Get(DesignerTextKey.EditDescriptionMoveDown), () => Document.MoveSelectionDownAsync());

    [RelayCommand(CanExecute = nameof(CanDeleteSelection))]
    private void SelectParent()
    {
        // Looks up the container at the offset one before the selection start, e.g. 119 for a
        // selection starting at 120. When one is found, its content range becomes the new
        // selection.
        var parent = Document.Container.Find(Selection.Value.StartOffset - 1);
        if (parent.IsValid)
        {
            Document.Selection.Value = new EditRange(parent.Range.ContentStart, parent.Range.ContentLength);
            StatusMessage = $"Selected container: {parent.Handle.Value}.";
        }
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private async Task CopySelectionAsync()
    {
        var s = Selection.Value;
        // The copied text is cut from the text box by the selection's offset and length; without a
        // text box an empty string is copied.
        await _clipboard.SetTextAsync(DocumentTextBox?.Text.Substring(s.StartOffset, s.Length) ?? string.Empty);
        StatusMessage = "Selection copied to clipboard.";
    }

    [RelayCommand(CanExecute = nameof(CanDeleteSelection))]
    private async Task CutSelectionAsync()
    {
        // The text is read and put on the clipboard before the delete, because the delete changes
        // the text those offsets refer to.
        var s = Selection.Value;
        var text = DocumentTextBox?.Text.Substring(s.StartOffset, s.Length);
        await _clipboard.SetTextAsync(text ?? string.Empty);
        await EditSelectionAsync(DesignerText.Get(DesignerTextKey.EditDescriptionCutSelection), () => Document.DeleteSelectionAsync());
    }

    [RelayCommand(CanExecute = nameof(CanEdit))]
    private async Task PasteAsync()
    {
        // A null clipboard result becomes empty text, so the paste still runs and replaces the
        // selection with nothing.
        var text = await _clipboard.GetTextAsync() ?? string.Empty;
        var s = Selection.Value;
        // The text is inserted with a default handle at the selection, replacing its length, and
        // the same paste description labels both calls.
        await EditSelectionAsync(DesignerText.Get(DesignerTextKey.EditDescriptionPaste), () => Document.InsertSnippetAsync(
            default,
            text,
            s.StartOffset,
            s.Length,
            DesignerText.Get(DesignerTextKey.EditDescriptionPaste)));
    }

    [RelayCommand(CanExecute = nameof(CanInsertInside))]
    private async Task InsertInsideAsync(ToolboxItem? item)
    {
        if (item is null)
        {
            return;
        }

        var (snippet, _) = await ResolveToolboxItemBindingsAsync(item);
        if (snippet is null)
        {
            return;
        }

        ApplyContextEditsForPalette(item);
        // The snippet goes inside the element at the selection start, and the caret then moves to
        // the returned start offset.
        var start = await ApplyContextEditsAsync(_ => Document.InsertSnippetInsideAsync(
            Selection.Value.StartOffset,
            snippet,
            DesignerText.EditDescription(DesignerTextKey.EditDescriptionInsertChild, item.Name)));
        EditDocumentSelection(start, 0);
    }

    [RelayCommand(CanExecute = nameof(CanInsertBeside))]
    private async Task InsertBeforeAsync(ToolboxItem? item)
    {
        if (item is null)
        {
            return;
        }

        var (snippet, _) = await ResolveToolboxItemBindingsAsync(item);
        if (snippet is null)
        {
            return;
        }

        ApplyContextEditsForPalette(item);
        // Inserting before needs only the selection start.
        var start = await ApplyContextEditsAsync(_ => Document.InsertSnippetBeforeAsync(
            Selection.Value.StartOffset,
            snippet,
            DesignerText.EditDescription(DesignerTextKey.EditDescriptionInsertBefore, item.Name)));
        EditDocumentSelection(start, 0);
    }

    [RelayCommand(CanExecute = nameof(CanInsertBeside))]
    private async Task InsertAfterAsync(ToolboxItem? item)
    {
        if (item is null)
        {
            return;
        }

        var (snippet, _) = await ResolveToolboxItemBindingsAsync(item);
        if (snippet is null)
        {
            return;
        }

        ApplyContextEditsForPalette(item);
        // Unlike the before variant, this call also gets the selection length, the extent the
        // snippet is placed after.
        var start = await ApplyContextEditsAsync(_ => Document.InsertSnippetAfterAsync(
            Selection.Value.StartOffset,
            Selection.Value.Length,
            snippet,
            DesignerText.EditDescription(DesignerTextKey.EditDescriptionInsertAfter, item.Name)));
        EditDocumentSelection(start, 0);
    }

    [RelayCommand(CanExecute = nameof(CanWrap))]
    private async Task WrapSelectionAsync(WrapContainer? container)
    {
        // Needs both a container and a selection.
        if (container is null || !HasSelection)
        {
            return;
        }

        // ResolveWrapSelection supplies the range to wrap and a selection model. The
        // null-forgiving operator below assumes the model is present for script-block containers.
        var (selection, selectionModel) = ResolveWrapSelection();
        // Containers whose context is script-block, compared case-insensitively, take their own
        // wrap path. All others wrap the range in the container's open and close tags.
        if (string.Equals(container.Context, "script-block", StringComparison.OrdinalIgnoreCase))
        {
            await WrapSelectionWithScriptBlockContainerAsync(
                container,
                selection.StartOffset,
                selection.Length,
                selectionModel!.Value);
            return;
        }

        // The localized description template is filled with the container name using the invariant
        // culture.
        await EditSelectionAsync(string.Format(
            CultureInfo.InvariantCulture,
            DesignerText.Get(DesignerTextKey.EditDescriptionWrap),
            container.Name), () => Document.WrapSelectionAsync(
            selection.StartOffset,
            selection.Length,
            container.OpenTag,
            container.CloseTag));
    }

    [RelayCommand(CanExecute = nameof(CanUnwrapSelection))]
    private async Task UnwrapSelectionAsync()
    {
        // When the panel cannot unwrap, the models are left alone; only on success is the source
        // flushed into the models.
        if (!BlockBuilderPanel.TryUnwrapSelection(out _))
        {
            StatusMessage = "Selection cannot be stripped out.";
            return;
        }

        FlushSourceToModels();
        StatusMessage = "Selection stripped out and placed on the canvas.";
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private void ShowSelectionProperties()
    {
        StatusMessage = "Showing properties for selection.";
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private void ShowSelectionInSource()
    {
        if (!HasSelection)
        {
            return;
        }

        var startOffset = Selection.Value.StartOffset;
        var canSelectContainerRange = true;
        // _selectionContainer is resolved only when unset. The container before the selection
        // start is tried first, and if it is invalid the container at the start itself is used.
        if (_selectionContainer is null)
        {
            var container = Document.Container.Find(startOffset - 1);
            canSelectContainerRange = container.IsValid;
            _selectionContainer = container.IsValid ? container : Document.Container.Find(startOffset);
        }

        if (!_selectionContainer.IsValid)
        {
            StatusMessage = "No document container found in the current selection.";
            return;
        }

        // A fallback container is only checked for validity and named in the status; its range is
        // selected only when the first lookup succeeded or the container was already cached.
        if (canSelectContainerRange)
        {
            EditDocumentSelectionRange(_selectionContainer.Range.ContentStart, _selectionContainer.Range.ContentLength);
        }

        ShowPanel(ShellPanel.Source);
        StatusMessage = $"Container '{_selectionContainer.Handle.Value}' selected in source editor.";
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private async void SaveSelectionAsBlock()
    {
        // The proposed name counts existing user blocks, e.g. with 3 saved blocks it suggests
        // PDF-Block 4.
        var blockName = await _promptService.PromptAsync(
            DesignerText.Get(DesignerTextKey.PromptBlockNameTitle),
            DesignerText.Get(DesignerTextKey.PromptBlockNameInput),
            DesignerText.Get(DesignerTextKey.PromptBlockNameWatermark),
            $"PDF-Block {_userBlockLibrary.Count + 1}");

        // A null or whitespace name saves nothing; the name is trimmed both for saving and for the
        // status text.
        if (string.IsNullOrWhiteSpace(blockName))
        {
            return;
        }

        await SaveSelectionAsBlockAsync(blockName.Trim());
        StatusMessage = $"Block '{blockName.Trim()}' saved.";
    }

    [RelayCommand]
    private void DeleteUserBlock(ToolboxItem? item)
    {
        // Only items with a valid handle are removed, from the library by handle value and from
        // the toolbox's user block list.
        if (item is null || !item.Handle.IsValid)
        {
            return;
        }

        _userBlockLibrary.Remove(item.Handle.Value);
        ToolboxPanel.UserBlocks.Remove(item);
        StatusMessage = $"Block '{item.Name}' deleted.";
    }

    [RelayCommand]
    private void ToggleToolbox()
    {
        // Any panel toggle first ends focus mode, then flips the toolbox visibility.
        if (IsFocusMode)
        {
            IsFocusMode = false;
        }

        IsToolboxVisible = !IsToolboxVisible;
    }

    [RelayCommand]
    private void ToggleProperties()
    {
        if (IsFocusMode)
        {
            IsFocusMode = false;
        }

        // Opening the properties panel closes the sync fields panel first; closing it leaves that
        // panel as it is.
        if (IsPropertiesVisible)
        {
            IsPropertiesVisible = false;
        }
        else
        {
            SyncFieldsOpen = false;
            IsPropertiesVisible = true;
        }
    }

    [RelayCommand(CanExecute = nameof(CanEdit))]
    private async Task InsertFieldNodeAsync(FieldTreeNode? node)
    {
        // Only field nodes insert anything. The display text becomes the snippet and the node name
        // the label.
        if (node is null || node.Kind != FieldTreeNodeKind.Field)
        {
            return;
        }

        await InsertFieldSnippetAsync(node.DisplayText, node.Name);
    }

    [RelayCommand(CanExecute = nameof(CanEdit))]
    private async Task InsertFieldAtCursorAsync(string? snippet)
    {
        if (string.IsNullOrEmpty(snippet))
        {
            return;
        }

        // A free snippet is inserted under the fixed name Field.
        await InsertFieldSnippetAsync(snippet, "Field");
    }

    [RelayCommand(CanExecute = nameof(CanEdit))]
    private async Task InsertPageFieldAsync(string? pageItem)
    {
        if (string.IsNullOrEmpty(pageItem))
        {
            return;
        }

        // total_num is expanded to pages.total_num, other page items are inserted as given, and
        // the raw item is always passed as the name.
        await InsertFieldSnippetAsync(
            pageItem == "total_num" ? "pages.total_num" : pageItem,
            pageItem);
    }

    [RelayCommand(CanExecute = nameof(HasDocument))]
    private void ToggleFocusMode()
    {
        IsFocusMode = !IsFocusMode;
    }

    [RelayCommand]
    private void LeaveFocusMode()
    {
        // Unlike ToggleFocusMode this has no CanExecute gate, so focus mode can be left even
        // without a document.
        IsFocusMode = false;
    }

    [RelayCommand(CanExecute = nameof(CanFormatText))]
    private void GrowFont()
    {
        // The format service changes the source first, and the flush then carries that change into
        // the models.
        FormatCommandService.GrowFont();
        FlushSourceToModels();

        StatusMessage = "Font format enlarged.";
    }
}
