using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.Linq;
using System.Numerics;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Garrarix.Pdf.Signatures;

/// <summary>
/// The Time-Stamp Protocol of RFC 3161: <c>TimeStampReq</c>,
/// <c>TimeStampResp</c> and, via <see cref="CheckAuthority"/>, checks of
/// the TSA certificate.
/// </summary>
internal static class Rfc3161
{
    /// <summary>
    /// A nonce with its sign bit cleared: the
    /// arbitrary-precision integer form of a 64-bit request nonce.
    /// </summary>
    public static byte[] CreateNonce()
    {
        byte[] nonce = RandomNumberGenerator.GetBytes(8);
        // Keeping the lead byte in 0x40..0x7F makes the nonce positive and exactly eight content
        // octets: a random 0xFF becomes 0x7F and 0x00 becomes 0x40.
        nonce[0] = NonceLead(nonce[0]);
        return nonce;
    }

    // A 64-bit nonce cleared of its sign bit and pinned to at least
    // 0x40 * 256^7: never empty, never one octet, never a zero-padded
    // leading byte. DER's minimal INTEGER leaves no other legal form,
    // so a server that re-derives the nonce shifts the round trip.
    internal static byte NonceLead(byte random) => (byte)((random & 0x3F) | 0x40);

    /// <returns>The DER of the <c>TimeStampReq</c> for <paramref name="hash"/>.</returns>
    /// <param name="nonce">
    /// The request's nonce as a positive, minimally-encoded integer (see
    /// <see cref="CreateNonce"/>).
    /// </param>
    /// <param name="policy">A dotted-decimal TSA policy OID; <see langword="null"/> lets the TSA choose.</param>
    public static byte[] CreateRequest(
        ReadOnlySpan<byte> hash,
        HashAlgorithmName algorithm,
        ReadOnlySpan<byte> nonce,
        string? policy)
    {
        var writer = new AsnWriter(AsnEncodingRules.DER);
        using (writer.PushSequence())
        {
            writer.WriteInteger(1); // version
            using (writer.PushSequence())
            {
                CmsWriter.WriteAlgorithm(writer, CmsAlgorithms.DigestOid(algorithm), nullParameters: false);
                writer.WriteOctetString(hash);
            }
            if (policy != null)
                writer.WriteObjectIdentifier(policy);
            // The bytes are the INTEGER's big-endian two's-complement contents, so a lead byte
            // with its top bit set would read back as a negative nonce.
            writer.WriteInteger(nonce);
            // certReq asks the TSA to include its certificate; CheckAuthority fails when the token
            // holds none.
            writer.WriteBoolean(true); // certReq
            // extensions [0] are left absent.
        }

        return writer.Encode();
    }

    /// <summary>
    /// The time-stamp token of a granted <c>TimeStampResp</c>.
    /// </summary>
    /// <param name="hash">The hash the request asked to be stamped.</param>
    /// <param name="nonce">
    /// The nonce the request carried; when not <see langword="null"/>,
    /// the token must carry exactly this one.
    /// </param>
    /// <exception cref="CryptographicException">
    /// The response is malformed, or the TSA refused the request (the
    /// exception's message carries the refusal's free text).
    /// </exception>
    public static byte[] ReadResponse(
        ReadOnlySpan<byte> response,
        ReadOnlySpan<byte> hash,
        BigInteger? nonce)
    {
        byte[] token;
        try
        {
            // The response is read as BER rather than DER, so servers that send non-minimal
            // encodings are still accepted.
            AsnReader outer = new AsnReader(response.ToArray(), AsnEncodingRules.BER).ReadSequence();
            AsnReader status = outer.ReadSequence();
            if (!status.TryReadInt32(out int statusValue))
            {
                throw new CryptographicException(
                    "The time-stamping authority sent a status out of range.");
            }
            // PKIStatus 0 is granted and 1 is grantedWithMods; every other value is treated as a
            // refusal.
            if (statusValue is not (0 or 1))
            {
                // Free text is read only when the next element is a SEQUENCE. Otherwise it is left
                // empty, and TrimEnd drops the trailing space from the message.
                string free =
                    status.HasData && status.PeekTag().HasSameClassAndValue(Asn1Tag.Sequence)
                        ? string.Join("; ", ReadFreeText(status.ReadSequence()))
                        : string.Empty;
                throw new CryptographicException(
                    $"The time-stamping authority refused the request (status {statusValue}). {free}"
                        .TrimEnd());
            }

            // A TimeStampResp granting the request carries the
            // TimeStampToken after its status. The server must hand it
            // back byte-for-byte: the signature covers it.
            if (!outer.HasData)
            {
                throw new CryptographicException(
                    "The time-stamping authority granted the request but sent no token.");
            }
            // ReadEncodedValue keeps the token's exact bytes, which are what its signature covers.
            token = outer.ReadEncodedValue().ToArray();
        }
        catch (AsnContentException exception)
        {
            throw new CryptographicException(
                "The time-stamping authority sent an invalid response.",
                exception);
        }

        TimestampToken result = TimestampToken.Decode(token);
        if (!result.Imprint.AsSpan().SequenceEqual(hash))
        {
            throw new CryptographicException(
                "The time-stamp token is for a different hash than the one requested.");
        }
        // A null nonce skips this check entirely.
        if (nonce is { } expected && result.Nonce != expected)
        {
            throw new CryptographicException(
                "The time-stamp token carries a different nonce than the request.");
        }
        return token;
    }

    /// <summary>
    /// Verifies <paramref name="token"/>'s signature, then checks the TSA
    /// certificate: its critical time-stamping extended key usage, its
    /// validity at the token's time and, when <paramref name="roots"/>
    /// is given, its chain.
    /// </summary>
    /// <param name="roots">
    /// The relying party's trust anchors: <see langword="null"/> skips
    /// the chain, an empty list builds it against the system store.
    /// </param>
    /// <param name="allowDownloads">
    /// Whether chain building may fetch missing intermediates over the
    /// network; off by default.
    /// </param>
    /// <exception cref="CryptographicException">
    /// Any ingredient of the trust chain is missing or fails to verify.
    /// </exception>
    [UnsupportedOSPlatform("browser")]
    public static X509Certificate2 CheckAuthority(
        TimestampToken token,
        IReadOnlyList<X509Certificate2>? roots,
        bool allowDownloads = false)
    {
        X509Certificate2 certificate =
            token.Verify()
            ?? throw new CryptographicException(
                "The time-stamp token's signature does not verify, its content-type attribute is not id-ct-TSTInfo, or it holds no TSA certificate.");
        if (!CertificateChecks.HasExtendedKeyUsage(
                certificate,
                "1.3.6.1.5.5.7.3.8",
                critical: true))
        {
            throw new CryptographicException(
                "The TSA certificate lacks the critical id-kp-timeStamping extended key usage.");
        }
        // Validity is judged at the stamped time, not now, so tokens issued before the certificate
        // expired keep passing.
        if (!CertificateChecks.IsValidAt(certificate, token.Time))
        {
            throw new CryptographicException(
                "The TSA certificate was not valid at the time in its token.");
        }

        if (roots is null)
            return certificate;
        using X509Chain chain = new();
        // Revocation is never consulted, and the chain is evaluated at the token's time, matching
        // the validity check above.
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        chain.ChainPolicy.VerificationTime = token.Time.UtcDateTime;
        chain.ChainPolicy.DisableCertificateDownloads = !allowDownloads;
        // The token's own certificates serve as candidate intermediates.
        chain.ChainPolicy.ExtraStore.AddRange(
            CertificateChecks.Load(token.SignedData.CertificateData).ToArray());
        // With an empty list, TrustMode stays at its default and the system store decides trust.
        if (roots.Count > 0)
        {
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.CustomTrustStore.AddRange(roots.ToArray());
        }

        if (!chain.Build(certificate))
        {
            // Distinct collapses the same status reported by several chain elements into one
            // entry.
            string status = string.Join(
                "; ",
                chain.ChainStatus
                    .Where(s => s.Status != X509ChainStatusFlags.NoError)
                    .Select(s => $"{s.Status}: {s.StatusInformation.Trim()}")
                    .Distinct(StringComparer.Ordinal));
            string downloads = allowDownloads
                ? string.Empty
                : " (certificate downloads are off: pass a missing intermediate in " +
                    "TrustedRoots, or set AllowCertificateDownloads)";
            throw new CryptographicException(
                "The TSA certificate does not chain to a trusted root" + downloads + ": " + status);
        }
        return certificate;
    }

    // PKIFreeText: a SEQUENCE of UTF8String.
    private static IEnumerable<string> ReadFreeText(AsnReader reader)
    {
        while (reader.HasData)
        {
            // A non-UTF8String element throws AsnContentException. string.Join enumerates inside
            // the try, so the caller sees "invalid response" instead.
            yield return reader.ReadCharacterString(UniversalTagNumber.UTF8String);
        }
    }
}
