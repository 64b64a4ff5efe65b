namespace Garrarix.Pdf.Layout;

/// <summary>How footnotes are numbered.</summary>
public enum FootnoteNumbering
{
    /// <summary>Document.</summary>
    Document,
    /// <summary>Page.</summary>
    Page,
    /// <summary>Chapter.</summary>
    Chapter,
    /// <summary>Arabic.</summary>
    Arabic,
}
