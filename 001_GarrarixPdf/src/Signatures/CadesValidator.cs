using Garrarix.Pdf;

using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Garrarix.Pdf.Signatures;

/// <summary>
/// Validates the CMS signatures of a CAdES file: integrity, the signer certificate, the time-stamps,
/// trust, revocation and the level reached. Detached CAdES signatures (.p7s) are supported.
/// </summary>
[System.Runtime.Versioning.UnsupportedOSPlatform("browser")]
public static class CadesValidator
{
    // The deepest nesting of signatures that is unwrapped.
    const int MaxLayers = 4;

    /// <summary>
    /// Validates every SignerInfo of either a DER encoded CMS signature (.p7s, detached CAdES) or
    /// a base64 encoded one. The content may be detached; pass it in
    /// <paramref name="detachedContent"/>, otherwise the check fails. When the signature holds the
    /// content and that content is itself a signature, it is checked in turn, up to four layers deep.
    /// </summary>
    public static AdesSignatureReport Validate(
        ReadOnlyMemory<byte> signature,
        ReadOnlyMemory<byte>? detachedContent = null,
        AdesValidationOptions? options = null)
    {
        options ??= AdesValidationOptions.Default;
        // Every early return starts from Malformed; later results replace Integrity only once the
        // structure has been read.
        var baseline = new AdesSignatureInfo { Format = AdesFormat.Cades, Integrity = PdfSignatureIntegrity.Malformed };

        CmsSignedData cms;
        ReadOnlyMemory<byte> raw;
        try
        {
            // Unwrap passes DER through as it is, so only base64 or PEM input is converted before
            // decoding. A failure in either step gives the same single Malformed report.
            raw = Unwrap(signature);
            cms = CmsSignedData.Decode(raw);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            return new AdesSignatureReport([baseline with { Problems = ["Malformed: The file is not a CMS SignedData structure."] }]);
        }

        ReadOnlyMemory<byte> content;
        // Embedded content wins: detachedContent is ignored whenever the signature carries its own
        // content.
        if (cms.Content is { } data) content = data;
        else if (detachedContent is { } loose) content = loose;
        else return new AdesSignatureReport([baseline with { Problems = ["Malformed: The signature is detached and no content was given."] }]);

        // A signature can stand around another one. The layers are checked in turn, the innermost
        // last, so that running out of signatures is reported once.
        var signers = new List<AdesSignatureInfo>();
        var layerDiagnostics = new List<string>();
        var skipped = 0;
        var layer = 0;
        while (true)
        {
            // Each layer is checked before looking inside it, so outer signers come before inner
            // ones in the report.
            skipped += CheckLayer(cms, raw, content, layer, options, signers);
            if (cms.Content is not { } inner || !CmsSignedData.IsSignedData(inner)) break;
            // Layers 0 to 3 are checked. With MaxLayers 4, a fifth nested signature is only noted
            // and never checked.
            if (layer + 1 >= MaxLayers)
            {
                layerDiagnostics.Add($"Limit: Only {MaxLayers} nested layers were unwrapped.");
                break;
            }

            CmsSignedData next;
            try { next = CmsSignedData.Decode(inner); }
            catch (CryptographicException) { layerDiagnostics.Add("Malformed: The signed content looks like a nested signature but cannot be read."); break; }
            if (next.Content is not { } innerContent)
            {
                layerDiagnostics.Add("Malformed: The nested signature is detached and holds no content.");
                break;
            }

            // raw moves together with cms, so the unsigned attributes of the inner layer are read
            // from that layer's own bytes and the signer indexes match.
            cms = next;
            raw = inner;
            content = innerContent;
            layer++;
        }

        // skipped is summed over all layers, and signers.Count includes unreadable SignerInfos.
        // With MaxSignatures 3 and 5 signers, the message reads "5 signers; the first 3; 2 are not
        // reported". It is inserted first so the limit leads the diagnostics.
        if (skipped > 0)
            layerDiagnostics.Insert(0, $"Limit: The file has {signers.Count + skipped} signers; only the first {options.MaxSignatures} were checked and {skipped} are not reported (MaxSignatures).");

        // Content is that of the last layer decoded. It is null when the outer signature was
        // detached.
        return new AdesSignatureReport(signers)
        {
            Content = cms.Content,
            Diagnostics = layerDiagnostics,
            SkippedSignatures = skipped
        };
    }

    // Checks every SignerInfo of one layer. Once MaxSignatures have been checked the rest are not
    // checked at all and only counted, which is what SkippedSignatures says.
    static int CheckLayer(CmsSignedData cms, ReadOnlyMemory<byte> raw, ReadOnlyMemory<byte> content,
        int layer, AdesValidationOptions options, List<AdesSignatureInfo> results)
    {
        var malformed = new AdesSignatureInfo
        {
            Format = AdesFormat.Cades, Integrity = PdfSignatureIntegrity.Malformed, Layer = layer
        };
        var skipped = 0;
        for (var index = 0; index < cms.SignerCount; index++)
        {
            // results is shared by all layers, so MaxSignatures caps the whole file rather than
            // each layer.
            if (results.Count >= options.MaxSignatures)
            {
                skipped++;
                continue;
            }

            CmsSignerInfo signer;
            try { signer = cms.ReadSigner(index); }
            catch (CryptographicException)
            {
                // An unreadable SignerInfo still uses up a place under MaxSignatures.
                results.Add(malformed with { Problems = ["Malformed: The SignerInfo cannot be read."] });
                continue;
            }

            // Check does not know the layer, so the layer is set here on every result.
            results.Add(Check(cms, raw, index, signer, content, options) with { Layer = layer });
        }
        return skipped;
    }

    static AdesSignatureInfo Check(CmsSignedData cms, ReadOnlyMemory<byte> raw, int index, CmsSignerInfo signer,
        ReadOnlyMemory<byte> content, AdesValidationOptions options)
    {
        var problems = new List<string>();
        var weak = new List<string>();
        var baseline = new AdesSignatureInfo
        {
            Format = AdesFormat.Cades, Integrity = PdfSignatureIntegrity.Malformed, CoversWholeDocument = true
        };

        if (signer.HasRepeatedAttributes || signer.SignedAttributes is null || signer.MessageDigest is null)
            return baseline with { Problems = ["Malformed: The signed attributes are missing or repeated."] };

        // The attribute must name what is actually signed: a signed attribute chosen to look harmless
        // while the signature behind it covers something else.
        if (signer.ContentTypeAttribute is { } adesType && adesType != cms.ContentType)
            return baseline with { Problems = [$"Malformed: The content-type attribute ({adesType}) is not the encapsulated content type ({cms.ContentType})."] };
        // A missing content-type attribute is recorded but does not stop the check, unlike a
        // mismatching one.
        if (signer.ContentTypeAttribute is null) problems.Add("ContentType: The signed attributes have no content-type attribute.");

        if (signer.Hash is not { } hash || signer.HasUnsupportedPss)
            return baseline with { Integrity = PdfSignatureIntegrity.Unsupported, Problems = ["Unsupported: The digest or signature algorithm is not supported."] };

        // Recorded rather than refused: the digest covers a message-digest attribute anyway, and the
        // signature value is verified whatever its algorithm, so MD5 or SHA-1 does not make the check
        // itself wrong.
        AlgorithmPolicy.CheckDigest(signer.DigestOid, "Signature", weak);
        AlgorithmPolicy.CheckSignature(signer.SignatureOid, "Signature", weak);

        // Revocation data from the SignedData and from this signer's archived attributes are
        // pooled into one lookup.
        var checks = new AdesChecks(
            options,
            CertificateChecks.Load(cms.CertificateData),
            cms.Revocation.Crls.Concat(signer.ArchivedRevocation.Crls),
            cms.Revocation.OcspResponses.Concat(signer.ArchivedRevocation.OcspResponses));

        var certificate = signer.FindCertificate(checks.Pool.All);
        if (certificate is null)
            return baseline with
            {
                Integrity = PdfSignatureIntegrity.CertificateMismatch,
                Problems = ["CertificateMismatch: The signer's certificate is not in the signature."],
                WeakAlgorithms = weak
            };
        AlgorithmPolicy.CheckKey(certificate, "Signer certificate", weak);

        var integrity = PdfSignatureIntegrity.Valid;
        var certificateRejected = false;
        if (signer.SigningCertificateHash is { } reference)
        {
            if (!CmsAlgorithms.Hash(reference.Algorithm, certificate.RawData).AsSpan().SequenceEqual(reference.Hash))
                return baseline with
                {
                    Integrity = PdfSignatureIntegrity.CertificateMismatch,
                    Problems = ["CertificateMismatch: The certificate does not match the signing-certificate attribute."],
                    Certificate = certificate,
                    WeakAlgorithms = weak
                };
            // Set only when the attribute is present and its hash matches. Without it, no level is
            // assigned below.
            certificateRejected = true;
        }
        else
            problems.Add("SigningCertificate: The signed attributes do not name the signing certificate (signing-certificate-v2).");

        // The signature value is verified only when the digest matches. A Modified result
        // therefore says nothing about the signature value.
        if (!CmsAlgorithms.Hash(hash, content.Span).AsSpan().SequenceEqual(signer.MessageDigest))
        {
            integrity = PdfSignatureIntegrity.Modified;
            problems.Add("Modified: The content does not match the message digest.");
        }
        else if (!signer.VerifySignature(certificate))
        {
            integrity = PdfSignatureIntegrity.InvalidSignature;
            problems.Add("InvalidSignature: The signature value does not verify with the certificate.");
        }

        // The unsigned attributes are read from the raw file, those of this signer by its index.
        SignedDataParts? unsigned = null;
        SignerInfoParts? signerUnsigned = null;
        try
        {
            // The unsigned attributes are parsed separately from cms, and index must address the
            // same SignerInfo in both.
            unsigned = CadesArchive.Read(raw);
            signerUnsigned = CadesArchive.ReadSigner(unsigned.Signers[index]);
        }
        catch (AsnContentException)
        {
            // When the attributes are unreadable, unsigned or signerUnsigned stays null. The
            // archive time-stamp check is then skipped and ArchiveTimestampValid stays null.
            problems.Add("ArchiveTimestamp: The unsigned attributes cannot be read.");
        }

        // This return discards the integrity found above and reports Unsupported, before any
        // time-stamp is checked.
        if (signerUnsigned is not null && CadesArchive.TooManyTimestamps(signerUnsigned))
            return baseline with
            {
                Integrity = PdfSignatureIntegrity.Unsupported,
                Problems = [.. problems, $"Limit: The signer has more than {8} time-stamps of one kind."],
                Certificate = certificate,
                WeakAlgorithms = weak
            };

        // The signature time-stamp (B-T) over the signature value.
        DateTimeOffset? timestampTime = null;
        bool? timestampValid = null;
        if (signer.TimestampToken is { } token)
        {
            timestampTime = checks.CheckTimestamp(token, signer.Signature, options.ValidationTime, weak, problems, false);
            // A time-stamp counts as valid exactly when CheckTimestamp yields a time.
            timestampValid = timestampTime is not null;
        }

        bool? archiveValid = null;
        DateTimeOffset? archiveTimestampTime = null;
        if (unsigned is not null && signerUnsigned is not null)
        {
            try { (archiveValid, archiveTimestampTime) = CadesArchive.Check(unsigned, signerUnsigned, content, checks, options.ValidationTime, weak, problems); }
            catch (AsnContentException) { problems.Add("ArchiveTimestamp: The unsigned attributes cannot be read."); }
        }

        // Trust is checked at the given validation time, otherwise at the time of the time-stamp or
        // of the archive time-stamp, otherwise now.
        var validationTime = options.ValidationTime ?? timestampTime ?? archiveTimestampTime ?? DateTimeOffset.UtcNow;
        // The signature time-stamp takes precedence over the archive time-stamp. Revocation below
        // is checked at the same instant.
        var (trust, trustProblems, issuer, qualifications) = checks.CheckChain(certificate, validationTime, "Signer", weak, false);

        var certificatePolicy = PdfCertificatePolicyInfo.Read(certificate);
        var policyProblems = checks.PolicyProblems(certificatePolicy, certificate);
        if (policyProblems.Count > 0)
        {
            // Certificate policy problems make the result Untrusted, whatever the chain check
            // gave.
            trust = PdfCertificateTrust.Untrusted;
            trustProblems.AddRange(policyProblems);
        }

        var revocation = checks.RevocationOf(certificate, issuer, validationTime);

        // Weak algorithms are collected as diagnostics rather than failing the check; failing the
        // integrity is the strict mode of AdesValidationOptions.
        if (weak.Count > 0 && options.RejectWeakAlgorithms && integrity == PdfSignatureIntegrity.Valid)
            integrity = PdfSignatureIntegrity.Unsupported;

        // The level counts only what was checked: B, B-T with a valid time-stamp, B-LT with revocation
        // data for the certificate paths, B-LTA with a valid archive time-stamp as well.
        AdesLevel? level = integrity == PdfSignatureIntegrity.Valid && certificateRejected
            ? timestampTime is null ? AdesLevel.BB : AdesLevel.BT
            : null;

        // Only a B-T signature can go further. An Unknown or Revoked status, or no revocation data
        // at all, keeps it at B-T. B-LTA also needs archiveValid to be true, not merely present.
        if (level == AdesLevel.BT && checks.HasRevocationData &&
            revocation is not (PdfRevocationStatus.Unknown or PdfRevocationStatus.Revoked))
        {
            if (checks.HasRevocationForPaths(certificate, validationTime, out var gap))
                level = archiveValid == true ? AdesLevel.BLTA : AdesLevel.BLT;
            else problems.Add($"ValidationData: The signature has no revocation data for \"{gap}\", so it does not reach B-LT.");
        }

        return baseline with
        {
            SignerName = certificate.GetNameInfo(X509NameType.SimpleName, false),
            Certificate = certificate,
            SigningTime = signer.SigningTime,
            TimestampTime = timestampTime,
            Integrity = integrity,
            Problems = problems,
            TimestampValid = timestampValid,
            ArchiveTimestampValid = archiveValid,
            Trust = trust,
            TrustProblems = trustProblems,
            WeakAlgorithms = weak,
            CertificatePolicy = certificatePolicy,
            Revocation = revocation,
            Level = level,
            Qualifications = qualifications
        };
    }

    // Unwraps a base64 encoded signature into its DER bytes: DER input is returned as it is, and a
    // PEM header and footer are removed.
    static ReadOnlyMemory<byte> Unwrap(ReadOnlyMemory<byte> data)
    {
        var span = data.Span;
        var start = 0;
        // Leading whitespace is skipped only to detect the format. DER input is returned with its
        // bytes exactly as given.
        while (start < span.Length && span[start] is (byte)' ' or (byte)'\t' or (byte)'\r' or (byte)'\n')
            start++;
        // A CMS SignedData structure starts with its tag, a SEQUENCE.
        if (start >= span.Length || span[start] == 0x30) return data;

        var text = Encoding.ASCII.GetString(span[start..]);
        if (text.StartsWith("-----BEGIN", StringComparison.Ordinal))
            text = string.Concat(text.Split('\n').Where(l => !l.StartsWith("-----", StringComparison.Ordinal)));
        return XmlDsig.FromBase64(text);
    }
}
