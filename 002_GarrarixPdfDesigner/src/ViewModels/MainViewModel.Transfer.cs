using System.Text.Json;
using Garrarix.Pdf.Designer.Editing;
using Garrarix.Pdf.Designer.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Garrarix.Pdf.Designer.ViewModels;

/// <summary>The root view model of the designer.</summary>
public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>Adds the fields the template's schema has gained to the sample data.</summary>
    private async System.Threading.Tasks.Task MirrorSampleDataAsync()
    {
        if (!AutoSyncData)
            return;
        TemplateDocument? doc = document;
        if (doc == null || SampleDataText.Length == 0 || HasSampleDataProblem)
            return;
        // A hand-made data file may carry comments; only note the schema so autosync never rewrites it behind the writer's back.
        if (Editing.DataJson.HasComments(SampleDataText))
        {
            schemaPaths = Schema(doc).Flatten().Select(static f => f.Path).ToHashSet(StringComparer.Ordinal);
            return;
        }
        HashSet<string>? before = schemaPaths;
        // The schema is recorded on every pass, so the next pass compares against this one.
        HashSet<string> schema = schemaPaths = Schema(doc).Flatten().Select(static f => f.Path).ToHashSet(StringComparer.Ordinal);
        // A field that was removed from the schema does not trigger a sync. With {a, b} before,
        // {a} returns here, while {a, b, c} goes on to the sync.
        if (before == null || schema.IsSubsetOf(before))
            return; // the first look only records the schema, and no new field means no data to add
        try
        {
            string? filled = Schema(doc).Sync(SampleDataText, out IReadOnlyList<string> added, DataSet.ModelRoot(SourceText, doc.Companions));
            if (added.Count > 0)
            {
                // The status is kept so the note can be added to it. TrimEnd avoids a doubled dot:
                // "Saved." becomes "Saved. Auto sync added …".
                string status = StatusText;
                await SetSampleDataTextAsync(filled).ConfigureAwait(true);
                StatusText = status.TrimEnd('.') + ". " + (added.Count == 1
                    ? "Auto sync added " + added[0] + " to the sample data."
                    : string.Create(System.Globalization.CultureInfo.InvariantCulture, $"Auto sync added {added.Count} fields to the sample data."));
            }
        }
        catch (JsonException)
        {
            // Sample data that cannot be read is left as it is.
        }
    }

    /// <summary>Takes in the pictures the pasted content refers to and copies them into the folder next to the template.</summary>
    private async System.Threading.Tasks.Task<string?> ImportAssetsAsync(IReadOnlyDictionary<string, byte[]> pictures)
    {
        // Pictures that are already held keep their bytes, and only new keys are taken in.
        List<System.Collections.Generic.KeyValuePair<string, byte[]>> missing =
            pictures.Where(p => !assets.ContainsKey(p.Key)).ToList();
        if (missing.Count == 0)
            return null;
        int copied = 0;
        foreach ((string path, byte[] content) in missing)
        {
            // The picture is kept in memory even when it is not written, or when its path is
            // outside "assets/".
            assets[path] = content;
            IAssetStore? store = assetStore;
            if (store == null || CurrentFile?.Folder is not { Length: > 0 } folder || !path.StartsWith("assets/", StringComparison.Ordinal))
                continue;
            try
            {
                // This strips "assets/" (7 characters), so "assets/logo.png" is saved as
                // "logo.png". A copy the store renamed does not count, because the markup still
                // names the old path.
                string written = await store.SaveAsync(folder, path.Substring("assets".Length + 1), content).ConfigureAwait(true);
                if (written == path)
                    copied++;
            }
            catch (Exception exception) when (exception is System.IO.IOException or UnauthorizedAccessException)
            {
                // The picture stays in memory only; the message below asks to copy it by hand.
            }
        }
        // The success text appears only when every new picture reached the folder. Otherwise the
        // template is rendered again with the pictures held in memory.
        if (copied == missing.Count)
            return copied == 1 ? "copied 1 picture next to the template" : string.Create(System.Globalization.CultureInfo.InvariantCulture, $"copied {copied} pictures next to the template");
        await RenderAsync(System.Threading.CancellationToken.None, false).ConfigureAwait(true);
        return "the pasted content refers to " + string.Join(", ", missing.Select(static m => m.Key)) + ". Save the template, then copy the picture files into its folder";
    }

    /// <summary>Copies the pictures and SVG files the open template's markup refers to into <paramref name="to"/>, so the template keeps showing them there.</summary>
    private async System.Threading.Tasks.Task<string> TakeReferencesAlongAsync(string? from, string? to, System.Threading.CancellationToken cancellationToken)
    {
        // Both folders are compared as full paths without a trailing separator and ignoring case,
        // so "/x/t/" and "/x/t" count as the same folder and nothing is copied.
        if (Assets is not { } store || from == null || to == null || editor?.Document.Root is not { } root || string.Equals(System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(from)), System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(to)), StringComparison.OrdinalIgnoreCase))
            return string.Empty;
        // Only relative sources are copied, each one once even when several elements share it.
        List<string> paths = root.Descendants().Where(static e => e.LocalName is "image" or "svg").Select(static e => e.GetAttribute("src")).OfType<string>()
            .Where(src => src.Length > 0 && IsRelativePath(src)).Distinct(StringComparer.Ordinal).ToList();
        if (paths.Count == 0)
            return string.Empty;
        int copied = 0;
        List<string> lost = [];
        // The new folder may already hold files of those names; the store then picks other names, and the markup has to follow them.
        Dictionary<string, string> moved = new(StringComparer.Ordinal);
        foreach (string path in paths)
        {
            try
            {
                byte[]? content;
                // Take the copy in memory while it came from the old folder, else read the file there.
                content = assets.TryGetValue(path, out byte[]? opened) && assetsFolder == from ? opened : await store.ReadAsync(from, path, cancellationToken).ConfigureAwait(true);
                if (content == null)
                {
                    lost.Add(path);
                    continue;
                }
                // Only the file name is passed on, and the store chooses where it lands and what
                // it is called.
                string written = await store.SaveAsync(to, System.IO.Path.GetFileName(path), content, cancellationToken).ConfigureAwait(true);
                assets[written] = content;
                if (written != path)
                    moved[path] = written;
                copied++;
            }
            catch (Exception exception) when (exception is System.IO.IOException or UnauthorizedAccessException)
            {
                lost.Add(path);
            }
        }
        // The held pictures now belong to the new folder, even when some could not be copied.
        assetsFolder = to;
        // The text starts with ". " because the caller appends it to its own sentence.
        string message = copied == 0 ? string.Empty : copied == 1 ? ". Copied 1 picture to the folder \"assets\" next to it" : string.Create(System.Globalization.CultureInfo.InvariantCulture, $". Copied {copied} pictures to the folder \"assets\" next to it");
        if (moved.Count > 0)
        {
            // Point the markup at the new names.
            List<(SourcePosition Anchor, IReadOnlyList<KeyValuePair<string, string>> Changes)> changes = root.Descendants()
                .Where(e => e.LocalName is "image" or "svg" && e.GetAttribute("src") is { } src && moved.ContainsKey(src))
                .Select(e =>
                    (TemplateEditor.PositionOf(e),
                     (IReadOnlyList<KeyValuePair<string, string>>)new[] { KeyValuePair.Create("src", moved[e.GetAttribute("src")!]) }))
                .ToList();
            // Elements are found by their source positions, so the rewrite has to run against the
            // same document the positions came from.
            await EditAsync(() => editor!.SetAttributesOf("Point the copied pictures at their new names", changes)!).ConfigureAwait(true);
            message += ". The folder had other pictures with the same names, so the copies got new names: save again to keep them";
        }
        if (lost.Count > 0)
        {
            string alert = "Cannot copy " + string.Join(", ", lost) + " to the new folder: the template will not show " + (lost.Count == 1 ? "this picture" : "these pictures") + " there. Copy the files into its folder \"assets\".";
            // The loss is shown as a toast and is also added to the returned text.
            Notify(ToastKind.Error, alert);
            message += ". " + alert;
        }
        return message;
    }

    /// <summary>Copies the selection's AXT markup to the system clipboard.</summary>
    [RelayCommand]
    private async System.Threading.Tasks.Task CopyElementAsync()
    {
        // With nothing selected, the clipboard and the status stay as they are.
        if (SelectedMarkup() is not { } text)
            return;
        try
        {
            await Clipboard.SetTextAsync(text).ConfigureAwait(true);
            NoteCopy(text);
            StatusText = HasMultipleSelection ? string.Create(System.Globalization.CultureInfo.InvariantCulture, $"Copied {SelectionCount} elements") : "Copied <" + SelectedOutlineNode!.Name + ">";
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // The platform clipboard refused (some Linux compositors do, or another app holds it).
            StatusText = "Cannot copy to the clipboard: " + exception.Message;
        }
    }

    /// <summary>Renders the current template to a PDF file and saves it.</summary>
    [RelayCommand]
    private async System.Threading.Tasks.Task ExportPdfAsync(System.Threading.CancellationToken cancellationToken)
    {
        TemplateDocument? doc = document;
        if (doc == null)
            return;
        try
        {
            byte[] data = await preview.ExportPdfAsync(Request(doc), cancellationToken).ConfigureAwait(true);
            // "invoice.axt" becomes "invoice.pdf", and a name without an extension gets ".pdf"
            // appended.
            string name = System.IO.Path.ChangeExtension(doc.Name, ".pdf");
            SavedFile? saved = await files.SaveAsync(DesignerFileType.Pdf, name, data, cancellationToken).ConfigureAwait(true);
            // A null result leaves the status unchanged.
            if (saved != null)
                StatusText = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"Exported {saved.Name} ({data.Length:N0} bytes)");
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            StatusText = "Cannot export the PDF file: " + exception.Message;
        }
    }
}
