namespace Garrarix.Pdf.Imaging;

/// <summary>
///     Holds the result of recognising text in an image.
/// </summary>
/// <param name="Words">
///     The words, in reading order.
/// </param>
public sealed record PdfOcrResult(IReadOnlyList<PdfOcrWord> Words)
{
    /// <summary>
    /// Initialised from the positional parameter, so the explicit Words property keeps the value
    /// passed to the constructor.
    /// </summary>
    private readonly IReadOnlyList<PdfOcrWord> words = Words;

    /// <summary>
    ///     Gets a result holding no words.
    /// </summary>
    public static PdfOcrResult Empty { get; } = new([]);

    /// <summary>
    ///     Gets the words, in reading order, positioned in top-left image coordinates.
    /// </summary>
    public IReadOnlyList<PdfOcrWord> Words
    {
        get => this.words;
        init => this.words = value;
    }
}
