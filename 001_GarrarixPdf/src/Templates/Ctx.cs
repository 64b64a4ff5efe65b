namespace Garrarix.Pdf.Templates;

/// <summary>
/// The places an element may stand in: a set of contexts for where an element is allowed, and a single context for what
/// its children may be.
/// </summary>
[Flags]
internal enum Ctx
{
    /// <summary>Nowhere: an element with no children.</summary>
    None = 0,
    /// <summary>The root of a template.</summary>
    Root = 1 << 0,
    /// <summary>The children of the document.</summary>
    Document = 1 << 1,
    /// <summary>The children of a styles element.</summary>
    Styles = 1 << 2,
    /// <summary>The children of a master page.</summary>
    Master = 1 << 3,
    /// <summary>The children of a layer: placed items.</summary>
    Layer = 1 << 4,
    /// <summary>Block content of a flow.</summary>
    Blocks = 1 << 5,
    /// <summary>Inline content of a paragraph.</summary>
    Inline = 1 << 6,
    /// <summary>The rows of a table.</summary>
    Table = 1 << 7,
    /// <summary>The cells of a table row.</summary>
    Row = 1 << 8,
    /// <summary>The cells of a table row: the same as <see cref="Row"/>.</summary>
    Cells = Row,
    /// <summary>The cells of a grid.</summary>
    GridCells = 1 << 9,
    /// <summary>The items of a list.</summary>
    ListItems = 1 << 10,
    /// <summary>The cases of a switch.</summary>
    Switch = 1 << 11,
    /// <summary>The branches of a gender switch.</summary>
    GenderSwitch = 1 << 12,
    /// <summary>The levels of a numbering.</summary>
    Numbering = 1 << 13,
    /// <summary>The data elements of a barcode.</summary>
    Barcode = 1 << 14,
    /// <summary>The data elements of a barcode: the same as <see cref="Barcode"/>.</summary>
    BarcodeData = Barcode,
    /// <summary>The children of an included fragment's root.</summary>
    Fragment = 1 << 15,
    /// <summary>Every context that holds content, where loops, conditions, includes and slots may stand.</summary>
    Flow = Document | Master | Layer | Blocks | Inline | Table | Row | GridCells | ListItems | Barcode,
}
