using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Parsing;

namespace Garrarix.Pdf.Conformance;

/// <summary>A page dictionary paired with its indirect object reference and number.</summary>
internal sealed record PageEntry(PdfDictionary Dictionary, PdfObjectId? Id, int Number);

/// <summary>
/// A file specification dictionary (ISO 32000-1 §7.11.3) paired with where it was
/// found — the indirect object it is (when referenced indirectly) or the inline
/// dictionary and its position.
/// </summary>
internal sealed record FileSpecEntry(
    PdfDictionary Spec, PdfObjectId? Id, PdfObjectId? Owner,
    PdfObject Container, PdfName Key, int Index);
