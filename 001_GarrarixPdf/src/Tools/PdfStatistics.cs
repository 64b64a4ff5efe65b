namespace Garrarix.Pdf.Tools;

/// <summary>Represents textual statistics and readability scores for a PDF document.</summary>
public sealed record PdfTextStatistics
{
    /// <summary>Gets the number of extracted Unicode characters.</summary>
    public int Characters { get; init; }

    /// <summary>Gets the number of extracted characters excluding whitespace.</summary>
    public int CharactersWithoutSpaces { get; init; }

    /// <summary>Gets the number of Unicode letters.</summary>
    public int Letters { get; init; }

    /// <summary>Gets the number of Unicode digits.</summary>
    public int Digits { get; init; }

    /// <summary>Gets the number of Unicode punctuation and symbol characters.</summary>
    public int Punctuation { get; init; }

    /// <summary>Gets the number of words.</summary>
    public int Words { get; init; }

    /// <summary>Gets the number of distinct case-insensitive words.</summary>
    public int UniqueWords { get; init; }

    /// <summary>Gets the number of detected sentences.</summary>
    public int Sentences { get; init; }

    /// <summary>Gets the number of readability paragraphs after line merging.</summary>
    public int Paragraphs { get; init; }

    /// <summary>Gets the number of physical extracted lines.</summary>
    public int Lines { get; init; }

    /// <summary>Gets the number of line breaks caused by page-end soft hyphens.</summary>
    public int HyphenatedLineBreaks { get; init; }

    /// <summary>Gets the estimated total syllable count.</summary>
    public int Syllables { get; init; }

    /// <summary>Gets the average word length in Unicode letters.</summary>
    public double AverageWordLength { get; init; }

    /// <summary>Gets the average sentence length in words.</summary>
    public double AverageSentenceLength { get; init; }

    /// <summary>Gets the estimated silent reading time in minutes.</summary>
    public double ReadingTimeMinutes { get; init; }

    /// <summary>Gets the detected language code, or an empty string.</summary>
    public string Language { get; init; } = string.Empty;

    /// <summary>Gets language-specific readability scores.</summary>
    public IReadOnlyList<PdfReadabilityScore> Readability { get; init; } = [];

    /// <summary>Gets frequent normalized terms, excluding language-specific stop words.</summary>
    public IReadOnlyList<PdfTermCount> TopTerms { get; init; } = [];

    /// <summary>Gets absolute pages whose text layer appears missing while vector artwork is present.</summary>
    public IReadOnlyList<int> PagesWithoutText { get; init; } = [];

    /// <summary>Gets the number of outline/title text blocks used as section boundaries.</summary>
    public int Headings { get; init; }

    /// <summary>Gets the number of footnote-like lines excluded from reading metrics.</summary>
    public int Footnotes { get; init; }

    /// <summary>Gets the number of excluded lines.</summary>
    public int ExcludedLines { get; init; }

    /// <summary>Gets the number of excluded words.</summary>
    public int ExcludedWords { get; init; }

    /// <summary>Gets a per-language comparison for documents with consecutive language sections.</summary>
    public IReadOnlyList<PdfLanguageStatistics> Languages { get; init; } = [];

    /// <summary>Gets reading metrics grouped by outline or title blocks.</summary>
    public IReadOnlyList<PdfSectionStatistics> Sections { get; init; } = [];
}

/// <summary>Represents text metrics for one language.</summary>
/// <param name="Language">The consecutive language code.</param>
/// <param name="Characters">The language text length in Unicode characters.</param>
/// <param name="Words">The number of tokenized words in the language.</param>
/// <param name="Sentences">The number of detected sentences in the language.</param>
public sealed record PdfLanguageStatistics(string Language, int Characters, int Words, int Sentences);

/// <summary>Represents reading metrics for an outline or document-defined heading section.</summary>
/// <param name="Title">The normalized heading text.</param>
/// <param name="FirstPage">The first one-based page in this section.</param>
/// <param name="LastPage">The last one-based page in this section.</param>
/// <param name="Characters">The number of section characters.</param>
/// <param name="Words">The number of section words.</param>
/// <param name="Sentences">The detected number of section sentences.</param>
/// <param name="ReadingTimeMinutes">The estimated section reading time in minutes.</param>
public sealed record PdfSectionStatistics(string Title, int FirstPage, int LastPage, int Characters, int Words, int Sentences, double ReadingTimeMinutes)
{
    /// <summary>Gets the outline nesting level.</summary>
    public int Level { get; init; } = 1;
}
