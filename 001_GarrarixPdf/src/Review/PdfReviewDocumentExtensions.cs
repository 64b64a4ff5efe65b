using Garrarix.Pdf.Document;

namespace Garrarix.Pdf.Review;

/// <summary>Reaching the review layer from a document.</summary>
public static class PdfReviewDocumentExtensions
{
    /// <summary>Reaches the document's comments.</summary>
    extension(PdfDocument document)
    {
        // Each access asks PdfComments.Of for the document's comments afresh.
        public PdfComments Comments => PdfComments.Of(document);
    }
}
