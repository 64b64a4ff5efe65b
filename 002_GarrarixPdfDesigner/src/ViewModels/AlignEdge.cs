/*
 * Alignment edges, three horizontal followed by three vertical.
 */
namespace Garrarix.Pdf.Designer.ViewModels {
    public enum AlignEdge {
        Left,
        Center,
        Right,
        Top,
        Middle,
        Bottom,
    }
}
