/*
 * Supports the designer's status bar, selection moves and style panel. MovableSelection picks the
 * selected elements that can move on one page. MovePlacesAsync turns per-element offsets into new
 * x and y attribute values through PlaceChanges and ShiftedLength and hands them to EditAsync.
 * WithNoteAsync then appends the LeftOutNote text to the status line. The status, word-count and
 * style properties are computed on read, so RefreshStatusInfo and RefreshWordStatus raise their
 * change notifications. InitializeStatusInfo keeps a handler on whichever inline text edit the
 * canvas currently has.
 */
using Garrarix.Pdf.Designer.Editing;
using Garrarix.Pdf.Designer.Services;
using Garrarix.Pdf.Templates.Syntax;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace Garrarix.Pdf.Designer.ViewModels;

public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Keeps selected elements that are movable, unlocked and have at least one box, then picks one
    /// page and pairs each element with its first box there; elements with no box on that page are
    /// counted in leftOut. Example: three selected, two on page 2 and one only on page 3, with page
    /// 2 chosen, gives two entries and leftOut 1.
    /// </summary>
    private List<(SourcePosition Position, PageBox Box)> MovableSelection(out int leftOut)
    {
        leftOut = 0;
        List<(SourcePosition Position, PageBox Box)> movable = [];
        // Without an editor or a source map nothing can be located, so the list is empty and
        // leftOut stays 0.
        if (editor is null || sourceMap is not { } map)
        {
            return movable;
        }

        List<(SourcePosition Position, IReadOnlyList<PageBox> Boxes)> located = SelectedPositions
            .Where(p => IsMovablePlace(p) && !IsLocked(p))
            .Select(p => (Position: p, Boxes: map.Locate(p)))
            .Where(c => c.Boxes.Count > 0)
            .ToList();
        if (located.Count == 0)
        {
            return movable;
        }

        // The page comes from the selected outline node's first box when it has one, otherwise
        // from the first located element's first box.
        int page = SelectedOutlineNode is { } node && map.Locate(node.Position) is { Count: > 0 } nodeBoxes
            ? nodeBoxes[0].PageNumber
            : located[0].Boxes[0].PageNumber;
        foreach ((SourcePosition position, IReadOnlyList<PageBox> boxes) in located)
        {
            // An element with several boxes on the chosen page is represented by the first of them
            // only.
            List<PageBox> onPage = boxes.Where(b => b.PageNumber == page).ToList();
            if (onPage.Count == 0)
            {
                leftOut++;
            }
            else
            {
                movable.Add((position, onPage[0]));
            }
        }
        return movable;
    }

    /// <summary>
    /// The leading space lets the note be appended straight after a sentence; 3 gives " 3 selected
    /// elements on other pages were left out."
    /// </summary>
    private static string LeftOutNote(int leftOut) => leftOut switch
    {
        0 => "",
        1 => " 1 selected element on another page was left out.",
        _ => " " + leftOut.ToString(CultureInfo.InvariantCulture) + " selected elements on other pages were left out.",
    };

    /// <summary>
    /// Each move is a position with x and y offsets. When no attribute would change, or there is no
    /// editor, nothing is edited and the status shows unchanged if it was given. Otherwise all
    /// changes go to one SetAttributesOf call under label.
    /// </summary>
    private Task MovePlacesAsync(string label, IReadOnlyList<(SourcePosition, double, double)> moves, string? unchanged)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(label);
        ArgumentNullException.ThrowIfNull(moves);

        List<(SourcePosition, IReadOnlyList<KeyValuePair<string, string>>)> changes = PlaceChanges(moves);
        if (changes.Count == 0 || editor is null)
        {
            if (unchanged is not null)
            {
                StatusText = unchanged;
            }
            return Task.CompletedTask;
        }

        // The editor is checked again inside the lambda because EditAsync runs it later, when
        // editor may have become null.
        return EditAsync(() => editor?.SetAttributesOf(label, changes));
    }

    private List<(SourcePosition, IReadOnlyList<KeyValuePair<string, string>>)> PlaceChanges(
        IReadOnlyList<(SourcePosition, double, double)> moves)
    {
        List<(SourcePosition, IReadOnlyList<KeyValuePair<string, string>>)> changes = [];
        foreach ((SourcePosition position, double dx, double dy) in moves)
        {
            List<KeyValuePair<string, string>> attributes = [];
            // Offsets of 0.01 or less count as no move, and only attributes that IsPlainLength
            // accepts are rewritten. For example, dx 0.005 with dy 3 changes y only.
            if (Math.Abs(dx) > 0.01 && IsPlainLength(position, "x"))
            {
                attributes.Add(new("x", ShiftedLength(position, "x", dx)));
            }
            if (Math.Abs(dy) > 0.01 && IsPlainLength(position, "y"))
            {
                attributes.Add(new("y", ShiftedLength(position, "y", dy)));
            }
            // Positions with nothing to change are dropped, so an empty result means there is
            // nothing to write.
            if (attributes.Count > 0)
            {
                changes.Add((position, attributes));
            }
        }
        return changes;
    }

    /// <summary>
    /// Awaits on the captured context so StatusText is set there after the edit has written its own
    /// status. Example: "Moved 2 elements" plus a one-element note becomes "Moved 2 elements. 1
    /// selected element on another page was left out."; no extra full stop is added when the status
    /// already ends with one.
    /// </summary>
    private async Task WithNoteAsync(Task edit, string note)
    {
        await edit.ConfigureAwait(true);
        if (note.Length > 0)
        {
            string status = StatusText.TrimEnd();
            StatusText = status + (status.EndsWith('.') ? "" : ".") + note;
        }
    }

    /// <summary>
    /// A missing or unparsable value counts as 0, so a delta of 5 on such an attribute yields 5,
    /// formatted by Lengths.ToMillimetres.
    /// </summary>
    private string ShiftedLength(SourcePosition element, string name, double delta)
        => Lengths.ToMillimetres((Lengths.TryParse(AttributeOf(element, name), out double value) ? value : 0) + delta);

    /// <summary>
    /// A node counts as locked or hidden when it or any of its ancestors is.
    /// </summary>
    private static bool IsLockedOrHidden(OutlineNode node)
        => Ancestry(node).Any(n => n.IsLocked || n.IsHidden);

    /// <summary>
    /// Yields the node itself first, then each parent up to the root; a null node yields nothing.
    /// </summary>
    private static IEnumerable<OutlineNode> Ancestry(OutlineNode? node)
    {
        for (OutlineNode? at = node; at is not null; at = at.Parent)
        {
            yield return at;
        }
    }

    /// <summary>
    /// Any edge other than the five named ones maps to "bottom".
    /// </summary>
    private static string AlignName(AlignEdge edge) => edge switch
    {
        AlignEdge.Left => "left",
        AlignEdge.Center => "centre",
        AlignEdge.Right => "right",
        AlignEdge.Top => "top",
        AlignEdge.Middle => "middle",
        _ => "bottom",
    };

    /// <summary>
    /// A section title is shown only when pages are shown and the document has more than one
    /// section.
    /// </summary>
    public string SectionStatusText
        => HasDocument && ShowsPages && sections.Count > 1 && CurrentSection is { } section
            ? SectionTitle(section) : "";

    public int? SelectionWordCount
    {
        get
        {
            // An inline text range takes priority. Clamping keeps start and end inside the text
            // with end never before start, so start 5 and end 3 give an empty slice.
            if (Canvas.TextEdit is { HasRange: true } range)
            {
                int start = Math.Clamp(range.RangeStart, 0, range.Text.Length);
                int end = Math.Clamp(range.RangeEnd, start, range.Text.Length);
                return Editing.WordCount.Count(range.Text[start..end]);
            }
            if (editor is null || SelectedPositions is not { Count: > 0 } positions)
            {
                return null;
            }
            // Reuses the last count when editor.Source equals the cached value and the positions
            // match in the same order.
            if (selectionWords is (var bytes, var lastPositions, var cached)
                && bytes == editor.Source && lastPositions.SequenceEqual(positions))
            {
                return cached;
            }

            int words = positions.Select(editor.ElementAt).OfType<AxtElement>()
                .Sum(e => Editing.WordCount.Count(e));
            // A count of zero is reported as null, the same as having no selection.
            int? value = words > 0 ? words : null;
            // The positions are copied into an array so that later changes to the selection
            // collection cannot alter the cache key.
            selectionWords = (editor.Source, positions.ToArray(), value);
            return value;
        }
    }

    public string ProblemStatusText => HasDocument && ProblemItems.Count > 0
        ? Count(ProblemItems.Count, "problem") : "";

    public bool HasProblemStatus => ProblemStatusText.Length > 0;

    public bool ProblemStatusIsError => ErrorCount > 0;

    /// <summary>
    /// The kind is shown only when exactly one element is selected and the editor finds an element
    /// at its position.
    /// </summary>
    public string SelectedKindText
        => ShowsPages && SelectionCount == 1 && editor?.ElementAt(SelectedOutlineNode.Position) is { } element
            ? KindName(element.LocalName) : "";

    public string SaveStateText => HasDocument
        ? IsModified ? "Unsaved changes" : "Saved" : "";

    /// <param name="name">The element's local name, at least one character.</param>
    public static string KindName(string name)
    {
        // Uses the catalog title when the name is listed; otherwise hyphens become spaces and the
        // first letter is upper-cased, so an unlisted "page-break" gives "Page break".
        ArgumentException.ThrowIfNullOrEmpty(name);

        return ElementCatalog.Elements.FirstOrDefault(e => e.Name == name) is { } element
            ? element.Title
            : char.ToUpper(name.Replace('-', ' ')[0], CultureInfo.InvariantCulture)
                + name.Replace('-', ' ')[1..];
    }

    [RelayCommand]
    private void OpenProblems()
    {
        // Hides the data editor and shows the source view.
        ShowDataEditor = false;
        ShowSource = true;
    }

    private void InitializeStatusInfo()
    {
        // When the canvas swaps its TextEdit, the handler is moved from the old edit to the new
        // one so only the current edit is watched, and the word status is refreshed for the new
        // state.
        Canvas.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is not nameof(CanvasViewModel.TextEdit))
            {
                return;
            }
            if (watchedTextEdit is not null)
            {
                watchedTextEdit.PropertyChanged -= OnWatchedTextEditChanged;
            }
            watchedTextEdit = Canvas.TextEdit;
            if (watchedTextEdit is not null)
            {
                watchedTextEdit.PropertyChanged += OnWatchedTextEditChanged;
            }
            RefreshWordStatus();
        };
    }

    private void OnWatchedTextEditChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only selection and text changes can alter the word count, so other properties are
        // ignored.
        if (e.PropertyName is nameof(InlineTextEdit.SelectionStart)
            or nameof(InlineTextEdit.SelectionEnd) or nameof(InlineTextEdit.Text))
        {
            RefreshWordStatus();
        }
    }

    private void RefreshWordStatus()
    {
        OnPropertyChanged(nameof(SelectionWordCount));
        OnPropertyChanged(nameof(WordCountText));
    }

    /// <summary>
    /// These properties are computed on read and raise no notifications of their own, so this must
    /// be called whenever their inputs change.
    /// </summary>
    private void RefreshStatusInfo()
    {
        OnPropertyChanged(nameof(SectionStatusText));
        OnPropertyChanged(nameof(SelectedKindText));
        OnPropertyChanged(nameof(ProblemStatusText));
        OnPropertyChanged(nameof(HasProblemStatus));
        OnPropertyChanged(nameof(ProblemStatusIsError));
        OnPropertyChanged(nameof(SaveStateText));
        RefreshWordStatus();
    }

    /// <summary>
    /// Uses the same six names, in the same order, as AlignName.
    /// </summary>
    public static IReadOnlyList<string> StyleAlignChoices { get; } =
        ["left", "centre", "right", "top", "middle", "bottom"];

    public static IReadOnlyList<StyleTheme> StyleThemes => StyleTheme.All;

    public ObservableCollection<StyleItem> StyleItems { get; }

    public IEnumerable<StyleItem> CustomStyleItems => StyleItems.Where(s => s.IsCustom);

    /// <summary>The template's other sheets: styling they add but this designer does not model yet.</summary>
    public ObservableCollection<LinkedSheetItem> LinkedSheets { get; }

    public bool HasLinkedSheets => LinkedSheets.Count != 0;

    public IReadOnlyList<StyleField> StyleFields { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowElementTree))]
    public partial bool ShowStyles { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedStyle),
        nameof(IsCustomStyleSelected), nameof(SelectedStyleNote), nameof(CanEditSelectedStyle))]
    [NotifyPropertyChangedFor(nameof(CanApplySelectedStyle), nameof(ApplySelectedStyleTip))]
    [NotifyCanExecuteChangedFor(nameof(ApplyStyleChangesCommand),
        nameof(RenameStyleCommand), nameof(DuplicateStyleCommand), nameof(DeleteStyleCommand))]
    [NotifyCanExecuteChangedFor(nameof(ApplySelectedStyleCommand), nameof(ResetStyleCommand))]
    public partial StyleItem? SelectedStyleItem { get; set; }

    public bool HasSelectedStyle => SelectedStyleItem is not null;

    /// <summary>
    /// Checks run in order: no selection, then a built-in style without a paragraph style (which
    /// cannot be given to an element), then whether the template can be edited.
    /// </summary>
    public string ApplySelectedStyleTip
        => SelectedStyleItem is not { } selected ? "Select a style in the list first."
            : selected is { IsCustom: false, Info.BuiltIn: { ParagraphStyle: null } builtIn }
                ? builtIn.Name + " is the look of every " + builtIn.Selector
                    + ". It cannot be given to an element; change its settings below instead."
            : CanEdit ? "Gives the style to the selection (Enter in the list, or a double-click)"
            : "The template cannot be edited now.";

    public static string LinkedSheetsNote
        => "These sheets style the PDF too. The settings and previews here do not include their rules yet.";

    public bool IsCustomStyleSelected => SelectedStyleItem?.IsCustom == true;

    public bool CanEditSelectedStyle => SelectedStyleItem is { IsReadOnly: false } && CanEdit;

    /// <summary>
    /// A read-only reason takes precedence. A built-in style the template does not set (Origin
    /// None) gets an added note that a change writes a rule. A custom style shows its class key.
    /// </summary>
    public string SelectedStyleNote
        => SelectedStyleItem?.Info is not { } info ? ""
            : info.ReadOnlyReason ?? (info.BuiltIn is { } builtIn
            ? info.Origin == StyleOrigin.None
                ? builtIn.Description
                    + " The template uses the built-in look; a change writes a rule into its styles."
                : builtIn.Description
            : "Apply it with a click in the gallery. Its class is \"" + info.Key + "\".");

    /// <summary>
    /// Built by MakeStyleFlags on the first read and reused afterwards.
    /// </summary>
    public IReadOnlyList<StyleFlag> StyleFlags => styleFlags ??= MakeStyleFlags();

    [ObservableProperty]
    public partial string StyleAlign { get; set; }

    [ObservableProperty]
    public partial string StyleAlignPlaceholder { get; set; }

    [ObservableProperty]
    public partial string StyleNameText { get; set; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(NewStyleCommand))]
    public partial string NewStyleNameText { get; set; }
}
