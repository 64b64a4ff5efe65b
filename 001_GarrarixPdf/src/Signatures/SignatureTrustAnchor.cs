using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;

namespace Garrarix.Pdf.Signatures;

/// <summary>
/// A root in a jurisdiction's trust list that this reader treats as qualified for
/// the purpose of validating signatures made within that jurisdiction.
/// </summary>
/// <param name="Certificate">the root certificate itself.</param>
/// <param name="Jurisdiction">the jurisdiction we attribute signatures made under it
/// to (our jurisdiction vocabulary, not the trust list's country codes).</param>
public sealed record SignatureTrustAnchor(X509Certificate2 Certificate, string Jurisdiction)
{
    /// <summary>true if this service is a qualified one — i.e. it can issue qualified
    /// certificates.</summary>
    public bool Qualified { get; init; } = true;

    /// <summary>
    /// Whether certificates under this service must carry the QC compliance statement.
    /// </summary>
    public bool RequiresQcCompliance { get; init; }

    /// <summary>the service's name in the trust list, if known.</summary>
    public string? Name { get; init; }

    /// <summary>the service type identifier (ETSI TS 119 612 §5.5.6).</summary>
    public string? ServiceType { get; init; }

    /// <summary>the status periods of the service in the trust list. Empty when no
    /// history is known.</summary>
    public IReadOnlyList<TrustServiceStatusPeriod> StatusHistory { get; init; } = [];

    /// <summary>the EUMS additional qualifiers for certificates issued by this service.</summary>
    public IReadOnlyList<TrustServiceQualification> Qualifications { get; init; } = [];

    /// <summary>additional non-qualifier service information for the default period.</summary>
    public IReadOnlyList<string> AdditionalServiceInformation { get; init; } = [];

    /// <summary>Every additional qualifier whose certificate criteria match the given
    /// certificate.</summary>
    [UnsupportedOSPlatform("browser")]
    public IReadOnlyList<string> QualifiersFor(X509Certificate2 certificate) =>
        Qualifiers(Qualifications, certificate);

    /// <summary>As <see cref="QualifiersFor(X509Certificate2)"/>, but with the qualifier set
    /// that was in force when the signature was created: a service can move between
    /// qualifiers over its life and an old signature is judged by what applied then, not
    /// now. Falls back to the current set where there is no history to consult.</summary>
    [UnsupportedOSPlatform("browser")]
    public IReadOnlyList<string> QualifiersFor(X509Certificate2 certificate, DateTimeOffset time) =>
        Qualifiers(PeriodAt(time)?.Qualifications ?? Qualifications, certificate);

    /// <summary>The additional info in force when the signature was created.</summary>
    public IReadOnlyList<string> AdditionalServiceInformationAt(DateTimeOffset time) =>
        PeriodAt(time)?.AdditionalServiceInformation ?? AdditionalServiceInformation;

    /// <summary>
    /// Whether the service was an approved qualified service when <paramref name="time"/>
    /// fell. Qualified timestamps depend on this, not merely on the current list entry.
    /// </summary>
    public bool IsQualifiedAt(DateTimeOffset time) =>
        Qualified && (StatusHistory.Count == 0 || StatusHistory.Any(p => p.IsApproved && p.Covers(time)));

    /// <summary>
    /// Only qualifications whose criteria match the certificate contribute. Duplicate qualifiers
    /// are removed with ordinal comparison, keeping the first occurrence in list order. The result
    /// is empty, not null, when nothing matches.
    /// </summary>
    [UnsupportedOSPlatform("browser")]
    private static List<string> Qualifiers(
        IReadOnlyList<TrustServiceQualification> qualifications,
        X509Certificate2 certificate) =>
        [.. qualifications.Where(q => q.Criteria.Matches(certificate))
            .SelectMany(q => q.Qualifiers)
            .Distinct(System.StringComparer.Ordinal)];

    /// <summary>
    /// Where several periods cover the time, the one listed last wins. Null when no period covers
    /// it, including when the history is empty, and callers then fall back to the service-level
    /// sets. A covering period whose own list is null also falls back to them.
    /// </summary>
    private TrustServiceStatusPeriod? PeriodAt(DateTimeOffset time) =>
        StatusHistory.LastOrDefault(p => p.Covers(time));
}

/// <summary>One status interval in a trusted-list service.</summary>
/// <param name="Status">the ETSI service status URI.</param>
/// <param name="Start">when the status applies from.</param>
/// <param name="End">when the status stopped applying, exclusive; null is still current.</param>
public sealed record TrustServiceStatusPeriod(
    string Status,
    DateTimeOffset Start,
    DateTimeOffset? End)
{
    /// <summary>
    /// Exact, case-sensitive match on these four status URIs. Any other status, including an
    /// unrecognised or differently cased one, counts as not approved and so fails IsQualifiedAt for
    /// times it covers.
    /// </summary>
    public bool IsApproved => Status is
        "http://uri.etsi.org/TrstSvc/TrustedList/Svcstatus/granted" or
        "http://uri.etsi.org/TrstSvc/TrustedList/Svcstatus/accredited" or
        "http://uri.etsi.org/TrstSvc/TrustedList/Svcstatus/undersupervision" or
        "http://uri.etsi.org/TrstSvc/TrustedList/Svcstatus/supervisionincessation";

    /// <summary>
    /// Half-open interval [Start, End): an instant equal to End is not covered, so a following
    /// period that starts at that instant is the only one that matches it. A null End leaves the
    /// period open-ended. DateTimeOffset compares UTC instants, so differing offsets do not affect
    /// the result.
    /// </summary>
    public bool Covers(DateTimeOffset time) =>
        time >= Start && (End is not { } end || time < end);

    /// <summary>The EUMS additional qualifiers for certificates from this service
    /// within this status period; null if not recorded for this period.</summary>
    public IReadOnlyList<TrustServiceQualification>? Qualifications { get; init; }

    /// <summary>Additional non-qualifier service information for this period; null if
    /// not recorded for this period.</summary>
    public IReadOnlyList<string>? AdditionalServiceInformation { get; init; }
}

/// <summary>The level of regulatory standing a signature is made with (eIDAS).</summary>
/// <param name="Jurisdiction">the jurisdiction the qualification applies in.</param>
/// <param name="Qualified">whether that was the qualified level.</param>
/// <param name="Anchor">the trust anchor the chain reached.</param>
public sealed record SignatureQualification(string Jurisdiction, bool Qualified, string Anchor)
{
    /// <summary>the standing level asserted in the signing certificate's QCStatements:
    /// one of esig, eseal, web or pseal.</summary>
    public string? Type { get; init; }

    /// <summary>true if the private key also remained under the control of the
    /// entity named in the signing certificate (unasserted, hence the nullable).</summary>
    public bool? OnQualifiedDevice { get; init; }
}
