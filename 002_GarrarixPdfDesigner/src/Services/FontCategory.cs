/*
 * Five style categories for grouping fonts, starting with SansSerif.
 */
namespace Garrarix.Pdf.Designer.Services {
    public enum FontCategory {
        SansSerif,
        Serif,
        Monospace,
        Display,
        Handwriting,
    }
}
