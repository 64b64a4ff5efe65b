using System.Windows.Input;

namespace Garrarix.Pdf.Designer.ViewModels;

/// <summary>
/// One glyph button of the narrow toolbox rail: a category, its title for the
/// tooltip, its icon and the command the button runs.
/// </summary>
public sealed record ToolboxRailEntry(
    ToolboxCategory Category,
    string Title,
    string IconKey,
    ICommand Command);
