/*
 * Converts a signature field's seed value constraints between their PDF dictionary form and a
 * PdfSignatureSeedValue object, and checks a pending signature against them. Write builds the SV
 * dictionary and an optional certificate subdictionary, emitting only entries that differ from
 * their defaults. Read goes the other way, with ReadCertificate and the Names, Texts and Bytes
 * helpers, and drops entries of the wrong type or values it cannot parse. Check compares a seed
 * value with the request, the signer's certificate and the planned DocMDP permissions. It returns
 * readable failure messages and may fill in a missing reason; CheckCertificate and its matchers
 * cover the certificate constraints.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Signatures;

/// <summary>
/// The serialization of the seed value dictionary.
/// </summary>
internal static partial class SeedValueCos
{
    /// <summary>
    /// SV is the key under which the field dictionary holds the seed value. SVType has the same
    /// text but is used as the value of the dictionary's Type entry.
    /// </summary>
    public static readonly PdfName SV = PdfName.Of("SV"),
        SVCert = PdfName.Of("SVCert"),
        SVType = PdfName.Of("SV"),
        Ff = PdfName.Of("Ff"),
        Filter = PdfName.Of("Filter"),
        SubFilter = PdfName.Of("SubFilter"),
        DigestMethod = PdfName.Of("DigestMethod"),
        Reasons = PdfName.Of("Reasons"),
        TimeStamp = PdfName.Of("TimeStamp"),
        Url = PdfName.Of("URL"),
        AddRevInfo = PdfName.Of("AddRevInfo"),
        Mdp = PdfName.Of("MDP"),
        Cert = PdfName.Of("Cert"),
        Subject = PdfName.Of("Subject"),
        Issuer = PdfName.Of("Issuer"),
        KeyUsage = PdfName.Of("KeyUsage"),
        V = PdfName.Of("V"),
        LegalAttestation = PdfName.Of("LegalAttestation"),
        LockDocument = PdfName.Of("LockDocument"),
        AppearanceFilter = PdfName.Of("AppearanceFilter"),
        Oid = PdfName.Of("OID"),
        SubjectDN = PdfName.Of("SubjectDN"),
        UrlType = PdfName.Of("URLType");

    /// <summary>
    /// The only subfilter this signer produces, so a mandatory SubFilter constraint passes only
    /// when its list contains this name.
    /// </summary>
    private const string PadesSubFilter = "ETSI.CAdES.detached";

    /// <summary>
    /// Check reports a failure only when a mandatory Version entry exceeds this number.
    /// </summary>
    public const int SupportedVersion = 3;

    /// <summary>
    /// Yields a PDF digest name only for SHA-256, SHA-384 and SHA-512; Write falls back to the
    /// algorithm's own name for anything else.
    /// </summary>
    public static string? DigestName(HashAlgorithmName algorithm)
        => algorithm == HashAlgorithmName.SHA256 ? "SHA256" : algorithm == HashAlgorithmName.SHA384 ? "SHA384"
            : algorithm == HashAlgorithmName.SHA512 ? "SHA512" : null;

    /// <summary>The dictionary, as it is written into the signature field dictionary.</summary>
    public static PdfDictionary Write(PdfSignatureSeedValue value)
    {
        // Every entry below is added only when it carries information, so a default seed value
        // becomes a dictionary holding just its Type.
        var seed = new PdfDictionary { [PdfName.Type] = SVType };
        // The requirement flags are written as their integer value, and only when at least one
        // flag is set.
        if (value.Required != PdfSeedValueRequirements.None)
            seed[Ff] = PdfInteger.Of((int)value.Required);
        if (value.Filter is { Length: > 0 } filter)
            seed[Filter] = PdfName.Of(filter);
        if (value.SubFilters.Count > 0)
            seed[SubFilter] = new PdfArray(value.SubFilters.Select(s => (PdfObject)PdfName.Of(s)));
        if (value.DigestMethods.Count > 0)
            seed[DigestMethod] = new PdfArray(value.DigestMethods.Select(d => (PdfObject)PdfName.Of(DigestName(d) ?? d.Name ?? "SHA256")));
        if (value.Reasons.Count > 0)
            seed[Reasons] = new PdfArray(value.Reasons.Select(r => (PdfObject)new PdfString(r)));

        // The TimeStamp subdictionary exists when either a URL or the requirement is set; its Ff
        // is 1 for required and 0 for advisory.
        if (value.TimestampUrl is not null || value.TimestampRequired)
        {
            var ts = new PdfDictionary();
            if (value.TimestampUrl is { } url)
                ts[Url] = new PdfString(url.ToString());
            ts[Ff] = PdfInteger.Of(value.TimestampRequired ? 1 : 0);
            seed[TimeStamp] = ts;
        }
        if (value.AddRevocationInfo is { } addRev)
            seed[AddRevInfo] = PdfBoolean.Of(addRev);

        if (value.Version is { } version)
            seed[V] = PdfInteger.Of(version);
        if (value.LegalAttestations.Count > 0)
            seed[LegalAttestation] = new PdfArray(value.LegalAttestations.Select(a => (PdfObject)new PdfString(a)));
        // Lock and DoNotLock become the names true and false; any other value, Auto included, is
        // written as auto.
        if (value.LockDocument is { } lockBehaviour)
            seed[LockDocument] = PdfName.Of(lockBehaviour switch
            {
                PdfSeedValueDocumentLock.Lock => "true",
                PdfSeedValueDocumentLock.DoNotLock => "false",
                _ => "auto",
            });

        if (value.AppearanceFilter is { Length: > 0 } appearance)
            seed[AppearanceFilter] = new PdfString(appearance);

        // A certification level is stored as MDP P 1 to 3, and an approval-only demand as P 0;
        // Read uses the same numbers, so both survive a round trip.
        if (value.Certification is { } level)
            seed[Mdp] = new PdfDictionary { [SignatureNames.P] = PdfInteger.Of((int)level) };
        else if (value.RequireApproval)
            seed[Mdp] = new PdfDictionary { [SignatureNames.P] = PdfInteger.Of(0) };

        if (value.Certificate is { } certificate)
        {
            // The certificate constraints form their own dictionary, typed SVCert, with their own
            // requirement flags in Ff.
            var cert = new PdfDictionary { [PdfName.Type] = SVCert };
            if (certificate.Required != PdfCertificateSeedValueRequirements.None)
                cert[Ff] = PdfInteger.Of((int)certificate.Required);
            if (certificate.Subjects.Count > 0)
                cert[Subject] = new PdfArray(certificate.Subjects.Select(s => (PdfObject)new PdfString(s.Span, true)));
            if (certificate.Issuers.Count > 0)
                cert[Issuer] = new PdfArray(certificate.Issuers.Select(s => (PdfObject)new PdfString(s.Span, true)));
            if (certificate.KeyUsage is { Length: > 0 } ku)
                cert[KeyUsage] = new PdfArray([new PdfString(ku)]);
            if (certificate.Policies.Count > 0)
                cert[Oid] = new PdfArray(certificate.Policies.Select(p => (PdfObject)new PdfString(p)));
            if (certificate.SubjectNames.Count > 0)
                cert[SubjectDN] = new PdfArray(certificate.SubjectNames.Select(name =>
                {
                    var alternatives = new PdfDictionary();
                    foreach (var (key, expected) in name)
                        alternatives[PdfName.Of(key)] = new PdfString(expected);
                    return (PdfObject)alternatives;
                }));
            if (certificate.Url is { } url)
                cert[Url] = new PdfString(url.ToString());
            if (certificate.UrlType is { Length: > 0 } urlType)
                cert[UrlType] = PdfName.Of(urlType);
            seed[Cert] = cert;
        }

        return seed;
    }

    /// <summary>Reads a field's seed value dictionary back into the form the signer checks.</summary>
    public static PdfSignatureSeedValue? Read(PdfDictionary field)
    {
        // A field without an SV dictionary has no constraints, which the caller gets as null.
        if (field.GetDictionary(SV) is not { } dictionary)
            return null;

        var timestamp = dictionary.GetDictionary(TimeStamp);
        // A missing MDP dictionary or P entry gives -1, which sets neither Certification nor
        // RequireApproval; 0 means approval only, 1 to 3 a certification level, and any other
        // number is ignored.
        var mdp = dictionary.GetDictionary(Mdp)?.GetInt(SignatureNames.P, -1) ?? -1;
        // Entries of the wrong type are dropped: unknown digest names vanish, a non-absolute
        // timestamp URL becomes null, AddRevInfo counts only as a boolean, and TimestampRequired
        // is true only for Ff exactly 1.
        return new PdfSignatureSeedValue
        {
            Required = (PdfSeedValueRequirements)dictionary.GetInt(Ff, 0),
            Filter = dictionary.GetName(Filter)?.ToString(),
            SubFilters = Names(dictionary.GetArray(SubFilter)),
            DigestMethods = [.. Names(dictionary.GetArray(DigestMethod)).Select(ParseDigest).OfType<HashAlgorithmName>()],
            Reasons = Texts(dictionary.GetArray(Reasons)),
            TimestampUrl = timestamp is null ? null
                : SignatureCos.Text(timestamp, Url) is { } tsa && Uri.TryCreate(tsa, UriKind.Absolute, out var t) ? t : null,
            TimestampRequired = timestamp?.GetInt(Ff, 0) == 1,
            AddRevocationInfo = dictionary.Get(AddRevInfo) is PdfBoolean b ? b.Value : null,
            Certification = mdp is >= 1 and <= 3 ? (DocMdp)mdp : null,
            RequireApproval = mdp == 0,
            Certificate = dictionary.GetDictionary(Cert) is { } c ? ReadCertificate(c) : null,
            Version = dictionary.Get(V)?.Resolve() switch
            {
                PdfInteger i => (int)Math.Clamp(i.Value, int.MinValue, int.MaxValue),
                PdfReal r when double.IsFinite(r.Value) => (int)Math.Clamp(Math.Ceiling(r.Value), int.MinValue, int.MaxValue),
                _ => null,
            },
            LegalAttestations = Texts(dictionary.GetArray(LegalAttestation)),
            LockDocument = dictionary.GetName(LockDocument)?.ToString() switch
            {
                "true" => PdfSeedValueDocumentLock.Lock,
                "false" => PdfSeedValueDocumentLock.DoNotLock,
                "auto" => PdfSeedValueDocumentLock.Auto,
                _ => null,
            },
            AppearanceFilter = SignatureCos.Text(dictionary, AppearanceFilter),
        };
    }

    /// <summary>
    /// Maps the attribute keys a SubjectDN entry may use to the OIDs MatchesSubject looks for. Keys
    /// compare case-insensitively, and some OIDs have two keys, such as S and ST.
    /// </summary>
    private static readonly Dictionary<string, string> AttributeOids = new(StringComparer.OrdinalIgnoreCase)
    {
        ["CN"] = "2.5.4.3",
        ["SN"] = "2.5.4.4",
        ["serialNumber"] = "2.5.4.5",
        ["C"] = "2.5.4.6",
        ["L"] = "2.5.4.7",
        ["ST"] = "2.5.4.8",
        ["S"] = "2.5.4.8",
        ["street"] = "2.5.4.9",
        ["O"] = "2.5.4.10",
        ["OU"] = "2.5.4.11",
        ["T"] = "2.5.4.12",
        ["title"] = "2.5.4.12",
        ["GN"] = "2.5.4.42",
        ["givenName"] = "2.5.4.42",
        ["organizationIdentifier"] = "2.5.4.97",
        ["E"] = "1.2.840.113549.1.9.1",
        ["emailAddress"] = "1.2.840.113549.1.9.1",
        ["DC"] = "0.9.2342.19200300.100.1.25",
        ["UID"] = "0.9.2342.19200300.100.1.1",
    };

    /// <summary>Checks the seed value against what is being written.</summary>
    [UnsupportedOSPlatform("browser")]
    public static List<string> Check(PdfSignatureSeedValue seed, PdfSignatureRequest request, DocMdp? permissions, ref string? reason)
    {
        // Each unmet constraint adds one message, so an empty list means the signature may be
        // written. Most checks apply only when the matching Ff flag makes the constraint
        // mandatory.
        var failures = new List<string>();
        var required = seed.Required;

        // Without the Filter flag a different handler is only advisory and passes.
        if (required.HasFlag(PdfSeedValueRequirements.Filter)
            && seed.Filter is { } filter && filter != "Adobe.PPKLite")
            failures.Add($"the field requires the signature handler {filter}; only Adobe.PPKLite is written");
        if (required.HasFlag(PdfSeedValueRequirements.SubFilter) && seed.SubFilters.Count > 0
            && !seed.SubFilters.Contains(PadesSubFilter))
            failures.Add($"the field requires one of the encodings {string.Join(", ", seed.SubFilters)}; only {PadesSubFilter} is written");

        var signer = request.Signer;
        if (required.HasFlag(PdfSeedValueRequirements.DigestMethod)
            && seed.DigestMethods.Count > 0 && !seed.DigestMethods.Contains(signer.HashAlgorithm))
            failures.Add($"the field requires one of the digest methods {string.Join(", ", seed.DigestMethods.Select(d => d.Name))}, not {signer.HashAlgorithm.Name}");

        if (required.HasFlag(PdfSeedValueRequirements.Reasons) && seed.Reasons.Count > 0)
        {
            // A list holding only "." demands that no reason be given at all.
            if (seed.Reasons is [".",])
            {
                if (!string.IsNullOrEmpty(reason))
                    failures.Add("the field requires a signature without a reason");
            }
            else if (string.IsNullOrEmpty(reason))
            {
                // With no reason supplied, the first allowed reason is written back through the
                // ref parameter, so the caller signs with it.
                reason = seed.Reasons[0];
            }
            else if (!seed.Reasons.Contains(reason))
            {
                failures.Add($"the reason \"{reason}\" is not one of {string.Join(", ", seed.Reasons.Select(r => $"\"{r}\""))}");
            }
        }

        // This check ignores the Ff flags: a required time-stamp needs both a time-stamping
        // authority and a level of at least B-T.
        if (seed.TimestampRequired && (request.Timestamp is null || request.Level < PadesLevel.BT))
            failures.Add("the field requires a time-stamp: sign at PAdES B-T or higher with a time-stamping authority");
        // AddRevInfo false, or absent, never fails, even when its flag is set.
        if (required.HasFlag(PdfSeedValueRequirements.AddRevocationInfo) && seed.AddRevocationInfo == true
            && request.Level < PadesLevel.BLT)
            failures.Add("the field requires embedded revocation data: sign at PAdES B-LT or higher");

        if (required.HasFlag(PdfSeedValueRequirements.Version) && seed.Version is { } version
            && version > SupportedVersion)
            failures.Add($"the field requires a seed value parser of version {version}; version {SupportedVersion} is supported");
        // Any mandatory attestation fails, because this signer writes none.
        if (required.HasFlag(PdfSeedValueRequirements.LegalAttestation) && seed.LegalAttestations.Count > 0)
            failures.Add("the field requires a legal attestation, which is not written");
        if (required.HasFlag(PdfSeedValueRequirements.AppearanceFilter)
            && seed.AppearanceFilter is { Length: > 0 } appearance)
            failures.Add($"the field requires the named appearance \"{appearance}\", which is not available");

        // This check does not depend on the Ff flags. A demanded level must equal the planned
        // permissions exactly, so signing without certification (null) also fails.
        if (seed.Certification is { } level && permissions != level)
            failures.Add($"the field requires a certification signature with DocMDP {level}");
        else if (seed.Certification is null && seed.RequireApproval && permissions is not null)
            failures.Add("the field requires an approval signature, not a certification");

        if (seed.Certificate is { } certificate)
            CheckCertificate(certificate, signer, failures);
        return failures;
    }

    /// <summary>
    /// Checks the signer's certificate against the constraints of the certificate seed value that
    /// its Ff entry makes mandatory (ISO 32000-2 12.8.3.3.2); an advisory constraint never fails.
    /// </summary>
    [UnsupportedOSPlatform("browser")]
    private static void CheckCertificate(PdfCertificateSeedValue seed, ISigner signer, List<string> failures)
    {
        // Each check needs both the flag and a non-empty constraint; an advisory or empty
        // constraint never fails.
        var required = seed.Required;
        var certificate = signer.Certificate;
        // Subject entries hold whole certificates, compared byte for byte with the signing
        // certificate's DER encoding.
        if (required.HasFlag(PdfCertificateSeedValueRequirements.Subject) && seed.Subjects.Count > 0
            && !seed.Subjects.Any(s => s.Span.SequenceEqual(certificate.RawData)))
            failures.Add("the signing certificate is not one of the certificates the field accepts");
        if (required.HasFlag(PdfCertificateSeedValueRequirements.Issuer) && seed.Issuers.Count > 0
            && !IssuedByAny(certificate, signer.Chain, seed.Issuers))
            failures.Add("the signing certificate was not issued by an issuer the field accepts");
        // The policies apply only together with issuers.
        if (required.HasFlag(PdfCertificateSeedValueRequirements.Oid) && seed.Policies.Count > 0 && seed.Issuers.Count > 0
            && !PdfCertificatePolicyInfo.Read(certificate).Policies.Any(seed.Policies.Contains))
            failures.Add($"the signing certificate carries none of the policies {string.Join(", ", seed.Policies)}");
        // Fails only if no name alternative matches; see MatchesSubject for how one alternative is
        // compared.
        if (required.HasFlag(PdfCertificateSeedValueRequirements.SubjectDN) && seed.SubjectNames.Count > 0
            && !seed.SubjectNames.Any(name => MatchesSubject(certificate.SubjectName, name)))
            failures.Add("the signing certificate's subject is not one of the names the field accepts");
        // A pattern such as "1X0" needs DigitalSignature set and KeyEncipherment clear, and leaves
        // NonRepudiation open; see MatchesKeyUsage.
        if (required.HasFlag(PdfCertificateSeedValueRequirements.KeyUsage) && seed.KeyUsage is { Length: > 0 } pattern
            && !MatchesKeyUsage(certificate, pattern))
            failures.Add($"the signing certificate's key usage does not match \"{pattern}\"");
    }

    /// <summary>True if every named attribute appears in the subject DN.</summary>
    private static bool MatchesSubject(X500DistinguishedName subject, IReadOnlyDictionary<string, string> name)
    {
        // Collects the subject's single-valued attributes as OID and value; a multi-valued RDN is
        // skipped, so its attributes can never match.
        var present = new List<(string Oid, string Value)>();
        foreach (var rdn in subject.EnumerateRelativeDistinguishedNames(reversed: true))
        {
            if (rdn.HasMultipleElements)
                continue;
            if (rdn.GetSingleElementType().Value is { } oid && rdn.GetSingleElementValue() is { } value)
                present.Add((oid, value));
        }
        // Every key in this alternative must be found, but any attribute with that OID may supply
        // the value. For CN=Signer and two OU entries, {CN: Signer, OU: B} matches if either OU is
        // B.
        foreach (var (key, expected) in name)
        {
            // A key not in AttributeOids is taken as a dotted OID if it has a period; otherwise it
            // cannot match, and the whole alternative fails.
            var oid = AttributeOids.TryGetValue(key, out var known) ? known
                : key.Contains('.', StringComparison.Ordinal) ? key : null;
            // Values compare case-sensitively, so "signer" does not match "Signer". An alternative
            // with no keys matches any subject.
            if (oid is null
                || !present.Any(a => a.Oid == oid && string.Equals(a.Value, expected, StringComparison.Ordinal)))
                return false;
        }
        return true;
    }

    /// <summary>True if an issuer entry is an issuer of the certificate or a certificate further up its chain.</summary>
    [UnsupportedOSPlatform("browser")]
    private static bool IssuedByAny(X509Certificate2 certificate, IReadOnlyList<X509Certificate2> chain,
        IReadOnlyList<ReadOnlyMemory<byte>> issuers)
    {
        // Issuer entries that fail to parse as certificates are skipped, so a list holding only
        // bad entries rejects every signer.
        var subjects = new List<X509Certificate2>();
        try
        {
            foreach (var bytes in issuers)
            {
                try { subjects.Add(X509CertificateLoader.LoadCertificate(bytes.Span)); }
                catch (CryptographicException) { }
            }

            var current = certificate;
            // Walks from the signing certificate up the supplied chain. The limit of 16 steps ends
            // the walk even when the chain's names form a loop.
            for (var depth = 0; depth < 16; depth++)
            {
                // A certificate whose subject equals its issuer is treated as the top of the
                // chain, so the walk stops there.
                var matchesIssuer = current.SubjectName.RawData.AsSpan().SequenceEqual(current.IssuerName.RawData);
                // From the first ancestor on, an accepted certificate that is byte-identical to
                // the current one counts as a match; the signing certificate itself never does.
                if (depth > 0 && subjects.Any(s => s.RawData.AsSpan().SequenceEqual(current.RawData)))
                    return true;
                // Otherwise an accepted certificate matches if its subject names the current
                // certificate's issuer and Issued finds their key identifiers in agreement.
                if (!matchesIssuer && subjects.Any(s => s.SubjectName.RawData.AsSpan().SequenceEqual(current.IssuerName.RawData) && Issued(s, current)))
                    return true;
                if (matchesIssuer)
                    return false;

                // The next step is a chain certificate named as the current issuer, excluding the
                // current certificate itself by reference and by bytes.
                var next = chain.FirstOrDefault(c => c != current && c.SubjectName.RawData.AsSpan().SequenceEqual(current.IssuerName.RawData)
                    && !c.RawData.AsSpan().SequenceEqual(current.RawData));
                if (next is null)
                    return false;
                current = next;
            }
            return false;
        }
        finally
        {
            // The loaded issuer certificates belong to this method and are disposed on every
            // return path.
            foreach (var c in subjects)
                c.Dispose();
        }
    }

    private static bool Issued(X509Certificate2 issuer, X509Certificate2 certificate)
    {
        // a chain may contain several authorities with the same name but different keys
        var authorityKey = certificate.Extensions.OfType<X509AuthorityKeyIdentifierExtension>().FirstOrDefault()?.KeyIdentifier;
        var subjectKey = issuer.Extensions.OfType<X509SubjectKeyIdentifierExtension>().FirstOrDefault()?.SubjectKeyIdentifierBytes;
        // When either key identifier is missing, a matching name alone is accepted.
        return authorityKey is not null && subjectKey is not null
            ? authorityKey.Value.Span.SequenceEqual(subjectKey.Value.Span)
            : true;
    }

    /// <summary>
    /// The order in which the characters of a key usage pattern refer to usages: character 0 is
    /// DigitalSignature, character 1 NonRepudiation, and so on.
    /// </summary>
    public static readonly X509KeyUsageFlags[] KeyUsageOrder =
    [
        X509KeyUsageFlags.DigitalSignature, X509KeyUsageFlags.NonRepudiation,
        X509KeyUsageFlags.KeyEncipherment, X509KeyUsageFlags.DataEncipherment,
        X509KeyUsageFlags.KeyAgreement, X509KeyUsageFlags.KeyCertSign,
        X509KeyUsageFlags.CrlSign, X509KeyUsageFlags.EncipherOnly, X509KeyUsageFlags.DecipherOnly,
    ];

    private static bool MatchesKeyUsage(X509Certificate2 certificate, string pattern)
    {
        // A certificate without a key usage extension counts as having no usage bits, so any '1'
        // in the pattern fails.
        var usage = certificate.Extensions.OfType<X509KeyUsageExtension>().FirstOrDefault()?.KeyUsages
            ?? X509KeyUsageFlags.None;
        // Characters other than '1' and '0' leave a bit unconstrained. Usages after a short
        // pattern's end are unchecked, and characters past the ninth are ignored.
        for (var i = 0; i < pattern.Length && i < KeyUsageOrder.Length; i++)
        {
            var set = usage.HasFlag(KeyUsageOrder[i]);
            if (pattern[i] == '1' && !set || pattern[i] == '0' && set)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Reverses the certificate part of Write. Only string-valued entries of a SubjectDN dictionary
    /// are kept, and dictionaries left empty are dropped, so each alternative read back has at
    /// least one key.
    /// </summary>
    private static PdfCertificateSeedValue? ReadCertificate(PdfDictionary cert) => new()
    {
        Required = (PdfCertificateSeedValueRequirements)cert.GetInt(Ff, 0),
        Subjects = Bytes(cert.GetArray(Subject)),
        Issuers = Bytes(cert.GetArray(Issuer)),
        KeyUsage = Texts(cert.GetArray(KeyUsage)).FirstOrDefault(),
        Policies = Texts(cert.GetArray(Oid)),
        SubjectNames = (cert.GetArray(SubjectDN) ?? [])
            .Select(i => i.Resolve())
            .OfType<PdfDictionary>()
            .Select(d => (IReadOnlyDictionary<string, string>)d.Where(e => e.Value.Resolve() is PdfString)
                .ToDictionary(e => e.Key.ToString(), e => ((PdfString)e.Value.Resolve()).ToText(), StringComparer.Ordinal))
            .Where(d => d.Count > 0)
            .ToList(),
        Url = SignatureCos.Text(cert, Url) is { } url && Uri.TryCreate(url, UriKind.Absolute, out var parsed) ? parsed : null,
        UrlType = cert.GetName(UrlType)?.ToString(),
    };

    /// <summary>
    /// Matches names case-insensitively. SHA1 is recognised here although DigestName never produces
    /// it; any other name gives null, which Read discards.
    /// </summary>
    private static HashAlgorithmName? ParseDigest(string name) => name.ToUpperInvariant() switch
    {
        "SHA256" => HashAlgorithmName.SHA256,
        "SHA384" => HashAlgorithmName.SHA384,
        "SHA512" => HashAlgorithmName.SHA512,
        "SHA1" => HashAlgorithmName.SHA1,
        _ => null,
    };

    /// <summary>
    /// The three helpers resolve each element, skip elements of the wrong type, and return an empty
    /// list when the array is missing.
    /// </summary>
    private static List<string> Names(PdfArray? array)
        => (array ?? []).Select(i => i.Resolve()).OfType<PdfName>().Select(n => n.ToString()).ToList();

    private static List<string> Texts(PdfArray? array)
        => (array ?? []).Select(i => i.Resolve()).OfType<PdfString>().Select(s => s.ToText()).ToList();

    private static List<ReadOnlyMemory<byte>> Bytes(PdfArray? array)
        => (array ?? []).Select(i => i.Resolve()).OfType<PdfString>().Select(s => (ReadOnlyMemory<byte>)s.Bytes.ToArray()).ToList();
}
