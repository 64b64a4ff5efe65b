/*
 * Orientation of a guide, horizontal or vertical.
 */
namespace Garrarix.Pdf.Designer.Services {
    public enum GuideAxis {
        Horizontal,
        Vertical,
    }
}
