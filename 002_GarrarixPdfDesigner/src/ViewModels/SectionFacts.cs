/*
 * Holds an immutable snapshot of one section's settings: title, master choices with the selected
 * index, the editing setup, header and break options, and the sections sharing it.
 */
namespace Garrarix.Pdf.Designer.ViewModels;

public sealed record SectionFacts
{
    public required string Title { get; init; }
    public string Description { get; init; } = string.Empty;
    public IReadOnlyList<string> MasterChoices { get; init; } = [];
    public int MasterIndex { get; init; }
    public string MasterNote { get; init; } = string.Empty;
    public required Editing.SectionSetup Setup { get; init; }
    public bool CanSetFacing { get; init; }
    public bool CanSetHeaders { get; init; }
    public bool DifferentFirstPage { get; init; }
    public bool DifferentOddEven { get; init; }
    public bool HasBreak { get; init; }
    public string BreakTo { get; init; } = "next";
    public bool SuppressMasterContent { get; init; }
    public IReadOnlyList<int> SharingSections { get; init; } = [];
    /// <summary>
    /// Editable unless the creator sets this to false.
    /// </summary>
    public bool CanEdit { get; init; } = true;
}
