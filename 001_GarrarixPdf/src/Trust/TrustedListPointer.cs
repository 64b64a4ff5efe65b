using System.Formats.Asn1;
using System.Security.Cryptography.X509Certificates;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Trust;

/// <summary>
/// One member state's list, found through the European Union's own list of lists.
/// </summary>
public sealed record TrustedListPointer(
    string Territory,
    Uri Location,
    IReadOnlyList<X509Certificate2> SigningCertificates,
    string MimeType)
{
    /// <summary>The TSL <c>TSLType</c> of the list this pointer points at, to check against the LOTL's own.</summary>
    public string? TslType { get; init; }
}
