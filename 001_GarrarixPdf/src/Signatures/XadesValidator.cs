using System.Globalization;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml;

namespace Garrarix.Pdf.Signatures;

/// <summary>
/// Checks signatures in the XAdES format, the XML counterpart of PAdES-BASELINE-T/LT: an
/// enveloped XML-DSig signature from <c>http://www.w3.org/2000/09/xmldsig#</c> carrying a
/// <c>ds:Object/xades:QualifyingProperties/xades:SignedProperties</c> element with
/// <c>SigningTime</c>, <c>SigningCertificateV2</c> and <c>SignaturePolicyIdentifier</c>,
/// and optionally a <c>xades:UnsignedProperties</c> carrying
/// <c>xades:UnsignedSignatureProperties/*:SignatureTimeStamp</c> (RFC 3161 tokens covering
/// the <c>ds:SignatureValue</c> element) and
/// <c>xades:CertificateValues</c>/<c>xades:RevocationValues</c>.
/// </summary>
[UnsupportedOSPlatform("browser")]
public static class XadesValidator
{
    /// <summary>
    /// The roles are compared after ToLowerInvariant, so every entry here must stay lowercase or it
    /// can never match.
    /// </summary>
    private static readonly string[] FacturaeRoles =
    [
        "emisor", "receptor", "tercero", "supplier", "customer", "third party", "third-party",
    ];

    /// <summary>
    /// Each of these caps is checked before the matching elements are decoded or hashed, so an
    /// oversized signature is refused as Limit/unsupported without doing that work.
    /// </summary>
    private const int MaxReferences = 64;
    private const int MaxKeyInfoCertificates = 128;
    private const int MaxTimestamps = 8;

    // The most canonicalization a check may do, per signature and floored at 1 MB: the
    // parser caps the input's size and entities but not its element count, so without a
    // budget one document of repeated empty elements runs superlinear.
    private const long BudgetPerSignature = 10;
    /// <summary>
    /// 1 &lt;&lt; 20 is 1,048,576, the floor added to every budget.
    /// </summary>
    private const long BudgetFloor = 1 << 20;

    // What a check stopped canonicalizing at the budget reports as; "Limit:" keeps the
    // signature out of Signed and outside the usual unsupported grouping. Matched by the
    // prefix only - the thresholds in the rest are internal.
    private const string BudgetProblem = "Limit: The signature check canonicalized more than its budget";

    /// <summary>
    /// Validates the XAdES signatures of a standalone XML document; each is reported with
    /// <see cref="AdesFormat.Xades"/>.
    /// </summary>
    public static AdesSignatureReport Validate(
        ReadOnlyMemory<byte> xml,
        AdesValidationOptions? options = null)
    {
        options ??= AdesValidationOptions.Default;
        return Validate(XmlDsig.Load(xml), options, xml.Length);
    }

    internal static AdesSignatureReport Validate(
        XmlDocument document,
        AdesValidationOptions options,
        long? size = null)
    {
        // The raw byte length is preferred when the caller has it; otherwise the serialized
        // document's character count stands in as the size the budget scales with.
        var budget = size ?? document.OuterXml.Length;
        var results = new List<AdesSignatureInfo>();
        var diagnostics = new List<string>();
        var skipped = 0;
        // GetElementsByTagName walks the whole document in order, so a signature nested inside
        // another signed element is found and counted too.
        foreach (XmlElement signature in document.GetElementsByTagName("Signature", "http://www.w3.org/2000/09/xmldsig#"))
        {
            // Signatures past MaxSignatures are only counted, never checked, so the diagnostic
            // below can give the total and the number skipped.
            if (results.Count >= options.MaxSignatures)
            {
                skipped++;
                continue;
            }
            // Each signature gets its own budget - "per signature" - so a document of many
            // small signatures is not refused as a whole.
            using var _ = XmlCanonicalizer.LimitTo(Budget(budget, 1));
            results.Add(ValidateOne(signature, options));
        }
        if (skipped > 0)
        {
            diagnostics.Add(
                $"Limit: The document has {results.Count + skipped} signatures; only the first {options.MaxSignatures} were checked and {skipped} are not reported (MaxSignatures).");
        }
        // The document-level diagnostic is added at most once, however many signatures hit the
        // budget, and it matches on the prefix because the budget text may carry more after it.
        if (results.Any(r => r.Problems.Any(p => p.StartsWith(BudgetProblem, StringComparison.Ordinal))))
        {
            diagnostics.Add(
                "Limit: A signature check stopped canonicalizing at its budget; that signature is reported as unsupported.");
        }
        return new AdesSignatureReport(results) { Diagnostics = diagnostics, SkippedSignatures = skipped };
    }

    internal static AdesSignatureInfo ValidateOne(XmlElement signature, AdesValidationOptions options)
    {
        var info = new AdesSignatureInfo
        {
            Format = AdesFormat.Xades,
            Id = XmlDsig.IdOf(signature),
            Integrity = PdfSignatureIntegrity.Malformed,
        };
        var problems = new List<string>();
        // Standalone, each signature gets a budget of its own; the whole-document check
        // already installs one per signature.
        using var own = XmlCanonicalizer.HasBudget
            ? null
            : XmlCanonicalizer.LimitTo(Budget(signature.OwnerDocument.OuterXml.Length, 1));
        try
        {
            return ValidateCore(signature, options, info, problems);
        }
        catch (XmlReferenceException ex)
        {
            problems.Add(ex.Message);
            // XmlReferenceException alone can turn the verdict into Unsupported; base64 and
            // cryptographic failures always leave it Malformed.
            return info with { Integrity = ex.Unsupported ? PdfSignatureIntegrity.Unsupported : PdfSignatureIntegrity.Malformed, Problems = problems };
        }
        catch (FormatException)
        {
            problems.Add("Malformed: A base64 value of the signature cannot be read.");
            return info with { Problems = problems };
        }
        catch (CryptographicException ex)
        {
            problems.Add("Malformed: " + ex.Message);
            return info with { Problems = problems };
        }
    }

    private static AdesSignatureInfo ValidateCore(
        XmlElement signature,
        AdesValidationOptions options,
        AdesSignatureInfo info,
        List<string> problems)
    {
        var weak = new List<string>();
        var signedInfo = XmlDsig.Child(signature, "http://www.w3.org/2000/09/xmldsig#", "SignedInfo")
            ?? throw new XmlReferenceException("The signature has no SignedInfo.");
        var method = XmlDsig.Child(signedInfo, "http://www.w3.org/2000/09/xmldsig#", "CanonicalizationMethod")
            ?? throw new XmlReferenceException("The signature has no CanonicalizationMethod.");
        var canonicalization = XmlC14N.FromUri(
            method.GetAttribute("Algorithm"),
            XmlReferenceProcessor.InclusivePrefixes(method))
            ?? throw new XmlReferenceException(
                $"The canonicalization \"{method.GetAttribute("Algorithm")}\" is not supported.",
                unsupported: true);
        var signatureMethod = XmlDsig.Child(signedInfo, "http://www.w3.org/2000/09/xmldsig#", "SignatureMethod")
            ?.GetAttribute("Algorithm");
        var algorithm = XmlDsig.ReadSignatureUri(signatureMethod)
            ?? throw new XmlReferenceException($"The signature algorithm \"{signatureMethod}\" is not supported.", unsupported: true);
        // Item1 is the key type and Item2 the hash, as VerifyValue uses them; a SHA-1 signature is
        // only noted as weak here and is refused later only if the options reject weak algorithms.
        if (algorithm.Item2 == HashAlgorithmName.SHA1)
        {
            weak.Add("Signature: SHA-1 signature");
        }

        // The references: each reference's URI resolves through its transform chain to a
        // node of the document this signature is in, and its digest must match - this is
        // what covers the signed properties and whatever else the signature claims.
        var document = signature.OwnerDocument;
        // Materialized once so the count limit and the loop see the same list.
        var references = XmlDsig.Children(signedInfo, "http://www.w3.org/2000/09/xmldsig#", "Reference").ToList();
        if (references.Count == 0)
        {
            throw new XmlReferenceException("The signature has no reference.");
        }
        if (references.Count > MaxReferences)
        {
            // Checked before any reference is processed, so an oversized list costs no
            // canonicalization.
            throw new XmlReferenceException($"Limit: The signature has more than {MaxReferences} references.", unsupported: true);
        }

        var integrity = PdfSignatureIntegrity.Valid;
        var coversWhole = false;
        var detached = new List<XmlElement>();
        // The digested bytes are kept in reference order because the archive time-stamp input is
        // built from them.
        var digested = new List<byte[]>(references.Count);
        foreach (var reference in references)
        {
            var methodName = XmlDsig.Child(reference, "http://www.w3.org/2000/09/xmldsig#", "DigestMethod")
                ?.GetAttribute("Algorithm");
            var hash = XmlDsig.HashOfDigestUri(methodName)
                ?? throw new XmlReferenceException($"The digest algorithm \"{methodName}\" is not supported.", unsupported: true);
            if (hash == HashAlgorithmName.SHA1)
            {
                weak.Add("Reference: SHA-1 digest");
            }
            var bytes = XmlReferenceProcessor.Process(signature, reference, out var referenced, out var unsupported);
            digested.Add(bytes);
            var expected = XmlDsig.FromBase64(
                XmlDsig.Child(reference, "http://www.w3.org/2000/09/xmldsig#", "DigestValue")?.InnerText);
            // A mismatch does not stop the loop: every reference is still processed and each
            // failing one gets its own problem.
            if (!CmsAlgorithms.Hash(hash, bytes).AsSpan().SequenceEqual(expected))
            {
                integrity = PdfSignatureIntegrity.Modified;
                problems.Add($"Modified: The digest of the reference \"{reference.GetAttribute("URI")}\" does not match.");
            }
            // A null target is how the processor reports the whole document; the document element
            // is treated the same way.
            if (referenced == null || referenced == document.DocumentElement)
            {
                // A reference to the whole document covers it only if its transforms leave
                // out nothing but signatures.
                if (unsupported)
                {
                    problems.Add($"Coverage: A transform of the reference \"{reference.GetAttribute("URI")}\" leaves out content other than signatures.");
                }
                else
                {
                    coversWhole = true;
                }
            }
            else if (!unsupported)
            {
                // Only element references whose transforms leave out nothing but signatures are
                // kept; the coverage checks for the signed properties and KeyInfo compare against
                // this list by reference identity.
                detached.Add(referenced);
            }
        }

        // The key material: certificates named in the signature itself.
        var keyInfo = XmlDsig.Child(signature, "http://www.w3.org/2000/09/xmldsig#", "KeyInfo");
        var keyInfoCertificates = new List<X509Certificate2>();
        if (keyInfo != null)
        {
            var encoded = keyInfo.GetElementsByTagName("X509Certificate", "http://www.w3.org/2000/09/xmldsig#");
            if (encoded.Count > MaxKeyInfoCertificates)
            {
                throw new XmlReferenceException(
                    $"Limit: The KeyInfo lists more than {MaxKeyInfoCertificates} certificates.",
                    unsupported: true);
            }
            foreach (XmlElement X509Certificate in encoded)
            {
                keyInfoCertificates.AddRange(
                    CertificateChecks.Load([XmlDsig.FromBase64(X509Certificate.InnerText)]));
            }
        }

        // The XAdES qualifying properties inside ds:Object, with their element names.
        var qualifying = FindQualifyingProperties(signature, info.Id);
        // Without qualifying properties the default namespace is used, and every property lookup
        // below then stays null.
        var ns = qualifying?.NamespaceURI ?? "http://uri.etsi.org/01903/v1.3.2#";
        var signedProperties = qualifying == null ? null : XmlDsig.Child(qualifying, ns, "SignedProperties");
        var signedSignature = signedProperties == null ? null : XmlDsig.Child(signedProperties, ns, "SignedSignatureProperties");
        var unsigned = qualifying == null ? null : XmlDsig.Child(qualifying, ns, "UnsignedProperties");
        var unsignedSignature = unsigned == null ? null : XmlDsig.Child(unsigned, ns, "UnsignedSignatureProperties");

        // Signed properties that are present but not referenced are ignored for the certificate,
        // time, role and policy, as if they were absent.
        var signedPropertiesCovered = signedProperties != null
            && detached.Any(t => t == signedProperties);
        if (signedProperties != null && !signedPropertiesCovered)
        {
            problems.Add("SignedProperties: No reference of the signature covers the signed properties.");
        }

        // The unsigned properties' own material.
        var certificateValues = new List<byte[]>();
        var crlValues = new List<byte[]>();
        var ocspValues = new List<byte[]>();
        if (unsignedSignature != null)
        {
            ReadValues(unsignedSignature, ns, "CertificateValues", "EncapsulatedX509Certificate", certificateValues);
            var revocationValues = XmlDsig.Child(unsignedSignature, ns, "RevocationValues");
            if (revocationValues != null)
            {
                ReadValues(revocationValues, ns, "CRLValues", "EncapsulatedCRLValue", crlValues);
                ReadValues(revocationValues, ns, "OCSPValues", "EncapsulatedOCSPValue", ocspValues);
            }
        }

        // The pool combines the KeyInfo certificates with CertificateValues, so a
        // SigningCertificate digest can match a certificate carried in either place.
        var checks = new AdesChecks(
            options,
            keyInfoCertificates.Concat(CertificateChecks.Load(certificateValues)),
            crlValues,
            ocspValues);

        var signatureValueElement = XmlDsig.Child(signature, "http://www.w3.org/2000/09/xmldsig#", "SignatureValue")
            ?? throw new XmlReferenceException("The signature has no SignatureValue.");
        var signatureValue = XmlDsig.FromBase64(signatureValueElement.InnerText);
        // SignedInfo is canonicalized and hashed once, and the digest is reused for every
        // candidate key below.
        var signedInfoDigest = XmlCanonicalizer.Hash(signedInfo, canonicalization, algorithm.Item2);

        // The certificate that signed: the one the signed properties name - checked
        // against the signature - or failing that one quoted in ds:KeyInfo, a binding the
        // canonicalization already covers.
        X509Certificate2? signer = null;
        var bound = false;
        if (signedPropertiesCovered && signedSignature != null)
        {
            var signingCertificate = XmlDsig.Child(signedSignature, ns, "SigningCertificateV2")
                ?? XmlDsig.Child(signedSignature, ns, "SigningCertificate");
            if (signingCertificate != null)
            {
                signer = FindSigningCertificate(signingCertificate, checks.Pool.All, weak);
                if (signer == null)
                {
                    // A named certificate that matches nothing ends the check here; there is no
                    // fallback to KeyInfo.
                    return info with
                    {
                        Integrity = PdfSignatureIntegrity.CertificateMismatch,
                        Problems = [.. problems, "CertificateMismatch: No certificate matches the signing certificate the signature names."],
                        CoversWholeDocument = coversWhole,
                        WeakAlgorithms = weak,
                    };
                }
                bound = true;
            }
        }
        if (signer == null && keyInfo != null && keyInfoCertificates.Count > 0)
        {
            // The KeyInfo certificate whose key verifies the value is preferred; if none does, the
            // first is taken, so the later verification fails as InvalidSignature and does not end
            // as CertificateMismatch.
            signer = keyInfoCertificates.FirstOrDefault(
                         c => VerifyValue(c, algorithm.Item1, algorithm.Item2, signedInfoDigest, signatureValue))
                     ?? keyInfoCertificates[0];
            // KeyInfo binds the certificate only when a reference covers the KeyInfo element
            // itself.
            bound = detached.Any(t => t == keyInfo);
        }
        if (signer == null)
        {
            return info with
            {
                Integrity = PdfSignatureIntegrity.CertificateMismatch,
                Problems = [.. problems, "CertificateMismatch: The signature names no certificate."],
                CoversWholeDocument = coversWhole,
                WeakAlgorithms = weak,
            };
        }
        if (!bound)
        {
            problems.Add("SigningCertificate: The signature does not bind its certificate (no SigningCertificate and no signed KeyInfo).");
        }
        // Adds the key's own weaknesses to the same list the hashes use.
        AlgorithmPolicy.CheckKey(signer, "Signer certificate", weak);
        // Verification runs only while every digest matched, so a changed reference is reported as
        // Modified and not also as InvalidSignature.
        if (integrity == PdfSignatureIntegrity.Valid
            && !VerifyValue(signer, algorithm.Item1, algorithm.Item2, signedInfoDigest, signatureValue))
        {
            integrity = PdfSignatureIntegrity.InvalidSignature;
            problems.Add("InvalidSignature: The signature value does not verify with the certificate.");
        }

        // The signed properties' own claims.
        DateTimeOffset? signingTime = null;
        var claimedRoles = new List<string>();
        string? policyIdentifier = null;
        XmlSignaturePolicy? policy = null;
        var policyProblems = new List<string>();
        if (signedPropertiesCovered && signedSignature != null)
        {
            var timeNode = XmlDsig.Child(signedSignature, ns, "SigningTime");
            // A time without an offset is read as UTC; a SigningTime that does not parse is
            // dropped without a problem, as if absent.
            if (timeNode != null && DateTimeOffset.TryParse(
                    timeNode.InnerText.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsedTime))
            {
                signingTime = parsedTime;
            }
            // GetElementsByTagName searches all descendants, so a ClaimedRole at any depth below
            // the signed signature properties is collected.
            foreach (XmlElement role in signedSignature.GetElementsByTagName("ClaimedRole", ns))
            {
                claimedRoles.Add(role.InnerText.Trim());
            }
            (policyIdentifier, policy) = ReadPolicy(signedSignature, options, policyProblems);
            // The Facturae rules are keyed on the identifier alone, so they apply even when the
            // policy hash did not match.
            if (policyIdentifier == XmlSignaturePolicy.Facturae31.Identifier)
            {
                CheckFacturae(signingTime, claimedRoles, bound, coversWhole, references, policyProblems);
            }
        }

        // The unsigned properties' time-stamps and archive time-stamps: each covers bytes
        // canonicalized by the method the time-stamp names.
        DateTimeOffset? earliestTime = null;
        bool? timestampsValid = null;
        bool? archiveValid = null;
        DateTimeOffset? archiveTime = null;
        if (unsignedSignature != null)
        {
            // Both kinds are counted before any token is checked; the limit applies to each kind
            // on its own.
            if (XmlDsig.Children(unsignedSignature, ns, "SignatureTimeStamp").Count() > MaxTimestamps
                || XmlDsig.Children(unsignedSignature, "http://uri.etsi.org/01903/v1.4.1#", "ArchiveTimeStamp").Count() > MaxTimestamps)
            {
                throw new XmlReferenceException(
                    $"Limit: The signature has more than {MaxTimestamps} time-stamps of one kind.",
                    unsupported: true);
            }
            foreach (var stamp in XmlDsig.Children(unsignedSignature, ns, "SignatureTimeStamp"))
            {
                // A signature time-stamp covers the SignatureValue element canonicalized by the
                // method the stamp names, not the decoded value.
                var covered = XmlCanonicalizer.Canonicalize(signatureValueElement, TimestampC14N(stamp));
                var time = CheckToken(stamp, covered, checks, options, weak, problems);
                // The result is null when there is no time-stamp and false as soon as any one
                // fails, so B-T needs every time-stamp to prove a time.
                timestampsValid = (timestampsValid ?? true) && time != null;
                if (time is { } some)
                {
                    earliestTime = earliestTime == null || some < earliestTime ? some : earliestTime;
                }
            }
            // Archive time-stamps are read only under the v1.3.2 namespace, from the v1.4.1
            // namespace.
            foreach (var stamp in ns == "http://uri.etsi.org/01903/v1.3.2#"
                ? XmlDsig.Children(unsignedSignature, "http://uri.etsi.org/01903/v1.4.1#", "ArchiveTimeStamp")
                : [])
            {
                var covered = XadesSigner.ArchiveTimestampInput(signature, stamp, TimestampC14N(stamp), digested);
                var time = CheckToken(stamp, covered, checks, options, weak, problems);
                archiveValid = (archiveValid ?? true) && time != null;
                // The first archive token that proves a time sets archiveTime; later ones do not
                // replace it.
                archiveTime ??= time;
            }
        }

        if (signingTime != null && !CertificateChecks.IsValidAt(signer, signingTime.Value))
        {
            problems.Add("SigningTime: The claimed signing time is outside the validity of the signing certificate.");
        }
        if (signingTime != null && earliestTime != null && signingTime.Value > earliestTime.Value)
        {
            problems.Add("SigningTime: The claimed signing time is after the signature time-stamp.");
        }

        // The chain: every certificate, CRL and OCSP response in the signature. A signed
        // archive time-stamp fixes the time revocation data must cover.
        var validationTime = options.ValidationTime
            ?? earliestTime
            ?? archiveTime
            ?? DateTimeOffset.UtcNow;
        var (trust, trustProblems, issuer, qualifications) = checks.CheckChain(
            signer, validationTime, "Signer", weak, false);

        // The certificate's declared policies: any problem with them leaves the
        // certificate untrusted.
        var certificatePolicy = PdfCertificatePolicyInfo.Read(signer);
        var certificateProblems = checks.PolicyProblems(certificatePolicy, signer);
        if (certificateProblems.Count > 0)
        {
            // Any declared-policy problem forces Untrusted, whatever the chain check returned.
            trust = PdfCertificateTrust.Untrusted;
            trustProblems.AddRange(certificateProblems);
        }
        var revocation = checks.RevocationOf(signer, issuer, validationTime);

        // Weak algorithms downgrade only a Valid verdict; Modified or InvalidSignature stays as it
        // is.
        if (weak.Count > 0 && options.RejectWeakAlgorithms && integrity == PdfSignatureIntegrity.Valid)
        {
            integrity = PdfSignatureIntegrity.Unsupported;
        }
        var level = (AdesLevel?)null;
        // No level is reached without a bound certificate, covered signed properties and a Valid
        // verdict.
        if (bound && signedPropertiesCovered && integrity == PdfSignatureIntegrity.Valid)
        {
            // B-B out of hand; the rest of the track is what the signature proves.
            level = AdesLevel.BB;
            if (timestampsValid == true)
            {
                level = AdesLevel.BT;
                // B-LT also needs revocation data in the signature and complete revocation paths
                // at the validation time; Note records the first path that is missing.
                if (checks.HasRevocationData && !(revocation is PdfRevocationStatus.Unknown or PdfRevocationStatus.Revoked)
                    && Note(checks.HasRevocationForPaths(signer, validationTime, out var missing), missing, problems))
                {
                    level = AdesLevel.BLT;
                    if (archiveValid == true)
                    {
                        level = AdesLevel.BLTA;
                    }
                }
            }
        }

        return info with
        {
            SignerName = signer.GetNameInfo(X509NameType.SimpleName, forIssuer: false),
            Certificate = signer,
            SigningTime = signingTime,
            TimestampTime = earliestTime,
            Integrity = integrity,
            Problems = problems,
            CoversWholeDocument = coversWhole,
            TimestampValid = timestampsValid,
            ArchiveTimestampValid = archiveValid,
            Trust = trust,
            TrustProblems = trustProblems,
            WeakAlgorithms = weak,
            CertificatePolicy = certificatePolicy,
            Revocation = revocation,
            Level = level,
            PolicyIdentifier = policyIdentifier,
            Policy = policy,
            PolicyProblems = policyProblems,
            ClaimedRoles = claimedRoles,
            Qualifications = qualifications,
        };
    }

    /// <summary>
    /// Notes a level that the signature's revocation data does not prove, as a
    /// ValidationData problem so the verdict says which level was not reached and why.
    /// </summary>
    private static bool Note(bool complete, string? missing, List<string> problems)
    {
        // Returns its input so it can sit inside the level condition while adding the reason.
        if (!complete)
        {
            problems.Add($"ValidationData: The signature has no revocation data for \"{missing}\", so it does not reach B-LT.");
        }
        return complete;
    }

    /// <summary>
    /// The most the canonicalization may process on a check's behalf: a multiple of the
    /// signature's size counted over every signature, with a floor so a small document is
    /// never refused.
    /// </summary>
    private static long Budget(long size, int signatures) =>
        Math.Max(signatures, 1) * (BudgetPerSignature * size + BudgetFloor);

    /// <summary>
    /// The XAdES <c>QualifyingProperties</c> of the signature: a <c>ds:Object</c> carrying
    /// one, in either of the two namespaces accepted - local names decide. The
    /// <c>Target</c> must point at this signature.
    /// </summary>
    private static XmlElement? FindQualifyingProperties(XmlElement signature, string? id)
    {
        foreach (XmlElement obj in XmlDsig.Children(signature, "http://www.w3.org/2000/09/xmldsig#", "Object"))
        {
            foreach (var element in XmlDsig.Elements(obj)
                         .Where(e => e.LocalName == "QualifyingProperties"
                             && e.NamespaceURI is "http://uri.etsi.org/01903/v1.3.2#" or "http://uri.etsi.org/01903/v1.2.2#"))
            {
                var target = element.GetAttribute("Target");
                // With no signature Id, or no Target, the first QualifyingProperties found is
                // taken; otherwise Target must be "#" followed by the Id.
                if (id == null || target.Length == 0 || target == "#" + id)
                {
                    return element;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Reads the Base64 values of the <paramref name="item"/> elements inside a
    /// <paramref name="container"/> element.
    /// </summary>
    private static void ReadValues(
        XmlElement parent,
        string ns,
        string container,
        string item,
        List<byte[]> target)
    {
        var node = XmlDsig.Child(parent, ns, container);
        if (node == null)
        {
            return;
        }
        foreach (XmlElement value in XmlDsig.Children(node, ns, item))
        {
            // Values past the cap are dropped without a problem, unlike KeyInfo, which refuses the
            // signature.
            if (target.Count >= MaxKeyInfoCertificates)
            {
                // A cap on the material, like KeyInfo's.
                break;
            }
            target.Add(XmlDsig.FromBase64(value.InnerText));
        }
    }

    /// <summary>
    /// The certificate a <c>*SigningCertificate*</c> names, found among the candidates by
    /// the digest the element carries; a SHA-1 digest is reported as weak.
    /// </summary>
    private static X509Certificate2? FindSigningCertificate(
        XmlElement signingCertificate,
        IReadOnlyList<X509Certificate2> candidates,
        List<string> weak)
    {
        var ns = signingCertificate.NamespaceURI;
        foreach (XmlElement cert in XmlDsig.Children(signingCertificate, ns, "Cert"))
        {
            // A Cert entry without a digest or with an unknown digest algorithm is skipped; the
            // first Cert entry with a matching candidate wins.
            if (XmlDsig.Child(cert, ns, "CertDigest") is not { } digest)
            {
                continue;
            }
            var hash = XmlDsig.HashOfDigestUri(
                XmlDsig.Child(digest, "http://www.w3.org/2000/09/xmldsig#", "DigestMethod")
                    ?.GetAttribute("Algorithm"));
            if (hash == null)
            {
                continue;
            }
            var expected = XmlDsig.FromBase64(
                XmlDsig.Child(digest, "http://www.w3.org/2000/09/xmldsig#", "DigestValue")?.InnerText);
            foreach (var candidate in candidates)
            {
                if (CmsAlgorithms.Hash(hash.Value, candidate.RawData).AsSpan().SequenceEqual(expected))
                {
                    if (hash.Value == HashAlgorithmName.SHA1)
                    {
                        weak.Add("SigningCertificate: SHA-1 digest");
                    }
                    return candidate;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Verifies a signature value over a digest: RSA PKCS #1 and RSASSA-PSS, or ECDSA in
    /// the XML form (IEEE P1363 concatenation).
    /// </summary>
    private static bool VerifyValue(
        X509Certificate2 certificate,
        PdfSignatureKeyType key,
        HashAlgorithmName hash,
        byte[] digest,
        byte[] value)
    {
        try
        {
            if (key == PdfSignatureKeyType.Ecdsa)
            {
                using var ecdsa = certificate.GetECDsaPublicKey();
                // The value must use the fixed-field concatenation, so a DER-encoded ECDSA value
                // does not verify.
                return ecdsa != null && ecdsa.VerifyHash(digest, value, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            }
            using var rsa = certificate.GetRSAPublicKey();
            return rsa != null && rsa.VerifyHash(
                digest,
                value,
                hash,
                key == PdfSignatureKeyType.RsaPss ? RSASignaturePadding.Pss : RSASignaturePadding.Pkcs1);
        }
        catch (CryptographicException)
        {
            // A key the platform cannot use counts as a failed verification here, not as a
            // Malformed signature.
            return false;
        }
    }

    /// <summary>The policy the signed properties' <c>SigPolicyId</c> names and the configuration knows.</summary>
    private static (string? Identifier, XmlSignaturePolicy? Policy) ReadPolicy(
        XmlElement properties,
        AdesValidationOptions options,
        List<string> problems)
    {
        var ns = properties.NamespaceURI;
        if (XmlDsig.Child(properties, ns, "SignaturePolicyIdentifier") is not { } identifierNode
            || XmlDsig.Child(identifierNode, ns, "SignaturePolicyId") is not { } policyId)
        {
            return (null, null);
        }
        var sigPolicyId = XmlDsig.Child(policyId, ns, "SigPolicyId");
        var identifier = sigPolicyId == null ? null : XmlDsig.Child(sigPolicyId, ns, "Identifier")?.InnerText.Trim();
        // Identifiers are compared ordinally after trimming, so case or inner whitespace
        // differences make the policy unknown.
        var known = options.KnownPolicies.FirstOrDefault(p => string.Equals(p.Identifier, identifier, StringComparison.Ordinal));
        if (known == null)
        {
            // A policy the configuration holds no hash of cannot be checked; the verdict
            // keeps the identifier, the rest stays silent.
            return (identifier, null);
        }
        var hashNode = XmlDsig.Child(policyId, ns, "SigPolicyHash");
        var method = hashNode == null ? null : XmlDsig.Child(hashNode, "http://www.w3.org/2000/09/xmldsig#", "DigestMethod")?.GetAttribute("Algorithm");
        // A missing SigPolicyHash reads as an empty digest, which fails the comparison and is
        // reported as a hash mismatch.
        var actual = hashNode == null ? [] : XmlDsig.FromBase64(XmlDsig.Child(hashNode, "http://www.w3.org/2000/09/xmldsig#", "DigestValue")?.InnerText);
        // Both the algorithm and the digest must equal the configured ones; the same digest under
        // another algorithm is a mismatch.
        if (XmlDsig.HashOfDigestUri(method) != known.DigestAlgorithm || !actual.AsSpan().SequenceEqual(known.Digest.Span))
        {
            problems.Add($"PolicyHash: The hash of the policy \"{identifier}\" does not match the policy document.");
            return (identifier, null);
        }
        return (identifier, known);
    }

    /// <summary>The parts of the e-invoicing profile an XML signature can answer for.</summary>
    private static void CheckFacturae(
        DateTimeOffset? signingTime,
        List<string> roles,
        bool bound,
        bool coversDocument,
        List<XmlElement> references,
        List<string> problems)
    {
        if (signingTime == null)
        {
            problems.Add("Facturae: The signed properties have no SigningTime.");
        }
        if (!bound)
        {
            problems.Add("Facturae: The signed properties do not name the signing certificate.");
        }
        // The role rule applies only when roles are claimed, and one accepted role among them is
        // enough.
        if (roles.Count > 0 && !roles.Any(r => FacturaeRoles.Contains(r.ToLowerInvariant())))
        {
            problems.Add($"Facturae: The claimed role \"{roles[0]}\" is none of emisor, receptor, tercero, supplier, customer or third party.");
        }
        // The signature must be enveloped over the whole invoice: some reference is the
        // whole document with the enveloped-signature transform.
        var whole = references.Any(r => r.GetAttribute("URI").Length == 0
            && r.GetElementsByTagName("Transform", "http://www.w3.org/2000/09/xmldsig#").Cast<XmlElement>()
                .Any(t => t.GetAttribute("Algorithm") == "http://www.w3.org/2000/09/xmldsig#enveloped-signature"));
        if (!coversDocument || !whole)
        {
            problems.Add("Facturae: The signature is not an enveloped signature over the whole invoice.");
        }
    }

    /// <summary>
    /// The canonicalization a time-stamp's imprint covers: the time-stamp's own
    /// CanonicalizationMethod names it, or else the last Transform of its HashDataInfo;
    /// without either the default applies.
    /// </summary>
    private static XmlC14N TimestampC14N(XmlElement stamp)
    {
        var method = XmlDsig.Child(stamp, "http://www.w3.org/2000/09/xmldsig#", "CanonicalizationMethod");
        if (method == null)
        {
            // HashDataInfo is looked up only in the v1.2.2 namespace.
            var hashDataInfo = XmlDsig.Child(stamp, "http://uri.etsi.org/01903/v1.2.2#", "HashDataInfo");
            var transforms = hashDataInfo == null ? null : XmlDsig.Child(hashDataInfo, "http://www.w3.org/2000/09/xmldsig#", "Transforms");
            method = transforms == null ? null : XmlDsig.Children(transforms, "http://www.w3.org/2000/09/xmldsig#", "Transform").LastOrDefault();
        }
        return method == null
            ? XmlC14N.Default
            : XmlC14N.FromUri(method.GetAttribute("Algorithm"), XmlReferenceProcessor.InclusivePrefixes(method))
              ?? throw new XmlReferenceException(
                  $"The time-stamp canonicalization \"{method.GetAttribute("Algorithm")}\" is not supported.",
                  unsupported: true);
    }

    /// <summary>
    /// Checks the RFC 3161 token an encapsulating XML element holds, over the bytes its
    /// schema fixes; the token's time, or null when it proves nothing.
    /// </summary>
    private static DateTimeOffset? CheckToken(
        XmlElement stamp,
        byte[] covered,
        AdesChecks checks,
        AdesValidationOptions options,
        List<string> weak,
        List<string> problems)
    {
        // The v1.4.1 ArchiveTimeStamp keeps its EncapsulatedTimeStamp in the v1.3.2 namespace, so
        // its children are looked up there.
        var ns = stamp.NamespaceURI == "http://uri.etsi.org/01903/v1.4.1#" ? "http://uri.etsi.org/01903/v1.3.2#" : stamp.NamespaceURI;
        if (XmlDsig.Child(stamp, ns, "EncapsulatedTimeStamp") is not { } token)
        {
            problems.Add($"Timestamp: The {stamp.LocalName} holds no RFC 3161 token.");
            return null;
        }
        // The v1.4.1 element is archive data, like CAdES's archive time-stamps; every
        // other token is an ordinary time-stamp.
        var archive = stamp.NamespaceURI == "http://uri.etsi.org/01903/v1.4.1#" && stamp.LocalName == "ArchiveTimeStamp";
        return checks.CheckTimestamp(XmlDsig.FromBase64(token.InnerText), covered, options.ValidationTime, weak, problems, archive);
    }
}
