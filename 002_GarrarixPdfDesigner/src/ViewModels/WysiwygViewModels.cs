using Garrarix.Pdf.Designer.Editing;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Windows.Input;

namespace Garrarix.Pdf.Designer.ViewModels;

/// <summary>Zone overlay entry: a <see cref="LetterZoneBox"/> together
/// with its Active flag.</summary>
public sealed record ZoneOverlay(LetterZoneBox Zone, bool Active);

/// <summary>Master overlay: whether the page uses the master, the kept
/// page boxes and the label shown for it.</summary>
public sealed record MasterOverlay(
    bool UsesMaster,
    IReadOnlyList<Garrarix.Pdf.Designer.Services.PageBox> Keep,
    string Label)
{
    /// <summary>
    /// Both optional; null means not supplied, kept distinct from zero.
    /// </summary>
    public double? HeaderBottom { get; init; }
    public double? FooterTop { get; init; }
    /// <summary>
    /// Starts empty rather than null, so readers need no null check.
    /// </summary>
    public string SameAs { get; init; } = string.Empty;
    public ICommand? OwnMaster { get; init; }
}
