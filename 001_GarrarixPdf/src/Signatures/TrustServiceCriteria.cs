using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Garrarix.Pdf.Signatures;

/// <summary>
/// The acceptance criteria for certificates issued by one qualified trust service, per `2.2.5.7`: the
/// <c>Assert</c> that says how the disjoint criteria are combined, the
/// <see cref="KeyUsages">key usage settings</see> a certificate may be collectively subject to, the
/// <see cref="PolicySets">qualifying policy sets</see>, <see cref="Nested">criteria for expected
/// intermediate issuers</see> ("if any part of the chain matches the criteria entry, the chain is
/// considered to satisfy the criteria"), and any criteria outside that group (clause 11.5.6,
/// <see cref="HasOtherCriteria">Other criteria</see>).
/// </summary>
/// <param name="Assert">"How to combine the set of criteria listed within the TSEntry."</param>
/// <remarks>
/// "Each referenced subset may contain one or more instances of the <c>TSPKeyUsage</c>,
/// <c>TSPPolicySet</c>, and/or <c>TrustedServiceSupplyPoints</c> (clause 11.5.6, <i>Other
/// criteria</i>) entries. ... key usage bits—if more than one key usage instance is present, then the
/// union of key usage settings shall apply. ... If the acceptance criteria for a given trusted list
/// contains more than one policy set, then the policy OID shall match at least one of the policy sets
/// in the list." Anything else found in a criteria element—<c>TSLPolicy</c>, a service-type
/// certificate extension, validity ranges, name constraints, and so on—is "Other criteria": "are not
/// yet defined and shall only allow/never allow" (clause 11.5.6). <c>Assert="none"</c> is the
/// counterpart of "shall only allow" (it flips other criteria so that nothing is allowed through this
/// entry); <c>all</c> and <c>atLeastOne</c> treat an unevaluable criterion as not matched. The
/// parsing lives in <see cref="TrustedList"/>.
/// </remarks>
public sealed record TrustServiceCriteria(TrustServiceCriteriaAssert Assert)
{
    /// <summary>
    /// The <c>TSPKeyUsage</c> entries in a <c>TrustedServiceSupplyPoints</c> group: one bitset per
    /// instance. Each bit in an instance is "a disjoint criterion against which a component of a
    /// certificate's key usage settings shall be checked" (ETSI TS 119 615 V1.2.1 § 11.5.7.2). An
    /// empty list imposes no key usage criterion. Bit names: digitalSignature, nonRepudiation (also
    /// read as contentCommitment), keyEncipherment, dataEncipherment, keyAgreement, keyCertSign,
    /// crlSign, encipherOnly, decipherOnly. "The union of key usage settings shall apply."
    /// </summary>
    public IReadOnlyList<IReadOnlyDictionary<string, bool>> KeyUsages { get; init; } = [];

    /// <summary>
    /// The <c>TSPPolicySet</c> entries: each is the set of policy OIDs acceptable at this level, "all
    /// of which apply to only one qualifying policy" (clause 5.5.7.2) — so at least one set must be
    /// satisfied, and within a set the certificate carries a policy OID in it; the certificate's
    /// <c>certificatePolicies</c> extension shall be present and non-empty (clause 5.5.7.2).
    /// </summary>
    public IReadOnlyList<IReadOnlyList<string>> PolicySets { get; init; } = [];

    /// <summary>
    /// "At least one acceptance criteria contained in the referenced Nested set shall be <c>TRUE</c>
    /// (as evaluated recursively)" (<c>TSPSet</c>, clause 5.5.7.2): a CA certificate may be on a chain
    /// for a signer certificate satisfying these criteria, relevant when the signing certificate is
    /// not issued by the certificate holding the certificate-issuer service extension.
    /// </summary>
    public IReadOnlyList<TrustServiceCriteria> Nested { get; init; } = [];

    /// <summary>Whether a criteria element carried criteria outside this model (for example <c>TSLPolicy</c>).</summary>
    public bool HasOtherCriteria { get; init; }

    /// <summary>
    /// Whether <paramref name="certificate"/> satisfies these criteria, the combination following
    /// <see cref="Assert"/>: "all" — every entry shall be met (with "none" as the flip side — other
    /// criteria may only have been allowed through on the strength of other entries too, or not at
    /// all); "atLeastOne" — at least one entry shall be met, which "invalidate[s] any criteria read
    /// within the certificates extension itself" of the certificate when it matches none (clause
    /// 11.5.4's <i>capture certificates extensions within trusted lists</i>).
    /// </summary>
    [System.Runtime.Versioning.UnsupportedOSPlatform("browser")]
    public bool Matches(X509Certificate2 certificate)
    {
        ArgumentNullException.ThrowIfNull(certificate);
        var policies = PdfCertificatePolicyInfo.Read(certificate).Policies;
        var usage = KeyUsageOf(certificate);
        var results = new List<bool>();
        // Each instance yields one result, true only when every listed bit equals its expected
        // value. When the key usage extension is absent or unreadable, any instance with at least
        // one bit fails. An empty instance passes, because All over no bits is true.
        results.AddRange(KeyUsages.Select(bits => bits.All(bit => usage is { } flags && HasBit(flags, bit.Key) == bit.Value)));
        // A set matches when the certificate carries any one of its OIDs, so an empty set never
        // matches.
        results.AddRange(PolicySets.Select(set => set.Any(policies.Contains)));
        // Nested criteria are tested against this same certificate, recursing as deep as the
        // nesting goes.
        results.AddRange(Nested.Select(nested => nested.Matches(certificate)));
        if (HasOtherCriteria)
        {
            // Other criteria cannot be evaluated, so they count as one unmatched entry. Under All
            // this fails the whole check; under AtLeastOne another entry must match.
            results.Add(false);
        }
        // With no entries at all, All and None return true and AtLeastOne returns false. None also
        // rejects whenever other criteria were present, whatever the other results are.
        return Assert switch
        {
            TrustServiceCriteriaAssert.AtLeastOne => results.Any(static r => r),
            TrustServiceCriteriaAssert.None => !HasOtherCriteria && !results.Any(static r => r),
            _ => results.All(static r => r),
        };
    }

    [System.Runtime.Versioning.UnsupportedOSPlatform("browser")]
    private static X509KeyUsageFlags? KeyUsageOf(X509Certificate2 certificate)
    {
        var extension = certificate.Extensions["2.5.29.15"];
        if (extension is null)
        {
            return null;
        }
        try
        {
            // The typed extension is rebuilt from the raw one to decode its bits. A malformed
            // encoding throws and is treated like an absent extension.
            return new X509KeyUsageExtension(extension, extension.Critical).KeyUsages;
        }
        catch (CryptographicException)
        {
            return null;
        }
    }

    /// <summary>
    /// contentCommitment and nonRepudiation name the same bit. An unknown name reads as unset, so
    /// it passes when expected false and fails when expected true.
    /// </summary>
    private static bool HasBit(X509KeyUsageFlags flags, string name) => name switch
    {
        "digitalSignature" => flags.HasFlag(X509KeyUsageFlags.DigitalSignature),
        "contentCommitment" or "nonRepudiation" => flags.HasFlag(X509KeyUsageFlags.NonRepudiation),
        "keyEncipherment" => flags.HasFlag(X509KeyUsageFlags.KeyEncipherment),
        "dataEncipherment" => flags.HasFlag(X509KeyUsageFlags.DataEncipherment),
        "keyAgreement" => flags.HasFlag(X509KeyUsageFlags.KeyAgreement),
        "keyCertSign" => flags.HasFlag(X509KeyUsageFlags.KeyCertSign),
        "crlSign" => flags.HasFlag(X509KeyUsageFlags.CrlSign),
        "encipherOnly" => flags.HasFlag(X509KeyUsageFlags.EncipherOnly),
        "decipherOnly" => flags.HasFlag(X509KeyUsageFlags.DecipherOnly),
        _ => false,
    };

    /// <summary>Reads the <c>Assert</c> attribute of a <c>TrustedServiceSupplyPoints</c> element (clause 5.5.7.2).</summary>
    internal static TrustServiceCriteriaAssert ParseAssert(string value) => value switch
    {
        "atLeastOne" => TrustServiceCriteriaAssert.AtLeastOne,
        "none" => TrustServiceCriteriaAssert.None,
        _ => TrustServiceCriteriaAssert.All,
    };
}
