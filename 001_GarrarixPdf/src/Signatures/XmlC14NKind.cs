namespace Garrarix.Pdf.Signatures;

/// <summary>
/// An XML canonicalization algorithm.
/// </summary>
internal enum XmlC14NKind
{
    /// <summary>Canonical XML 1.0.</summary>
    Inclusive10 = 0,

    /// <summary>Canonical XML 1.1.</summary>
    Inclusive11 = 1,

    /// <summary>Exclusive XML Canonicalization 1.0.</summary>
    Exclusive10 = 2
}
