using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Text;

namespace Garrarix.Pdf.Licensing;

/// <summary>Turns bytes and two certificates into a <see cref="LicenseState"/>, with no I/O and no clock of its own.</summary>
internal static class LicenseVerifier
{
    /// <summary>The largest input that can possibly be a licence.</summary>
    public const int MaxInputLength = 64 * 1024;

    /// <summary>The key usage bit that lets a certificate sign other certificates.</summary>
    private const int KeyCertSignBit = 1 << 5;

    /// <summary>The key usage bit that lets a certificate sign data.</summary>
    private const int DigitalSignatureBit = 1 << 0;

    /// <summary>There is no licence to read.</summary>
    public static LicenseState NotFound() => new LicenseState(0, new LicenseInfo(LicenseSource.None, null) { ProblemKind = LicenseProblem.NotFound, ProblemLines = ["No licence was found."] }, null);

    /// <summary>The file could not be read at all.</summary>
    public static LicenseState Unreadable(LicenseSource source, string path, string reason)
        => new LicenseState(0, new LicenseInfo(source, path) { ProblemKind = LicenseProblem.Unreadable, ProblemLines = [$"The licence file {path} cannot be read: {reason}"] }, null);

    /// <summary>Verifies the bytes that were read, with the signer keys and the time that were asked for.</summary>
    /// <remarks>
    /// <paramref name="path"/> is where the bytes came from, for the messages.
    /// </remarks>
    public static LicenseState Verify(ReadOnlySpan<byte> input, LicenseSource source, string? path = null, LicenseEnvironment? environment = null)
    {
        environment ??= License.Environment;
        // The size check runs before any parsing, so an oversized input is refused as damaged
        // without being read. A file of exactly 65,536 bytes still goes on.
        if (input.Length > MaxInputLength) return Damaged(source, path, "The input is too large to be a licence file.");

        LicenseCertificate licence, issuing;
        string fingerprint;
        LicenseData data;
        LicenseInfo info;
        (LicenseProblem Kind, string[] Lines)? refusal;
        try
        {
            // ReadCertificates stops after three, so a file with a third certificate gives a count
            // of 3. It is refused the same way as a file with only one.
            var certificates = LicenseInput.ReadCertificates(input);
            if (certificates.Count != 2)
                return Damaged(source, path, "A licence file holds two certificates: the licence and its issuing certificate.");

            // The order in the file decides the roles: the first certificate is the licence and
            // the second is the issuing one.
            licence = LicenseCertificate.Read(certificates[0]);
            issuing = LicenseCertificate.Read(certificates[1]);
            // LicenseData is only read once the licence extension is known to be present.
            if (licence.LicenseExtension is not { } data_) return Damaged(source, path, "The first certificate is not an Garrarix.PDF licence.");
            data = LicenseData.Read(data_);
        }
        catch (Exception e) when (e is AsnContentException or FormatException or CryptographicException or DecoderFallbackException or ArgumentException or OverflowException or InvalidOperationException)
        {
            // Only the listed parse exceptions become a Damaged state, with their message shown to
            // the user. Any other exception leaves Verify.
            return Damaged(source, path, $"The file is not a valid licence: {e.Message}");
        }

        // The fingerprint covers the licence certificate's encoded bytes, and the revocation lists
        // are matched against it.
        fingerprint = Fingerprint(licence.Encoded.Span);
        // The identity is built before the checks so that a refusal can still show it. Bit n of
        // data.Features enables the feature whose value is n: Features = 0b101 enables the
        // features with values 0 and 2.
        info = new(source, path)
        {
            Kind = data.Kind, Id = licence.Serial,
            Fingerprint = fingerprint,
            Licensee = licence.Organization ?? licence.CommonName,
            Project = data.Project, Edition = data.Edition, AppId = data.AppId,
            Features = new(LicensedFeatures.All.Where(f => (data.Features & (1UL << (int)f)) != 0).ToList()),
            UpdatesUntil = data.UpdatesUntil,
            Deliveries = data.Deliveries,
            BoundIdentities = data.AppIdentities,
            Preview = data.Preview,
            ValidFrom = licence.NotBefore, ValidUntil = licence.NotAfter,
        };

        // Check returns null only when every check passes.
        refusal = Check(licence, issuing, data, fingerprint, info, environment);
        // Only a trial carries an end time in the state. Every other kind gets null.
        if (refusal is not { } why)
            return new LicenseState(data.Features, info, data.Kind is LicenseKind.Trial ? licence.NotAfter : null);

        // A refusal keeps the recognised identity, so it can be shown next to the reason. A trial that has
        // not started yet also carries the state it will have once it does.
        var state = new LicenseState(0, WithProblem(info, why.Kind, why.Lines), null);
        // For a trial that has not started, Started holds the state with its features, and
        // TrialStart says when that state applies.
        return why.Kind is not LicenseProblem.TrialNotStarted
            ? state
            : state with { TrialStart = licence.NotBefore, Started = new LicenseState(data.Features, info, licence.NotAfter) };
    }

    /// <summary>Narrows <paramref name="state"/> to the licence for <paramref name="appId"/>.</summary>
    /// <remarks>
    /// A licence bound to another application enables no features here. A licence that is already refused
    /// for another reason than a trial that has not started is left as it is.
    /// </remarks>
    public static LicenseState ForApp(LicenseState state, string appId)
    {
        var info = state.Info;
        var bound = info.AppId;
        // A licence with no bound AppId fits any application. A state already refused for another
        // reason keeps that reason. The comparison is ordinal, so "App" and "app" do not match.
        return bound is null
            || info.ProblemKind is not (LicenseProblem.None or LicenseProblem.TrialNotStarted)
            || string.Equals(bound, appId, StringComparison.Ordinal)
            ? state
            : new LicenseState(0, WithProblem(info, LicenseProblem.AppIdMismatch, LicenseMessages.AppIdMismatch(info, appId)), null);
    }

    /// <summary>The SHA-256 of the DER bytes, as lower-case hex with a <c>sha256:</c> prefix.</summary>
    public static string Fingerprint(ReadOnlySpan<byte> der) => "sha256:" + Convert.ToHexStringLower(SHA256.HashData(der));

    /// <summary>
    /// The order of the checks decides which refusal is reported when several apply: structure,
    /// then signature, trust, revocation, binding, preview, and dates.
    /// </summary>
    private static (LicenseProblem Kind, string[] Lines)? Check(
        LicenseCertificate licence, LicenseCertificate issuing, LicenseData data, string fingerprint,
        LicenseInfo info, LicenseEnvironment environment)
    {
        // Before anything that depends on the version.
        if (environment.Release.Fault is { } fault) return (LicenseProblem.ReleaseMetadata, [fault]);

        // This line names where the file was found. It leads the structural, trust and revocation
        // refusals, but not the trial refusals.
        var at = LicenseMessages.FoundIn(info.Source, info.SourcePath);
        string? fact = null;

        // Only the first structural fact that fails is reported.
        if (licence.IsAuthority) fact = "The licence certificate must not be a certificate authority.";
        else if ((licence.UnknownCriticalExtension ?? issuing.UnknownCriticalExtension) is { } unknown) fact = $"A certificate has the critical extension {unknown}, which this release does not know.";
        else if (!(issuing.HasBasicConstraints && issuing.IsAuthority && (issuing.KeyUsage is not { } u || (u & KeyCertSignBit) != 0)))
            fact = "The second certificate is not an issuing certificate.";
        else if (licence.KeyUsage is { } lu && lu != DigitalSignatureBit)
            fact = "The licence certificate allows a key usage other than signing.";
        else if (!licence.Issuer.Span.SequenceEqual(issuing.Subject.Span))
            fact = "The licence was not issued by the issuing certificate that comes with it.";

        // Structural faults are reported as Damaged before any signature is verified.
        if (fact is not null) return (LicenseProblem.Damaged, [at, fact]);

        var fileFact = "Its signature does not match: the file was changed, or it was not issued for Garrarix.PDF.";
        // The licence signature is checked with the key of the issuing certificate it comes with.
        // That key counts only because the next check ties the issuing certificate to a root.
        if (!Ed25519.Verify(issuing.PublicKey.Span, licence.SignedPart.Span, licence.Signature.Span))
            return (LicenseProblem.SignatureMismatch, [at, fileFact]);

        // One root that verifies the issuing certificate is enough. An empty Roots list refuses
        // every licence.
        if (!environment.Roots.Any(root => Ed25519.Verify(root.PublicKey, issuing.SignedPart.Span, issuing.Signature.Span)))
            return (LicenseProblem.NotTrusted, [at, $"It was not issued under a root key that this release trusts."]);

        // Only the licence's NotBefore is compared, with both bounds inclusive. The licence may
        // end after its issuing certificate does.
        if (licence.NotBefore < issuing.NotBefore || licence.NotBefore > issuing.NotAfter)
            return (LicenseProblem.NotTrusted, [at, "It is dated outside the validity of its issuing certificate."]);

        // Revocation comes after the signature and trust checks, so only a genuine licence is
        // reported as withdrawn.
        if (environment.Revocations.RevokedLicenses.Contains(fingerprint))
            return (LicenseProblem.Revoked, [at, "This licence was withdrawn. Ask for a replacement."]);

        // The signer is matched by the fingerprint of the issuing public key info, so every
        // certificate with that key counts as withdrawn. KeepLicenses lists the licences under a
        // withdrawn key that still pass.
        if (environment.Revocations.RevokedSigners.TryGetValue(Fingerprint(issuing.PublicKeyInfo.Span), out var signer)
            && !signer.KeepLicenses.Contains(fingerprint))
            return (LicenseProblem.SignerWithdrawn, [at, "This licence was signed by a withdrawn key. Ask for a replacement."]);

        // A licence that is bound to application identities runs only where the environment reports them.
        if (data.AppIdentities is { } expected)
        {
            // The environment is asked for identities only when the licence is bound to some.
            var actual = environment.GetAppIdentities();
            if (!AppIdentities.Satisfies(expected, actual))
                return (LicenseProblem.AppIdentityMismatch, LicenseMessages.AppIdentityMismatch(info, expected, actual));
        }

        // A prerelease build runs only under a preview licence that matches it, and a release build under none.
        if (environment.Release.IsPrerelease
                ? data.Preview is not { } preview || !PreviewEntitlement.Matches(preview, environment.Release)
                : data.Preview is not null)
            return (LicenseProblem.PreviewMismatch, LicenseMessages.PreviewMismatch(info, environment.Release));

        // A trial is judged by its dates alone. Update coverage and deliveries are not checked for
        // it.
        if (data.Kind is LicenseKind.Trial)
        {
            // The time comes from the environment's clock. At the NotAfter instant itself the
            // trial has already ended.
            var now = environment.Clock.GetUtcNow();
            // A trial runs from NotBefore up to, but not including, NotAfter.
            if (now < licence.NotBefore)
                return (LicenseProblem.TrialNotStarted, [LicenseMessages.TrialNotStarted(licence.NotBefore)]);
            if (now >= licence.NotAfter)
                return (LicenseProblem.TrialEnded, [LicenseMessages.TrialEnded(licence.NotAfter)]);

            return null;
        }

        // Past the trial branch the clock is not read. A release with no line date accepts the
        // licence without checking coverage or deliveries.
        if (environment.Release.LineDate is not { } releaseDate) return null;
        // UpdatesUntil is exclusive: a release dated exactly on it is not covered.
        if (releaseDate >= data.UpdatesUntil) return (LicenseProblem.NotCovered, LicenseMessages.NotCovered(info, environment.Release));

        // Null deliveries means any version is delivered.
        if (data.Deliveries is { } deliveries && !IsDelivered(deliveries, environment.Release.Version))
            return (LicenseProblem.NotDelivered, LicenseMessages.NotDelivered(info, environment.Release.Version));

        return null;
    }

    /// <summary>
    /// A version that does not parse into major, minor and patch counts as not delivered.
    /// </summary>
    private static bool IsDelivered(IReadOnlyList<ReleaseDelivery> deliveries, string version)
        => ReleaseDelivery.ParseVersion(version) is (var major, var minor, { } patch)
            && ReleaseDelivery.Holds(deliveries, major, minor, patch);

    /// <summary>
    /// The same licence, refused because its trial has ended. Built from what the state already holds, so
    /// nothing on disk is read again.
    /// </summary>
    public static LicenseState TrialEnded(LicenseState state) => new LicenseState(0, WithProblem(state.Info, LicenseProblem.TrialEnded,
        [LicenseMessages.TrialEnded(state.TrialEnd ?? state.Info.ValidUntil.GetValueOrDefault())]), null);

    /// <summary>The in-browser refusal, for every licence.</summary>
    public static LicenseState InBrowser(LicenseState state) => new LicenseState(0, WithProblem(state.Info, LicenseProblem.Browser,
        [$"Locked features do not run in a browser, under any licence."]), null);

    /// <summary>The whole file is to be refused, so the fields it gave are not believed either.</summary>
    private static LicenseState Damaged(LicenseSource source, string? path, string reason)
        => new LicenseState(0, new LicenseInfo(source, path) { ProblemKind = LicenseProblem.Damaged,
            ProblemLines = [LicenseMessages.FoundIn(source, path), reason] }, null);

    /// <summary>Replaces the problem on a recognised identity, which is what the second refusal looks like.</summary>
    internal static LicenseInfo WithProblem(LicenseInfo info, LicenseProblem kind, string[] lines) => new(info.Source, info.SourcePath)
    { Kind = info.Kind, Id = info.Id,
        Fingerprint = info.Fingerprint, Licensee = info.Licensee, Project = info.Project, Edition = info.Edition, AppId = info.AppId,
        Features = info.Features, UpdatesUntil = info.UpdatesUntil, Deliveries = info.Deliveries,
        BoundIdentities = info.BoundIdentities, Preview = info.Preview, ValidFrom = info.ValidFrom, ValidUntil = info.ValidUntil,
        ProblemKind = kind, ProblemLines = lines, WarningLines = info.WarningLines };

    /// <summary>The same state, with one more warning line.</summary>
    internal static LicenseInfo WithWarning(LicenseInfo info, string warning) => new(info.Source, info.SourcePath)
    { Kind = info.Kind, Id = info.Id,
        Fingerprint = info.Fingerprint, Licensee = info.Licensee, Project = info.Project, Edition = info.Edition, AppId = info.AppId,
        Features = info.Features, UpdatesUntil = info.UpdatesUntil, Deliveries = info.Deliveries,
        BoundIdentities = info.BoundIdentities, Preview = info.Preview, ValidFrom = info.ValidFrom, ValidUntil = info.ValidUntil,
        ProblemKind = info.ProblemKind, ProblemLines = info.ProblemLines,
        WarningLines = [.. info.WarningLines, warning] };
}
