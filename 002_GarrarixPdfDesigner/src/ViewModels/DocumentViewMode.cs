/*
 * Document view modes: design, split or source.
 */
namespace Garrarix.Pdf.Designer.ViewModels {
    public enum DocumentViewMode {
        Design,
        Split,
        Source,
    }
}
