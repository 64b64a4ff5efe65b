/*
 * Text wrap choices for a placed object, from Square to InFront.
 */
namespace Garrarix.Pdf.Designer.Editing {
    public enum TextWrapMode {
        Square,
        Tight,
        BothSides,
        InFront,
    }
}
