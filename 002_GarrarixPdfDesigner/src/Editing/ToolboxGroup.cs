/*
 * Values match ToolboxCategory only through Letters; after that the two enums differ.
 */
namespace Garrarix.Pdf.Designer.Editing {
    public enum ToolboxGroup {
        Text,
        Layout,
        Tables,
        Images,
        Charts,
        Barcodes,
        Letters,
        Data,
        Forms,
        Custom,
    }
}
