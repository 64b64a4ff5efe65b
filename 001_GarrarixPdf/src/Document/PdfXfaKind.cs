namespace Garrarix.Pdf.Document;

/// <summary>
/// Whether a form carries an XFA form, and which kind.
/// </summary>
public enum PdfXfaKind
{
    /// <summary>No XFA form.</summary>
    None = 0,

    /// <summary>A static XFA form: the AcroForm fields and page content stand for it.</summary>
    Static = 1,

    /// <summary>A dynamic XFA form: the pages are laid out from the XFA itself.</summary>
    Dynamic = 2
}
