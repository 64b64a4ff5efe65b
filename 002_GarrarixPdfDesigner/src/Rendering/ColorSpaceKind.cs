/*
 * Internal list of color space kinds, from Gray through Pattern.
 */
namespace Garrarix.Pdf.Designer.Rendering {
    internal enum ColorSpaceKind {
        Gray,
        Rgb,
        Cmyk,
        Lab,
        Indexed,
        Tint,
        Pattern,
    }
}
