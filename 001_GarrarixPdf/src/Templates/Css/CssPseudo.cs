namespace Garrarix.Pdf.Templates.Css;

/// <summary>A structural pseudo-class.</summary>
internal enum CssPseudo
{
    /// <summary>No pseudo-class.</summary>
    None,
    /// <summary><c>:root</c>.</summary>
    Root,
    /// <summary><c>:first-child</c>.</summary>
    FirstChild,
    /// <summary><c>:last-child</c>.</summary>
    LastChild,
    /// <summary><c>:only-child</c>.</summary>
    OnlyChild,
    /// <summary><c>:empty</c>.</summary>
    Empty,
    /// <summary><c>:nth-child(An+B)</c>.</summary>
    NthChild,
    /// <summary><c>:nth-last-child(An+B)</c>.</summary>
    NthLastChild,
}
