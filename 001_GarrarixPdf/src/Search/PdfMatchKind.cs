namespace Garrarix.Pdf.Search;

/// <summary>
/// How a search hit was matched.
/// </summary>
public enum PdfMatchKind
{
    /// <summary>The words as written, after the folding the options ask for.</summary>
    Exact = 0,

    /// <summary>A pattern with wildcards.</summary>
    Wildcard = 1,

    /// <summary>A regular expression.</summary>
    Regex = 2,

    /// <summary>Within an edit distance.</summary>
    Fuzzy = 3,

    /// <summary>By word stem.</summary>
    Stemmed = 4,

    /// <summary>By sound.</summary>
    Phonetic = 5,

    /// <summary>Terms near each other.</summary>
    Near = 6
}
