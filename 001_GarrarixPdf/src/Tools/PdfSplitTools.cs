using Garrarix.Pdf.Document;

namespace Garrarix.Pdf.Tools;

/// <summary>
/// Cutting a document at <em>content</em> rather than at page counts — into pieces of at most a
/// certain size, or at the blank separator pages a scanner inserts between items.
/// </summary>
/// <remarks>
/// Both splits produce ready-to-save documents through <see cref="PdfDocument.ExtractPages"/>.
/// The split-by-size strategy measures each candidate part by serializing it — see
/// <see cref="SplitBySize"/>.
/// </remarks>
public static class PdfSplitTools
{
    /// <summary>
    /// Splits a document into as many ordered parts as it takes for each to serialize to at most
    /// <paramref name="maxBytes"/> bytes — "the steel drawings in pieces under ten megabytes
    /// each": <code>
    /// int part = 0;
    /// foreach (var piece in document.SplitBySize(10_000_000))
    /// {
    ///     piece.Document.Save($"drawings-{++part:000}.pdf");
    /// }
    /// </code>
    /// </summary>
    /// <remarks>
    /// <para>
    /// <strong>How much it can promise.</strong> The figure is measured with the same serializer
    /// and the same <paramref name="saveOptions"/> the part is meant to be saved with. Saving a
    /// part with other options can give a different size.
    /// </para>
    /// <para>
    /// <strong>What it costs.</strong> One serialization per candidate part, and every candidate
    /// that does not fit is discarded. The search doubles the part length (1, 2, 4, … pages) until
    /// a part does not fit and then bisects, so a part of <c>n</c> pages costs about
    /// <c>2·log₂ n</c> measurements.
    /// </para>
    /// <para>
    /// <strong>One page that does not fit.</strong> A single page larger than the budget cannot be
    /// helped — pages are indivisible units — so it gets a part of its own and that part's
    /// measurement is allowed to exceed the budget. A caller that needs the budget hard should
    /// compare each part's <see cref="PdfSplitPart.PageCount"/> with one.
    /// </para>
    /// </remarks>
    /// <param name="document">The document to split. It is read, not modified.</param>
    /// <param name="maxBytes">
    /// The size each part must fit within, in bytes. Must be positive.
    /// </param>
    /// <param name="saveOptions">
    /// How each part is serialized — <see cref="PdfDocumentSaveOptions.Optimized"/> by default.
    /// Pass the options the parts will be saved with; otherwise the measurement answers a question
    /// the save was not asked.
    /// </param>
    /// <param name="options">
    /// How the pages are extracted (<see cref="PdfImportOptions"/>).
    /// </param>
    /// <returns>
    /// The parts, in order, produced lazily one at a time. The caller owns each part's document.
    /// </returns>
    public static IEnumerable<PdfSplitPart> SplitBySize(
        this PdfDocument document,
        long maxBytes,
        PdfDocumentSaveOptions? saveOptions = null,
        PdfImportOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(document);
        // SplitBySize is not itself an iterator, so a null document or a maxBytes of zero or below
        // throws at the call, not on the first MoveNext.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxBytes);

        return SplitBySizeCore(document, maxBytes, saveOptions ?? PdfDocumentSaveOptions.Optimized, options);
    }

    /// <summary>
    /// Splits a document into one part per run of content pages, at the blank pages between the
    /// runs — "scans of several letters arrive as one document with blank pages separating them"
    /// (<see cref="PdfBlankPages.Find"/>).
    /// </summary>
    /// <remarks>
    /// The blanks are <b>removed</b>: the parts are what the document is for, and a part that
    /// still opened onto a blank page would arrive with exactly the noise the split was asked to
    /// take out. A part is never empty, so two blanks in a row make no empty document; the middle
    /// blank belongs to neither side.
    /// </remarks>
    /// <param name="document">The document to split. It is read, not modified.</param>
    /// <param name="blankPages">
    /// What counts as blank — the options <see cref="PdfBlankPages.Find"/> takes.
    /// </param>
    /// <param name="options">
    /// How the pages are extracted (<see cref="PdfImportOptions"/>).
    /// </param>
    /// <returns>The parts, in order.</returns>
    public static IEnumerable<PdfSplitPart> SplitAtBlankPages(
        this PdfDocument document, PdfBlankPageOptions? blankPages = null, PdfImportOptions? options = null)
    {
        // Not an iterator either: a null document throws at the call rather than when the parts
        // are first enumerated.
        ArgumentNullException.ThrowIfNull(document);

        // Found up front; the parts are then extracted lazily, one at a time.
        IReadOnlyList<int> blanks = PdfBlankPages.Find(document, blankPages);
        return SplitAtBlankPagesCore(document, blanks, options);
    }

    /// <summary>
    /// Expects zero-based blank page indexes in ascending order.
    /// </summary>
    private static IEnumerable<PdfSplitPart> SplitAtBlankPagesCore(
        PdfDocument document, IReadOnlyList<int> blanks, PdfImportOptions? options)
    {
        int index = 0;
        int start = 0;
        // The page count is appended as a sentinel so the run after the last blank is still
        // emitted. With 6 pages and blanks [0, 3, 4], the parts cover indexes 1..2 and 5. The
        // leading blank and the pair 3, 4 make no part.
        foreach (int blank in blanks.Append(document.Pages.Count))
        {
            // An empty run (a blank at the start, two blanks in a row, a blank at the end) yields
            // nothing. The part index counts only the parts actually yielded.
            if (blank > start)
            {
                yield return new PdfSplitPart(
                    index++, start, blank - start, document.ExtractPages(start..blank, options));
            }

            start = blank + 1;
        }
    }

    private static IEnumerable<PdfSplitPart> SplitBySizeCore(
        PdfDocument document, long maxBytes, PdfDocumentSaveOptions saveOptions, PdfImportOptions? options)
    {
        int index = 0;
        int start = 0;
        // An empty document yields no parts.
        int count = document.Pages.Count;

        while (start < count)
        {
            // length is always at least 1, so start advances and the loop ends.
            var (part, length) = LongestFittingPart(document, start, count - start, maxBytes, saveOptions, options);
            yield return new PdfSplitPart(index++, start, length, part);
            start += length;
        }
    }

    private static (PdfDocument Piece, int Length) LongestFittingPart(
        PdfDocument document, int start, int remaining, long maxBytes,
        PdfDocumentSaveOptions saveOptions, PdfImportOptions? options)
    {
        // The first page is extracted unconditionally, so a part never has fewer than one page,
        // even when that page cannot fit.
        var best = document.ExtractPages(start..(start + 1), options);
        var bestLength = 1;

        // `best` always holds the longest part known to fit; a candidate that does not fit is
        // disposed at once.
        bool TryFit(int length)
        {
            var piece = document.ExtractPages(start..(start + length), options);
            try
            {
                if (Measure(piece, saveOptions) > maxBytes)
                {
                    piece.Dispose();
                    return false;
                }
            }
            catch
            {
                piece.Dispose();
                throw;
            }

            // The previous best is disposed only after the new piece is known to fit, so best
            // never refers to a disposed document.
            best.Dispose();
            best = piece;
            bestLength = length;
            return true;
        }

        try
        {
            if (Measure(best, saveOptions) > maxBytes)
            {
                return (best, 1); // Page larger than the budget: a part of its own.
            }

            // Double the length until a part does not fit, then bisect between the longest part
            // that fits and the shortest that does not: O(log length) built-and-measured parts.
            // `unfits` stays 0 when all remaining pages fit.
            var unfits = 0;
            // Kept as long so attempt * 2 cannot overflow int when remaining is near int.MaxValue.
            // Math.Min clamps to remaining before the cast.
            var doubling = 2L;
            while (bestLength < remaining)
            {
                var attempt = (int)Math.Min(doubling, remaining);
                // With 10 pages remaining and a fit up to 6, lengths 2 and 4 fit and 8 does not.
                // Bisection then tries 6 (fits) and 7 (does not) and returns 6.
                if (!TryFit(attempt))
                {
                    unfits = attempt;
                    break;
                }

                doubling = attempt * 2L;
            }

            // Invariant: bestLength fits and unfits does not; the loop stops once they are
            // adjacent. When unfits is 0 the difference is negative, so bisection is skipped.
            while (unfits - bestLength > 1)
            {
                var attempt = bestLength + (unfits - bestLength) / 2;
                if (!TryFit(attempt))
                {
                    unfits = attempt;
                }
            }

            // Ownership of best passes to the caller through the yielded part.
            return (best, bestLength);
        }
        catch
        {
            // `best` is whichever part the enumeration has not yet been handed.
            best.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The size the part would serialize to, without holding it:
    /// <see cref="PdfDocument.Save(Stream, PdfDocumentSaveOptions)"/> into a stream that counts and
    /// discards, so no memory grows with the size being measured.
    /// </summary>
    private static long Measure(PdfDocument document, PdfDocumentSaveOptions saveOptions)
    {
        // Each measurement is a full save; nothing but the byte count is kept.
        var counter = new CountingStream();
        document.Save(counter, saveOptions);
        return counter.Length;
    }

    /// <summary>
    /// A write-only stream that counts what is written to it instead of storing it.
    /// </summary>
    private sealed class CountingStream : Stream
    {
        private long _length;

        public override bool CanRead => false;

        public override bool CanSeek => false;

        public override bool CanWrite => true;

        public override long Length => _length;

        public override long Position
        {
            get => _length;
            // The stream cannot seek, so moving the position is refused.
            set => throw new NotSupportedException();
        }

        public override void Flush()
        {
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Only count is added; offset and the buffer contents are ignored.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            _length += count;
        }

        public override void Write(ReadOnlySpan<byte> buffer)
        {
            _length += buffer.Length;
        }
    }
}
