using System.Security.Cryptography;
using System.Xml;

namespace Garrarix.Pdf.Signatures;

/// <summary>
/// Signature policy: identifier of the policy document, digest algorithm and
/// digest of that document.
/// </summary>
public sealed record XmlSignaturePolicy(
    string Identifier,
    HashAlgorithmName DigestAlgorithm,
    ReadOnlyMemory<byte> Digest)
{
    /// <summary>Human-readable description of the policy.</summary>
    public string? Description { get; init; }

    /// <summary>Política de Firma FacturaE v3.1.</summary>
    public static XmlSignaturePolicy Facturae31 { get; } = new(
        Identifier: "http://www.facturae.es/politica_de_firma_formato_facturae/politica_de_firma_formato_facturae_v3_1.pdf",
        DigestAlgorithm: HashAlgorithmName.SHA1,
        Digest: Convert.FromBase64String("Ohixl6upD6av8N7pEvDABhEL6hM="))
    {
        Description = "Política de Firma FacturaE v3.1",
    };
}

/// <summary>Request for a XAdES signature.</summary>
public sealed record XadesSignatureRequest
{
    /// <summary>Signer that provides the certificate and the key.</summary>
    public required ISigner Signer { get; init; }

    /// <summary>XAdES profile.</summary>
    public XadesProfile Profile { get; init; }

    /// <summary>
    /// Level: B/T/LT/LTA. T and above need <see cref="Timestamp"/>;
    /// LT and LTA also need <see cref="Revocation"/>.
    /// </summary>
    public AdesLevel Level { get; init; } = AdesLevel.BB;

    /// <summary>Time-stamping authority, required for T, LT and LTA.</summary>
    public ITimestampClient? Timestamp { get; init; }

    /// <summary>Revocation source, required for LT and LTA.</summary>
    public IRevocationSource? Revocation { get; init; }

    /// <summary>Signing time.</summary>
    public DateTimeOffset? SigningTime { get; init; }

    /// <summary>Signature policy (e.g. <see cref="XmlSignaturePolicy.Facturae31"/>).</summary>
    public XmlSignaturePolicy? Policy { get; init; }

    /// <summary>Claimed role of the signer.</summary>
    public string? ClaimedRole { get; init; }

    /// <summary>Attribute <c>Id</c> of the ds:Signature; when set it must be an XML name without a colon.</summary>
    public string? SignatureId { get; init; }

    /// <summary>
    /// If <c>true</c>, every certificate of the path must be covered by the revocation data.
    /// </summary>
    public bool RequireCompleteRevocation { get; init; }

    /// <summary>
    /// Throws on the first broken rule, so an unknown level is reported before a missing timestamp
    /// or revocation source.
    /// </summary>
    internal void Validate()
    {
        // The required modifier only forces an assignment; an explicit null still gets through and
        // is rejected here.
        ArgumentNullException.ThrowIfNull(Signer);
        if (!Enum.IsDefined(Profile))
        {
            throw new ArgumentOutOfRangeException(nameof(Profile), Profile, "Unknown XAdES profile.");
        }
        // Runs before the level comparisons, so they only see a named AdesLevel, not an arbitrary
        // cast integer.
        if (!Enum.IsDefined(Level))
        {
            throw new ArgumentOutOfRangeException(nameof(Level), Level, "Unknown level.");
        }
        // The >= comparisons treat levels as ordered by numeric value, so LT and LTA also need a
        // timestamp; reordering AdesLevel changes which levels are checked.
        if (Level >= AdesLevel.BT && Timestamp == null)
        {
            throw new ArgumentException($"{Level} needs a time-stamping authority (Timestamp).", nameof(Timestamp));
        }
        if (Level >= AdesLevel.BLT && Revocation == null)
        {
            throw new ArgumentException($"{Level} needs a revocation source (Revocation).", nameof(Revocation));
        }
        // A null SignatureId skips the check; "sig-1" passes, "ds:sig" and "1sig" fail.
        if (SignatureId is { } id && !IsNcName(id))
        {
            throw new ArgumentException("The signature identifier must be an XML name without a colon.", nameof(SignatureId));
        }
    }

    /// <summary>
    /// Turns the XmlException from VerifyNCName into false, so Validate can throw an
    /// ArgumentException naming SignatureId.
    /// </summary>
    internal static bool IsNcName(string value)
    {
        try { return XmlConvert.VerifyNCName(value) == value; }
        catch (XmlException) { return false; }
    }
}
