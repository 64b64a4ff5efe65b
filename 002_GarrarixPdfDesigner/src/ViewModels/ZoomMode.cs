/*
 * Zoom modes: fit page, fit width, or a set percent.
 */
namespace Garrarix.Pdf.Designer.ViewModels {
    public enum ZoomMode {
        FitPage,
        FitWidth,
        Percent,
    }
}
