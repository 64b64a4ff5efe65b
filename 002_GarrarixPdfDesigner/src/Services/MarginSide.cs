/*
 * The four margin sides, clockwise from Top.
 */
namespace Garrarix.Pdf.Designer.Services {
    public enum MarginSide {
        Top,
        Right,
        Bottom,
        Left,
    }
}
