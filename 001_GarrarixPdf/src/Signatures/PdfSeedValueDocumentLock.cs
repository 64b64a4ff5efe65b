namespace Garrarix.Pdf.Signatures;

/// <summary>
/// Whether a signature field's seed value asks for the document to be locked when it is signed (the LockDocument entry).
/// </summary>
public enum PdfSeedValueDocumentLock
{
    /// <summary>The signer decides.</summary>
    Auto = 0,

    /// <summary>The document is locked.</summary>
    Lock = 1,

    /// <summary>The document is not locked.</summary>
    DoNotLock = 2
}
