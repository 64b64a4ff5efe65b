using Garrarix.Pdf.Document;
using Garrarix.Pdf.Signatures;

namespace Garrarix.Pdf.Signatures;

/// <summary>Reading a document's signing state from it.</summary>
public static class PdfSigningStatusExtensions
{
    /// <summary>Reads a document's signing state — what is signed over it, by whom, over what.</summary>
    /// <param name="document">The document.</param>
    public static PdfSigningStatus GetSigningStatus(this PdfDocument document)
        => PdfSigningStatus.Read(document.File);
}
