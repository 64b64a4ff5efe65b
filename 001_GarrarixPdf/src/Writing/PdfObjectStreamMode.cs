namespace Garrarix.Pdf.Writing;

/// <summary>What a save does with object streams.</summary>
public enum PdfObjectStreamMode
{
    /// <summary>Objects stay where they are: loose ones loose, compressed ones compressed.</summary>
    Preserve,
    /// <summary>Objects that may be compressed are packed into new object streams.</summary>
    Generate,
    /// <summary>Every object is written loose.</summary>
    Disable,
}
