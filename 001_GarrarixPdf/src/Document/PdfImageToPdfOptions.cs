using Garrarix.Pdf.Imaging;

namespace Garrarix.Pdf.Document;

/// <summary>
/// What one image page is fitted to.
/// </summary>
/// <remarks>
/// <para>The page takes the <b>image at its own resolution</b> by default, so a
/// scan lands at the size its metadata says it was scanned at, which is the only
/// size that keeps a 300 dpi page at 300 dpi. Given a <see cref="PdfPageSize"/>
/// the image is fitted <b>inside</b> it with <b>its aspect ratio</b> and the page
/// otherwise left blank, because the alternative, stretching, distorts the very
/// evidence the copy exists to preserve, and cropping hides part of it.</para>
/// </remarks>
public sealed record PdfImageToPdfOptions
{
    /// <summary>
    /// The page, or <see langword="null"/> for the image's own resolution.
    /// </summary>
    public PdfPageSize? PageSize { get; init; }

    /// <summary>The blank margin when <see cref="PageSize"/> is given.</summary>
    public double Margin { get; init; }

    /// <summary>Whether a landscape image on a portrait page is <b>rotated</b> to fit rather than shrunk.</summary>
    public bool AutoRotate { get; init; } = true;

    /// <summary>
    /// Whether <b>every frame</b> of a multi-frame image, a multi-page TIFF
    /// above all, becomes a page of its own, in order.
    /// </summary>
    /// <remarks>
    /// True by default, all pages, which is what a multi-page TIFF is
    /// <b>conventionally</b> and almost everywhere. The first frame only
    /// otherwise.
    /// </remarks>
    public bool AllFrames { get; init; } = true;

    /// <summary>The image limits.</summary>
    public PdfImageOptions Image { get; init; } = PdfImageOptions.Default;

    /// <summary>
    /// An OCR engine, which puts the recognised text <b>behind</b> each page as
    /// an invisible layer so that the copy is text-searchable while looking
    /// exactly like the sheet. <see langword="null"/> for a picture-only copy.
    /// </summary>
    public IPdfOcrEngine? Ocr { get; init; }

    /// <summary>How the recognised text is used.</summary>
    public PdfOcrOptions OcrOptions { get; init; } = PdfOcrOptions.Default;

    /// <summary>
    /// Whether the copy is tagged as an <b>accessible</b> document, or a long
    /// scan opens as one unnavigable run and a page is just the word "Image".
    /// </summary>
    public bool Tagged { get; init; }

    /// <summary>
    /// The alternative text for a page.
    /// </summary>
    /// <remarks>
    /// For a page with <b>no recognised text</b>, where this says what is there.
    /// </remarks>
    public string? AlternateText { get; init; }

    /// <summary>
    /// A function giving a page's own alternative text, which is what an exhibit
    /// whose pages are each described needs and this whole-document text does not
    /// give.
    /// </summary>
    public Func<int, string?>? FallbackAlternateText { get; init; }

    /// <summary>How much recognised text is also put on the page as its alternative text, or zero for none.</summary>
    public int RecognisedAlternateTextLimit { get; init; } = 1000;

    /// <summary>The natural language.</summary>
    public string? Language { get; init; }
}
