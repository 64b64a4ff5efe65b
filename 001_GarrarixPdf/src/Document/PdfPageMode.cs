namespace Garrarix.Pdf.Document;

/// <summary>
/// The panel a reader shows when the document opens (the catalog's /PageMode).
/// </summary>
public enum PdfPageMode
{
    /// <summary>
    /// No panel (/UseNone).
    /// </summary>
    None,

    /// <summary>
    /// The bookmarks (/UseOutlines).
    /// </summary>
    Outlines,

    /// <summary>
    /// The page thumbnails (/UseThumbs).
    /// </summary>
    Thumbnails,

    /// <summary>
    /// Full-screen mode, with no menu bar, window controls or panel (/FullScreen).
    /// </summary>
    FullScreen,

    /// <summary>
    /// The optional content (layers) panel (/UseOC).
    /// </summary>
    Layers,

    /// <summary>
    /// The attachments panel (/UseAttachments).
    /// </summary>
    Attachments,
}
