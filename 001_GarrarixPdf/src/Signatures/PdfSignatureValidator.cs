namespace Garrarix.Pdf.Signatures;

using System.Security.Cryptography.X509Certificates;
using Garrarix.Pdf;
using Garrarix.Pdf.Objects;

/// <summary>
/// Validates the signatures in a PDF.
/// </summary>
/// <remarks>
/// <para>
/// Implements <b>PDF 32000-2 §12.8.1</b> and <b>ETSI EN 319 142-1</b>
/// (PAdES). Whether a signature is cryptographically intact is proved
/// with CMS verification; what it covers is read from the file; and
/// whether anything changed afterwards is found by applying those
/// changes and comparing the result with the signed revision. Every
/// signature in the file is reported, valid or not, each against the
/// revision it was created in.
/// </para>
/// <para>
/// Certificate trust is evaluated for when the signature was made.
/// Revocation is verified offline against the Document Security Store
/// and the signature's own CMS structure.
/// </para>
/// </remarks>
[System.Runtime.Versioning.UnsupportedOSPlatform("browser")]
public static partial class PdfSignatureValidator
{
    /// <summary>
    /// Validates every signature in the file against <paramref name="options"/>.
    /// </summary>
    /// <remarks>
    /// A file with no signature yields an empty report, not an exception.
    /// A signature that cannot be examined is
    /// <see cref="PdfSignatureIntegrity.Unsupported" />, not an exception.
    /// </remarks>
    public static PdfSignatureReport Validate(
        ReadOnlyMemory<byte> pdf,
        PdfSignatureValidationOptions? options = null)
    {
        var options1 = options ?? PdfSignatureValidationOptions.Default;
        PdfSignatureReport? result;
        using (var file = PdfFile.Open(pdf, options1.OpenOptions))
        {
            var entries = SignatureCos.Enumerate(file);
            // The certification signature is found before the lock check because the locked report
            // needs it too.
            var certification = SignatureChecks.CertificationSignature(
                file,
                entries);

            // A file whose strings cannot be read at all is reported
            // without a tamper claim.
            if (file.IsLocked)
            {
                return SignatureChecks.Locked(
                    entries,
                    certification,
                    "set OpenOptions with its password or certificate.");
            }

            var dss = DssContent.Read(file);

            var dssCertificates = dss.LoadCertificates();

            // Entries that fail to decode come back null and are dropped by OfType, so bad DSS
            // data reduces evidence without failing the file.
            var crls = dss.Crls.Select(c => CrlInfo.TryDecode(c.Item1))
                .OfType<CrlInfo>()
                .ToList();
            var ocsps = dss.OcspResponses.Select(o => OcspInfo.TryDecode(o.Item1))
                .OfType<OcspInfo>()
                .ToList();

            // The certification signature's protection, the revisions,
            // and the document locks: facts of the file, not of any
            // signature.
            var (certificationProtection, revisions, documentLocks) =
                SignatureChecks.Layout(entries, certification, pdf.Length);

            // One budget over the whole validation: the modification
            // analysis and the document-timestamp comparison share it.
            // Exhaustion skips the file's expensive analyses, reports
            // them in Diagnostics, leaves Unsupported rather than
            // failing, and always terminates.
            var budget = new ValidationBudget(
                options1.MaxRevisions,
                options1.MaxComparedObjects);
            ModificationAnalyzer analyzer = new(
                file,
                budget,
                options1.OpenOptions);

            try
            {
                // Timestamps starts empty and is filled by ValidateDocumentTimestamp as timestamps
                // pass.
                Context context = new(
                    pdf,
                    options1,
                    dssCertificates,
                    crls,
                    ocsps,
                    analyzer,
                    SignatureChecks.DssOffsets(file),
                    [],
                    certificationProtection,
                    revisions,
                    documentLocks,
                    budget);
                List<PdfSignatureInfo> reports = [];
                List<string> diagnostics = [];
                // Signatures are admitted in enumeration order. With MaxSignatures at zero or
                // less, every entry goes to the unvalidated path below.
                var admitted = entries.Take(options1.MaxSignatures).ToHashSet();
                foreach (var entry in entries.Skip(options1.MaxSignatures))
                {
                    reports.Add(
                        SignatureChecks.Describe(
                            entry,
                            ReferenceEquals(entry, certification)) with
                        {
                            Integrity = PdfSignatureIntegrity.Unsupported,
                            ByteRange = SignatureCos.ReadByteRange(entry.Signature) ?? [],
                            SignedRevisionLength =
                                SignatureChecks.ValidRange(
                                    entry.Signature,
                                    pdf.Length) is { } r
                                    ? r[2] + r[3]
                                    : 0,
                        });
                }

                if (entries.Count > options1.MaxSignatures)
                {
                    diagnostics.Add(
                        $"Limit: The file has {entries.Count} signatures; only the first {options1.MaxSignatures} were validated (MaxSignatures).");
                }

                // Document timestamps validate first, the latest revision
                // first, so a signature's jump to a later timestamp's time
                // can rely on the timestamps already validated (§12.8.5).
                foreach (var entry in entries
                    .Where(e => admitted.Contains(e) && SignatureChecks.IsDocumentTimestamp(e.Signature))
                    .OrderByDescending(e => SignatureChecks.ValidRange(e.Signature, pdf.Length) is { } r ? r[2] + r[3] : -1L))
                {
                    reports.Add(
                        ValidateOne(
                            entry,
                            ReferenceEquals(entry, certification),
                            context));
                }

                // Ordinary signatures run only after every document timestamp. This lets
                // ProofTime, EarliestTimestampAfter and the B-LTA check see all of the valid
                // timestamps.
                foreach (var entry in entries
                    .Where(e => admitted.Contains(e) && !SignatureChecks.IsDocumentTimestamp(e.Signature)))
                {
                    reports.Add(
                        ValidateOne(
                            entry,
                            ReferenceEquals(entry, certification),
                            context));
                }

                if (budget.Exceeded)
                {
                    diagnostics.Add(
                        $"Limit: The file has more signed revisions or objects than the validation compares (MaxRevisions {options1.MaxRevisions}, MaxComparedObjects {options1.MaxComparedObjects}); the signatures beyond them are reported as Unsupported.");
                }

                // The report is always in revision order, whatever the validation order. OrderBy
                // is stable, so ties keep the order skipped, timestamps, signatures.
                result = new PdfSignatureReport(
                    reports.OrderBy(r => r.SignedRevisionLength).ToList())
                {
                    Diagnostics = diagnostics
                };
            }
            finally
            {
                // This runs inside the using, so the analyzer is disposed before the file it
                // reads.
                analyzer?.Dispose();
            }
        }
        return result;
    }

    /// <inheritdoc cref="Validate(ReadOnlyMemory{byte}, PdfSignatureValidationOptions?)"/>
    /// <remarks>
    /// Buffers the stream and validates it.
    /// </remarks>
    public static async Task<PdfSignatureReport> ValidateAsync(
        Stream stream,
        PdfSignatureValidationOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(stream);
        using MemoryStream buffer = new();
        await stream.CopyToAsync(buffer, cancellationToken).ConfigureAwait(false);
        // GetBuffer returns the whole backing array, which can exceed the data, so it is sliced to
        // Length. A MemoryStream cannot exceed int.MaxValue, so the cast holds.
        return Validate(buffer.GetBuffer().AsMemory(0, (int)buffer.Length), options);
    }

    /// <inheritdoc cref="Validate(ReadOnlyMemory{byte}, PdfSignatureValidationOptions?)"/>
    public static async Task<PdfSignatureReport> ValidateAsync(
        string path,
        PdfSignatureValidationOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(path);
        var bytes = await File.ReadAllBytesAsync(path, cancellationToken)
            .ConfigureAwait(false);
        return Validate(bytes, options);
    }

    private static PdfSignatureInfo ValidateOne(
        SignatureEntry entry,
        bool isCertification,
        Context context)
    {
        var span = context.Data.Span;
        var signature = entry.Signature;
        var subFilter = signature.GetName(SignatureNames.SubFilter);
        PdfSignatureInfo info = SignatureChecks.Describe(entry, isCertification);

        // The ByteRange must cover whole bytes around exactly one hole
        // holding the real contents: anything else is a file this
        // library does not recognize, never tamper (§12.8.1).
        if (SignatureChecks.ValidRange(signature, span.Length) is not { } range
            || !SignatureChecks.TryReadHole(span, range, out var contents)
            || !SignatureChecks.SameContents(signature, contents))
        {
            return info with
            {
                ByteRange = SignatureCos.ReadByteRange(signature) ?? [],
            };
        }

        var revision = range[2] + range[3];

        // Whether anything changed between this signature's revision
        // and the next, by applying those changes and comparing - a
        // file too damaged to apply them leaves the report Unsupported,
        // never a Tamper claim. A file with more signed revisions than
        // the explicit budget covers is the same case: exhaustion
        // leaves the report Unsupported, never a tamper claim, and
        // terminates.
        PdfModificationClass modification;
        List<int> modified = [];
        if (context.Analyzer.Analyze(context.Data, revision) is
            { } analysis)
        {
            (modification, modified) = analysis;
        }
        else
        {
            return info with
            {
                ByteRange = range,
                SignedRevisionLength = revision,
                CoversWholeDocument = revision == span.Length,
                Integrity = PdfSignatureIntegrity.Unsupported,
            };
        }

        var allowed = SignatureChecks.Allowed(
            info.Kind,
            info.DocMdpLevel,
            revision,
            context.Certification,
            context.DocumentLocks);

        // The field lock the signature applied, and a document
        // lock its dictionary declares. A document timestamp never
        // brings either: §12.8.4 forbids the two keys in those
        // dictionaries.
        var (fieldLock, documentLock) = info.Kind == PdfSignatureKind.DocumentTimestamp
            ? (null, null)
            : WorkflowCos.AppliedLock(signature);

        // The fields a field lock covers and the analysis changed.
        List<string> lockedChanged = modification != PdfModificationClass.None
            && fieldLock is not null
            ? [.. context.Analyzer.ChangedFields(context.Data, revision).Where(
                fieldLock.Covers)]
            : [];

        // The modification <= allowed test makes the declaration order of PdfModificationClass
        // significant: a class up to the allowed one counts as permitted. A changed field under
        // the signature's own lock also makes the changes not permitted.
        info = info with
        {
            ByteRange = range,
            SignedRevisionLength = revision,
            CoversWholeDocument = revision == span.Length,
            FieldLock = fieldLock,
            DocumentLock = documentLock,
            ModificationsAfter = modification == PdfModificationClass.None
                ? PdfModificationReport.None
                : new PdfModificationReport(
                    modification,
                    modified,
                    modification <= allowed
                        && lockedChanged.Count == 0)
                {
                    ChangedLockedFields = lockedChanged,
                },
        };

        // Document timestamps leave here with the modification report set, skipping the workflow
        // and SubFilter checks.
        if (info.Kind == PdfSignatureKind.DocumentTimestamp)
        {
            return ValidateDocumentTimestamp(info, span, range, contents, context);
        }

        // The §12.8.2.2 reference rules and the §12.6.4.4 MDP duties
        // the signature's workflow carries.
        info = info with
        {
            WorkflowProblems = SignatureChecks.WorkflowProblems(
                entry,
                revision,
                fieldLock,
                documentLock,
                context.Analyzer,
                context.Data,
                context.Revisions),
        };

        // SubFilter says what is to be verified; an absent or unrecognized
        // one is unsupported, never silently ETSI.CAdES.detached.
        if (subFilter is null
            || (!subFilter.Equals(SignatureNames.CAdESDetached)
                && !subFilter.Equals(SignatureNames.AdbePkcs7Detached)))
        {
            return info with { Integrity = PdfSignatureIntegrity.Unsupported };
        }

        CmsSignedData cms;
        try
        {
            cms = CmsSignedData.Decode(contents);
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            // Not a crasher: the CMS is not a form this library reads.
            return info;
        }

        var signer = cms.Signer;

        // A CMS structure carrying revocation data contributes
        // evidence to this signature - CRLs and OCSP basic
        // responses, merged with /DSS ones when both are present.
        List<CrlInfo> cmsCrls = [.. cms.EmbeddedCrls
            .Select(CrlInfo.TryDecode)
            .OfType<CrlInfo>()];
        List<OcspInfo> cmsOcsps = [.. cms.EmbeddedOcspResponses
            .Select(OcspInfo.TryDecode)
            .OfType<OcspInfo>()];
        if (cmsCrls.Count + cmsOcsps.Count > 0)
        {
            // The with-copy holds this signature's CMS evidence only, so the caller's Context
            // keeps empty CmsCrls and CmsOcsps. The copy shares the same Timestamps list, so
            // document timestamps added elsewhere stay visible to every copy.
            context = context with { CmsCrls = cmsCrls, CmsOcsps = cmsOcsps };
        }

        // A duplicated signed attribute is ambiguous, and content other
        // than id-data or a contentType attribute disagreement breaks
        // the eContent binding - never a verdict.
        if (signer.HasRepeatedAttributes
            || cms.ContentType != "1.2.840.113549.1.7.1"
            || (signer.ContentTypeAttribute is { } signed && signed != cms.ContentType))
        {
            return info;
        }

        if (signer.Hash is not { } digestAlgorithm
            || signer.MessageDigest is null
            || signer.SignedAttributes is null
            || signer.ContentTypeAttribute is null
            || CmsAlgorithms.KeyTypeOf(signer.SignatureOid) is not
            { } keyType
            || signer.HasUnsupportedPss)
        {
            return info with { Integrity = PdfSignatureIntegrity.Unsupported };
        }

        List<X509Certificate2> embedded = CertificateChecks.Load(cms.CertificateData);
        X509Certificate2? certificate = signer.FindCertificate([.. embedded, .. context.DssCertificates]);

        info = info with
        {
            Certificate = certificate,
            SignerName = certificate?.GetNameInfo(X509NameType.SimpleName, false) ?? info.SignerName,
        };

        // The byte check and the CMS check are what is proved: the
        // digest over the signed ranges, the signing certificate's
        // binding, and the signature value.
        var hashMatches = SignatureCos.HashRanges(span, range, digestAlgorithm)
            .AsSpan()
            .SequenceEqual(signer.MessageDigest);
        PdfSignatureIntegrity integrity = !hashMatches
            ? PdfSignatureIntegrity.Modified
            : certificate is null
                || (signer.SigningCertificateHash is { } sc
                    && !CmsAlgorithms.Hash(sc.Item1, certificate.RawData)
                        .AsSpan()
                        .SequenceEqual(sc.Item2))
                ? PdfSignatureIntegrity.CertificateMismatch
                : signer.VerifySignature(certificate)
                    ? PdfSignatureIntegrity.Valid
                    : PdfSignatureIntegrity.InvalidSignature;

        // Weak algorithms anywhere the file asserts a signature: signer
        // and chain material, and a time token's own imprint, signature,
        // and certificates (§12.8.3.2).
        List<string> weak = [];
        AlgorithmPolicy.CheckDigest(signer.DigestOid, "Signature", weak);
        AlgorithmPolicy.CheckSignature(signer.SignatureOid, "Signature", weak);
        if (certificate is not null)
        {
            AlgorithmPolicy.CheckKey(certificate, "Signer certificate", weak);
        }

        // PAdES-B-T: a time-stamp-token SignerInfo must verify over the
        // signature value and anchor to a trusted TSA, and the validation
        // jumps to its time with revocation current then.
        bool? timestampValid = null;
        DateTimeOffset? tokenTime = null, verifiedTime = null;
        PdfRevocationStatus? timestampRevocation = null;
        if (signer.TimestampToken is { } token)
        {
            try
            {
                var tst = TimestampToken.Decode(token);
                tokenTime = tst.Time;
                AlgorithmPolicy.CheckDigest(tst.ImprintOid, "Time-stamp imprint", weak);
                AlgorithmPolicy.CheckDigest(tst.SignedData.Signer.DigestOid, "Time-stamp", weak);
                AlgorithmPolicy.CheckSignature(tst.SignedData.Signer.SignatureOid, "Time-stamp", weak);
                var covers = tst.Covers(signer.Signature);
                var tsa = covers ? tst.Verify(context.DssCertificates) : null;
                // A token signed with unsupported PSS parameters is left unassessed (null) rather
                // than failed.
                if (covers && tst.SignedData.Signer.HasUnsupportedPss)
                {
                    timestampValid = null;
                }
                else if (tsa is null)
                {
                    timestampValid = false;
                }
                else
                {
                    AlgorithmPolicy.CheckKey(tsa, "TSA certificate", weak);

                    // The TSA is evaluated at the signature's proof time:
                    // the explicit validation time, a later trusted
                    // document timestamp's time, or now.
                    var embeddedTsa = CertificateChecks.Load(tst.SignedData.CertificateData);
                    // The TSA chain and revocation are judged at the signature's proof time, not
                    // at the token's own time. Validity at the token time is checked separately
                    // inside CheckTimestampAuthority.
                    var timestampEvaluationTime = ProofTime(revision, null, context);
                    var (tsaTrust, _, tsaIssuer) = CheckTimestampAuthority(
                        tsa,
                        embeddedTsa,
                        tst.Time,
                        timestampEvaluationTime,
                        context,
                        weak);
                    var tsaStatus = RevocationOf(tsa, tsaIssuer, timestampEvaluationTime, context);
                    timestampRevocation = tsaStatus;
                    // Only an Untrusted chain or a Revoked status fails the token. NotChecked
                    // trust and Unknown or NoData revocation leave it valid.
                    timestampValid =
                    tsaTrust != PdfCertificateTrust.Untrusted
                    && tsaStatus != PdfRevocationStatus.Revoked;

                    // B-T is Trusted: the certificate chains AND its
                    // evaluation-time status is not Revoked (§12.3.3.3).
                    verifiedTime = timestampValid == true
                        && tsaTrust == PdfCertificateTrust.Trusted
                        ? tst.Time
                        : null;
                }
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                timestampValid = false;
            }
        }

        info = info with
        {
            Integrity = integrity,
            TimestampValid = timestampValid,
            TimestampTime = tokenTime,
            TimestampRevocation = timestampRevocation,
            WeakAlgorithms = weak,
        };

        // Without a certificate there is no chain, revocation or level. Integrity is already
        // CertificateMismatch here.
        if (certificate is null)
        {
            return info with { Integrity = RejectWeak(integrity, weak, context) };
        }

        var policy = PdfCertificatePolicyInfo.Read(certificate);
        info = info with { CertificatePolicy = policy };

        var evaluationTime = ProofTime(revision, verifiedTime, context);
        var (trust, problems, chainIssuer) = CheckChain(
            certificate,
            embedded,
            evaluationTime,
            context,
            "Signer",
            weak);

        // RejectWeak runs only now because CheckChain appends the chain's algorithms to weak.
        info = info with { Integrity = RejectWeak(integrity, weak, context) };

        // §12.8.2.3: the signing certificate must allow digital signature
        // (or non-repudiation). An absent keyUsage is unrestricted.
        // The usage is checked only when CheckChain is on.
        if (context.Options.CheckChain
            && !CertificateChecks.AllowsDocumentSigning(certificate))
        {
            trust = PdfCertificateTrust.Untrusted;
            problems =
            [
                .. problems,
                "NotValidForUsage: The certificate's key usage allows neither digitalSignature nor nonRepudiation.",
            ];
        }

        // Policy selection is a verifier preference; a requested policy the
        // certificate does not assert fails the chain decision (§12.8.2.3).
        if (PolicyProblems(policy, context.Options) is { Count: > 0 } policyProblems)
        {
            trust = PdfCertificateTrust.Untrusted;
            problems = [.. problems, .. policyProblems];
        }

        // Revocation is computed even when trust is Untrusted; the two are reported separately.
        var revocation = RevocationOf(certificate, chainIssuer, evaluationTime, context);

        // PAdES levels: B-B is a signed attribute binding the
        // signer certificate; B-T a valid timestamp; B-LT embedded
        // revocation covering the signer; B-LTA a document
        // timestamp over the DSS itself (a timestamp after the DSS).
        // Independent of chain trust - revocation evidence is data, and
        // trust is reported separately.
        PadesLevel? level = null;

        // A signature with adbe.pkcs7.detached, or without the signing-certificate attribute,
        // never receives a PAdES level.
        if (subFilter.Equals(SignatureNames.CAdESDetached)
            && signer.SigningCertificateHash is not null)
        {
            level = PadesLevel.BB;
            // Here any retained document timestamp over a later revision lifts the level to B-T,
            // trusted or not. ProofTime, by contrast, only lets Trusted ones retime the
            // evaluation.
            if (timestampValid == true
                || context.Timestamps.Any(
                    t => t.Length > revision))
            {
                level = PadesLevel.BT;

                // B-LT: Good revocation, a DSS written at or after this
                // revision, and evidence fresh at the time of the
                // signature timestamp, else of the earliest later
                // document timestamp.
                var dssWrittenAt = timestampValid == true
                    ? tokenTime
                    : EarliestTimestampAfter(revision, context);
                // The DSS must have been written at or after this revision, and its evidence must
                // be fresh at the signature-timestamp time, or otherwise at the earliest later
                // document timestamp.
                if (revocation == PdfRevocationStatus.Good
                    && context.DssOffsets.Any(o => o >= revision)
                    && dssWrittenAt is { } stamptime
                    && HasFreshRevocation(
                        certificate,
                        chainIssuer,
                        stamptime,
                        context))
                {
                    level = PadesLevel.BLT;

                    // B-LTA: a document timestamp covers a DSS written
                    // after this revision.
                    if (context.Timestamps.Any(
                        t => t.CoversDssWrittenAfter(revision)))
                    {
                        level = PadesLevel.BLTA;
                    }
                }
            }
        }

        return info with
        {
            Trust = trust,
            TrustProblems = problems,
            Revocation = revocation,
            Level = level,
        };
    }

    /// <summary>
    /// Validates a document timestamp (<b>PDF 32000-2 §12.8.5</b>): a
    /// CAdES content-timestamp whose messageImprint is a hash of the
    /// referenced ranges, whose TSA chains to a trusted root with a
    /// timestamping EKU, and which then becomes a long-term-validation
    /// trust point (stored after validation so a later timestamp sees
    /// it).
    /// </summary>
    private static PdfSignatureInfo ValidateDocumentTimestamp(
        PdfSignatureInfo info,
        ReadOnlySpan<byte> data,
        long[] range,
        byte[] contents,
        Context context)
    {
        TimestampToken token;
        X509Certificate2? tsaCertificate;
        try
        {
            token = TimestampToken.Decode(contents);
            tsaCertificate = token.Verify(context.DssCertificates);
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            return info;
        }

        // The imprint is a digest of the referenced ranges; an imprint
        // hash algorithm outside this library's decision table is
        // Unsupported rather than a structural failure.
        if (CmsAlgorithms.HashOf(token.ImprintOid) is not { } hash)
        {
            return info with { Integrity = PdfSignatureIntegrity.Unsupported };
        }
        List<string> weak = [];
        AlgorithmPolicy.CheckDigest(token.ImprintOid, "Time-stamp imprint", weak);
        AlgorithmPolicy.CheckDigest(token.SignedData.Signer.DigestOid, "Time-stamp", weak);
        AlgorithmPolicy.CheckSignature(token.SignedData.Signer.SignatureOid, "Time-stamp", weak);
        if (tsaCertificate is not null)
        {
            AlgorithmPolicy.CheckKey(tsaCertificate, "TSA certificate", weak);
        }

        // An imprint mismatch gives Modified before the PSS and TSA checks are consulted.
        PdfSignatureIntegrity integrity = !token.Imprint.SequenceEqual(
            SignatureCos.HashRanges(data, range, hash))
            ? PdfSignatureIntegrity.Modified
            : token.SignedData.Signer.HasUnsupportedPss
                ? PdfSignatureIntegrity.Unsupported
                : tsaCertificate is null
                    ? PdfSignatureIntegrity.InvalidSignature
                    : PdfSignatureIntegrity.Valid;
        // TimestampValid starts false and becomes true only at the end, once integrity, trust and
        // revocation all pass.
        info = info with
        {
            Integrity = integrity,
            WeakAlgorithms = weak,
            TimestampTime = token.Time,
            TimestampValid = false,
            Certificate = tsaCertificate,
            SignerName = tsaCertificate?.GetNameInfo(X509NameType.SimpleName, false),
        };
        if (tsaCertificate is null)
        {
            return info;
        }

        var embeddedTsa = CertificateChecks.Load(
            token.SignedData.CertificateData);
        // SignedRevisionLength was set by ValidateOne before this call.
        var evaluationTime = ProofTime(info.SignedRevisionLength, null, context);
        var (tsaTrust, problems, tsaIssuer) = CheckTimestampAuthority(
            tsaCertificate,
            embeddedTsa,
            token.Time,
            evaluationTime,
            context,
            weak);

        // This must follow CheckTimestampAuthority, which adds the TSA chain's algorithms to weak.
        integrity = RejectWeak(integrity, weak, context);
        info = info with { Integrity = integrity };

        // §12.8.5: the TSA certificate's revocation status at the
        // evaluation time.
        var tsaRevocation = RevocationOf(
            tsaCertificate,
            tsaIssuer,
            evaluationTime,
            context);

        // A valid timestamp over a revision becomes a trust point for
        // earlier content. A revoked TSA certificate or an untrusted
        // chain fails the timestamp.
        var valid = integrity == PdfSignatureIntegrity.Valid
            && tsaTrust != PdfCertificateTrust.Untrusted
            && tsaRevocation != PdfRevocationStatus.Revoked;
        // Only a valid timestamp becomes a trust point. Trusted records whether its chain was
        // actually built, rather than NotChecked, which is what ProofTime requires.
        if (valid)
        {
            context.Timestamps.Add(
                new DocumentTimestampRevision(
                    context.Data,
                    info.SignedRevisionLength,
                    token.Time,
                    tsaTrust == PdfCertificateTrust.Trusted,
                    context.Budget,
                    context.Options.OpenOptions));
        }

        return info with
        {
            TimestampValid = valid,
            Trust = tsaTrust,
            TrustProblems = problems,
            Revocation = tsaRevocation,
        };
    }

    /// <summary>
    /// Only a Valid result is downgraded, and only when the option asks for it. Modified, Invalid
    /// and the rest are kept as they are, and the weak list is reported either way.
    /// </summary>
    private static PdfSignatureIntegrity RejectWeak(
        PdfSignatureIntegrity integrity,
        List<string> weak,
        Context context) =>
        weak.Count > 0
            && context.Options.RejectWeakAlgorithms
            && integrity == PdfSignatureIntegrity.Valid
                ? PdfSignatureIntegrity.Unsupported
                : integrity;

    /// <summary>
    /// The instant certificate status is evaluated at: an
    /// explicit <see cref="PdfSignatureValidationOptions.ValidationTime"/>
    /// wins; otherwise the earliest of <paramref name="own"/> and a later
    /// document timestamp's time, else <see cref="DateTimeOffset.UtcNow"/>.
    /// A timestamp counts only if it is Trusted and a later revision - an
    /// untrusted one must not retime an earlier signature's validation
    /// (§12.8.3.3).
    /// </summary>
    private static DateTimeOffset ProofTime(
        long revision,
        DateTimeOffset? own,
        Context context)
    {
        // An explicit ValidationTime overrides everything, including the signature's own verified
        // timestamp.
        if (context.Options.ValidationTime is { } explicitTime)
        {
            return explicitTime;
        }

        // The earliest candidate wins. Example: own time 10:00 and a later trusted timestamp at
        // 12:00 give 10:00; with no own time the result is 12:00; with neither, the current time.
        DateTimeOffset? found = own;
        foreach (var t in context.Timestamps)
        {
            if (t.Trusted
                && t.Length > revision
                && (found is null || t.Time < found))
            {
                found = t.Time;
            }
        }

        return found ?? DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// The TSA-specific timestamp checks on top of chain building.
    /// </summary>
    private static (
        PdfCertificateTrust Trust,
        IReadOnlyList<string> Problems,
        X509Certificate2? ChainIssuer) CheckTimestampAuthority(
        X509Certificate2 certificate,
        IEnumerable<X509Certificate2> embedded,
        DateTimeOffset tokenTime,
        DateTimeOffset time,
        Context context,
        List<string> weak)
    {
        var chain = CheckChain(
            certificate,
            embedded,
            time,
            context,
            "TSA",
            weak);
        var (trust, problems, issuer) = chain;

        const string timestamping = "1.3.6.1.5.5.7.3.8";
        // Even when CheckChain is off, this check and the token-time check below still run. Either
        // failure turns NotChecked into Untrusted.
        if (!CertificateChecks.HasExtendedKeyUsage(
                certificate,
                timestamping,
                true))
        {
            return (
                PdfCertificateTrust.Untrusted,
                [
                    .. problems,
                    "NotValidForUsage: The certificate lacks the critical id-kp-timeStamping extended key usage of a TSA.",
                ],
                issuer);
        }

        // The certificate must be within its validity at the token's time. The chain itself was
        // built at the evaluation time.
        if (!CertificateChecks.IsValidAt(certificate, tokenTime))
        {
            return (
                PdfCertificateTrust.Untrusted,
                [
                    .. problems,
                    "NotTimeValid: The TSA certificate was not valid at the time in its token.",
                ],
                issuer);
        }

        return chain;
    }

    /// <summary>
    /// Builds the chain without revocation checking and reports the
    /// chain's trust level and the reasons the builder refused - the
    /// issuer is supplied from /DSS or the CMS by the caller.
    /// </summary>
    private static (
        PdfCertificateTrust Trust,
        IReadOnlyList<string> Problems,
        X509Certificate2? Issuer) CheckChain(
        X509Certificate2 certificate,
        IEnumerable<X509Certificate2> embedded,
        DateTimeOffset time,
        Context context,
        string owner,
        List<string> weak)
    {
        // The pool supplies the issuer for revocation even when no chain is built.
        CertificatePool pool = new();
        pool.AddRange(embedded);
        pool.AddRange(context.DssCertificates);
        if (context.Options.TrustedRoots is { } trusted)
        {
            pool.AddRange(trusted);
        }

        var issuer = pool.IssuerOf(certificate);

        // Weak material is checked on the chain the certificate builds
        // through - the certificate itself is the signer's or TSA's.
        if (!context.Options.CheckChain)
        {
            AlgorithmPolicy.CheckChain(
                pool.ChainOf(certificate),
                owner,
                weak);
            return (PdfCertificateTrust.NotChecked, Array.Empty<string>(), issuer);
        }

        using X509Chain chain = new();
        // Revocation is decided offline by RevocationOf from the file's evidence, so the platform
        // builder must not check it.
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        chain.ChainPolicy.DisableCertificateDownloads =
            !context.Options.AllowCertificateDownloads;
        chain.ChainPolicy.VerificationTime = time.UtcDateTime;
        chain.ChainPolicy.ExtraStore.AddRange(pool.All.ToArray());
        // Custom root trust applies only to a non-empty TrustedRoots list. An empty or absent list
        // leaves the builder on the system trust store.
        if (context.Options.TrustedRoots is { Count: > 0 } roots)
        {
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.CustomTrustStore.AddRange(roots.ToArray());
        }

        var chainBuilt = chain.Build(certificate);
        List<string> problems = [.. chain.ChainStatus
            .Where(s => s.Status is not X509ChainStatusFlags.NoError)
            .Select(s => $"{s.Status}: {s.StatusInformation.Trim()}")
            .Distinct(StringComparer.Ordinal)];

        // A built chain's second element replaces the pool's guess at the issuer. A lone
        // self-signed certificate keeps the pool's issuer, which may be null.
        if (chain.ChainElements.Count > 1)
        {
            issuer = chain.ChainElements[1].Certificate;
        }

        // Every algorithm along the built chain.
        AlgorithmPolicy.CheckChain(
            [.. chain.ChainElements.Select(e => e.Certificate)],
            owner,
            weak);

        return (chainBuilt ? PdfCertificateTrust.Trusted : PdfCertificateTrust.Untrusted, problems, issuer);
    }

    /// <summary>
    /// The strongest fresh revocation evidence for a certificate across
    /// the file's <c>/DSS</c> and the signature's own CMS structure.
    /// </summary>
    private static PdfRevocationStatus RevocationOf(
        X509Certificate2 certificate,
        X509Certificate2? issuer,
        DateTimeOffset time,
        Context context)
    {
        // Both the OCSP lookup and the CRL signature check need the issuer, so without one there
        // is no evidence at all.
        if (issuer is null)
        {
            return PdfRevocationStatus.NoData;
        }

        PdfRevocationStatus result = PdfRevocationStatus.NoData;
        // Precedence: the first Revoked found returns at once, Good overrides Unknown, and Unknown
        // is kept only over NoData. A revocation dated after the evaluation time does not count. A
        // response that throws is skipped, not fatal.
        foreach (var ocsp in context.Ocsps.Concat(context.CmsOcsps))
        {
            try
            {
                var single = ocsp.Find(certificate, issuer);
                if (single is null || !ocsp.VerifySignature(issuer, context.DssCertificates))
                {
                    continue;
                }

                if (single.Status == OcspCertStatus.Revoked
                    && single.RevokedAt <= time)
                {
                    return PdfRevocationStatus.Revoked;
                }

                if (single.Status == OcspCertStatus.Good
                    && Covers(single.ThisUpdate, single.NextUpdate, time))
                {
                    result = PdfRevocationStatus.Good;
                }
                else if (single.Status == OcspCertStatus.Unknown
                    && result == PdfRevocationStatus.NoData
                    && Covers(single.ThisUpdate, single.NextUpdate, time))
                {
                    result = PdfRevocationStatus.Unknown;
                }
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
            }
        }

        // The CRLs are read even after an OCSP Good, so a CRL entry can still turn the result into
        // Revoked.
        foreach (var crl in context.Crls.Concat(context.CmsCrls))
        {
            try
            {
                if (!crl.IsFor(certificate) || !crl.VerifySignature(issuer))
                {
                    continue;
                }

                if (crl.RevocationOf(certificate.SerialNumberBytes.Span)
                    is { } revokedAt && revokedAt <= time)
                {
                    return PdfRevocationStatus.Revoked;
                }

                if (crl.CoversScopeOf(certificate)
                    && Covers(crl.ThisUpdate, crl.NextUpdate, time))
                {
                    result = PdfRevocationStatus.Good;
                }
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
            }
        }

        return result;
    }

    /// <summary>
    /// The earliest retained document timestamp after
    /// <paramref name="revision"/>, if any - the time the B-LTA DSS
    /// was written (§12.8.4.3).
    /// </summary>
    private static DateTimeOffset? EarliestTimestampAfter(
        long revision,
        Context context)
    {
        DateTimeOffset? earliest = null;
        // Unlike ProofTime, this does not require the timestamp to be Trusted.
        foreach (var t in context.Timestamps)
        {
            if (t.Length > revision
                && (earliest is null || t.Time < earliest))
            {
                earliest = t.Time;
            }
        }

        return earliest;
    }

    /// <summary>
    /// PAdES-B-LT's fresh-status requirement: <paramref name="certificate"/>
    /// has current (produced or updated at or after <paramref name="since"/>)
    /// Good or Revoked OCSP/CRL evidence - a revocation a holder
    /// would already see at <paramref name="since"/> does NOT establish
    /// it (§12.6.3.3).
    /// </summary>
    private static bool HasFreshRevocation(
        X509Certificate2 certificate,
        X509Certificate2? issuer,
        DateTimeOffset since,
        Context context)
    {
        if (issuer is null)
        {
            return false;
        }

        // Only /DSS evidence counts here, not the CMS-embedded lists. Example with since 10:00: an
        // OCSP Good produced at 11:00 qualifies; one produced at 09:00 does not; a Revoked
        // response produced at 11:00 with revocation at 10:30 qualifies.
        foreach (var ocsp in context.Ocsps)
        {
            try
            {
                if (ocsp.ProducedAt >= since
                    && ocsp.Find(certificate, issuer) is { } single
                    && (single.Status == OcspCertStatus.Good
                        || (single.Status == OcspCertStatus.Revoked
                            && single.RevokedAt > since))
                    && ocsp.VerifySignature(issuer, context.DssCertificates))
                {
                    return true;
                }
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
            }
        }

        foreach (var crl in context.Crls)
        {
            try
            {
                // A CRL issued at or after since qualifies unless it lists the certificate as
                // revoked at or before since.
                if (crl.ThisUpdate >= since
                    && crl.IsFor(certificate)
                    && crl.CoversScopeOf(certificate)
                    && !((crl.RevocationOf(
                        certificate.SerialNumberBytes.Span) is { } revokedAt)
                        && revokedAt <= since)
                    && crl.VerifySignature(issuer))
                {
                    return true;
                }
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
            }
        }

        return false;
    }

    private static bool Covers(
        DateTimeOffset thisUpdate,
        DateTimeOffset? nextUpdate,
        DateTimeOffset time) =>
        thisUpdate >= time || (nextUpdate is { } next && time <= next);

    /// <summary>
    /// Every with-copy shares these list instances; only CmsCrls and CmsOcsps are replaced per
    /// signature.
    /// </summary>
    private sealed record Context(
        ReadOnlyMemory<byte> Data,
        PdfSignatureValidationOptions Options,
        List<X509Certificate2> DssCertificates,
        List<CrlInfo> Crls,
        List<OcspInfo> Ocsps,
        ModificationAnalyzer Analyzer,
        List<long> DssOffsets,
        List<DocumentTimestampRevision> Timestamps,
        (long, int)? Certification,
        Dictionary<string, long> Revisions,
        List<(long, int)> DocumentLocks,
        ValidationBudget Budget)
    {
        public List<CrlInfo> CmsCrls { get; init; } = [];

        public List<OcspInfo> CmsOcsps { get; init; } = [];
    }
}
