using CommunityToolkit.Mvvm.ComponentModel;

using Garrarix.Pdf.Designer.Editing;

namespace Garrarix.Pdf.Designer.ViewModels;

/// <summary>The dialogue for inserting and editing contents and lists of captions.</summary>
/// <remarks>
/// The dialogue has no document of its own: it takes the options of the region being edited and
/// hands the user's choices back.
/// </remarks>
public sealed partial class ContentsDialogViewModel : ObservableObject
{
    /// <summary>The depths offered, shallowest first, named by the levels they keep.</summary>
    public static IReadOnlyList<string> DepthChoices { get; } =
    [
        "Level 1 only", "Levels 1 to 2", "Levels 1 to 3", "Levels 1 to 4", "Levels 1 to 5", "Levels 1 to 6",
    ];

    /// <summary>The kinds a list of tables, figures or other caption numbers can be built from.</summary>
    public static IReadOnlyList<string> KindChoices { get; } = ["Figures", "Tables", "Equations", "Listings"];

    [ObservableProperty]
    public partial bool IsOpen { get; private set; }

    /// <summary>A region being edited rather than a new one being inserted.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Heading), nameof(ConfirmText))]
    public partial bool IsEditing { get; private set; }

    /// <summary>True for a table of contents and false for a list of numbered captions.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Heading), nameof(IsListOf), nameof(Intro), nameof(ListLabel))]
    public partial bool IsTableOfContents { get; private set; }

    /// <summary>The depth of heading levels kept, as an index into <see cref="DepthChoices"/>.</summary>
    [ObservableProperty]
    private int depthIndex;

    /// <summary>The kind of caption numbers a list keeps, as an index into <see cref="KindChoices"/>.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Heading))]
    private int kindIndex;

    /// <summary>Whether a heading is printed above the list.</summary>
    [ObservableProperty]
    private bool showTitle;

    /// <summary>The heading printed above the list when <see cref="ShowTitle"/> is on.</summary>
    [ObservableProperty]
    private string titleText = string.Empty;

    /// <summary>Whether the leader runs between each title and its page number.</summary>
    [ObservableProperty]
    private bool leader;

    /// <summary>Whether each entry jumps to the heading it lists.</summary>
    [ObservableProperty]
    private bool links;

    /// <summary>Whether a table of contents keeps only chapter and appendix headings.</summary>
    [ObservableProperty]
    private bool chapterOnly;

    /// <summary>True while the dialogue is building a table of contents.</summary>
    public bool IsListOf => !IsTableOfContents;

    /// <summary>The same dialogue opens for both, so the heading names the job it is doing.</summary>
    public string Heading
    {
        get
        {
            // The index is clamped so a value outside KindChoices names the nearest kind instead
            // of throwing.
            string subject = IsTableOfContents ? "table of contents" : "list of " + KindChoices[Math.Clamp(KindIndex, 0, KindChoices.Count - 1)].ToLowerInvariant();
            // Editing gives for example "List of tables settings"; inserting gives "Insert a list
            // of tables".
            return IsEditing ? char.ToUpperInvariant(subject[0]) + subject[1..] + " settings" : "Insert a " + subject;
        }
    }

    /// <summary>A line under the heading saying what will be written.</summary>
    public string Intro => IsTableOfContents
        ? "Lists the headings with their page numbers. The pages show the real result and update as the headings change."
        : "Lists the numbered captions of one kind with their page numbers.";

    /// <summary>A short name for what the list holds.</summary>
    public string ListLabel => IsTableOfContents ? "Headings" : "Captions";

    /// <summary>What confirming does.</summary>
    public string ConfirmText => IsEditing ? "Apply" : "Insert";

    /// <summary>Shows the dialogue with these options.</summary>
    /// <param name="options">The options to start from, normally those of the region being edited.</param>
    /// <param name="editing">True when a region is being re-edited, false for a new one.</param>
    public void Open(ContentsOptions options, bool editing)
    {
        ArgumentNullException.ThrowIfNull(options);

        IsTableOfContents = options.Kind == ContentsKind.TableOfContents;
        // The kind index is the enum value less one, and Options() adds the one back, so list
        // kinds follow KindChoices order from value one.
        KindIndex = IsTableOfContents ? 0 : (int)options.Kind - 1;
        // Depth 1 to 6 maps to index 0 to 5; a depth of 9 shows "Levels 1 to 6" and 0 shows "Level
        // 1 only".
        DepthIndex = Math.Clamp(options.Depth, 1, 6) - 1;
        // A null title shows the heading with an empty box, while an empty title means no heading;
        // Options() maps these back the same way.
        ShowTitle = options.Title is null || options.Title.Length > 0;
        TitleText = options.Title ?? string.Empty;
        Leader = options.Leader;
        Links = options.Links;
        ChapterOnly = options.ChapterOnly;
        IsEditing = editing;
        // Opened last, so the dialogue appears only once every field holds the new options.
        IsOpen = true;
    }

    /// <summary>Closes the dialogue without taking a choice.</summary>
    public void Close() => IsOpen = false;

    /// <summary>The choices as an option record, carrying the title as typed.</summary>
    public ContentsOptions Options()
    {
        ContentsKind kind = IsTableOfContents
            ? ContentsKind.TableOfContents
            : (ContentsKind)(Math.Clamp(KindIndex, 0, KindChoices.Count - 1) + 1);
        // Unchecked gives an empty title (no heading), a blank box gives null, and anything else
        // is trimmed.
        string? title = !ShowTitle ? string.Empty : string.IsNullOrWhiteSpace(TitleText) ? null : TitleText.Trim();
        return new ContentsOptions(
            kind,
            Depth: Math.Clamp(DepthIndex, 0, 5) + 1,
            Title: title,
            Leader: Leader,
            Links: Links,
            ChapterOnly: IsTableOfContents && ChapterOnly);
    }
}
