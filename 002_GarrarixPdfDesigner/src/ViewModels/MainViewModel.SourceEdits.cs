using System.Collections.Immutable;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Garrarix.Pdf;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Garrarix.Pdf.Designer.Editing;
using Garrarix.Pdf.Designer.Services;
using AvaloniaEdit.Document;
using AvaloniaEdit.Editing;
using AvaloniaEdit.Rendering;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Garrarix.Pdf.Designer.ViewModels;

/// <summary>The state of the open template, the preview, and the source text.</summary>
public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Type text into the Source editor, and the preview changes when you stop typing.
    /// </summary>
    public void EditSource(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        TemplateDocument? current = document;
        // Nothing is open, or the text is unchanged: no draft, no modified flag, no render.
        if (current is null || string.Equals(text, SourceText, StringComparison.Ordinal))
        {
            return;
        }
        // Build the edited template only once the "no change" guards above have passed.
        document = current with { Source = Encoding.UTF8.GetBytes(text) };
        SourceText = text;
        IsModified = true;
        // Not awaited: ApplyEditAsync collapses a burst of calls into one layout.
        _ = ApplyEditAsync();
    }

    [RelayCommand]
    private async Task AddFontAsync(CancellationToken cancellationToken)
    {
        if (fonts is null)
        {
            return;
        }
        OpenedFile? file;
        try
        {
            file = await files.OpenAsync(DesignerFileType.Font, cancellationToken).ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StatusText = "Cannot open the font file: " + ex.Message;
            return;
        }
        // Null means the user closed the picker without a choice.
        if (file is null)
        {
            return;
        }
        string family;
        bool kept;
        try
        {
            (family, kept) = fonts.Add(file.Name, file.Content);
        }
        catch (InvalidDataException ex)
        {
            StatusText = ex.Message;
            return;
        }
        // kept is false when the font store did not keep the file, so the font lasts only for this
        // session.
        string where = kept ? string.Empty : ". It works until you close the Designer: the storage cannot keep a file this large";
        string report = await RenderAsync(cancellationToken).ConfigureAwait(true);
        StatusText = "Added the font " + family + " from " + file.Name + where + report;
    }

    [RelayCommand]
    private async Task RemoveFontAsync(DesignerFontFamily family, CancellationToken cancellationToken)
    {
        // Bundled families cannot be removed. A false Remove means the font was not there, so
        // there is nothing to render again.
        if (fonts is null || family is null || family.IsBundled || !fonts.Remove(family.Name))
        {
            return;
        }
        // Read the name before the render awaits.
        string name = family.Name;
        string report = await RenderAsync(cancellationToken).ConfigureAwait(true);
        StatusText = "Removed the font " + name + report;
    }

    [RelayCommand]
    private async Task OpenFromUrlAsync(string? address, CancellationToken cancellationToken)
    {
        // A passed address wins over the text box, and spaces at either end are ignored.
        string typed = (address ?? TemplateUrl).Trim();
        if (typed.Length == 0)
        {
            StatusText = "Type the web address of an AXT file first.";
            return;
        }
        // Only absolute http and https addresses are accepted.
        if (!Uri.TryCreate(typed, UriKind.Absolute, out Uri? uri) || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
        {
            StatusText = "This is not a web address: " + typed + ". It starts with https://.";
            return;
        }
        await OpenUrlAsync(uri, cancellationToken).ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task RestoreDraftAsync(CancellationToken cancellationToken)
    {
        Draft? found = drafts.Load();
        if (found is null)
        {
            PendingDraft = null;
            return;
        }
        // A draft of a built-in template keeps the starter data and companions it was
        // built on. A draft of an imported template has none.
        NewTemplate? kit = found.TemplateId is null || TemplateLibrary.Find(found.TemplateId) is not { } choice ? null : TemplateLibrary.Create(choice);
        BeginTab(found.Name);
        // Stop a keystroke wait from the previous template, so it does not lay out and report
        // after the swap.
        CancelPendingEdit();
        document = new TemplateDocument(found.Name, Encoding.UTF8.GetBytes(found.Source))
        {
            IsUntitled = true,
            TemplateId = found.TemplateId,
            Companions = kit?.Companions ?? new Dictionary<string, string>(),
        };
        data = kit?.Data is { } sample ? new DataFile(DataSet.Parse(sample.Name, sample.Content), null, null) : null;
        CurrentFile = new OpenedFile(found.Name, document.Source);
        ShowSourceText();
        // A restored draft has no saved copy, so it opens as untitled and modified.
        savedSource = null;
        IsModified = true;
        // Selects the first record, or -1 when the kit brought no data.
        ShowRecords(0);
        // The offer is answered; the stored draft stays until the template is saved or discarded.
        PendingDraft = null;
        string report = await RenderAsync(cancellationToken).ConfigureAwait(true);
        StatusText = "Restored the draft of " + found.Name + report;
    }

    [RelayCommand]
    private void DiscardDraft()
    {
        drafts.Clear();
        PendingDraft = null;
        StatusText = "Discarded the draft.";
    }

    private async Task OpenUrlAsync(Uri address, CancellationToken cancellationToken)
    {
        StatusText = "Downloading " + address + "...";
        OpenedFile file;
        try
        {
            file = await UrlLoader.LoadAsync(address, cancellationToken).ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StatusText = "Cannot open " + address + ": " + ex.Message;
            return;
        }
        // Clears the bookmark, so the download is not tied to a local file.
        await OpenFileAsync(file with { Bookmark = null }, cancellationToken, sourceUrl: address.AbsoluteUri).ConfigureAwait(true);
    }

    /// <summary>
    /// Waits a beat after the last keystroke, then lays out. A burst of typing does the
    /// work once: each keystroke clears the earlier wait and starts another.
    /// </summary>
    private async Task ApplyEditAsync()
    {
        CancelPendingEdit();
        var edit = new CancellationTokenSource();
        // Publish the source before waiting, so the next keystroke's CancelPendingEdit reaches
        // this wait.
        pendingEdit = edit;
        try
        {
            if (EditDelay > TimeSpan.Zero)
            {
                await Task.Delay(EditDelay, edit.Token).ConfigureAwait(true);
            }
        }
        catch (OperationCanceledException)
        {
            // A newer edit, a template change, or loading a file replaced this wait.
            return;
        }
        // Task.Delay is skipped when EditDelay is zero, so no cancellation is thrown. Check again
        // here, and check that no newer edit has taken the slot.
        if (edit.IsCancellationRequested || !ReferenceEquals(pendingEdit, edit) || document is null)
        {
            return;
        }
        // This keystroke is laid out now; the layout below has nothing left to keep.
        pendingEdit = null;
        await LayOutSourceEditAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Lays out a source edit that is still waiting for <see cref="ApplyEditAsync"/>.
    /// </summary>
    private async Task ApplyPendingEditAsync()
    {
        // Lays out only when a keystroke is still waiting: it cancels that wait and does the work
        // now.
        if (pendingEdit is null)
        {
            return;
        }
        CancelPendingEdit();
        await LayOutSourceEditAsync().ConfigureAwait(true);
    }

    private async Task LayOutSourceEditAsync()
    {
        TemplateDocument? template = document;
        if (template is null)
        {
            return;
        }
        SyncEditor();
        RebuildOutline();
        // KeepDraft runs only for modified templates, and stores the draft as a side effect. The
        // note is added only when storing fails.
        string note = IsModified && !KeepDraft(template) ? ". The draft is too large to keep: save the template" : string.Empty;
        string report = await RenderAsync(CancellationToken.None).ConfigureAwait(true);
        StatusText = "Edited " + template.Name + report + note;
    }

    /// <summary>
    /// Asks what to do with edits that are not saved, once. Returns true when
    /// <paramref name="action"/> can replace the template, false when the user keeps
    /// editing. <paramref name="action"/> is a sentence fragment: "open another template".
    /// </summary>
    /// <remarks>
    /// A second request while this one waits fails the earlier request the way answering
    /// "Keep Editing" does, and then asks the question of its own.
    /// </remarks>
    private async Task<bool> ConfirmReplaceAsync(string action, CancellationToken cancellationToken)
    {
        if (!IsModified || document is not { } template)
        {
            return true;
        }
        // The draft is stored before asking, so the edits survive whatever happens to the prompt.
        // False means it was too large to store.
        bool keepable = KeepDraft(template);
        PendingDraft = drafts.Load();
        // A newer request fails the earlier one with Keep Editing, so only one caller goes on to
        // replace the template.
        unsavedAnswer?.TrySetResult(UnsavedChoice.KeepEditing);
        // Continuations run asynchronously so that an earlier waiter resumes after this request is
        // set up, not inside TrySetResult.
        var answer = new TaskCompletionSource<UnsavedChoice>(TaskCreationOptions.RunContinuationsAsynchronously);
        unsavedAnswer = answer;
        UnsavedPrompt = template.Name + " has edits that are not saved. Save them before you " + action + "?" +
            (keepable ? string.Empty : " The template is too large to keep as a draft.");
        UnsavedChoice choice;
        try
        {
            // Cancelling counts as Keep Editing, and the registration is dropped once the answer
            // is in.
            using (cancellationToken.Register(() => answer.TrySetResult(UnsavedChoice.KeepEditing)))
            {
                choice = await answer.Task.ConfigureAwait(true);
            }
        }
        finally
        {
            // Clear the prompt only if it is still ours; a newer request owns the prompt it has
            // just shown.
            if (ReferenceEquals(unsavedAnswer, answer))
            {
                unsavedAnswer = null;
                UnsavedPrompt = null;
            }
        }
        // The user may have opened another template while the prompt waited. Saving or discarding
        // would then act on the wrong template, so the answer only decides whether the caller goes
        // on.
        if (!ReferenceEquals(template, document) && document is not null)
        {
            // Another template is open now: only Keep Editing stops the caller.
            return choice is not UnsavedChoice.KeepEditing;
        }
        switch (choice)
        {
            case UnsavedChoice.Save:
                await SaveAsync(cancellationToken).ConfigureAwait(true);
                // A save can fail or be cancelled and leave IsModified set; the caller then stops.
                return !IsModified;
            case UnsavedChoice.Discard:
                drafts.Clear();
                PendingDraft = null;
                return true;
            default:
                StatusText = "Kept the edits of " + template.Name + ".";
                return false;
        }
    }

    [RelayCommand]
    private void SaveEdits() => unsavedAnswer?.TrySetResult(UnsavedChoice.Save);

    [RelayCommand]
    private void DiscardEdits() => unsavedAnswer?.TrySetResult(UnsavedChoice.Discard);

    [RelayCommand]
    private void KeepEditing() => unsavedAnswer?.TrySetResult(UnsavedChoice.KeepEditing);

    private void CancelPendingEdit()
    {
        pendingEdit?.Cancel();
        pendingEdit = null;
    }

    /// <summary>Keep the edits of <paramref name="template"/> so a later start can offer to restore them.</summary>
    private bool KeepDraft(TemplateDocument template) => drafts.Save(new Draft(template.Name, SourceText)
    {
        SavedAt = DateTimeOffset.Now,
        TemplateId = template.TemplateId,
    });

    /// <summary>Remove the stored draft when its text is the source shown now.</summary>
    private void DropDraftOfActive()
    {
        // A draft with different text, such as another template's, is kept.
        if (drafts.Load() is { } current && string.Equals(current.Source, SourceText, StringComparison.Ordinal))
        {
            drafts.Clear();
            PendingDraft = null;
        }
    }

    /// <summary>
    /// Cancels the waiting layout without rendering, but still stores the draft, so typed text is
    /// not lost.
    /// </summary>
    private void FlushPendingEdit()
    {
        if (pendingEdit is null)
        {
            // Nothing is waiting to be laid out.
            return;
        }
        CancelPendingEdit();
        if (IsModified && document is { } template)
        {
            KeepDraft(template);
        }
    }

    private void RebuildOutline()
    {
        SelectedOutlineNode = null;
        Outline.Clear();
        foreach (OutlineNode node in OutlineNode.Build(SourceText))
        {
            Outline.Add(node);
        }
    }

    private void RefreshFonts()
    {
        DesignerFontFamilies.Clear();
        foreach (DesignerFontFamily family in fonts?.Families ?? [])
        {
            DesignerFontFamilies.Add(family);
        }
    }

    private bool CanExportDocument() => HasDocument;

    private async Task ShowRecordAsync(int index)
    {
        // An index past the list shows an empty label instead of throwing.
        string label = index < Records.Count ? Records[index] : string.Empty;
        string report = await RenderAsync(CancellationToken.None).ConfigureAwait(true);
        StatusText = "Showing " + label + report;
    }

    private void SelectAt(int pageNumber, double x, double y)
    {
        // A miss on the page clears the selection instead of keeping the old node.
        FocusPage(pageNumber);
        if (SelectableAt(pageNumber, x, y) is { } position && OutlineNode.Find(Outline, position) is { } node)
        {
            SelectFromCanvas(node);
        }
        else
        {
            SelectedOutlineNode = null;
        }
    }

    /// <summary>One render request. Captures the template, the shown record, and the resources.</summary>
    private PreviewRequest Request(TemplateDocument template) => new(template.Source, template.Name)
    {
        Data = ShownRecord(template),
        Companions = template.Companions,
        Resources = new Dictionary<string, byte[]>(assets, StringComparer.Ordinal),
        Fonts = FontCatalog.FontSet(),
    };

    /// <summary>
    /// The Design request for <paramref name="template"/>: the shown record, with stand-ins
    /// for the fields that have no data behind them, and the design marks shown.
    /// </summary>
    private PreviewRequest DesignRequest(TemplateDocument template)
    {
        JsonElement? shown = ShownRecord(template);
        DataSchema designSchema = Schema(template);
        JsonElement? record = designSchema.Fill(shown, out IReadOnlySet<string> filled, out IReadOnlySet<DataSchemaNode> stoodIn);
        byte[] designSource = PreviewSource(template);
        IReadOnlyDictionary<string, string> designCompanions = template.Companions;
        if (stoodIn.Count > 0)
        {
            // Mark the stand-ins in the source and in each companion.
            string decoded = TemplatePreview.Decode(designSource);
            string text = designSchema.DesignSource(string.Empty, decoded, stoodIn);
            // Re-encode only when DesignSource handed back a new string.
            if (!ReferenceEquals(text, decoded))
            {
                designSource = Encoding.UTF8.GetBytes(text);
            }
            designCompanions = designCompanions.ToDictionary(
                    static pair => pair.Key,
                    pair => designSchema.DesignSource(pair.Key, pair.Value, stoodIn),
                    StringComparer.Ordinal);
        }
        return new PreviewRequest(designSource, template.Name)
        {
            Data = record,
            Companions = designCompanions,
            StandIns = filled,
            ShowDesignMarks = true,
            Resources = new Dictionary<string, byte[]>(assets, StringComparer.Ordinal),
            Fonts = FontCatalog.FontSet(),
        };
    }

    /// <summary>The record rendered right now, or null when the template renders without data.</summary>
    private JsonElement? ShownRecord(TemplateDocument template) => ShowSampleData && data is { Set.Records: { } records } && SelectedRecordIndex >= 0 && SelectedRecordIndex < records.Count
        ? DataSet.Bind(records[SelectedRecordIndex], SourceText, template.Companions)
        : null;

    /// <summary>Reloads the source box from the template, keeping the selection.</summary>
    private void ShowSourceText()
    {
        LoadEditor();
        ShowSourceText(SelectedOutlineNode?.Position);
    }

    /// <summary>
    /// Loads the current template source, rebuilds the outline, and re-selects the node
    /// at <paramref name="selected"/> when it is still there; otherwise the selection clears.
    /// </summary>
    private void ShowSourceText(SourcePosition? selected)
    {
        SyncEditor();
        // With nothing open, the text is empty. Otherwise the editor's text wins, and the stored
        // bytes are decoded only when there is no editor.
        SourceText = document is null ? string.Empty : editor?.Text ?? TemplatePreview.Decode(document.Source);
        // Capture the extra selections and the expanded nodes before the outline is cleared, or
        // they are lost.
        IReadOnlyList<SourcePosition> other = editor?.Tagged(SelectionTag) ?? [];
        var expandBefore = ExpandedPositions();
        // The flag stays set only while the tree is rebuilt, and the finally clears it even if the
        // rebuild throws.
        rebuildingOutline = true;
        try
        {
            SelectedOutlineNode = null;
            Outline.Clear();
            foreach (OutlineNode built in OutlineNode.Build(SourceText))
            {
                Outline.Add(built);
            }
            RestoreExpanded(expandBefore);
            ApplyOutlineFilter();
        }
        finally
        {
            rebuildingOutline = false;
        }
        // Problem squiggles and find marks both hang on the newly loaded text.
        RefreshMarks();
        RefreshProblemMarks();
        RefreshFieldTree();
        if (selected is { } position && OutlineNode.Find(Outline, position) is { } node)
        {
            node.ExpandParents();
            // A tree change built without a click is not a selection the user picked.
            selectingFromCanvas = true;
            keepOtherSelection = true;
            otherSelected.Clear();
            // The extra selections come back only if the main one was among them, and only those
            // still in the new outline.
            if (other.Contains(position))
            {
                otherSelected.AddRange(other.Where(p => p != position && OutlineNode.Find(Outline, p) is not null));
            }
            try
            {
                SelectedOutlineNode = node;
            }
            finally
            {
                selectingFromCanvas = false;
                keepOtherSelection = false;
            }
        }
        else
        {
            // The old position is gone: clear the selection and the properties.
            otherSelected.Clear();
            UpdateProperties(null);
            OnSelectionSetChanged(scroll: false);
        }
        RefreshDocumentSettings();
        OnPropertyChanged(nameof(DocumentTitle));
    }

    /// <summary>Lists the problems of the last render.</summary>
    private void ShowProblems(IReadOnlyList<PreviewDiagnostic> problems)
    {
        Problems.Clear();
        foreach (PreviewDiagnostic problem in problems)
        {
            Problems.Add(problem);
        }
        BuildProblemItems();
        OnPropertyChanged(nameof(HasProblems));
    }

    private void ShowRecords(int selected)
    {
        Records.Clear();
        if (data is not null)
        {
            foreach (string label in data.Set.Labels)
            {
                Records.Add(label);
            }
        }
        updatingRecords = true;
        try
        {
            // Passing through -1 tells the chooser of the index even when it stays the same: its
            // binding passes on only a changed value, and the refilled list left it without one.
            SelectedRecordIndex = -1;
            // No data gives -1. A negative request is raised to 0, the first record.
            SelectedRecordIndex = data is null ? -1 : Math.Max(0, selected);
        }
        finally
        {
            updatingRecords = false;
        }
        OnDataChanged();
    }

    private void OnDataChanged()
    {
        RefreshSampleDataText();
        RefreshFieldTree();
        OnPropertyChanged(nameof(HasData));
        OnPropertyChanged(nameof(HasManyRecords));
        OnPropertyChanged(nameof(DataName));
    }

    /// <summary>Reads the data file again when it changed on disk, and lays the pages out with it.</summary>
    public async Task CheckForChangesAsync()
    {
        if (data is not { Bookmark: { } bookmark } current) return;
        var (newer, modified, unseen) = await ReadIfChangedAsync(bookmark, current.Modified, CancellationToken.None).ConfigureAwait(true);
        if (newer is not null) await OpenDataAsync(newer, CancellationToken.None).ConfigureAwait(true);
        if (unseen is not null) StatusText = unseen;
        // The time is kept even when the read failed to parse, so the same change is not read again.
        if (modified is not null && data is { } now && now.Bookmark == bookmark) data = now with { Modified = modified };
    }

    private async Task<(OpenedFile? newer, DateTimeOffset? modified, string? unseen)> ReadIfChangedAsync(
        string? bookmark, DateTimeOffset? known, CancellationToken cancellationToken)
    {
        DateTimeOffset? modified = await TryGetModifiedAsync(bookmark, cancellationToken).ConfigureAwait(true);
        // Unknown or unchanged time: do not read the file.
        if (modified is null || modified == known)
        {
            return (null, null, null);
        }
        try
        {
            OpenedFile content = await files.OpenBookmarkAsync(bookmark, cancellationToken).ConfigureAwait(true);
            return (content, modified, null);
        }
        catch (FileTooLargeException ex)
        {
            // The file outgrew the limit: keep it out of the document, and say that the
            // change was seen so the next poll does not report the same file again.
            return (null, modified, ex.Message);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // A failed read reports no time, so the change is not marked seen and the next poll
            // tries again.
            return (null, null, null);
        }
    }

    private async Task<DateTimeOffset?> TryGetModifiedAsync(string? bookmark, CancellationToken cancellationToken)
    {
        try
        {
            return await files.GetModifiedAsync(bookmark, cancellationToken).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>Add a file to the recent list, and say where that could not be done.</summary>
    private string Remember(RecentFile file)
    {
        string note = string.Empty;
        try
        {
            recentFiles.Add(file);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Starts with ". " so the caller can append it to its own sentence.
            note = ". The recent files list was not saved: " + ex.Message;
        }
        RefreshRecentFiles();
        return note;
    }

    private void Forget(RecentFile file)
    {
        try
        {
            recentFiles.Remove(file);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StatusText = "The recent files list was not saved: " + ex.Message;
        }
        RefreshRecentFiles();
    }

    private void RefreshRecentFiles()
    {
        RecentFiles.Clear();
        foreach (RecentFile file in recentFiles.Items)
        {
            RecentFiles.Add(new RecentFileItem(file));
        }
        OnPropertyChanged(nameof(HasRecentFiles));
    }

    private static string ReadVersion(Assembly assembly) => VersionOf(InformationalVersion(assembly));

    private static string ReadBuild(Assembly assembly) => BuildOf(InformationalVersion(assembly));

    /// <summary>
    /// The release tag: the informational version minus its <c>+&lt;commit&gt;</c>
    /// suffix.
    /// </summary>
    internal static string VersionOf(string informationalVersion)
    {
        // "1.4.2+abcdef1234567.20" gives "1.4.2". With no '+', the whole string is returned.
        int suffix = informationalVersion.IndexOf('+', StringComparison.Ordinal);
        return suffix < 0 ? informationalVersion : informationalVersion[..suffix];
    }

    /// <summary>
    /// The commit the build came from: the hash of the informational version,
    /// cut to its first 8 characters, or empty when it has none.
    /// </summary>
    /// <remarks>
    /// The hash sits after the <c>+</c> and ends at the first dot that follows it.
    /// </remarks>
    internal static string BuildOf(string informationalVersion)
    {
        // "1.4.2+abcdef1234567.20": the text after '+' up to the dot is "abcdef1234567", cut to
        // "abcdef12".
        int suffix = informationalVersion.IndexOf('+', StringComparison.Ordinal);
        if (suffix < 0)
        {
            return string.Empty;
        }
        string hash = informationalVersion[(suffix + 1)..];
        int mark = hash.IndexOf('.', StringComparison.Ordinal);
        hash = mark < 0 ? hash : hash[..mark];
        // Math.Min keeps a hash shorter than 8 characters whole instead of throwing.
        return hash[..Math.Min(8, hash.Length)];
    }

    /// <summary>
    /// Falls back to the assembly version, then to "unknown", so callers never get null.
    /// </summary>
    private static string InformationalVersion(Assembly assembly) =>
        assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ??
        assembly.GetName().Version?.ToString() ?? "unknown";

    /// <summary>Whether the pages show the selected record instead of the placeholders.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SampleDataStatus), nameof(SampleDataTip))]
    public partial bool ShowSampleData { get; set; }

    /// <summary>What Show with sample data is showing, for the checkbox tip.</summary>
    public string SampleDataStatus => ShowSampleData ? "Sample data: on" : "Sample data: off";

    /// <summary>Says what the Show with sample data checkbox is doing, and what a click changes.</summary>
    public string SampleDataTip => ShowSampleData
        ? "Show with sample data is on: the pages show the selected record. Click to show the template with its placeholders."
        : "Show with sample data is off: the pages show the template with its placeholders. Click to show the selected record.";

    /// <summary>The text of the sample data.</summary>
    [ObservableProperty]
    public partial string SampleDataText { get; private set; } = string.Empty;

    /// <summary>What is wrong with the sample data, or empty.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSampleDataProblem))]
    public partial string SampleDataProblem { get; private set; } = string.Empty;

    /// <summary>
    /// Empty means the sample data has no problem.
    /// </summary>
    public bool HasSampleDataProblem => SampleDataProblem.Length > 0;

    [ObservableProperty]
    public partial bool AutoSyncData { get; set; }
}
