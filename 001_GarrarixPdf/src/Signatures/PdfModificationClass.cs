namespace Garrarix.Pdf.Signatures;

/// <summary>
/// What the revisions after a signature changed, from the least to the most. A later member includes what an earlier one allows.
/// </summary>
public enum PdfModificationClass
{
    /// <summary>Nothing was changed.</summary>
    None = 0,

    /// <summary>Only validation data (the DSS and document timestamps) was added.</summary>
    ValidationData = 1,

    /// <summary>Form fields were filled in or signed.</summary>
    FormFillingAndSigning = 2,

    /// <summary>Annotations were added, changed or removed.</summary>
    Annotations = 3,

    /// <summary>Anything else: pages, content, or objects a signature does not allow to change.</summary>
    Other = 4
}
