/*
 * Ruler indent markers: left, right and first line.
 */
namespace Garrarix.Pdf.Designer.ViewModels {
    public enum IndentMarker {
        Left,
        Right,
        FirstLine,
    }
}
