/*
 * Holds one catalog element's details and asks the catalog, by name, whether it accepts blocks.
 */
namespace Garrarix.Pdf.Designer.Editing;

public sealed record CatalogElement(
    string Name,
    string Title,
    ToolboxGroup Group,
    string Description,
    string Markup)
{
    public bool AcceptsBlocks => ElementCatalog.AcceptsBlocks(Name);
}
