using System.Security.Cryptography.X509Certificates;

namespace Garrarix.Pdf.Signatures;

/// <summary>
/// Supplies the revocation evidence (OCSP responses and CRLs) for a certificate: the caller's hook for
/// where it comes from.
/// </summary>
public interface IRevocationSource
{
    /// <summary>
    /// The evidence for <paramref name="certificate"/>, issued by <paramref name="issuer"/>; empty lists
    /// when there is none.
    /// </summary>
    ValueTask<PdfRevocationData> GetAsync(X509Certificate2 certificate, X509Certificate2 issuer, CancellationToken cancellationToken);
}
