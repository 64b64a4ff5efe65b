namespace Garrarix.Pdf.Search;

/// <summary>
/// How the search terms are matched.
/// </summary>
public enum PdfSearchMode
{
    /// <summary>The words as written, after the folding the options ask for.</summary>
    Exact = 0,

    /// <summary>Words with * for any run of letters and ? for one letter.</summary>
    Wildcard = 1,

    /// <summary>A .NET regular expression.</summary>
    Regex = 2,

    /// <summary>Words within an edit distance.</summary>
    Fuzzy = 3,

    /// <summary>Words of the same stem.</summary>
    Stemmed = 4,

    /// <summary>Words that sound alike.</summary>
    Phonetic = 5
}
