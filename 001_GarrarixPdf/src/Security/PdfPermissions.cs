namespace Garrarix.Pdf.Security;

/// <summary>
/// What the standard security handler lets a user without the owner password do: the bits of the encryption dictionary's /P entry (ISO 32000-2, table 22).
/// </summary>
[Flags]
public enum PdfPermissions
{
    /// <summary>
    /// Nothing beyond opening the document.
    /// </summary>
    None = 0,

    /// <summary>
    /// Print the document (bit 3); in a low quality unless PrintHighQuality is set as well.
    /// </summary>
    Print = 1 << 2,

    /// <summary>
    /// Change the document other than by the operations the other bits control (bit 4).
    /// </summary>
    Modify = 1 << 3,

    /// <summary>
    /// Copy or extract text and graphics (bit 5).
    /// </summary>
    Copy = 1 << 4,

    /// <summary>
    /// Add or change annotations and fill in form fields (bit 6).
    /// </summary>
    Annotate = 1 << 5,

    /// <summary>
    /// Fill in existing form fields, signature fields included, even without Annotate (bit 9).
    /// </summary>
    FillForms = 1 << 8,

    /// <summary>
    /// Extract text and graphics for accessibility (bit 10).
    /// </summary>
    CopyForAccessibility = 1 << 9,

    /// <summary>
    /// Insert, rotate or delete pages and make bookmarks or thumbnails, even without Modify (bit 11).
    /// </summary>
    Assemble = 1 << 10,

    /// <summary>
    /// Print at the full quality of the document (bit 12).
    /// </summary>
    PrintHighQuality = 1 << 11,

    /// <summary>
    /// Every permission.
    /// </summary>
    All = Print | Modify | Copy | Annotate | FillForms | CopyForAccessibility | Assemble | PrintHighQuality,
}
