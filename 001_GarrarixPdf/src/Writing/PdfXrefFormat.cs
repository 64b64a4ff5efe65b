namespace Garrarix.Pdf.Writing;

/// <summary>How a save writes cross-reference data.</summary>
public enum PdfXrefFormat
{
    /// <summary>A stream when the file uses object streams or already had one, else a table.</summary>
    Auto,
    /// <summary>A classic <c>xref</c> table and trailer.</summary>
    Table,
    /// <summary>A cross-reference stream (PDF 1.5).</summary>
    Stream,
    /// <summary>The form the file already has.</summary>
    Unchanged,
}
