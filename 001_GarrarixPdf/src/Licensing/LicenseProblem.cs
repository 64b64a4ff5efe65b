namespace Garrarix.Pdf.Licensing;

/// <summary>
/// Why a licence enables nothing; <see cref="None"/> for a licence that is in force.
/// </summary>
public enum LicenseProblem
{
    /// <summary>The licence is in force.</summary>
    None,

    /// <summary>No licence was found.</summary>
    NotFound,

    /// <summary>The licence file could not be read.</summary>
    Unreadable,

    /// <summary>The text is not a licence, or not a whole one.</summary>
    Damaged,

    /// <summary>The licence signature does not match its contents.</summary>
    SignatureMismatch,

    /// <summary>The licence was not issued under a root this release trusts.</summary>
    NotTrusted,

    /// <summary>The licence was withdrawn.</summary>
    Revoked,

    /// <summary>The key that signed the licence was withdrawn.</summary>
    SignerWithdrawn,

    /// <summary>The process does not present an application identity the licence is bound to.</summary>
    AppIdentityMismatch,

    /// <summary>The licence is bound to another app id.</summary>
    AppIdMismatch,

    /// <summary>A prerelease build without a matching preview licence, or a preview licence on a stable build.</summary>
    PreviewMismatch,

    /// <summary>The trial has not started yet.</summary>
    TrialNotStarted,

    /// <summary>The trial has ended.</summary>
    TrialEnded,

    /// <summary>The licence's updates ended before this release line started.</summary>
    NotCovered,

    /// <summary>The licence names the releases it delivers, and this one is not among them.</summary>
    NotDelivered,

    /// <summary>A replacement licence is not newer than the licence in use.</summary>
    NotNewer,

    /// <summary>The build's own release stamp is faulty.</summary>
    ReleaseMetadata,

    /// <summary>Locked features do not run in a browser.</summary>
    Browser
}
