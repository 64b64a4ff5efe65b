/*
 * Thirteen toolbox categories; Data is absent and Forms comes right after Letters, so values past
 * Letters differ from ToolboxGroup.
 */
namespace Garrarix.Pdf.Designer.ViewModels {
    public enum ToolboxCategory {
        Text,
        Layout,
        Tables,
        Images,
        Charts,
        Barcodes,
        Letters,
        Forms,
        HeaderFooter,
        Fields,
        Blocks,
        MyBlocks,
        Custom,
    }
}
