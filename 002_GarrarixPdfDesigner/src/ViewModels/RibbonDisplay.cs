/*
 * Ribbon layouts: full, simplified, or tabs only.
 */
namespace Garrarix.Pdf.Designer.ViewModels {
    public enum RibbonDisplay {
        Full,
        Simplified,
        TabsOnly,
    }
}
