using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography.X509Certificates;

namespace Garrarix.Pdf.Signatures;

/// <summary>
/// Description of a single PDF signature. Immutable; carries the signer, timing, reason/location,
/// integrity, trust evaluation, revocation status, document coverage (entire file vs. a later
/// incremental update), locks and PAdES level.
/// </summary>
public sealed record PdfSignatureInfo
{
    /// <summary>
    /// Field, Kind and Integrity are required, so callers must set all three in an object
    /// initializer. Everything else falls back to its default or an empty list.
    /// </summary>
    public PdfSignatureInfo() { }

    /// <summary>/FT /Sig field name.</summary>
    public required string Field { get; init; }

    /// <summary>
    /// Required. TimestampRevocation is meant to be set only when this is DocumentTimestamp.
    /// </summary>
    public required PdfSignatureKind Kind { get; init; }

    /// <summary>The /SubFilter — /Adobe.PPKLite, /ETSI.CAdES.detached, /adbe.pkcs7.detached, /ETSI.RFC3161.</summary>
    public string SubFilter { get; init; }

    public string? SignerName { get; init; }

    /// <summary>The signer's certificate, or null if none was present.</summary>
    public X509Certificate2? Certificate { get; init; }

    /// <summary>The signingTime attribute, or null.</summary>
    public DateTimeOffset? SigningTime { get; init; }

    /// <summary>The timestamp token's genTime, for RFC 3161 timestamp signatures — null otherwise.</summary>
    public DateTimeOffset? TimestampTime { get; init; }

    /// <summary>The /Reason entry, if any.</summary>
    public string? Reason { get; init; }

    /// <summary>The /Location entry, if any.</summary>
    public string? Location { get; init; }

    /// <summary>
    /// IsValid never reads this value. Lock violations reach IsValid only through WorkflowProblems,
    /// so setting a level without filling WorkflowProblems changes nothing in the verdict.
    /// </summary>
    public int? DocMdpLevel { get; init; }

    /// <summary>
    /// IsValid requires exactly Valid here, so any other integrity value makes the signature
    /// invalid whatever the trust and revocation results say.
    /// </summary>
    public required PdfSignatureIntegrity Integrity { get; init; }

    /// <summary>
    /// Three states: null (no timestamp, or it was not judged) passes IsValid, and only an explicit
    /// false fails it.
    /// </summary>
    public bool? TimestampValid { get; init; }

    /// <summary>
    /// Trust evaluation of the signer's certificate: <see cref="PdfCertificateTrust.Trusted"/> (chains to
    /// a trusted root), <see cref="PdfCertificateTrust.UnknownRoot"/> (chains but to a root not in our
    /// trust store), <see cref="PdfCertificateTrust.RevocationInconclusive"/> (not revoked but couldn't
    /// complete the chain), or <see cref="PdfCertificateTrust.Untrusted"/>.
    /// </summary>
    public PdfCertificateTrust Trust { get; init; }

    /// <summary>
    /// IsValid reads Trust, not this list, so entries here do not by themselves make a signature
    /// invalid.
    /// </summary>
    public IReadOnlyList<string> TrustProblems { get; init; } = Array.Empty<string>();

    /// <summary>Weak or unapproved algorithms used by the signature or the (document-timestamp) token.</summary>
    public IReadOnlyList<string> WeakAlgorithms { get; init; } = Array.Empty<string>();

    /// <summary>Certificate policy information of the signer's certificate.</summary>
    public PdfCertificatePolicyInfo CertificatePolicy { get; init; }

    /// <summary>Revocation status of the signer's certificate.</summary>
    public PdfRevocationStatus Revocation { get; init; }

    /// <summary>Revocation status of the timestamp certificate, for <see cref="PdfSignatureKind.DocumentTimestamp"/>.</summary>
    public PdfRevocationStatus? TimestampRevocation { get; init; }

    /// <summary>PAdES baseline level this signature satisfies, or null if it's just a PKCS#7 signature.</summary>
    public PadesLevel? Level { get; init; }

    /// <summary>
    /// The signature's /ByteRange array: pairs of (offset, length) for the bytes the /Contents hex hashes.
    /// </summary>
    public IReadOnlyList<long> ByteRange { get; init; } = Array.Empty<long>();

    /// <summary>End of the signed revision.</summary>
    public long SignedRevisionLength { get; internal set; }

    /// <summary>
    /// True if this signature covers the entire file bytes, i.e. no incremental updates follow it.
    /// False means later content (another signature, a /DSS update, or a viewer-added revision) exists.
    /// </summary>
    public bool CoversWholeDocument { get; init; }

    /// <summary>
    /// Incremental updates appended after the signed revision — what the post-signing bytes appear to
    /// contain, inferred from their structure alone. Empty when <see cref="CoversWholeDocument"/> is true.
    /// </summary>
    public PdfModificationReport ModificationsAfter { get; init; } = PdfModificationReport.None;

    /// <summary>
    /// The field lock this signature carries (its /FieldMDP transform), or null. Enforceable only
    /// when the signature also covers the whole document.
    /// </summary>
    public PdfFieldLock? FieldLock { get; init; }

    /// <summary>The document-wide lock this signature carries (its /DocMDP transform), or null.</summary>
    public DocMdp? DocumentLock { get; init; }

    /// <summary>
    /// Specific obligations the signed revision violates (locked fields changed, an incremental
    /// update that the DocMDP permission does not allow, ...). Empty when
    /// <see cref="ConformsToWorkflow"/> is <c>true</c>.
    /// </summary>
    public IReadOnlyList<string> WorkflowProblems { get; init; } = Array.Empty<string>();

    /// <summary>Whether this signature satisfies its declared document-level workflow (DocMDP/FieldMDP).</summary>
    public bool ConformsToWorkflow => WorkflowProblems.Count == 0;

    /// <summary>
    /// True when the signed bytes are intact, the timestamp (if any) is not invalid, every change after
    /// signing is permitted (including by the signature's DocMDP/FieldMDP locks), the certificate is not
    /// untrusted and it has not been revoked.
    /// </summary>
    public bool IsValid =>
        Integrity == PdfSignatureIntegrity.Valid &&
        TimestampValid != false &&
        ModificationsAfter.IsPermitted &&
        ConformsToWorkflow &&
        Trust != PdfCertificateTrust.Untrusted &&
        Revocation != PdfRevocationStatus.Revoked;
}

/// <summary>All signatures found in a file, plus a diagnostic noting any parsing issue.</summary>
/// <remarks>
/// Value semantics: two reports are equal when they hold the same signatures and diagnostics.
/// </remarks>
public sealed record PdfSignatureReport(IReadOnlyList<PdfSignatureInfo> Signatures)
{
    /// <summary>
    /// Diagnostics default to an empty array and never affect AllValid. AllValid is false when
    /// Signatures is empty, so a file with no signatures never counts as all valid.
    /// </summary>
    public IReadOnlyList<string> Diagnostics { get; init; } = Array.Empty<string>();

    /// <summary>True if every signature in the report passes <see cref="PdfSignatureInfo.IsValid"/>.</summary>
    public bool AllValid => Signatures.Count > 0 && Signatures.All(s => s.IsValid);
}
