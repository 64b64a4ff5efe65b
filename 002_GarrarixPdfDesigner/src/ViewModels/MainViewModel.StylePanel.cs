/*
 * Drives the Styles panel of the main view model: listing the template's styles, editing their
 * settings, and creating, renaming, duplicating, deleting, applying and theming them. Every change
 * goes through StyleEditAsync, which records the style to select in styleToSelect and hands the
 * edit to EditAsync. RefreshStyles later reads styles back from the editor's source and reconciles
 * StyleItems in place through SyncStyleItems. Hovering the gallery renders a preview from a
 * separate TemplateEditor, and stylePreviewVersion lets a late preview render be dropped. Setting
 * stylePreviewShown is what tells the other methods that a preview, not the document, is on the
 * canvas.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Garrarix.Pdf.Designer.Editing;
using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Templates;
using Garrarix.Pdf.Templates.Syntax;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Garrarix.Pdf.Designer.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    [ObservableProperty] private string? _styleBasedOn;
    public ObservableCollection<string> BasedOnChoices { get; } = [];

    /// <summary>
    /// State of the delete prompt: DeleteStyleAsync fills the text and the choices and raises the
    /// flag, ConfirmDeleteStyleAsync reads DeleteReplacement, and StyleEditAsync clears the flag on
    /// any style edit.
    /// </summary>
    [ObservableProperty] private bool _isDeleteStylePending;
    [ObservableProperty] private string _deleteStyleText = string.Empty;
    public ObservableCollection<string> DeleteReplacementChoices { get; } = [];
    [ObservableProperty] private string? _deleteReplacement;

    /// <summary>Asks the view to move the focus - to the name box, the new style's name, or the delete prompt.</summary>
    public event EventHandler<string>? StyleFocusRequested;
    /// <summary>
    /// Raised by RefreshStyles only when SyncStyleItems reports that the list changed.
    /// </summary>
    public event EventHandler? StylesChanged;

    /// <summary>
    /// The class the selection wears, as shown on the Styles screen. The element is looked
    /// for by the outline the way every other action does.
    /// </summary>
    public string? SelectionStyleKey
    {
        get
        {
            // Null when nothing is selected, there is no editor, or no element sits at the node's
            // position.
            OutlineNode? node = SelectedOutlineNode;
            AxtElement? element = node is null ? null : editor?.ElementAt(node.Position);

            return element is null ? null : TemplateEditor.StyleKeyOf(element);
        }
    }

    [RelayCommand]
    private void ShowStyleList()
    {
        // Hides the chapter and master panes so that only the style list shows in the outline
        // area.
        ShowChapters = false;
        ShowMasters = false;
        ShowStyles = true;
        ShowOutline = true;
    }

    [RelayCommand]
    private void ToggleStyles()
    {
        // A second press while the style list is already showing hides the outline area instead of
        // reopening the list.
        if (ShowOutline && ShowStyles) ShowOutline = false; else ShowStyleList();
    }

    [RelayCommand]
    private void ModifyStyle(string? key)
    {
        ShowStyleList();
        // Without a key, the style of the selected element is used; an unknown key or no style
        // leaves the selection as it is.
        key ??= SelectionStyleKey;
        if (key is null) return;

        StyleItem? item = StyleItems.FirstOrDefault(s => s.Key == key);
        if (item is null) return;
        SelectedStyleItem = item;
        // Read-only styles report why in place of the editing hint.
        StatusText = item.IsReadOnly
            ? item.Info.ReadOnlyReason
            : $"Change the settings of {item.Name} below the list. Every element with this style changes at once.";
    }

    /// <summary>Moves the focus to the selected custom style's name so it can be renamed.</summary>
    [RelayCommand]
    private void BeginRenameStyle(string? key)
    {
        ModifyStyle(key);
        // ModifyStyle has just set SelectedStyleItem, so this checks the style that was asked for;
        // built-in or unknown styles are not renamed.
        if (!IsCustomStyleSelected) return;

        StyleFocusRequested?.Invoke(this, "name");
        StatusText = $"Type the new name of {SelectedStyleItem!.Name} and press Enter.";
    }

    [RelayCommand(CanExecute = nameof(CanEditSelectedStyle))]
    private Task ApplyStyleChangesAsync()
    {
        StyleItem? item = SelectedStyleItem;
        // Not quiet, so an explicit apply with nothing typed still reports that the settings are
        // already in place.
        return item is null ? Task.CompletedTask : CommitStyleFieldsAsync(item, quiet: false);
    }

    /// <summary>
    /// The settings change as they are left. Quiet when nothing was typed, so stepping
    /// through the rows changes nothing.
    /// </summary>
    public Task CommitStyleFieldsAsync()
    {
        StyleItem? item = SelectedStyleItem;
        // Read-only styles and a document that cannot be edited are skipped here, because leaving
        // a field must not report errors.
        return item is null || item.IsReadOnly || !CanEdit
            ? Task.CompletedTask
            : CommitStyleFieldsAsync(item, quiet: true);
    }

    /// <summary>
    /// A dropdown writes what it picks at once, rather than waiting for the settings to be left.
    /// </summary>
    public Task PickStyleFieldValueAsync(StyleField field, string? value)
    {
        ArgumentNullException.ThrowIfNull(field);

        // The picked value is put into the field first, so the quiet commit collects it with
        // whatever else was typed.
        field.Value = value;
        return CommitStyleFieldsAsync();
    }

    /// <summary>
    /// Writes the settings typed but not entered. <paramref name="quiet"/> stays silent when
    /// nothing was typed, so clicking through the rows does not say so.
    /// </summary>
    private async Task CommitStyleFieldsAsync(StyleItem item, bool quiet)
    {
        if (editor is null) return;

        // Invalid fields are left out of changes and only reported through problem, so valid
        // settings are still written.
        List<KeyValuePair<StyleProperty, string?>> changes = TakePendingFieldChanges(out string? problem);

        if (changes.Count > 0)
        {
            string key = item.Key;
            // The list is sent back to this style after the refresh only if it is still the
            // selected one; otherwise the selection is left alone.
            string? select = ReferenceEquals(item, SelectedStyleItem) ? key : null;

            await StyleEditAsync(() => editor.SetStyle(key, changes), select).ConfigureAwait(true);
        }
        else if (problem is null && !quiet)
        {
            StatusText = "The style has these settings already.";
        }

        // Set after the await, so the problem replaces any status the edit itself wrote. With two
        // boxes pending and one invalid, one change is written and the status reads "The other
        // settings are written. " followed by the label and its error.
        if (problem != null)
        {
            StatusText = (changes.Count > 0 ? "The other settings are written. " : string.Empty) + problem;
        }
    }

    /// <summary>
    /// The settings typed but not entered, validated the way a write validates them - bad
    /// values are left beside their boxes and reported rather than written.
    /// </summary>
    private List<KeyValuePair<StyleProperty, string?>> TakePendingFieldChanges(out string? problem)
    {
        List<KeyValuePair<StyleProperty, string?>> changes = [];
        problem = null;

        // Only boxes marked pending are read, so unchanged boxes never produce a write.
        foreach (StyleField field in StyleFields.Where(f => f.IsPending))
        {
            StyleValue parsed = StyleValues.Parse(field.Property, field.Value);

            if (!parsed.IsValid)
            {
                field.Error = parsed.Error;
                // Each bad box gets its own error, but only the first one is reported in the
                // status.
                problem ??= $"{field.Label}: {parsed.Error}";
                continue;
            }

            // The parsed form is put back into the box, and Original is set to match it, for the
            // value that goes into the write. A null parsed value shows as an empty box and is
            // sent as null, the same value ResetStyleAsync uses to clear a setting.
            field.Value = parsed.Value ?? string.Empty;
            field.Original = field.Value;
            changes.Add(new KeyValuePair<StyleProperty, string?>(field.Property, parsed.Value));
        }

        return changes;
    }

    /// <summary>
    /// A dropdown-built value written on its own; anything typed in the settings being edited
    /// is written with it.
    /// </summary>
    private void WriteStyleSetting(StyleItem item, StyleProperty property, string? value)
    {
        List<KeyValuePair<StyleProperty, string?>> changes = TakePendingFieldChanges(out string? problem);
        // The built value is added after the pending ones, so the write holds both the typed
        // settings and this one.
        changes.Add(new KeyValuePair<StyleProperty, string?>(property, value));

        // Started without waiting; the first field problem rides on the result through
        // WithProblem. The call assumes an editor is present.
        _ = StyleEditAsync(() => editor!.SetStyle(item.Key, changes!).WithProblem(problem), item.Key);
    }

    [RelayCommand(CanExecute = nameof(CanEditSelectedStyle))]
    private Task ResetStyleAsync()
    {
        StyleItem? item = SelectedStyleItem;
        // A missing item or editor gets the same message as a style with no settings of its own.
        if (item is null || editor is null || item.Info.Own.Count == 0)
        {
            StatusText = "The style sets nothing of its own.";
            return Task.CompletedTask;
        }

        // Every setting the style defines itself is set to null, which clears it while leaving
        // anything it takes from elsewhere.
        List<KeyValuePair<StyleProperty, string?>> changes = item.Info.Own.Keys
            .Select(p => new KeyValuePair<StyleProperty, string?>(p, null)).ToList();

        return StyleEditAsync(() =>
        {
            EditResult? reset = editor.SetStyle(item.Key, changes);
            // Only the undo label changes; a null result, where nothing was done, passes through
            // as null.
            return reset is null ? null : reset with { Label = $"Reset style {item.Name}" };
        }, item.Key);
    }

    // --- Working with the styles ------------------------------------------

    [RelayCommand(CanExecute = nameof(CanApplySelectedStyle))]
    private Task ApplySelectedStyleAsync() => SelectedStyleItem is { } item ? ApplyStyleAsync(item.Key) : Task.CompletedTask;

    [RelayCommand]
    private Task ApplyStyleAsync(string? key)
    {
        if (key is null || editor is null) return Task.CompletedTask;

        // Bumping the preview version first means a preview render still in flight is discarded
        // rather than drawn over the applied result.
        EndStylePreviewQuietly();

        if (SelectedOutlineNode is null)
        {
            StatusText = "Select a paragraph, a heading or a cell to give it a style.";

            return Task.CompletedTask;
        }

        BuiltInStyle? builtIn = DocumentStyles.BuiltInOf(key);

        if (builtIn is not null)
        {
            // A built-in style with a paragraph form is applied by changing the paragraph's kind,
            // not by adding a class.
            if (builtIn.ParagraphStyle is { } paragraphStyle) return SetParagraphStyleAsync(paragraphStyle);

            StatusText = $"{builtIn.Name} is the style of every {builtIn.Selector}. It cannot be given to an element; select Modify to change it.";
            return Task.CompletedTask;
        }

        // The selected positions are copied now, because the edit runs later inside EditAsync and
        // the selection may change before it does.
        List<SourcePosition> positions = SelectedPositions.ToList();
        return StyleEditAsync(() => editor.ApplyStyle(positions, key), null);
    }

    [RelayCommand(CanExecute = nameof(CanEdit))]
    private Task NewStyleAsync()
    {
        if (editor is null) return Task.CompletedTask;

        string name = NewStyleNameText.Trim();
        // An empty box falls back to a suggested name, so the command always has a name to check.
        if (name.Length == 0) name = SuggestStyleName();

        // The name's own rules are checked first; only a name that passes is looked up for a
        // duplicate.
        string? problem = DocumentStyles.NameProblem(name) ?? (documentStyles?.Find(name) is null
            ? null : $"There is a style {name} already. Pick another name.");
        if (problem != null)
        {
            StatusText = problem;
            StyleFocusRequested?.Invoke(this, "new");

            return Task.CompletedTask;
        }

        // The box is cleared only after validation, so a rejected name stays in place to be
        // corrected.
        NewStyleNameText = string.Empty;
        ShowStyleList();

        // On a styleable element, its formatting becomes the new style - otherwise the style
        // starts empty.
        if (SelectedOutlineNode is { } node && editor.ElementAt(node.Position) is { } element
            && TemplateEditor.TakesClass(element))
        {
            return StyleEditAsync(() => editor.NewStyleFromSelection(node.Position, name), name);
        }

        // No styleable element is selected, so the style is created with no settings; passing its
        // name makes the list select it after the refresh.
        return StyleEditAsync(() => editor.CreateStyle(name, new Dictionary<StyleProperty, string?>(), null, null), name);
    }

    [RelayCommand(CanExecute = nameof(CanEdit))]
    private Task NewStyleFromSelectionAsync()
    {
        // The same checks NewStyleAsync makes for taking the formatting, made here so the command
        // reports a missing selection rather than creating an empty style.
        if (editor is not { } doc || SelectedOutlineNode is not { } node || doc.ElementAt(node.Position) is not { } element
            || !TemplateEditor.TakesClass(element))
        {
            StatusText = "Select a paragraph, a heading, a cell or a box. Its look becomes the new style.";
            return Task.CompletedTask;
        }

        // A name already typed is kept; NewStyleAsync still validates it and reports any clash.
        if (NewStyleNameText.Trim().Length == 0) NewStyleNameText = SuggestStyleName();

        return NewStyleAsync();
    }

    [RelayCommand(CanExecute = nameof(CanEdit))]
    private Task UpdateStyleFromSelectionAsync()
    {
        if (editor is null || SelectedOutlineNode is not { } node)
        {
            StatusText = "Select an element with the look its style should take.";
            return Task.CompletedTask;
        }

        // Read before the edit, so the list goes back to the selection's style once the refresh
        // has run.
        string? key = SelectionStyleKey;

        AxtElement? chosen = editor.ElementAt(node.Position);

        // A missing element is not stopped here; it is left to the editor's
        // UpdateStyleFromSelection.
        if (chosen is not null && TemplateEditor.OwnFormatting(chosen).Count == 0)
        {
            StatusText = "The selection has no formatting of its own. Format it first, then update its style.";
            return Task.CompletedTask;
        }

        return StyleEditAsync(() => editor.UpdateStyleFromSelection(node.Position), key);
    }

    [RelayCommand(CanExecute = nameof(IsCustomStyleSelected))]
    private Task RenameStyleAsync()
    {
        StyleItem? item = SelectedStyleItem;
        if (item is not { IsCustom: true } || editor is null) return Task.CompletedTask;
        string name = StyleNameText.Trim();

        // Only an unchanged name is rejected here; any other check on the new name is up to
        // RenameStyle.
        if (name == item.Key)
        {
            StatusText = $"Type a new name for {item.Name} first.";
            return Task.CompletedTask;
        }

        return StyleEditAsync(() => editor.RenameStyle(item.Key, name), name);
    }

    [RelayCommand(CanExecute = nameof(IsCustomStyleSelected))]
    private Task DuplicateStyleAsync()
    {
        StyleItem? item = SelectedStyleItem;
        if (item is not { IsCustom: true } || editor is null) return Task.CompletedTask;

        // The copy is named after the original with "-copy" added, passed through FreeName; for
        // "note" that starts as "note-copy".
        string name = FreeName(item.Key + "-copy");
        return StyleEditAsync(() => editor.DuplicateStyle(item.Key, name), name);
    }

    [RelayCommand(CanExecute = nameof(IsCustomStyleSelected))]
    private Task DeleteStyleAsync()
    {
        StyleItem? item = SelectedStyleItem;
        if (item is not { IsCustom: true } || editor is null) return Task.CompletedTask;

        int uses = editor.CountStyleUses(item.Key);

        // An unused style is deleted at once without asking, and the selection stays on the
        // element.
        if (uses == 0)
        {
            return StyleEditAsync(() => editor.DeleteStyle(item.Key, null), null);
        }

        // The styles to replace it with - the other custom styles left, and no style at all.
        DeleteReplacementChoices.Clear();
        // NoBaseStyle is listed first and picked by default, so confirming without a choice takes
        // the style off the elements.
        DeleteReplacementChoices.Add(NoBaseStyle);
        foreach (StyleItem other in CustomStyleItems.Where(s => s.Key != item.Key))
        {
            DeleteReplacementChoices.Add(other.Key);
        }
        DeleteReplacement = NoBaseStyle;

        // One use reads as "One element"; three uses read as "3 elements".
        DeleteStyleText = uses == 1
            ? $"One element uses {item.Name}. Take the style off them, or give them another style?"
            : $"{uses} elements use {item.Name}. Take the style off them, or give them another style?";
        IsDeleteStylePending = true;
        StatusText = DeleteStyleText;
        StyleFocusRequested?.Invoke(this, "delete");

        return Task.CompletedTask;
    }

    [RelayCommand]
    private Task ConfirmDeleteStyleAsync()
    {
        // Cleared before the guards, so the prompt closes even when nothing is deleted.
        IsDeleteStylePending = false;
        StyleItem? item = SelectedStyleItem;
        if (item is not { IsCustom: true } || editor is null) return Task.CompletedTask;

        // Both a null choice and NoBaseStyle mean that no replacement is given.
        string? replacement = DeleteReplacement is null || DeleteReplacement == NoBaseStyle ? null : DeleteReplacement;
        // The replacement is selected after the refresh; with no replacement, the list falls back
        // to the previous style.
        return StyleEditAsync(() => editor.DeleteStyle(item.Key, replacement), replacement);
    }

    [RelayCommand]
    private void CancelDeleteStyle()
    {
        IsDeleteStylePending = false;
        StatusText = "The style stays.";
    }

    [RelayCommand(CanExecute = nameof(CanEdit))]
    private Task ApplyStyleThemeAsync(string? name)
    {
        // An unknown theme name does nothing and reports nothing.
        if (editor is null || StyleTheme.All.FirstOrDefault(t => t.Name == name) is not { } theme)
        {
            return Task.CompletedTask;
        }

        EndStylePreviewQuietly();
        return StyleEditAsync(() =>
        {
            EditResult? applied = editor.ApplyTheme(theme);
            // A null result means the theme changed nothing; the message is set inside the edit,
            // when that is known.
            if (applied is null) StatusText = $"The template has the style set {theme.Name} already.";
            return applied;
        }, SelectedStyleItem?.Key);
    }

    [RelayCommand]
    private void GoToLinkedSheet(LinkedSheetItem? item)
    {
        if (item is null) return;

        // The linked sheet is selected by its position and the source pane is opened, because its
        // styles are only read here.
        Select(item.Sheet.Position);
        ShowSource = true;
        StatusText = $"The styles of {item.Href} are in that file. Open it to change them; the Designer shows them read-only.";
    }

    // --- The style under the pointer ---------------------------------------

    /// <summary>Shows the pages as they would look with the style applied to the selection.</summary>
    public async Task PreviewStyleAsync(string? key)
    {
        // No preview without a document and a selection, or while any element carries HiddenTag.
        if (editor is null || document is not { } doc || SelectedOutlineNode is not { } node || editor.Tagged(HiddenTag).Count > 0) return;

        // The style's edit, run on a copy of the source - it may throw for a name the
        // template no longer has.
        TemplateEditor? probe = new(editor.Source);

        EditResult? edit;
        try
        {
            BuiltInStyle? builtIn = DocumentStyles.BuiltInOf(key);

            if (builtIn is null)
            {
                edit = probe.ApplyStyle([.. SelectedPositions], key);
            }
            else if (builtIn.ParagraphStyle is { } paragraphStyle && probe.CanSetParagraphStyle(node.Position))
            {
                edit = probe.SetParagraphStyle(node.Position, paragraphStyle);
            }
            else
            {
                edit = null;
            }
        }
        catch (InvalidOperationException)
        {
            // A probe edit that throws this exception just means there is no preview for this key.
            return;
        }

        if (edit is null) return;

        // Each preview takes a new version; a later preview, end or apply bumps it, so this render
        // is dropped if it finishes after them.
        int version = ++stylePreviewVersion;
        PreviewResult rendered;
        try
        {
            rendered = await preview.RenderAsync(DesignRequest(doc with { Source = probe.Source }),
                CancellationToken.None).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Any render failure other than running out of memory leaves the current pages on
            // screen.
            return;
        }

        // A preview with no pages is dropped as well, so the canvas is never cleared to blank.
        if (version != stylePreviewVersion || rendered.Pages.Count == 0) return;

        stylePreviewShown = true;
        Canvas.Load(rendered.Pages);
        StatusText = $"Preview of {documentStyles?.Find(key)?.Name ?? key}. Click to apply it.";
    }

    /// <summary>The pointer left the gallery - restores the document pages, or drops a preview still on its way.</summary>
    public async Task EndStylePreviewAsync()
    {
        // Bumped even when nothing is shown, so a preview still rendering will not appear after
        // the pointer has left.
        stylePreviewVersion++;

        // Without a preview on screen, the document pages are already showing and no render is
        // needed.
        if (!stylePreviewShown) return;

        stylePreviewShown = false;
        await RenderAsync(CancellationToken.None).ConfigureAwait(true);
    }

    /// <summary>
    /// Ends the preview; if one was on screen, the pages are shown again once the last edit
    /// has run, unless that edit changed the source.
    /// </summary>
    public void CancelStylePreview()
    {
        // Read before EndStylePreviewQuietly clears the flag, so it is known whether the pages
        // must come back.
        bool wasShown = stylePreviewShown;
        EndStylePreviewQuietly();

        // The source is captured now to be compared after the pending edit.
        if (wasShown) _ = ShowPagesUnlessEditedAsync(editor?.Source);
    }

    /// <summary>
    /// Renders the pages again after the last edit has landed, unless a new preview is on
    /// screen or the source changed.
    /// </summary>
    private async Task ShowPagesUnlessEditedAsync(byte[]? before)
    {
        // The yield returns to the caller first, so an edit started right after this call has its
        // turn before LastEdit is awaited.
        await Task.Yield();
        await LastEdit.ConfigureAwait(true);

        // The source arrays are compared by reference; a new array means an edit replaced the
        // source, and this render is skipped.
        if (!stylePreviewShown && editor?.Source == before)
        {
            await RenderAsync(CancellationToken.None).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Marks the preview as ended and drops any render in flight, but leaves the canvas as it is.
    /// </summary>
    private void EndStylePreviewQuietly()
    {
        stylePreviewVersion++;
        stylePreviewShown = false;
    }

    /// <summary>Runs the style's edit and keeps the selection on the element it was on when the edit sets none.</summary>
    private Task StyleEditAsync(Func<EditResult?> edit, string? select)
    {
        // The primary element is taken before the edit so that, if it survives, the selection can
        // follow it to its new position.
        AxtElement? primary = SelectedOutlineNode is { } node ? editor?.ElementAt(node.Position) : null;
        // Read once by RefreshStyles, which selects this style in the list and then clears it.
        styleToSelect = select;
        IsDeleteStylePending = false;

        return EditAsync(() =>
        {
            EditResult? result = edit();
            // The selection is moved only when the edit set none and the element is still attached
            // to a document, so a removed element is not selected again.
            if (result is not null && result.Selection is null && primary is not null && primary.Document is not null)
            {
                result = result with { Selection = TemplateEditor.PositionOf(primary) };
            }

            return result;
        });
    }

    private void RefreshStyles()
    {
        byte[]? source = editor?.Source;
        StyleItem? previous = SelectedStyleItem;

        // The styles are read again only when the source is a new array instance or none have been
        // read yet.
        if (!ReferenceEquals(source, stylesSource) || documentStyles is null)
        {
            stylesSource = source;
            documentStyles = editor?.ReadStyles();
            // A style asked for by the last edit wins over the one that was selected before.
            string? keep = styleToSelect ?? previous?.Key;
            styleToSelect = null;

            IReadOnlyList<StyleInfo> styles = documentStyles?.Styles ?? [];
            Dictionary<string, int> uses = editor?.CountClassUses() ?? [];

            // Set while the list is rebuilt and reselected, and reset in finally so an exception
            // cannot leave it on.
            loadingStyle = true;
            bool added;
            try
            {
                added = SyncStyleItems(styles, uses);

                SelectedStyleItem = keep is null ? null : StyleItems.FirstOrDefault(s => s.Key == keep);
            }
            finally
            {
                loadingStyle = false;
            }

            // SelectedStyleItem unchanged - PropertyChanged did not fire - so the fields' controls
            // may have been rebuilt under the old list; fill them again.
            LoadSelectedStyle(ReferenceEquals(previous, SelectedStyleItem));
            // These values depend on the rebuilt list, so their bindings are told to read them
            // again.
            OnPropertyChanged(nameof(SelectedStyleNote));
            OnPropertyChanged(nameof(CanApplySelectedStyle));
            OnPropertyChanged(nameof(ApplySelectedStyleTip));
            RefreshLinkedSheets();

            // Despite its name, added is true for any move, insert, removal, or change that Update
            // reports.
            if (added)
            {
                OnPropertyChanged(nameof(CustomStyleItems));
                StylesChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        else if (styleToSelect is { } keep)
        {
            styleToSelect = null;
            SelectedStyleItem = StyleItems.FirstOrDefault(s => s.Key == keep) ?? SelectedStyleItem;
        }

        string? selectionKey = SelectionStyleKey;
        // Each row is flagged by whether it is the selected element's style, on every refresh,
        // because the selection can change without the source changing.
        foreach (StyleItem style in StyleItems) style.IsSelectionStyle = style.Key == selectionKey;
        OnPropertyChanged(nameof(SelectionStyleKey));

        OnPropertyChanged(nameof(CanEditSelectedStyle));
        // Whether these commands can run depends on the editor, the selection and the styles, all
        // of which may have just changed.
        NewStyleCommand.NotifyCanExecuteChanged();
        NewStyleFromSelectionCommand.NotifyCanExecuteChanged();
        UpdateStyleFromSelectionCommand.NotifyCanExecuteChanged();
        ApplyStyleThemeCommand.NotifyCanExecuteChanged();
        ApplyStyleChangesCommand.NotifyCanExecuteChanged();
        ApplySelectedStyleCommand.NotifyCanExecuteChanged();
        ResetStyleCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Updates the list in place, so the selection stays on its row. Rows are reused, moved
    /// into order, added or removed as little as will do; returns whether the list changed.
    /// </summary>
    private bool SyncStyleItems(IReadOnlyList<StyleInfo> styles, Dictionary<string, int> uses)
    {
        bool added = false;

        // Works from the front: after step i, the first i+1 rows match styles. For rows [a,b,c]
        // and styles [b,c], b moves to index 0, giving [b,a,c], then c moves to index 1, giving
        // [b,c,a], and the trim below removes a.
        for (int i = 0; i < styles.Count; i++)
        {
            StyleInfo info = styles[i];
            // Use counts are kept only for custom styles; built-in styles always show zero.
            int count = info.IsCustom ? uses.GetValueOrDefault(info.Key) : 0;

            if (i < StyleItems.Count && StyleItems[i].Key == info.Key)
            {
                // A row already in place is updated, and it counts as a change only if Update
                // reports one.
                added |= StyleItems[i].Update(info, count);
                continue;
            }

            int existing = -1;
            // Only rows after i are searched, since the rows before i are already settled.
            for (int j = i + 1; j < StyleItems.Count; j++)
            {
                if (StyleItems[j].Key != info.Key) continue;
                existing = j;
                break;
            }

            if (existing >= 0)
            {
                StyleItems.Move(existing, i);
                // Update's result is ignored here because a move already counts as a change.
                StyleItems[i].Update(info, count);
            }
            else
            {
                StyleItems.Insert(i, new StyleItem(info, count));
            }

            added = true;
        }

        // The styles removed since.
        while (StyleItems.Count > styles.Count)
        {
            StyleItems.RemoveAt(StyleItems.Count - 1);
            added = true;
        }

        return added;
    }
}
