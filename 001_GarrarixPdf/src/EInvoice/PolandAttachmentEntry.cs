namespace Garrarix.Pdf.EInvoice;

/// <summary>A key/value metadata pair used both for attachment-level metadata and table metadata.</summary>
public sealed record PolandAttachmentEntry(string Key, string Value);
