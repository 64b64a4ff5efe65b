using Garrarix.Pdf.Designer.Editing;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Garrarix.Pdf.Designer.ViewModels;

/// <summary>What the contextual properties panel holds for one section: the facts read from
/// the template about that section, the face the panel is showing, and a change for every
/// control to apply. Changes are applied in order, each after the one before it, and setting
/// a field from the template does not count as a change.</summary>
/// <remarks>The master page a section keeps holds its size, margins, header and footer, so
/// these are shared by every section that keeps it. The panel shows the section's page, says
/// which other sections share it, and offers a choice of the template's master pages.</remarks>
public sealed partial class SectionPropertiesViewModel : ObservableObject
{
    /// <summary>
    /// The value is an int for the master page, a string for size, margins and break target, and a
    /// bool for the switches.
    /// </summary>
    private readonly Func<SectionSetting, object, Task> apply;

    /// <summary>Set while a fact is read from the template, so the change the control makes
    /// is discarded rather than applied.</summary>
    private bool showing;

    /// <summary>The setting whose value is wrong, so the error is reported against that field.
    /// Null when the error is not from a length field.</summary>
    private SectionSetting? errorSetting;

    /// <summary>The template words for the page sizes, in the order of <see cref="SizeChoices"/>.</summary>
    private IReadOnlyList<string> sizeValues = TemplateEditor.PageSizes;

    /// <summary>Whether the panel is showing at all, that is the user has opened it.</summary>
    [ObservableProperty]
    public partial bool IsShown { get; private set; }

    /// <summary>Whether a section is selected in the designer, so there is something to
    /// describe.</summary>
    [ObservableProperty]
    public partial bool HasSection { get; private set; }

    /// <summary>The name of the section being described.</summary>
    [ObservableProperty]
    public partial string Title { get; private set; } = string.Empty;

    /// <summary>What the section contains.</summary>
    [ObservableProperty]
    public partial string Description { get; private set; } = string.Empty;

    /// <summary>The names of the master pages that may front the section.</summary>
    [ObservableProperty]
    public partial IReadOnlyList<string> MasterChoices { get; private set; } = [];

    /// <summary>The master page the section keeps, its index in <see cref="MasterChoices"/>;
    /// -1 for the section's own page.</summary>
    [ObservableProperty]
    public partial int MasterIndex { get; set; } = -1;

    /// <summary>Whether there is a master page to choose for the section.</summary>
    [ObservableProperty]
    public partial bool CanChooseMaster { get; private set; }

    /// <summary>What the master-page choice means and what it is doing.</summary>
    [ObservableProperty]
    public partial string MasterTip { get; private set; } = string.Empty;

    /// <summary>A note on the master-page choice.</summary>
    [ObservableProperty]
    public partial string MasterNote { get; private set; } = string.Empty;

    /// <summary>The page sizes a page may have.</summary>
    [ObservableProperty]
    public partial IReadOnlyList<string> SizeChoices { get; private set; } =
        TemplateEditor.PageSizes;

    /// <summary>The section's page size, as an index into <see cref="SizeChoices"/>.</summary>
    [ObservableProperty]
    public partial int SizeIndex { get; set; } = -1;

    /// <summary>Whether the panel shows landscape rather than portrait.</summary>
    [ObservableProperty]
    public partial bool IsLandscape { get; set; }

    /// <summary>The page's top, right, bottom and left margins, written with a unit.</summary>
    [ObservableProperty]
    public partial string MarginTop { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string MarginRight { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string MarginBottom { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string MarginLeft { get; set; } = string.Empty;

    /// <summary>Whether odd and even pages have mirrored margins and headers and footers.</summary>
    [ObservableProperty]
    public partial bool IsFacing { get; set; }

    /// <summary>Whether the facing margins may be set.</summary>
    [ObservableProperty]
    public partial bool CanSetFacing { get; private set; }

    /// <summary>Whether the section's header and footer options may be set.</summary>
    [ObservableProperty]
    public partial bool CanSetHeaders { get; private set; }

    /// <summary>Whether the section's first page has a header and footer of its own.</summary>
    [ObservableProperty]
    public partial bool DifferentFirstPage { get; set; }

    /// <summary>Whether odd and even pages have different headers and footers.</summary>
    [ObservableProperty]
    public partial bool DifferentOddEven { get; set; }

    /// <summary>Whether the section begins with a page break.</summary>
    [ObservableProperty]
    public partial bool HasBreak { get; private set; }

    /// <summary>The page the break goes to, as an index into <see cref="BreakToChoices"/>.</summary>
    [ObservableProperty]
    public partial int BreakToIndex { get; set; }

    /// <summary>Whether the master page's content is left off the section's pages.</summary>
    [ObservableProperty]
    public partial bool SuppressMasterContent { get; set; }

    /// <summary>The other sections that use the master page this one uses, so a change here
    /// would concern them too. Empty when no other section shares it.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsShared))]
    public partial string SharedNote { get; private set; } = string.Empty;

    /// <summary>Whether the section may be edited.</summary>
    [ObservableProperty]
    public partial bool CanEdit { get; private set; }

    /// <summary>What is wrong with a value that has just been given and has not been applied.
    /// Empty when there is no error.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    public partial string Error { get; private set; } = string.Empty;

    /// <summary>The error against one of the length fields, for the field to show, or empty.</summary>
    public string MarginTopError => ErrorOf(SectionSetting.MarginTop);
    public string MarginRightError => ErrorOf(SectionSetting.MarginRight);
    public string MarginBottomError => ErrorOf(SectionSetting.MarginBottom);
    public string MarginLeftError => ErrorOf(SectionSetting.MarginLeft);

    /// <summary>Whether the master page is one the section shares.</summary>
    public bool IsShared => SharedNote.Length > 0;

    /// <summary>Whether there is an error to show.</summary>
    public bool HasError => Error.Length > 0;

    /// <summary>The last change the panel made and its writing, for the saves that follow to
    /// wait for.</summary>
    internal Task LastChange { get; private set; } = Task.CompletedTask;

    public SectionPropertiesViewModel(Func<SectionSetting, object, Task> apply)
    {
        ArgumentNullException.ThrowIfNull(apply);
        this.apply = apply;
    }

    /// <summary>Fills the panel from what was read about the selection; a null describes no
    /// selection, in which case the panel keeps its place but says there is nothing to set.</summary>
    public void Show(SectionFacts? facts, bool shown)
    {
        // While this is set, every change handler returns without applying anything. Filling the
        // panel from the template therefore writes nothing back. The finally block clears it on
        // the early return and if anything throws.
        showing = true;
        try
        {
            HasSection = facts is not null;
            // The panel counts as shown only when a section is selected, whatever the caller asks.
            IsShown = shown && facts is not null;
            if (facts is null)
            {
                Title = string.Empty;
                Description = string.Empty;
                SharedNote = string.Empty;
                // Only the text fields are cleared. The other fields keep the last section's
                // values until a section is shown again.
                return;
            }
            var s = facts.Setup;
            Title = facts.Title;
            Description = facts.Description;
            MasterChoices = facts.MasterChoices;
            MasterIndex = facts.MasterIndex;
            // The generated setter raises nothing when the index is unchanged. Raising it here
            // makes the control read the index again against the choice list it has just been
            // given.
            OnPropertyChanged(nameof(MasterIndex));
            // A choice exists when there are several master pages, or exactly one that the section
            // does not keep yet. With one master at index 0 there is nothing to choose.
            CanChooseMaster = facts.MasterChoices.Count > 1 || (facts.MasterChoices.Count == 1 && facts.MasterIndex < 0);
            MasterNote = facts.MasterNote;
            // The sentence for the selected master page, and what about the choice if anything.
            string name = facts.MasterIndex >= 0 && facts.MasterIndex < facts.MasterChoices.Count
                ? facts.MasterChoices[facts.MasterIndex] : string.Empty;
            string tip = name.Length > 0 ? name
                : "The master page of the section: its size, margins, header and footer";
            string about = facts.MasterNote.Length > 0 ? facts.MasterNote
                : CanChooseMaster ? string.Empty : "The template has no other master page to choose.";
            // Example: master "Body" with no note and other choices gives the tip "Body". With no
            // other master to choose, it gives "Body. The template has no other master page to
            // choose."
            MasterTip = about.Length > 0 ? tip + ". " + about : tip;
            // A section with no size is shown as A4.
            string size = s.Size.Length == 0 ? "A4" : s.Size;
            int sizeMatch = TemplateEditor.PageSizes.ToList()
                .FindIndex(n => string.Equals(n, size, StringComparison.OrdinalIgnoreCase));
            // A size the template uses but the list lacks is added at the end. sizeValues holds
            // the template word to write back, and SizeChoices holds the words shown. Both lists
            // have the same length, so an index means the same size in each. Example: with 5 known
            // sizes, an unknown size gets index 5.
            sizeValues = sizeMatch >= 0 ? TemplateEditor.PageSizes
                : [.. TemplateEditor.PageSizes, size];
            SizeChoices = sizeMatch >= 0 ? TemplateEditor.PageSizes
                : [.. TemplateEditor.PageSizes, MainViewModel.PaperWords(new SectionSetup { Size = size })];
            SizeIndex = sizeMatch >= 0 ? sizeMatch : SizeChoices.Count - 1;
            // Raised for the same reason as MasterIndex: the size list may have been replaced
            // while the index stayed the same.
            OnPropertyChanged(nameof(SizeIndex));
            IsLandscape = s.Landscape;
            MarginTop = s.MarginTop;
            MarginRight = s.MarginRight;
            MarginBottom = s.MarginBottom;
            MarginLeft = s.MarginLeft;
            IsFacing = s.Facing;
            CanSetFacing = facts.CanSetFacing;
            CanSetHeaders = facts.CanSetHeaders;
            DifferentFirstPage = facts.DifferentFirstPage;
            DifferentOddEven = facts.DifferentOddEven;
            HasBreak = facts.HasBreak;
            // A break target the template words do not contain is shown as the first choice, the
            // next page.
            BreakToIndex = Math.Max(0, Array.IndexOf(BreakToValues, facts.BreakTo));
            SuppressMasterContent = facts.SuppressMasterContent;
            // Example: sharing sections 2 and 4 gives "Same master page as sections 2, 4. A change
            // here gives this section a copy of its own."
            SharedNote = facts.SharingSections.Count == 0
                ? string.Empty
                : (facts.SharingSections.Count == 1 ? "Same master page as section " : "Same master page as sections ")
                  + string.Join(", ", facts.SharingSections)
                  + ". A change here gives this section a copy of its own.";
            CanEdit = facts.CanEdit;
            // Showing a section clears any error left from the one before.
            SetError(null, string.Empty);
        }
        finally { showing = false; }
    }

    /// <summary>Records whether the user has opened the panel. Opening with no section selected
    /// changes nothing, so the panel can follow this without the selection.</summary>
    public void SetShown(bool shown) => IsShown = shown && HasSection;

    /// <summary>Reacts to a margin line being edited. Nothing is applied while the line is not
    /// a length.</summary>
    private void CommitMargin(SectionSetting setting, string side, string value)
    {
        if (showing)
        {
            return;
        }
        string trimmed = (value ?? string.Empty).Trim();
        // The check !(points >= 0) rejects NaN as well as negative lengths. An empty line is not
        // an error and is applied as empty.
        if (trimmed.Length > 0 && (!Lengths.TryParse(trimmed, out double points) || !(points >= 0)))
        {
            SetError(setting,
                $"The {side} margin is not a length. Write a length such as 20mm, 2cm, 1in or 36pt.");
            return;
        }
        // Only this field's own error is cleared. An error left on another margin stays until that
        // field is corrected.
        if (errorSetting == setting)
        {
            SetError(null, string.Empty);
        }
        // The trimmed text is applied, not the line as typed.
        Commit(setting, trimmed);
    }

    /// <summary>The error against one setting, for the field that took its value.</summary>
    private string ErrorOf(SectionSetting setting) => errorSetting == setting ? Error : string.Empty;

    /// <summary>Records the error and raises the field errors; a null setting means the error
    /// is not from a length field.</summary>
    private void SetError(SectionSetting? setting, string error)
    {
        // An empty error always clears errorSetting, whatever setting is passed.
        errorSetting = error.Length == 0 ? null : setting;
        Error = error;
        // All four are raised because the field losing the error and the field gaining it both
        // need to redraw.
        OnPropertyChanged(nameof(MarginTopError));
        OnPropertyChanged(nameof(MarginRightError));
        OnPropertyChanged(nameof(MarginBottomError));
        OnPropertyChanged(nameof(MarginLeftError));
    }

    private void Commit(SectionSetting setting, object value)
    {
        // Changes made while the section cannot be edited are dropped. The control keeps showing
        // the new value.
        if (showing || !CanEdit)
        {
            return;
        }
        // Each change waits for the one before it, so changes reach the template in the order the
        // user made them. LastChange always points at the newest change in the chain.
        LastChange = CommitAfterAsync(LastChange, setting, value);
    }

    private async Task CommitAfterAsync(Task before, SectionSetting setting, object value)
    {
        // The earlier change's failure is not rethrown here, so one failed change does not stop
        // the ones after it. The continuation returns to the captured context, so apply starts
        // where the control raised the change.
        await before.ConfigureAwait(ConfigureAwaitOptions.ContinueOnCapturedContext
                                     | ConfigureAwaitOptions.SuppressThrowing);
        await apply(setting, value).ConfigureAwait(true);
    }

    partial void OnMasterIndexChanged(int value)
    {
        // Index -1, the section's own page, is never applied from here. Only a listed master page
        // is.
        if (value >= 0 && value < MasterChoices.Count)
        {
            Commit(SectionSetting.Master, value);
        }
    }

    partial void OnSizeIndexChanged(int value)
    {
        if (value >= 0 && value < sizeValues.Count)
        {
            Commit(SectionSetting.Size, sizeValues[value]);
        }
    }

    partial void OnIsLandscapeChanged(bool value) => Commit(SectionSetting.Landscape, value);
    partial void OnMarginTopChanged(string value) => CommitMargin(SectionSetting.MarginTop, "top", value);
    partial void OnMarginRightChanged(string value) => CommitMargin(SectionSetting.MarginRight, "right", value);
    partial void OnMarginBottomChanged(string value) => CommitMargin(SectionSetting.MarginBottom, "bottom", value);
    partial void OnMarginLeftChanged(string value) => CommitMargin(SectionSetting.MarginLeft, "left", value);
    partial void OnIsFacingChanged(bool value) => Commit(SectionSetting.Facing, value);
    partial void OnDifferentFirstPageChanged(bool value) => Commit(SectionSetting.DifferentFirstPage, value);
    partial void OnDifferentOddEvenChanged(bool value) => Commit(SectionSetting.DifferentOddEven, value);
    partial void OnBreakToIndexChanged(int value)
    {
        if (value >= 0 && value < BreakToValues.Length)
        {
            Commit(SectionSetting.BreakTo, BreakToValues[value]);
        }
    }
    partial void OnSuppressMasterContentChanged(bool value) => Commit(SectionSetting.SuppressMasterContent, value);

    /// <summary>What the break choice reads, in the order its control holds these: the next
    /// page, or the next right-hand or left-hand page.</summary>
    public static IReadOnlyList<string> BreakToChoices { get; } =
        ["Next page", "Next right-hand page", "Next left-hand page"];

    /// <summary>The template words the break choice writes.</summary>
    private static readonly string[] BreakToValues = ["next", "right", "left"];
}
