/*
 * Steps for moving through a tree: previous or next sibling, parent, or first child.
 */
namespace Garrarix.Pdf.Designer.ViewModels {
    public enum TreeStep {
        Previous,
        Next,
        Parent,
        FirstChild,
    }
}
