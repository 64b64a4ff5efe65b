using System.Security.Cryptography.X509Certificates;

namespace Garrarix.Pdf.Signatures;

/// <summary>One electronic signature found inside a document or signature container.</summary>
/// <remarks>
/// <para>
/// <see cref="Integrity"/> speaks to whether the signed bytes are intact; it says nothing
/// about who the signer is or whether the certificate was trustworthy, which is what
/// <see cref="Trust"/> answers.
/// </para>
/// </remarks>
public sealed record AdesSignatureInfo
{
    /// <summary>The container format the signature lives in.</summary>
    public required AdesFormat Format { get; init; }

    /// <summary>
    /// The PDF signature field name, or the XAdES <c>Id</c>/JAdES <c>sigId</c> attribute
    /// value; for CAdES or a PDF timestamp, the name given explicitly, else null.
    /// </summary>
    public string? Id { get; init; }

    /// <summary>
    /// The XAdES counter-signature nesting depth, 0 for an ordinary signature. A
    /// counter-signature signs the immediately enclosing signature rather than the document. PDF
    /// and CAdES containers always report 0.
    /// </summary>
    public int Layer { get; init; }

    /// <summary>The signer's identity, from the certificate subject.</summary>
    public string? SignerName { get; init; }

    /// <summary>The signer's certificate, if one was embedded.</summary>
    public X509Certificate2? Certificate { get; init; }

    /// <summary>When the signer claims to have signed; not authenticated without a timestamp.</summary>
    public DateTimeOffset? SigningTime { get; init; }

    /// <summary>When the document-timestamp token was created, for PDF timestamps.</summary>
    public DateTimeOffset? TimestampTime { get; init; }

    /// <summary>Whether the signed bytes verified against the signature.</summary>
    public required PdfSignatureIntegrity Integrity { get; init; }

    /// <summary>Why the signature was not fully valid, if it was not; empty otherwise.</summary>
    public IReadOnlyList<string> Problems { get; init; } = System.Array.Empty<string>();

    /// <summary>Whether the signed bytes are the whole document minus the signature itself.</summary>
    public bool CoversWholeDocument { get; init; }

    /// <summary>Whether an embedded RFC 3161 timestamp checked out; null when there is none.</summary>
    public bool? TimestampValid { get; init; }

    /// <summary>Whether an ETSI archive timestamp (PAdES B-LTA) checked out; null when there is none.</summary>
    public bool? ArchiveTimestampValid { get; init; }

    /// <summary>
    /// Whether the signing certificate chains to a trust anchor. The revocation answer is
    /// <see cref="Revocation"/>.
    /// </summary>
    public PdfCertificateTrust Trust { get; init; }

    /// <summary>Why <see cref="Trust"/> was not established, one entry per chain defect; empty otherwise.</summary>
    public IReadOnlyList<string> TrustProblems { get; init; } = System.Array.Empty<string>();

    /// <summary>The weak digest and signature algorithms observed; empty when none were.</summary>
    public IReadOnlyList<string> WeakAlgorithms { get; init; } = System.Array.Empty<string>();

    /// <summary>The signing certificate's certificate policies (RFC 5280 §4.2.1.4), decoded; null when not available.</summary>
    public PdfCertificatePolicyInfo? CertificatePolicy { get; init; }

    /// <summary>The revocation status of the signing certificate.</summary>
    public PdfRevocationStatus Revocation { get; init; }

    /// <summary>The claimed signature level, when the container carried one.</summary>
    public AdesLevel? Level { get; init; }

    /// <summary>The policy identifier the signer claimed to apply, if any.</summary>
    public string? PolicyIdentifier { get; init; }

    /// <summary>The policy document the policy identifier resolved to, if any.</summary>
    public XmlSignaturePolicy? Policy { get; init; }

    /// <summary>Problems with the claimed signature policy; empty otherwise.</summary>
    public IReadOnlyList<string> PolicyProblems { get; init; } = System.Array.Empty<string>();

    /// <summary>The signer roles the signature claimed; attributes, not judgements.</summary>
    public IReadOnlyList<string> ClaimedRoles { get; init; } = System.Array.Empty<string>();

    /// <summary>The qualified-trust conclusion, one entry per jurisdiction asked about.</summary>
    public IReadOnlyList<SignatureQualification> Qualifications { get; init; } =
        System.Array.Empty<SignatureQualification>();

    /// <summary>
    /// Whether the signature both verifies and is attributable to a certificate that is not
    /// untrusted and has not been shown to be revoked.
    /// </summary>
    public bool IsValid =>
        Integrity == PdfSignatureIntegrity.Valid && CoversWholeDocument
        && TimestampValid != false && ArchiveTimestampValid != false
        && Trust != PdfCertificateTrust.Untrusted && Revocation != PdfRevocationStatus.Revoked
        && PolicyProblems.Count == 0;

    /// <summary>True when this signature is valid and qualified in <paramref name="jurisdiction"/>.</summary>
    public bool IsQualifiedIn(string jurisdiction) =>
        IsValid && Qualifications.Any(q => q.Qualified && string.Equals(
            q.Jurisdiction, jurisdiction, System.StringComparison.OrdinalIgnoreCase));
}

/// <summary>The outcome of verifying every signature in a container.</summary>
public sealed record AdesSignatureReport(IReadOnlyList<AdesSignatureInfo> Signatures)
{
    /// <summary>Whether there is at least one signature, none was skipped, and every one of them is valid.</summary>
    public bool AllValid => Signatures.Count > 0 && SkippedSignatures == 0 && Signatures.All(s => s.IsValid);

    /// <summary>The number of signature containers that were present but could not be decoded.</summary>
    public int SkippedSignatures { get; init; }

    /// <summary>Why particular containers were given up on, one entry per container; empty when none were.</summary>
    public IReadOnlyList<string> Diagnostics { get; init; } = System.Array.Empty<string>();

    /// <summary>
    /// The signed content carried by the container, if any. Only rely on it when
    /// <see cref="AllValid"/> is true.
    /// </summary>
    public ReadOnlyMemory<byte>? Content { get; init; }
}
