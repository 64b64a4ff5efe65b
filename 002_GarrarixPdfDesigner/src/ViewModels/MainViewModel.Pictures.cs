using System.Collections.ObjectModel;
using System.Globalization;
using Garrarix.Pdf.Designer.Editing;
using Garrarix.Pdf.Designer.Rendering;
using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Imaging;
using Garrarix.Pdf.Layout;
using Garrarix.Pdf.Templates.Syntax;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Garrarix.Pdf.Designer.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{

    /// <summary>The license state written out for the status bar.</summary>
    public string LicenseTip => License.Summary;

    /// <summary>The Export button tip, saying why it is off when no template is open.</summary>
    public string ExportTip => !HasDocument
        ? "Open or create a template to export it as a PDF file."
        : "Writes the pages as a PDF file (Ctrl+Shift+E).";

    /// <summary>Whether a licensed form can be used yet.</summary>
    /// <remarks>No form has a writing path behind it yet, so none can be used.</remarks>
    public static bool CanUseLicensedOption(LicensedOption option) => false;

    /// <summary>The reason a form is off, for the button tip.</summary>
    /// <remarks>The license's reason when it does not enable the form; otherwise the
    /// form's own note on why it is not available yet.</remarks>
    public string LicensedOptionReason(LicensedOption option)
    {
        ArgumentNullException.ThrowIfNull(option);
        if (!License.Enables(option.Feature)) return License.ReasonWithout(option.Feature);
        // A form the license enables but that has no writing path behind it yet:
        // say so, rather than letting the click do nothing with no reason.
        return option.NotYet;
    }

    /// <summary>Shows in the status bar why a licensed option is not on.</summary>
    /// <param name="option">The option that was picked.</param>
    [RelayCommand(CanExecute = nameof(CanUseLicensedOption))]
    private void UseLicensedOption(LicensedOption? option)
    {
        // A null option does nothing.
        if (option is not null) StatusText = LicensedOptionReason(option);
    }

    /// <summary>Whether a full license is installed.</summary>
    public bool IsLicenseFull => License.IsValid;

    /// <summary>Whether the designer is running without a license.</summary>
    public bool IsLicenseLimited => !License.IsValid;

    /// <summary>The masters of the open template, for the masters list.</summary>
    public ObservableCollection<MasterItem> MasterItems { get; } = [];

    /// <summary>Show the masters list instead of the element tree.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowElementTree))]
    public partial bool ShowMasters { get; set; }

    /// <summary>Whether the element tree, the view that shows the template structure, is shown.</summary>
    /// <remarks>The tree holds the left column only when neither the chapters, the masters
    /// nor the styles are showing.</remarks>
    public bool ShowElementTree => !ShowChapters && !ShowMasters && !ShowStyles;

    /// <summary>The master picked in the masters list.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSelectedMaster), nameof(MasterUsesText)),
        NotifyCanExecuteChangedFor(
            nameof(DuplicateMasterCommand), nameof(DeleteMasterCommand), nameof(RenameMasterCommand),
            nameof(ApplyMasterSetupCommand)),
        NotifyCanExecuteChangedFor(
            nameof(EditMasterCommand), nameof(EditMasterAreaCommand), nameof(UseMasterForSectionCommand)),
        NotifyCanExecuteChangedFor(
            nameof(BeginRenameMasterCommand), nameof(ToggleDifferentFirstPageCommand),
            nameof(ToggleDifferentOddEvenCommand))]
    public partial MasterItem? SelectedMaster { get; set; }

    /// <summary>True when a master is selected.</summary>
    public bool HasSelectedMaster => SelectedMaster is not null;

    /// <summary>What the selected master is used by, written as one short line.</summary>
    public string MasterUsesText =>
        SelectedMaster is { } master
            ? master.Info.Uses != 0
                ? "Used by " + master.UsesText + "."
                : "No section uses this master yet. Click Use for this section to give it to the current page."
            : string.Empty;

    /// <summary>The name being typed in the rename box.</summary>
    [ObservableProperty]
    public partial string MasterNameText { get; set; } = string.Empty;

    /// <summary>The page size being typed for the master.</summary>
    [ObservableProperty]
    public partial string MasterSizeText { get; set; } = string.Empty;

    /// <summary>The margins being typed for the master.</summary>
    [ObservableProperty]
    public partial string MasterMarginText { get; set; } = string.Empty;

    /// <summary>Pastes files at the caret or the selection, or where the pointer was.</summary>
    /// <param name="files">The files to paste.</param>
    public async Task PasteFilesAsync(IReadOnlyList<OpenedFile> files)
    {
        ArgumentNullException.ThrowIfNull(files);
        // The dropped-file path handles templates, data, empty lists and refusals itself and
        // reports them as handled. Only a list holding a picture falls through to here.
        if (await OpenDroppedAsync(files).ConfigureAwait(true) || editor is null) return;

        SourcePosition? target = null;
        DropPlacement placement = DropPlacement.Inside;
        PagePoint? free = null;
        var typed = Canvas.TextEdit;
        if (typed is not null && !typed.HasEnded && typed.Element is { } inText)
        {
            // The caret state is read before the commit runs, while it is still what the user
            // left. A caret at the very start of non-empty text, with no range, puts the pictures
            // before the element; any other caret puts them after it.
            var before = !typed.HasRange && typed.RangeStart == 0 && typed.Content.Length > 0;
            typed.CommitCommand.Execute(null);
            // Waits for the committed text to reach the document, so the placement is worked out
            // against the text as it now stands.
            await LastEdit.ConfigureAwait(true);
            target = inText;
            placement = before ? DropPlacement.Before : DropPlacement.After;
        }
        else if (!HasMultipleSelection
            && SelectedOutlineNode is { } node
            && (IsMovablePlace(node.Position) || editor.PositionModeOf(node.Position).GetValueOrDefault() == PositionMode.Fixed) // carries its own x,y
            && PointerOnPage is { } aimed)
        {
            // A single selected element that carries its own x,y gets the picture at the pointer
            // as a free point, not into the tree.
            free = aimed;
        }
        else if (SelectedOutlineNode is { } selected && editor.ElementAt(selected.Position) is not null)
        {
            target = selected.Position;
            // An element that accepts blocks takes the picture inside it. Any other element gets
            // the picture after it.
            placement = ElementCatalog.AcceptsBlocks(editor.ElementAt(selected.Position)!.LocalName)
                ? DropPlacement.Inside
                : DropPlacement.After;
        }

        // A spot that cannot take a picture is dropped: the files then go to the
        // default place instead.
        if (target is { } spot && editor.PlacementProblem(spot, placement, ["image"]) is not null)
        {
            // The placement is reset as well, since a null target with Inside placement means the
            // default place.
            target = null;
            placement = DropPlacement.Inside;
        }

        var host = target is { } at ? sourceMap?.Locate(at) : null;
        // Worked example: a target inside a box 300 wide gives 300. Otherwise the width is the
        // content width of the host's page, else the pointer's page, else page 1.
        double width = host is { Count: >= 1 } boxes && boxes[0] is { Width: > 0 } box && placement == DropPlacement.Inside
            ? box.Width
            : ContentWidth(host is { Count: >= 1 } found ? found[0].PageNumber : free is { } point ? point.Page : 1);
        await InsertPicturesAsync(files, target, placement, free, width, "Paste").ConfigureAwait(true);
    }
    /// <summary>Inserts a picture file chosen on disk.</summary>
    /// <param name="cancellationToken">Stops the wait for a chosen file.</param>
    [RelayCommand(CanExecute = nameof(CanEdit))]
    private async Task InsertPictureAsync(CancellationToken cancellationToken)
    {
        if (await PickPictureAsync(cancellationToken).ConfigureAwait(true) is not { } file) return;
        await PasteFilesAsync([file]).ConfigureAwait(true);
    }

    /// <summary>Replaces the selected picture with another picture file.</summary>
    /// <remarks>Only the picture's source changes, so the size, alignment and anything
    /// else the picture carries are kept.</remarks>
    /// <param name="cancellationToken">Stops the wait for a chosen file.</param>
    [RelayCommand(CanExecute = nameof(IsImageSelected))]
    private async Task ReplacePictureAsync(CancellationToken cancellationToken)
    {
        if (SelectedOutlineNode is not { } selected) return;
        if (await PickPictureAsync(cancellationToken).ConfigureAwait(true) is not { } file) return;

        // On failure no image comes back, and the problem text says why.
        if (ImageImport.TryRead(file.Content, file.Name, ConvertToPng, out var problem) is not { } image)
        {
            Notify(ToastKind.Error, problem);
            StatusText = problem;
            return;
        }
        // The source is worked out before the edit, so the edit carries either the saved name or
        // the data URI.
        var (source, note) = await SourceOfAsync(image).ConfigureAwait(true);
        await SetPropertiesAsync(selected.Position, "Replace picture",
            [new KeyValuePair<string, string>("src", source)]).ConfigureAwait(true);
        // Say why the picture was embedded rather than kept beside the template.
        if (note is not null) StatusText = StatusText + ". " + note;
    }

    /// <summary>Turns the selected picture by a step of degrees.</summary>
    /// <param name="degrees">
    /// <see cref="string"/> so it binds from an XAML <c>CommandParameter="90"</c>;
    /// text that is not a number does nothing.
    /// </param>
    [RelayCommand(CanExecute = nameof(IsImageSelected))]
    private Task RotateImageAsync(string? degrees)
    {
        // The invariant culture makes "90" and "-90" parse the same way in every locale.
        if (SelectedOutlineNode is not { } selected || editor is null
            || !double.TryParse(degrees, NumberStyles.Float, CultureInfo.InvariantCulture, out var step))
        {
            return Task.CompletedTask;
        }
        return EditAsync(() => editor.RotatePicture(selected.Position, step));
    }

    /// <summary>Adds a caption under the selected picture and starts typing it.</summary>
    /// <remarks>The caption goes after the picture, in the picture's block; when the
    /// caption ends up selected, typing starts on it.</remarks>
    [RelayCommand(CanExecute = nameof(IsImageSelected))]
    private async Task AddImageCaptionAsync()
    {
        if (SelectedOutlineNode is not { } selected || editor is null) return;
        var block = editor.PictureBlock(selected.Position);
        // Say why a caption cannot go after the picture's block rather than doing nothing.
        if (editor.PlacementProblem(block, DropPlacement.After, ["caption"]) is { } refusal)
        {
            StatusText = "Cannot add a caption here: " + refusal;
            return;
        }
        await EditAsync(() => editor.InsertAfterPicture("Add caption",
            ["<caption kind=\"figure\">Caption</caption>"], selected.Position)).ConfigureAwait(true);

        // Typing starts only when the insert left the new caption selected; otherwise the
        // selection is left as it is.
        if (SelectedOutlineNode is { Name: "caption" }) EditText();
    }

    /// <summary>Opens the alternative text of the selected picture for editing.</summary>
    /// <remarks>
    /// The text of <c>&lt;alt&gt;</c> is set in the Properties panel with the other
    /// picture settings rather than through a popup of its own, with focus on its field.
    /// </remarks>
    [RelayCommand(CanExecute = nameof(IsImageSelected))]
    private void EditAltText()
    {
        // The focus is set just for this one showing and cleared straight after, so later showings
        // of Properties keep their usual focus.
        PropertiesFocus = "alt";
        ShowSelectionProperties();
        PropertiesFocus = string.Empty;
    }
    /// <summary>
    /// Keeps each picture the open file names in the asset store's cache, so the canvas
    /// and the export can draw a file the store has not written yet.
    /// </summary>
    /// <remarks>
    /// Picture bytes are read once per folder: a cached picture keeps the bytes it was
    /// read with, and a picture that cannot be read is left out and tried again on the
    /// next load.
    /// </remarks>
    /// <param name="cancellationToken">Stops the asset reads.</param>
    private async Task LoadAssetsAsync(CancellationToken cancellationToken)
    {
        var folder = CurrentFile?.Folder;
        // Relative sources name different files in another folder, so the cache is dropped
        // whenever the folder changes. This includes a change to no folder at all.
        if (folder != assetsFolder)
        {
            assets.Clear();
            assetsFolder = folder;
        }
        if (Assets is not { } store || folder is null || editor?.Document.Root is not { } root) return;

        foreach (var element in root.Descendants().Where(static e => e.LocalName is "image" or "svg"))
        {
            // Skips empty sources, sources already cached in this folder (so bytes are read once
            // per folder) and sources that are not relative paths.
            if (element.GetAttribute("src") is not { Length: > 0 } src || assets.ContainsKey(src) || !IsRelativePath(src)) continue;
            // A null read is not cached, so the picture is tried again on the next load. Only read
            // and permission errors are swallowed; any other exception still escapes.
            try { if (await store.ReadAsync(folder, src, cancellationToken).ConfigureAwait(true) is { } content) assets[src] = content; }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        }
    }

    private static bool IsRelativePath(string src)
    {
        return !src.StartsWith("data:", StringComparison.OrdinalIgnoreCase)
            && !src.Contains(':', StringComparison.Ordinal)
            && !src.StartsWith('/')
            && !src.StartsWith('{');
    }
    /// <summary>Handles a template and a data file dropped, pasted, or dragged over the window.</summary>
    /// <remarks>
    /// The document shapes are told apart by what they are and handled through the
    /// matching path: <see cref="OpenFileAsync"/> for a template, and
    /// <see cref="OpenDataAsync(OpenedFile, CancellationToken)"/> for sample data. Anything else is named rather
    /// than swallowed.
    /// </remarks>
    /// <param name="files">The dropped files, in the order the system listed them.</param>
    /// <returns>True when the drop was handled, even to explain why nothing happened.</returns>
    private async Task<bool> OpenDroppedAsync(IReadOnlyList<OpenedFile> files)
    {
        if (files.Count == 0)
        {
            StatusText = "There is no picture or file to insert. Drop or paste a picture, a template or sample data.";
            return true;
        }

        // A picture anywhere is an insertion, so image files among them win over a
        // template or a dataset: a dragged image should never replace what is open.
        bool hasPicture = files.Any(f => ImageImport.KindOf(f.Name) == DroppedFileKind.Image
            || ImageImport.LooksLikeSvg(f.Content) || IsPicture(f));
        if (hasPicture) return false;

        // Only the first template in the list is opened; any other files are not used.
        if (files.FirstOrDefault(f => ImageImport.KindOf(f.Name) == DroppedFileKind.Template) is { } template)
        {
            // A zero-length notice is the host's way of saying the file had a name but
            // no content; the document path would otherwise fail on an empty parse and
            // name the parser rather than the file, which is the wrong fix to point at.
            if (template.Content.Length == 0)
            {
                StatusText = "Cannot open " + template.Name + ": the file cannot be read.";
                return true;
            }
            await OpenFileAsync(template).ConfigureAwait(true);
            return true;
        }

        // Only the first data file is loaded.
        if (files.FirstOrDefault(f => ImageImport.KindOf(f.Name) == DroppedFileKind.Data) is { } data)
        {
            // A dataset with no template open has no placeholders to fill, so there
            // is nothing to load it into: say so rather than opening a document-less
            // loader.
            if (document is null)
            {
                StatusText = "Open or create a template first, then drop its sample data.";
                return true;
            }
            await OpenDataAsync(data, CancellationToken.None).ConfigureAwait(true);
            return true;
        }

        // Everything here is neither a picture, a template nor a dataset: a refusal
        // shown rather than dropped on the floor.
        var dropped = files.Select(f => f.Name).ToList();
        var message = DropRefusal(dropped, hasPicture: false);
        Notify(ToastKind.Info, message);
        StatusText = message;
        return true;
    }

    /// <summary>True when the bytes are a picture the decoders recognise by magic.</summary>
    /// <param name="file">The file being inspected.</param>
    private static bool IsPicture(OpenedFile file) =>
        file.Content.Length > 0 && PdfImages.DetectFormat(file.Content) != ImageFormat.Unknown;

    /// <summary>Where a chosen picture's source should point, keeping it beside the template.</summary>
    /// <remarks>The picture is embedded as a data URI when pictures are not kept in the
    /// folder, when the template has not been saved yet, or when the folder cannot be
    /// written; the note then says why.</remarks>
    private async Task<(string Source, string? Note)> SourceOfAsync(ImportedImage image)
    {
        // Embedding by choice, or with no store, needs no explanation, so no note is returned.
        if (!KeepImagesInFolder || Assets is not { } store) return (image.DataUri, null);

        var folder = CurrentFile?.Folder;
        if (folder is null)
        {
            // An unsaved template has no folder to keep the picture beside.
            return (image.DataUri, "The picture is embedded: save the template first to keep pictures next to it.");
        }

        // Keeps the file's own name when it already has a picture extension. Otherwise the
        // extension is replaced, so "scan" with extension "png" is saved as "scan.png".
        var name = ImageImport.KindOf(image.FileName) == DroppedFileKind.Image && Path.GetExtension(image.FileName).Length > 0
            ? image.FileName
            : Path.ChangeExtension(image.FileName, image.Extension);
        try
        {
            // No token is passed, so a save that has started always runs to the end.
            var saved = await store.SaveAsync(folder, name, image.Content, CancellationToken.None).ConfigureAwait(true);
            // The name the store returned is cached with the bytes, so the canvas can draw the
            // picture before the file is written. Setting the folder too keeps the next asset load
            // from clearing this entry.
            assets[saved] = image.Content;
            assetsFolder = folder;
            return (saved, null);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // The trailing period of the error message is trimmed, because the sentence closes it
            // with ").".
            return (image.DataUri, "The picture is embedded: the folder \"assets\" cannot be written (" + error.Message.TrimEnd('.') + ").");
        }
    }

    /// <summary>
    /// The content width of the body-level flow a new picture lands in: the target's box
    /// when the target is inside one, else the page's content width.
    /// </summary>
    private double MaxWidthAt(DropTarget? target, PagePoint? at)
    {
        // Only a real box that is not the flow or the page gives its own width. Flows and pages
        // fall back to the page content width.
        if (target is { Placement: DropPlacement.Inside, Box: { Width: > 0 } box }
            && editor?.ElementAt(target.Element) is { LocalName: not ("flow" or "page") })
        {
            return box.Width;
        }
        // A page number must be above zero to be used; otherwise the pointer's page is used, then
        // page 1.
        return ContentWidth(target?.Box.PageNumber is { } number && number > 0
            ? number
            : at is { } point ? point.Page : 1);
    }
    /// <summary>The content width of a page, or of the first page when that page is not shown.</summary>
    private double ContentWidth(int pageNumber)
    {
        // Falls back to the first shown page when the asked-for page is not shown.
        var scene = Canvas.Pages.FirstOrDefault(p => p.Scene.Number == pageNumber)?.Scene
            ?? Canvas.Pages.FirstOrDefault()?.Scene;
        // Uses the content area width, else the whole page width. With no pages shown the result
        // is 0.
        return scene?.ContentArea?.Width ?? scene?.Width ?? 0;
    }

    /// <summary>Asks for a picture file, or null when the dialog is cancelled.</summary>
    /// <param name="cancellationToken">Stops the wait for a chosen file.</param>
    private async Task<OpenedFile?> PickPictureAsync(CancellationToken cancellationToken)
    {
        try
        {
            return await files.OpenAsync(DesignerFileType.Images, cancellationToken).ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            StatusText = "Cannot open the picture: " + error.Message;
            return null;
        }
    }

    /// <summary>Refreshes the commands the image selection decides.</summary>
    private void NotifyImageCommands()
    {
        // Every command gated on the image selection is refreshed here. A new one must be added to
        // this list, or its button keeps a stale state.
        OnPropertyChanged(nameof(IsImageSelected));
        ReplacePictureCommand.NotifyCanExecuteChanged();
        RotateImageCommand.NotifyCanExecuteChanged();
        AddImageCaptionCommand.NotifyCanExecuteChanged();
        EditAltTextCommand.NotifyCanExecuteChanged();
        UsePictureCommand.NotifyCanExecuteChanged();
        ChoosePictureCommand.NotifyCanExecuteChanged();
    }
}
