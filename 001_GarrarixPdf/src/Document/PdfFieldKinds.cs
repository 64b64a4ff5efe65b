using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Document;

/// <summary>
/// What kind of form field a field or widget dictionary is, read through its parents as the field type is
/// inherited.
/// </summary>
internal static class PdfFieldKinds
{
    private static readonly PdfName FT = PdfName.Of("FT");
    private static readonly PdfName Sig = PdfName.Of("Sig");
    private static readonly PdfName V = PdfName.Of("V");

    /// <summary>Whether <paramref name="field"/> is a signature field (<c>/FT /Sig</c>, its own or
    /// inherited).</summary>
    public static bool IsSignature(PdfDictionary field) =>
        Sig.Equals(Cos.Inherited(field, FT)?.Resolve() as PdfName);

    /// <summary>
    /// Whether <paramref name="field"/> is a signed signature field whose signature a copy loses: one with a
    /// value, copied into another file (<paramref name="elsewhere"/>), where the signed bytes are not.
    /// </summary>
    public static bool HasSignatureValue(PdfDictionary field, bool elsewhere) =>
        elsewhere && IsSignature(field) && Cos.Inherited(field, V)?.Resolve() is PdfDictionary;
}
