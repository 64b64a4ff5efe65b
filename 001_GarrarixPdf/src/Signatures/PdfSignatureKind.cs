namespace Garrarix.Pdf.Signatures;

/// <summary>
/// What a signature in a PDF is for.
/// </summary>
public enum PdfSignatureKind
{
    /// <summary>An approval signature.</summary>
    Approval = 0,

    /// <summary>A certification signature, with a DocMDP transform.</summary>
    Certification = 1,

    /// <summary>A document time-stamp.</summary>
    DocumentTimestamp = 2
}
