using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.FileStructure;

/// <summary>
/// The cross-reference table, trailer and cross-reference sections read from a file.
/// </summary>
internal sealed record XrefData(PdfCrossReferenceTable Table, PdfDictionary Trailer,
    IReadOnlyList<PdfXrefSection> Sections);
