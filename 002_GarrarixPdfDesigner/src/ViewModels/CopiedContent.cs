using Garrarix.Pdf.Designer.Editing;

namespace Garrarix.Pdf.Designer.ViewModels;

/// <summary>What the last copy put on the clipboard, kept so a paste into another tab brings
/// the styles and pictures the markup uses along with it.</summary>
/// <param name="Tab">The tab the markup was copied from.</param>
/// <param name="Markup">The markup the copy placed on the clipboard.</param>
/// <param name="Styles">The styles the copied markup uses.</param>
/// <param name="Pictures">The pictures the copied markup uses, by name, with their bytes.</param>
internal sealed record CopiedContent(
    DocumentTab Tab,
    string Markup,
    IReadOnlyList<CopiedStyle> Styles,
    IReadOnlyDictionary<string, byte[]> Pictures);
