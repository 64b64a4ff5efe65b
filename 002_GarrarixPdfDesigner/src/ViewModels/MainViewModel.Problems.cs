using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garrarix.Pdf.Designer.Editing;
using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Templates.Syntax;

namespace Garrarix.Pdf.Designer.ViewModels;

/// <summary>The main window: the file, the source, the rendered preview, and the messages extracted from it.</summary>
public sealed partial class MainViewModel : ObservableObject
{
    public int WarningCount => ProblemItems.Count(i => i.IsWarning);

    /// <summary>The problems in short, as counts of errors and warnings.</summary>
    public string ProblemSummary
    {
        get
        {
            var parts = new List<string>();
            if (ErrorCount > 0)
                parts.Add(Count(ErrorCount, "error"));
            if (WarningCount > 0)
                parts.Add(Count(WarningCount, "warning"));
            // With no problems this is an empty string, not "0 errors".
            return string.Join(", ", parts);
        }
    }

    /// <summary>Selects the element a problem is on, tells what it is, and moves the source to it.</summary>
    [RelayCommand]
    private void GoToProblemItem(ProblemItem? item)
    {
        if (item is null)
            return;

        OpenProblems();
        // Keeps Next and Previous stepping on from the item picked here. An item not in the list
        // gives -1, which StepProblem treats as having no position.
        problemCursor = ProblemItems.IndexOf(item);
        if (item.Element is { } position && OutlineNode.Find(Outline, position) is { } node)
        {
            node.ExpandParents();
            SelectedOutlineNode = node;
        }

        StatusText = item.SeverityText + (item.ElementText.Length > 0 ? " in " + item.ElementText : string.Empty) + ": " + item.Problem.Message
            + (item.HasFixes ? " Quick fix: " + item.Fixes[0].Title + "." : string.Empty);
        if (item.Problem.HasLocation)
            SourceNavigationRequested?.Invoke(this, new SourceNavigationEventArgs(new SourcePosition(item.Problem.Line, item.Problem.Column), 0));
    }

    [RelayCommand]
    private Task ApplyQuickFixAsync(QuickFix? fix)
    {
        if (fix is null || editor is null)
            return Task.CompletedTask;

        // The editor is captured now, so the deferred edit works on the editor this command saw,
        // even if the field changes or becomes null meanwhile.
        var current = editor;
        // A null result from Apply is turned into an exception with a message, rather than passed
        // on as an edit.
        return EditAsync(() => fix.Apply(current) ?? throw new InvalidOperationException("the template changed, and the fix no longer applies."));
    }

    [RelayCommand(CanExecute = nameof(HasProblems))]
    private void NextProblem() => StepProblem(1);

    [RelayCommand(CanExecute = nameof(HasProblems))]
    private void PreviousProblem() => StepProblem(-1);

    private void StepProblem(int step)
    {
        if (ProblemItems.Count == 0)
            return;

        // With no valid cursor, forward starts at the first problem and backward at the last.
        // Otherwise the step wraps around: with 5 problems and the cursor on 0, a step of -1 gives
        // (0 - 1 + 5) % 5 = 4. Adding Count keeps the left side non-negative, since C#'s % keeps
        // the sign of the dividend.
        var index = problemCursor < 0 || problemCursor >= ProblemItems.Count
            ? (step > 0 ? 0 : ProblemItems.Count - 1)
            : (problemCursor + step + ProblemItems.Count) % ProblemItems.Count;
        GoToProblemItem(ProblemItems[index]);
    }

    /// <summary>Selects the element a problem mark on the pages stands for, and tells the first of its problems.</summary>
    private void SelectProblemElement(SourcePosition position)
    {
        if (OutlineNode.Find(Outline, position) is not { } node)
            return;

        node.ExpandParents();
        // The flag is up only for this assignment. Whatever reacts to the selection change can
        // tell it came from a mark on the pages, and finally lowers the flag even if a handler
        // throws.
        selectingFromCanvas = true;
        try
        {
            SelectedOutlineNode = node;
        }
        finally
        {
            selectingFromCanvas = false;
        }

        // An element can carry several problems. The cursor and the message take the first, and
        // the rest are counted: 3 problems read "(2 more)".
        var here = ProblemItems.Where(i => i.Element == position).ToList();
        if (here.Count > 0)
        {
            problemCursor = ProblemItems.IndexOf(here[0]);
            var first = here[0];
            StatusText = first.SeverityText + " in " + first.ElementText + ": " + first.Problem.Message
                + (here.Count > 1 ? string.Create(CultureInfo.InvariantCulture, $" ({here.Count - 1} more)") : string.Empty)
                + (first.HasFixes ? " Quick fix: " + first.Fixes[0].Title + " (problems list or Ctrl+K)." : string.Empty);
        }
    }

    private void BuildProblemItems()
    {
        ProblemItems.Clear();
        problemCursor = -1;
        // Records which text these items describe. RefreshProblemMarks compares against it to drop
        // the marks once the source has moved on.
        problemsSource = SourceText;
        // The parsed document is used only while the editor holds exactly this text. Otherwise
        // element positions and fixes would refer to another text, so each item is built with no
        // element and no fixes.
        var parsed = editor is { } current && current.Text == SourceText ? current.Document : null;
        foreach (var diagnostic in Problems)
        {
            var element = parsed is null ? null : QuickFixes.ElementOf(parsed, diagnostic);
            IReadOnlyList<QuickFix> fixes = parsed is not null ? QuickFixes.For(parsed, diagnostic) : [];
            ProblemItems.Add(new ProblemItem(diagnostic, element is null ? null : TemplateEditor.PositionOf(element), element?.Name ?? string.Empty, fixes));
        }

        // These are raised after the list is filled, so the counts and summary are read from the
        // new items. HasProblems depends on the list, so both commands must re-query CanExecute.
        OnPropertyChanged(nameof(ErrorCount));
        OnPropertyChanged(nameof(WarningCount));
        OnPropertyChanged(nameof(ProblemSummary));
        RefreshStatusInfo();
        NextProblemCommand.NotifyCanExecuteChanged();
        PreviousProblemCommand.NotifyCanExecuteChanged();
        RefreshProblemMarks();
    }

    /// <summary>Marks the problems on the outline, and on the pages where the preview still shows the source.</summary>
    private void RefreshProblemMarks()
    {
        // Once the source has changed since the items were built, the map is empty. Every outline
        // mark and page badge is then cleared rather than left on stale positions.
        var byElement = problemsSource == SourceText
            ? ProblemItems.Where(i => i.Element.HasValue).GroupBy(i => i.Element!.Value).ToDictionary(g => g.Key, g => g.ToList())
            : new Dictionary<SourcePosition, List<ProblemItem>>();

        // The stack walks the whole tree without recursion. Every node is reset, so marks from the
        // previous build never survive.
        var pending = new Stack<OutlineNode>(Outline);
        var marked = new List<OutlineNode>();
        while (pending.Count > 0)
        {
            var node = pending.Pop();
            node.HasNestedProblem = false;
            if (byElement.TryGetValue(node.Position, out var items))
            {
                node.HasError = items.Any(i => !i.IsWarning);
                node.ProblemText = string.Join(Environment.NewLine, items.Select(i => i.Problem.Message));
                marked.Add(node);
            }
            else
            {
                node.ProblemText = string.Empty;
                node.HasError = false;
            }

            foreach (var child in node.Children)
                pending.Push(child);
        }

        foreach (var node in marked)
        {
            // Climbs only until a parent is already marked, because that parent's ancestors were
            // marked by the earlier climb. This relies on the first pass clearing every
            // HasNestedProblem before any climb starts.
            for (var parent = node.Parent; parent is not null && !parent.HasNestedProblem; parent = parent.Parent)
                parent.HasNestedProblem = true;
        }

        var badges = new List<ProblemBadge>();
        // Badges are placed only while the source map matches the preview, so boxes from an older
        // layout never get marks. Each element gets at most MaxBadgesPerElement boxes, however
        // many places it is located in.
        if (sourceMap is { } map && sourceMapIsCurrent)
        {
            foreach (var (position, items) in byElement)
            {
                var isError = items.Any(i => !i.IsWarning);
                var message = string.Join(Environment.NewLine, items.Select(i => i.Problem.Message));
                badges.AddRange(map.Locate(position).Take(MaxBadgesPerElement).Select(box => new ProblemBadge(box, isError, message, position)));
            }
        }

        // This is called even with an empty list, which removes the badges shown before.
        Canvas.ShowProblemBadges(badges);
    }

    /// <summary>
    /// 1 gives "1 error" and 2 gives "2 errors", with digits in the invariant culture.
    /// </summary>
    private static string Count(int count, string noun)
        => count.ToString(CultureInfo.InvariantCulture) + " " + noun + (count == 1 ? string.Empty : "s");


    public static IReadOnlyList<string> PageSizes => TemplateEditor.PageSizes;

    [ObservableProperty][NotifyPropertyChangedFor(nameof(CanSetupPage), nameof(PageSizeText), nameof(IsLandscape), nameof(PageSetupText))]
    public partial PageSetup? PageSetup { get; private set; }

    /// <summary>True when there is a page setup to edit here: the document declares its pages, and edits are allowed.</summary>
    public bool CanSetupPage => PageSetup is not null && CanEdit;

    public string PageSizeText => PageSetup is { Size: { Length: > 0 } size } ? size : "Page size";

    public bool IsLandscape => PageSetup?.Landscape ?? false;

    /// <summary>
    /// The section prefix appears only when the template has more than one section.
    /// </summary>
    public string PageSetupText => PageSetup is { } setup
        ? (CurrentSection is { } section && sections.Count > 1 ? PagesOf(section) + ": " : string.Empty)
          + (setup.Size.Length > 0 ? setup.Size : "Default size") + (setup.Landscape ? " landscape" : " portrait")
          + (setup.Margin.Length > 0 ? ", margins " + setup.Margin : string.Empty)
        : "The template has no pages of its own; it takes the pages of the template it extends.";

    /// <summary>True when the columns in the ribbon can act on the selection: one element, or one made of elements.</summary>
    public bool CanSetColumns => !HasMultipleSelection && SelectedOutlineNode is { } node && editor is not null
        && (editor.ElementAt(node.Position) is { LocalName: "columns" } || editor.CanWrap(node.Position));

    /// <summary>Notified when the editor should move to its find box.</summary>
    public event EventHandler? FindRequested;

    /// <summary>Sets the pages' size to a named size.</summary>
    [RelayCommand(CanExecute = nameof(CanSetupPage))]
    private Task SetPageSizeAsync(string? size)
    {
        if (!string.IsNullOrWhiteSpace(size) && CurrentSection is { } section)
            return EditAsync(() => editor?.SetSectionSize(section, size, IsLandscape) is { } edit ? edit with { Selection = SelectedOutlineNode?.Position } : null);
        return Task.CompletedTask;
    }

    [RelayCommand(CanExecute = nameof(CanSetupPage))]
    private Task SetOrientationAsync(string? orientation)
    {
        if (CurrentSection is not { } section)
            return Task.CompletedTask;

        // Orientation keeps the declared size. With none declared it falls back to "A4", since
        // SetSectionSize always takes a size.
        var size = PageSetup is { Size: { Length: > 0 } declared } ? declared : "A4";
        return EditAsync(() => editor?.SetSectionSize(section, size, orientation == "landscape") is { } edit ? edit with { Selection = SelectedOutlineNode?.Position } : null);
    }

    [RelayCommand(CanExecute = nameof(CanSetupPage))]
    private Task SetMarginsAsync(MarginChoice? margins)
    {
        if (margins is null || CurrentSection is not { } section)
            return Task.CompletedTask;

        return EditAsync(() => editor?.SetSectionMargins(section, margins.Value) is { } edit ? edit with { Selection = SelectedOutlineNode?.Position } : null);
    }

    /// <summary>The ribbon tab shown.</summary>
    [ObservableProperty]
    private int selectedRibbonTab;

    /// <summary>
    /// ShowPageSetup opens index 2, so "Page" must stay third.
    /// </summary>
    public static IReadOnlyList<string> RibbonTabs { get; } = ["Elements", "Format", "Page", "View"];

    /// <summary>True while the ribbon is reduced to its tab strip.</summary>
    public bool IsRibbonCollapsed
    {
        get => settings.RibbonCollapsed;
        set
        {
            if (settings.RibbonCollapsed == value)
                return;

            settings.RibbonCollapsed = value;
            OnPropertyChanged(nameof(IsRibbonCollapsed));
            OnPropertyChanged(nameof(RibbonToggleTip));
            NotifyRibbonDisplay();
        }
    }

    /// <summary>True while the ribbon is just the commands, without their labels.</summary>
    public bool IsRibbonSimplified
    {
        get => settings.RibbonSimplified;
        set
        {
            if (settings.RibbonSimplified == value)
                return;

            settings.RibbonSimplified = value;
            OnPropertyChanged(nameof(IsRibbonSimplified));
            NotifyRibbonDisplay();
        }
    }

    /// <summary>
    /// How the ribbon is shown, as one of three: the commands with their labels; the same commands without
    /// them, for more room; or nothing but the tabs. A shortcut for setting the two below by hand.
    /// </summary>
    public RibbonDisplay RibbonDisplay
    {
        get => IsRibbonCollapsed
            ? RibbonDisplay.TabsOnly
            : IsRibbonSimplified ? RibbonDisplay.Simplified : RibbonDisplay.Full;
        set
        {
            if (value == RibbonDisplay)
                return;

            // The Simplified flag is left alone when collapsing to tabs only. Reopening then
            // returns to the Full or Simplified choice made before.
            if (value != RibbonDisplay.TabsOnly)
                IsRibbonSimplified = value == RibbonDisplay.Simplified;

            IsRibbonCollapsed = value == RibbonDisplay.TabsOnly;
        }
    }

    /// <summary>
    /// Only true selects a display. A false write is ignored, so clearing one of the three flags
    /// never leaves the ribbon with none chosen.
    /// </summary>
    private void SetRibbonDisplayFrom(bool on, RibbonDisplay display)
    {
        if (on)
            RibbonDisplay = display;
    }

    private void NotifyRibbonDisplay()
    {
        OnPropertyChanged(nameof(RibbonDisplay));
        OnPropertyChanged(nameof(IsRibbonFullDisplay));
        OnPropertyChanged(nameof(IsRibbonSimplifiedDisplay));
        OnPropertyChanged(nameof(IsRibbonTabsOnlyDisplay));
    }

    public bool IsRibbonFullDisplay { get => RibbonDisplay == RibbonDisplay.Full; set => SetRibbonDisplayFrom(value, RibbonDisplay.Full); }

    public bool IsRibbonSimplifiedDisplay { get => RibbonDisplay == RibbonDisplay.Simplified; set => SetRibbonDisplayFrom(value, RibbonDisplay.Simplified); }

    public bool IsRibbonTabsOnlyDisplay { get => RibbonDisplay == RibbonDisplay.TabsOnly; set => SetRibbonDisplayFrom(value, RibbonDisplay.TabsOnly); }

    public string RibbonToggleTip => IsRibbonCollapsed ? "Show the ribbon commands (Ctrl+F1)" : "Collapse the ribbon to its tabs, for more room for the pages (Ctrl+F1)";

    /// <summary>Hides or shows the ribbon's commands, leaving the tabs.</summary>
    [RelayCommand]
    private void ToggleRibbon() => IsRibbonCollapsed = !IsRibbonCollapsed;

    [RelayCommand]
    private void SetRibbonDisplay(RibbonDisplay display) => RibbonDisplay = display;

    /// <summary>Shows one of the ribbon's tabs, opening it when it is down.</summary>
    public void ShowRibbonTab(int index)
    {
        // Out-of-range indexes are clamped, so 7 opens the last tab. Showing a tab also opens a
        // collapsed ribbon and leaves focus mode.
        SelectedRibbonTab = Math.Clamp(index, 0, RibbonTabs.Count - 1);
        IsRibbonCollapsed = false;
        IsFocusMode = false;
    }

    /// <summary>Shows the ribbon tab with the page setup.</summary>
    [RelayCommand(CanExecute = nameof(CanEdit))]
    private void ShowPageSetup() => ShowRibbonTab(2);

    [RelayCommand(CanExecute = nameof(HasDocument))]
    private void Find()
    {
        ShowDataEditor = false;
        FindRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Wraps the selection in columns (or unwraps the columns it is, when <paramref name="count"/> is 1).</summary>
    [RelayCommand]
    private Task SetColumnsAsync(int count)
    {
        if (editor is null || SelectedOutlineNode is not { } selected || HasMultipleSelection)
        {
            StatusText = "Select one element to set it in columns.";
            return Task.CompletedTask;
        }

        // Only a count of one unwraps, and only when the selection is the columns, not just a selection that
        // happens to be in one.
        var text = count.ToString(CultureInfo.InvariantCulture);
        // A count above 1 changes the columns' count in place, and any other count unwraps them.
        if (editor.ElementAt(selected.Position) is { LocalName: "columns" })
        {
            if (count > 1)
                return EditAsync(() => editor.SetAttributes(selected.Position, "Set " + text + " columns", [new KeyValuePair<string, string>("count", text)]));
            return EditAsync(() => editor.Unwrap(selected.Position));
        }
        else
        {
            // Wrapping in a single column would change nothing, so it is refused.
            if (count <= 1)
            {
                StatusText = "The selection is in one column already.";
                return Task.CompletedTask;
            }
            return EditAsync(() => editor.Wrap(selected.Position, new WrapContainer("columns", "Columns", "<columns count=\"" + text + "\">")));
        }
    }

    /// <summary>The fields on the current record, for the Fields ribbon tab.</summary>
    public IReadOnlyList<DataField> DataFields()
    {
        var onRecord = data;
        // No record, no document, or a stale record index gives no fields rather than an
        // exception.
        if (onRecord is null || document is null || SelectedRecordIndex < 0 || SelectedRecordIndex >= onRecord.Set.Records.Count)
            return [];

        JsonElement bound;
        try
        {
            bound = DataSet.Bind(onRecord.Set.Records[SelectedRecordIndex], SourceText, document.Companions);
        }
        catch (Exception exception) when (exception is JsonException or FormatException or InvalidOperationException)
        {
            return [];
        }

        var fields = new List<DataField>();
        CollectDataFields(bound, string.Empty, 0, fields);
        return fields;
    }

    /// <summary>Inserts a field: into the selected text, or as a paragraph of its own.</summary>
    [RelayCommand(CanExecute = nameof(CanEdit))]
    private Task InsertFieldAsync(string? path)
    {
        if (editor is null || string.IsNullOrWhiteSpace(path))
            return Task.CompletedTask;

        path = FormattedField(path);
        return InsertTokenAsync("{" + path + "}", "Insert the field " + path, FieldItem(path));
    }

    private Task InsertTokenAsync(string token, string label, ToolboxItem paragraph)
    {
        if (editor is null)
            return Task.CompletedTask;

        var selected = SelectedOutlineNode;
        // Only elements whose text can be edited take the token inline. Anything else, or several
        // selected elements, gets a new paragraph.
        if (selected is not null && !HasMultipleSelection && editor.ElementAt(selected.Position) is not null
            and { LocalName: "text" or "cell" or "item" or "h1" or "h2" or "h3" or "h4" or "h5" or "h6" }
            && CanEditText(selected.Position, out var body))
        {
            // A space is added unless the text is empty or already ends in whitespace: "Total" and
            // "{sum}" give "Total {sum}".
            var joined = body.Length is 0 || char.IsWhiteSpace(body[^1]) ? body + token : body + " " + token;
            return EditAsync(() => editor.SetText(selected.Position, joined) is { } edit ? edit with { Label = label } : null);
        }

        return InsertItemAsync(paragraph);
    }

    /// <summary>The formats a field can be written with, each with what it shows.</summary>
    public static IReadOnlyList<(string Format, string Description)> FieldFormats { get; } =
    [
        ("n0", "Money: just the amount, no currency mark"),
        ("n2", "Money with cents"),
        ("n0…n6", "Digits after the point, from none to six"),
        ("n0,0", "With thousands separators, and zero where it is zero"),
        ("i", "Whole numbers: no currency, nothing after the point"),
        ("%p", "Percent: the number times one hundred"),
        ("%f", "Percent the number is as it stands"),
        ("d", "A date, from 2026-06-30"),
        ("dd/MM/yyyy", "The day and month the way Africa writes them"),
        ("dd MMMM yyyy", "A date with the month named"),
        ("p", "All that is known, in the words of the language"),
    ];

    [ObservableProperty]
    private string fieldFormat = string.Empty;

    /// <summary>The path a template uses for a field, with the chosen format appended when one is chosen, the
    /// path has no format of its own yet, and the format is one of <see cref="FieldFormats"/>.</summary>
    public string FormattedField(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        // The format is appended only when the path has no '|' yet and the format is listed in
        // FieldFormats. With "n2" chosen, "total" becomes "total | n2", while "total | i" is left
        // unchanged.
        return FieldFormat.Length is not 0 && !path.Contains('|', StringComparison.Ordinal)
            && FieldFormats.Any(f => f.Format == FieldFormat)
            ? path + " | " + FieldFormat
            : path;
    }
}
