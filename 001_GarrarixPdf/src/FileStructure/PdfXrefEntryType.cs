namespace Garrarix.Pdf.FileStructure;

/// <summary>The kinds of cross-reference entry (clause 7.5.8.3).</summary>
public enum PdfXrefEntryType
{
    /// <summary>The object does not exist.</summary>
    Free,
    /// <summary>The object is at a byte offset of the file.</summary>
    InUse,
    /// <summary>The object is stored in an object stream.</summary>
    Compressed,
}
