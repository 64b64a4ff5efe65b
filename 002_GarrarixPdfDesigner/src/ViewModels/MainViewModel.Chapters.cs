/*
 * This part of the main view model turns toolbar and panel actions into template edits and mirrors
 * template state back into bindable properties. The actions covered are page breaks, paragraph
 * styles, contents dialogs, bookmark settings and table columns. Edits run through EditAsync
 * against the current editor. RefreshHeadingState follows a selection change and re-reads the
 * style index, the chapter mark and the command states. RefreshChapters rebuilds the chapter tree
 * from the editor's headings and the preview's source map. The flags updatingParagraphStyle,
 * updatingDocumentSettings and rebuildingChapters are raised while this code writes properties
 * itself, and WriteBookmarks returns early while updatingDocumentSettings is set.
 */
using System.Collections.ObjectModel;
using System.Text;
using Avalonia;
using Garrarix.Pdf.Designer.Editing;
using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Templates;
using Garrarix.Pdf.Templates.Syntax;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Garrarix.Pdf.Designer.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    // Page break kinds, as dropdown label, dropdown tag name, and dropdown tooltip.
    public static IReadOnlyList<(string Label, string Name, string Tip)> PageBreakKinds { get; } =
    [
        ("Next page", "next", "Start the next content on a new page"),
        ("Right page", "right", "Start the next content on a right-hand page, leaving a left-hand page blank if needed"),
        ("Left page", "left", "Start the next content on a left-hand page, leaving a right-hand page blank if needed"),
        ("Blank page", "blank", "Insert a completely blank page"),
    ];

    [RelayCommand(CanExecute = nameof(CanEdit))]
    private async Task InsertPageBreakAsync(string kind)
    {
        // Pending writing is committed before the editor is checked, so the break lands in the
        // template as it stands after that writing.
        CommitWriting();
        if (editor is null) { StatusText = CannotEditText(); return; }

        // Any kind not matched here, including null and "next", inserts a plain page break.
        var (markup, label) = kind switch
        {
            "right" => ("<page-break to=\"right\"/>", "Insert a break to the next right-hand page"),
            "left" => ("<page-break to=\"left\"/>", "Insert a break to the next left-hand page"),
            "blank" => ("<blank-page/>", "Insert a blank page"),
            _ => ("<page-break/>", "Insert a page break"),
        };

        // The break goes inside the selected element where it takes blocks, otherwise after it.
        SourcePosition? target = null;
        var placement = DropPlacement.Inside;
        // With no selected node, or when the selected position no longer resolves to an element,
        // target stays null with Inside placement. For example, a selected element that takes
        // blocks receives the break as a child, while a leaf gets it as the following sibling.
        if (SelectedOutlineNode is { } selected && editor.ElementAt(selected.Position) is { } here)
        {
            target = selected.Position;
            placement = ElementCatalog.AcceptsBlocks(here.LocalName) ? DropPlacement.Inside : DropPlacement.After;
        }

        var blank = false;
        var noPage = false;
        await EditAsync(() =>
        {
            // The replacement below happens inside the same edit callback, so the result EditAsync
            // receives is the blank page rather than the undone break.
            var result = editor.Insert(label, [markup], target, placement);
            // A break on a page that is still empty adds no page: without a kind it becomes a
            // blank page instead, any other kind stays and is reported.
            if (result.Selection is { } position && editor.ElementAt(position) is { } breakElement && TemplateEditor.IsBreakWithoutPage(breakElement))
            {
                // Only a null kind is swapped for a blank page. Every named kind, "next" among
                // them, keeps its break and only sets noPage.
                if (kind is null)
                {
                    editor.Undo();
                    result = editor.Insert("Insert a blank page", ["<blank-page/>"], target, placement);
                    blank = true;
                }
                else
                {
                    noPage = true;
                }
            }
            return result;
        }).ConfigureAwait(true);
        // Both flags are written inside the callback and read only after the await, so these
        // messages are set after the edit has run.
        if (noPage)
        {
            StatusText = "This break adds no page: the page is still empty. Use Blank page to add one.";
        }
        else if (blank)
        {
            StatusText = "Insert a blank page: the page was still empty, so a page break would add no page.";
        }
    }

    /// <summary>
    /// True only when nothing follows, the element is a "text" element, and the editor reports that
    /// it starts an empty page.
    /// </summary>
    private static bool TakesBlankPage(AxtElement element, RichText rest) =>
        rest.Length == 0 && element.LocalName == "text" && TemplateEditor.StartsEmptyPage(element);

    [RelayCommand]
    private Task SetParagraphStyleAsync(int level)
    {
        var selected = SelectedOutlineNode;
        // With no selection or no editor the command quietly does nothing. The two cases below
        // explain themselves in the status bar instead.
        if (selected is null || editor is null) return Task.CompletedTask;
        if (HasMultipleSelection)
        {
            StatusText = "Select one paragraph or heading to change its style.";
            return Task.CompletedTask;
        }
        if (!editor.CanSetParagraphStyle(selected.Position))
        {
            StatusText = "Select a paragraph or a heading to change its style.";
            return Task.CompletedTask;
        }
        return EditAsync(() => editor.SetParagraphStyle(selected.Position, level));
    }

    /// <summary>
    /// SelectedParagraphStyle is an index into this list, and ParagraphStyleText shows the entry at
    /// that index.
    /// </summary>
    public static IReadOnlyList<string> ParagraphStyles { get; } =
    [
        "Body",
        "Title",
        "Section",
        "Subsection",
        "A subsubsection",
        "A subsubsubsection",
        "Heading 6",
        "Quote",
        "Caption",
    ];

    public static IReadOnlyList<string> BookmarkDepthChoices => ContentsDialogViewModel.DepthChoices;

    public ContentsDialogViewModel ContentsDialog { get; }

    // Which chapters there are depends both on heading styles (kept in the template) and on
    // page numbers (which only the preview that carries the source position knows), so the
    // chapter list is rebuilt after every preview instead of being computed on the fly.
    public ObservableCollection<ChapterItem> Chapters { get; } = [];

    [ObservableProperty]
    public partial bool ShowChapters { get; set; }

    // The chapter in effect where the cursor stands, or none where no heading has been
    // reached yet.
    [ObservableProperty]
    public partial ChapterItem? SelectedChapter { get; set; }

    /// <summary>
    /// -1 means no style applies to the selection, and ParagraphStyleText then shows "Style".
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ParagraphStyleText))]
    public partial int SelectedParagraphStyle { get; set; } = -1;

    /// <summary>
    /// For example, -1 or 9 gives "Style", while 1 gives "Title".
    /// </summary>
    public string ParagraphStyleText => SelectedParagraphStyle < 0 || SelectedParagraphStyle >= ParagraphStyles.Count
        ? "Style"
        : ParagraphStyles[SelectedParagraphStyle];

    /// <summary>
    /// Mirrors the checks in SetParagraphStyleAsync, so the control is disabled in exactly the
    /// cases where the command would only print a message.
    /// </summary>
    public bool CanSetParagraphStyle => !HasMultipleSelection && SelectedOutlineNode?.Position is { } position &&
        editor?.CanSetParagraphStyle(position) == true;

    // The document-settings button is editable templates only: with something that cannot
    // be edited there is nothing for it to be about.
    public bool CanEditDocumentSettings => editor?.Bookmarks() is not null;

    [ObservableProperty]
    public partial bool BookmarksEnabled { get; set; }

    [ObservableProperty]
    public partial int BookmarkDepthIndex { get; set; }

    [ObservableProperty]
    public partial bool OpenBookmarksPanel { get; set; }

    [ObservableProperty]
    public partial bool NumberHeadings { get; set; }

    public bool IsChaptersEmpty => Chapters.Count == 0;

    public string ChaptersEmptyText => editor is null
        ? "The chapter list shows the headings of the template once it can be edited."
        : "No headings yet. Select a paragraph and pick a heading style, then the chapters show here.";

    [RelayCommand(CanExecute = nameof(CanEdit))]
    private void OpenTableOfContentsDialog() => OpenContentsDialog(ContentsKind.TableOfContents);

    /// <summary>
    /// Any other kind, including null, opens the figures list.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanEdit))]
    private void OpenListOfDialog(string kind) => OpenContentsDialog(kind switch
    {
        "tables" => ContentsKind.Tables,
        "equations" => ContentsKind.Equations,
        "listings" => ContentsKind.Listings,
        _ => ContentsKind.Figures,
    });

    [RelayCommand]
    private Task ConfirmContentsDialog()
    {
        if (!ContentsDialog.IsOpen || editor is null)
        {
            ContentsDialog.Close();
            return Task.CompletedTask;
        }

        // The options and the editing flag are read before Close.
        var options = ContentsDialog.Options();
        var editing = ContentsDialog.IsEditing;
        ContentsDialog.Close();

        // Editing the very TOC or list that was chosen changes that element in place.
        if (editing && contentsTarget is { } target &&
            editor.ElementAt(target) is { } existing && existing.LocalName == options.ElementName)
        {
            return EditAsync(() => editor.SetOptions(target, "Change the " + options.Noun, options.Attributes()));
        }

        return InsertAtSelectionOrEndAsync(new ToolboxItem(options.Noun, string.Empty, [options.Markup()]), "Insert " + options.Noun);
    }

    [RelayCommand]
    private void CancelContentsDialog() => ContentsDialog.Close();

    [RelayCommand]
    private void ShowElementOutline()
    {
        // Hides the chapters, masters and styles panels so that only the element outline shows.
        ShowChapters = false;
        ShowMasters = false;
        ShowStyles = false;
        ShowOutline = true;
    }

    [RelayCommand]
    private void ShowChapterList()
    {
        // Leaves the masters and styles flags untouched and only switches the outline area to
        // chapters.
        ShowChapters = true;
        ShowOutline = true;
    }

    public void GoToChapter(ChapterItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        var wasSelected = SelectedOutlineNode?.Position == item.Position;
        Select(item.Position);
        // If the chapter was already selected, or the selection did not land on its position,
        // highlights are drawn here directly so that the click still shows the chapter.
        if (wasSelected || SelectedOutlineNode?.Position != item.Position)
        {
            Canvas.ShowHighlights(sourceMap?.Locate(item.Position) ?? [], true, ResizeHandles(item.Position));
        }
        // A page number of 0 means the source map found no box for the heading.
        StatusText = item.PageNumber > 0 ? item.Description : item.Description + ". It makes no box on the pages.";
    }

    private void RefreshHeadingState()
    {
        updatingParagraphStyle = true;
        try
        {
            // Stays -1 when nothing is selected, the position has no element, the element cannot
            // take a style, or ParagraphStyleOf returns null.
            SelectedParagraphStyle = SelectedOutlineNode is { } selected &&
                editor?.ElementAt(selected.Position) is { } element &&
                editor.CanSetParagraphStyle(selected.Position)
                ? TemplateEditor.ParagraphStyleOf(element) ?? -1
                : -1;
        }
        finally
        {
            updatingParagraphStyle = false;
        }

        // These run after the flag is cleared, so they see the new style index.
        FollowSelectionInChapters();
        OnPropertyChanged(nameof(CanSetParagraphStyle));
        SetParagraphStyleCommand.NotifyCanExecuteChanged();
        OpenTableOfContentsDialogCommand.NotifyCanExecuteChanged();
        OpenListOfDialogCommand.NotifyCanExecuteChanged();
        RefreshFormatState();
        RefreshPageSetup();
        RefreshStyles();
    }

    // The chapter the selection lies in, found by position, so the mark follows the
    // selection without anyone picking a chapter.
    private void FollowSelectionInChapters()
    {
        // The previous flag value is saved and restored rather than cleared, so a caller that
        // already raised rebuildingChapters keeps it raised.
        var chapter = SelectedOutlineNode is { } node ? ChapterItem.Find(Chapters, node.Position) : null;
        if (ReferenceEquals(chapter, SelectedChapter)) return;
        var rebuilding = rebuildingChapters;
        rebuildingChapters = true;
        try
        {
            SelectedChapter = chapter;
        }
        finally
        {
            rebuildingChapters = rebuilding;
        }
    }

    private void RefreshDocumentSettings()
    {
        updatingDocumentSettings = true;
        try
        {
            // Without an editor the defaults are depth 6 with the panel closed.
            var settings = editor?.Bookmarks() ?? new BookmarkSettings(6, false);
            BookmarksEnabled = settings.Depth > 0;
            // A depth of 0 only switches bookmarks off and leaves BookmarkDepthIndex as it was.
            // For example, depth 3 gives index 2, and depth 8 is capped to index 5.
            if (settings.Depth > 0)
            {
                BookmarkDepthIndex = Math.Min(settings.Depth, 6) - 1;
            }

            OpenBookmarksPanel = settings.OpenPanel;
            NumberHeadings = editor?.NumbersHeadings ?? false;
        }
        finally
        {
            updatingDocumentSettings = false;
        }

        OnPropertyChanged(nameof(CanEditDocumentSettings));
        OnPropertyChanged(nameof(ChaptersEmptyText));
    }

    // Rebuilt after every preview: heading styles live in the template, and the page a
    // heading lands on is what the preview map answers for.
    private void RefreshChapters()
    {
        rebuildingChapters = true;
        try
        {
            // The selection is cleared before the items it points to are removed.
            SelectedChapter = null;
            Chapters.Clear();
            if (editor is not null)
            {
                var stack = new Stack<ChapterItem>();
                foreach (var (element, level) in editor.Headings())
                {
                    var position = TemplateEditor.PositionOf(element);
                    // The page is the lowest page among the heading's boxes, or 0 when the preview
                    // has no box for it.
                    var boxes = sourceMap?.Locate(position) ?? [];
                    var item = new ChapterItem(TitleOf(element), level, position,
                        boxes.Count > 0 ? boxes.Min(b => b.PageNumber) : 0);

                    while (stack.Count > 0 && stack.Peek().Level >= level) stack.Pop();
                    (stack.Count > 0 ? stack.Peek().Children : Chapters).Add(item);
                    stack.Push(item);
                }
            }
        }
        finally
        {
            rebuildingChapters = false;
        }

        FollowSelectionInChapters();
        OnPropertyChanged(nameof(IsChaptersEmpty));
        OnPropertyChanged(nameof(ChaptersEmptyText));
    }

    private static string TitleOf(AxtElement element)
    {
        var title = new StringBuilder();
        var space = false;
        foreach (var c in element.InnerText)
        {
            // Any run of whitespace becomes one space, and only between words. Leading and
            // trailing whitespace never reaches the title, so "  Intro \n to X  " becomes "Intro
            // to X".
            if (char.IsWhiteSpace(c)) { space = title.Length > 0; continue; }
            if (space) { title.Append(' '); space = false; }
            title.Append(c);
        }
        return title.Length == 0 ? "(empty heading)" : title.ToString();
    }

    private void WriteBookmarks()
    {
        // Returns while RefreshDocumentSettings writes the same properties, so loading settings is
        // not written back as an edit.
        if (updatingDocumentSettings || editor is null) return;
        // A depth index clamped to 0–5 becomes a depth of 1–6, and disabled bookmarks give depth
        // 0. The panel is requested open only while bookmarks are enabled.
        var depth = BookmarksEnabled ? Math.Clamp(BookmarkDepthIndex, 0, 5) + 1 : 0;
        KeepSelection(() => editor.SetBookmarks(new BookmarkSettings(depth, BookmarksEnabled && OpenBookmarksPanel)));
    }

    // A settings edit keeps the element that was selected selected, wherever the edit moves it.
    private Task KeepSelection(Func<EditResult> edit)
    {
        var selected = SelectedOutlineNode;
        return EditAsync(() =>
        {
            // The element is resolved before the edit, since its position may change with it.
            var element = selected is null ? null : editor?.ElementAt(selected.Position);
            EditResult result;
            try
            {
                // On one of these three exception types the shown settings are reloaded from the
                // template before the exception is rethrown.
                result = edit();
            }
            catch (Exception e) when (e is InvalidOperationException or FormatException or ArgumentException)
            {
                // The settings shown go back to what the template holds.
                RefreshDocumentSettings();
                throw;
            }
            // An element that is no longer in a document keeps the result's own selection.
            if (result is null || element?.Document is null) return result;
            return result with { Selection = TemplateEditor.PositionOf(element) };
        });
    }

    public TableColumnsViewModel Columns { get; }

    private TableColumnsViewModel CreateColumns() => new(SetColumnAsync, AddColumnAsync, RemoveColumnAsync);

    private void RefreshColumns()
    {
        // Columns are offered only for a single selected, unprefixed "table" element. In every
        // other case the panel is shown empty and not editable.
        if (editor is null || HasMultipleSelection || SelectedOutlineNode is not { } selected ||
            editor.ElementAt(selected.Position) is not { LocalName: "table", Prefix: null or "" } table)
        {
            Columns.Show(null, [], false);
            return;
        }

        // A table that repeats its rows offers the fields of its items as column values.
        var fields = new List<string>();
        var each = table.Elements("for").FirstOrDefault()?.GetAttribute("each");
        if (each is not null)
        {
            // For example, each="row in data.rows" splits at " in " into the item "row" and the
            // path text "data.rows", giving fields such as "{row.name}". The check split > 0 needs
            // a non-empty item name.
            var split = each.IndexOf(" in ", StringComparison.Ordinal);
            if (split > 0 && DataSchema.PathOf(each[(split + 4)..]) is { } path)
            {
                var item = each[..split].Trim();
                fields.AddRange(ListItemFields(path).Select(f => "{" + item + "." + f + "}"));
            }
        }
        // Columns are editable unless the table's position is locked.
        Columns.Show(editor.ColumnsOf(selected.Position), fields, !IsLocked(selected.Position));
    }

    private Task SetColumnAsync(int column, ColumnPart part, string value)
    {
        // The previous error is cleared first.
        Columns.Error = null;
        // Header and Value set column text. Every other part sets the width.
        return TableEditAsync(position => part switch
        {
            ColumnPart.Header => editor.SetColumnText(position, column, true, value),
            ColumnPart.Value => editor.SetColumnText(position, column, false, value),
            _ => editor.SetColumnWidth(position, column, value),
        }, "Select a table first.");
    }

    // A new column shows the first item field that no column uses yet.
    private Task AddColumnAsync()
    {
        // If every field is already used, the first field is repeated, and with no fields the
        // value is empty.
        var used = Columns.Columns.Select(c => c.Value).ToHashSet(StringComparer.Ordinal);
        var value = Columns.ItemFields.FirstOrDefault(f => !used.Contains(f)) ??
                    (Columns.ItemFields.Count > 0 ? Columns.ItemFields[0] : string.Empty);
        return TableEditAsync(position => editor.AddColumn(position, "Column", value), "Select a table first.");
    }

    private Task RemoveColumnAsync(int column) =>
        TableEditAsync(position => editor.RemoveColumn(position, column), "Select a table first.");

    public event EventHandler? RecoveredFromError;

    [ObservableProperty]
    public partial bool IsErrorDialogOpen { get; private set; }

    [ObservableProperty]
    public partial string? ErrorMessage { get; private set; }

    [ObservableProperty]
    public partial string? ErrorSummary { get; private set; }

    [ObservableProperty]
    public partial string? ErrorLogText { get; private set; }
}
