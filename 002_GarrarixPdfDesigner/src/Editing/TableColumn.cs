/*
 * Three strings describing one table column (width, header and value), compared by value as a
 * record.
 */
namespace Garrarix.Pdf.Designer.Editing;

public sealed record TableColumn(string Width, string Header, string Value);
