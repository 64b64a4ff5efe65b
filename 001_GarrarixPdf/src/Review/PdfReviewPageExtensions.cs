using Garrarix.Pdf.Document;

namespace Garrarix.Pdf.Review;

/// <summary>Reaching the review layer from a page's own surface.</summary>
public static class PdfReviewPageExtensions
{
    /// <summary>Reaches the page's own comment annotations, as an indexable list.</summary>
    extension(PdfPage page)
    {
        // A new view on every access; it caches nothing, so it always reflects the page.
        public PdfPageComments Comments => new PdfPageComments(page);
    }
}
