/*
 * Names the placement choices for an element: inline with text, floated left or right, or fixed.
 */
namespace Garrarix.Pdf.Designer.Editing {
    public enum PositionMode {
        InLine,
        FloatLeft,
        FloatRight,
        Fixed,
    }
}
