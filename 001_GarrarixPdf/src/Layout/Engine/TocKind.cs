namespace Garrarix.Pdf.Layout.Engine;

/// <summary>The kind of a generated list.</summary>
public enum TocKind
{
    /// <summary>Contents.</summary>
    Contents,
    /// <summary>Headings.</summary>
    Headings,
    /// <summary>Captions.</summary>
    Captions,
    /// <summary>Index.</summary>
    Index,
}
