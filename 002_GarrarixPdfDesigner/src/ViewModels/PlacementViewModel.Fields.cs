using System.Globalization;
using Garrarix.Pdf.Designer.Editing;
using Garrarix.Pdf.Designer.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Garrarix.Pdf.Designer.ViewModels;

/// The placement position, as a value the list control may compare.
public sealed record PlacementState(
    PositionMode? Mode,
    PageBox? Box,
    IReadOnlyList<ChoiceOption> Anchors,
    string Anchor,
    bool CanMove,
    bool CanResize)
{
    /// Which element the fields describe. It is part of equality, so two elements that report
    /// the same placement are still told apart.
    public SourcePosition? Target { get; init; }
}

/// The selected element's placement, laid out as its own column beside the preview, under the
/// property list. Every change travels the same path: the handler the panel was given edits
/// the source.
public sealed partial class PlacementViewModel : ObservableObject
{
    public const string MarginAnchor = "margin";

    // Points in one millimetre.
    private const double PointsPerMillimetre = 2.834645669291339;

    /// Every reference the language reads a position from.
    public IReadOnlyList<ChoiceOption> Positions { get; } = MainViewModel.PositionChoices
        .Select(c => new ChoiceOption(c.Item1.ToString(), c.Item2)).ToList();

    private readonly Func<SourcePosition, string, double, Task> setBox;
    private readonly Func<string, Task> setAnchor;
    private readonly Func<PositionMode, Task> setPosition;

    // Guards the setters' own change notifications: while syncing, a notification means the
    // backend moved on, not the designer, and it must not send an edit.
    private bool updating;

    private PlacementState? shown;

    // The field being edited and the element it belongs to: set in BeginEdit, cleared in
    // EndEdit. The target is held as well as the field's name, so an edit in the open field
    // lands on the element it was begun on even when the selection has moved meanwhile.
    private string? editing;

    private SourcePosition? editTarget;

    /// True when the selected element has a known source placement.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasLayout))]
    public partial bool HasPosition { get; private set; }

    /// True when the element has a placement of either kind.
    public bool HasLayout => HasPosition || IsPlaced;

    /// The selected reference, in the source's own vocabulary. Changing it rewrites the source's
    /// position mode.
    [ObservableProperty]
    public partial ChoiceOption? SelectedPosition { get; set; }

    /// True when the element refers to another object. Its bounding box is then fixed by
    /// that object, and is shown but not edited here.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasLayout))]
    public partial bool IsPlaced { get; private set; }

    /// True when the position may be changed by what has been moved on the preview.
    [ObservableProperty]
    public partial bool CanMove { get; private set; }

    /// True when the size may be changed by what has been dragged on the preview.
    [ObservableProperty]
    public partial bool CanResize { get; private set; }

    /// The element's position in millimetres, as writeable text. Each change edits the source,
    /// unless the value is not a length.
    [ObservableProperty]
    public partial string X { get; set; } = string.Empty;
    [ObservableProperty]
    public partial string Y { get; set; } = string.Empty;
    [ObservableProperty]
    public partial string Width { get; set; } = string.Empty;

    /// The box's height, shown but not edited here.
    [ObservableProperty]
    public partial string Height { get; private set; } = string.Empty;

    /// Takes the handlers that edit the source: the box, the anchor and the position mode.
    public PlacementViewModel(
        Func<SourcePosition, string, double, Task> setBox,
        Func<string, Task> setAnchor,
        Func<PositionMode, Task> setPosition)
    {
        ArgumentNullException.ThrowIfNull(setBox);
        ArgumentNullException.ThrowIfNull(setAnchor);
        ArgumentNullException.ThrowIfNull(setPosition);
        this.setBox = setBox;
        this.setAnchor = setAnchor;
        this.setPosition = setPosition;
    }

    /// The anchors the selected element may be placed against.
    [ObservableProperty]
    public partial IReadOnlyList<ChoiceOption> Anchors { get; private set; } = [];

    /// The selected anchor, if any.
    [ObservableProperty]
    public partial ChoiceOption? SelectedAnchor { get; set; }

    /// Why the last change was refused, or null.
    [ObservableProperty]
    public partial string? Error { get; private set; }

    /// Starts editing the named field for the element shown now.
    public void BeginEdit(string name)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        editing = name;
        // This is null when nothing is shown, and Commit then falls back to the shown target.
        editTarget = shown?.Target;
    }

    /// Ends editing the named field. When the selection moved on while it was open, the
    /// fields are refilled from the element now shown.
    public void EndEdit(string name)
    {
        // An EndEdit for a field other than the open one is ignored, so it cannot close the edit
        // that is still open.
        if (editing != name)
        {
            return;
        }

        // The target is kept before it is cleared, so it can be compared with the element shown
        // now.
        SourcePosition? target = editTarget;
        editing = null;
        editTarget = null;
        // The fields are refilled only when the selection moved during the edit. Otherwise the
        // typed text stays as it is.
        if (shown is { } state && target.HasValue && state.Target != target)
        {
            Show(state);
        }
    }

    /// Drops the edit in progress and shows the placement as the source has it.
    public void Revert()
    {
        editing = null;
        editTarget = null;
        Show(shown);
    }

    /// Reads a plain number as millimetres, or a length with a unit the language accepts.
    public static bool TryReadMillimetres(string? text, out double millimetres)
    {
        string trimmed = text?.Trim() ?? string.Empty;
        // A plain number is tried first, so "20" always means 20 mm and never reaches the unit
        // parser. Invariant culture keeps "20.5" the same on every machine.
        if (double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out millimetres)
            && double.IsFinite(millimetres))
        {
            return true;
        }

        if (Lengths.TryParse(trimmed, out double points))
        {
            // The unit parser yields points. For example, 72 points divided by 2.8346 points per
            // millimetre gives 25.4 mm.
            millimetres = points / PointsPerMillimetre;
            return true;
        }

        // The out value is reset so a failed parse never leaves a partial number behind.
        millimetres = 0.0;
        return false;
    }

    private void Commit(string name, string value)
    {
        // While the fields are being refilled from the backend, their change notifications must
        // not be sent back as edits.
        if (updating)
        {
            return;
        }

        // Width must be above zero, but x and y may be zero or negative. A width of zero or less
        // gets the same message as text that is not a length.
        if (!TryReadMillimetres(value, out double millimetres) || (name == "width" && millimetres <= 0.0))
        {
            Error = "Not a length. Write a number of millimetres, such as 20 or 20.5.";
            return;
        }

        // The element the edit was begun on wins over the one shown now, so a value typed before
        // the selection moved still lands on its own element. With no edit begun, the shown
        // element is used.
        SourcePosition? target = editTarget ?? shown?.Target;
        if (target is not { } position)
        {
            return;
        }

        // Error is cleared before the edit is sent. The edit's task is not awaited here.
        Error = null;
        _ = setBox(position, name, millimetres);
    }

    /// <summary>
    /// Shows at most one decimal and drops a trailing zero. For example, 58.11 points becomes
    /// "20.5" and 56.69 points becomes "20".
    /// </summary>
    private static string Millimetres(double points) =>
        (points / PointsPerMillimetre).ToString("0.#", CultureInfo.InvariantCulture);

    partial void OnSelectedPositionChanged(ChoiceOption? value)
    {
        // The choice values come from the enum's own names, so a choice picked from Positions
        // parses back to its mode.
        if (!updating && value != null && Enum.TryParse(value.Value, out PositionMode mode))
        {
            _ = setPosition(mode);
        }
    }

    partial void OnXChanged(string value) => Commit("x", value);

    partial void OnYChanged(string value) => Commit("y", value);

    partial void OnWidthChanged(string value) => Commit("width", value);

    partial void OnSelectedAnchorChanged(ChoiceOption? value)
    {
        if (!updating && value != null)
        {
            _ = setAnchor(value.Value);
        }
    }
}

/// One problem, laid out by the problems panel: its place in the source when the element
/// can be found there (a rendering in the injected header, or one that went nowhere, has
/// none), and the fixes its diagnostic offered.
public sealed class ProblemItem(
    PreviewDiagnostic problem,
    SourcePosition? element,
    string elementName,
    IReadOnlyList<QuickFix> fixes)
{
    public PreviewDiagnostic Problem { get; } = problem
        ?? throw new ArgumentNullException(nameof(problem));

    /// Where the element sits in the rendered blueprint, or null when it has no place there.
    public SourcePosition? Element { get; } = element;

    /// The element's name for the eyes, or empty when it has none.
    public string ElementName { get; } = elementName
        ?? throw new ArgumentNullException(nameof(elementName));

    /// The fixes the diagnostic carries, already computed against the element's
    /// occurrence in the rendered source. The view applies them.
    public IReadOnlyList<QuickFix> Fixes { get; } = fixes
        ?? throw new ArgumentNullException(nameof(fixes));

    /// <summary>
    /// This is null when the diagnostic offers no fix.
    /// </summary>
    public QuickFix? FirstFix => Fixes.Count > 0 ? Fixes[0] : null;

    public bool HasFixes => Fixes.Count > 0;

    public bool HasMoreFixes => Fixes.Count > 1;

    public bool IsError => Problem.Severity == PreviewSeverity.Error;

    /// <summary>
    /// Any severity other than Error is shown as a warning.
    /// </summary>
    public bool IsWarning => !IsError;

    public string SeverityText => IsError ? "Error" : "Warning";

    /// The element's name in the writing the message it appears in uses: names are written
    /// <like this>. Empty when there is none.
    public string ElementText => ElementName.Length > 0 ? "<" + ElementName + ">" : string.Empty;

    /// The whole line, in the order a reader takes it: what went wrong, where, and what can be
    /// done about it.
    public string AccessibleName =>
        SeverityText
        + (ElementText.Length > 0 ? " in " + ElementText : string.Empty)
        + ": "
        + Problem.Message
        + (HasFixes ? ". Fix: " + Fixes[0].Title : string.Empty);

    public override string ToString() => Problem.ToString();
}
