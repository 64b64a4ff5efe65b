namespace Garrarix.Pdf.Extract;

/// <summary>
/// The order text is extracted in.
/// </summary>
public enum TextMode
{
    /// <summary>In reading order: columns and blocks as a person reads them.</summary>
    ReadingOrder = 0,

    /// <summary>In the order the content stream draws it.</summary>
    ContentOrder = 1,

    /// <summary>Laid out by position, line by line, keeping the gaps between words as spaces.</summary>
    Positional = 2,

    /// <summary>In the order of the structure tree of a tagged file, falling back to reading order.</summary>
    StructureOrder = 3
}
