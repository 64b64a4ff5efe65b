namespace Garrarix.Pdf.Layout;

/// <summary>The part of the document a table of contents covers.</summary>
public enum TocScope
{
    /// <summary>Document.</summary>
    Document,
    /// <summary>Chapter.</summary>
    Chapter,
}
