using System.Collections.ObjectModel;

namespace Garrarix.Pdf.Licensing;

/// <summary>
/// What a licence says about itself, what it enables, and why it enables nothing when it is refused.
/// </summary>
public sealed class LicenseInfo
{
    internal LicenseInfo(LicenseSource source, string? sourcePath)
    {
        Source = source;
        SourcePath = sourcePath;
    }

    /// <summary>Where the licence came from.</summary>
    public LicenseSource Source { get; }

    /// <summary>The file the licence was read from, when it came from one.</summary>
    public string? SourcePath { get; }

    /// <summary>How the licence was sold; <see cref="LicenseKind.None"/> when no licence was recognised.</summary>
    public LicenseKind Kind { get; init; }

    /// <summary>The licence's serial number, in lower-case hexadecimal.</summary>
    public string? Id { get; init; }

    /// <summary>The first eight digits of the serial number, as messages name the licence.</summary>
    public string ShortId => Id is null ? "(no id)" : Id.Length > 8 ? Id[..8] : Id;

    /// <summary>The SHA-256 fingerprint of the licence certificate, as <c>sha256:</c> and hexadecimal.</summary>
    public string? Fingerprint { get; init; }

    /// <summary>Who the licence was issued to.</summary>
    public string? Licensee { get; init; }

    /// <summary>The project an open-source licence is for.</summary>
    public LicenseProject? Project { get; init; }

    /// <summary>The edition the licence names.</summary>
    public string? Edition { get; init; }

    /// <summary>The app id the licence is bound to; null when it fits any application.</summary>
    public string? AppId { get; init; }

    /// <summary>The features the licence names. They are enabled only while <see cref="IsValid"/> holds.</summary>
    public ReadOnlyCollection<LicensedFeature> Features { get; init; } = ReadOnlyCollection<LicensedFeature>.Empty;

    /// <summary>The last day of updates, as issued.</summary>
    public DateOnly? UpdatesUntil { get; init; }

    /// <summary>The releases the licence delivers; null when it delivers every release.</summary>
    internal IReadOnlyList<ReleaseDelivery>? Deliveries { get; init; }

    /// <summary>The application identities the licence is bound to; null when it is bound to none.</summary>
    internal IReadOnlyList<AppIdentity>? BoundIdentities { get; init; }

    /// <summary>The preview entitlements of a prerelease licence; null for a normal licence.</summary>
    internal IReadOnlyList<PreviewEntitlement>? Preview { get; init; }

    /// <summary>When the licence certificate becomes valid.</summary>
    public DateTimeOffset? ValidFrom { get; init; }

    /// <summary>When the licence certificate ends; for a trial, when the trial ends.</summary>
    public DateTimeOffset? ValidUntil { get; init; }

    /// <summary>Why the licence is refused; <see cref="LicenseProblem.None"/> when it is in force.</summary>
    public LicenseProblem ProblemKind { get; init; }

    /// <summary>The sentences that say why the licence is refused, and what to do.</summary>
    public IReadOnlyList<string> ProblemLines { get; init; } = [];

    /// <summary>Sentences about a licence in force that the application should still show.</summary>
    public IReadOnlyList<string> WarningLines { get; init; } = [];

    /// <summary>Whether the licence is in force.</summary>
    public bool IsValid => ProblemKind is LicenseProblem.None;

    /// <summary>Why the licence is refused, in one text; null when it is in force.</summary>
    public string? Problem => IsValid ? null : string.Join(' ', ProblemLines);

    /// <summary>The state of the licence in one text.</summary>
    public override string ToString() => IsValid
        ? $"Licence {ShortId} ({Licensee}), {Kind}: {string.Join(", ", Features)}."
        : Problem ?? string.Empty;
}
