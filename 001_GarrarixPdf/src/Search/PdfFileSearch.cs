using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Parsing;

namespace Garrarix.Pdf.Search;

/// <summary>
/// The outcome of searching one file: its hits, or the message of the error that
/// kept it from being read.
/// </summary>
public sealed record PdfFileSearchResult(string Path, PdfSearchHits Hits, string Error);

/// <summary>
/// Searches a batch of files, one by one, for the same query.
/// </summary>
public static class PdfSearch
{
    /// <returns>
    /// One <see cref="PdfFileSearchResult"/> per path in <paramref name="paths"/>, in order.
    /// A file that cannot be read reports its <see cref="PdfFileSearchResult.Error"/> instead of throwing.
    /// </returns>
    public static IEnumerable<PdfFileSearchResult> Files(
        IEnumerable<string> paths,
        PdfSearchQuery query,
        PdfSearchOptions options = null)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(query);

        // Split from the iterator so null arguments throw when called, not on the first MoveNext.
        return Run(paths, query, options);
    }

    // A document that was searched stays open, since its hits refer to it.
    private static IEnumerable<PdfFileSearchResult> Run(
        IEnumerable<string> paths,
        PdfSearchQuery query,
        PdfSearchOptions options)
    {
        // Lazy: each file is opened only when its result is requested, and stopping early leaves
        // the rest unopened.
        foreach (string path in paths)
        {
            // The result is built inside the try and yielded outside it, since C# allows no yield
            // return inside a try that has a catch.
            PdfFileSearchResult result;
            PdfDocument document = null;

            try
            {
                document = PdfDocument.Open(path);
                result = new PdfFileSearchResult(path, new PdfSearchIndex(document, options).Search(query), Error: null);
            }
            catch (Exception exception) when (IsFileError(exception))
            {
                // Null when Open itself failed. A document opened but failing in the search is
                // disposed, because no hits will refer to it.
                document?.Dispose();
                result = new PdfFileSearchResult(path, null, exception.Message);
            }

            yield return result;
        }
    }

    // The reading failures a batch run survives per file; anything else signals a bug and rethrows.
    private static bool IsFileError(Exception exception) => exception is IOException or UnauthorizedAccessException
        or PdfParseException or InvalidDataException or NotSupportedException
        or RegexMatchTimeoutException or FormatException or InvalidOperationException
        or ArgumentException or IndexOutOfRangeException or OverflowException or KeyNotFoundException;
}
