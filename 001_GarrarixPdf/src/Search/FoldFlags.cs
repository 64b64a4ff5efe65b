namespace Garrarix.Pdf.Search;

/// <summary>
/// What text is folded by before search terms are compared.
/// </summary>
[Flags]
internal enum FoldFlags
{
    /// <summary>Compare as written.</summary>
    None = 0,

    /// <summary>Fold case.</summary>
    Case = 1,

    /// <summary>Remove diacritics.</summary>
    Diacritics = 2,

    /// <summary>Expand German umlauts: ä as ae.</summary>
    Umlauts = 4,

    /// <summary>Read numbers the same whatever their digit grouping.</summary>
    Numbers = 8
}
