using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Graphics;

namespace Garrarix.Pdf.Search;

/// <summary>Searching a <see cref="PdfDocument"/> for text. See <see cref="PdfSearchIndex"/>.</summary>
public static class PdfSearchDocumentExtensions
{
    /// <summary>
    /// Searches every page for <paramref name="query"/>, in reading order,
    /// across line breaks, and through hyphenation.
    /// </summary>
    public static PdfSearchHits Search(this PdfDocument document, PdfSearchQuery query, PdfSearchOptions options = null)
    {
        // Each call builds a new index, so nothing is reused between searches.
        return new PdfSearchIndex(document, options).Search(query);
    }

    /// <summary>Searches for any of <paramref name="terms"/>.</summary>
    public static PdfSearchHits Search(this PdfDocument document, IEnumerable<string> terms, PdfSearchOptions options = null)
    {
        return new PdfSearchIndex(document, options).Search(PdfSearchQuery.Any(terms));
    }

    /// <summary>Searches for <paramref name="pattern"/>, across line breaks like any other query.</summary>
    public static PdfSearchHits Search(this PdfDocument document, Regex pattern, PdfSearchOptions options = null)
    {
        return new PdfSearchIndex(document, options).Search(PdfSearchQuery.Regex(pattern));
    }

    /// <summary>
    /// Searches incrementally, yielding each hit as it is found, and can be cancelled
    /// with <paramref name="cancellationToken"/>.
    /// </summary>
    public static IAsyncEnumerable<PdfSearchHit> SearchAsync(
        this PdfDocument document,
        PdfSearchQuery query,
        PdfSearchOptions options = null,
        CancellationToken cancellationToken = default)
    {
        return new PdfSearchIndex(document, options).SearchAsync(query, cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Adds a highlight annotation over each of <paramref name="ranges"/>, which must all
    /// come from a search of this document.
    /// </summary>
    public static IReadOnlyList<Garrarix.Pdf.Review.PdfComment> Highlight(
        this PdfDocument document,
        IEnumerable<PdfTextRange> ranges,
        PdfColor? color = null,
        string author = null)
    {
        ArgumentNullException.ThrowIfNull(ranges);

        List<PdfTextRange> list = [..ranges];

        // Checked on the materialised list before any annotation is added, so a list with one
        // foreign range changes nothing. The ranges are enumerated only once.
        if (list.Exists(r => !ReferenceEquals(r.Index.Document, document)))
        {
            throw new ArgumentException("Every range must come from a search of this document.", nameof(ranges));
        }

        return new PdfTextRanges(list).Highlight(color, author);
    }

    /// <summary>
    /// Permanently removes the text in each of <paramref name="ranges"/> and covers it with a
    /// solid box and optional overlay text. The ranges must all come from a search of this document.
    /// </summary>
    [Garrarix.Pdf.Licensing.LicensedFeature(Garrarix.Pdf.Licensing.LicensedFeature.Redaction)]
    public static Garrarix.Pdf.Redaction.PdfRedactionResult Redact(
        this PdfDocument document,
        IEnumerable<PdfTextRange> ranges,
        PdfColor? fill = null,
        string overlayText = null,
        Garrarix.Pdf.Redaction.PdfRedactionOptions options = null)
    {
        // The licence is checked before the ranges are read or validated.
        Garrarix.Pdf.Licensing.License.Require(Garrarix.Pdf.Licensing.LicensedFeature.Redaction);

        return OwnRanges(document, ranges).Redact(fill, overlayText, options);
    }

    /// <summary>
    /// Replaces every occurrence of <paramref name="find"/> with <paramref name="replacement"/>, keeping each run's
    /// typeface and size.
    /// </summary>
    public static Garrarix.Pdf.Redaction.PdfReplaceResult ReplaceText(
        this PdfDocument document,
        string find,
        string replacement,
        Garrarix.Pdf.Redaction.PdfReplaceOptions options = null,
        PdfSearchOptions search = null)
    {
        ArgumentNullException.ThrowIfNull(find);
        ArgumentNullException.ThrowIfNull(replacement);

        return document.Search(find, search).Replace(replacement, options);
    }

    /// <summary>
    /// Replaces every match of <paramref name="pattern"/> with its <paramref name="replacement"/> template, so
    /// substitutions such as <c>$1</c> can rearrange the captures.
    /// </summary>
    public static Garrarix.Pdf.Redaction.PdfReplaceResult ReplaceText(
        this PdfDocument document,
        Regex pattern,
        string replacement,
        Garrarix.Pdf.Redaction.PdfReplaceOptions options = null,
        PdfSearchOptions search = null)
    {
        ArgumentNullException.ThrowIfNull(pattern);
        ArgumentNullException.ThrowIfNull(replacement);

        // Result expands the template against each match, e.g. "$2, $1" on a match of "(\w+)
        // (\w+)" for "Jane Doe" gives "Doe, Jane".
        return document.ReplaceText(pattern, match => match.Result(replacement), options, search);
    }

    /// <summary>Replaces every match of <paramref name="pattern"/> with the text <paramref name="evaluator"/> builds from it.</summary>
    public static Garrarix.Pdf.Redaction.PdfReplaceResult ReplaceText(
        this PdfDocument document,
        Regex pattern,
        MatchEvaluator evaluator,
        Garrarix.Pdf.Redaction.PdfReplaceOptions options = null,
        PdfSearchOptions search = null)
    {
        ArgumentNullException.ThrowIfNull(pattern);
        ArgumentNullException.ThrowIfNull(evaluator);

        // A hit's displayed text can differ from its raw text, for instance across a hyphenated
        // break. So the pattern is run again on each form to give the evaluator a real Match.
        return document.Search(pattern, search).Replace(hit =>
        {
            // The evaluator is given a match on the hit's text, else on its raw text;
            // a hit matching neither keeps its text.
            Match match = pattern.Match(hit.Text);

            if (match is not null && match.Success)
            {
                return evaluator(match);
            }

            match = pattern.Match(hit.RawText);

            return match is not null && match.Success ? evaluator(match) : hit.Text;
        }, options);
    }

    private static PdfTextRanges OwnRanges(PdfDocument document, IEnumerable<PdfTextRange> ranges)
    {
        ArgumentNullException.ThrowIfNull(ranges);

        // Same ownership rule as Highlight. Materialising the list first means a lazy sequence is
        // enumerated only once.
        List<PdfTextRange> list = [..ranges];

        if (list.Exists(r => !ReferenceEquals(r.Index.Document, document)))
        {
            throw new ArgumentException("Every range must come from a search of this document.", nameof(ranges));
        }

        return new PdfTextRanges(list);
    }
}
