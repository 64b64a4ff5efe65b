namespace Garrarix.Pdf.EInvoice;

/// <summary>An attachment-table column — its name and FA(3) data type.</summary>
public sealed record PolandAttachmentColumn(string Name, PolandAttachmentColumnType Type);
