/*
 * Ruler tick sizes ordered Minor < Middle < Major, so they compare by numeric value.
 */
namespace Garrarix.Pdf.Designer.ViewModels {
    public enum RulerTickKind {
        Minor,
        Middle,
        Major,
    }
}
