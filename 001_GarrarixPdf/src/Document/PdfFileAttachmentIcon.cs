namespace Garrarix.Pdf.Document;

/// <summary>
/// The icon a file attachment annotation shows (/Name).
/// </summary>
public enum PdfFileAttachmentIcon
{
    /// <summary>
    /// A push pin.
    /// </summary>
    PushPin,

    /// <summary>
    /// A paperclip.
    /// </summary>
    Paperclip,

    /// <summary>
    /// A graph.
    /// </summary>
    Graph,

    /// <summary>
    /// A tag.
    /// </summary>
    Tag,
}
