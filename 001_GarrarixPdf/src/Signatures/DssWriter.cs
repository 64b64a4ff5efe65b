/*
 * Adds validation data for a PDF's existing signatures to its Document Security Store.
 * Certificates come from three places: the store, the caller, and each signature or timestamp
 * token. Issuer chains are built from them, and revocation data is collected for each link that
 * has an issuer. DssContent decodes the current store, and CertificatePool keeps certificates
 * unique by thumbprint and walks issuers by name and key identifier. AddAsync reuses stored CRL
 * and OCSP data when it is recent enough and fetches the rest from the revocation source. New
 * streams and a VRI entry per signature are saved as an incremental update, and the shared `known`
 * map from a SHA-256 key to a PDF object lets identical bytes be referenced instead of written
 * twice.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Writing;

namespace Garrarix.Pdf.Signatures;

/// <summary>The document's existing Document Security Store, broken into named parts.</summary>
internal sealed class DssContent
{
    /// <summary>
    /// Each entry pairs the decoded stream bytes with the array item as found, which may be an
    /// indirect reference, so VRI entries can point at the object already in the file.
    /// </summary>
    public List<(byte[] Encoded, PdfObject Object)> Certificates { get; } = new();
    public List<(byte[] Encoded, PdfObject Object)> OcspResponses { get; } = new();
    public List<(byte[] Encoded, PdfObject Object)> Crls { get; } = new();

    /// <summary>
    /// A catalog with no DSS dictionary yields three empty lists, not null.
    /// </summary>
    public static DssContent Read(PdfFile file)
    {
        var result = new DssContent();
        var dss = file.Catalog.GetDictionary(SignatureNames.Dss);
        if (dss is null)
        {
            return result;
        }

        Collect(dss.GetArray(SignatureNames.Certs), result.Certificates);
        Collect(dss.GetArray(SignatureNames.Ocsps), result.OcspResponses);
        Collect(dss.GetArray(SignatureNames.Crls), result.Crls);
        return result;
    }

    [System.Runtime.Versioning.UnsupportedOSPlatform("browser")]
    public List<X509Certificate2> LoadCertificates()
    {
        var result = new List<X509Certificate2>();
        // Bytes that fail to load are dropped silently, so the result can be shorter than
        // Certificates.
        foreach (var (encoded, _) in this.Certificates)
        {
            try
            {
                result.Add(X509CertificateLoader.LoadCertificate(encoded));
            }
            catch (CryptographicException)
            {
            }
        }

        return result;
    }

    /// <summary>
    /// A missing array counts as empty. Items that do not resolve to a stream, or whose decoding
    /// throws InvalidDataException, are skipped, so target holds only entries whose bytes could be
    /// read.
    /// </summary>
    private static void Collect(PdfArray? array, List<(byte[] Encoded, PdfObject Object)> target)
    {
        foreach (var item in array ?? new PdfArray())
        {
            if (item.Resolve() is not PdfStream stream)
            {
                continue;
            }
            try
            {
                target.Add((stream.ReadDecoded(), item));
            }
            catch (InvalidDataException)
            {
            }
        }
    }
}

/// <summary>Certificates gathered from signatures and the store, kept unique and findable for chain building.</summary>
[System.Runtime.Versioning.UnsupportedOSPlatform("browser")]
internal sealed class CertificatePool
{
    /// <summary>
    /// The list keeps insertion order, which decides which candidate IssuerOf returns when several
    /// share a name, while the set keeps each certificate in the list once.
    /// </summary>
    private readonly List<X509Certificate2> _certificates = new();
    private readonly HashSet<string> _thumbprints = new(StringComparer.Ordinal);

    public IReadOnlyList<X509Certificate2> All => this._certificates;

    public void Add(X509Certificate2 certificate)
    {
        // HashSet.Add returns false for a thumbprint already present, so the first instance seen
        // is kept and later copies are ignored.
        if (this._thumbprints.Add(certificate.Thumbprint))
        {
            this._certificates.Add(certificate);
        }
    }

    public void AddRange(IEnumerable<X509Certificate2> certificates)
    {
        foreach (var certificate in certificates)
        {
            this.Add(certificate);
        }
    }

    /// <summary>
    /// Encodings that throw CryptographicException while loading are skipped without affecting the
    /// rest.
    /// </summary>
    public void AddEncoded(IEnumerable<byte[]> certificates)
    {
        foreach (var encoded in certificates)
        {
            try
            {
                this.Add(X509CertificateLoader.LoadCertificate(encoded));
            }
            catch (CryptographicException)
            {
            }
        }
    }

    /// <summary>
    /// Compares the DER encodings of the subject and issuer names byte for byte; it checks names
    /// only and does not verify any signature.
    /// </summary>
    public static bool IsSelfSigned(X509Certificate2 certificate) =>
        certificate.SubjectName.RawData.AsSpan().SequenceEqual(certificate.IssuerName.RawData);

    /// <summary>
    /// The stored certificate that issued this one, matching issuer name, optionally by key identifier.
    /// </summary>
    public X509Certificate2? IssuerOf(X509Certificate2 certificate)
    {
        // Null when the certificate has no authority key identifier extension or the extension
        // carries no key identifier.
        var authority = certificate.Extensions.OfType<X509AuthorityKeyIdentifierExtension>().FirstOrDefault()?.KeyIdentifier;
        X509Certificate2? byName = null;
        foreach (var candidate in this._certificates)
        {
            if (!candidate.SubjectName.RawData.AsSpan().SequenceEqual(certificate.IssuerName.RawData))
            {
                continue;
            }

            // Without an authority key identifier, the first candidate whose subject name matches
            // is accepted.
            if (authority is null)
            {
                return candidate;
            }

            var subject = candidate.Extensions.OfType<X509SubjectKeyIdentifierExtension>().FirstOrDefault()?.SubjectKeyIdentifierBytes;
            if (subject is not null && subject.Value.Span.SequenceEqual(authority.Value.Span))
            {
                return candidate;
            }

            // Remembers the first name match whose subject key identifier is missing or different,
            // returned only if no later candidate matches by key.
            byName ??= candidate;
        }

        return byName;
    }

    /// <summary>
    /// Starts with the given certificate and appends issuers until it reaches a self-signed one,
    /// finds no issuer, meets an issuer already in the chain, or reaches 16 entries. Example: leaf,
    /// intermediate and self-signed root in the pool give three entries; with the root absent the
    /// chain stops at two.
    /// </summary>
    public List<X509Certificate2> ChainOf(X509Certificate2 certificate)
    {
        var chain = new List<X509Certificate2> { certificate };
        var current = certificate;
        while (chain.Count < 16 && !IsSelfSigned(current))
        {
            var issuer = this.IssuerOf(current);
            if (issuer is null || chain.Contains(issuer))
            {
                break;
            }

            chain.Add(issuer);
            current = issuer;
        }

        return chain;
    }
}

/// <summary>
/// Document Security Store entries for existing signatures. Revocation data already in the store
/// is reused where it is at least as recent as the signing time, and fetched through the source
/// only for certificates that have no usable evidence of their own.
/// </summary>
[System.Runtime.Versioning.UnsupportedOSPlatform("browser")]
internal static class DssWriter
{
    public static async Task<byte[]> AddAsync(
        ReadOnlyMemory<byte> pdf,
        IRevocationSource source,
        IEnumerable<X509Certificate2> extra,
        PdfOpenOptions openOptions,
        CancellationToken cancellationToken)
    {
        using var file = PdfFile.Open(pdf, openOptions);
        PdfSigner.RequireUnlocked(file, throwIfDecryptedWithoutPassword: false);
        var existing = DssContent.Read(file);

        var pool = new CertificatePool();
        // Store certificates go in first, then the caller's; duplicates collapse by thumbprint.
        pool.AddRange(existing.LoadCertificates());
        pool.AddRange(extra);

        // Signatures whose contents decode, with their signing certificates and time.
        var signed = new List<(byte[] Contents, List<X509Certificate2> Embedded, DateTimeOffset? Time)>();
        foreach (var entry in SignatureCos.Enumerate(file))
        {
            // Signatures with no Contents string, or an empty one, contribute nothing.
            if (entry.Signature.Get(SignatureNames.Contents)?.Resolve() is not PdfString contents || contents.Bytes.IsEmpty)
            {
                continue;
            }

            var embedded = new List<X509Certificate2>();
            DateTimeOffset? time = null;
            try
            {
                // A document timestamp (SubFilter equal to the RFC 3161 name) is decoded as a
                // token, whose signer becomes the end certificate and whose time is the reference
                // time. Any other signature is decoded as CMS, and its embedded certificates join
                // the pool before the signer is looked up so FindCertificate can match them.
                if (SignatureNames.Rfc3161.Equals(entry.Signature.GetName(SignatureNames.SubFilter)))
                {
                    var token = TimestampToken.Decode(contents.Bytes.ToArray());
                    AddToken(token, pool, embedded);
                    time = token.Time;
                }
                else
                {
                    var signedData = CmsSignedData.Decode(contents.Bytes.ToArray());
                    pool.AddEncoded(signedData.CertificateData);
                    var end = signedData.Signer.FindCertificate(pool.All);
                    if (end is not null)
                    {
                        embedded.Add(end);
                    }

                    // A signature timestamp adds the timestamping certificate as a second end and
                    // supplies the reference time; without one, time stays null.
                    if (signedData.Signer.TimestampToken is { } tokenBytes)
                    {
                        var token = TimestampToken.Decode(tokenBytes);
                        AddToken(token, pool, embedded);
                        time = token.Time;
                    }
                }
            }
            catch (CryptographicException)
            {
                // A decoding failure drops the whole signature, though certificates already added
                // to the pool remain there.
                continue;
            }

            signed.Add((contents.Bytes.ToArray(), embedded, time));
        }

        // Indexes every stored certificate, OCSP response and CRL by the SHA-256 of its bytes;
        // TryAdd keeps the first object when the same bytes appear twice.
        var known = new Dictionary<string, PdfObject>(StringComparer.Ordinal);
        foreach (var (encoded, @object) in existing.Certificates.Concat(existing.OcspResponses).Concat(existing.Crls))
        {
            known.TryAdd(Key(encoded), @object);
        }

        // Only stored data that decodes takes part in reuse checks. Fetched responses are appended
        // to these lists later, so later links and signatures can reuse them.
        var crls = existing.Crls.Select(c => CrlInfo.TryDecode(c.Encoded)).OfType<CrlInfo>().ToList();
        var ocsps = existing.OcspResponses.Select(o => OcspInfo.TryDecode(o.Encoded)).OfType<OcspInfo>().ToList();

        var newCertificates = new List<byte[]>();
        var newOcsp = new List<byte[]>();
        var newCrls = new List<byte[]>();
        var perSignature = new List<(byte[] Contents, List<byte[]> Certs, List<byte[]> Ocsp, List<byte[]> Crl)>();

        // Thumbprints of certificates already handled by the fetch path, so the source is asked
        // about each certificate at most once per call.
        var checkedCertificates = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (contents, embedded, time) in signed)
        {
            var certs = new List<byte[]>();
            var ocsp = new List<byte[]>();
            var crl = new List<byte[]>();

            foreach (var end in embedded)
            {
                var chain = pool.ChainOf(end);
                for (var i = 0; i < chain.Count; i++)
                {
                    var certificate = chain[i];
                    // Every chain certificate is listed for this signature's VRI even if already
                    // stored, while newCertificates receives only bytes not in the store and not
                    // yet queued.
                    certs.Add(certificate.RawData);
                    if (!known.ContainsKey(Key(certificate.RawData)) && !newCertificates.Any(c => c.AsSpan().SequenceEqual(certificate.RawData)))
                    {
                        newCertificates.Add(certificate.RawData);
                    }

                    // The last link has no issuer in the chain, and a self-signed certificate has
                    // nothing to check it against, so neither gets revocation data.
                    if (i + 1 >= chain.Count || CertificatePool.IsSelfSigned(certificate))
                    {
                        continue;
                    }

                    var issuer = chain[i + 1];
                    var storedCrls = crls.Where(c => c.IsFor(certificate)).ToList();
                    var storedOcsp = ocsps.Where(o => o.Find(certificate, issuer) is not null).ToList();

                    // With no reference time, any stored evidence counts. Otherwise a CRL's
                    // ThisUpdate or an OCSP response's ProducedAt must be at or after it. Example:
                    // signing at 10:00 with only a CRL updated at 09:00 is not usable and leads to
                    // a fetch, while a CRL updated at 11:00 is reused.
                    bool usable =
                        (!time.HasValue || storedCrls.Any(c => c.ThisUpdate >= time.Value)
                                        || storedOcsp.Any(o => o.ProducedAt >= time.Value));
                    // Matching stored evidence is also reused regardless of age once the
                    // certificate has been queried in this call, so a second signature sharing it
                    // causes no further fetch.
                    if ((storedCrls.Count > 0 || storedOcsp.Count > 0) && (usable || checkedCertificates.Contains(certificate.Thumbprint)))
                    {
                        crl.AddRange(storedCrls.Select(c => c.Encoded));
                        ocsp.AddRange(storedOcsp.Select(o => o.Encoded));
                        continue;
                    }

                    // A certificate queried earlier whose results left nothing matching is not
                    // queried again.
                    if (!checkedCertificates.Add(certificate.Thumbprint))
                    {
                        continue;
                    }

                    var revocation = await source.GetAsync(certificate, issuer, cancellationToken).ConfigureAwait(false);
                    foreach (var response in revocation.OcspResponses)
                    {
                        // Responses that do not decode are neither stored nor referenced.
                        var single = OcspInfo.TryDecode(response);
                        if (single is null)
                        {
                            continue;
                        }

                        ocsps.Add(single);
                        ocsp.Add(response);
                        AddOnce(newOcsp, known, response);
                        // Certificates carried inside the response are listed for the VRI and
                        // queued for the store when new.
                        foreach (var certificateBytes in single.Certificates)
                        {
                            certs.Add(certificateBytes);
                            if (!known.ContainsKey(Key(certificateBytes)))
                            {
                                AddOnce(newCertificates, known, certificateBytes);
                            }
                        }
                    }

                    foreach (var encoded in revocation.Crls)
                    {
                        var single = CrlInfo.TryDecode(encoded);
                        if (single is null)
                        {
                            continue;
                        }

                        crls.Add(single);
                        crl.Add(encoded);
                        AddOnce(newCrls, known, encoded);
                    }
                }
            }

            // These lists may hold repeated bytes; AddReferences removes the repeats when building
            // the entry.
            perSignature.Add((contents, certs, ocsp, crl));
        }

        var dss = file.Catalog.GetDictionary(SignatureNames.Dss);
        var vri = dss?.GetDictionary(SignatureNames.Vri);
        // Signatures that already have a VRI entry keep it unchanged; only the others get one.
        var additions = perSignature.Where(s => vri?.Get(PdfName.Of(VriKey(s.Contents))) is null).ToList();
        if (newCertificates.Count == 0 && newOcsp.Count == 0 && newCrls.Count == 0 && additions.Count == 0)
        {
            // With nothing to add, a copy of the input is returned and the file is not re-saved.
            return pdf.ToArray();
        }

        if (dss is null)
        {
            dss = new PdfDictionary();
            // A new store is added as an indirect object and linked from the catalog.
            file.Catalog[SignatureNames.Dss] = file.Objects.Add(dss);
        }

        // Append records each new object in known, which must happen before AddReferences so VRI
        // entries can resolve the new data.
        Append(file, dss, SignatureNames.Certs, newCertificates, known);
        Append(file, dss, SignatureNames.Ocsps, newOcsp, known);
        Append(file, dss, SignatureNames.Crls, newCrls, known);

        if (additions.Count > 0)
        {
            if (vri is null)
            {
                vri = new PdfDictionary();
                dss[SignatureNames.Vri] = file.Objects.Add(vri);
            }

            foreach (var (contents, certs, ocsp, crl) in additions)
            {
                var entry = new PdfDictionary();
                AddReferences(entry, SignatureNames.Cert, certs, known);
                AddReferences(entry, SignatureNames.Ocsp, ocsp, known);
                AddReferences(entry, SignatureNames.Crl, crl, known);
                vri[PdfName.Of(VriKey(contents))] = entry;
            }
        }

        // New objects and an updated dictionary, nothing that would alter the signed bytes.
        return file.ToArray(new PdfSaveOptions { Incremental = true, CompressUnfilteredStreams = true });
    }

    /// <summary>Keys a VRI entry by the SHA-1 of a signature's contents, as PAdES requires.</summary>
    internal static string VriKey(ReadOnlySpan<byte> contents) =>
        Convert.ToHexString(SHA1.HashData(contents));

    /// <summary>
    /// The token's certificates enter the pool first so its signer can be found among everything
    /// pooled so far.
    /// </summary>
    private static void AddToken(TimestampToken token, CertificatePool pool, List<X509Certificate2> ends)
    {
        pool.AddEncoded(token.SignedData.CertificateData);
        var end = token.SignedData.Signer.FindCertificate(pool.All);
        if (end is not null)
        {
            ends.Add(end);
        }
    }

    /// <summary>
    /// Skips data already in the store, matched by hash, or already queued, matched by byte
    /// comparison.
    /// </summary>
    private static void AddOnce(List<byte[]> target, Dictionary<string, PdfObject> known, byte[] data)
    {
        if (!known.ContainsKey(Key(data)) && !target.Any(t => t.AsSpan().SequenceEqual(data)))
        {
            target.Add(data);
        }
    }

    private static void Append(PdfFile file, PdfDictionary dss, PdfName key, List<byte[]> items, Dictionary<string, PdfObject> known)
    {
        if (items.Count == 0)
        {
            return;
        }

        // An existing array is extended in place; if the entry is missing or is not an array, a
        // new direct array replaces it.
        if (dss.Get(key)?.Resolve() is not PdfArray array)
        {
            array = new PdfArray();
            dss[key] = array;
        }

        foreach (var data in items)
        {
            var reference = file.Objects.Add(new PdfStream(new PdfDictionary(), data));
            known[Key(data)] = reference;
            array.Add(reference);
        }
    }

    /// <summary>
    /// Repeated bytes are referenced once, data with no object in known is left out, and a key
    /// whose array would be empty is not written.
    /// </summary>
    private static void AddReferences(PdfDictionary entry, PdfName key, List<byte[]> items, Dictionary<string, PdfObject> known)
    {
        var array = new PdfArray();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var data in items)
        {
            var item = Key(data);
            if (seen.Add(item) && known.TryGetValue(item, out var reference))
            {
                array.Add(reference);
            }
        }

        if (array.Count > 0)
        {
            entry[key] = array;
        }
    }

    /// <summary>
    /// The uppercase hex SHA-256 of the bytes is the identity used to match data across the store,
    /// new items and VRI entries.
    /// </summary>
    private static string Key(byte[] data) => Convert.ToHexString(SHA256.HashData(data));
}
