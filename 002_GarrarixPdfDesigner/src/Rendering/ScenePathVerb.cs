/*
 * Byte-backed path commands: move, line, cubic curve and close.
 */
namespace Garrarix.Pdf.Designer.Rendering {
    public enum ScenePathVerb : byte {
        MoveTo,
        LineTo,
        CubicTo,
        Close,
    }
}
