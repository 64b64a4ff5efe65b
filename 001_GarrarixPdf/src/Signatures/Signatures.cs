/*
 * Declares two positional records, one carrying the inputs for checking a signature and one
 * carrying a signature result with optional certificate details.
 */
namespace Garrarix.Pdf.Signatures
{
    using System.Collections.Concurrent;
    using System.Formats.Asn1;
    using System.Numerics;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Security.Principal;

    /// <summary>
    /// Generated record equality compares the byte arrays by reference, so two instances with equal
    /// bytes in separate arrays are not equal.
    /// </summary>
    internal sealed record ExternalVerification(
        string Id,
        string Algorithm,
        string Hash,
        int SaltLength,
        string Curve,
        byte[] PublicKeyInfo,
        byte[] Data,
        byte[] Signature);

    /// <summary>
    /// Certificate defaults to null, so a result can be built from the signature info alone.
    /// </summary>
    internal sealed record ExternalSignatureResult(PdfSignatureInfo Info, CertificateFacts? Certificate = null);
}
