namespace Garrarix.Pdf.Forms;

using System.Collections.Generic;
using Garrarix.Pdf.Objects;

/// <summary>A signature field: an id for a signature, which on signing holds one.</summary>
public sealed class PdfSignatureField : PdfFormField
{
    /// <summary>
    /// Once signed, the value is a signature dictionary rather than text, so the field reports no
    /// values and Reset leaves it alone.
    /// </summary>
    internal PdfSignatureField(PdfForm form, PdfDictionary dictionary, PdfReference? reference, string fullName)
        : base(form, dictionary, reference, fullName) { }

    /// <inheritdoc />
    public override PdfFieldKind Kind => PdfFieldKind.Signature;

    /// <summary>Whether the field carries a signature.</summary>
    public bool IsSigned => RawValue is PdfDictionary;

    /// <inheritdoc />
    public override IReadOnlyList<string> GetValues() => [];

    /// <inheritdoc />
    public override void SetValues(IReadOnlyList<string> values) => RequireValueField();

    /// <inheritdoc />
    public override void Reset() { }
}
