/*
 * Categories of palette entries, from commands to recent files.
 */
namespace Garrarix.Pdf.Designer.ViewModels {
    public enum PaletteCategory {
        Command,
        Setting,
        Element,
        BuildingBlock,
        Sample,
        RecentFile,
    }
}
