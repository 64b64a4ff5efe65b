using System.Security.Cryptography.X509Certificates;

namespace Garrarix.Pdf.Signatures;

/// <summary>
/// Options for <see cref="PdfSigner.ValidateSignatures"/>.
/// </summary>
public sealed record PdfSignatureValidationOptions
{
    /// <summary>
    /// Defaults sit on the backing fields, so an unset property keeps them without passing through
    /// the init checks. A with expression copies these fields and reruns only the setters it names.
    /// The defaults are 4096 external checks, 100 signatures, 100 revisions and 10,000,000 compared
    /// objects.
    /// </summary>
    private readonly int maxExternalChecks = 4096;
    private readonly int maxSignatures = 100;
    private readonly int maxRevisions = 100;
    private readonly long maxComparedObjects = 10_000_000;

    /// <summary>
    /// Trusted root certificates for chain validation. When empty, the host's
    /// CA store is used. An <i>incomplete</i> chain
    /// then comes out <see cref="PdfSignatureTrust.UntrustedIssuer"/> rather than
    /// <see cref="PdfSignatureTrust.Trusted"/>.
    /// </summary>
    public IReadOnlyList<X509Certificate2>? TrustedRoots { get; init; }

    /// <summary>
    /// <see langword="false"/> verifies the CMS and byte-range integrity but
    /// reports <see cref="PdfSignatureTrust.Unknown"/> for the trust of every
    /// certificate. <see langword="true"/> (the default) builds and validates
    /// the full chain.
    /// </summary>
    public bool CheckChain { get; init; } = true;

    /// <summary>
    /// The instant the chain is evaluated as of, optional.
    /// </summary>
    public DateTimeOffset? ValidationTime { get; init; }

    /// <summary>
    /// <see langword="true"/> lets the chain builder fetch missing intermediates
    /// over HTTP(S) via their AIA caIssuers URLs. Off by default for library use,
    /// the sign/verify path then performs no undisclosed network I/O.
    /// </summary>
    public bool AllowCertificateDownloads { get; init; }

    /// <summary>
    /// Load/compare resource limits. <c>null</c> uses normal limits.
    /// </summary>
    public PdfOpenOptions? OpenOptions { get; init; }

    /// <summary>
    /// <see langword="true"/> rejects any signature that uses an MD2/MD5-based
    /// signature or digest-algorithm OID anywhere in the signer's chain.
    /// </summary>
    public bool RejectWeakAlgorithms { get; init; }

    /// <summary>
    /// Required certificate-policy OID(s). Verification fails unless one of them
    /// appears, as its own policy, in the chain's certificate-policies extension.
    /// Empty (the default) accepts any policy set.
    /// </summary>
    public IReadOnlyList<string>? RequiredCertificatePolicies { get; init; }

    /// <summary>
    /// <see langword="true"/> requires the signing certificate to be a <i>qualified</i>
    /// certificate (eIDAS, ETSI EN 319 412-5, OID qcStatements). One that
    /// lacks the qualified-certificate flag fails
    /// <see cref="PdfSignatureTrust.PolicyMismatch"/>.
    /// </summary>
    public bool RequireQualifiedCertificate { get; init; }

    /// <summary>
    /// <see langword="true"/> rejects any signing certificate whose extended-key-usage
    /// extension is present but does not allow document signing.
    /// </summary>
    public bool RequireDocumentSigningUsage { get; init; }

    /// <summary>Limit for external revocation checks; at least 1.</summary>
    internal int MaxExternalChecks
    {
        // The property is internal, so only code in this assembly can change this limit.
        get => maxExternalChecks;
        init
        {
            // Values below 1 throw. There is no upper bound, so a very large value leaves the
            // limit without practical effect.
            ArgumentOutOfRangeException.ThrowIfLessThan(value, 1);
            maxExternalChecks = value;
        }
    }

    /// <summary>Maximum signature dictionaries found while scanning a file.</summary>
    public int MaxSignatures
    {
        // The setter uses the same rule as MaxExternalChecks: 1 or more, with no upper bound.
        get => maxSignatures;
        init
        {
            ArgumentOutOfRangeException.ThrowIfLessThan(value, 1);
            maxSignatures = value;
        }
    }

    /// <summary>Maximum cross-reference revisions walked by byte-range validation.</summary>
    public int MaxRevisions
    {
        // Also at least 1. A file with more revisions than this exceeds the walk limit.
        get => maxRevisions;
        init
        {
            ArgumentOutOfRangeException.ThrowIfLessThan(value, 1);
            maxRevisions = value;
        }
    }

    /// <summary>Maximum object comparisons while proving trailing changes are DSS-only.</summary>
    public long MaxComparedObjects
    {
        get => maxComparedObjects;
        init
        {
            // The long overload keeps the comparison in 64 bits, so limits above int.MaxValue are
            // accepted.
            ArgumentOutOfRangeException.ThrowIfLessThan(value, 1L);
            maxComparedObjects = value;
        }
    }

    /// <summary>Default validation options.</summary>
    public static PdfSignatureValidationOptions Default { get; } = new();
}
