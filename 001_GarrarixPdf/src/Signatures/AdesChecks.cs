/*
 * Collects a signature's embedded certificates, CRLs and OCSP responses into a shared pool, then
 * answers chain, time-stamp and revocation questions against it. CheckChain either runs the nested
 * PathSearch over the configured anchors or falls back to an X509Chain on the system store.
 * Accepted paths go into _paths and policy outcomes into _policyTreeMet. CheckTimestamp records
 * each accepted token's authority. HasRevocationForPaths and PolicyProblems read that state, so
 * they only see what CheckChain and CheckTimestamp have already run on.
 */
using System.Security.Cryptography.X509Certificates;

namespace Garrarix.Pdf.Signatures;

/// <summary>The certificate and revocation machinery behind the ETSI validation profile.</summary>
[System.Runtime.Versioning.UnsupportedOSPlatform("browser")]
internal sealed class AdesChecks
{
    /// <summary>The most time-stamps read from one signature.</summary>
    public const int MaxTimestamps = 8;

    /// <summary>
    /// Serves two limits: PathSearch fails a path of more than 16 certificates, and the pool walk
    /// in HasRevocationForPaths takes at most 17 steps.
    /// </summary>
    private const int MaxPathLength = 16;

    private readonly AdesValidationOptions _options;
    /// <summary>
    /// Only decodable CRLs, taken from at most the first 128 blobs given.
    /// </summary>
    private readonly List<CrlInfo> _crls = new();
    /// <summary>
    /// Only decodable OCSP responses, from at most the first 128 blobs.
    /// </summary>
    private readonly List<OcspInfo> _ocsps = new();
    /// <summary>
    /// Authorities of accepted signature time-stamps, each kept once.
    /// </summary>
    private readonly List<X509Certificate2> _timestampAuthorities = new();
    // Archive time-stamp authorities with the times of their tokens; see HasRevocationForPaths.
    private readonly List<(X509Certificate2 Certificate, DateTimeOffset Token)> _archiveAuthorities = new();
    // The path each certificate's chain was built over, for the revocation check of HasRevocationForPaths.
    private readonly Dictionary<string, List<X509Certificate2>> _paths = new(StringComparer.Ordinal);
    // Signers whose policy tree survived.
    private readonly HashSet<string> _policyTreeMet = new(StringComparer.Ordinal);

    public AdesChecks(AdesValidationOptions options,
        IEnumerable<X509Certificate2> embedded,
        IEnumerable<byte[]> crls,
        IEnumerable<byte[]> ocsps)
    {
        _options = options;
        Pool.AddRange(embedded);
        // A null ExtraCertificates adds nothing.
        Pool.AddRange(options.ExtraCertificates ?? System.Array.Empty<X509Certificate2>());
        foreach (var raw in crls.Take(128))
        {
            var crl = CrlInfo.TryDecode(raw);
            if (crl is not null) _crls.Add(crl);
        }
        foreach (var raw in ocsps.Take(128))
        {
            var response = OcspInfo.TryDecode(raw);
            if (response is null) continue;
            _ocsps.Add(response);
            // Certificates carried inside each response join the pool, so the signature checks
            // that search Pool.All can use them.
            Pool.AddEncoded(response.Certificates);
        }
    }

    /// <summary>
    /// Grows over the object's life: CheckChain adds anchors and roots, and CheckTimestamp adds
    /// each token's certificates.
    /// </summary>
    public CertificatePool Pool { get; } = new();

    /// <summary>Whether any revocation data was presented, valid or not.</summary>
    public bool HasRevocationData => _crls.Count > 0 || _ocsps.Count > 0;

    /// <summary>Builds the chain to a trust anchor.</summary>
    public (PdfCertificateTrust Trust, List<string> Problems, X509Certificate2? Issuer, List<SignatureQualification> Qualifications) CheckChain(
        X509Certificate2 certificate, DateTimeOffset time, string owner, List<string> weak,
        bool timestampAuthority = false)
    {
        var anchors = new List<SignatureTrustAnchor>();
        foreach (var anchor in _options.TrustAnchors ?? [])
        {
            // Every anchor certificate joins the pool, even one filtered out for this purpose, so
            // the search can still find it as an intermediate issuer.
            Pool.Add(anchor.Certificate);
            if (ServesPurpose(anchor, timestampAuthority)) anchors.Add(anchor);
        }
        // Bare roots are anchors for every purpose, but never qualified ones.
        foreach (var root in _options.TrustedRoots ?? [])
        {
            Pool.Add(root);
            anchors.Add(new SignatureTrustAnchor(root, string.Empty) { Qualified = false });
        }

        // Taken before the mode is chosen, so an issuer is returned even when chain checking is
        // off.
        var issuer = Pool.IssuerOf(certificate);

        // With chain checks off, only the algorithms of the pool-built chain are checked, and
        // nothing is stored in _paths or _policyTreeMet.
        if (!_options.CheckChain)
        {
            AlgorithmPolicy.CheckChain(Pool.ChainOf(certificate), owner, weak);
            return (PdfCertificateTrust.NotChecked, new List<string>(), issuer, new List<SignatureQualification>());
        }

        // The system store is used only when no anchor survives the purpose filter and no bare
        // roots are configured.
        return anchors.Count > 0
            ? CheckAgainstAnchors(certificate, anchors, time, owner, weak)
            : CheckAgainstSystem(certificate, time, owner, weak);
    }

    /// <summary>Decides whether a time-stamp certificate speaks for its clock.</summary>
    public (PdfCertificateTrust Trust, List<string> Problems) CheckTimestampAuthority(
        X509Certificate2 certificate, DateTimeOffset tokenTime, DateTimeOffset time, List<string> weak)
    {
        // The chain is checked at the given time, but validity, usage and revocation below are
        // judged at the token's time. Qualifications are dropped.
        var (trust, problems, issuer, _) = CheckChain(certificate, time, "TSA", weak, timestampAuthority: true);
        // The extended key usage must be present and marked critical. Without it the result is
        // Untrusted, whatever the chain gave.
        if (!CertificateChecks.HasExtendedKeyUsage(certificate, "1.3.6.1.5.5.7.3.8", critical: true))
        {
            problems.Add("NotValidForUsage: The certificate lacks the critical id-kp-timeStamping extended key usage of a TSA.");
            return (PdfCertificateTrust.Untrusted, problems);
        }
        // A TSA certificate must be valid when it issued the token, which need not be now.
        if (!CertificateChecks.IsValidAt(certificate, tokenTime))
        {
            problems.Add("NotTimeValid: The TSA certificate was not valid at the time in its token.");
            return (PdfCertificateTrust.Untrusted, problems);
        }
        // A TSA revoked by the time of its token cannot vouch for it.
        if (RevocationOf(certificate, issuer, tokenTime) == PdfRevocationStatus.Revoked)
        {
            return (PdfCertificateTrust.Untrusted, problems.Concat(["Revoked: The TSA certificate was revoked."]).ToList());
        }
        // Otherwise the chain result passes through, which may itself be NotChecked or Untrusted.
        return (trust, problems);
    }

    /// <summary>Validates a time-stamp token over the signature, returning its time on success.</summary>
    public DateTimeOffset? CheckTimestamp(byte[] encoded, ReadOnlySpan<byte> covered,
        DateTimeOffset? time, List<string> weak, List<string> problems, bool onArchive = false)
    {
        try
        {
            // Decoding failures are caught below.
            var token = TimestampToken.Decode(encoded);
            if (!token.Covers(covered))
            {
                problems.Add("Timestamp: The time-stamp does not cover the signature.");
                return null;
            }
            // The token's own certificates must be in the pool before Verify, which searches
            // Pool.All for the certificate that signed it.
            Pool.AddEncoded(token.SignedData.CertificateData);
            var authority = token.Verify(Pool.All);
            if (authority is null)
            {
                problems.Add("Timestamp: The time-stamp's own signature does not verify.");
                return null;
            }
            AlgorithmPolicy.CheckDigest(token.ImprintOid, "Timestamp", weak);
            // With no validation time given, the token's own time is used for the chain as well.
            var (trust, tsaProblems) = CheckTimestampAuthority(authority, token.Time, time ?? token.Time, weak);
            // NotChecked counts as accepted; only Untrusted rejects the token.
            if (trust != PdfCertificateTrust.Untrusted)
            {
                // Archive entries keep their token time and may repeat; signature authorities are
                // kept once.
                if (onArchive) _archiveAuthorities.Add((authority, token.Time));
                else if (!_timestampAuthorities.Contains(authority)) _timestampAuthorities.Add(authority);
                return token.Time;
            }
            problems.AddRange(tsaProblems.Select(p => "Timestamp: " + p));
            return null;
        }
        catch (Exception e) when (e is System.Security.Cryptography.CryptographicException
            or System.Formats.Asn1.AsnContentException)
        {
            // Only these two exception types are caught; any other propagates to the caller.
            problems.Add("Timestamp: The time-stamp token cannot be read.");
            return null;
        }
    }

    /// <summary>The revocation status of one certificate at a time.</summary>
    public PdfRevocationStatus RevocationOf(X509Certificate2 certificate, X509Certificate2? issuer, DateTimeOffset time)
    {
        // With no issuer, no response can be matched or verified.
        if (issuer is null) return PdfRevocationStatus.NoData;
        var best = PdfRevocationStatus.NoData;

        // OCSP is read first. A revocation dated at or before the time returns at once. Good
        // replaces Unknown, and Unknown is only taken while nothing better is known. A revocation
        // dated after the time is ignored.
        foreach (var ocsp in _ocsps)
        {
            try
            {
                var single = ocsp.Find(certificate, issuer);
                // Responses that are not for this certificate and issuer, or whose signature does
                // not verify, are skipped.
                if (single is null || !ocsp.VerifySignature(issuer, Pool.All)) continue;
                if (single.Status == OcspCertStatus.Revoked && single.RevokedAt <= time)
                    return PdfRevocationStatus.Revoked;
                if (single.Status == OcspCertStatus.Good && Covers(single.ThisUpdate, single.NextUpdate, time))
                    best = PdfRevocationStatus.Good;
                else if (single.Status == OcspCertStatus.Unknown && best == PdfRevocationStatus.NoData
                         && Covers(single.ThisUpdate, single.NextUpdate, time))
                    best = PdfRevocationStatus.Unknown;
            }
            catch (System.Security.Cryptography.CryptographicException) { }
        }
        // CRLs can still override: a listing dated at or before the time yields Revoked even after
        // an OCSP Good. A covering CRL upgrades an OCSP Unknown to Good.
        foreach (var crl in _crls)
        {
            try
            {
                if (!crl.IsFor(certificate) || !crl.VerifySignature(issuer)) continue;
                var revokedAt = crl.RevocationOf(certificate.SerialNumberBytes.Span);
                if (revokedAt is { } dated && dated <= time) return PdfRevocationStatus.Revoked;
                // The revocation check above applies to any CRL for the certificate. Only one
                // whose scope includes it can vouch Good.
                if (crl.CoversScopeOf(certificate) && Covers(crl.ThisUpdate, crl.NextUpdate, time))
                    best = PdfRevocationStatus.Good;
            }
            catch (System.Security.Cryptography.CryptographicException) { }
        }
        // Precedence is Revoked, then Good, then Unknown, then NoData.
        return best;
    }

    /// <summary>Whether every issuer that can be held to account carries valid revocation data.</summary>
    /// <remarks>
    /// The signer's path is checked, together with those of the signature time-stamp authorities and of
    /// every archive time-stamp authority but the latest. A path that was not built here is followed
    /// through the pool. Anchors and self-signed certificates need no revocation data.
    /// </remarks>
    public bool HasRevocationForPaths(X509Certificate2 certificate, DateTimeOffset time, out string? missing)
    {
        // The time of the newest archive token, or MinValue when there is none, which leaves no
        // archive authority to check.
        var latest = _archiveAuthorities.Count == 0
            ? DateTimeOffset.MinValue
            : _archiveAuthorities.Max(a => a.Token);
        // Authorities of tokens strictly older than the newest one. With tokens at t1 < t2 < t3,
        // the authorities of t1 and t2 are checked; any token sharing the newest time is exempt.
        var archived = _archiveAuthorities.Where(a => a.Token < latest)
            .Select(a => a.Certificate).Distinct();
        // Signer first, then signature TSAs, then the older archive authorities; the first failure
        // found is reported.
        var paths = new List<X509Certificate2> { certificate };
        paths.AddRange(_timestampAuthorities);
        paths.AddRange(archived);
        foreach (var start in paths)
        {
            // Present only for chains CheckAgainstAnchors found or CheckAgainstSystem trusted.
            if (!_paths.TryGetValue(start.Thumbprint, out var path))
            {
                // Otherwise walks pool issuers until an anchor or self-signed certificate. A
                // missing issuer counts as missing revocation data.
                var current = start;
                for (var i = 0; i <= MaxPathLength && !IsAnchor(current) && !CertificatePool.IsSelfSigned(current); i++)
                {
                    var issuer = Pool.IssuerOf(current);
                    // Good and Unknown are both accepted; only NoData and Revoked fail the path.
                    if (issuer is null
                        || RevocationOf(current, issuer, time) is PdfRevocationStatus.NoData or PdfRevocationStatus.Revoked)
                    { missing = current.Subject; return false; }
                    current = issuer;
                }
                // The stored-path loop below is skipped for this start.
                continue;
            }
            // Each certificate is checked against its successor as issuer. The last element has no
            // successor and is never checked. For [signer, CA, root], the signer is checked
            // against the CA, and the CA against the root unless the CA is an anchor.
            for (var i = 0; i + 1 < path.Count && !IsAnchor(path[i]) && !CertificatePool.IsSelfSigned(path[i]); i++)
            {
                var s = RevocationOf(path[i], path[i + 1], time);
                if (s is PdfRevocationStatus.NoData or PdfRevocationStatus.Revoked)
                { missing = path[i].Subject; return false; }
            }
        }
        missing = null;
        return true;
    }

    /// <summary>
    /// A qualified CA service anchors only non-TSA chains, and a qualified time-stamp service
    /// anchors only TSA chains. Any other service type anchors both.
    /// </summary>
    private static bool ServesPurpose(SignatureTrustAnchor anchor, bool timestampAuthority) => anchor.ServiceType switch
    {
        "http://uri.etsi.org/TrstSvc/Svctype/CA/QC" => !timestampAuthority,
        "http://uri.etsi.org/TrstSvc/Svctype/TSA/QTST" => timestampAuthority,
        _ => true,
    };

    /// <summary>
    /// Reads the options directly, ignoring the purpose filter. Anchors match by encoding or by
    /// name and key, bare roots only by exact encoding.
    /// </summary>
    private bool IsAnchor(X509Certificate2 certificate) =>
        (_options.TrustAnchors ?? System.Array.Empty<SignatureTrustAnchor>())
        .Any(a => a.Certificate.RawData.AsSpan().SequenceEqual(certificate.RawData) || SameKey(a.Certificate, certificate))
        || (_options.TrustedRoots ?? System.Array.Empty<X509Certificate2>())
        .Any(r => r.RawData.AsSpan().SequenceEqual(certificate.RawData));

    /// <summary>
    /// True when the data was issued at or after the time, or the time falls on or before
    /// nextUpdate. With thisUpdate at day 10 and time at day 5 it holds. With thisUpdate at day 1,
    /// nextUpdate at day 8 and time at day 9 it fails, as it does with no nextUpdate and thisUpdate
    /// before the time.
    /// </summary>
    private static bool Covers(DateTimeOffset thisUpdate, DateTimeOffset? nextUpdate, DateTimeOffset time) =>
        thisUpdate >= time || nextUpdate is not null && time <= nextUpdate.Value;

    /// <summary>
    /// Lets a different certificate with the same subject name bytes and the same
    /// SubjectPublicKeyInfo stand for an anchor.
    /// </summary>
    private static bool SameKey(X509Certificate2 a, X509Certificate2 b) =>
        a.SubjectName.RawData.AsSpan().SequenceEqual(b.SubjectName.RawData)
        && a.PublicKey.ExportSubjectPublicKeyInfo().AsSpan()
            .SequenceEqual(b.PublicKey.ExportSubjectPublicKeyInfo());

    /// <summary>
    /// The basic-constraints CA flag decides when present. Without the extension, only certificates
    /// below version 3 count as CAs.
    /// </summary>
    private static bool IsCa(X509Certificate2 certificate) =>
        certificate.Extensions.OfType<X509BasicConstraintsExtension>().FirstOrDefault()?.CertificateAuthority
        ?? certificate.Version < 3;

    /// <summary>Finds a path from the signer to one of the supplied anchors.</summary>
    private (PdfCertificateTrust Trust, List<string> Problems, X509Certificate2? Issuer,
        List<SignatureQualification> Qualifications) CheckAgainstAnchors(X509Certificate2 certificate,
        List<SignatureTrustAnchor> anchors, DateTimeOffset time, string owner, List<string> weak)
    {
        // The policy set is the signer's; a timestamp authority's certificate carries any policies and
        // policy mapping the signer's may not (EN 319 142-1 Annex B.4).
        var search = new PathSearch(this, anchors, time, owner == "Signer",
            owner == "Signer" ? _options.RequiredCertificatePolicies : null);

        // The path starts at the certificate being checked; Find extends it in place.
        var path = new List<X509Certificate2> { certificate };
        var found = search.Find(path);
        // The path to report: the one found, else the search's recorded failing path, else just
        // the certificate.
        var path2 = found ? path : search.FailedPath ?? path;

        // Algorithms are checked even when no path was found.
        AlgorithmPolicy.CheckChain(path2, owner, weak);
        var issuer = path2.Count > 1 ? path2[1] : Pool.IssuerOf(certificate);

        if (!found)
        {
            // A failed search clears any earlier policy result for this certificate.
            _policyTreeMet.Remove(certificate.Thumbprint);
            // The generic message is used when the search recorded no failure of its own.
            return (PdfCertificateTrust.Untrusted,
                search.FailedProblems ?? ["PartialChain: No path to a trust anchor was found."],
                issuer, new List<SignatureQualification>());
        }

        var policy = PdfCertificatePolicyInfo.Read(certificate);
        // Anchors reached with an empty Jurisdiction yield no qualification.
        var qualifications = search.Reached!
            .Where(a => a.Jurisdiction.Length > 0)
            .Select(a => Qualify(a, certificate, policy, time))
            .ToList();
        // A copy, keyed by thumbprint, for HasRevocationForPaths; a later check of the same
        // certificate overwrites it.
        _paths[certificate.Thumbprint] = path.ToList();
        // A fallback path reports its policies as unmet, so the thumbprint is removed.
        if (search.RequiredPoliciesMet) _policyTreeMet.Add(certificate.Thumbprint);
        else _policyTreeMet.Remove(certificate.Thumbprint);
        return (PdfCertificateTrust.Trusted, new List<string>(), issuer, qualifications);
    }

    /// <summary>The marks one anchor's certificate carried at the signing time.</summary>
    private static SignatureQualification Qualify(SignatureTrustAnchor anchor, X509Certificate2 certificate,
        PdfCertificatePolicyInfo policy, DateTimeOffset time)
    {
        var qualifiers = anchor.QualifiersFor(certificate, time);
        var info = anchor.AdditionalServiceInformationAt(time);
        // NotQualified always wins. Otherwise a QCStatement qualifier, an anchor that does not
        // require QC compliance, or the certificate's own QC compliance makes it qualified.
        var qualified = !qualifiers.Contains("http://uri.etsi.org/TrstSvc/TrustedList/SvcInfoExt/NotQualified")
            && (qualifiers.Contains("http://uri.etsi.org/TrstSvc/TrustedList/SvcInfoExt/QCStatement")
                || !anchor.RequiresQcCompliance || policy.IsQualified);
        // Qualifiers are tried first, in the order ESig, ESeal, WSA, then the additional service
        // information in the same order. The result is null when none match.
        var purpose = qualifiers.Contains("http://uri.etsi.org/TrstSvc/TrustedList/SvcInfoExt/QCForESig") ? "ESig"
            : qualifiers.Contains("http://uri.etsi.org/TrstSvc/TrustedList/SvcInfoExt/QCForESeal") ? "ESeal"
            : qualifiers.Contains("http://uri.etsi.org/TrstSvc/TrustedList/SvcInfoExt/QCForWSA") ? "WSA"
            : info.Contains("http://uri.etsi.org/TrstSvc/TrustedList/SvcInfoExt/ForeSignatures") ? "ESig"
            : info.Contains("http://uri.etsi.org/TrstSvc/TrustedList/SvcInfoExt/ForeSeals") ? "ESeal"
            : info.Contains("http://uri.etsi.org/TrstSvc/TrustedList/SvcInfoExt/ForWebSiteAuthentication") ? "WSA"
            : null;
        // A null purpose still allows a meaningful result; only WSA excludes it.
        var meaningful = anchor.IsQualifiedAt(time) && qualified && purpose != "WSA";
        // Only when meaningful: an SSCD or QSCD qualifier gives true, checked before the "No"
        // qualifiers. Failing both, the certificate's own device statement can give true.
        // Otherwise the result is null.
        bool? device = meaningful
            ? qualifiers.Contains("http://uri.etsi.org/TrstSvc/TrustedList/SvcInfoExt/QCWithSSCD")
              || qualifiers.Contains("http://uri.etsi.org/TrstSvc/TrustedList/SvcInfoExt/QCWithQSCD") ? true
            : qualifiers.Contains("http://uri.etsi.org/TrstSvc/TrustedList/SvcInfoExt/QCNoSSCD")
              || qualifiers.Contains("http://uri.etsi.org/TrstSvc/TrustedList/SvcInfoExt/QCNoQSCD") ? false
            : policy.IsOnQualifiedDevice ? true
            : null
            : null;
        // Falls back to the anchor certificate's subject when the anchor has no name.
        return new SignatureQualification(anchor.Jurisdiction, meaningful,
            anchor.Name ?? anchor.Certificate.Subject) { Type = purpose, OnQualifiedDevice = device };
    }

    /// <summary>Falls back to the operating system's trust store.</summary>
    private (PdfCertificateTrust Trust, List<string> Problems, X509Certificate2? Issuer,
        List<SignatureQualification> Qualifications) CheckAgainstSystem(X509Certificate2 certificate,
        DateTimeOffset time, string owner, List<string> weak)
    {
        using var chain = new X509Chain();
        // Revocation is judged separately by RevocationOf, not by the platform chain.
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        chain.ChainPolicy.DisableCertificateDownloads = !_options.AllowCertificateDownloads;
        // Validity is judged at the given time, in UTC.
        chain.ChainPolicy.VerificationTime = time.UtcDateTime;
        // Pool certificates are offered as candidate intermediates.
        chain.ChainPolicy.ExtraStore.AddRange(Pool.All.ToArray());
        var trusted = chain.Build(certificate);
        // Each non-error status is reported once, as "Flag: text".
        var problems = chain.ChainStatus
            .Where(s => s.Status != X509ChainStatusFlags.NoError)
            .Select(s => $"{s.Status}: {s.StatusInformation.Trim()}")
            .Distinct(StringComparer.Ordinal).ToList();
        // The chain's second element is the issuer; with no second element, the pool is asked.
        var issuer = chain.ChainElements.Count > 1 ? chain.ChainElements[1].Certificate : Pool.IssuerOf(certificate);
        AlgorithmPolicy.CheckChain(chain.ChainElements.Select(e => e.Certificate).ToList(), owner, weak);
        // Only trusted chains are stored; otherwise HasRevocationForPaths walks the pool. Policy
        // results are not recorded here.
        if (trusted)
            _paths[certificate.Thumbprint] = chain.ChainElements.Select(e => e.Certificate).ToList();
        return (trusted ? PdfCertificateTrust.Trusted : PdfCertificateTrust.Untrusted,
            problems, issuer, new List<SignatureQualification>());
    }

    /// <summary>A search of every path from a signer to an anchor, returning the first that passes.</summary>
    private sealed class PathSearch
    {
        // A guard against exponential cross-signing trees. The search stops at the first path that passes;
        // a tree that exhausts the search is reported as partial rather than taken for an untrusted root.
        private const int MaxSteps = 64;
        private readonly AdesChecks _owner;
        private readonly List<SignatureTrustAnchor> _anchors;
        private readonly DateTimeOffset _time;
        private readonly bool _signer;
        private readonly IReadOnlyList<string>? _requiredPolicies;
        /// <summary>
        /// Counts every Explore call across the whole search, backtracking included.
        /// </summary>
        private int _steps;
        private bool _failedAtAnchor;
        /// <summary>
        /// The first path that passed every check at an anchor but lacked the required policies.
        /// </summary>
        private List<X509Certificate2>? _fallbackPath;
        private List<SignatureTrustAnchor>? _fallbackReached;

        public PathSearch(AdesChecks owner, List<SignatureTrustAnchor> anchors, DateTimeOffset time,
            bool signer, IReadOnlyList<string>? requiredPolicies)
        {
            _owner = owner;
            _anchors = anchors;
            _time = time;
            _signer = signer;
            _requiredPolicies = requiredPolicies;
        }

        public bool RequiredPoliciesMet { get; private set; }
        public List<SignatureTrustAnchor>? Reached { get; private set; }
        public List<string>? FailedProblems { get; private set; }
        public List<X509Certificate2>? FailedPath { get; private set; }

        /// <summary>
        /// Explores depth first, keeping the first path that fully passes. Failing that, the
        /// fallback path is accepted as found but with policies unmet, so policy failures surface
        /// later through PolicyProblems.
        /// </summary>
        public bool Find(List<X509Certificate2> path)
        {
            if (Explore(path)) return true;
            if (_fallbackPath is null) return false;
            path.Clear();
            path.AddRange(_fallbackPath);
            Reached = _fallbackReached;
            RequiredPoliciesMet = false;
            return true;
        }

        private bool Explore(List<X509Certificate2> path)
        {
            var current = path[^1];
            // The 65th certificate visited ends the search.
            if (++_steps > MaxSteps)
            {
                Fail(path, ["PartialChain: The search for a path to a trust anchor gave up after "
                    + MaxSteps + " certificates."], false);
                return false;
            }

            // A certificate may match more than one anchor, by its encoding or by its name and key.
            var anchors = _anchors.Where(a =>
                a.Certificate.RawData.AsSpan().SequenceEqual(current.RawData)
                || AdesChecks.SameKey(a.Certificate, current)).ToList();
            if (anchors.Count > 0)
            {
                List<string>? holdProblems = null;
                List<X509Certificate2>? holdPath = null;
                // Anchors sharing one certificate, such as several services under it, are reached
                // together.
                foreach (var group in anchors.GroupBy(a => a.Certificate.Thumbprint, StringComparer.Ordinal))
                {
                    var candidate = new List<X509Certificate2>(path);
                    // The last element is replaced by the anchor's own certificate, so checks use
                    // that encoding. When the starting certificate is itself an anchor, it stays.
                    if (candidate.Count > 1) candidate[^1] = group.First().Certificate;
                    // anchored: true leaves the anchor out of the validity-period check.
                    var problems = TimeProblems(candidate, anchored: true);
                    problems.AddRange(CheckRules(candidate, out var met));
                    if (problems.Count == 0)
                    {
                        // Accepted outright when the policies are met or none are required.
                        if (met || _requiredPolicies is not { Count: > 0 })
                        {
                            path[^1] = candidate[^1];
                            Reached = group.ToList();
                            RequiredPoliciesMet = met;
                            return true;
                        }
                        // Keeps only the first such candidate. The search goes on, so another
                        // route can still pass in full.
                        _fallbackPath ??= candidate;
                        _fallbackReached ??= group.ToList();
                        continue;
                    }
                    // Only the first failing group's problems are kept.
                    holdProblems ??= problems;
                    holdPath ??= candidate;
                }
                if (holdProblems is not null) Fail(holdPath!, holdProblems, true);
                // False even when a fallback was stored; Find then takes the fallback.
                return false;
            }
            // A self-signed certificate that is not an anchor ends this branch.
            if (CertificatePool.IsSelfSigned(current))
            {
                Fail(path, ["UntrustedRoot: The chain ends at a root that is not a trust anchor.",
                    .. TimeProblems(path, anchored: false)], false);
                return false;
            }
            if (path.Count > MaxPathLength)
            {
                Fail(path, ["PartialChain: The chain is too long."], false);
                return false;
            }

            // Certificates already on the path are excluded, which keeps the search from cycling.
            var issuers = _owner.Pool.All
                .Where(c => !path.Contains(c) && CertificateChecks.IsIssuedBy(current, c)).ToList();
            if (issuers.Count == 0)
            {
                Fail(path, ["PartialChain: No issuer was found for \"" + current.Subject + "\".",
                    .. TimeProblems(path, anchored: false)], false);
                return false;
            }
            foreach (var issuer in issuers)
            {
                // A non-CA issuer is skipped with a recorded failure, and the other issuers are
                // still tried.
                if (!IsCa(issuer))
                {
                    Fail(path, ["InvalidBasicConstraints: \"" + issuer.Subject
                        + "\" issued a certificate but is not a CA."], false);
                    continue;
                }
                // The path is extended, explored and restored on failure, so the caller's list is
                // unchanged after backtracking.
                path.Add(issuer);
                if (Explore(path)) return true;
                path.RemoveAt(path.Count - 1);
            }
            return false;
        }

        private List<string> CheckRules(List<X509Certificate2> path, out bool policiesMet)
        {
            try
            {
                // An unreadable extension becomes a single problem, with policies unmet.
                return CertificatePathRules.Check(path, _signer, _requiredPolicies, out policiesMet);
            }
            catch (Exception e) when (e is System.Formats.Asn1.AsnContentException
                or System.Security.Cryptography.CryptographicException)
            {
                policiesMet = false;
                return ["InvalidCertificate: A certificate of the path has an extension that cannot be read."];
            }
        }

        private List<string> TimeProblems(List<X509Certificate2> path, bool anchored)
        {
            var problems = new List<string>();
            // The anchored case stops one short, so the anchor is not checked; otherwise every
            // certificate is.
            var last = anchored ? path.Count - 1 : path.Count;
            for (var i = 0; i < last; i++)
                if (!CertificateChecks.IsValidAt(path[i], _time))
                    problems.Add("NotTimeValid: \"" + path[i].Subject + "\" was not valid at the validation time.");
            return problems;
        }

        // Keeps the first failure, unless a later one was reached at an anchor and none before was.
        private void Fail(List<X509Certificate2> path, List<string> problems, bool atAnchor)
        {
            // If the first failure was "no issuer" away from an anchor, a later failure at an
            // anchor replaces it. A second anchor failure does not.
            if (FailedProblems is null || (atAnchor && !_failedAtAnchor))
            {
                FailedProblems = problems;
                FailedPath = path.ToList();
                _failedAtAnchor = atAnchor;
            }
        }
    }


    /// <summary>
    /// What the options ask of the signer's certificate policies that it does not give: one of the
    /// required policies, valid for the whole chain when the chain was checked, and a qualified
    /// certificate when one is required.
    /// </summary>
    public List<string> PolicyProblems(PdfCertificatePolicyInfo policy, X509Certificate2 certificate)
    {
        var problems = new List<string>();
        // With the chain checked, this uses the policy-tree result; entries are added only by
        // CheckAgainstAnchors, so a signer checked against the system store counts as not meeting
        // the policies. With chain checks off, any one of the certificate's own policies in the
        // list suffices.
        if (_options.RequiredCertificatePolicies is { Count: > 0 } required
            && !(_options.CheckChain ? _policyTreeMet.Contains(certificate.Thumbprint) : policy.Policies.Any(required.Contains)))
            problems.Add($"NotValidForPolicy: The certificate is not valid for any of the required certificate policies ({string.Join(", ", required)}).");
        // Decided by the certificate's QcCompliance statement alone.
        if (_options.RequireQualifiedCertificate && !policy.IsQualified)
            problems.Add("PolicyMismatch: The signing certificate is not a qualified certificate (no QcCompliance statement).");
        return problems;
    }
}
