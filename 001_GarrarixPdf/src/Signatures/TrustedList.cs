using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml;

using Garrarix.Pdf.Trust;

namespace Garrarix.Pdf.Signatures;

/// <summary>
/// A national trusted list (ETSI TS 119 612), reduced to what a signature check needs:
/// the certificates of its qualified certificate and time-stamping services, as trust
/// anchors, and its pointers to other lists.
///
/// Only services of type `CA/QC` or `TSA/QTST` which were approved in at least one status
/// period are read; each anchor carries the service's status history, its qualification
/// rules and its additional service information.
///
/// <see cref="Read"/> verifies the list's XMLDSig when pinned certificates are given: the
/// signature must be valid, cover the whole document and be made with one of them.
/// </summary>
[System.Runtime.Versioning.UnsupportedOSPlatform("browser")]
public sealed record TrustedList
{
    /// <summary>The XML namespace of the format.</summary>
    public const string Namespace = "http://uri.etsi.org/02231/v2#";

    /// <summary>The `ServiceTypeIdentifier` of a certificate service issuing qualified certificates.</summary>
    public const string QualifiedCaService = "http://uri.etsi.org/TrstSvc/Svctype/CA/QC";

    /// <summary>The `ServiceTypeIdentifier` of a qualified time-stamping authority (`TSA/QTST`).</summary>
    public const string QualifiedTimestampService = "http://uri.etsi.org/TrstSvc/Svctype/TSA/QTST";

    /// <summary>The `EUgeneric` list type (`TSLType`).</summary>
    public const string EuGenericType = "http://uri.etsi.org/TrstSvc/TrustedList/TSLType/EUgeneric";

    /// <summary>The `EUlistofthelists` list type of the list of the lists (`TSLType`), which carries no trust anchor of its own.</summary>
    public const string EuListOfTheListsType = "http://uri.etsi.org/TrstSvc/TrustedList/TSLType/EUlistofthelists";

    /// <summary>The `granted` service status.</summary>
    public const string Granted = "http://uri.etsi.org/TrstSvc/TrustedList/Svcstatus/granted";

    /// <summary>The `withdrawn` service status.</summary>
    public const string Withdrawn = "http://uri.etsi.org/TrstSvc/TrustedList/Svcstatus/withdrawn";

    /// <summary>The `accredited` service status.</summary>
    public const string Accredited = "http://uri.etsi.org/TrstSvc/TrustedList/Svcstatus/accredited";

    /// <summary>The `undersupervision` service status.</summary>
    public const string UnderSupervision = "http://uri.etsi.org/TrstSvc/TrustedList/Svcstatus/undersupervision";

    /// <summary>The `supervisionincessation` service status.</summary>
    public const string SupervisionInCessation = "http://uri.etsi.org/TrstSvc/TrustedList/Svcstatus/supervisionincessation";

    /// <summary>The qualifier under which a certificate serves qualified electronic signatures.</summary>
    public const string QcForESig = "http://uri.etsi.org/TrstSvc/TrustedList/SvcInfoExt/QCForESig";

    /// <summary>The qualifier under which a certificate serves qualified electronic seals.</summary>
    public const string QcForESeal = "http://uri.etsi.org/TrstSvc/TrustedList/SvcInfoExt/QCForESeal";

    /// <summary>The qualifier under which a certificate serves qualified website authentication.</summary>
    public const string QcForWsa = "http://uri.etsi.org/TrstSvc/TrustedList/SvcInfoExt/QCForWSA";

    /// <summary>The qualifier marking certificates as not qualified.</summary>
    public const string NotQualified = "http://uri.etsi.org/TrstSvc/TrustedList/SvcInfoExt/NotQualified";

    /// <summary>The qualifier that leaves qualification to the certificate's `QcStatements`.</summary>
    public const string QcStatement = "http://uri.etsi.org/TrstSvc/TrustedList/SvcInfoExt/QCStatement";

    /// <summary>The qualifier stating that the private key is held in an SSCD.</summary>
    public const string QcWithSscd = "http://uri.etsi.org/TrstSvc/TrustedList/SvcInfoExt/QCWithSSCD";

    /// <summary>The qualifier stating that the private key is not held in an SSCD.</summary>
    public const string QcNoSscd = "http://uri.etsi.org/TrstSvc/TrustedList/SvcInfoExt/QCNoSSCD";

    /// <summary>The qualifier stating that the private key is held in a QSCD.</summary>
    public const string QcWithQscd = "http://uri.etsi.org/TrstSvc/TrustedList/SvcInfoExt/QCWithQSCD";

    /// <summary>The qualifier stating that the private key is not held in a QSCD.</summary>
    public const string QcNoQscd = "http://uri.etsi.org/TrstSvc/TrustedList/SvcInfoExt/QCNoQSCD";

    /// <summary>The usage qualifier for electronic signatures.</summary>
    public const string ForESignatures = "http://uri.etsi.org/TrstSvc/TrustedList/SvcInfoExt/ForeSignatures";

    /// <summary>The usage qualifier for electronic seals.</summary>
    public const string ForESeals = "http://uri.etsi.org/TrstSvc/TrustedList/SvcInfoExt/ForeSeals";

    /// <summary>The usage qualifier for website authentication.</summary>
    public const string ForWebSiteAuthentication = "http://uri.etsi.org/TrstSvc/TrustedList/SvcInfoExt/ForWebSiteAuthentication";
    const string Qualifier = "http://uri.etsi.org/TrstSvc/TrustedList/SvcInfoExt/";
    /// <summary>
    /// The namespace of the Qualifications extension and its criteria elements.
    /// </summary>
    const string QualificationsNamespace = "http://uri.etsi.org/TrstSvc/SvcInfoExt/eSigDir-1999-93-EC-TrustedList/#";
    /// <summary>
    /// The namespace of the MimeType element in a pointer.
    /// </summary>
    const string AdditionalTypes = "http://uri.etsi.org/02231/v2/additionaltypes#";

    /// <summary>The list's `SchemeTerritory`, or empty when it has none.</summary>
    public required string Territory { get; init; }

    /// <summary>The list's `TSLType`, or <c>null</c> when it is absent or empty.</summary>
    public string? TslType { get; init; }

    /// <summary>`TSLSequenceNumber`, or 0 when it is absent or unreadable.</summary>
    public int SequenceNumber { get; init; }

    /// <summary>`ListIssueDateTime`.</summary>
    public DateTimeOffset? IssueDate { get; init; }

    /// <summary>`NextUpdate/dateTime`.</summary>
    public DateTimeOffset? NextUpdate { get; init; }

    /// <summary>The approved `CA/QC` and `TSA/QTST` services, one entry per certificate.</summary>
    public IReadOnlyList<SignatureTrustAnchor> Anchors { get; init; } = [];

    /// <summary>The `OtherTSLPointer` entries with an absolute http or https location.</summary>
    public IReadOnlyList<TrustedListPointer> Pointers { get; init; } = [];

    /// <summary>The result of verifying the list's own signature, or <c>null</c>
    /// when the list was read without checking it.</summary>
    public AdesSignatureInfo? Signature { get; init; }

    /// <summary>
    /// Reads a trusted list, verifying its signature when
    /// <paramref name="signingCertificates"/> is given.
    /// </summary>
    public static TrustedList Read(
        ReadOnlyMemory<byte> xml,
        IReadOnlyList<X509Certificate2>? signingCertificates = null)
    {
        XmlDocument document = XmlDsig.Load(xml);
        XmlElement? root = document.DocumentElement;
        // Both local name and namespace must match exactly; a root in another namespace is
        // refused.
        if (root is null || root.LocalName != "TrustServiceStatusList" || root.NamespaceURI != Namespace)
        {
            throw new FormatException("The XML is not an ETSI TS 119 612 trusted list.");
        }

        AdesSignatureInfo? signature = null;
        // Verification runs before anything else is read, so a list that fails it throws and
        // yields no anchors. A non-null but empty certificate list rejects every list, since no
        // signer can match it.
        if (signingCertificates is not null)
        {
            signature = CheckSignature(root, signingCertificates);
        }

        XmlElement scheme = XmlDsig.Child(root, Namespace, "SchemeInformation")
                            ?? throw new FormatException("The trusted list has no SchemeInformation.");
        // Every anchor carries this territory, empty when the list names none.
        string territory = XmlDsig.Child(scheme, Namespace, "SchemeTerritory")?.InnerText.Trim() ?? string.Empty;

        List<SignatureTrustAnchor> anchors = [];
        if (XmlDsig.Child(root, Namespace, "TrustServiceProviderList") is { } providers)
        {
            foreach (XmlElement provider in XmlDsig.Children(providers, Namespace, "TrustServiceProvider"))
            {
                // GetElementsByTagName searches all descendants, so ServiceInformation is found at
                // any depth under the provider.
                foreach (XmlElement service in provider.GetElementsByTagName("ServiceInformation", Namespace).Cast<XmlElement>())
                {
                    string? type = XmlDsig.Child(service, Namespace, "ServiceTypeIdentifier")?.InnerText.Trim();
                    if (type != QualifiedCaService && type != QualifiedTimestampService)
                    {
                        continue;
                    }

                    // Every status interval counts, not the current status alone.
                    List<TrustServiceStatusPeriod> history = StatusHistory(service, type);
                    // A service withdrawn now but approved once still yields anchors; its history
                    // tells when they held.
                    if (!history.Any(period => period.IsApproved))
                    {
                        continue;
                    }

                    // The first Name under ServiceName is taken.
                    string? name = XmlDsig.Child(service, Namespace, "ServiceName")?.GetElementsByTagName("Name", Namespace)
                        .Cast<XmlElement>().FirstOrDefault()?.InnerText.Trim();
                    (List<TrustServiceQualification> qualifications, List<string> additional) =
                        Extensions(service);
                    foreach (X509Certificate2 identity in DigitalIdentities(
                                 XmlDsig.Child(service, Namespace, "ServiceDigitalIdentity")))
                    {
                        // One anchor per certificate. Anchors of one service share the same
                        // history, qualification and additional-information lists. A service with
                        // no readable certificate adds none.
                        anchors.Add(new SignatureTrustAnchor(identity, territory)
                        {
                            Name = name,
                            ServiceType = type,
                            RequiresQcCompliance = type == QualifiedCaService,
                            StatusHistory = history,
                            Qualifications = qualifications,
                            AdditionalServiceInformation = additional,
                        });
                    }
                }
            }
        }

        List<TrustedListPointer> pointers = [];
        if (XmlDsig.Child(scheme, Namespace, "PointersToOtherTSL") is { } other)
        {
            foreach (XmlElement pointer in XmlDsig.Children(other, Namespace, "OtherTSLPointer"))
            {
                // Uri.TryCreate fails on null, so a pointer without TSLLocation is skipped.
                // Uri.Scheme is lower-case, so an upper-case scheme passes too.
                if (!Uri.TryCreate(XmlDsig.Child(pointer, Namespace, "TSLLocation")?.InnerText.Trim(),
                        UriKind.Absolute, out Uri? location)
                    || location.Scheme is not ("https" or "http"))
                {
                    continue;
                }

                List<X509Certificate2> identities = [];
                if (XmlDsig.Child(pointer, Namespace, "ServiceDigitalIdentities") is { } others)
                {
                    foreach (XmlElement identity in XmlDsig.Children(others, Namespace, "ServiceDigitalIdentity"))
                    {
                        identities.AddRange(DigitalIdentities(identity));
                    }
                }

                // The mime type is in another namespace; of each value, the first
                // declared wins.
                string? territoryOfList = null;
                string? mimeType = null;
                string? pointerTslType = null;
                foreach (XmlElement element in pointer.GetElementsByTagName("*"))
                {
                    if (element.LocalName == "SchemeTerritory" && element.NamespaceURI == Namespace)
                    {
                        territoryOfList ??= element.InnerText.Trim();
                    }
                    else if (element.LocalName == "MimeType" && element.NamespaceURI == AdditionalTypes)
                    {
                        mimeType ??= element.InnerText.Trim();
                    }
                    else if (element.LocalName == "TSLType" && element.NamespaceURI == Namespace)
                    {
                        // Unlike the list's own TSLType, an empty value here stays empty rather
                        // than becoming null.
                        pointerTslType ??= element.InnerText.Trim();
                    }
                }

                // A pointer without SchemeTerritory gets an empty territory.
                pointers.Add(new TrustedListPointer(territoryOfList ?? string.Empty, location, identities, mimeType)
                {
                    TslType = pointerTslType,
                });
            }
        }

        string? declaredType = XmlDsig.Child(scheme, Namespace, "TSLType")?.InnerText.Trim();
        return new TrustedList
        {
            Territory = territory,
            TslType = declaredType is { Length: > 0 } t ? t : null,
            SequenceNumber = int.TryParse(XmlDsig.Child(scheme, Namespace, "TSLSequenceNumber")?.InnerText.Trim(),
                NumberStyles.Integer, CultureInfo.InvariantCulture, out int sequence) ? sequence : 0,
            IssueDate = ReadTime(XmlDsig.Child(scheme, Namespace, "ListIssueDateTime")),
            NextUpdate = ReadTime(XmlDsig.Child(scheme, Namespace, "NextUpdate") is { } update
                ? XmlDsig.Child(update, Namespace, "dateTime") : null),
            Anchors = anchors,
            Pointers = pointers,
            Signature = signature,
        };
    }

    /// <summary>
    /// Reads a service's <c>ServiceInformationExtensions</c>: the qualification rules of the
    /// <c>Qualifications</c> extension and the <c>AdditionalServiceInformation</c> URIs.
    /// </summary>
    static (List<TrustServiceQualification> Qualifications, List<string> Additional) Extensions(XmlElement service)
    {
        List<TrustServiceQualification> qualifications = [];
        List<string> additional = [];
        if (XmlDsig.Child(service, Namespace, "ServiceInformationExtensions") is not { } parent)
        {
            return (qualifications, additional);
        }

        foreach (XmlElement extension in XmlDsig.Children(parent, Namespace, "Extension"))
        {
            foreach (XmlElement element in XmlDsig.Elements(extension))
            {
                // An AdditionalServiceInformation with a blank or missing URI is skipped.
                if (element.LocalName == "AdditionalServiceInformation" && element.NamespaceURI == Namespace
                    && XmlDsig.Child(element, Namespace, "URI")?.InnerText.Trim() is { Length: > 0 } uri)
                {
                    additional.Add(uri);
                }
                else if (element.LocalName == "Qualifications" && element.NamespaceURI == QualificationsNamespace)
                {
                    // Each QualificationElement with qualifiers and a criteria list becomes
                    // one rule.
                    foreach (XmlElement element1 in XmlDsig.Children(element, QualificationsNamespace, "QualificationElement"))
                    {
                        // Qualifiers with a blank uri attribute are left out, so an element with
                        // only blank ones counts as having none.
                        List<string> qualifiers = XmlDsig.Child(element1, QualificationsNamespace, "Qualifiers") is { } found
                            ? [.. XmlDsig.Children(found, QualificationsNamespace, "Qualifier")
                                .Select(q => q.GetAttribute("uri").Trim())
                                .Where(u => u.Length > 0)]
                            : [];
                        // A QualificationElement lacking qualifiers or a CriteriaList is dropped
                        // whole.
                        if (qualifiers.Count > 0 && XmlDsig.Child(element1, QualificationsNamespace, "CriteriaList") is { } criteria)
                        {
                            qualifications.Add(new TrustServiceQualification(qualifiers, Criteria(criteria, 0)));
                        }
                    }
                }
            }
        }
        return (qualifications, additional);
    }

    /// <summary>
    /// Reads one criteria list: its <c>assert</c>, the <c>KeyUsage</c> bits, the policy
    /// OIDs of each <c>PolicySet</c> and nested criteria lists. Any other member, and a
    /// nested list past the depth limit, is recorded as <c>HasOtherCriteria</c>.
    /// </summary>
    static TrustServiceCriteria Criteria(XmlElement list, int depth)
    {
        TrustServiceCriteriaAssert assert = TrustServiceCriteria.ParseAssert(list.GetAttribute("assert"));
        List<IReadOnlyDictionary<string, bool>> keyUsages = [];
        List<IReadOnlyList<string>> policySets = [];
        List<TrustServiceCriteria> nested = [];
        bool other = false;
        foreach (XmlElement child in XmlDsig.Elements(list))
        {
            switch (child.LocalName)
            {
                case "KeyUsage" when child.NamespaceURI == QualificationsNamespace:
                {
                    Dictionary<string, bool> bits = new(StringComparer.Ordinal);
                    foreach (XmlElement bit in XmlDsig.Children(child, QualificationsNamespace, "KeyUsageBit"))
                    {
                        // Only "true" in any case, or "1", sets a bit; any other text clears it. A
                        // repeated bit name keeps its last value.
                        bits[bit.GetAttribute("name")] = string.Equals(bit.InnerText.Trim(), "true", StringComparison.OrdinalIgnoreCase)
                                                         || bit.InnerText.Trim() == "1";
                    }

                    keyUsages.Add(bits);
                    break;
                }
                case "PolicySet" when child.NamespaceURI == QualificationsNamespace:
                    // Identifiers are searched at any depth within the set. Example:
                    // "urn:oid:1.2.3" is stored as "1.2.3".
                    policySets.Add([.. child.GetElementsByTagName("Identifier", "http://uri.etsi.org/01903/v1.3.2#")
                        .Cast<XmlElement>()
                        .Select(i => i.InnerText.Trim())
                        // An identifier may be written as a `urn:oid:` URN.
                        .Select(i => i.StartsWith("urn:oid:", StringComparison.OrdinalIgnoreCase) ? i[8..] : i)]);
                    break;
                case "CriteriaList" when child.NamespaceURI == QualificationsNamespace:
                    // The top list and eight levels below it are read. Deeper lists stop the
                    // recursion, so a deeply nested document cannot run the stack out.
                    if (depth < 8)
                    {
                        nested.Add(Criteria(child, depth + 1));
                    }
                    // Past the limit the list is dropped and recorded as an unknown demand.
                    else
                    {
                        other = true;
                    }

                    break;
                // Description is ignored in any namespace.
                case "Description":
                    break;
                default:
                    // An unrecognised member, including a KeyUsage, PolicySet or CriteriaList from
                    // another namespace, marks the list rather than being ignored, so the rule
                    // does not read as less demanding than written.
                    other = true;
                    break;
            }
        }

        return new TrustServiceCriteria(assert)
        {
            KeyUsages = keyUsages,
            PolicySets = policySets,
            Nested = nested,
            HasOtherCriteria = other,
        };
    }

    /// <summary>
    /// The statuses a service entry holds, one period per change: each
    /// <c>ServiceHistoryInstance</c> and the element's own status, each running to the
    /// next change. A history entry whose type differs from the entry's belongs to a
    /// different service, so its period gets an empty status.
    /// </summary>
    static List<TrustServiceStatusPeriod> StatusHistory(XmlElement service, string type)
    {
        List<(string Status, DateTimeOffset Start, XmlElement Node)> changes = [];
        // ServiceHistory sits beside ServiceInformation in its parent element, so the history is
        // looked up there rather than under the service.
        if (service.ParentNode is XmlElement provider
            && XmlDsig.Child(provider, Namespace, "ServiceHistory") is { } history)
        {
            foreach (XmlElement record in XmlDsig.Children(history, Namespace, "ServiceHistoryInstance"))
            {
                string status = XmlDsig.Child(record, Namespace, "ServiceStatus")?.InnerText.Trim() ?? string.Empty;
                bool sameType = XmlDsig.Child(record, Namespace, "ServiceTypeIdentifier")?.InnerText.Trim() == type;
                DateTimeOffset? start = ReadTime(XmlDsig.Child(record, Namespace, "StatusStartingTime"));
                // A record without a readable StatusStartingTime cannot be placed in time and is
                // left out.
                if (start is { } at)
                {
                    // A record of another service type keeps its place, so it still ends the
                    // period before it, but it carries no status of this service.
                    changes.Add((sameType ? status : string.Empty, at, record));
                }
            }
        }

        // Sorting first lets each period end where the next begins, whatever order the records
        // have in the document.
        changes.Sort((a, b) => a.Start.CompareTo(b.Start));
        // Without its own StatusStartingTime, the current status takes the start of the latest
        // record, which the next step then replaces. With no history either, it runs from
        // DateTimeOffset.MinValue.
        DateTimeOffset currentStart = ReadTime(XmlDsig.Child(service, Namespace, "StatusStartingTime")) ??
                                      (changes.Count > 0 ? changes[^1].Start : DateTimeOffset.MinValue);
        // History records starting at or after the current status's start are dropped, so the
        // entry's own status always closes the sequence and no two periods overlap. Example:
        // records at t1 and t3, current status from t3: the t3 record goes, leaving t1 to t3 from
        // history and t3 onward from the current status.
        changes.RemoveAll(h => h.Start >= currentStart);
        changes.Add((XmlDsig.Child(service, Namespace, "ServiceStatus")?.InnerText.Trim() ?? string.Empty,
            currentStart, service));

        List<TrustServiceStatusPeriod> periods = new(changes.Count);
        for (int i = 0; i < changes.Count; i++)
        {
            (List<TrustServiceQualification> qualifications, List<string> additional) =
                Extensions(changes[i].Node);
            // The last period is left open, with no end.
            periods.Add(new TrustServiceStatusPeriod(changes[i].Status, changes[i].Start,
                i + 1 < changes.Count ? changes[i + 1].Start : null)
            {
                Qualifications = qualifications,
                AdditionalServiceInformation = additional,
            });
        }

        return periods;
    }

    /// <summary>
    /// Verifies the list's XMLDSig: it must be valid, cover the whole document and be
    /// made with one of the pinned certificates.
    /// </summary>
    static AdesSignatureInfo CheckSignature(
        XmlElement root,
        IReadOnlyList<X509Certificate2> signingCertificates)
    {
        // Only a Signature directly under the root is considered.
        XmlElement? signature = XmlDsig.Child(root, "http://www.w3.org/2000/09/xmldsig#", "Signature");
        if (signature is null)
        {
            throw new CryptographicException("The trusted list is not signed.");
        }

        // No chain check here: this certificate is the pin itself.
        AdesValidationOptions options = new() { CheckChain = false };
        AdesSignatureInfo info = XadesValidator.ValidateOne(signature, options);
        // Integrity and coverage are checked before the signer, so a signature over part of the
        // document fails even when made with a pinned certificate.
        if (info.Integrity != PdfSignatureIntegrity.Valid || !info.CoversWholeDocument)
        {
            throw new CryptographicException($"The signature of the trusted list does not hold ({info.Integrity}).");
        }

        X509Certificate2? signer = info.Certificate;
        // Pins match on the exact encoded bytes; a different certificate for the same key does not
        // match.
        if (signer is null || !signingCertificates.Any(c => c.RawData.AsSpan().SequenceEqual(signer.RawData)))
        {
            throw new CryptographicException(
                "The trusted list is not signed with one of the expected certificates.");
        }

        return info;
    }

    static List<X509Certificate2> DigitalIdentities(XmlElement? identity)
    {
        List<X509Certificate2> certificates = [];
        if (identity is null)
        {
            return certificates;
        }

        foreach (XmlElement id in XmlDsig.Children(identity, Namespace, "DigitalId"))
        {
            // A DigitalId in any other form gives no certificate.
            if (XmlDsig.Child(id, Namespace, "X509Certificate") is not { } certificate)
            {
                continue;
            }

            try
            {
                // Every certificate Load returns is kept. Only a FormatException skips the entry;
                // any other error stops the read.
                certificates.AddRange(CertificateChecks.Load([XmlDsig.FromBase64(certificate.InnerText)]));
            }
            catch (FormatException)
            {
                // Not a certificate; another identity may still be.
            }
        }

        return certificates;
    }

    /// <summary>
    /// A time without an offset is taken as UTC. Unreadable text gives null rather than an error.
    /// </summary>
    static DateTimeOffset? ReadTime(XmlElement? element) =>
        element is not null
        && DateTimeOffset.TryParse(element.InnerText.Trim(), CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out DateTimeOffset value)
            ? value
            : null;
}
