using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Signatures;

/// <summary>
/// One field of the document's <c>AcroForm</c>, decoded from its COS dictionary (ISO 32000-2
/// § 12.7.4.2): the field name, its dictionary, its <c>FT</c> entry, and its widget annotations
/// (the dictionary itself when it carries a direct <c>Widget</c> subtype; otherwise the <c>Kids</c>
/// that do).
/// </summary>
internal sealed record CosField(
    string FullName,
    PdfDictionary Dictionary,
    PdfName? Type,
    IReadOnlyList<PdfDictionary> Widgets)
{
    /// <summary>Whether this field is a signature field (<c>FT</c> = <c>Sig</c>).</summary>
    public bool IsSignature => SignatureNames.Sig.Equals(Type);

    /// <summary>The signature dictionary in the <c>V</c> entry of a signature field, or <c>null</c> when there is none.</summary>
    public PdfDictionary? Signature => IsSignature ? WorkflowCos.Resolve(Dictionary.Get(SignatureNames.V)) as PdfDictionary : null;
}
