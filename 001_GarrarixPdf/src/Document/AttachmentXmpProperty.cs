namespace Garrarix.Pdf.Document;

/// <summary>
/// An extra XMP property that an attachment preset describes for the document's metadata.
/// </summary>
/// <param name="NamespaceUri">The namespace of the property.</param>
/// <param name="Prefix">The prefix of that namespace.</param>
/// <param name="Name">The name of the property in that namespace.</param>
/// <param name="Value">The value of the property.</param>
public sealed record AttachmentXmpProperty(string NamespaceUri, string Prefix, string Name, string Value);
