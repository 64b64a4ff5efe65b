namespace Garrarix.Pdf.Imaging;

/// <summary>
///     Controls how recognised text is offered.
/// </summary>
public sealed record PdfOcrOptions
{
    /// <summary>
    /// Starts as an empty list, so options built without languages hold no null. ForLanguages also
    /// turns a null array into an empty list.
    /// </summary>
    private readonly IReadOnlyList<string> languages = [];

    /// <summary>
    ///     Gets the options with every default value.
    /// </summary>
    public static PdfOcrOptions Default { get; } = new();

    /// <summary>
    ///     Gets the languages to recognise, as the engine names them.
    /// </summary>
    public IReadOnlyList<string> Languages
    {
        get => this.languages;
        init => this.languages = value;
    }

    /// <summary>
    ///     Gets the lowest confidence, in percent, for a recognised word to enter the
    ///     document as text.
    /// </summary>
    public double MinimumConfidence { get; init; } = 60;

    /// <summary>
    ///     Returns the options configuring the named languages.
    /// </summary>
    public static PdfOcrOptions ForLanguages(params string[] languages) =>
        new() { Languages = languages ?? [] };
}
