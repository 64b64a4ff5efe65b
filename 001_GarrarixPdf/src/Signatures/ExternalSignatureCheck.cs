using System.Formats.Asn1;
using System.Globalization;
using System.Security.Cryptography;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Signatures;

/// <summary>
/// Signature validation whose cryptographic checks the host answers: the machinery parses, digests and checks
/// everything it can inside the document and hands each signature check over as an <see cref="ExternalVerification"/>.
/// </summary>
internal static class ExternalSignatureCheck
{
    /// <summary>Caps the certificates asked as an OCSP response's signer, bounding the host calls.</summary>
    internal const int MaxResponderCandidates = 4;
    private const string LimitPrefix = "Limit: The file needs ";

    public static List<ExternalVerification> Requests(ReadOnlyMemory<byte> pdf, PdfSignatureValidationOptions? limits = null) =>
        Begin(pdf, limits).Requests;

    public static Pass Begin(ReadOnlyMemory<byte> pdf, PdfSignatureValidationOptions? limits = null)
    {
        // The validation time is fixed once here so that both passes judge revocation at the same
        // instant; if it were left null, each Run would take its own UtcNow.
        limits = (limits ?? PdfSignatureValidationOptions.Default) with { ValidationTime = limits?.ValidationTime ?? DateTimeOffset.UtcNow };
        var digests = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        var requests = new List<ExternalVerification>();
        // While collecting, every request is answered true so that each path past a host check
        // runs and asks its later checks too; those answers are thrown away. Weak algorithms are
        // not rejected here, because RejectWeak only changes verdicts and never decides which
        // checks are asked.
        var diagnostics = Run(pdf, false, request => { requests.Add(request); return true; }, true, limits, digests).Diagnostics;
        // Only the "needs" limits are kept. Collecting asks every responder candidate and never
        // stops at the first accepted one, so it can reach the check or candidate cap where the
        // second pass does not. The "has" limits are worked out again by the second pass.
        return new Pass(pdf, limits, requests, digests,
            diagnostics.Where(d => d.StartsWith(LimitPrefix, StringComparison.Ordinal)).ToList());
    }

    public static (List<ExternalSignatureResult> Results, List<string> Diagnostics) Validate(
        ReadOnlyMemory<byte> pdf, bool rejectWeakAlgorithms, Func<ExternalVerification, bool> verify,
        PdfSignatureValidationOptions? limits = null) =>
        Run(pdf, rejectWeakAlgorithms, verify, false, limits, null);

    /// <summary>
    /// The two-pass validation: the first pass collects the verification requests the document asks of the host;
    /// the second pass is <see cref="Pass.Validate"/> with the host's answers, reusing the first pass's digests
    /// and limit diagnostics.
    /// </summary>
    internal sealed class Pass(
        ReadOnlyMemory<byte> pdf, PdfSignatureValidationOptions limits,
        List<ExternalVerification> requests, Dictionary<string, byte[]> digests, List<string> listLimits)
    {
        /// <summary>The document validated.</summary>
        public ReadOnlyMemory<byte> Pdf { get; } = pdf;
        /// <summary>The verification decisions the documents ask of the host.</summary>
        public List<ExternalVerification> Requests { get; } = requests;

        public (List<ExternalSignatureResult> Results, List<string> Diagnostics) Validate(
            bool rejectWeakAlgorithms, Func<ExternalVerification, bool> verify)
        {
            var (results, diagnostics) = Run(Pdf, rejectWeakAlgorithms, verify, collect: false, limitOptions: limits, digests: digests);
            // The first pass's cap hits are added unless the second pass produced the same text,
            // so a cap met in either pass is reported once.
            foreach (string listLimit in listLimits.Where(n => !diagnostics.Contains(n))) diagnostics.Add(listLimit);
            return (results, diagnostics);
        }
    }

    private static (List<ExternalSignatureResult> Results, List<string> Diagnostics) Run(
        ReadOnlyMemory<byte> pdf, bool rejectWeakAlgorithms, Func<ExternalVerification, bool>? verify,
        bool collect, PdfSignatureValidationOptions? limitOptions = null, Dictionary<string, byte[]>? digests = null)
    {
        var limits = limitOptions ?? PdfSignatureValidationOptions.Default;
        using var file = PdfFile.Open(pdf, limits.OpenOptions);
        var entries = SignatureCos.Enumerate(file);
        var certification = SignatureChecks.CertificationSignature(file, entries);
        if (file.IsLocked)
        {
            // A locked file's digests and /ByteRanges are sealed under a key the password did not open, so they cannot be recomputed in order to verify a single thing.
            var locked = SignatureChecks.Locked(entries, certification,
                "give its password or key to open it (OpenOptions; in the browser { password }, { key } or { allowLegacyEncryption }).");
            return (locked.Signatures.Select(s => new ExternalSignatureResult(s)).ToList(), locked.Diagnostics.ToList());
        }
        var dss = DssContent.Read(file);
        var dssCertificates = CertificateFacts.ReadAll(dss.Certificates.Select(c => c.Encoded));
        var ocspEntries = new List<OcspEntry>();
        for (int n = 0; n < dss.OcspResponses.Count; n++)
        {
            var decoded = OcspInfo.TryDecode(dss.OcspResponses[n].Encoded);
            if (decoded is not null) ocspEntries.Add(new OcspEntry(n.ToString(CultureInfo.InvariantCulture), decoded,
                CertificateFacts.ReadAll(decoded.Certificates)));
        }
        var crlEntries = new List<(string Index, CrlInfo Info)>();
        for (int n = 0; n < dss.Crls.Count; n++)
        {
            var decoded = CrlInfo.TryDecode(dss.Crls[n].Encoded);
            if (decoded is not null) crlEntries.Add((n.ToString(CultureInfo.InvariantCulture), decoded));
        }
        var (certificationRef, revisions, documentLocks) = SignatureChecks.Layout(entries, certification, pdf.Length);
        var budget = new ValidationBudget(limits.MaxRevisions, limits.MaxComparedObjects);
        // No analyzer while collecting: comparing revisions asks nothing of the host, so
        // modification and workflow findings are left to the second pass, and ModificationsAfter
        // stays None.
        using var analyzer = collect ? null : new ModificationAnalyzer(file, budget, limits.OpenOptions);
        var answers = new Dictionary<string, bool>(StringComparer.Ordinal);
        var hits = new LimitHits();
        var context = new Context(pdf, rejectWeakAlgorithms, request =>
            {
                // Answers are keyed by request Id, so a check asked twice reaches the host once
                // and counts once against MaxExternalChecks. Once the cap is reached, only new Ids
                // are refused and counted as failed; repeated Ids keep their answer.
                if (!answers.TryGetValue(request.Id, out bool settled))
                {
                    if (answers.Count >= limits.MaxExternalChecks)
                    {
                        hits.Checks = true;
                        return false;
                    }
                    settled = verify!(request);
                    answers[request.Id] = settled;
                }
                return settled;
            },
            dssCertificates, analyzer, certificationRef, revisions, documentLocks, [], collect)
        { Time = limits.ValidationTime ?? DateTimeOffset.UtcNow, Ocsps = ocspEntries, Crls = crlEntries,
          DssOffsets = SignatureChecks.DssOffsets(file), Budget = budget, OpenOptions = limits.OpenOptions, Digests = digests,
          Hits = hits };
        var results = new List<ExternalSignatureResult>();
        var diagnostics = new List<string>();
        var admitted = entries.Take(limits.MaxSignatures).ToHashSet();
        foreach (var extra in entries.Skip(limits.MaxSignatures))
        {
            var info = SignatureChecks.Describe(extra, ReferenceEquals(extra, certification)) with
            {
                Integrity = PdfSignatureIntegrity.Unsupported, ByteRange = SignatureCos.ReadByteRange(extra.Signature) ?? [],
            };
            long[]? over = SignatureChecks.ValidRange(extra.Signature, pdf.Length);
            // The signed revision is where the second range ends; for example, /ByteRange [0 1000
            // 3000 500] gives 3500. An unreadable range gives 0, which sorts the entry first.
            info.SignedRevisionLength = over is null ? 0 : over[2] + over[3];
            results.Add(new ExternalSignatureResult(info, null));
        }
        if (entries.Count > limits.MaxSignatures)
            diagnostics.Add($"Limit: The file has {entries.Count} signatures; only the first {limits.MaxSignatures} were validated (MaxSignatures).");
        // The document timestamps first, largest byte range first, so the verified ones witness the signatures they cover; the results are ordered by revision at the end.
        foreach (var timestamp in entries.Where(e => admitted.Contains(e)).Where(e => SignatureChecks.IsDocumentTimestamp(e.Signature))
                     .OrderByDescending(e => { long[]? g = SignatureChecks.ValidRange(e.Signature, pdf.Length); return g is null ? -1 : g[2] + g[3]; }))
            results.Add(ValidateOne(timestamp, entries.IndexOf(timestamp), ReferenceEquals(timestamp, certification), context));
        // Signatures run only after every document timestamp, because the B-T and higher levels
        // read the verified timestamps gathered in context.Timestamps.
        foreach (var entry in entries.Where(e => admitted.Contains(e) && !SignatureChecks.IsDocumentTimestamp(e.Signature)))
            results.Add(ValidateOne(entry, entries.IndexOf(entry), ReferenceEquals(entry, certification), context));
        if (budget.Exceeded)
            diagnostics.Add($"Limit: The file has more signed revisions or objects than the validation compares (MaxRevisions {limits.MaxRevisions}, MaxComparedObjects {limits.MaxComparedObjects}); the signatures beyond them are reported as Unsupported.");
        if (hits.Checks)
            diagnostics.Add($"{LimitPrefix}more than {limits.MaxExternalChecks} signature checks by the host; the further checks count as failed (MaxExternalChecks).");
        if (hits.Candidates)
            diagnostics.Add($"{LimitPrefix}an OCSP response checked with more than {MaxResponderCandidates} certificates that name its responder; only the first {MaxResponderCandidates} were asked.");
        // OrderBy is stable, so entries with equal revision length keep the order they were added:
        // the extras, then the timestamps, then the signatures.
        return (results.OrderBy(r => r.Info.SignedRevisionLength).ToList(), diagnostics);
    }

    /// <param name="Index">The OCSP response's position in the /DSS ("0", "1", ...) or among a signature's own revocation values ("2.cms.0", ...).</param>
    /// <param name="Info">The decoded response.</param>
    /// <param name="Certificates">The certificates the response ships itself.</param>
    private sealed record OcspEntry(string Index, OcspInfo Info, List<CertificateFacts> Certificates);

    /// <summary>
    /// Copies made with `with` share the same lists. A timestamp added to Timestamps is therefore
    /// seen by every later signature, including through a context copied for a signature's own
    /// revocation data.
    /// </summary>
    private sealed record Context(
        ReadOnlyMemory<byte> Data, bool RejectWeakAlgorithms, Func<ExternalVerification, bool> Verify,
        List<CertificateFacts> Dss, ModificationAnalyzer? Analyzer, (long Offset, int Length)? Certification,
        Dictionary<string, long> Revisions, List<(long Offset, int Length)> DocumentLocks, List<DocumentTimestampRevision> Timestamps, bool Collect)
    {
        public required DateTimeOffset Time { get; init; }
        public required List<OcspEntry> Ocsps { get; init; }
        public required List<(string Index, CrlInfo Info)> Crls { get; init; }
        public List<OcspEntry> CmsOcsps { get; init; } = [];
        public List<(string Index, CrlInfo Info)> CmsCrls { get; init; } = [];
        /// <summary>The /DSS dictionaries' own offsets, for telling its state before a document timestamp from the one the timestamp wrote.</summary>
        public required List<long> DssOffsets { get; init; }
        /// <summary>The open options, for reading the revisions a document timestamp covers.</summary>
        public required PdfOpenOptions OpenOptions { get; init; }
        /// <summary>
        /// The digests the first pass computed, keyed by range and algorithm (they do not depend on the host's answers):
        /// the second pass recomputes none of them.
        /// </summary>
        public Dictionary<string, byte[]>? Digests { get; init; }
        /// <summary>The comparison budget the analyzer shares; once exceeded, the further signatures are reported as Unsupported.</summary>
        public required ValidationBudget Budget { get; init; }
        /// <summary>Set when a cap cut the host's checks or the OCSP responder candidates, so the diagnostics can say the cap cut the work rather than found nothing.</summary>
        public required LimitHits Hits { get; init; }
    }

    /// <summary>
    /// Did a limit cut the settling short --- reported beside the results like a count cut, so the cut reads as one, not as bad evidence.
    /// </summary>
    private sealed class LimitHits
    {
        public bool Checks { get; set; }
        public bool Candidates { get; set; }
    }

    private static ExternalSignatureResult ValidateOne(
        SignatureEntry entry, int index, bool isCertification, Context context)
    {
        var dictionary = entry.Signature;
        var data = context.Data.Span;
        var subFilter = dictionary.GetName(SignatureNames.SubFilter);
        var info = SignatureChecks.Describe(entry, isCertification);

        long[]? range = SignatureChecks.ValidRange(dictionary, data.Length);
        if (range is null || !SignatureChecks.TryReadHole(data, range, out var contents) ||
            !SignatureChecks.SameContents(dictionary, contents))
            return new ExternalSignatureResult(info with { ByteRange = SignatureCos.ReadByteRange(dictionary) ?? [] });

        long revision = range[2] + range[3];
        var (modification, changed) = (PdfModificationClass.None, new List<int>());
        if (context.Analyzer is not null)
        {
            var analyzed = context.Analyzer.Analyze(context.Data, revision);
            // A null analysis reports the signature Unsupported before any host check is asked.
            if (analyzed is not { } classified)
                return new ExternalSignatureResult(info with { ByteRange = range, SignedRevisionLength = revision, CoversWholeDocument = revision == data.Length, Integrity = PdfSignatureIntegrity.Unsupported });
            (modification, changed) = classified;
        }
        var allowed = SignatureChecks.Allowed(info.Kind, info.DocMdpLevel, revision, context.Certification, context.DocumentLocks);
        // A document timestamp applies no lock.
        var (fieldLock, documentLock) = info.Kind == PdfSignatureKind.DocumentTimestamp ? (null, (DocMdp?)null) : WorkflowCos.AppliedLock(dictionary);
        // Locked fields are looked up only when there are later changes and the signature applies
        // a field lock. The changes count as allowed only when their class is within the permitted
        // level and no locked field changed; that comparison relies on the enum's order.
        var lockedChanged = modification != PdfModificationClass.None && fieldLock != null && context.Analyzer is not null
            ? context.Analyzer.ChangedFields(context.Data, revision).Where(fieldLock.Covers).ToList()
            : [];
        info = info with
        {
            ByteRange = range, SignedRevisionLength = revision, CoversWholeDocument = revision == data.Length,
            FieldLock = fieldLock, DocumentLock = documentLock,
            ModificationsAfter = modification == PdfModificationClass.None ? PdfModificationReport.None : new PdfModificationReport(
                modification, changed,
                IsPermitted: modification <= allowed && lockedChanged.Count == 0) { ChangedLockedFields = lockedChanged },
        };

        if (info.Kind == PdfSignatureKind.DocumentTimestamp) return ValidateDocumentTimestamp(info, index, data, range, contents, context);
        if (context.Analyzer is not null)
            info = info with { WorkflowProblems = SignatureChecks.WorkflowProblems(entry, revision, fieldLock, documentLock, context.Analyzer, context.Data, context.Revisions) };
        if (subFilter is null || (!subFilter.Equals(SignatureNames.CAdESDetached) && !subFilter.Equals(SignatureNames.AdbePkcs7Detached)))
            return new ExternalSignatureResult(info with { Integrity = PdfSignatureIntegrity.Unsupported });

        CmsSignedData cms;
        try { cms = CmsSignedData.Decode(contents); }
        catch (CryptographicException) { return new ExternalSignatureResult(info); }
        var signer = cms.Signer;
        // The encapsulated content type must be the one detached PDF signatures use, and a
        // content-type attribute, when present, must repeat it. Repeated signed attributes fail
        // the signature outright.
        if (signer.HasRepeatedAttributes || cms.ContentType != "1.2.840.113549.1.7.1" ||
            (signer.ContentTypeAttribute is not null && signer.ContentTypeAttribute != cms.ContentType))
            return new ExternalSignatureResult(info);
        // This signature's own CRLs and OCSP responses count as revocation evidence, after the /DSS ones.
        context = WithCmsRevocation(cms, index, context);
        if (signer.Hash is not { } hash || signer.MessageDigest is null || signer.SignedAttributes is null ||
            signer.ContentTypeAttribute is null || CmsAlgorithms.KeyTypeOf(signer.SignatureOid) is null || signer.HasUnsupportedPss)
            return new ExternalSignatureResult(info with { Integrity = PdfSignatureIntegrity.Unsupported });

        // The signature's own certificates first, then the /DSS ones.
        var candidates = CertificateFacts.ReadAll(cms.CertificateData).Concat(context.Dss).ToList();
        var certificate = FindCertificate(signer, candidates);
        info = info with { SignerName = certificate?.SimpleName ?? info.SignerName };
        // The checks run in order and stop at the first failure. A digest mismatch is Modified. A
        // missing certificate, or one whose hash differs from the signing-certificate attribute,
        // is CertificateMismatch. Only after both pass is the host asked, so it never sees a
        // signature whose content digest already failed.
        var integrity = !Digest(data, range, hash, context).AsSpan().SequenceEqual(signer.MessageDigest)
            ? PdfSignatureIntegrity.Modified
            : certificate is null || (signer.SigningCertificateHash is var (hashOid, hashValue) &&
              !CmsAlgorithms.Hash(hashOid, certificate.RawData).AsSpan().SequenceEqual(hashValue))
                ? PdfSignatureIntegrity.CertificateMismatch
                : Verify($"{index}:signature", signer, certificate, context);

        var weak = new List<string>();
        AlgorithmPolicy.CheckDigest(signer.DigestOid, "Signature", weak);
        AlgorithmPolicy.CheckSignature(signer.SignatureOid, "Signature", weak);
        if (certificate is not null) AlgorithmPolicy.CheckKey(certificate.KeyKind, certificate.KeyBits, "Signer certificate", weak);
        bool? containedTimestampValid = null;
        DateTimeOffset? containedTimestampTime = null;
        PdfRevocationStatus? containedTimestampRevocation = null;
        if (signer.TimestampToken is { } tokenContents)
        {
            try
            {
                var token = TimestampToken.Decode(tokenContents);
                containedTimestampTime = token.Time;
                AlgorithmPolicy.CheckDigest(token.ImprintOid, "Time-stamp imprint", weak);
                AlgorithmPolicy.CheckDigest(token.SignedData.Signer.DigestOid, "Time-stamp", weak);
                AlgorithmPolicy.CheckSignature(token.SignedData.Signer.SignatureOid, "Time-stamp", weak);
                // A token that does not cover this signature's value is invalid without asking the
                // host.
                var (tsaCert, tokenIntegrity) = token.Covers(signer.Signature)
                    ? VerifyToken(token, $"{index}:timestamp", context)
                    : (null, PdfSignatureIntegrity.InvalidSignature);
                // An Unsupported token leaves the contained timestamp undecided (null) rather than
                // failed.
                if (tokenIntegrity == PdfSignatureIntegrity.Unsupported) containedTimestampValid = null;
                else if (tsaCert is null || tokenIntegrity != PdfSignatureIntegrity.Valid) containedTimestampValid = false;
                else
                {
                    AlgorithmPolicy.CheckKey(tsaCert.KeyKind, tsaCert.KeyBits, "TSA certificate", weak);
                    var (tsaTrust, _, tsaChain) = CheckTimestampAuthority(tsaCert, CertificateFacts.ReadAll(token.SignedData.CertificateData), token.Time, context, weak);
                    containedTimestampRevocation = RevocationOf(tsaCert, tsaChain, context);
                    containedTimestampValid = tsaTrust != PdfCertificateTrust.Untrusted &&
                                              containedTimestampRevocation != PdfRevocationStatus.Revoked;
                }
            }
            catch (CryptographicException) { containedTimestampValid = false; }
        }
        info = info with
        {
            Integrity = integrity, TimestampValid = containedTimestampValid, TimestampTime = containedTimestampTime,
            TimestampRevocation = containedTimestampRevocation, WeakAlgorithms = weak,
        };
        // Without a signer certificate there is no chain, revocation or level to report.
        if (certificate is null) return new ExternalSignatureResult(info with { Integrity = RejectWeak(integrity, weak, context) });

        var chain = CheckChain(certificate, candidates, "Signer", weak);
        info = info with
        {
            CertificatePolicy = certificate.Policy,
            Integrity = RejectWeak(integrity, weak, context),
        };
        var revocation = RevocationOf(certificate, chain, context);
        PadesLevel? levelBT = null;
        // Levels apply only to CAdES signatures with a signing-certificate attribute, and each
        // level needs the one before it.
        if (subFilter.Equals(SignatureNames.CAdESDetached) && signer.SigningCertificateHash is not null)
        {
            levelBT = PadesLevel.BB;
            // A verified document timestamp counts only when it signed a longer revision than this
            // signature, that is, one written after it.
            if (containedTimestampValid == true || context.Timestamps.Any(t => t.Length > revision))
            {
                levelBT = PadesLevel.BT;
                // This is the time after which revocation data must be fresh: the contained
                // token's time, otherwise the earliest later document timestamp.
                DateTimeOffset? after = containedTimestampValid == true ? containedTimestampTime : EarliestTimestampAfter(revision, context);
                if (revocation == PdfRevocationStatus.Good &&
                    // The /DSS the timestamp protects is one this signature did not have --- a DSS the signature
                    // already covers makes the lower level, whatever a later token says.
                    context.DssOffsets.Any(o => o >= revision) &&
                    after is { } timestampedAt && HasFreshRevocation(certificate, chain, timestampedAt, context))
                {
                    levelBT = PadesLevel.BLT;
                    if (context.Timestamps.Any(t => t.CoversDssWrittenAfter(revision))) levelBT = PadesLevel.BLTA;
                }
            }
        }
        return new ExternalSignatureResult(info with
        {
            Trust = PdfCertificateTrust.NotChecked, TrustProblems = [], Revocation = revocation, Level = levelBT,
        }, certificate);
    }

    private static ExternalSignatureCheck.Context WithCmsRevocation(CmsSignedData cms, int index, Context context)
    {
        var ocsps = new List<OcspEntry>();
        var crls = new List<(string, CrlInfo)>();
        // One counter runs across the OCSP responses and then the CRLs, undecodable ones included,
        // so each index is the item's position in that combined list. Two responses and one CRL in
        // signature 2 give 2.cms.0, 2.cms.1 and 2.cms.2.
        int n = 0;
        foreach (var raw in cms.EmbeddedOcspResponses)
        {
            var decoded = OcspInfo.TryDecode(raw);
            if (decoded is not null) ocsps.Add(new OcspEntry(string.Create(CultureInfo.InvariantCulture, $"{index}.cms.{n}"), decoded, CertificateFacts.ReadAll(decoded.Certificates)));
            n++;
        }
        foreach (var raw in cms.EmbeddedCrls)
        {
            var decoded = CrlInfo.TryDecode(raw);
            if (decoded is not null) crls.Add((string.Create(CultureInfo.InvariantCulture, $"{index}.cms.{n}"), decoded));
            n++;
        }
        return ocsps.Count + crls.Count == 0 ? context : context with { CmsOcsps = ocsps, CmsCrls = crls };
    }

    private static ExternalSignatureResult ValidateDocumentTimestamp(
        PdfSignatureInfo info, int index, ReadOnlySpan<byte> data, long[] range, byte[] contents, Context context)
    {
        TimestampToken token;
        CertificateFacts? certificate;
        PdfSignatureIntegrity integrity;
        try
        {
            token = TimestampToken.Decode(contents);
            (certificate, integrity) = VerifyToken(token, $"{index}:signature", context);
        }
        catch (CryptographicException) { return new ExternalSignatureResult(info); }
        // The pool is the token's certificates, then the /DSS ones, as in CheckTimestampAuthority.
        // So the issuer found while collecting, and the host checks asked for it, are the same
        // ones the second pass asks again.
        var embedded = CertificateFacts.ReadAll(token.SignedData.CertificateData);
        if (context.Collect)
        {
            // The host's callback is the expensive part, so the revocation data is gathered with it and nothing
            // else is decided yet; the result validation then settles the rest from the answers.
            if (certificate is not null)
                RevocationOf(certificate, certificate.IssuerAmong([.. embedded, .. context.Dss]), context);
            return new ExternalSignatureResult(info);
        }
        // An imprint digest the machinery does not know is unsupported, never invalid.
        if (CmsAlgorithms.HashOf(token.ImprintOid) is not { } imprintHash)
            return new ExternalSignatureResult(info with { Integrity = PdfSignatureIntegrity.Unsupported });
        var tsWeak = new List<string>();
        AlgorithmPolicy.CheckDigest(token.ImprintOid, "Time-stamp imprint", tsWeak);
        AlgorithmPolicy.CheckDigest(token.SignedData.Signer.DigestOid, "Time-stamp", tsWeak);
        AlgorithmPolicy.CheckSignature(token.SignedData.Signer.SignatureOid, "Time-stamp", tsWeak);
        if (certificate is not null) AlgorithmPolicy.CheckKey(certificate.KeyKind, certificate.KeyBits, "TSA certificate", tsWeak);
        integrity = !Digest(data, range, imprintHash, context).AsSpan().SequenceEqual(token.Imprint)
            ? PdfSignatureIntegrity.Modified : integrity;
        info = info with
        { Integrity = integrity, WeakAlgorithms = tsWeak, TimestampTime = token.Time, TimestampValid = false, SignerName = certificate?.SimpleName };
        if (certificate is null) return new ExternalSignatureResult(info);
        var (tsaTrust, tsaProblems, chain) = CheckTimestampAuthority(certificate, embedded, token.Time, context, tsWeak);
        integrity = RejectWeak(integrity, tsWeak, context);
        var revocation = RevocationOf(certificate, chain, context);
        bool valid = integrity == PdfSignatureIntegrity.Valid && tsaTrust != PdfCertificateTrust.Untrusted &&
                     revocation != PdfRevocationStatus.Revoked;
        // Only a verified token witnesses the revision it covers for the signatures before it.
        if (valid) context.Timestamps.Add(new DocumentTimestampRevision(
            context.Data, info.SignedRevisionLength, token.Time, false, context.Budget, context.OpenOptions));
        return new ExternalSignatureResult(info with
        { Integrity = integrity, TimestampValid = valid, Trust = tsaTrust, TrustProblems = tsaProblems, Revocation = revocation }, certificate);
    }

    /// <summary>
    /// The TSA's own chain and its requirements: the critical time-stamping extended key usage and validity at
    /// the time in its token; the issuer is returned for the revocation check.
    /// </summary>
    private static (PdfCertificateTrust Trust, IReadOnlyList<string> Problems, CertificateFacts? Issuer)
        CheckTimestampAuthority(
            CertificateFacts certificate, List<CertificateFacts> embedded, DateTimeOffset tokenTime,
            Context context, List<string> weak)
    {
        var issuer = CheckChain(certificate, [.. embedded, .. context.Dss], "TSA", weak);
        if (!certificate.HasExtendedKeyUsage("1.3.6.1.5.5.7.3.8", critical: true))
            return (PdfCertificateTrust.Untrusted,
                ["NotValidForUsage: The certificate lacks the critical id-kp-timeStamping extended key usage of a TSA."],
                issuer);
        // Validity is judged at the token's time, not at the validation time.
        if (!certificate.IsValidAt(tokenTime))
            return (PdfCertificateTrust.Untrusted,
                ["NotTimeValid: The TSA certificate was not valid at the time in its token."],
                issuer);
        return (PdfCertificateTrust.NotChecked, [], issuer);
    }

    /// <summary>
    /// Walks the chain as far as the machinery can, checks the algorithms' floors along the way and returns the
    /// certificate's issuer when it is in the candidates --- otherwise null, the chain's end.
    /// </summary>
    private static CertificateFacts? CheckChain(CertificateFacts certificate, IReadOnlyList<CertificateFacts> pool, string owner, List<string> weak)
    {
        var chain = certificate.ChainAmong(pool);
        for (int i = 0; i < chain.Count; i++)
        {
            string subject = i == 0 ? owner + " certificate" : $"{owner} chain certificate \"{chain[i].SimpleName}\"";
            // The first certificate's key is weighed by the caller; here only the chain
            // certificates' keys are weighed.
            if (i > 0) AlgorithmPolicy.CheckKey(chain[i].KeyKind, chain[i].KeyBits, subject, weak);
            // A self-issued certificate at the chain's end is not weighed for its signature
            // algorithm.
            if (i < chain.Count - 1 || !chain[i].IsSelfIssued)
                AlgorithmPolicy.CheckSignature(chain[i].SignatureAlgorithm, subject, weak);
        }
        return certificate.IssuerAmong(pool);
    }

    /// <summary>
    /// A time-stamp token's own signature and the signer's certificate (among the token's certificates, then the
    /// /DSS ones): the certificate, or <c>null</c> with the verdict when it does not verify.
    /// </summary>
    private static (CertificateFacts? Certificate, PdfSignatureIntegrity Integrity) VerifyToken(
        TimestampToken token, string id, Context context)
    {
        var signer = token.SignedData.Signer;
        // Unsupported PSS parameters give Unsupported before any structural check, so such a token
        // is never reported invalid.
        if (signer.HasUnsupportedPss) return (null, PdfSignatureIntegrity.Unsupported);
        // The content-type attribute must name time-stamp token content, and the message digest
        // must match the token's content before the host is asked.
        if (signer.HasRepeatedAttributes || signer.ContentTypeAttribute != "1.2.840.113549.1.9.16.1.4" ||
            signer.Hash is not { } hash || signer.MessageDigest is null)
            return (null, PdfSignatureIntegrity.InvalidSignature);
        var candidates = CertificateFacts.ReadAll(token.SignedData.CertificateData).Concat(context.Dss);
        var certificate = FindCertificate(signer, candidates);
        if (certificate is null ||
            !CmsAlgorithms.Hash(hash, token.SignedData.Content).AsSpan().SequenceEqual(signer.MessageDigest))
            return (null, PdfSignatureIntegrity.InvalidSignature);
        var integrity = Verify(id, signer, certificate, context);
        // The certificate is returned only with a Valid verdict, so callers can treat a non-null
        // certificate as a verified signer.
        return (integrity == PdfSignatureIntegrity.Valid ? certificate : null, integrity);
    }

    private static CertificateFacts? FindCertificate(CmsSignerInfo signer, IEnumerable<CertificateFacts> candidates)
    {
        foreach (var candidate in candidates)
        {
            // When the signer gives issuer and serial, only those are matched and the subject key
            // identifier is never consulted. The first match wins, so the signature's own
            // certificates take precedence over the /DSS ones.
            if (signer.IssuerName is not null && signer.SerialNumber is not null)
            {
                if (candidate.IssuerName.AsSpan().SequenceEqual(signer.IssuerName) &&
                    CmsSignerInfo.SameSerial(candidate.SerialNumber, signer.SerialNumber))
                    return candidate;
                continue;
            }
            if (signer.SubjectKeyIdentifier is not null && candidate.SubjectKeyIdentifier is { } keyID &&
                keyID.AsSpan().SequenceEqual(signer.SubjectKeyIdentifier))
                return candidate;
        }
        return null;
    }

    private static PdfSignatureIntegrity Verify(
        string id, CmsSignerInfo signer, CertificateFacts certificate, Context context)
    {
        if (signer.SignedAttributes is null || signer.Hash is not { } hash) return PdfSignatureIntegrity.InvalidSignature;
        // A digest the host has no name for is Unsupported, not invalid.
        if (HashName(hash) is not { } hashName) return PdfSignatureIntegrity.Unsupported;
        ExternalVerification request;
        if (certificate.KeyKind == "rsa")
        {
            if (signer.SignatureOid == "1.2.840.113549.1.1.10")
            {
                if (signer.HasUnsupportedPss) return PdfSignatureIntegrity.Unsupported;
                request = new ExternalVerification(id, "RSA-PSS", hashName, CmsAlgorithms.HashSize(hash),
                    null, certificate.PublicKeyInfo, signer.SignedAttributes, signer.Signature);
            }
            else request = new ExternalVerification(id, "RSASSA-PKCS1-v1_5", hashName, 0, null,
                certificate.PublicKeyInfo, signer.SignedAttributes, signer.Signature);
        }
        else if (certificate.KeyKind == "ec")
        {
            int size = CurveSize(certificate.Curve);
            if (size == 0) return PdfSignatureIntegrity.Unsupported;
            // A PSS signature with an EC key is judged invalid. The DER signature is then turned
            // into r||s sized to the curve's field.
            if (signer.SignatureOid == "1.2.840.113549.1.1.10") return PdfSignatureIntegrity.InvalidSignature;
            if (RawEcdsa(signer.Signature, size) is not { } raw) return PdfSignatureIntegrity.InvalidSignature;
            request = new ExternalVerification(id, "ECDSA", hashName, 0, certificate.Curve,
                certificate.PublicKeyInfo, signer.SignedAttributes, raw);
        }
        else return PdfSignatureIntegrity.Unsupported;
        return context.Verify(request) ? PdfSignatureIntegrity.Valid : PdfSignatureIntegrity.InvalidSignature;
    }

    /// <summary>
    /// The revocation status the OCSP responses and CRLs give for the certificate, checked against its issuer:
    /// <see cref="PdfRevocationStatus.Revoked"/> wins, then Good, then Unknown.
    /// A response or a list the issuer did not sign is no evidence at all.
    /// </summary>
    private static PdfRevocationStatus RevocationOf(CertificateFacts certificate, CertificateFacts? issuer, Context context)
    {
        // Without an issuer, no response or list can be matched or its signature checked, so there
        // is no data.
        if (issuer is null) return PdfRevocationStatus.NoData;
        var at = context.Time;
        var status = PdfRevocationStatus.NoData;
        // The /DSS evidence first, then the signature's own; while collecting, only the host's checks are gathered.
        foreach (var ocsp in context.Ocsps.Concat(context.CmsOcsps))
        {
            try
            {
                var single = ocsp.Info.Find(certificate.SerialNumber, issuer.SubjectName, issuer.PublicKey);
                // While collecting, the signing check is still asked for every matching response,
                // but the status is not used, so every response's check is gathered.
                if (single is null || !OcspSigned(ocsp, issuer, context) || context.Collect) continue;
                // A revocation counts only if it took effect at or before the validation time; a
                // later one leaves the certificate good at that time.
                if (single.Status == OcspCertStatus.Revoked && single.RevokedAt is { } when && when <= at)
                    return PdfRevocationStatus.Revoked;
                // Revoked returns at once, Good replaces Unknown, and Unknown is set only while
                // nothing else was found. For Covers, thisUpdate 10:00 with nextUpdate 12:00
                // speaks for 11:00 but not 13:00. One issued at 14:00 speaks for 13:00 too.
                // Without nextUpdate, only instants at or before thisUpdate are covered.
                if (single.Status == OcspCertStatus.Good && Covers(single.ThisUpdate, single.NextUpdate, at))
                    status = PdfRevocationStatus.Good;
                else if (single.Status == OcspCertStatus.Unknown && status == PdfRevocationStatus.NoData &&
                    Covers(single.ThisUpdate, single.NextUpdate, at)) status = PdfRevocationStatus.Unknown;
            }
            catch (CryptographicException) { }
        }
        // Zipping two projections of the same concatenation pairs each CRL with its index.
        foreach (var (crlIndex, crl) in context.Crls.Concat(context.CmsCrls).Select(c => c.Index)
                     .Zip(context.Crls.Concat(context.CmsCrls).Select(c => c.Info)))
        {
            try
            {
                if (!crl.IsFor(certificate.IssuerName) || !CrlSigned(crlIndex, crl, issuer, context) || context.Collect)
                    continue;
                if (crl.RevocationOf(certificate.SerialNumber) is { } revokedAt && revokedAt <= at)
                    return PdfRevocationStatus.Revoked;
                // A CRL that does not list the serial gives Good only when its scope includes the
                // certificate and it speaks for the validation time.
                if (crl.CoversScopeOf(certificate) && Covers(crl.ThisUpdate, crl.NextUpdate, at))
                    status = PdfRevocationStatus.Good;
            }
            catch (CryptographicException) { }
        }
        return status;
    }

    /// <summary>
    /// Whether a /DSS OCSP response produced, or a CRL issued, at or after a moment shows the certificate not
    /// revoked by then, signed for its issuer.
    /// </summary>
    private static bool HasFreshRevocation(
        CertificateFacts certificate, CertificateFacts? issuer, DateTimeOffset since, Context context)
    {
        if (issuer is null) return false;
        foreach (var ocsp in context.Ocsps)
        {
            try
            {
                // Only /DSS evidence counts here, and it must be produced at or after the
                // timestamp. A revocation dated after the timestamp still shows the certificate
                // unrevoked at that time. A Revoked status without a date fails the lifted
                // comparison.
                if (ocsp.Info.ProducedAt < since) continue;
                var single = ocsp.Info.Find(certificate.SerialNumber, issuer.SubjectName, issuer.PublicKey);
                if (single is not null &&
                    (single.Status == OcspCertStatus.Good || (single.Status == OcspCertStatus.Revoked && single.RevokedAt > since)) &&
                    OcspSigned(ocsp, issuer, context)) return true;
            }
            catch (CryptographicException) { }
        }
        foreach (var (crlIndex, crl) in context.Crls)
        {
            try
            {
                if (crl.ThisUpdate < since || !crl.IsFor(certificate.IssuerName) || !crl.CoversScopeOf(certificate)) continue;
                if (crl.RevocationOf(certificate.SerialNumber) is not { } revokedAt || revokedAt > since)
                    if (CrlSigned(crlIndex, crl, issuer, context)) return true;
            }
            catch (CryptographicException) { }
        }
        return false;
    }

    /// <remarks>
    ///     The earliest verified document timestamp whose signed revision is longer than a revision.
    /// </remarks>
    private static DateTimeOffset? EarliestTimestampAfter(long revision, Context context)
    {
        DateTimeOffset? earliest = null;
        foreach (var timestamp in context.Timestamps)
            if (timestamp.Length > revision && (earliest is null || timestamp.Time < earliest.Value))
                earliest = timestamp.Time;
        return earliest;
    }

    /// <summary>Whether a response or list speaks for an instant: issued at or after it, or valid until it.</summary>
    private static bool Covers(DateTimeOffset thisUpdate, DateTimeOffset? nextUpdate, DateTimeOffset time) =>
        thisUpdate >= time || (nextUpdate is { } next && time <= next);

    private static bool OcspSigned(OcspEntry ocsp, CertificateFacts issuer, Context context)
    {
        var info = ocsp.Info;
        if (CmsAlgorithms.HashOfSignature(info.SignatureOid) is null) return false;
        var signed = false;
        var asked = new HashSet<string>(StringComparer.Ordinal);
        // The issuer is tried first, then the response's own certificates, then the /DSS ones;
        // duplicates are recognised by their SHA-256.
        foreach (var signerCandidate in (IEnumerable<CertificateFacts>)
                 [issuer, .. ocsp.Certificates, .. context.Dss])
        {
            // Each certificate that names the responder is asked once, up to the cap.
            if (!info.NamesResponder(signerCandidate.SubjectName, signerCandidate.PublicKey)) continue;
            if (asked.Contains(signerCandidate.Sha256)) continue;
            // The cap counts only distinct candidates that name the responder; the next one sets
            // the hit and ends the search.
            if (asked.Count == MaxResponderCandidates) { context.Hits.Candidates = true; break; }
            asked.Add(signerCandidate.Sha256);
            // While collecting, the loop does not stop at the first accepted candidate, because
            // every answer is true then. Each candidate's checks are gathered, and the second pass
            // uses whichever one the host accepts. Authority is checked before the response's own
            // signature.
            if (IsAuthorized(signerCandidate, issuer, info.ProducedAt, context) &&
                HostVerify($"ocsp:{ocsp.Index}:{signerCandidate.Sha256}", signerCandidate, info.SignatureOid, info.Tbs, info.Signature, context)) { signed = true; if (!context.Collect) break; }
        }
        return signed;
    }

    /// <summary>
    /// The issuer itself, or a delegated OCSP responder (OCSPSigning) valid when the response was produced,
    /// issued by the issuer and signed by it.
    /// </summary>
    private static bool IsAuthorized(CertificateFacts candidate, CertificateFacts issuer, DateTimeOffset producedAt, Context context)
    {
        // The issuer itself is authorized by byte equality. A delegated responder needs the
        // OCSP-signing usage, validity when the response was produced, and the issuer's name as
        // its issuer. Lastly it needs the issuer's signature on it, which is the only host check
        // here.
        if (candidate.RawData.AsSpan().SequenceEqual(issuer.RawData)) return true;
        return candidate.HasExtendedKeyUsage("1.3.6.1.5.5.7.3.9", critical: false) && candidate.IsValidAt(producedAt) &&
            candidate.IssuerName.AsSpan().SequenceEqual(issuer.SubjectName) &&
            HostVerify($"issued:{candidate.Sha256}:{issuer.Sha256}", issuer, candidate.SignatureAlgorithm, candidate.Tbs, candidate.SignatureValue, context);
    }

    /// <summary>The CRL's signature by the issuer, asked of the host.</summary>
    private static bool CrlSigned(string index, CrlInfo crl, CertificateFacts issuer, Context context) =>
        HostVerify($"crl:{index}:{issuer.Sha256}", issuer, crl.SignatureOid, crl.Tbs, crl.Signature, context);

    /// <summary>
    /// One signature the host checks: RSA PKCS#1 v1.5 or ECDSA (as the raw r||s), by the key's kind; anything
    /// else fails.
    /// </summary>
    private static bool HostVerify(string id, CertificateFacts key, string signatureOid, byte[] data, byte[] signature, Context context)
    {
        var hash = CmsAlgorithms.HashOfSignature(signatureOid);
        if (hash is null || HashName(hash.Value) is not { } name) return false;
        if (key.KeyKind == "rsa")
            return context.Verify(new ExternalVerification(id, "RSASSA-PKCS1-v1_5", name, 0, null, key.PublicKeyInfo, data, signature));
        if (key.KeyKind == "ec" && CurveSize(key.Curve) is > 0 and var size && RawEcdsa(signature, size) is { } raw)
            return context.Verify(new ExternalVerification(id, "ECDSA", name, 0, key.Curve, key.PublicKeyInfo, data, raw));
        return false;
    }

    /// <summary>
    /// These are the digest names the host receives; any other digest is never asked of the host.
    /// </summary>
    private static string? HashName(HashAlgorithmName hash) => hash.Name switch
    {
        "SHA1" => "SHA-1",
        "SHA256" => "SHA-256",
        "SHA384" => "SHA-384",
        "SHA512" => "SHA-512",
        _ => null,
    };

    /// <summary>
    /// Field size in bytes, rounded up: P-521 needs ceil(521 / 8) = 66.
    /// </summary>
    private static int CurveSize(string? curve) => curve switch { "P-256" => 32, "P-384" => 48, "P-521" => 66, _ => 0 };

    /// <summary>
    /// A DER ECDSA signature in the host's raw form: r||s, each <paramref name="size"/> bytes;
    /// <c>null</c> when the DER does not hold two integers that fit.
    /// </summary>
    internal static byte[]? RawEcdsa(byte[] signature, int size)
    {
        try
        {
            // DER integers are signed, so a 32-byte r with its top bit set arrives as 33 bytes
            // with a leading zero, which FitUnsigned strips.
            var reader = new AsnReader(signature, AsnEncodingRules.DER);
            var sequence = reader.ReadSequence();
            var r = sequence.ReadIntegerBytes().Span;
            var s = sequence.ReadIntegerBytes().Span;
            // Trailing data after the sequence, or after its second integer, rejects the
            // signature.
            if (reader.HasData || sequence.HasData) return null;
            // The new array starts zeroed, and FitUnsigned relies on that for left padding: a
            // 31-byte r lands at offset 1 of its 32-byte half.
            var raw = new byte[2 * size];
            return FitUnsigned(r, raw.AsSpan(0, size)) && FitUnsigned(s, raw.AsSpan(size)) ? raw : null;
        }
        catch (AsnContentException) { return null; }
    }

    /// <summary>
    /// The digest of the signed ranges by an algorithm --- from the first pass's record when there is one,
    /// else computed and recorded.
    /// </summary>
    private static byte[] Digest(
        ReadOnlySpan<byte> data, long[] range, HashAlgorithmName hash, Context context)
    {
        // Without a record, as in the single-pass Validate, every digest is computed afresh.
        if (context.Digests is not { } digests) return SignatureCos.HashRanges(data, range, hash);
        // The key looks like "0,1000,3000,500,SHA256". A digest depends only on the bytes and the
        // algorithm, so no host answer can change it.
        string key = string.Join(
            ',', range[0], range[1], range[2], range[3], hash.Name);
        if (!digests.TryGetValue(key, out var hashed))
        {
            hashed = SignatureCos.HashRanges(data, range, hash);
            digests[key] = hashed;
        }
        return hashed;
    }

    /// <summary>
    /// Only a Valid verdict is downgraded, to Unsupported; a failed one keeps its failure.
    /// </summary>
    private static PdfSignatureIntegrity RejectWeak(
        PdfSignatureIntegrity integrity, List<string> weak, Context context) =>
        weak.Count > 0 && context.RejectWeakAlgorithms && integrity == PdfSignatureIntegrity.Valid
            ? PdfSignatureIntegrity.Unsupported
            : integrity;

    /// <summary>An unsigned big-endian integer into a fixed-width field; false when it is negative or does not fit.</summary>
    internal static bool FitUnsigned(ReadOnlySpan<byte> value, Span<byte> target)
    {
        // This assumes at least one byte, as a DER integer always has; a set top bit means
        // negative.
        if ((value[0] & 0x80) != 0) return false;
        while (value.Length > 1 && value[0] == 0) value = value[1..];
        if (value.Length > target.Length) return false;
        // The target bytes before the copied value are not cleared, so they must already be zero.
        value.CopyTo(target[(target.Length - value.Length)..]);
        return true;
    }
}
