using Garrarix.Pdf.Document;
using Garrarix.Pdf.Layout;

namespace Garrarix.Pdf.Tools;

/// <summary>
/// A composed page's ink and the warnings produced while it was composed, handed to a
/// <see cref="PdfCheckedDocument"/> per-page callback.
/// </summary>
public sealed class PdfPageLaidStatistics
{
    internal PdfPageLaidStatistics(
        int pageNumber,
        int pass,
        PdfPageInk ink,
        IReadOnlyList<PdfImageReport> images,
        IReadOnlyList<PdfPreflightFinding> findings,
        bool canRelayout)
    {
        PageNumber = pageNumber;
        Pass = pass;
        Ink = ink;
        Images = images;
        Findings = findings;
        CanRelayout = canRelayout;
    }

    public int PageNumber { get; }

    /// <summary>Which composition produced this measurement, starting at 1.</summary>
    public int Pass { get; }

    public PdfPageInk Ink { get; }

    public IReadOnlyList<PdfImageReport> Images { get; }

    public IReadOnlyList<PdfPreflightFinding> Findings { get; }

    /// <summary>Whether <see cref="RequestRelayout"/> may be used on this pass.</summary>
    public bool CanRelayout { get; }

    /// <summary>Whether a handler asked for another pass.</summary>
    public bool RelayoutRequested { get; private set; }

    /// <summary>
    /// Asks for the document to be laid out once more, because the measured result is still wrong.
    /// </summary>
    public void RequestRelayout() => RelayoutRequested = true;
}

/// <summary>
/// A composed document that has been measured page by page. Inspection runs inside the
/// <see cref="Save(string)"/>/<see cref="ToArray"/>/<see cref="Save(Stream)"/> call, after the
/// bytes exist, so each page is reported once per pass and in the bytes that are actually written.
/// A page whose handler calls <see cref="PdfPageLaidStatistics.RequestRelayout"/> triggers a bounded retry.
/// </summary>
public sealed class PdfCheckedDocument
{
    /// <summary>
    /// After the third pass, relayout requests are ignored and that pass's bytes are returned.
    /// </summary>
    public const int MaxPasses = 3;

    /// <summary>The repeatable composition; every pass lays out again from scratch.</summary>
    private readonly Func<ComposedDocument> _compose;

    private readonly Action<PdfPage, PdfPageLaidStatistics> _handler;
    private readonly PdfInkOptions _ink;
    private readonly bool _canRelayout;

    internal PdfCheckedDocument(
        Func<ComposedDocument> compose,
        Action<PdfPage, PdfPageLaidStatistics> handler,
        PdfInkOptions ink,
        bool canRelayout)
    {
        _compose = compose;
        _handler = handler;
        // The report covers the whole document; the per-page split is done by this wrapper.
        _ink = ink with { Pages = null };
        _canRelayout = canRelayout;
    }

    /// <summary>How many compositions produced the written bytes; 1 without a relayout request.</summary>
    public int Passes { get; private set; }

    /// <summary>
    /// Each pass composes from scratch, reopens the written bytes, inspects them and calls the
    /// handler for every page in order.
    /// </summary>
    public byte[] ToArray(CancellationToken cancellationToken = default)
    {
        byte[] bytes = [];
        for (var pass = 1; pass <= MaxPasses; pass++)
        {
            // A null composition throws instead of being written.
            bytes = (_compose() ?? throw new InvalidOperationException("The document factory returned null.")).ToArray();
            Passes = pass;

            // The page handed to the handler belongs to a document disposed when this pass ends.
            using var document = PdfDocument.Open(bytes);
            var report = PdfAnalyzer.Inspect(document, new PdfInspectOptions { Ink = _ink }, cancellationToken);
            var relayout = false;
            for (var index = 0; index < document.Pages.Count; index++)
            {
                var number = index + 1;
                // First throws when the report lacks ink for a page number.
                var status = new PdfPageLaidStatistics(
                    number,
                    pass,
                    report.Ink.Pages.First(p => p.PageNumber == number),
                    [.. report.Images.Where(image => image.PageNumber == number)],
                    [.. report.Findings.Where(finding => finding.PageNumber == number)],
                    _canRelayout);
                _handler(document.Pages[index], status);
                // Every page still reaches the handler after one asks for relayout; one request
                // suffices.
                relayout |= status.RelayoutRequested;
            }
            // Without relayout permission exactly one pass runs, whatever handlers request.
            if (!relayout || !_canRelayout)
            {
                break;
            }
        }
        return bytes;
    }

    /// <summary>
    /// All passes finish before anything is written, and each Save composes again; no cancellation
    /// token is passed.
    /// </summary>
    public void Save(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        stream.Write(ToArray());
    }

    public void Save(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        // As with the stream overload, the file is written only once the final pass's bytes exist.
        File.WriteAllBytes(path, ToArray());
    }
}
