/*
 * Parts of a column: header, value or width.
 */
namespace Garrarix.Pdf.Designer.ViewModels {
    public enum ColumnPart {
        Header,
        Value,
        Width,
    }
}
