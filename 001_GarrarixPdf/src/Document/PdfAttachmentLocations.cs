namespace Garrarix.Pdf.Document;

/// <summary>
/// Where a document lists an attachment; a file can be listed in several places.
/// </summary>
[Flags]
public enum PdfAttachmentLocations
{
    /// <summary>
    /// Not listed anywhere.
    /// </summary>
    None = 0,

    /// <summary>
    /// The /EmbeddedFiles name tree.
    /// </summary>
    EmbeddedFiles = 1,

    /// <summary>
    /// The document's associated files (the catalog's /AF).
    /// </summary>
    Document = 2,

    /// <summary>
    /// A page's associated files (/AF).
    /// </summary>
    Page = 4,

    /// <summary>
    /// A file attachment annotation (/FS).
    /// </summary>
    Annotation = 8,

    /// <summary>
    /// An annotation's associated files (/AF).
    /// </summary>
    AnnotationAssociated = 16,

    /// <summary>
    /// An XObject's associated files (/AF).
    /// </summary>
    XObject = 32,

    /// <summary>
    /// A structure element's associated files (/AF).
    /// </summary>
    StructureElement = 64,
}
