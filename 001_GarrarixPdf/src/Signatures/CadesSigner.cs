/*
 * Builds a CAdES signature as CMS SignedData over the content, adding steps according to how the
 * requested level compares with BT, BLT and BLTA. It hashes the content into the signed attributes
 * and has the signer sign the hash of those attributes. From BT it adds a timestamp token over the
 * signature, and from BLT it adds certificates and revocation data gathered by
 * ValidationDataAsync. From BLTA it re-reads the finished message to append an archive timestamp.
 * AddIfMissing keeps byte-array lists free of byte-identical duplicates.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Garrarix.Pdf.Licensing;

namespace Garrarix.Pdf.Signatures;

/// <summary>
/// Signs arbitrary content as CAdES (ETSI EN 319 122) at the B, T, LT and LTA levels.
/// </summary>
[UnsupportedOSPlatform("browser")]
public static class CadesSigner
{
    /// <summary>
    /// Produces the signature over <paramref name="content"/>
    /// (EN&#160;319&#160;122).
    /// </summary>
    [LicensedFeatureAttribute(LicensedFeature.EInvoicing)]
    public static async Task<byte[]> SignAsync(
        ReadOnlyMemory<byte> content,
        CadesSignatureRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        License.Require(LicensedFeature.EInvoicing);
        request.Validate();
        XadesSigner.RequireWorkflows(request.Level, request.Signer);

        ISigner signer = request.Signer;
        // A null SigningTime falls back to the current time. Converting to UTC first lets the
        // truncation below build the value with a zero offset, so 10:15:42.9 becomes 10:15:42.
        DateTimeOffset time = (request.SigningTime ?? DateTimeOffset.UtcNow).ToUniversalTime();
        // Whole seconds: the precision of `signing-time`.
        time = new DateTimeOffset(time.Ticks - (time.Ticks % TimeSpan.TicksPerSecond), TimeSpan.Zero);

        // The content digest goes into the signed attributes, so signing those attributes also
        // binds the content.
        byte[] contentDigest = CmsAlgorithms.Hash(signer.HashAlgorithm, content.Span);
        byte[] attributes = CmsWriter.SignedAttributes(
            contentDigest, signer.Certificate, signer.HashAlgorithm, "1.2.840.113549.1.7.1", time);

        // The signer receives only the hash of the encoded signed attributes, never the content
        // itself.
        byte[] signature = await signer
            .SignHashAsync(CmsAlgorithms.Hash(signer.HashAlgorithm, attributes), cancellationToken)
            .ConfigureAwait(false);

        // Below BT the token stays empty and SignedData receives an empty token.
        // ValidationDataAsync decodes whatever token is here.
        byte[] token = [];
        if (request.Level >= AdesLevel.BT)
        {
            ITimestampClient client = request.Timestamp!;
            token = await client
                .GetTokenAsync(
                    CmsAlgorithms.Hash(client.HashAlgorithm, signature),
                    cancellationToken)
                .ConfigureAwait(false);
        }

        // This is the certificate set for levels below BLT. ValidationDataAsync replaces it with a
        // deduplicated set that also covers the timestamp signer and OCSP responders.
        List<X509Certificate2> certificates = [signer.Certificate, .. signer.Chain];
        List<byte[]> material = [];
        if (request.Level >= AdesLevel.BLT)
        {
            (certificates, material) = await ValidationDataAsync(
                    signer, token, request.Revocation,
                    request.RequireCompleteRevocation, cancellationToken)
                .ConfigureAwait(false);
        }

        // When Detached is set, null is passed, so the content is not placed inside the message.
        byte[] signed = CmsWriter.SignedData(
            signer.Certificate,
            certificates,
            signer.HashAlgorithm,
            signer.KeyType,
            attributes,
            signature,
            token,
            request.Detached ? null : content.ToArray(),
            material);
        if (request.Level < AdesLevel.BLTA)
        {
            return signed;
        }

        // LTA: an archive timestamp over the signature, carrying its hash index, added as an
        // unsigned attribute after the existing ones.
        ITimestampClient timestamp = request.Timestamp!;
        // The message is parsed back into its encoded parts so the hash index and imprint can be
        // computed over the exact bytes that were written. The signer is taken from index 0.
        SignedDataParts message = CadesArchive.Read(signed);
        SignerInfoParts signerParts = CadesArchive.ReadSigner(message.Signers[0]);
        byte[] index = CadesArchive.Index(message, signerParts, timestamp.HashAlgorithm);
        byte[] imprintInput = CadesArchive.ImprintInput(
            message, signerParts, content.Span, timestamp.HashAlgorithm, index);
        byte[] archived = await timestamp
            .GetTokenAsync(
                CmsAlgorithms.Hash(timestamp.HashAlgorithm, imprintInput), cancellationToken)
            .ConfigureAwait(false);
        // The hash index is attached to the archive token itself as an unsigned attribute.
        archived = CadesArchive.AddUnsignedAttribute(
            archived, CadesArchive.Attribute("0.4.0.19122.1.5", index));

        return CadesArchive.WithUnsignedAttributes(signed, 0,
        [
            ..signerParts.UnsignedAttributes.Select(a => a.Encoding.ToArray()),
            CadesArchive.Attribute("0.4.0.1733.2.4", archived),
        ]);
    }

    /// <summary>Collects the certificates and revocation data that LT and LTA carry (ETSI EN 319 122).</summary>
    private static async Task<(List<X509Certificate2> Certificates, List<byte[]> Revocation)>
        ValidationDataAsync(
            ISigner signer,
            byte[] token,
            IRevocationSource source,
            bool requireComplete,
            CancellationToken cancellationToken)
    {
        List<X509Certificate2> missing = [];
        // The pool holds the signer's chain and the timestamp token's certificates, and ChainOf
        // builds chains from it.
        CertificatePool stage = new();
        stage.Add(signer.Certificate);
        stage.AddRange(signer.Chain);

        List<X509Certificate2> subjects = [signer.Certificate];
        // The signer of the timestamp token needs validation data too.
        TimestampToken tsa = TimestampToken.Decode(token);
        List<X509Certificate2> timestampCertificates = CertificateChecks.Load(
            tsa.SignedData.CertificateData);
        stage.AddRange(timestampCertificates);
        // If the timestamp signer's certificate is not among the token's certificates, only the
        // signer's chain receives validation data.
        X509Certificate2? tsaSigner = tsa.SignedData.Signer.FindCertificate(timestampCertificates);
        if (tsaSigner is not null)
        {
            subjects.Add(tsaSigner);
        }

        List<X509Certificate2> certificates = [signer.Certificate];
        List<byte[]> revocation = [];
        // Keying on thumbprint means a certificate shared by both chains is queried only once.
        HashSet<string> done = new(StringComparer.Ordinal);
        foreach (X509Certificate2 subject in subjects)
        {
            List<X509Certificate2> chain = stage.ChainOf(subject);
            for (int i = 0; i < chain.Count; i++)
            {
                X509Certificate2 certificate = chain[i];
                if (!certificates.Any(c => c.RawData.AsSpan().SequenceEqual(certificate.RawData)))
                {
                    certificates.Add(certificate);
                }
                // Revocation data needs the issuer chain[i + 1], so the last entry and self-signed
                // certificates are skipped. For example, with [leaf, intermediate, root], the leaf
                // is queried with the intermediate and the intermediate with the root, while the
                // root is skipped.
                if (i + 1 >= chain.Count || CertificatePool.IsSelfSigned(certificate))
                {
                    continue;
                }
                if (!done.Add(certificate.Thumbprint))
                {
                    continue;
                }
                PdfRevocationData data = await source
                    .GetAsync(certificate, chain[i + 1], cancellationToken)
                    .ConfigureAwait(false);
                // Only a response that decodes sets found, so undecodable entries count as no
                // data.
                bool found = false;
                foreach (byte[] raw in data.OcspResponses)
                {
                    OcspInfo? response = OcspInfo.TryDecode(raw);
                    if (response is null)
                    {
                        continue;
                    }
                    found = true;
                    // OCSP responses are stored wrapped by OcspChoice, while CRLs are stored as
                    // they arrived.
                    AddIfMissing(revocation, CadesArchive.OcspChoice(raw));
                    foreach (X509Certificate2 responder in CertificateChecks.Load(response.Certificates))
                    {
                        if (!certificates.Any(c =>
                                c.RawData.AsSpan().SequenceEqual(responder.RawData)))
                        {
                            certificates.Add(responder);
                        }
                    }
                }
                foreach (byte[] raw in data.Crls)
                {
                    if (CrlInfo.TryDecode(raw) is null)
                    {
                        continue;
                    }
                    found = true;
                    AddIfMissing(revocation, raw);
                }
                if (!found)
                {
                    missing.Add(certificate);
                }
            }
        }
        // Without requireComplete, certificates lacking revocation data are left out without
        // error.
        if (requireComplete && missing.Count > 0)
        {
            throw XadesSigner.IncompleteRevocation(missing);
        }
        return (certificates, revocation);
    }

    /// <summary>
    /// The comparison is linear and byte-wise, and it keeps the insertion order.
    /// </summary>
    internal static void AddIfMissing(List<byte[]> target, byte[] value)
    {
        if (!target.Any(t => t.AsSpan().SequenceEqual(value)))
        {
            target.Add(value);
        }
    }
}
