namespace Garrarix.Pdf.Designer.Editing;

/// <summary>What a contents list lists.</summary>
public enum ContentsKind
{
    /// <summary>The headings: a table of contents.</summary>
    TableOfContents,

    /// <summary>The figures.</summary>
    Figures,

    /// <summary>The tables.</summary>
    Tables,

    /// <summary>The equations.</summary>
    Equations,

    /// <summary>The listings.</summary>
    Listings,
}
