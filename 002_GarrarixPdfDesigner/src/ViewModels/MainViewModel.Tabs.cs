using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Garrarix.Pdf.Designer.Editing;
using Garrarix.Pdf.Designer.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Garrarix.Pdf.Designer.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    [RelayCommand(CanExecute = nameof(HasDocument))]
    private void RevealTab(DocumentTab? tab)
    {
        // Passing no tab means the active tab.
        tab ??= ActiveTab;
        if (tab is null)
        {
            return;
        }
        var folder = tab.Folder;
        if (RevealFile == null || folder is not { Length: > 0 })
        {
            StatusText = RevealFile == null
                ? "This platform has no file manager to show the file in."
                : tab.Title + " has no folder yet. Save it first.";
            return;
        }
        try
        {
            // The tab's title is the file name within its folder.
            RevealFile(Path.Combine(folder, tab.Title));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            StatusText = "Cannot show the file: " + ex.Message;
        }
    }
    /// <summary>Puts a tab in another place, and records the session unless told not to.</summary>
    public void MoveTab(DocumentTab tab, int index, bool keep = true)
    {
        ArgumentNullException.ThrowIfNull(tab);
        var at = Tabs.IndexOf(tab);
        if (at < 0)
        {
            return;
        }
        // The index is clamped into range. For example, with 5 tabs a request for 9 moves the tab
        // to 4, and -1 moves it to 0. Count is at least 1 here because the tab was found.
        var target = Math.Clamp(index, 0, Tabs.Count - 1);
        if (target == at)
        {
            return;
        }
        Tabs.Move(at, target);
        if (keep)
        {
            SaveSession();
        }
    }

    /// <summary>
    /// Show the page, the template markup, or both. Deliberately separate from the Source
    /// menu toggle (ShowSource), which keeps its old meaning for the rest of the code.
    /// </summary>
    [RelayCommand]
    private void SetViewMode(DocumentViewMode mode)
    {
        var tab = ActiveTab;
        if (tab != null)
        {
            // An unchanged mode returns before notifying or saving the session. With no active
            // tab, the views are still notified and the session written.
            if (tab.ViewMode == mode)
            {
                return;
            }
            tab.ViewMode = mode;
        }
        OnViewModeChanged();
        SaveSession();
    }

    /// <summary>
    /// Flips the orientation of the split between the page and the source, and switches to
    /// the split view when it is not showing.
    /// </summary>
    [RelayCommand]
    private void ToggleSplitOrientation()
    {
        IsSplitVertical = !IsSplitVertical;
        if (ViewMode != DocumentViewMode.Split)
        {
            SetViewMode(DocumentViewMode.Split);
        }
    }

    [RelayCommand]
    private void SavePromptSave() => AnswerSavePrompt(SavePromptAnswer.Save);

    [RelayCommand]
    private void SavePromptDiscard() => AnswerSavePrompt(SavePromptAnswer.Discard);

    [RelayCommand]
    private void SavePromptCancel() => AnswerSavePrompt(SavePromptAnswer.Cancel);

    /// <summary>The selected markup, ready to drop on another tab as a toolbox item.</summary>
    public ToolboxItem? TakeSelectionForOtherTab()
    {
        var markup = SelectedMarkup();
        if (markup is null)
        {
            return null;
        }
        NoteCopy(markup);
        // Kept in a field so IsFromOtherTab can recognise this instance by reference when it is
        // dropped.
        crossTabItem = new ToolboxItem(SelectedOutlineNode is { } node ? "<" + node.Name + ">" : "Copied element", string.Empty, [markup.Trim()]);
        return crossTabItem;
    }

    /// <summary>
    /// Only the exact item handed out by TakeSelectionForOtherTab counts. A copy whose tab has
    /// closed holds a null tab, so it counts as coming from another tab whenever a tab is active.
    /// </summary>
    private bool IsFromOtherTab(ToolboxItem item) => ReferenceEquals(item, crossTabItem) && copied is { } copy && !ReferenceEquals(copy.Tab, ActiveTab);

    /// <summary>Drops the markup copied on another tab here, with that tab's styles and
    /// pictures when it has any, and on its own otherwise.</summary>
    private async Task DropFromOtherTabAsync(ToolboxItem item, SourcePosition? target, DropPlacement placement)
    {
        var markup = item.Markup[0];
        // With no styles or pictures to bring, the markup is inserted plainly. Nothing is inserted
        // while there is no editor.
        if (!await PasteFromOtherTabAsync(markup, target, placement).ConfigureAwait(true) && editor is not null)
        {
            var roots = TemplateEditor.RootNames([markup]);
            var label = roots.Count > 0 ? "Paste <" + roots[0] + ">" : "Paste";
            await EditAsync(() => editor.Insert(label, [markup], target, placement)).ConfigureAwait(true);
        }
    }

    /// <summary>Selects the element at an offset (the marker in the source view).</summary>
    public void SelectFromSource(int offset)
    {
        if (editor?.ElementAround(offset) is SourcePosition position
            && OutlineNode.Find(Outline, position) is { } node && node != SelectedOutlineNode)
        {
            // Parents are expanded so the selected node is visible in the outline.
            node.ExpandParents();
            // Set only around the assignment and reset in finally, so a throw from the selection
            // handlers cannot leave it on.
            selectingFromSource = true;
            try
            {
                SelectedOutlineNode = node;
            }
            finally
            {
                selectingFromSource = false;
            }
        }
    }

    /// <summary>
    /// Works through the unsaved tabs on exit, one prompt per tab, and returns whether
    /// closing may continue. The session is written afterwards, minus the ones that were
    /// discarded: a closed designer's last state is the one that comes back. Call only when
    /// <see cref="HasUnsavedChanges"/> is true.
    /// </summary>
    public async Task<bool> ConfirmExitAsync()
    {
        discardedOnExit.Clear();
        // The loop walks a copy because activating and saving can change Tabs. The Contains check
        // skips a tab removed along the way.
        foreach (var tab in Tabs.ToList())
        {
            if (!Tabs.Contains(tab) || !IsTabModified(tab))
            {
                continue;
            }
            await ActivateTabAsync(tab).ConfigureAwait(true);
            var answer = await AskSaveAsync(tab).ConfigureAwait(true);
            if (answer == SavePromptAnswer.Cancel)
            {
                // Emptied on Cancel because SaveSession leaves out every tab still on this list. A
                // cancelled exit must not drop unsaved documents from the next session.
                discardedOnExit.Clear();
                return false;
            }
            if (answer == SavePromptAnswer.Save)
            {
                await SaveCommand.ExecuteAsync(null).ConfigureAwait(true);
                // After Save the same tab must still be active and unmodified. Anything else means
                // the save was cancelled or failed, so exit stops. The discard list is emptied so
                // a later session write keeps every tab.
                if (ActiveTab != tab || IsModified)
                {
                    discardedOnExit.Clear();
                    return false; // the save did not go through: the designer stays open
                }
            }
            else
            {
                // Its draft goes too, as when the tab is closed with Don't save: it is the active tab here.
                discardedOnExit.Add(tab);
                DropDraftOfActive();
            }
        }
        // Written once all answers are in, so the tabs discarded here are left out of the session.
        SaveSession();
        return true;
    }

    /// <summary>Records the tabs and what they were showing, so the next start can open
    /// where the last one ended. A document that has no file yet is written into the
    /// session in full - a closed app's last state is the only copy it has. Content over
    /// the session limits is left out.</summary>
    public void SaveSession()
    {
        // See RestoreSessionAsync: the restore writes the session itself when it ends.
        if (restoringSession)
        {
            return;
        }
        var tabs = new List<SessionTab>();
        var written = 0;
        foreach (var tab in Tabs)
        {
            var active = ReferenceEquals(tab, ActiveTab);
            // Only the active tab's document lives in the fields. Other tabs are read from their
            // parked state, and a tab with neither is left out of the session.
            var state = active ? null : parked.GetValueOrDefault(tab);
            if ((active ? document : state?.Document) is not { } current)
            {
                continue;
            }
            string? content = null;
            // Only documents with no bookmark, and samples, carry their markup. A bookmarked file
            // is reopened from disk instead.
            if (current.Bookmark is null || current.IsSample)
            {
                // Discarded at exit: the next start shows the file as it last was saved -
                // nothing at all when it never was.
                if (discardedOnExit.Contains(tab))
                {
                    continue;
                }
                var text = TemplatePreview.Decode(current.Source);
                // A document over MaxSessionContent, or one that would push the running total past
                // MaxSessionTotal, is left out of the session entirely. A smaller one after it may
                // still fit, so the order of Tabs decides which survive.
                if (text.Length > MaxSessionContent || written + text.Length > MaxSessionTotal)
                {
                    continue;
                }
                written += text.Length;
                content = text;
            }
            // IsModified is recorded only with content, since a tab written without content has
            // nothing unsaved to rebuild.
            tabs.Add(new SessionTab(current.Name)
            {
                Folder = active ? CurrentFile?.Folder : state!.File?.Folder,
                Bookmark = current.IsSample ? null : current.Bookmark,
                Content = content,
                IsUntitled = current.IsUntitled || current.IsSample,
                TemplateId = current.TemplateId,
                SourceUrl = current.SourceUrl,
                IsModified = content is not null && IsTabModified(tab),
                ViewMode = tab.ViewMode.ToString(),
                SplitVertical = tab.IsSplitVertical,
                IsActive = active
            });
        }
        settings.OpenTabs = tabs;
    }

    /// <summary>Pastes copied markup into the active tab. When it came from another tab its
    /// styles and pictures come along, as one undo step. What was brought is reported in
    /// one line of the status bar. False when the markup has no copy attached, so the
    /// caller pastes it alone.</summary>
    private async Task<bool> PasteFromOtherTabAsync(string text, SourcePosition? target, DropPlacement placement)
    {
        // The last condition reads "no styles and no pictures", because && binds tighter than ||.
        // A copy from this same tab, or text that no longer matches what was copied, also returns
        // false so the caller pastes plainly.
        if (copied is not { } copy || editor is null || ReferenceEquals(copy.Tab, ActiveTab)
            || !string.Equals(copy.Markup.Trim(), text.Trim(), StringComparison.Ordinal)
            || copy.Styles.Count == 0 && copy.Pictures.Count == 0)
        {
            return false;
        }
        var roots = TemplateEditor.RootNames([text.Trim()]);
        var label = roots.Count > 0 ? "Paste <" + roots[0] + ">" : "Paste";
        PasteResult? pasted = null;
        await EditAsync(() =>
        {
            // A picture that will land under another name here (see BringPicturesAsync) is
            // referred to by that name in the markup placed.
            var markup = text.Trim();
            var moved = copy.Pictures.ToDictionary(p => p.Key, p => PictureNameHere(p.Key, p.Value, copy.Pictures), StringComparer.Ordinal);
            if (assetsFolder is not null && moved.Any(m => m.Key != m.Value))
            {
                markup = TemplateEditor.RenameSources(markup, moved);
            }
            pasted = editor.InsertWithStyles(label, [markup], target, placement, copy.Styles);
            return pasted.Result;
        }).ConfigureAwait(true);
        if (pasted is null)
        {
            // True even when the edit did not run, so the caller does not insert the markup a
            // second time.
            return true;
        }

        var notes = new List<string>();
        if (pasted.Added.Count > 0)
        {
            notes.Add((pasted.Added.Count == 1 ? "added the style " : "added the styles ")
                + string.Join(", ", pasted.Added));
        }
        if (pasted.Renamed.Count > 0)
        {
            notes.Add("renamed " + string.Join(", ", pasted.Renamed.Select(r => r.Key + " to " + r.Value))
                + " because the template uses the name for another style");
        }
        // Pictures are written after the markup edit, and their note joins the same status line.
        var note = await BringPicturesAsync(copy.Pictures).ConfigureAwait(true);
        if (note is not null)
        {
            notes.Add(note);
            // The edit's render ran before the pictures were written, so the pages are drawn again
            // with them.
            await RenderAsync(CancellationToken.None, true).ConfigureAwait(true);
        }
        if (notes.Count > 0)
        {
            StatusText = label + ": " + string.Join("; ", notes);
        }
        return true;
    }

    /// <summary>Keeps the styles and pictures used by the selected markup for the copy that
    /// is about to land on the clipboard, so pasting into another tab brings them along.
    /// The markup must be the inner markup the copy places, as everywhere else.</summary>
    private void NoteCopy(string markup)
    {
        if (editor is null || ActiveTab is null)
        {
            copied = null;
            return;
        }
        IReadOnlyList<SourcePosition> selected = SelectedPositions;
        // Pictures the template uses but that are not among the loaded assets are left out of the
        // copy.
        var pictures = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var name in editor.PicturesUsedBy(selected))
        {
            if (assets.TryGetValue(name, out var bytes))
            {
                pictures[name] = bytes;
            }
        }
        copied = new CopiedContent(ActiveTab, markup, editor.StylesUsedBy(selected), pictures);
    }

    /// <summary>Makes sure every copied picture is in the template folder under the name the
    /// template uses. A name already taken by a different picture gets the name
    /// PictureNameHere gives it, which the pasted markup was pointed at. Returns a note for
    /// the status bar, or null when nothing had to be added.</summary>
    private async Task<string?> BringPicturesAsync(IReadOnlyDictionary<string, byte[]> pictures)
    {
        if (assetsFolder is null || pictures.Count == 0)
        {
            return null;
        }
        var added = new List<string>();
        var kept = new List<string>();
        var failed = new List<string>();
        // Sorted so the names in the status line come in a stable order.
        foreach (var (picture, bytes) in pictures.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
        {
            var name = picture;
            var here = assets.GetValueOrDefault(name);
            if (here is not null)
            {
                if (here.AsSpan().SequenceEqual(bytes))
                {
                    kept.Add(name);
                    continue;
                }
                name = PictureNameHere(name, bytes, pictures);
            }
            try
            {
                await files.WriteAssetAsync(assetsFolder, name, bytes).ConfigureAwait(true);
                // Recorded in the assets only once the write succeeded. A failed picture stays out
                // and is named in the note.
                assets[name] = bytes;
                added.Add(name);
            }
            catch (IOException ex)
            {
                failed.Add(name + " (" + ex.Message + ")");
            }
            catch (UnauthorizedAccessException ex)
            {
                failed.Add(name + " (" + ex.Message + ")");
            }
        }
        var parts = new List<string>();
        if (added.Count > 0)
        {
            parts.Add((added.Count == 1 ? "added the picture " : "added the pictures ") + string.Join(", ", added));
        }
        if (kept.Count > 0)
        {
            parts.Add((kept.Count == 1 ? "the picture " : "the pictures ")
                + string.Join(", ", kept) + " were already in the folder");
        }
        if (failed.Count > 0)
        {
            parts.Add("could not copy " + string.Join(", ", failed));
        }
        return parts.Count > 0 ? string.Join("; ", parts) : null;
    }

    /// <summary>The name a copied picture lands under here: its own, unless the template uses
    /// that name for a different picture. A clash gets the suffix before the extension, numbered
    /// from 2 while that name too holds a different picture or is another copied picture's. For
    /// example, "logo.png" becomes "logo-other.png", then "logo-other-2.png", and "logo" with no
    /// extension becomes "logo-other".</summary>
    private string PictureNameHere(string picture, byte[] bytes, IReadOnlyDictionary<string, byte[]> pictures)
    {
        var name = picture;
        for (var n = 1; assets.GetValueOrDefault(name) is { } here && !here.AsSpan().SequenceEqual(bytes)
            || name != picture && pictures.ContainsKey(name); n++)
        {
            name = picture[..^Path.GetExtension(picture).Length] + "-other"
                + (n > 1 ? "-" + n.ToString(CultureInfo.InvariantCulture) : "") + Path.GetExtension(picture);
        }
        return name;
    }

    /// <summary>Makes a new document the active tab: the current one is set aside and the
    /// new tab is placed after it and shown.</summary>
    private void BeginTab(string name)
    {
        if (document is not null && ActiveTab is { } previous)
        {
            // The tab being left is set aside with its document, so the new tab starts clean.
            ParkNow(previous);
            // The flag marks the selection change as part of leaving the tab. It is reset in
            // finally.
            rebuildingOutline = true;
            try
            {
                SelectedOutlineNode = null;
            }
            finally
            {
                rebuildingOutline = false;
            }
            otherSelected.Clear();
        }
        var tab = new DocumentTab(name)
        {
            // A document opens where the settings left off: the page, or the page and the source.
            ViewMode = ShowSource ? DocumentViewMode.Split : DocumentViewMode.Design
        };
        // The new tab goes right after the active one, or at the end when there is none.
        var at = ActiveTab is { } current && Tabs.IndexOf(current) is >= 0 and var index ? index + 1 : Tabs.Count;
        Tabs.Insert(Math.Min(at, Tabs.Count), tab);
        SetActive(tab);
        OnPropertyChanged(nameof(HasManyTabs));
    }

    /// <summary>Switches to the tab already holding a file chosen for opening; false when
    /// it has none.</summary>
    private async Task<bool> ShowOpenTabAsync(OpenedFile file)
    {
        var key = DocumentTab.KeyOf(file.Bookmark, file.Folder, file.Name);
        // A file with no identity gives no key, so it always opens in a new tab.
        if (key is null || Tabs.FirstOrDefault(t => t.FileKey == key) is not { } tab)
        {
            return false;
        }
        await ActivateTabAsync(tab).ConfigureAwait(true);
        StatusText = file.Name + " is open already: showing its tab";
        return true;
    }

    /// <summary>The open tab a startup target names, or null when it has no tab yet, so a
    /// second request for the same template shows the tab already open rather than a second
    /// copy of it.</summary>
    private DocumentTab? TabOpenedFrom(DesignerStartup startup)
    {
        var id = startup.TemplateId;
        // A template from the library is matched by its id, anything else by the URL it
        // came from.
        var fetched = id is not null ? TemplateLibrary.Find(id)?.Id : null;
        var opened = fetched is null ? startup.TemplateUrl?.AbsoluteUri : null;
        if (fetched is null && opened is null)
        {
            return null;
        }
        // The file name is the last URL segment, unescaped. For example, "My%20Form.xml" becomes
        // "My Form.xml".
        var name = startup.TemplateUrl is { } url ? Uri.UnescapeDataString(url.Segments[^1]) : null;
        foreach (var tab in Tabs)
        {
            // The active tab's document is in its own field - it is rewritten on every edit,
            // while its parked counterpart is the copy taken when the tab was left.
            if ((ReferenceEquals(tab, ActiveTab) ? document : parked.GetValueOrDefault(tab)?.Document) is not { } open)
            {
                continue;
            }
            if (fetched is not null ? string.Equals(open.TemplateId, fetched, StringComparison.Ordinal)
                // The same URL, a file of that name that has no other identity, or the file at that path
                // (one reopened under its bookmark).
                : opened is not null && (string.Equals(open.SourceUrl, opened, StringComparison.Ordinal)
                    || open.SourceUrl is null && open.TemplateId is null && open.Bookmark is null
                        && !open.IsUntitled && !open.IsSample && string.Equals(open.Name, name, StringComparison.Ordinal)
                    || startup.TemplateUrl is { IsFile: true } file && tab.Folder is { Length: > 0 }
                        && DocumentTab.KeyOf(null, tab.Folder, tab.Title) == DocumentTab.KeyOf(null, Path.GetDirectoryName(file.LocalPath), name!)))
            {
                return tab;
            }
        }
        return null;
    }

    /// <summary>Closes a tab with nothing asked (its unsaved copy goes with it). When it is
    /// the current one, the tab that takes its place is shown.</summary>
    private async Task RemoveTabAsync(DocumentTab tab)
    {
        // The index is taken before removal, so the tab that slides into the gap is shown. For
        // example, closing the third of four tabs shows the old fourth. Closing the last of three
        // shows the second.
        var at = Tabs.IndexOf(tab);
        if (!ReferenceEquals(tab, ActiveTab))
        {
            parked.Remove(tab);
            Tabs.Remove(tab);
            if (ReferenceEquals(copied?.Tab, tab))
            {
                // The copy stays pasteable after its tab closes; it just no longer names a tab.
                copied = copied with { Tab = null };
            }
            OnPropertyChanged(nameof(HasManyTabs));
            SaveSession();
            return;
        }
        Tabs.Remove(tab);
        OnPropertyChanged(nameof(HasManyTabs));
        if (Tabs.Count == 0)
        {
            SetActive(null);
            CloseDocumentNow();
            SaveSession();
            return;
        }
        // The tab that takes the closed one's place (or the last one): it will be opened.
        var next = Tabs[Math.Min(at, Tabs.Count - 1)];
        ClearActiveDocument();
        await RestoreAsync(next).ConfigureAwait(true);
    }

    private async Task StepTabAsync(int step)
    {
        if (Tabs.Count < 2 || ActiveTab is not { } current)
        {
            return;
        }
        // Adding Count keeps a backward step non-negative before the modulo. For example, with 3
        // tabs, stepping -1 from index 0 gives (0 - 1 + 3) % 3 = 2.
        var target = (Tabs.IndexOf(current) + step + Tabs.Count) % Tabs.Count;
        await ActivateTabAsync(Tabs[target]).ConfigureAwait(true);
    }

    /// <summary>Shows the prompt naming the tab, and waits for its answer. Only one prompt
    /// runs at a time: a second one (closing the last tab while closing another) cancels
    /// the one still open, as Cancel, and takes its place.</summary>
    private Task<SavePromptAnswer> AskSaveAsync(DocumentTab tab)
    {
        // Settling the earlier prompt as Cancel lets its waiting caller back out before this
        // prompt takes the field. Continuations run asynchronously, so code awaiting that answer
        // never runs inside TrySetResult while the fields below are still half set.
        savePrompt?.TrySetResult(SavePromptAnswer.Cancel);
        var answer = new TaskCompletionSource<SavePromptAnswer>(TaskCreationOptions.RunContinuationsAsynchronously);
        savePrompt = answer;
        SavePromptText = "Save the changes to " + tab.Title + "?";
        IsSavePromptOpen = true;
        return answer.Task;
    }

    private void AnswerSavePrompt(SavePromptAnswer answer)
    {
        IsSavePromptOpen = false;
        var waiting = savePrompt;
        // The field is cleared before the answer is set. A continuation that opens a new prompt
        // then keeps its own source, and this cleanup cannot wipe it.
        savePrompt = null;
        waiting?.TrySetResult(answer);
    }

    private bool HasAnyTab() => Tabs.Count > 0;

    /// <summary>
    /// A parked tab with no stored state counts as unmodified.
    /// </summary>
    private bool IsTabModified(DocumentTab tab) => !ReferenceEquals(tab, ActiveTab)
        ? parked.TryGetValue(tab, out var state) && state.IsModified
        : IsModified;

    private void SetViewModeIf(bool value, DocumentViewMode mode)
    {
        if (value)
        {
            SetViewMode(mode);
        }
        else
        {
            OnViewModeChanged();
        }
    }

    private void OnViewModeChanged()
    {
        OnPropertyChanged(nameof(ViewMode));
        OnPropertyChanged(nameof(IsDesignView));
        OnPropertyChanged(nameof(IsSplitView));
        OnPropertyChanged(nameof(IsSourceView));
        OnPropertyChanged(nameof(ShowsPages));
        OnPropertyChanged(nameof(ShowsSourcePane));
        OnPropertyChanged(nameof(IsSplitVertical));
        RefreshStatusInfo();
        // ShowSource reports whether a source pane is on screen: the source panel sizes
        // itself from it.
        var showing = ViewMode != DocumentViewMode.Design;
        if (ShowSource != showing)
        {
            // Stops FollowShowSource from rewriting the tab's mode while ShowSource is only being
            // brought in line with it.
            switchingTabs = true;
            try
            {
                ShowSource = showing;
            }
            finally
            {
                switchingTabs = false;
            }
        }
    }

    /// <summary>Switching the source on or off changes the active tab's view as well,
    /// rather than only remembering the change for the next file.</summary>
    private void FollowShowSource(bool value)
    {
        // Skipped while switchingTabs is set, since the change then came from the view mode
        // itself.
        if (!switchingTabs && ActiveTab is { } tab)
        {
            if (value && tab.ViewMode == DocumentViewMode.Design)
            {
                tab.ViewMode = DocumentViewMode.Split;
            }
            else if (!value && tab.ViewMode != DocumentViewMode.Design)
            {
                tab.ViewMode = DocumentViewMode.Design;
            }
            OnViewModeChanged();
        }
    }

    /// <summary>Records that a saved tab's changes are written. The written bytes are taken
    /// as they came back, and the document follows them; a parked tab only reacts when it
    /// still holds the document that was written.</summary>
    private void MarkTabSaved(DocumentTab tab, TemplateDocument written, DateTimeOffset? modified)
    {
        if (ReferenceEquals(tab, ActiveTab))
        {
            // The date is copied only when the active document is still the one written. The tab
            // may have been switched to another file while the save ran.
            if (document is { } current && string.Equals(current.Bookmark, written.Bookmark, StringComparison.Ordinal))
            {
                document = current with { Modified = modified ?? current.Modified };
            }
            MarkSaved(written.Source);
            SyncActiveTab();
        }
        else if (tab is not null && parked.TryGetValue(tab, out var state) && state.Document is { } parkedDocument
            && string.Equals(parkedDocument.Bookmark, written.Bookmark, StringComparison.Ordinal))
        {
            // When the bytes written equal what the parked tab holds, the tab is clean. Otherwise
            // it stays modified against the new saved source.
            var unchanged = written.Source.AsSpan().SequenceEqual(parkedDocument.Source);
            parked[tab] = state with
            {
                Document = parkedDocument with { Modified = modified ?? parkedDocument.Modified },
                SavedSource = written.Source,
                IsModified = !unchanged
            };
            tab.IsModified = !unchanged;
        }
    }

    /// <summary>Copies the open document's identity onto its tab.</summary>
    private void SyncActiveTab()
    {
        if (ActiveTab is not { } tab || document is not { } current)
        {
            return;
        }
        tab.Title = current.Name;
        tab.Folder = CurrentFile?.Folder;
        tab.Bookmark = current.IsSample ? null : current.Bookmark;
        tab.IsModified = IsModified;
        tab.Path = current is { IsSample: true }
            ? current.Name + " (sample, not saved)"
            : current is { IsUntitled: true }
                ? current.Name + " (not saved)"
                : CurrentFile?.Folder is { Length: > 0 } folder ? Path.Combine(folder, current.Name) : current.Name;
        RefreshTabHints();
    }

    /// <summary>
    /// Adds a hint where two tabs share a file name: none when the file itself tells them
    /// apart, the folder when it does, and a number otherwise (documents opened twice).
    /// </summary>
    private void RefreshTabHints()
    {
        // Names are grouped ignoring case, so "Form.pdf" and "form.pdf" count as the same name.
        foreach (var group in Tabs.GroupBy(t => t.Title, StringComparer.OrdinalIgnoreCase))
        {
            // Opening order, not row order: dragging reorders tabs, and a hint beside a name
            // must keep meaning the same tab.
            var tabs = group.OrderBy(t => t.Id).ToList();
            if (tabs.Count == 1)
            {
                tabs[0].Hint = string.Empty;
                continue;
            }
            var number = 0;
            foreach (var tab in tabs)
            {
                var folder = Normalized(tab.Folder);
                // A folder is used as the hint only when no other tab in the group shares it.
                if (folder.Length > 0 && tabs.Count(t => string.Equals(Normalized(t.Folder), folder, StringComparison.OrdinalIgnoreCase)) == 1)
                {
                    tab.Hint = folder;
                }
                else
                {
                    number++;
                    // Among tabs numbered this way, the first shows no hint and the rest show 2, 3
                    // and so on.
                    tab.Hint = number == 1 ? string.Empty : number.ToString(CultureInfo.InvariantCulture);
                }
            }
        }
    }

    private void SetActive(DocumentTab? tab)
    {
        if (ActiveTab is { } previous)
        {
            previous.IsActive = false;
        }
        ActiveTab = tab;
        if (tab != null)
        {
            tab.IsActive = true;
        }
        OnViewModeChanged();
    }

    private async Task ParkActiveAsync()
    {
        // An open inline edit is committed first, so its text is in the pending writes awaited
        // below and lands in the snapshot.
        if (Canvas.TextEdit is { HasEnded: false } inlineEdit)
        {
            inlineEdit.CommitCommand.Execute(null);
        }
        await LastWriting.ConfigureAwait(true);
        await LastEdit.ConfigureAwait(true);
        if (ActiveTab is { } tab && document != null)
        {
            ParkNow(tab);
        }
    }

    private void ParkNow(DocumentTab tab)
    {
        if (IsEditingMaster)
        {
            // Nothing partial is stored: what is being shown is the master document, and
            // putting the template aside shows the template again.
            CloseMaster();
        }
        // The tab being left: its text overlay ends, and pending edits land before the
        // snapshot is taken.
        Canvas.CancelTextEdit();
        // Pending edits are flushed before the snapshot, so the parked state holds them.
        FlushPendingEdit();
        SyncActiveTab();
        parked[tab] = new TabState(document!, data, CurrentFile, editor, savedSource, editProblem,
            editorDocumentName, new Dictionary<string, byte[]>(assets, StringComparer.Ordinal), assetsFolder,
            guidesFile, Canvas.Guides, SelectedOutlineNode?.Position, SelectedRecordIndex, IsModified,
            Canvas.Mode, Canvas.ZoomPercent, Canvas.ScrollOffset);
    }

    /// <summary>Empties the document state ahead of showing another document, cancelling
    /// anything still rendering for the current one.</summary>
    private void ClearActiveDocument()
    {
        // Bumping the version lets a render still running for the old document be recognised as
        // stale.
        renderVersion++;
        Canvas.CancelTextEdit();
        ContentsDialog.Close();
        DismissKeepStandard();
        if (IsEditingMaster)
        {
            CloseMaster();
        }
        assets.Clear();
        assetsFolder = null;
        sourceMap = null;
        sourceMapIsCurrent = false;
        otherSelected.Clear();
    }

    /// <summary>Brings back a document left aside by switching between tabs. Its zoom comes
    /// back at once, its scroll position once the page is rendered again.</summary>
    private async Task RestoreAsync(DocumentTab tab)
    {
        // A tab with no parked state, such as the one already showing, is left as it is.
        if (!parked.Remove(tab, out var state))
        {
            return;
        }
        ClearActiveDocument();
        SetActive(tab);
        document = state.Document;
        data = state.Data;
        editor = state.Editor;
        savedSource = state.SavedSource;
        editProblem = state.EditProblem;
        editorDocumentName = state.EditorDocumentName;
        // Copied into the existing dictionary, which ClearActiveDocument has just emptied.
        foreach (var (path, bytes) in state.Assets)
        {
            assets[path] = bytes;
        }
        assetsFolder = state.AssetsFolder;
        ForgetSchema();
        guidesFile = state.GuidesFile;
        CurrentFile = state.File;
        Canvas.SetGuides(state.Guides);
        IsModified = state.IsModified;
        ShowSourceText(state.Selected);
        ShowRecords(state.RecordIndex);
        OnEditStateChanged();
        // The zoom the tab was left at.
        Canvas.Mode = state.ZoomMode;
        Canvas.ZoomPercent = state.ZoomPercent;
        SyncActiveTab();
        OnPropertyChanged(nameof(DocumentTitle));
        SaveSession();
        var name = document?.Name ?? tab.Title;
        StatusText = "Showing " + name + await RenderAsync(CancellationToken.None).ConfigureAwait(true);
        // The user may have switched tabs while rendering. The old scroll position would then
        // belong to the wrong page.
        if (ReferenceEquals(ActiveTab, tab))
        {
            // After the page is on screen: the offsets are void until the new document's
            // areas are measured, and setting them first would end in a clamped scroll.
            ScrollRestoreRequested?.Invoke(this, state.Scroll);
        }
    }

    /// <summary>
    /// Reads a session entry: the bookmark again, or the markup it had when it was left
    /// unsaved. Returns false when neither the file nor its content - whichever the entry
    /// kept - can still provide the document.
    /// </summary>
    private async Task<bool> RestoreTabAsync(SessionTab entry, CancellationToken cancellationToken)
    {
        // The bookmark is tried first. When the file cannot be reopened, the kept content is used
        // instead, if there is any.
        if (entry.Bookmark is { Length: > 0 } bookmark)
        {
            OpenedFile? file;
            try
            {
                file = await files.OpenBookmarkAsync(bookmark, cancellationToken).ConfigureAwait(true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
            {
                file = null;
            }
            if (file is not null)
            {
                await OpenFileAsync(file, cancellationToken).ConfigureAwait(true);
                return true;
            }
        }
        if (entry.Content is not { } content)
        {
            return false;
        }
        // The unsaved markup was saved as it then was, so the document is rebuilt rather
        // than opened.
        var source = Encoding.UTF8.GetBytes(content);
        BeginTab(entry.Name);
        document = new TemplateDocument(entry.Name, source) { IsUntitled = entry.IsUntitled, TemplateId = entry.TemplateId, SourceUrl = entry.SourceUrl };
        // What the saved markup had with it was not written into the session.
        data = null;
        CurrentFile = new OpenedFile(entry.Name, source) { Folder = entry.Folder };
        ShowSourceText();
        if (entry.IsModified)
        {
            // Unsaved, as when it was last open: save is on and asks where to write it.
            savedSource = null;
            IsModified = true;
        }
        var problem = LoadEmbeddedData();
        ShowRecords(data == null ? -1 : 0);
        ShowEmbeddedDataProblem(problem);
        await RenderAsync(cancellationToken).ConfigureAwait(true);
        return true;
    }

    /// <summary>The colours offered in more than one place, in colour-picker order.</summary>
    public static IReadOnlyList<ColorChoice> MoreTextColors { get; } =
    [
        new("Orange", "#FF9800"), new("Amber", "#FFC107"), new("Pink", "#E91E63"), new("Purple", "#9C27B0"),
        new("Indigo", "#3F51B5"), new("Yellow", "#FFEB3B"), new("Teal", "#009688"), new("Lime", "#CDDC39"),
        new("Cyan", "#00BCD4")
    ];

    /// <summary>
    /// Raised for the window to show more text colours.
    /// </summary>
    public event EventHandler? MoreTextColorsRequested;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(TextColorTip))]
    public partial string LastTextColor { get; private set; } = "#034EA2";

    public string TextColorTip
        => "Text colour: colours the selected text " + DescribeColor(LastTextColor) + ". The arrow shows more colours.";

    /// <summary>
    /// The colour the picker's custom panel opens with: the colour the text already wears
    /// (styles included) when it has one, and the last chosen colour otherwise.
    /// </summary>
    public string MoreColorsStart => ColorValues.ToHex(OwnTextColor) ?? ColorValues.ToHex(TextColor) ?? LastTextColor;

    /// <summary>
    /// Hex values are compared ignoring case. A colour not in either list is named by its hex.
    /// </summary>
    public static string NameOfColor(string hex) => TextColors.Concat(MoreTextColors)
        .FirstOrDefault(c => string.Equals(c.Value, hex, StringComparison.OrdinalIgnoreCase))?.Name ?? hex;

    /// <summary>Name and Hex of a colour, when they differ: the picker reads and writes in hex.</summary>
    public static string DescribeColor(string hex) => NameOfColor(hex) is var name
        && !string.Equals(name, hex, StringComparison.OrdinalIgnoreCase) ? name + " (" + hex + ")" : hex;

    [RelayCommand(CanExecute = nameof(CanFormatText))]
    private Task ApplyLastTextColorAsync() => SetTextColorAsync(new ColorChoice(NameOfColor(LastTextColor), LastTextColor));
}
