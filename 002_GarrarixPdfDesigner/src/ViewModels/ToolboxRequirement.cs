/*
 * What a toolbox item needs selected; None is first, so it is the default.
 */
namespace Garrarix.Pdf.Designer.ViewModels {
    public enum ToolboxRequirement {
        None,
        TableRow,
        TableCell,
    }
}
