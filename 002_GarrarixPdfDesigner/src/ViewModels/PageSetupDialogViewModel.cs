/*
 * Holds the editable state of a page or section setup panel as observable properties, filled from
 * a SectionSetup by Open and turned back into a new SectionSetup by ToSetup. Open must run first:
 * it stores the target section and master names that the Can flags and ToSetup read. Lengths stay
 * as raw text until ToSetup runs Check, which reports the first problem through Error and makes
 * ToSetup return null. Settings the section cannot take are written empty or false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garrarix.Pdf.Designer.Editing;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Garrarix.Pdf.Designer.ViewModels;

/// <summary>
/// What the setup panel shows and is told.
/// </summary>
public sealed partial class PageSetupDialogViewModel : ObservableObject
{
    /// <summary>The page size that asks for a width and a height of its own.</summary>
    public const string CustomSize = "Custom";

    /// <summary>
    /// Custom is kept last, so index Count - 1 means a custom size in IsCustomSize, Open and
    /// ToSetup.
    /// </summary>
    public static IReadOnlyList<string> SizeChoices { get; } = [.. TemplateEditor.PageSizes, CustomSize];

    /// <summary>
    /// Index 0 is one column; ToSetup writes Columns as ColumnIndex + 1.
    /// </summary>
    public static IReadOnlyList<string> ColumnChoices { get; } = new object[] { "One column", "Two columns", "Three columns", "Four columns" }.Cast<string>().ToList();

    /// <summary>
    /// Index 0 sets no style; index n maps to TemplateEditor.PageNumberingStyles[n - 1], so entries
    /// after the first are read in that list's order.
    /// </summary>
    public static IReadOnlyList<string> NumberingChoices { get; } = new object[] { "Go on from before", "1, 2, 3", "i, ii, iii", "I, II, III", "a, b, c", "A, B, C" }.Cast<string>().ToList();

    /// <summary>
    /// Masters from the last Open; ToSetup maps MasterIndex back through this list, one behind
    /// MasterChoices because of its leading entry.
    /// </summary>
    private IReadOnlyList<string> masterNames = Array.Empty<string>();

    [ObservableProperty]
    public partial bool IsOpen { get; private set; }

    [ObservableProperty]
    public partial string Heading { get; private set; } = "Page setup";

    [ObservableProperty]
    public partial string Intro { get; private set; } = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsCustomSize))]
    public partial int SizeIndex { get; set; }

    public bool IsCustomSize => SizeIndex == SizeChoices.Count - 1;

    [ObservableProperty]
    public partial string CustomWidth { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string CustomHeight { get; set; } = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPortrait))]
    public partial bool IsLandscape { get; set; }

    /// <summary>
    /// Both views share one flag; setting either raises a change for the other through
    /// NotifyPropertyChangedFor.
    /// </summary>
    public bool IsPortrait { get => !IsLandscape; set => IsLandscape = !value; }

    [ObservableProperty]
    public partial bool IsFacing { get; set; }

    [ObservableProperty]
    public partial string MarginTop { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string MarginRight { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string MarginBottom { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string MarginLeft { get; set; } = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasColumns))]
    public partial int ColumnIndex { get; set; }

    public bool HasColumns => ColumnIndex > 0;

    [ObservableProperty]
    public partial string ColumnGap { get; set; } = string.Empty;

    [ObservableProperty]
    public partial IReadOnlyList<string> MasterChoices { get; private set; } = Array.Empty<string>();

    [ObservableProperty]
    public partial int MasterIndex { get; set; }

    [ObservableProperty]
    public partial string Background { get; set; } = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNumbering))]
    public partial int NumberingIndex { get; set; }

    public bool HasNumbering => NumberingIndex > 0;

    [ObservableProperty]
    public partial string PageStart { get; set; } = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsThisSection))]
    public partial bool IsWholeDocument { get; set; }

    public bool IsThisSection { get => !IsWholeDocument; set => IsWholeDocument = !value; }

    /// <summary>A problem with what was written, or an empty string.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    public partial string Error { get; private set; } = string.Empty;

    [ObservableProperty]
    public partial string ThisSectionText { get; private set; } = "This section";

    public bool HasError => Error.Length > 0;

    /// <summary>
    /// These flags read the plain section field, so Open raises their changes by hand; they are
    /// false while no section is set.
    /// </summary>
    public bool CanSetFacing => section is not null && !section.IsFixedPage;

    public bool CanSetBackground => section?.IsFixedPage == true;

    public bool CanSetNumbering => section is not null && !section.StartsWithBreak;

    public bool CanChooseMaster => MasterChoices.Count > 1;

    private PageSection? section;

    public PageSection? Section => section;

    /// <summary>
    /// Open for the section at its current setup.
    /// </summary>
    /// <param name="masters">The masters the template defines.</param>
    /// <param name="pages">The pages the section fills, as the intro names them.</param>
    public void Open(PageSection target, SectionSetup setup, IReadOnlyList<string> masters, string pages)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(setup);
        ArgumentNullException.ThrowIfNull(masters);

        section = target;
        masterNames = masters;
        Heading = target.IsFixedPage ? "Page setup" : "Section setup";

        // A pages text starting with "Pages" picks plural wording in the intro.
        bool several = pages.StartsWith("Pages", StringComparison.Ordinal);
        Intro = target.IsFixedPage
            ? pages + " is a page of its own. The changes apply to this page."
            : target.StartsWithBreak
                ? pages + (several ? " come after a section break. The changes apply to all of them." : " comes after a section break. The changes apply to the pages of the section.")
                : pages + (several ? " belong to one flow. The changes apply to all of them." : " belongs to a flow. The changes apply to every page the flow fills.");
        ThisSectionText = target.IsFixedPage ? "This page" : "This section";

        // Matches the setup size case-insensitively against every choice except the trailing
        // Custom; an unlisted size gives -1.
        int size = SizeChoices.ToList().GetRange(0, SizeChoices.Count - 1)
            .FindIndex(choice => string.Equals(choice, setup.Size, StringComparison.OrdinalIgnoreCase));
        // An empty size selects the first listed size.
        if (setup.Size.Length == 0) { size = 0; }
        // An unmatched size selects Custom. Its text is split on spaces, so "100mm 150mm" fills
        // width 100mm and height 150mm; any other word count, or a listed size, leaves 210mm and
        // 297mm.
        SizeIndex = size >= 0 ? size : SizeChoices.Count - 1;
        string[] words = setup.Size.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        CustomWidth = size < 0 && words.Length == 2 ? words[0] : "210mm";
        CustomHeight = size < 0 && words.Length == 2 ? words[1] : "297mm";

        IsLandscape = setup.Landscape;
        IsFacing = setup.Facing;
        MarginTop = setup.MarginTop;
        MarginRight = setup.MarginRight;
        MarginBottom = setup.MarginBottom;
        MarginLeft = setup.MarginLeft;
        // Out-of-range counts land on the nearest choice: 0 gives index 0, 7 gives index 3.
        ColumnIndex = Math.Clamp(setup.Columns, 1, ColumnChoices.Count) - 1;
        ColumnGap = setup.ColumnGap;

        string first = target.IsFixedPage ? "None: a page of its own" : "Default master page";
        // The first entry stands for no master, shifting each named master up by one.
        MasterChoices = new[] { first }.Concat(masters).ToArray();
        string? chosen = setup.Master;
        // A null or unknown master selects the first entry.
        int index = chosen is null ? -1 : masters.ToList().IndexOf(chosen);
        MasterIndex = index < 0 ? 0 : index + 1;
        // Raised again even when the value is unchanged, because the generated setter stays silent
        // then and MasterChoices was just replaced.
        OnPropertyChanged(nameof(MasterIndex));

        Background = setup.Background;
        // An unknown or empty style gives index 0, no numbering.
        int style = TemplateEditor.PageNumberingStyles.ToList().IndexOf(setup.PageNumbering);
        NumberingIndex = style >= 0 ? style + 1 : 0;
        PageStart = setup.PageStart;
        // Each opening starts scoped to this section or page.
        IsWholeDocument = false;
        Error = string.Empty;

        OnPropertyChanged(nameof(CanSetBackground));
        OnPropertyChanged(nameof(CanSetFacing));
        OnPropertyChanged(nameof(CanSetNumbering));
        OnPropertyChanged(nameof(CanChooseMaster));
        IsOpen = true;
    }

    public void Close()
    {
        IsOpen = false;
        // Clearing the section makes the setup-dependent flags read false.
        section = null;
    }

    /// <summary>The new setup, or <see langword="null"/> when what was written is not one.</summary>
    public SectionSetup? ToSetup()
    {
        // Stored so the panel shows the message; a passing check clears an earlier one.
        Error = Check();
        if (Error.Length > 0) { return null; }

        // A custom size is joined with one space, the form Open splits; the clamp keeps a listed
        // size even if SizeIndex is out of range.
        string size = IsCustomSize ? CustomWidth.Trim() + " " + CustomHeight.Trim() : SizeChoices[Math.Clamp(SizeIndex, 0, SizeChoices.Count - 2)];
        // ColumnGap is dropped for one column, Background unless the section is a fixed page,
        // numbering and start unless numbering can be set and chosen, and Facing for fixed pages;
        // Master is null for index 0 or an index past the stored names.
        return new SectionSetup
        {
            Size = size,
            Landscape = IsLandscape,
            MarginTop = MarginTop.Trim(),
            MarginRight = MarginRight.Trim(),
            MarginBottom = MarginBottom.Trim(),
            MarginLeft = MarginLeft.Trim(),
            Columns = ColumnIndex + 1,
            ColumnGap = HasColumns ? ColumnGap.Trim() : string.Empty,
            Master = MasterIndex > 0 && MasterIndex - 1 < masterNames.Count ? masterNames[MasterIndex - 1] : null,
            Background = CanSetBackground ? Background.Trim() : string.Empty,
            PageNumbering = CanSetNumbering && HasNumbering ? TemplateEditor.PageNumberingStyles[NumberingIndex - 1] : string.Empty,
            PageStart = CanSetNumbering && HasNumbering ? PageStart.Trim() : string.Empty,
            Facing = CanSetFacing && IsFacing,
        };
    }

    /// <summary>
    /// Checks in order size, margins, column gap, start number, and returns the first message; an
    /// empty string means all passed. Empty margins and gaps are allowed.
    /// </summary>
    private string Check()
    {
        if (IsCustomSize && (!IsLength(CustomWidth, positive: true) || !IsLength(CustomHeight, positive: true)))
        {
            return "Write the width and the height of the page as lengths, such as 210mm and 297mm.";
        }
        // Sides are visited top, right, bottom, left, so the message names the first bad one.
        foreach ((string side, string value) in (IReadOnlyList<(string, string)>)new[]
        {
            ("top", MarginTop), ("right", MarginRight), ("bottom", MarginBottom), ("left", MarginLeft),
        })
        {
            if (value.Trim().Length > 0 && !IsLength(value, positive: false))
            {
                return "The " + side + " margin is not a length. Write a length such as 20mm, 2cm, 1in or 36pt.";
            }
        }
        // The gap is checked only when more than one column is chosen, matching ToSetup, which
        // drops it otherwise.
        if (HasColumns && ColumnGap.Trim().Length > 0 && !IsLength(ColumnGap, positive: false))
        {
            return "The space between the columns is not a length. Write a length such as 6mm.";
        }
        if (CanSetNumbering && HasNumbering && PageStart.Trim().Length > 0)
        {
            // Parsed with the invariant culture as a plain integer, so "0", "-3" and "1.5" all
            // fail.
            if (!int.TryParse(PageStart.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int number)
                || number < 1)
            {
                return "The first page number must be a whole number from 1.";
            }
        }
        return string.Empty;
    }

    private static bool IsLength(string text, bool positive)
    {
        // A page size must be above zero, while margins and gaps may be exactly zero.
        return Lengths.TryParse(text, out double value) && (positive ? value > 0 : value >= 0);
    }
}
