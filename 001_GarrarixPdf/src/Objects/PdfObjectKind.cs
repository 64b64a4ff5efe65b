namespace Garrarix.Pdf.Objects;

/// <summary>The kind of a PDF object, as ISO 32000-1 clause 7.3 names them.</summary>
public enum PdfObjectKind
{
    Null,
    Boolean,
    Integer,
    Real,
    Name,
    String,
    Array,
    Dictionary,
    Stream,
    Reference,
}
