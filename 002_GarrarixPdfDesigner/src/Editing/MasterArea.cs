namespace Garrarix.Pdf.Designer.Editing;

/// <summary>One area of a master page.</summary>
public enum MasterArea
{
    /// <summary>The header, above the body.</summary>
    Header,

    /// <summary>The footer, below the body.</summary>
    Footer,

    /// <summary>The background, behind the whole page.</summary>
    Background,
}
