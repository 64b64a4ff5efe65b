namespace Garrarix.Pdf.Signatures;

/// <summary>Request for a CMS (CAdES) signature.</summary>
public sealed record CadesSignatureRequest
{
    /// <summary>Signer that provides the certificate and the key.</summary>
    public required ISigner Signer { get; init; }

    /// <summary>
    /// Level: B/T/LT/LTA. T and above need <see cref="Timestamp"/>;
    /// LT and LTA also need <see cref="Revocation"/>.
    /// </summary>
    public AdesLevel Level { get; init; } = AdesLevel.BB;

    /// <summary>
    /// Time-stamping authority, required for T, LT and LTA.
    /// </summary>
    public ITimestampClient? Timestamp { get; init; }

    /// <summary>Revocation source, required for LT and LTA.</summary>
    public IRevocationSource? Revocation { get; init; }

    /// <summary>Signing time.</summary>
    public DateTimeOffset? SigningTime { get; init; }

    /// <summary>
    /// <c>true</c>: detached signature (the content is not encapsulated).
    /// <c>false</c>: <c>eContent</c> is encapsulated in the <c>SignedData</c>.
    /// </summary>
    public bool Detached { get; init; }

    /// <summary>
    /// If <c>true</c>, every certificate of the path must be covered by the revocation data.
    /// </summary>
    public bool RequireCompleteRevocation { get; init; }

    /// <summary>
    /// Same rules as the XAdES request, without the profile and signature identifier checks.
    /// </summary>
    internal void Validate()
    {
        // An explicit null passes the required modifier, so it is rejected here.
        ArgumentNullException.ThrowIfNull(Signer);
        if (!Enum.IsDefined(Level))
        {
            throw new ArgumentOutOfRangeException(nameof(Level), Level, "Unknown level.");
        }
        // Relies on AdesLevel values rising from B to LTA; without a timestamp, LT and LTA fail
        // here before the revocation check.
        if (Level >= AdesLevel.BT && Timestamp == null)
        {
            throw new ArgumentException($"{Level} needs a time-stamping authority (Timestamp).", nameof(Timestamp));
        }
        if (Level >= AdesLevel.BLT && Revocation == null)
        {
            throw new ArgumentException($"{Level} needs a revocation source (Revocation).", nameof(Revocation));
        }
    }
}
