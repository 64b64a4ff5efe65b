using System;
using System.Text.RegularExpressions;

using Garrarix.Pdf.Document;

namespace Garrarix.Pdf.Search;

/// <summary>
/// Searching that stops at the page: only the one page is searched.
/// </summary>
public static class PdfSearchPageExtensions
{
    /// <summary>
    /// Finds text on this page and nowhere else.
    /// </summary>
    public static PdfSearchHits Search(this PdfPage page, PdfSearchQuery query, PdfSearchOptions? options = null)
    {
        // A null query fails here, before an index is built over the document.
        ArgumentNullException.ThrowIfNull(query);
        return new PdfSearchIndex(page.Document, OnPage(page, options)).Search(query);
    }

    /// <summary>
    /// Finds a regular expression on this page and nowhere else.
    /// </summary>
    public static PdfSearchHits Search(this PdfPage page, Regex pattern, PdfSearchOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(pattern);
        return new PdfSearchIndex(page.Document, OnPage(page, options)).Search(PdfSearchQuery.Regex(pattern));
    }

    // The same options, looking at this one page only.
    private static PdfSearchOptions OnPage(PdfPage page, PdfSearchOptions? options)
    {
        var index = page.Index;
        // The with-copy leaves the caller's options untouched and replaces any Pages they set. The
        // range end is exclusive, so page index 3 gives 3..4, exactly one page.
        return (options ?? PdfSearchOptions.Default) with { Pages = index..(index + 1) };
    }
}
