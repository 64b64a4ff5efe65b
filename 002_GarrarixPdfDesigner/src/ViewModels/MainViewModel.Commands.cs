using System.Globalization;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garrarix.Pdf.Designer.Editing;
using Garrarix.Pdf.Designer.Services;

namespace Garrarix.Pdf.Designer.ViewModels;

/// <summary>
/// The designer's start and the commands of the file menu, the start page and the data panel,
/// over the services the designer has: the file service, the recent files, the preview, the licence
/// and the settings.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>Builds the designer over its services. The shorter constructors end here.</summary>
    public MainViewModel(IFileService files, IRecentFiles recentFiles, string platformName,
        ITemplatePreview preview, IDesignerLicense license, DesignerSettings settings)
    {
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(recentFiles);
        ArgumentNullException.ThrowIfNull(platformName);
        ArgumentNullException.ThrowIfNull(preview);
        ArgumentNullException.ThrowIfNull(license);
        ArgumentNullException.ThrowIfNull(settings);
        this.files = files;
        this.recentFiles = recentFiles;
        this.preview = preview;
        this.license = license;
        this.settings = settings;
        PlatformName = platformName;
        drafts = new DraftStore(settings.Store);

        Canvas = new CanvasViewModel { Unit = settings.MeasureUnit, ShowRulers = settings.ShowRulers, ShowGuides = settings.ShowGuides, SnapToGuides = settings.SnapToGuides };
        Toolbox = new ToolboxViewModel(settings.Store, new ToolboxPreviews(preview));
        Tabs = [];
        ProblemItems = [];
        StyleItems = [];
        LinkedSheets = [];
        // The style properties the styles panel edits as text; the four flags and the alignment have forms of their own.
        StyleFields =
        [
            new StyleField(StyleProperty.Font, "Font", "The font family, such as Helvetica"),
            new StyleField(StyleProperty.Size, "Size", "The font size, such as 11pt"),
            new StyleField(StyleProperty.Color, "Colour", "The text colour, such as #1f2937"),
            new StyleField(StyleProperty.LineHeight, "Line height", "The line height, such as 1.4"),
            new StyleField(StyleProperty.SpaceBefore, "Space before", "The space above, such as 6pt"),
            new StyleField(StyleProperty.SpaceAfter, "Space after", "The space below, such as 6pt"),
            new StyleField(StyleProperty.Indent, "First line", "The indent of the first line, such as 12pt"),
            new StyleField(StyleProperty.LeftIndent, "Left indent", "The indent on the left, such as 12pt"),
            new StyleField(StyleProperty.RightIndent, "Right indent", "The indent on the right, such as 12pt"),
            new StyleField(StyleProperty.Fill, "Fill", "The background colour"),
            new StyleField(StyleProperty.Border, "Border", "The border, such as 0.5pt solid #999999"),
            new StyleField(StyleProperty.Padding, "Padding", "The space inside the border, such as 4pt"),
        ];
        FontFamilyChoices = [];
        FontCatalog = new FontCatalog();
        PageSetupDialog = new PageSetupDialogViewModel();
        ContentsDialog = new ContentsDialogViewModel();
        Palette = new CommandPaletteViewModel(PaletteEntries);
        Paragraph = new ParagraphViewModel(SetParagraphAsync);
        Placement = new PlacementViewModel(SetPlacedBoxAsync, SetAnchorAsync, SetPositionAsync);
        Columns = new TableColumnsViewModel(SetColumnAsync, AddColumnAsync, RemoveColumnAsync);
        Properties = new PropertiesViewModel(SetSelectedAttribute, SetSelectedText);
        About = new AboutViewModel(platformName, () => Clipboard);

        // The licence is read now and followed afterwards, so a licence loaded later reaches the view.
        License = license.Status;
        license.StatusChanged += (_, _) => License = license.Status;
        Theme = settings.Theme;
        ReduceMotion = settings.ReduceMotion;
        if (settings.Layout is { } layout)
        {
            ShowOutline = layout.ShowOutline;
            ShowSource = layout.ShowSource;
            ShowToolbox = layout.ShowToolbox;
            ShowProperties = layout.ShowProperties;
        }
        Toolbox.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ToolboxViewModel.DockMode))
            {
                NotifyToolboxPlace();
            }
        };
        // What the user does on the pages reaches the selection, the text and the tables.
        Canvas.PointSelected += (_, e) => SelectAt(e.PageNumber, e.X, e.Y);
        Canvas.PointToggled += (_, e) => ToggleSelectionAt(e.PageNumber, e.X, e.Y);
        Canvas.PointClicked += (_, e) => WriteAtClick(e.PageNumber, e.X, e.Y);
        Canvas.PointDoubleClicked += (_, e) => EditTextAt(e.PageNumber, e.X, e.Y);
        Canvas.TableAddButtonPressed += (_, button) => _ = PressTableAddButtonAsync(button);
        Canvas.ProblemBadgeSelected += (_, badge) => GoToProblemItem(ProblemItems.FirstOrDefault(p => p.Element == badge.Element));
        Canvas.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(CanvasViewModel.VisiblePage))
            {
                OnVisiblePageChanged();
            }
        };
        InitializeRulers();
        InitializeParagraph();
        InitializeQuickInsert();
        InitializeFields();
        InitializeStatusInfo();
        RefreshRecentFiles();
        PendingDraft = drafts.Load();
    }

    /// <summary>The toolbox: the elements, blocks and fields that can be inserted.</summary>
    public ToolboxViewModel Toolbox { get; }

    /// <summary>The properties of the selection.</summary>
    public PropertiesViewModel Properties { get; }

    /// <summary>Whether the open template can be edited: it is open, and its source reads as a tree.</summary>
    public bool CanEdit => editor is not null;

    /// <summary>Whether an element is selected.</summary>
    public bool HasSelection => SelectedOutlineNode is not null;

    /// <summary>Whether the style chosen in the list can be given to the selection.</summary>
    public bool CanApplySelectedStyle => CanEdit && HasSelection && SelectedStyleItem is not null;

    /// <summary>The word count the status bar shows: of the selection when there is one, else of the template.</summary>
    public string WordCountText => SelectionWordCount is { } selected
        ? string.Create(CultureInfo.CurrentCulture, $"{selected:N0} of {WordCount:N0} words")
        : WordCount == 1 ? "1 word" : string.Create(CultureInfo.CurrentCulture, $"{WordCount:N0} words");

    /// <summary>Whether the toolbox stands docked in the left panel.</summary>
    public bool IsToolboxDocked => ShowToolbox && !IsFocusMode && Toolbox.DockMode == ToolboxDockMode.Docked;

    /// <summary>Whether the toolbox floats over the canvas.</summary>
    public bool IsToolboxFloating => ShowToolbox && !IsFocusMode && Toolbox.DockMode == ToolboxDockMode.Floating;

    /// <summary>Whether the toolbox is collapsed to a strip of icons.</summary>
    public bool IsToolboxRail => ShowToolbox && !IsFocusMode && Toolbox.DockMode == ToolboxDockMode.Collapsed;

    /// <summary>Whether the toolbox shows as a panel, docked or floating.</summary>
    public bool IsToolboxPanelShown => IsToolboxDocked || IsToolboxFloating;

    /// <summary>Tells the views where the toolbox stands now.</summary>
    private void NotifyToolboxPlace()
    {
        OnPropertyChanged(nameof(IsToolboxDocked));
        OnPropertyChanged(nameof(IsToolboxFloating));
        OnPropertyChanged(nameof(IsToolboxRail));
        OnPropertyChanged(nameof(IsToolboxPanelShown));
    }

    /// <summary>Sets an attribute of the selected element, from the properties panel.</summary>
    private void SetSelectedAttribute(string name, string value)
    {
        if (editor is null || SelectedOutlineNode is not { } selected)
        {
            StatusText = CannotEditText();
            return;
        }
        _ = EditAsync(() => editor.SetAttributes(selected.Position, "Set " + name, [new KeyValuePair<string, string>(name, value)]));
    }

    /// <summary>Sets the text of the selected element, from the properties panel.</summary>
    private void SetSelectedText(string text)
    {
        if (editor is null || SelectedOutlineNode is not { } selected)
        {
            StatusText = CannotEditText();
            return;
        }
        _ = EditAsync(() => editor.SetText(selected.Position, text));
    }

    /// <summary>Opens the document named at launch: a library template, or a file at an address.
    /// A template that is open already is only shown.</summary>
    public async Task StartAsync(DesignerStartup startup, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(startup);
        if (TabOpenedFrom(startup) is { } open)
        {
            await ActivateTabAsync(open).ConfigureAwait(true);
            return;
        }
        if (startup.TemplateId is { } id && TemplateLibrary.Find(id) is { } choice)
        {
            await NewTemplateAsync(choice, cancellationToken).ConfigureAwait(true);
        }
        else if (startup.TemplateUrl is { IsFile: true } path)
        {
            OpenedFile file;
            try
            {
                file = new OpenedFile(Path.GetFileName(path.LocalPath), await File.ReadAllBytesAsync(path.LocalPath, cancellationToken).ConfigureAwait(true))
                {
                    Folder = Path.GetDirectoryName(path.LocalPath),
                    Modified = File.GetLastWriteTimeUtc(path.LocalPath),
                };
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                StatusText = "Cannot open " + path.LocalPath + ": " + ex.Message;
                return;
            }
            await OpenTemplateAsync(file, null, cancellationToken).ConfigureAwait(true);
        }
        else if (startup.TemplateUrl is { } address)
        {
            await OpenUrlAsync(address, cancellationToken).ConfigureAwait(true);
        }
    }

    /// <summary>Opens a file chosen in the platform's picker, already read, as a template.</summary>
    private Task OpenFileAsync(OpenedFile file, CancellationToken cancellationToken = default, string? sourceUrl = null)
        => OpenTemplateAsync(file, sourceUrl, cancellationToken);

    /// <summary>Starts a new template from a blank page, a starter or a sample.</summary>
    [RelayCommand]
    private async Task NewTemplateAsync(TemplateChoice? choice, CancellationToken cancellationToken)
    {
        choice ??= TemplateLibrary.Blanks[0];
        NewTemplate kit = TemplateLibrary.Create(choice);
        BeginTab(kit.FileName);
        CancelPendingEdit();
        document = new TemplateDocument(kit.FileName, kit.Source)
        {
            IsUntitled = true,
            IsSample = choice.Kind == TemplateChoiceKind.Sample,
            TemplateId = choice.Id,
            Companions = kit.Companions,
        };
        data = kit.Data is { } sample ? new DataFile(DataSet.Parse(sample.Name, sample.Content), null, null) : null;
        CurrentFile = new OpenedFile(kit.FileName, kit.Source);
        ShowSourceText();
        savedSource = kit.Source;
        IsModified = false;
        ShowRecords(data is null ? -1 : 0);
        StatusText = "New template: " + choice.Title + ". Laying out the pages...";
        var rendered = await RenderAsync(cancellationToken, false).ConfigureAwait(true);
        StatusText = "New template: " + choice.Title + rendered;
        SaveSession();
    }

    /// <summary>Asks for a template file and opens it.</summary>
    [RelayCommand]
    private async Task OpenAsync(CancellationToken cancellationToken)
    {
        OpenedFile? file;
        try
        {
            file = await files.OpenAsync(DesignerFileType.AxtTemplate, cancellationToken).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StatusText = "Cannot open the file: " + ex.Message;
            return;
        }
        if (file is not null)
        {
            await OpenTemplateAsync(file, null, cancellationToken).ConfigureAwait(true);
        }
    }

    /// <summary>Opens a file of the recent list again; one that is gone leaves the list.</summary>
    [RelayCommand]
    private async Task OpenRecentAsync(RecentFileItem? item, CancellationToken cancellationToken)
    {
        if (item?.Entry is not { } entry)
        {
            return;
        }
        if (entry.Bookmark is not { Length: > 0 } bookmark)
        {
            Forget(entry);
            StatusText = entry.Name + " can no longer be found: it left the recent files.";
            return;
        }
        OpenedFile? file;
        try
        {
            file = await files.OpenBookmarkAsync(bookmark, cancellationToken).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            file = null;
            StatusText = "Cannot open " + entry.Name + ": " + ex.Message;
        }
        if (file is null)
        {
            Forget(entry);
            return;
        }
        await OpenTemplateAsync(file, null, cancellationToken).ConfigureAwait(true);
    }

    /// <summary>Empties the recent files list.</summary>
    [RelayCommand]
    private void ClearRecentFiles()
    {
        foreach (var entry in recentFiles.Items.ToList())
        {
            Forget(entry);
        }
        StatusText = "Cleared the recent files.";
    }

    private bool CanSave() => HasDocument && document is not null;

    /// <summary>Saves the template where it came from; an untitled one asks where to.</summary>
    [RelayCommand(CanExecute = nameof(CanSave))]
    private Task SaveAsync(CancellationToken cancellationToken)
        => document is { IsUntitled: false, Bookmark: { Length: > 0 } } ? WriteTemplateAsync(false, cancellationToken) : WriteTemplateAsync(true, cancellationToken);

    /// <summary>Saves the template under a name and in a place the user chooses.</summary>
    [RelayCommand(CanExecute = nameof(CanSave))]
    private Task SaveAsAsync(CancellationToken cancellationToken) => WriteTemplateAsync(true, cancellationToken);

    /// <summary>Writes the template's source, to its own file or through the save dialog.</summary>
    private async Task WriteTemplateAsync(bool choose, CancellationToken cancellationToken)
    {
        CommitWriting();
        // Source typed a moment ago is laid out first, so the file holds it.
        await ApplyPendingEditAsync().ConfigureAwait(true);
        if (document is not { } doc)
        {
            return;
        }
        byte[] content = editor?.Source ?? doc.Source;
        SavedFile? saved;
        try
        {
            saved = choose || doc.Bookmark is null
                ? await files.SaveAsync(DesignerFileType.AxtTemplate, doc.Name, content, cancellationToken).ConfigureAwait(true)
                : await files.SaveToBookmarkAsync(doc.Bookmark, content, cancellationToken).ConfigureAwait(true)
                    ? new SavedFile(doc.Name, CurrentFile?.Folder, doc.Bookmark)
                    : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StatusText = "Cannot save " + doc.Name + ": " + ex.Message;
            return;
        }
        if (saved is null)
        {
            return;
        }
        document = doc with { Name = saved.Name, Source = content, Bookmark = saved.Bookmark, IsUntitled = false, IsSample = false };
        savedSource = content;
        IsModified = false;
        // The guides drawn on the template go with it to the name it is saved under.
        guidesFollowSave = true;
        CurrentFile = new OpenedFile(saved.Name, content) { Folder = saved.Folder, Bookmark = saved.Bookmark };
        drafts.Clear();
        PendingDraft = null;
        var remembered = Remember(new RecentFile(saved.Name) { Folder = saved.Folder, Bookmark = saved.Bookmark, OpenedAt = DateTimeOffset.Now });
        StatusText = "Saved " + saved.Name + remembered;
        SaveSession();
    }

    /// <summary>Closes the template of the tab that is showing, asking first when it has unsaved changes.</summary>
    [RelayCommand(CanExecute = nameof(HasDocument))]
    private Task CloseTemplateAsync() => CloseTabAsync(ActiveTab);

    /// <summary>Lays the template out again.</summary>
    [RelayCommand(CanExecute = nameof(HasDocument))]
    private async Task ReloadAsync(CancellationToken cancellationToken)
    {
        StatusText = "Laying out the pages...";
        StatusText = "Laid out again" + await RenderAsync(cancellationToken, false).ConfigureAwait(true);
    }

    /// <summary>Shows or hides the source editor.</summary>
    [RelayCommand]
    private void ToggleSource() => ShowSource = !ShowSource;

    /// <summary>Shows the list of problems, with the first one picked.</summary>
    [RelayCommand]
    private void ShowProblemsList()
    {
        ShowOutline = true;
        OpenProblems();
        if (ProblemItems.Count > 0)
        {
            GoToProblemItem(ProblemItems[0]);
        }
        else
        {
            StatusText = "The template has no problems.";
        }
    }

    /// <summary>Asks for a data file (JSON or CSV) and lays the template out with it.</summary>
    [RelayCommand(CanExecute = nameof(HasDocument))]
    private async Task OpenDataAsync(CancellationToken cancellationToken)
    {
        OpenedFile? file;
        try
        {
            file = await files.OpenAsync(DesignerFileType.Data, cancellationToken).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StatusText = "Cannot open the data: " + ex.Message;
            return;
        }
        if (file is not null)
        {
            await OpenDataAsync(file, cancellationToken).ConfigureAwait(true);
        }
    }

    /// <summary>The schema of a template's data, kept while its source stays the same.</summary>
    private DataSchema Schema(TemplateDocument template)
    {
        string source = TemplatePreview.Decode(template.Source);
        if (!string.Equals(source, schemaSource, StringComparison.Ordinal))
        {
            schema = DataSchema.FromTemplate(source, template.Companions);
            schemaSource = source;
        }
        return schema;
    }

    /// <summary>The schema of the open template's data; empty without a template.</summary>
    private DataSchema TemplateSchema() => document is { } template ? Schema(template) : new DataSchema();

    /// <summary>Opens the sample data editor.</summary>
    [RelayCommand(CanExecute = nameof(HasDocument))]
    private void EditSampleData()
    {
        ShowSource = true;
        ShowDataEditor = true;
    }

    /// <summary>Lays the sample data out with indents, one value a line.</summary>
    [RelayCommand(CanExecute = nameof(HasDocument))]
    private async Task PrettyPrintDataAsync()
    {
        if (SampleDataText.Length == 0 || HasSampleDataProblem)
        {
            StatusText = HasSampleDataProblem ? "Fix the sample data first: " + SampleDataProblem : "There is no sample data to lay out.";
            return;
        }
        try
        {
            using var parsed = System.Text.Json.JsonDocument.Parse(SampleDataText, new System.Text.Json.JsonDocumentOptions { CommentHandling = System.Text.Json.JsonCommentHandling.Skip, AllowTrailingCommas = true });
            await SetSampleDataTextAsync(System.Text.Json.JsonSerializer.Serialize(parsed.RootElement, new System.Text.Json.JsonSerializerOptions { WriteIndented = true })).ConfigureAwait(true);
        }
        catch (System.Text.Json.JsonException ex)
        {
            StatusText = "The sample data is not JSON: " + ex.Message;
        }
    }

    /// <summary>Whether the source panel shows the sample data editor rather than the template's source.</summary>
    [ObservableProperty]
    public partial bool ShowDataEditor { get; set; }

    /// <summary>Whether the changes a sync would make are shown for a decision.</summary>
    [ObservableProperty]
    public partial bool IsSyncPreviewOpen { get; private set; }

    /// <summary>What the sync preview says it would do.</summary>
    [ObservableProperty]
    public partial string SyncPreviewTitle { get; private set; } = string.Empty;

    /// <summary>The fields a sync would add to the sample data.</summary>
    public System.Collections.ObjectModel.ObservableCollection<string> SyncPreviewChanges { get; } = [];

    /// <summary>Works out the fields the template uses that the sample data lacks, and shows them before adding them.</summary>
    [RelayCommand(CanExecute = nameof(HasDocument))]
    private void SyncData()
    {
        if (document is not { } doc || HasSampleDataProblem)
        {
            StatusText = HasSampleDataProblem ? "Fix the sample data first: " + SampleDataProblem : CannotEditText();
            return;
        }
        string filled = Schema(doc).Sync(SampleDataText, out IReadOnlyList<string> added, DataSet.ModelRoot(SourceText, doc.Companions));
        if (added.Count == 0)
        {
            StatusText = "The sample data has every field the template uses.";
            return;
        }
        pendingSync = filled;
        SyncPreviewChanges.Clear();
        foreach (var path in added)
        {
            SyncPreviewChanges.Add(path);
        }
        SyncPreviewTitle = added.Count == 1 ? "Add 1 field to the sample data?" : string.Create(CultureInfo.CurrentCulture, $"Add {added.Count} fields to the sample data?");
        IsSyncPreviewOpen = true;
    }

    /// <summary>Adds the fields the sync preview shows.</summary>
    [RelayCommand]
    private async Task ApplySyncAsync()
    {
        IsSyncPreviewOpen = false;
        if (pendingSync is { } filled)
        {
            pendingSync = null;
            await SetSampleDataTextAsync(filled).ConfigureAwait(true);
            StatusText = "Added the fields to the sample data.";
        }
    }

    /// <summary>Leaves the sample data as it is.</summary>
    [RelayCommand]
    private void CancelSync()
    {
        pendingSync = null;
        IsSyncPreviewOpen = false;
        SyncPreviewChanges.Clear();
    }

    /// <summary>Saves the sample data to a file of its own.</summary>
    [RelayCommand(CanExecute = nameof(HasDocument))]
    private async Task SaveDataAsync(CancellationToken cancellationToken)
    {
        if (SampleDataText.Length == 0)
        {
            StatusText = "There is no sample data to save.";
            return;
        }
        var name = Path.ChangeExtension(document?.Name ?? "data", ".json");
        try
        {
            var saved = await files.SaveAsync(DesignerFileType.Data, name, Encoding.UTF8.GetBytes(SampleDataText), cancellationToken).ConfigureAwait(true);
            if (saved is not null)
            {
                StatusText = "Saved the sample data to " + saved.Name;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StatusText = "Cannot save the sample data: " + ex.Message;
        }
    }

    /// <summary>Asks for a licence file and registers it; the licence decides what it unlocks.</summary>
    [RelayCommand]
    private async Task LoadLicenseAsync(CancellationToken cancellationToken)
    {
        OpenedFile? file;
        try
        {
            file = await files.OpenAsync(DesignerFileType.License, cancellationToken).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StatusText = "Cannot read the licence file: " + ex.Message;
            return;
        }
        if (file is null)
        {
            return;
        }
        // The status returned describes the file; License follows the licence in force through StatusChanged,
        // so a rejected file leaves the last valid licence showing.
        DesignerLicenseStatus status = license.Load(file.Content);
        StatusText = status.IsUsable
            ? "Loaded the licence" + (status.Licensee is { } who ? " of " + who : string.Empty) + "."
            : "The licence was not loaded: " + (status.Problem ?? "it is not valid") + ".";
    }

    /// <summary>Inserts a toolbox item at the selection, or at the end of the flow when nothing is selected.</summary>
    [RelayCommand(CanExecute = nameof(CanEdit))]
    private Task InsertItemAsync(ToolboxItem? item) => item is not null && SelectedOutlineNode is null
        ? DropItemAsync(item, null, DropPlacement.Inside)
        : InsertAtSelectionAsync(item,
        SelectedOutlineNode is { } selected && editor?.ElementAt(selected.Position) is { } here && ElementCatalog.AcceptsBlocks(here.LocalName)
            ? DropPlacement.Inside
            : DropPlacement.After);
}
