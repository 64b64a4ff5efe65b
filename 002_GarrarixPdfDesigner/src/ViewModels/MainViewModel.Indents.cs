/*
 * Builds the command-palette entries for window commands and view settings, and carries out the
 * indent and outdent commands for the current selection. Command wraps an ICommand so the palette
 * can ask CanExecute and await async commands through Execute, while Setting wraps a plain action
 * that runs at once. StepIndentAsync picks one path in order: forward to an active inline text
 * edit, move a single list item, change the level of several list items, or else rewrite the
 * left-indent attribute of each indentable selected element. TryIndent, StyleIndent and
 * IndentValue turn written or style-inherited indents into points and back into attribute text.
 * SetParagraphAsync and StepIndentAsync gather per-element attribute changes and apply them
 * through EditAsync as one labelled edit whose selection is reset to the primary element.
 */
using Garrarix.Pdf.Designer.Editing;
using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Templates.Syntax;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Garrarix.Pdf.Designer.ViewModels;

/// <summary>
/// The main window's view-model.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>The formatting of the element the selection is in.</summary>
    public ParagraphViewModel Paragraph { get; }

    /// <summary>Adds the commands of the window: switching, layout, zoom, pages and guides.</summary>
    private void AddViewEntries(List<PaletteEntry> list)
    {
        // Titles that flip with state are chosen when this method runs, so each entry reads the
        // state at build time; an empty detail and no reason make Command fall back to "Open a
        // template first." or NeedsSelection when the command is off.
        list.Add(Command(ShowToolbox ? "Hide the toolbox" : "Show the toolbox", "Ctrl+Shift+1",
            ToggleToolboxCommand, detail: "", keywords: "panel elements", id: "toolbox"));
        // The three place entries share PlaceToolboxCommand and differ only by the ToolboxDockMode
        // parameter; the detail names the current place only while the toolbox is shown.
        list.Add(Command("Dock the toolbox in the left panel", null, PlaceToolboxCommand, ToolboxDockMode.Docked,
            Toolbox.IsDocked && ShowToolbox ? "It is there now." : string.Empty,
            keywords: "toolbox place panel left", id: "toolbox-dock"));
        list.Add(Command("Float the toolbox over the canvas", null, PlaceToolboxCommand, ToolboxDockMode.Floating,
            Toolbox.IsFloating && ShowToolbox ? "It floats now." : string.Empty,
            keywords: "toolbox place card move", id: "toolbox-float"));
        list.Add(Command("Collapse the toolbox to a strip of icons", null, PlaceToolboxCommand, ToolboxDockMode.Collapsed,
            Toolbox.IsCollapsed && ShowToolbox ? "It is a strip now." : string.Empty,
            keywords: "toolbox place rail narrow", id: "toolbox-collapse"));
        // Cycles through the places rather than naming one, so it takes no parameter and needs no
        // detail.
        list.Add(Command("Move the toolbox to its next place", "Ctrl+Shift+7",
            CycleToolboxPlaceCommand, keywords: "toolbox dock float collapse", id: "toolbox-cycle"));
        // The title offers the opposite of the current toolbox size, read from Toolbox.IsCompact.
        list.Add(Command(Toolbox.IsCompact ? "Toolbox: show icons with names" : "Toolbox: show icons only", "Ctrl+Shift+8",
            ToggleToolboxViewSizeCommand, detail: "",
            keywords: "toolbox view size compact grid list",
            id: "toolbox-size"));
        // Each panel toggle has a stable id, so the entry keeps its identity while its title
        // switches between Show and Hide.
        list.Add(Command(ShowOutline ? "Hide the outline" : "Show the outline", "Ctrl+Shift+2",
            ToggleOutlineCommand, detail: "", keywords: "panel tree", id: "outline"));
        list.Add(Command(ShowProperties ? "Hide the properties" : "Show the properties", "Ctrl+Shift+3",
            TogglePropertiesCommand, detail: "", keywords: "panel attributes", id: "properties"));
        // This title names what the panel switches to, not whether it is shown.
        list.Add(Command(ShowChapters ? "Show the element outline" : "Show the chapter list", "Ctrl+Shift+4",
            ToggleChaptersCommand, detail: "", keywords: "panel bookmarks headings", id: "chapters"));
        list.Add(Command(ShowSource ? "Hide the source" : "Show the source", "Ctrl+U",
            ToggleSourceCommand, detail: "", keywords: "panel xml markup", id: "source"));
        // Focus mode takes its shortcut text from FocusModeKey instead of a literal.
        list.Add(Command(IsFocusMode ? "Leave focus mode" : "Focus mode: only the pages", FocusModeKey,
            ToggleFocusModeCommand, detail: "", keywords: "distraction free zen full screen writing hide panels ribbon",
            id: "focus"));
        // The three view-mode entries share SetViewModeCommand and pass a DocumentViewMode as the
        // parameter.
        list.Add(Command("Design view: the pages only", "Ctrl+1", SetViewModeCommand,
            DocumentViewMode.Design, detail: "", keywords: "view mode wysiwyg pages", id: "view-design"));
        list.Add(Command("Split view: the pages and the source", "Ctrl+2", SetViewModeCommand, DocumentViewMode.Split,
            detail: "", keywords: "view mode side by side xml markup", id: "view-split"));
        list.Add(Command("Source view: the source only", "Ctrl+3", SetViewModeCommand, DocumentViewMode.Source,
            detail: "", keywords: "view mode xml markup code", id: "view-source"));
        // The title names the orientation the split will switch to.
        list.Add(Command(IsSplitVertical ? "Split view: the source beside the pages" : "Split view: the source under the pages",
            null, ToggleSplitOrientationCommand, detail: "",
            keywords: "view mode horizontal vertical", id: "view-split-direction"));
        // An explicit reason replaces the fallback wording whenever CanExecute returns false for
        // the tab commands.
        list.Add(Command("Go to the next tab", NextTabKey, NextTabCommand, detail: "",
            keywords: "tabs templates documents switch", reason: "Only one template is open.", id: "tab-next"));
        list.Add(Command("Go to the previous tab", PreviousTabKey, PreviousTabCommand, detail: "",
            keywords: "tabs templates documents switch", reason: "Only one template is open.", id: "tab-previous"));
        list.Add(Command("Close the other tabs", CloseOtherTabsKey, CloseOtherTabsCommand, detail: "",
            keywords: "tabs templates documents", id: "tab-close-others"));
        list.Add(Command("Close all tabs", CloseAllTabsKey, CloseAllTabsCommand, detail: "",
            keywords: "tabs templates documents", id: "tab-close-all"));
        // Without an id, Command uses the title as the entry's id.
        list.Add(Command("Show the problems", null, ShowProblemsListCommand, detail: "", keywords: "errors warnings diagnostics",
            reason: "The template has no problems."));
        list.Add(Command("Go to the next problem", "F8", NextProblemCommand, detail: "", keywords: "errors warnings diagnostics",
            reason: "The template has no problems."));
        list.Add(Command("Go to the previous problem", "Shift+F8", PreviousProblemCommand, detail: "",
            keywords: "errors warnings diagnostics", reason: "The template has no problems."));
        // One entry is added for every quick fix of every problem, so a problem with two fixes
        // gives two entries.
        foreach (ProblemItem problem in ProblemItems)
        {
            foreach (QuickFix fix in problem.Fixes)
            {
                // The detail reads severity, element, then message, e.g. SeverityText "Error",
                // ElementText "para" and message "Bad value" give "Error in para: Bad value"; an
                // empty ElementText drops the " in" part. The fix itself is the command parameter,
                // and NeedsEditableTemplate is the reason when it cannot run.
                list.Add(Command("Quick fix: " + fix.Title, null, ApplyQuickFixCommand, fix,
                    problem.SeverityText +
                        (problem.ElementText.Length > 0 ? " in " + problem.ElementText : string.Empty) + ": " + problem.Problem.Message,
                    "fix problem error warning repair " + problem.Problem.Code,
                    NeedsEditableTemplate));
            }
        }

        // The zoom, page and guide entries forward to the canvas view-model's commands; those
        // without a reason use the fallback wording from Command.
        list.Add(Command("Zoom in", "Ctrl+=", Canvas.ZoomInCommand, keywords: "magnify larger plus"));
        list.Add(Command("Zoom out", "Ctrl+-", Canvas.ZoomOutCommand, keywords: "smaller minus"));
        list.Add(Command("Zoom: real size (100 %)", "Ctrl+0", Canvas.ActualSizeCommand, keywords: "actual"));
        list.Add(Command("Zoom: fit page", "Shift+1", Canvas.FitPageCommand, keywords: "whole"));
        list.Add(Command("Zoom to the selection", "Shift+2", Canvas.ZoomToSelectionCommand, keywords: "fit focus element",
            reason: "Select an element on the page first."));
        list.Add(Command("Zoom: fit width", "Shift+3", Canvas.FitWidthCommand));
        list.Add(Command("First page", "Home", Canvas.FirstPageCommand, keywords: "go navigate",
            reason: "There are no pages."));
        list.Add(Command("Previous page", "PageUp", Canvas.PreviousPageCommand, keywords: "go navigate back",
            reason: "This is the first page."));
        list.Add(Command("Next page", "PageDown", Canvas.NextPageCommand, keywords: "go navigate forward",
            reason: "This is the last page."));
        list.Add(Command("Last page", "End", Canvas.LastPageCommand, keywords: "go navigate", reason: "There are no pages."));
        list.Add(Command("Clear the guides", null, Canvas.ClearGuidesCommand, keywords: "rulers", reason: "There are no guides."));
        list.Add(Command("Reset the zero point", null, Canvas.ResetOriginCommand, keywords: "rulers origin"));
    }

    /// <summary>Adds the view settings: every colour scheme, and reduced motion; with the window open, the view settings too.</summary>
    private void AddSettingEntries(List<PaletteEntry> list, bool open)
    {
        // Each theme gets its own entry; the local copy gives every lambda its own choice to
        // assign.
        foreach (ThemeChoice choice in ThemeChoices)
        {
            ThemeChoice theme = choice;
            // The id is left null so each theme entry is told apart by its title, and current puts
            // "Current setting" in the detail of the active theme.
            list.Add(Setting("Theme: " + ThemeName(theme), () => Theme = theme,
                current: Theme == theme, keywords: "colour color dark light appearance", id: null));
        }

        // Reduced motion is offered whether or not the window is open.
        list.Add(Setting(ReduceMotion ? "Turn animations back on" : "Reduce motion: no animations",
            () => ReduceMotion = !ReduceMotion, keywords: "animation accessibility", id: "motion"));
        // The rulers, guides, margins, units and document settings follow only when open is true.
        if (!open)
            return;

        list.Add(Setting(Canvas.ShowRulers ? "Hide the rulers" : "Show the rulers",
            () => Canvas.ShowRulers = !Canvas.ShowRulers, "Ctrl+R", keywords: "measure", id: "rulers"));
        list.Add(Setting(Canvas.ShowGuides ? "Hide the guides" : "Show the guides",
            () => Canvas.ShowGuides = !Canvas.ShowGuides, "Ctrl+Shift+R", keywords: "lines", id: "guides"));
        list.Add(Setting(Canvas.SnapToGuides ? "Do not snap to the guides" : "Snap to the guides",
            () => Canvas.SnapToGuides = !Canvas.SnapToGuides, keywords: "magnet align", id: "snap"));
        list.Add(Setting(Canvas.ShowMargins ? "Hide the page margins" : "Show the page margins",
            () => Canvas.ShowMargins = !Canvas.ShowMargins, keywords: "border", id: "margins"));
        // One entry per unit choice; the unit's own text is added to the keywords so typing "mm"
        // finds it.
        foreach (string unit in CanvasViewModel.UnitChoices)
        {
            string shown = unit;
            list.Add(Setting("Unit: " + UnitName(unit), () => Canvas.UnitText = shown,
                current: Canvas.UnitText == shown, keywords: "measure status bar " + unit));
        }

        // Bookmarks and heading numbering change the document, so they appear only when
        // CanEditDocumentSettings allows it.
        if (CanEditDocumentSettings)
        {
            list.Add(Setting(BookmarksEnabled ? "PDF bookmarks: off" : "PDF bookmarks from the headings",
                () => BookmarksEnabled = !BookmarksEnabled, keywords: "chapter list outline", id: "bookmarks"));
            list.Add(Setting(NumberHeadings ? "Do not number the headings" : "Number the headings",
                () => NumberHeadings = !NumberHeadings, keywords: "1.1 numbering chapters", id: "numbering"));
        }
    }

    /// <summary>A window command, with the wording that says why it is off right now.</summary>
    private PaletteEntry Command(string title, string? shortcut, System.Windows.Input.ICommand command,
        object? parameter = null, string detail = "", string keywords = "", string? reason = null, string? id = null) =>
        new(PaletteCategory.Command, title, () => Execute(command, parameter), () => command.CanExecute(parameter))
        {
            Id = id ?? title,
            Shortcut = shortcut ?? string.Empty,
            Detail = detail,
            Keywords = keywords,
            UnavailableReason = reason ?? (HasDocument ? NeedsSelection : "Open a template first.")
        };

    /// <summary>Runs a command: the async ones awaited through their task, the rest directly.</summary>
    private static System.Threading.Tasks.Task Execute(System.Windows.Input.ICommand command, object? parameter)
    {
        // Async commands hand back their task so the palette can await the work; other commands
        // run synchronously and report an already completed task.
        if (command is IAsyncRelayCommand asynchronous)
            return asynchronous.ExecuteAsync(parameter);
        command.Execute(parameter);
        return System.Threading.Tasks.Task.CompletedTask;
    }

    /// <summary>A theme's name as the menu reads it.</summary>
    private static string ThemeName(ThemeChoice theme) => theme switch
    {
        ThemeChoice.Light => "Light",
        ThemeChoice.Dark => "Dark",
        _ => "Like the system"
    };

    /// <summary>A setting entry that applies its change at once, marked when it is the current setting.</summary>
    private static PaletteEntry Setting(string title, Action change, string? shortcut = null, bool current = false, string keywords = "", string? id = null) =>
        new(PaletteCategory.Setting, title, () => { change(); return Task.CompletedTask; }, null)
        {
            // A setting has no availability check, since null is passed for it, and its id falls
            // back to the title like a command's.
            Id = id ?? title,
            Shortcut = shortcut ?? string.Empty,
            Detail = current ? "Current setting" : string.Empty,
            Keywords = keywords
        };

    /// <summary>Runs a format choice, which completes at once.</summary>
    private static Task SetFormatChoice(Action choose)
    {
        // The choice runs synchronously before the completed task is returned.
        choose();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Any unit other than mm, cm or in is named as points.
    /// </summary>
    private static string UnitName(string unit) => unit switch { "mm" => "millimetres (mm)", "cm" => "centimetres (cm)", "in" => "inches (in)", _ => "points (pt)" };

    /// <summary>Whether the selection can be indented one step: an unlocked list item, several list items, or elements that take a left indent.</summary>
    private bool CanIndentSelection()
    {
        // No outline node selected means nothing to indent.
        OutlineNode? node = SelectedOutlineNode;
        if (node is null)
            return false;
        AxtElement? element = editor?.ElementAt(node.Position);
        // True for a single unlocked list item, for more than one selected position that are all
        // list items, or for any selected element that takes a left indent; locked items in a
        // multiple selection still pass here and are refused later by StepIndentAsync.
        return element is not null && ((element.LocalName == "item" && !HasMultipleSelection && !IsLocked(node.Position))
            || SelectedItems().Count > 1 || IndentTargets().Count > 0);
    }

    /// <summary>Whether the element's first line is indented. A hanging indent counts as not indented.</summary>
    private static bool FirstLineSet(AxtElement element)
    {
        // Set means written, not negative and, if readable, above zero: "-12pt" and "0" count as
        // not indented, while a value Lengths cannot parse counts as indented unless it starts
        // with '-'.
        string? value = ParagraphSpacing.Read(element, ParagraphMeasure.FirstLine);
        return value is not null && (!Lengths.TryParse(value, out double points) || points > 0) && !value.TrimStart().StartsWith('-');
    }

    /// <summary>The selected positions when all of them are list items, else an empty list.</summary>
    private List<SourcePosition> SelectedItems()
    {
        // All-or-nothing: one selected position that is not an item, or is missing, yields an
        // empty list.
        List<SourcePosition> positions = SelectedPositions.ToList();
        return editor is not null && positions.Count > 0 && positions.All(p => editor.ElementAt(p) is AxtElement element && element.LocalName == "item")
            ? positions
            : new List<SourcePosition>();
    }

    /// <summary>An edit that was not one, saying why on the status bar rather than failing silently.</summary>
    private EditResult? Nothing(string reason)
    {
        // The status bar gets the reason and the caller gets null, so the edit delegate produces
        // no edit.
        StatusText = reason;
        return null;
    }

    /// <summary>The selected elements the indent commands can move: those that take a left indent and are not locked.</summary>
    private List<(SourcePosition Position, AxtElement Element)> IndentTargets()
    {
        // The list stays empty without an editor or a selected outline node.
        List<(SourcePosition Position, AxtElement Element)> list = new();
        if (editor is null || SelectedOutlineNode is null)
            return list;
        foreach (SourcePosition position in SelectedPositions)
        {
            AxtElement? element = editor.ElementAt(position);
            // Missing elements, elements ParagraphSpacing will not indent and locked elements are
            // skipped, so one locked element does not block the others.
            if (element is not null && ParagraphSpacing.CanIndent(element) && !IsLocked(position))
                list.Add((position, element));
        }

        return list;
    }

    /// <summary>Sets a paragraph measure of the target elements to a value, or removes it with null, as one edit.</summary>
    public Task SetParagraphAsync(IReadOnlyList<SourcePosition> targets, ParagraphMeasure measure, string? value)
    {
        ArgumentNullException.ThrowIfNull(targets);
        // Pending inline writing is committed before the elements are read, so the changes apply
        // to the text as written.
        CommitWriting();
        if (editor is null)
        {
            StatusText = CannotEditText();
            return Task.CompletedTask;
        }

        // Each entry pairs a position with the attribute changes for it; a null or empty change
        // list means nothing differs and the element is left out.
        List<(SourcePosition, IReadOnlyList<KeyValuePair<string, string>>)> changes = new();
        foreach (SourcePosition position in targets)
        {
            AxtElement? element = editor.ElementAt(position);
            if (element is null)
                continue;
            List<KeyValuePair<string, string>>? values = ParagraphSpacing.Changes(element, measure, value);
            if (values is not null && values.Count > 0)
                changes.Add((position, values));
        }

        // When no element would change, no edit is made and RefreshParagraph is called instead.
        if (changes.Count == 0)
        {
            RefreshParagraph();
            return Task.CompletedTask;
        }

        // The label reads e.g. "Set the " followed by MeasureName of the measure, or "Remove the "
        // when value is null.
        string label = (value is null ? "Remove the " : "Set the ") + MeasureName(measure);
        // The selected node wins as the element to select afterwards; targets[0] exists here
        // because changes is not empty.
        SourcePosition primary = SelectedOutlineNode?.Position ?? targets[0];
        return EditAsync(() =>
        {
            // The selection of the result is replaced by primary, so the same element stays
            // selected after the edit.
            EditResult? edit = editor!.SetAttributesOf(label, changes);
            return edit is null ? null : edit with { Selection = primary };
        });
    }

    /// <summary>
    /// A step of zero or more indents and a negative step outdents; the first matching case below
    /// handles the request and the rest are not tried.
    /// </summary>
    private Task StepIndentAsync(int step)
    {
        if (editor is null || SelectedOutlineNode is null)
            return Task.CompletedTask;
        OutlineNode node = SelectedOutlineNode;
        InlineTextEdit? edit = ActiveWriting;
        // While an inline text edit is running, the step goes to it as an Indent or Outdent action
        // and the returned task is the writing task.
        if (edit is not null && Canvas.TextEdit is { HasEnded: false })
        {
            edit.Act(step >= 0 ? TextEditAction.Indent : TextEditAction.Outdent);
            return LastWriting;
        }

        // A single list item with rich text is moved by the editor's own Indent or Outdent, whose
        // label and selection become the edit result.
        if (!HasMultipleSelection && editor.ElementAt(node.Position) is { } element
            && element.LocalName == "item" && editor.RichTextOf(node.Position) is { } content)
        {
            if (IsLocked(node.Position))
            {
                StatusText = "The item is locked. Unlock it to change its indent.";
                return Task.CompletedTask;
            }

            return EditAsync(() => step >= 0
                ? editor.Indent(node.Position, content) is { } indented ? new EditResult(indented.Label, indented.Selection) : null
                : editor.Outdent(node.Position, content) is { } outdented ? new EditResult(outdented.Label, outdented.Selection) : null);
        }

        // Several selected items move together, but one locked item stops the whole move.
        if (HasMultipleSelection && SelectedItems() is { Count: > 1 } items)
        {
            if (items.Any(IsLocked))
            {
                StatusText = "An item is locked. Unlock it to change its level.";
                return Task.CompletedTask;
            }

            // ChangeItemLevels returning null falls through to Nothing, which explains on the
            // status bar why the items could not move.
            return EditAsync(() => editor.ChangeItemLevels(items, step) ?? Nothing(step >= 0
                ? "The items cannot move in a level: the first item of a list has no item before it."
                : "The items cannot move out a level."));
        }

        // Every other selection changes the left-indent attribute of each indentable, unlocked
        // element.
        List<(SourcePosition Position, AxtElement Element)> targets = IndentTargets();
        if (targets.Count == 0)
        {
            StatusText = "The selection cannot be indented. Select a paragraph, a heading, a list, a box or a table.";
            return Task.CompletedTask;
        }

        List<(SourcePosition, IReadOnlyList<KeyValuePair<string, string>>)> changes = new();
        // Counts elements whose indent is not a plain length, so the message below can say why
        // nothing changed.
        int unreadable = 0;
        foreach ((SourcePosition position, AxtElement target) in targets)
        {
            if (!TryLeftIndent(target, out double points))
            {
                unreadable++;
                continue;
            }

            // The new indent is derived from the current points and the step, then IndentValue
            // decides whether it is written or removed.
            double moved = ParagraphSpacing.Stepped(points, step);
            string? value = IndentValue(target, ParagraphMeasure.LeftIndent, moved);
            List<KeyValuePair<string, string>>? values = ParagraphSpacing.Changes(target, ParagraphMeasure.LeftIndent, value);
            if (values is not null && values.Count > 0)
                changes.Add((position, values));
        }

        if (changes.Count == 0)
        {
            // Any unreadable indent takes priority in the message; otherwise every readable indent
            // already gave no change.
            StatusText = unreadable > 0
                ? "Cannot change the indent: it is not a plain length, such as a binding. Change it in the source view."
                : "The indent is 0 already.";
            return Task.CompletedTask;
        }

        string label = step >= 0 ? "Increase the indent" : "Decrease the indent";
        // The edit keeps the selected node as the selection, even when several elements changed.
        SourcePosition primary = node.Position;
        return EditAsync(() =>
        {
            EditResult? result = editor!.SetAttributesOf(label, changes);
            return result is null ? null : result with { Selection = primary };
        });
    }

    /// <summary>Reads the left indent of an element in points.</summary>
    private bool TryLeftIndent(AxtElement element, out double points) =>
        TryIndent(element, ParagraphMeasure.LeftIndent, out points);

    /// <summary>Reads an indent measure in points: its written value, else what its style sets; false when the written value is not a plain length.</summary>
    private bool TryIndent(AxtElement element, ParagraphMeasure measure, out double points)
    {
        // A written value takes precedence, and failing to parse it returns false with no style
        // fallback.
        string? written = ParagraphSpacing.Read(element, measure);
        if (written is not null)
            return Lengths.TryParse(written, out points);
        // With nothing written, the style's indent, or 0, is used and the read counts as
        // successful.
        points = StyleIndent(element, measure);
        return true;
    }

    /// <summary>The indent the element's style sets, or 0 when it sets none.</summary>
    private double StyleIndent(AxtElement element, ParagraphMeasure measure)
    {
        // Only the left and right indents map to a style property; any other measure gives 0.
        StyleProperty? property = measure switch
        {
            ParagraphMeasure.LeftIndent => StyleProperty.LeftIndent,
            ParagraphMeasure.RightIndent => StyleProperty.RightIndent,
            _ => null
        };
        if (editor is null || property is null)
            return 0;
        // An element with no style key inherits no indent.
        string? key = TemplateEditor.StyleKeyOf(element);
        if (key is null)
            return 0;
        try
        {
            // The style's effective value must exist and parse as a length, else the result is 0.
            return editor.ReadStyles().Find(key)?.Effective.TryGetValue(property.Value, out string? value) is true
                && Lengths.TryParse(value!, out double points)
                    ? points
                    : 0;
        }
        catch (Exception ex) when (ex is InvalidOperationException or FormatException)
        {
            // Style reading that fails with these two exception types is treated as no style
            // indent.
            return 0;
        }
    }

    /// <summary>The value to write for an indent: at zero, null removes the attribute, unless the style sets an indent, which an explicit 0 then overrides.</summary>
    private string? IndentValue(AxtElement element, ParagraphMeasure measure, double points)
    {
        // Anything within 0.01 points counts as zero; with a style indent an explicit 0 is written
        // so the style's value does not come back, and without one the attribute is removed.
        if (Math.Abs(points) < 0.01)
            return StyleIndent(element, measure) > 0 ? ParagraphSpacing.Format(0, Canvas.Unit) : null;
        // Non-zero indents are written in the canvas's current unit.
        return ParagraphSpacing.Format(points, Canvas.Unit);
    }

    /// <summary>Indents or outdents, while writing, the list item or element being written, in one edit that keeps the caret.</summary>
    private bool StepIndentWhileWriting(InlineTextEdit edit, SourcePosition position, AxtElement element,
        RichText content, int caret, int step)
    {
        // False only when there is no editor; every other case returns true, even when only a
        // status message results.
        if (editor is null)
            return false;
        if (element.LocalName == "item")
        {
            // List items move through the editor's Indent or Outdent, and KeepCaret keeps the
            // caret at the given offset after the move.
            LastWriting = WriteAsync(edit, position, () => KeepCaret(step >= 0
                ? editor.Indent(position, content)
                : editor.Outdent(position, content), caret));
            return true;
        }

        // Inline elements that take no left indent are refused with a pointer to the surrounding
        // block.
        if (!ParagraphSpacing.CanIndent(element))
        {
            StatusText = "This text cannot be indented. Indent the block around it.";
            return true;
        }

        if (!TryLeftIndent(element, out double points))
        {
            StatusText = "Cannot change the indent: it is not a plain length, such as a binding. Change it in the source view.";
            return true;
        }

        double moved = ParagraphSpacing.Stepped(points, step);
        List<KeyValuePair<string, string>> values = ParagraphSpacing.Changes(element, ParagraphMeasure.LeftIndent,
            IndentValue(element, ParagraphMeasure.LeftIndent, moved))!;
        // An empty change list means the stepped value equals what is there, which the status
        // reports as zero already.
        if (values.Count == 0)
        {
            StatusText = "The indent is 0 already.";
            return true;
        }

        string label = step >= 0 ? "Increase the indent" : "Decrease the indent";
        // The text being written and the indent attribute are saved together in one edit, with the
        // caret restored, and the task is kept as LastWriting.
        LastWriting = WriteAsync(edit, position, () => editor.WriteWithAttributes(position, content, label, values, caret));
        return true;
    }
}
