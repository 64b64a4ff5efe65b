namespace Garrarix.Pdf.Templates.Css;

/// <summary>How a compound selector is linked to the compound on its right.</summary>
internal enum CssCombinator
{
    /// <summary>No combinator: the rightmost compound, the subject of the selector.</summary>
    None,
    /// <summary>Whitespace: any ancestor.</summary>
    Descendant,
    /// <summary><c>&gt;</c>: the parent.</summary>
    Child,
    /// <summary><c>~</c>: a preceding sibling.</summary>
    Sibling,
}
