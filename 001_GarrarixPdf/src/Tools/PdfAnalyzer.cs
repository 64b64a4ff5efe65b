using Garrarix.Pdf.Decoding;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Layout;
using Garrarix.Pdf.Parsing;

namespace Garrarix.Pdf.Tools;

/// <summary>Static extensions on the library's documents and canvases for measuring and
/// inspecting what they contain.</summary>
public static class PdfAnalyzer
{
    /// <summary>The ink a drawn page lays. The canvas is written to a one-page document of
    /// exactly the given size, and that page's ink is measured;
    /// <see cref="InkCoverage(PdfFormXObject, PdfInkOptions, CancellationToken)"/>
    /// measures an already-built form the same way.</summary>
    /// <param name="canvas">The drawn page. Must not be <see langword="null"/>.</param>
    /// <param name="width">The page width, in points; positive.</param>
    /// <param name="height">The page height, in points; positive.</param>
    /// <returns>The page's area coverage.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="canvas"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentOutOfRangeException">The size is not positive.</exception>
    public static PdfPageInk InkCoverage(
        this PdfCanvas canvas,
        double width,
        double height,
        PdfInkOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);

        // The page is measured inside this call, before the temporary document is disposed when
        // the method returns.
        using var document = PdfDocument.Create();
        var page = document.Pages.Add(new PdfPageSize(width, height));
        // The canvas's resources are written into the same document's object table, so the page
        // being measured can reach them.
        canvas.WriteTo(page.Dictionary, new PdfResourceWriter(document.File.Objects));
        // The page overload commits the document before measuring, so what was written above is
        // included.
        return page.InkCoverage(options, cancellationToken);
    }

    /// <summary>The ink a drawn form lays, measured on a page the size of its bounding box.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="form"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentException">The bounding box is empty.</exception>
    public static PdfPageInk InkCoverage(
        this PdfFormXObject form,
        PdfInkOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(form);

        var box = form.BoundingBox;
        // Abs accepts a box given with reversed corners. For example, Left 100 and Right 0 give a
        // width of -100, measured as 100.
        var width = Math.Abs(box.Width);
        var height = Math.Abs(box.Height);
        // Written as a negated conjunction so that a NaN width or height also throws, not only
        // zero.
        if (!(width > 0 && height > 0))
        {
            throw new ArgumentException("The form's bounding box is empty.", nameof(form));
        }

        // A non-invertible form matrix falls back to the identity.
        var toSpace = form.Matrix.TryInvert(out var inverted) ? inverted : PdfMatrix.Identity;
        // The translation moves the box's lower corner (the minimum of each pair) to the page
        // origin. For example, a box from (50, 20) to (250, 120) lands on a 200 × 100 page,
        // shifted by (-50, -20).
        var canvas = new PdfCanvas(null).SaveState()
            .Transform(toSpace * PdfMatrix.Translation(-Math.Min(box.Left, box.Right), -Math.Min(box.Bottom, box.Top)))
            .DrawXObject(form).RestoreState();
        return canvas.InkCoverage(width, height, options, cancellationToken);
    }

    /// <summary>Analyzes <paramref name="document"/>: encodes it, opens the encoded copy and
    /// inspects it.</summary>
    /// <param name="document">The composed document. Must not be <see langword="null"/>.</param>
    /// <returns>The encoded copy, its layout and its report. Dispose it.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="document"/> is <see langword="null"/>.</exception>
    public static PdfComposedAnalysis Analyze(
        this ComposedDocument document,
        PdfInspectOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(document);

        // The analysis runs on the encoded and reopened bytes, not on the composed model, so the
        // report describes the written file.
        var bytes = document.ToArray(out var layout);
        var copy = PdfDocument.Open(bytes);
        // Ownership of the copy passes to the returned analysis. On any failure before that, the
        // copy is disposed here and the exception is rethrown with its stack intact.
        try
        {
            var report = new PdfReportBuilder(copy, options ?? PdfInspectOptions.Default, cancellationToken);
            var findings = report.Build();
            return new PdfComposedAnalysis(copy, bytes, layout, findings, report.InspectedText);
        }
        catch
        {
            copy.Dispose();
            throw;
        }
    }

    /// <summary>A checked document over <paramref name="document"/> whose pages are handed to
    /// <paramref name="handler"/> with their measurement as they are laid.</summary>
    public static PdfCheckedDocument OnPageLaid(
        this ComposedDocument document,
        Action<PdfPage, PdfPageLaidStatistics> handler,
        PdfInkOptions? ink = null)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(handler);
        // The lambda always returns the same document, and false marks this once-composed form.
        // The other overload passes true.
        return new PdfCheckedDocument(() => document, handler, ink ?? PdfInkOptions.Default, false);
    }

    /// <summary>A checked document that composes afresh through <paramref name="compose"/>;
    /// <see cref="OnPageLaid(ComposedDocument, Action{PdfPage, PdfPageLaidStatistics}, PdfInkOptions?)"/>
    /// remains the once-composed form.</summary>
    public static PdfCheckedDocument OnPageLaid(
        Func<ComposedDocument> compose,
        Action<PdfPage, PdfPageLaidStatistics> handler,
        PdfInkOptions? ink = null)
    {
        ArgumentNullException.ThrowIfNull(compose);
        ArgumentNullException.ThrowIfNull(handler);
        return new PdfCheckedDocument(compose, handler, ink ?? PdfInkOptions.Default, true);
    }


    /// <summary>Inspects an opened document synchronously.</summary>
    /// <param name="document">The document. Must not be <see langword="null"/>.</param>
    /// <returns>The inspection report.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="document"/> is <see langword="null"/>.</exception>
    public static PdfReport Inspect(
        this PdfDocument document,
        PdfInspectOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(document);
        return new PdfReportBuilder(document, options ?? PdfInspectOptions.Default, cancellationToken).Build();
    }

    /// <summary>Inspects the document at <paramref name="path"/>: opens it, inspects it, and
    /// closes it.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="path"/> is <see langword="null"/>.</exception>
    public static async Task<PdfReport> InspectAsync(
        string path,
        PdfInspectOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(path);
        // The document stays open until the synchronous inspection returns. It is then disposed.
        await using var document = await PdfDocument.OpenAsync(path, null, cancellationToken).ConfigureAwait(false);
        return Inspect(document, options, cancellationToken);
    }

    /// <summary>The ink each selected page of the document lays, all pages when the options
    /// name none. Commits the document.</summary>
    /// <param name="document">The document. Must not be <see langword="null"/>.</param>
    /// <returns>The measurement report.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="document"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentOutOfRangeException">A page index is out of range.</exception>
    public static PdfInkReport InkCoverage(
        this PdfDocument document,
        PdfInkOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(document);
        options ??= PdfInkOptions.Default;

        // The commit happens before the pages are counted or measured.
        document.Commit();
        // Only a null list means all pages. An empty list measures nothing, and a repeated index
        // is measured again.
        var pages = options.Pages ?? [.. Enumerable.Range(0, document.Pages.Count)];
        var results = new List<PdfPageInk>();

        // The document's decode budget bounds the work per document.
        using var decodeScope = DecodeBudget.Open(document.File.Limits.MaxDecodedBytesPerFile);
        // The cache is shared by every page, and its ColorSource is read after the loop to build
        // Method.
        var cache = new InkMeasureCache();
        foreach (var index in pages)
        {
            // Indexes are checked one by one as the loop reaches them, so an out-of-range index
            // throws after the earlier pages were already measured. The parameter named is options
            // because that is where the indexes come from.
            ArgumentOutOfRangeException.ThrowIfNegative(index, nameof(options));
            ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, document.Pages.Count, nameof(options));
            results.Add(SeparationRasterizer.Measure(document.Pages[index], index, options, null, cache, cancellationToken));
        }

        return new PdfInkReport
        {
            Resolution = options.Resolution,
            TotalAreaCoverageLimit = options.TotalAreaCoverageLimit,
            Method = SeparationRasterizer.Method(options.Resolution, options.Supersampling, cache.ColorSource),
            Notes = SeparationRasterizer.Notes,
            Pages = results,
        };
    }

    /// <summary>The ink a page lays — see the document overload.
    /// The page must belong to a document.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="page"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentException">The page is no longer part of its document.</exception>
    public static PdfPageInk InkCoverage(
        this PdfPage page,
        PdfInkOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(page);

        var index = page.Index;
        // A negative index marks a page removed from its document.
        if (index < 0)
        {
            throw new ArgumentException("The page is no longer part of its document.", nameof(page));
        }

        page.Document.Commit();
        // A single page gets the whole file's decode budget.
        using var decodeScope = DecodeBudget.Open(page.Document.File.Limits.MaxDecodedBytesPerFile);
        return SeparationRasterizer.Measure(page, index, options ?? PdfInkOptions.Default, cancellationToken);
    }

}
