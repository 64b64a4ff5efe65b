namespace Garrarix.Pdf.Designer.ViewModels;

using System.Globalization;
using Garrarix.Pdf.Designer.Editing;
using Garrarix.Pdf.Designer.Rendering;
using CommunityToolkit.Mvvm.ComponentModel;

/// <summary>A thumbnail in the page strip, paired with the page's setup section.</summary>
public sealed partial class PageStripItem : ObservableObject
{
    /// <summary>The width every thumbnail is drawn at.</summary>
    public const double ThumbnailWidth = 104d;

    public PageStripItem(PageScene scene, PageSection section, int sectionNumber, bool startsSection)
    {
        // Every derived caption dereferences Scene and Section, so both must be present from
        // construction onward.
        ArgumentNullException.ThrowIfNull(scene);
        ArgumentNullException.ThrowIfNull(section);
        Scene = scene;
        Section = section;
        SectionNumber = sectionNumber;
        StartsSection = startsSection;
    }

    /// <summary>The scene this thumbnail depicts. Reloading swaps it, keeping the selection.</summary>
    public PageScene Scene { get; private set; }

    /// <summary>The page's setup context — its master, size and orientation.</summary>
    public PageSection Section { get; private set; }

    /// <summary>The 1-based number of the setup section the page belongs to.</summary>
    public int SectionNumber { get; private set; }

    /// <summary>Whether the page opens its setup section.</summary>
    public bool StartsSection { get; private set; }

    /// <summary>
    /// Point the existing item at a reloaded page, so its virtualized container keeps working
    /// across an edit. Only the properties that actually changed are announced.
    /// </summary>
    public void Update(PageScene scene, PageSection section, int sectionNumber, bool startsSection)
    {
        ArgumentNullException.ThrowIfNull(scene);
        ArgumentNullException.ThrowIfNull(section);

        // A reloaded page arrives as a new scene object, so identity rather than equal contents
        // decides the re-announcement. Every scene-derived caption is then raised, even when the
        // size happens to match.
        var moved = !ReferenceEquals(scene, Scene);
        // Section, section number and section start are compared together, because the section
        // texts depend on all three.
        var rebound = section != Section || sectionNumber != SectionNumber
            || startsSection != StartsSection;

        // All values are assigned before any notification, so bound handlers read the new state
        // when they re-query.
        Scene = scene;
        Section = section;
        SectionNumber = sectionNumber;
        StartsSection = startsSection;

        if (moved)
        {
            OnPropertyChanged(nameof(Scene));
            OnPropertyChanged(nameof(Number));
            OnPropertyChanged(nameof(Label));
            OnPropertyChanged(nameof(ThumbnailHeight));
            OnPropertyChanged(nameof(SizeText));
            OnPropertyChanged(nameof(AccessibleName));
        }
        if (rebound)
        {
            OnPropertyChanged(nameof(Section));
            OnPropertyChanged(nameof(SectionNumber));
            OnPropertyChanged(nameof(StartsSection));
            OnPropertyChanged(nameof(SectionText));
            OnPropertyChanged(nameof(SectionKindText));
            OnPropertyChanged(nameof(SectionTip));
            OnPropertyChanged(nameof(MasterText));
            OnPropertyChanged(nameof(Tip));
        }
        // These texts combine scene facts with section facts, so a change to either side makes
        // them stale.
        if (moved || rebound)
        {
            OnPropertyChanged(nameof(Tip));
            OnPropertyChanged(nameof(SectionHeaderTip));
            OnPropertyChanged(nameof(AddPageTip));
            OnPropertyChanged(nameof(AddPageName));
            OnPropertyChanged(nameof(SectionActionsName));
        }
    }

    [ObservableProperty]
    public partial bool ShowsMaster { get; set; }

    /// <summary>Whether this item represents the page the strip highlights.</summary>
    [ObservableProperty]
    public partial bool IsCurrent { get; set; }

    /// <summary>The page's 1-based position in the document.</summary>
    public int Number => Scene.Number;

    /// <summary>The page's number, as the thumbnail is captioned.</summary>
    public string Label => Number.ToString(CultureInfo.InvariantCulture);

    /// <summary>The thumbnail's height, fixed by its width and the page's aspect ratio.</summary>
    public double ThumbnailHeight =>
        Scene.Width > 0
            ? Math.Round(ThumbnailWidth * Scene.Height / Scene.Width)
            : ThumbnailWidth * 1.414;

    /// <summary>The page's size, by its standard name or in millimetres.</summary>
    public string SizeText => SizeName(Scene.Width, Scene.Height);

    /// <summary>The setup section's 1-based number, as section rows are labelled.</summary>
    public string SectionText =>
        "Section " + SectionNumber.ToString(CultureInfo.InvariantCulture);

    /// <summary>What the strip says about the page's setup context.</summary>
    public string SectionKindText => Section.Kind switch
    {
        PageSectionKind.Page => "a page of its own",
        PageSectionKind.Merge => "a data merge",
        _ => Section.StartsWithBreak ? "running text after a section break" : "running text",
    };

    /// <summary>The setup section's name and kind, appended to per-page tips.</summary>
    public string SectionTip => SectionText + ": " + SectionKindText;

    /// <summary>The setup section's header tip, naming its drag and context-menu actions.</summary>
    public string SectionHeaderTip =>
        SectionTip + ", " + SizeText
        + ". Drag to move the whole section. Right-click for the section actions.";

    /// <summary>The "+" button's tip — its effect varies with the setup context.</summary>
    public string AddPageTip => Section.IsFixedPage
        ? "Add a page after this page (Insert)"
        : "Add a page to this section (Insert)";

    /// <summary>The "+" button's accessible name — it varies with the setup context too.</summary>
    public string AddPageName => (Section.IsFixedPage ? "Add a page after section " : "Add a page to section ")
        + SectionNumber.ToString(CultureInfo.InvariantCulture);

    /// <summary>The section's context menu carries its actions; its list name names the section.</summary>
    public string SectionActionsName => SectionText + " actions";

    /// <summary>The thumbnail's tooltip.</summary>
    public string Tip =>
        "Page " + Label + ", " + SizeText + ". " + SectionTip + ". " + MasterText + "."
        + (Section.IsFixedPage ? string.Empty : " Its setup applies to all pages of the section.");

    /// <summary>The page's master, as the tooltip names it.</summary>
    public string MasterText => Section.IsFixedPage && Section.Master == null
        ? "No master"
        : "Master: " + (Section.Master ?? "Default");

    /// <summary>The page's name in the strip's list, for screen readers.</summary>
    public string AccessibleName => "Page " + Label + ", " + SizeText;

    /// <summary>
    /// A page's size named the way its setup dialog names the picked sizes — with plain
    /// millimetres for custom ones.
    /// </summary>
    public static string SizeName(double width, double height)
    {
        // The table lists portrait dimensions, so comparing the short and long sides lets a
        // landscape page match the same entry.
        var shortSide = Math.Min(width, height);
        var longSide = Math.Max(width, height);
        (string Name, double X, double Y)[] sizes =
        [
            ("A3", 841.89, 1190.55), ("A4", 595.28, 841.89), ("A5", 419.53, 595.28),
            ("A6", 297.64, 419.53), ("Letter", 612, 792), ("Legal", 612, 1008),
        ];
        // A square page, where width equals height, is reported as portrait.
        var orientation = width > height ? " landscape" : " portrait";
        foreach (var (name, x, y) in sizes)
        {
            // A 1.5 pt tolerance on each side lets rounded sizes match. For example, a 595 × 842
            // page is reported as A4.
            if (Math.Abs(shortSide - x) < 1.5 && Math.Abs(longSide - y) < 1.5)
            {
                return name + orientation;
            }
        }
        // There are 72 points per inch and 25.4 mm per inch. For example, a 500 × 700 pt page
        // gives 500 / 2.8346 ≈ 176.4 → 176 and 700 / 2.8346 ≈ 246.9 → 247.
        double toMillimetres(double points) => Math.Round(points / (72.0 / 25.4));
        // Invariant culture keeps the caption's number formatting the same under any UI culture.
        return string.Create(
            CultureInfo.InvariantCulture,
            $"{toMillimetres(width)} × {toMillimetres(height)} mm");
    }
}
