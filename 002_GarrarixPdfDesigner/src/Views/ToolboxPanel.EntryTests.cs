using Avalonia.Controls;
using Garrarix.Pdf.Designer.ViewModels;

namespace Garrarix.Pdf.Designer.Views;

public sealed partial class ToolboxPanel : UserControl
{
    /// <summary>
    /// Section header buttons carry the "toolboxSection" style class.
    /// </summary>
    private static bool IsSectionHeader(Button b) => b.Classes.Contains("toolboxSection");

    /// <summary>
    /// Visible item cards and visible section headers.
    /// </summary>
    private static bool IsVisibleEntry(Control c)
    {
        // IsEffectivelyVisible is false when any ancestor is hidden, so cards inside a collapsed
        // section are skipped even if their own IsVisible is true.
        if (!c.IsEffectivelyVisible) return false;
        if (c is Border border && border.Classes.Contains("toolboxItem") && border.DataContext is ToolboxItem)
            return true;
        // Unlike IsSectionHeader, this also requires a ToolboxSection data context.
        return c is Button b && b.Classes.Contains("toolboxSection") && b.DataContext is ToolboxSection;
    }

    /// <summary>
    /// True when the button is the section header of the given category.
    /// </summary>
    private static bool IsSectionHeaderFor(Button b, ToolboxCategory category) =>
        b.Classes.Contains("toolboxSection") &&
        b.DataContext is ToolboxSection { Category: { } sectionCategory } &&
        sectionCategory == category;
}
