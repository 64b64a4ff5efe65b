/*
 * Toolbox placement: docked, floating or collapsed.
 */
namespace Garrarix.Pdf.Designer.ViewModels {
    public enum ToolboxDockMode {
        Docked,
        Floating,
        Collapsed,
    }
}
