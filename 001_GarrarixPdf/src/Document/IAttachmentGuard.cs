using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Document;

/// <summary>
/// Checks every file attached to a document against the standards the document is declared to meet, as it
/// is attached.
/// </summary>
internal interface IAttachmentGuard
{
    /// <summary>Whether pages must name the files they are associated with.</summary>
    bool RequiresAssociatedFiles { get; }

    /// <summary>Checks the file specification a reference points at; throws when it does not conform.</summary>
    void Check(PdfDocument document, PdfReference specification);

    /// <summary>Checks a file specification, and the object it is stored as, when it has one.</summary>
    void Check(PdfDocument document, PdfDictionary spec, PdfObjectId? id);
}
