namespace Garrarix.Pdf;

/// <summary>
/// What an encrypted document lets its user do, as the bits of the encryption dictionary's /P
/// entry (ISO 32000-1, Table 22) name it.
/// </summary>
[Flags]
public enum PdfPermissions
{
    /// <summary>Nothing is granted.</summary>
    None = 0,
    /// <summary>Printing (bit 3).</summary>
    Print = 1 << 2,
    /// <summary>Changing the contents (bit 4).</summary>
    Modify = 1 << 3,
    /// <summary>Copying text and graphics (bit 5).</summary>
    Copy = 1 << 4,
    /// <summary>Adding annotations and filling forms (bit 6).</summary>
    Annotate = 1 << 5,
    /// <summary>Filling form fields (bit 9).</summary>
    FillForms = 1 << 8,
    /// <summary>Extracting text and graphics for accessibility (bit 10).</summary>
    CopyForAccessibility = 1 << 9,
    /// <summary>Assembling: inserting, rotating and deleting pages (bit 11).</summary>
    Assemble = 1 << 10,
    /// <summary>Printing at full quality (bit 12).</summary>
    PrintHighQuality = 1 << 11,
    /// <summary>Everything.</summary>
    All = Print | Modify | Copy | Annotate | FillForms | CopyForAccessibility | Assemble | PrintHighQuality,
}
