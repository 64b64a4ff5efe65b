/*
 * Builds an enveloped XAdES signature into an XML document and returns the re-serialized bytes.
 * SignAsync loads the document and picks the identifiers. Place then puts an empty ds:Signature
 * where the profile wants it, and SignAsync builds SignedInfo and QualifyingProperties with the
 * Add, AddXades and AddReference helpers. Only after all signed content exists does it fill the
 * digests, sign the SignedInfo hash and write SignatureValue. For level BT and up it appends
 * unsigned properties: a timestamp over SignatureValue, then optionally validation data from
 * AddValidationDataAsync, then an archive timestamp over input that ArchiveTimestampInput
 * assembles. Each step depends on the elements before it being final, so the order of these steps
 * cannot change.
 */
using System.Formats.Asn1;
using System.Globalization;
using System.Numerics;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Garrarix.Pdf.Signatures;

/// <summary>Produces XAdES signatures — XML with a <c>ds:Signature</c> whose <c>QualifyingProperties</c> shape the profile requires.</summary>
/// <remarks>
///   <para><see cref="XadesProfile.XadesBes"/> follows XAdES 1.3.2 EN 319 132-1, <see cref="XadesProfile.Facturae"/> also fills the <c>SignaturePolicyIdentifier</c> the Spanish electronic-invoicing rules require — the Facturae policy by default — and <see cref="XadesProfile.Ubl"/> is the XAdES-EPES a UBL 2.1 invoice carries.</para>
///   <para>The Signature and its <c>ds:Object</c> are enveloped in the document — inside <c>UBLExtensions</c> for UBL — and the certificate's signing-certificate digest travels in <c>SigningCertificateV2</c>, or in <c>SigningCertificate</c> for UBL.</para>
///   <para>Above B-B the unsigned properties carry a signature timestamp over the <c>SignatureValue</c>, RFC 3161 in <c>EncapsulatedTimeStamp</c>, and at B-LT the validation data behind it — <c>CertificateValues</c>, <c>RevocationValues</c> — drawn from the <see cref="IRevocationSource"/>.</para>
///   <para>At B-LTA an ArchiveTimeStamp follows the validation data and covers the references, the signature's elements and the unsigned properties before it.</para>
/// </remarks>
[UnsupportedOSPlatform("browser")]
public static class XadesSigner
{
    /// <summary>
    /// Prefixes that Add and AddXades give every element they create; the namespace URI travels
    /// with each element.
    /// </summary>
    private const string Ds = "ds", Xades = "xades";
    /// <summary>
    /// UBL namespaces used by Place to find or build the extension tree, and by the UBL exclusion
    /// predicate in SignAsync.
    /// </summary>
    private const string UblExtensions = "urn:oasis:names:specification:ubl:schema:xsd:CommonExtensionComponents-2";
    private const string UblSignature = "urn:oasis:names:specification:ubl:schema:xsd:CommonSignatureComponents-2";
    private const string UblSignatureAggregate = "urn:oasis:names:specification:ubl:schema:xsd:SignatureAggregateComponents-2";
    private const string UblSignatureBasic = "urn:oasis:names:specification:ubl:schema:xsd:SignatureBasicComponents-2";
    private const string UblAggregate = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
    private const string UblBasic = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
    /// <summary>
    /// Serves both as the ExtensionURI that marks the signature extension and as the
    /// cbc:SignatureMethod text of the cac:Signature placeholder.
    /// </summary>
    private const string UblXadesMethod = "urn:oasis:names:specification:ubl:dsig:enveloped:xades";
    /// <summary>Sign <paramref name="xml"/> per the request — a fresh <c>Signature</c> placed where the profile wants it.</summary>
    /// <remarks>The request is checked with <see cref="XadesSignatureRequest.Validate"/> first.</remarks>
    [Licensing.LicensedFeature(Licensing.LicensedFeature.EInvoicing)]
    public static async Task<byte[]> SignAsync(ReadOnlyMemory<byte> xml, XadesSignatureRequest request, CancellationToken cancellationToken = default)
    {
        // The license check and validation run before the document is parsed, so a refused or
        // invalid request never touches the input.
        ArgumentNullException.ThrowIfNull(request);
        Licensing.License.Require(Licensing.LicensedFeature.EInvoicing);
        request.Validate();
        // May demand a second license on top of EInvoicing, depending on level and signer type.
        RequireWorkflows(request.Level, request.Signer);
        var signer = request.Signer;
        var document = XmlDsig.Load(xml);
        var root = document.DocumentElement ?? throw new System.Xml.XmlException("The document has no root element.");
        // Truncated so the SigningTime text, which has only whole seconds, matches the value
        // hashed into DerivedId; for example 10:15:30.750 becomes 10:15:30.
        var signingTime = TruncateToSecond((request.SigningTime ?? DateTimeOffset.UtcNow).ToUniversalTime());
        // The identifier derives from the document, the certificate and the signing time.
        string signatureId = request.SignatureId ?? DerivedId(xml.Span, signer.Certificate, signingTime);
        // All element identifiers derive from this one; for example "s1" yields "s1-ref0",
        // "s1-signedprops", "s1-keyinfo" and "s1-sigvalue".
        var ids = new Ids(signatureId);
        // Checked before anything is added, so a collision means the input already used the
        // identifier; a duplicate would let a "#id" reference resolve to the wrong element.
        foreach (string id in new[] { ids.Signature, ids.Reference, ids.SignedProperties, ids.KeyInfo, ids.SignatureValue })
            if (FindId(document, id))
                throw new XadesRefusedException($"The document already uses the identifier \"{id}\". Pass another SignatureId.");
        var profile = request.Profile;
        // Outside Facturae, no policy or claimed role is written unless the request supplies one.
        var policy = request.Policy ?? (profile == XadesProfile.Facturae ? XmlSignaturePolicy.Facturae31 : null);
        var claimedRole = request.ClaimedRole ?? (profile == XadesProfile.Facturae ? "emisor" : null);
        // Selects SigningCertificateV2 with a DER IssuerSerialV2 for BES and Facturae, and the
        // older SigningCertificate with issuer name and decimal serial for UBL.
        bool v2 = profile is XadesProfile.XadesBes or XadesProfile.Facturae;
        var c14n = XmlC14N.Default;
        var hash = signer.HashAlgorithm;
        // Everything is namespace-qualified in the xmldsig namespace and CreateElement carries it, so the fragment never carries a declaration that might be shadowed where it is placed.
        const string ns = "http://www.w3.org/2000/09/xmldsig#";
        // The Signature is attached to the document before its content is built; Add creates
        // children through the parent's OwnerDocument.
        var signature = document.CreateElement(Ds, "Signature", ns);
        signature.SetAttribute("Id", ids.Signature);
        Place(document, root, signature, profile);
        var signedInfo = Add(signature, "SignedInfo");
        Add(signedInfo, "CanonicalizationMethod").SetAttribute("Algorithm", c14n.Uri);
        Add(signedInfo, "SignatureMethod").SetAttribute("Algorithm", XmlDsig.SignatureUri(signer.KeyType, hash));
        // The document reference leaves out the Signature the profile envelops — UBL's XPath leaves out the UBLDocumentSignatures — so what the timestamps add does not change what this signs.
        var documentReference = profile == XadesProfile.Ubl
            ? AddReference(signedInfo, ids.Reference, string.Empty, null, ["http://www.w3.org/TR/1999/REC-xpath-19991116", c14n.Uri], hash)
            : AddReference(signedInfo, ids.Reference, string.Empty, null, ["http://www.w3.org/2000/09/xmldsig#enveloped-signature", c14n.Uri], hash);
        if (profile == XadesProfile.Ubl)
        {
            // Puts the XPath expression into that first Transform and declares the sig prefix on
            // the XPath element itself so the expression's prefix resolves.
            var xpath = Add(documentReference.GetElementsByTagName("Transform", ns).Cast<System.Xml.XmlElement>().First(), "XPath");
            xpath.SetAttribute("xmlns:sig", UblSignature);
            xpath.InnerText = "not(ancestor-or-self::sig:UBLDocumentSignatures)";
        }
        // Facturae signs the KeyInfo too.
        var keyInfoReference = profile == XadesProfile.Facturae
            ? AddReference(signedInfo, null, "#" + ids.KeyInfo, null, [c14n.Uri], hash)
            : null;
        // The Type attribute tells verifiers this reference covers the XAdES SignedProperties.
        var signedPropsReference = AddReference(signedInfo, null, "#" + ids.SignedProperties, "http://uri.etsi.org/01903#SignedProperties", [c14n.Uri], hash);
        var signatureValue = Add(signature, "SignatureValue");
        signatureValue.SetAttribute("Id", ids.SignatureValue);
        var keyInfo = Add(signature, "KeyInfo");
        keyInfo.SetAttribute("Id", ids.KeyInfo);
        var x509Data = Add(keyInfo, "X509Data");
        // The signer certificate comes first, then the chain in its given order, with repeats
        // dropped by thumbprint.
        foreach (var certificate in Distinct([signer.Certificate, .. signer.Chain]))
            Add(x509Data, "X509Certificate").InnerText = Convert.ToBase64String(certificate.RawData);
        var obj = Add(signature, "Object");
        var qualifying = AddXades(obj, "QualifyingProperties");
        qualifying.SetAttribute("Target", "#" + ids.Signature);
        var signedProperties = AddXades(qualifying, "SignedProperties");
        signedProperties.SetAttribute("Id", ids.SignedProperties);
        var signedSigned = AddXades(signedProperties, "SignedSignatureProperties");
        // Written in UTC with a trailing Z; the value has no fraction because of the earlier
        // truncation.
        AddXades(signedSigned, "SigningTime").InnerText = signingTime.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        AddSigningCertificate(signedSigned, signer.Certificate, hash, v2);
        // With a policy the signature becomes EPES: the policy identifier, optional description,
        // and the policy document's digest under the policy's own algorithm, not the signer's.
        if (policy is not null)
        {
            var identifier = AddXades(AddXades(signedSigned, "SignaturePolicyIdentifier"), "SignaturePolicyId");
            var sigPolicy = AddXades(identifier, "SigPolicyId");
            AddXades(sigPolicy, "Identifier").InnerText = policy.Identifier;
            if (policy.Description is not null)
                AddXades(sigPolicy, "Description").InnerText = policy.Description;
            AddDigest(AddXades(identifier, "SigPolicyHash"), policy.DigestAlgorithm, policy.Digest.Span);
        }
        if (claimedRole is not null)
            AddXades(AddXades(AddXades(signedSigned, "SignerRole"), "ClaimedRoles"), "ClaimedRole").InnerText = claimedRole;
        // BES/EPES's DataObjectFormat says what the referenced object is.
        var objectFormat = AddXades(AddXades(signedProperties, "SignedDataObjectProperties"), "DataObjectFormat");
        // Ties this format description to the document reference through its Id.
        objectFormat.SetAttribute("ObjectReference", "#" + ids.Reference);
        if (profile == XadesProfile.Facturae)
        {
            AddXades(objectFormat, "Description").InnerText = "Factura electrónica";
            var kind = AddXades(AddXades(objectFormat, "ObjectIdentifier"), "Identifier");
            kind.SetAttribute("Qualifier", "OIDAsURN");
            kind.InnerText = "urn:oid:1.2.840.10003.5.109.10";
        }
        AddXades(objectFormat, "MimeType").InnerText = "text/xml";
        // Runs before the first digest is taken, so whatever it declares on the root is already in
        // place when references are canonicalized.
        XmlDsig.DeclareNamespaces(root);
        // The document reference runs the profile's transform against the document — UBL leaves the Signature it envelops out — the key one the KeyInfo, and the SignedProperties one the signed properties.
        System.Func<System.Xml.XmlElement, bool> exclude = profile == XadesProfile.Ubl
            ? element => element.LocalName == "UBLDocumentSignatures" && element.NamespaceURI == UblSignature
            : element => ReferenceEquals(element, signature);
        // Every DigestValue must be filled before SignedInfo is hashed, because the digest texts
        // are part of SignedInfo; any later change to signed content would invalidate the
        // signature.
        SetDigest(documentReference, XmlCanonicalizer.Hash(document, c14n, hash, exclude));
        if (keyInfoReference is not null)
            SetDigest(keyInfoReference, XmlCanonicalizer.Hash(keyInfo, c14n, hash));
        SetDigest(signedPropsReference, XmlCanonicalizer.Hash(signedProperties, c14n, hash));
        var signedInfoHash = XmlCanonicalizer.Hash(signedInfo, c14n, hash);
        // The signer receives the already computed SignedInfo hash, not the canonical bytes.
        var signatureOctets = await signer.SignHashAsync(signedInfoHash, cancellationToken).ConfigureAwait(false);
        // XML signatures carry ECDSA values as r and s concatenated rather than DER; the key size
        // sets each half's padded length, for example 32 bytes each and 64 in total for a 256-bit
        // key.
        if (signer.KeyType == PdfSignatureKeyType.Ecdsa)
            using (var ecdsa = signer.Certificate.GetECDsaPublicKey() ?? throw new InvalidOperationException("The certificate has no ECDSA key."))
                signatureOctets = XmlDsig.EcdsaDerToConcatenated(signatureOctets, ecdsa.KeySize);
        signatureValue.InnerText = Convert.ToBase64String(signatureOctets);
        // Levels are compared by order, so BT, BLT and BLTA all get the signature timestamp.
        if (request.Level >= AdesLevel.BT)
        {
            // Unsigned properties sit outside SignedProperties, so adding them leaves every digest
            // and the signature value unchanged.
            var unsigned = AddXades(AddXades(qualifying, "UnsignedProperties"), "UnsignedSignatureProperties");
            var tsa = request.Timestamp;
            var stamp = AddXades(unsigned, "SignatureTimeStamp");
            stamp.SetAttribute("Id", ids.Signature + "-ts");
            Add(stamp, "CanonicalizationMethod").SetAttribute("Algorithm", c14n.Uri);
            XmlDsig.DeclareNamespaces(signature); // Declared first, where the canonical document takes them from.
            // The timestamp covers the canonicalized SignatureValue element, hashed with the
            // timestamp authority's algorithm rather than the signer's.
            var stampToken = await tsa.GetTokenAsync(XmlCanonicalizer.Hash(signatureValue, c14n, tsa.HashAlgorithm), cancellationToken).ConfigureAwait(false);
            AddXades(stamp, "EncapsulatedTimeStamp").InnerText = Convert.ToBase64String(stampToken);
            // The token is handed on so the timestamp signer's chain and revocation data are
            // gathered too.
            if (request.Level >= AdesLevel.BLT)
                await AddValidationDataAsync(unsigned, keyInfo, signer, [stampToken], request.Revocation, request.RequireCompleteRevocation, cancellationToken).ConfigureAwait(false);
            if (request.Level == AdesLevel.BLTA)
            {
                // The archive timestamp covers the references, the signature's own elements and the unsigned properties ahead of it, the validation data included.
                var archive = document.CreateElement("xadesv141", "ArchiveTimeStamp", "http://uri.etsi.org/01903/v1.4.1#");
                unsigned.AppendChild(archive);
                archive.SetAttribute("Id", ids.Signature + "-ats");
                Add(archive, "CanonicalizationMethod").SetAttribute("Algorithm", c14n.Uri);
                // Repeated because the archive element brought a new namespace after the previous
                // declaration pass.
                XmlDsig.DeclareNamespaces(signature);
                // The input is built before EncapsulatedTimeStamp is added, and the archive
                // element itself is never part of it.
                var input = ArchiveTimestampInput(signature, archive, c14n);
                var archiveStamp = await tsa.GetTokenAsync(CmsAlgorithms.Hash(tsa.HashAlgorithm, input), cancellationToken).ConfigureAwait(false);
                AddXades(archive, "EncapsulatedTimeStamp").InnerText = Convert.ToBase64String(archiveStamp);
            }
        }
        // Every element was built into the loaded document, so saving it yields the signed output.
        return XmlDsig.Save(document);
    }
    /// <summary>B-LT and above, or a signer other than a plain certificate signer, takes the signature-workflows license.</summary>
    internal static void RequireWorkflows(AdesLevel level, ISigner signer)
    {
        // For example, BT with a plain CertificateSigner needs only EInvoicing, while BLT, or any
        // other signer type at any level, also needs SignatureWorkflows.
        if (level >= AdesLevel.BLT || signer is not CertificateSigner)
            Licensing.License.Require(Licensing.LicensedFeature.SignatureWorkflows);
    }
    /// <summary>The XAdES archive timestamp's octet stream — every reference's octets, the SignedInfo, the SignatureValue, the KeyInfo, the unsigned properties ahead of the stamp, then the Objects other than the one holding the qualifying properties, canonicalized.</summary>
    internal static byte[] ArchiveTimestampInput(System.Xml.XmlElement signature, System.Xml.XmlElement archive, XmlC14N c14n, IReadOnlyList<byte[]>? referenceOctets = null)
    {
        // Callers that already hold the processed reference octets pass them in; otherwise each
        // Reference is re-run through its transforms here.
        const string ns = "http://www.w3.org/2000/09/xmldsig#";
        using var bytes = new MemoryStream();
        var signedInfo = XmlDsig.Child(signature, ns, "SignedInfo")!;
        if (referenceOctets is not null)
        {
            foreach (var reference in referenceOctets)
                bytes.Write(reference);
        }
        else
        {
            foreach (var reference in XmlDsig.Children(signedInfo, ns, "Reference"))
                bytes.Write(XmlReferenceProcessor.Process(signature, reference, out _, out _));
        }
        // The order of the pieces is fixed, and signer and verifier must concatenate them
        // identically for the hash to match.
        bytes.Write(XmlCanonicalizer.Canonicalize(signedInfo, c14n));
        bytes.Write(XmlCanonicalizer.Canonicalize(XmlDsig.Child(signature, ns, "SignatureValue")!, c14n));
        var keyInfo = XmlDsig.Child(signature, ns, "KeyInfo");
        if (keyInfo is not null)
            bytes.Write(XmlCanonicalizer.Canonicalize(keyInfo, c14n));
        // Walks the archive's siblings in document order and stops at the archive itself, so only
        // the earlier unsigned properties count and anything after it is ignored.
        foreach (var element in XmlDsig.Elements(archive.ParentNode!))
        {
            if (ReferenceEquals(element, archive))
                break;
            bytes.Write(XmlCanonicalizer.Canonicalize(element, c14n));
        }
        const string xades = "http://uri.etsi.org/01903/v1.3.2#";
        // Objects holding QualifyingProperties are skipped; for a signature built by SignAsync
        // this adds nothing, since its only Object holds those properties.
        foreach (var objectElement in XmlDsig.Children(signature, ns, "Object"))
            if (XmlDsig.Child(objectElement, xades, "QualifyingProperties") is null)
                bytes.Write(XmlCanonicalizer.Canonicalize(objectElement, c14n));
        return bytes.ToArray();
    }
    /// <summary>The error when revocation data was required and the source returned none for some certificates.</summary>
    internal static InvalidOperationException IncompleteRevocation(IReadOnlyList<X509Certificate2> missing)
        => new($"The revocation source returned no OCSP response or CRL for {missing.Count} certificate(s), so the signature cannot reach B-LT (RequireCompleteRevocation): {string.Join("; ", missing.Select(c => c.Subject))}.");

    // B-LT's validation data — the chains of the signer and of the timestamp signers, less what the KeyInfo already holds, with the revocation data of each certificate that has an issuer, in CertificateValues and RevocationValues.
    private static async Task AddValidationDataAsync(System.Xml.XmlElement unsigned, System.Xml.XmlElement keyInfo, ISigner signer, IEnumerable<byte[]> tokens, IRevocationSource source, bool requireComplete, CancellationToken cancellationToken)
    {
        // Certificates whose issuer has no decodable OCSP response or CRL are collected here and
        // only cause an error when complete revocation is required.
        var missing = new List<X509Certificate2>();
        // The pool gathers every certificate that chains can be built from: the signer, its chain,
        // and those embedded in each timestamp token.
        var pool = new CertificatePool();
        pool.Add(signer.Certificate);
        pool.AddRange(signer.Chain);
        // Chains start at the signer certificate and at each timestamp signer that can be found
        // among the token's own certificates.
        var starts = new List<X509Certificate2> { signer.Certificate };
        foreach (var token in tokens)
        {
            var decoded = TimestampToken.Decode(token);
            var included = CertificateChecks.Load(decoded.SignedData.CertificateData);
            pool.AddRange(included);
            var tsaSigner = decoded.SignedData.Signer.FindCertificate(included);
            if (tsaSigner is not null)
                starts.Add(tsaSigner);
        }
        // KeyInfo certificates are round-tripped through base64 so whitespace in the element text
        // does not stop AddOnce from matching them against raw bytes.
        var inKeyInfo = new HashSet<string>(StringComparer.Ordinal);
        foreach (System.Xml.XmlElement certificate in keyInfo.GetElementsByTagName("X509Certificate", "http://www.w3.org/2000/09/xmldsig#"))
            inKeyInfo.Add(Convert.ToBase64String(XmlDsig.FromBase64(certificate.InnerText)));
        var certificatesOut = new List<byte[]>();
        var crls = new List<byte[]>();
        var ocsps = new List<byte[]>();
        var done = new HashSet<string>(StringComparer.Ordinal);
        foreach (var start in starts)
        {
            // Each chain element i is treated as issued by element i+1, which is passed to the
            // revocation source as the issuer.
            var chain = pool.ChainOf(start);
            for (int i = 0; i < chain.Count; i++)
            {
                var certificate = chain[i];
                // The certificate is recorded before the skip check, so chain ends and self-signed
                // roots still reach CertificateValues unless KeyInfo already holds them.
                AddOnce(certificatesOut, certificate.RawData, inKeyInfo);
                // No lookup is made for the last chain element, which has no issuer here, for
                // self-signed certificates, or for a thumbprint already handled in a chain shared
                // with another start.
                if (i + 1 >= chain.Count || CertificatePool.IsSelfSigned(certificate) || !done.Add(certificate.Thumbprint))
                    continue;
                var data = await source.GetAsync(certificate, chain[i + 1], cancellationToken).ConfigureAwait(false);
                // Only responses and CRLs that decode count as vouching; those that don't decode
                // are dropped without error.
                bool vouched = false;
                foreach (var response in data.OcspResponses)
                {
                    var info = OcspInfo.TryDecode(response);
                    if (info is null)
                        continue;
                    vouched = true;
                    AddOnce(ocsps, response, null);
                    // Certificates embedded in an OCSP response are added as validation data,
                    // except those already in KeyInfo.
                    foreach (var included in info.Certificates)
                        AddOnce(certificatesOut, included, inKeyInfo);
                }
                foreach (var crl in data.Crls)
                {
                    if (CrlInfo.TryDecode(crl) is null)
                        continue;
                    vouched = true;
                    AddOnce(crls, crl, null);
                }
                if (!vouched)
                    missing.Add(certificate);
            }
        }
        if (requireComplete && missing.Count > 0)
            throw IncompleteRevocation(missing);
        // CertificateValues is omitted when empty, while RevocationValues is always written,
        // possibly with no children.
        if (certificatesOut.Count > 0)
        {
            var values = AddXades(unsigned, "CertificateValues");
            foreach (var certificate in certificatesOut)
                AddXades(values, "EncapsulatedX509Certificate").InnerText = Convert.ToBase64String(certificate);
        }
        var revocation = AddXades(unsigned, "RevocationValues");
        if (crls.Count > 0)
        {
            var values = AddXades(revocation, "CRLValues");
            foreach (var crl in crls)
                AddXades(values, "EncapsulatedCRLValue").InnerText = Convert.ToBase64String(crl);
        }
        if (ocsps.Count > 0)
        {
            var values = AddXades(revocation, "OCSPValues");
            foreach (var ocsp in ocsps)
                AddXades(values, "EncapsulatedOCSPValue").InnerText = Convert.ToBase64String(ocsp);
        }
    }

    // XAdES-BES places the Signature where the profile wants it — the root element for plain XAdES, inside the document's UBLExtensions for UBL.
    private static void Place(System.Xml.XmlDocument document, System.Xml.XmlElement root, System.Xml.XmlElement signature, XadesProfile profile)
    {
        // Outside UBL the Signature becomes the root's last child.
        if (profile != XadesProfile.Ubl)
        {
            root.AppendChild(signature);
            return;
        }
        // Only UBL 2.1 Invoice and CreditNote roots are accepted; any other root is refused with
        // its name and namespace.
        if (root.NamespaceURI is not ("urn:oasis:names:specification:ubl:schema:xsd:Invoice-2" or "urn:oasis:names:specification:ubl:schema:xsd:CreditNote-2"))
            throw new XadesRefusedException($"The UBL profile signs a UBL 2.1 invoice or credit note; the root element is \"{root.Name}\" in \"{root.NamespaceURI}\".");
        var extensions = XmlDsig.Child(root, UblExtensions, "UBLExtensions");
        if (extensions is null)
        {
            extensions = document.CreateElement("ext", "UBLExtensions", UblExtensions);
            // Inserted before the first element child; a root with no element children gets it
            // appended, since InsertBefore with null appends.
            root.InsertBefore(extensions, XmlDsig.Elements(root).FirstOrDefault());
        }
        // Reuses the first UBLExtension whose trimmed ExtensionURI is the XAdES method and whose
        // content holds UBLDocumentSignatures; otherwise a new extension is built.
        var existing = XmlDsig.Children(extensions, UblExtensions, "UBLExtension")
            .Where(e => XmlDsig.Child(e, UblExtensions, "ExtensionURI")?.InnerText.Trim() == UblXadesMethod)
            .Select(e => XmlDsig.Child(e, UblExtensions, "ExtensionContent") is { } content ? XmlDsig.Child(content, UblSignature, "UBLDocumentSignatures") : null)
            .FirstOrDefault(e => e is not null);
        if (existing is null)
        {
            var extension = Append(document, extensions, "ext", "UBLExtension", UblExtensions);
            Append(document, extension, "ext", "ExtensionURI", UblExtensions).InnerText = UblXadesMethod;
            var content = Append(document, extension, "ext", "ExtensionContent", UblExtensions);
            existing = Append(document, content, "sig", "UBLDocumentSignatures", UblSignature);
        }
        // Numbering continues after existing signatures; with two SignatureInformation elements
        // present the new ID ends in ":3".
        int number = XmlDsig.Children(existing, UblSignatureAggregate, "SignatureInformation").Count() + 1;
        var information = Append(document, existing, "sac", "SignatureInformation", UblSignatureAggregate);
        // The reference URN is built from the root's local name, for example
        // "urn:oasis:names:specification:ubl:signature:Invoice".
        string reference = "urn:oasis:names:specification:ubl:signature:" + root.LocalName;
        Append(document, information, "cbc", "ID", UblBasic).InnerText = "urn:oasis:names:specification:ubl:signature:" + number.ToString(CultureInfo.InvariantCulture);
        Append(document, information, "sbc", "ReferencedSignatureID", UblSignatureBasic).InnerText = reference;
        information.AppendChild(signature);
        // The cac:Signature placeholder is added only once per reference value, before
        // AccountingSupplierParty when present, else at the end of the root.
        if (!XmlDsig.Children(root, UblAggregate, "Signature").Any(s => XmlDsig.Child(s, UblBasic, "ID")?.InnerText == reference))
        {
            var placeholder = document.CreateElement("cac", "Signature", UblAggregate);
            Append(document, placeholder, "cbc", "ID", UblBasic).InnerText = reference;
            Append(document, placeholder, "cbc", "SignatureMethod", UblBasic).InnerText = UblXadesMethod;
            var supplier = XmlDsig.Child(root, UblAggregate, "AccountingSupplierParty");
            if (supplier is not null)
                root.InsertBefore(placeholder, supplier);
            else
                root.AppendChild(placeholder);
        }
    }
    private static System.Xml.XmlElement Append(System.Xml.XmlDocument document, System.Xml.XmlNode parent, string prefix, string localName, string ns)
    {
        // Reuses a prefix already bound to the namespace, or no prefix when it is the default
        // namespace, and only falls back to the given prefix when the namespace is not in scope.
        var child = string.IsNullOrEmpty(parent.GetPrefixOfNamespace(ns)) && parent.GetNamespaceOfPrefix(string.Empty) != ns
            ? document.CreateElement(prefix, localName, ns)
            : document.CreateElement(parent.GetPrefixOfNamespace(ns), localName, ns);
        parent.AppendChild(child);
        return child;
    }
    private static System.Xml.XmlElement AddReference(System.Xml.XmlElement signedInfo, string? id, string uri, string? type, string[] transforms, HashAlgorithmName hash)
    {
        // Children follow the xmldsig order: Transforms, DigestMethod, then an empty DigestValue
        // that SetDigest fills once the digest is known.
        var reference = Add(signedInfo, "Reference");
        if (id is not null) reference.SetAttribute("Id", id);
        if (type is not null) reference.SetAttribute("Type", type);
        reference.SetAttribute("URI", uri);
        var chain = Add(reference, "Transforms");
        foreach (var algorithm in transforms)
            Add(chain, "Transform").SetAttribute("Algorithm", algorithm);
        Add(reference, "DigestMethod").SetAttribute("Algorithm", XmlDsig.DigestUri(hash));
        Add(reference, "DigestValue");
        return reference;
    }
    private static void SetDigest(System.Xml.XmlElement reference, byte[] digest)
        => XmlDsig.Child(reference, "http://www.w3.org/2000/09/xmldsig#", "DigestValue")!.InnerText = Convert.ToBase64String(digest);
    private static void AddDigest(System.Xml.XmlElement parent, HashAlgorithmName hash, ReadOnlySpan<byte> digest)
    {
        Add(parent, "DigestMethod").SetAttribute("Algorithm", XmlDsig.DigestUri(hash));
        Add(parent, "DigestValue").InnerText = Convert.ToBase64String(digest);
    }
    /// <summary>XAdES-BES's certificate reference — its digest and its issuer and serial number.</summary>
    private static void AddSigningCertificate(System.Xml.XmlElement parent, X509Certificate2 certificate, HashAlgorithmName hash, bool v2)
    {
        // The digest is taken over the certificate's raw DER bytes with the signer's hash
        // algorithm.
        var holder = AddXades(parent, v2 ? "SigningCertificateV2" : "SigningCertificate");
        var cert = AddXades(holder, "Cert");
        var digest = AddXades(cert, "CertDigest");
        AddDigest(digest, hash, CmsAlgorithms.Hash(hash, certificate.RawData));
        if (v2)
        {
            AddXades(cert, "IssuerSerialV2").InnerText = Convert.ToBase64String(IssuerSerial(certificate));
        }
        else
        {
            var issuerSerial = AddXades(cert, "IssuerSerial");
            Add(issuerSerial, "X509IssuerName").InnerText = certificate.Issuer;
            // The serial is read as unsigned big-endian and written in decimal; bytes 01 00 give
            // "256".
            Add(issuerSerial, "X509SerialNumber").InnerText = new BigInteger(certificate.SerialNumberBytes.Span, isUnsigned: true, isBigEndian: true).ToString(CultureInfo.InvariantCulture);
        }
    }
    /// <summary>The <c>IssuerSerialV2</c> structure — the issuer as a GeneralNames holding its [4] directory name, then the serial number.</summary>
    internal static byte[] IssuerSerial(X509Certificate2 certificate)
    {
        // Produces SEQUENCE { SEQUENCE { [4] issuer Name }, INTEGER serial }, which the caller
        // writes as base64.
        var writer = new AsnWriter(AsnEncodingRules.DER);
        using (writer.PushSequence())
        {
            using (writer.PushSequence())
            {
                using (writer.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 4, isConstructed: true)))
                {
                    // The issuer's DER name is copied as encoded, with no re-encoding.
                    writer.WriteEncodedValue(certificate.IssuerName.RawData);
                }
            }
            // The serial bytes are written as the integer's contents without reinterpretation.
            writer.WriteInteger(certificate.SerialNumberBytes.Span);
        }
        return writer.Encode();
    }
    private static System.Xml.XmlElement Add(System.Xml.XmlElement parent, string localName)
    {
        // Creates a ds-prefixed element in the xmldsig namespace, appends it as the parent's last
        // child and returns it for chaining.
        var element = parent.OwnerDocument.CreateElement(Ds, localName, "http://www.w3.org/2000/09/xmldsig#");
        parent.AppendChild(element);
        return element;
    }
    private static System.Xml.XmlElement AddXades(System.Xml.XmlElement parent, string localName)
    {
        // Creates a xades-prefixed element in the XAdES 1.3.2 namespace, appends it as the
        // parent's last child and returns it for chaining.
        var element = parent.OwnerDocument.CreateElement(Xades, localName, "http://uri.etsi.org/01903/v1.3.2#");
        parent.AppendChild(element);
        return element;
    }
    /// <summary>The certificate list with the duplicates a chain explicitly added picks up removed, by thumbprint.</summary>
    private static IEnumerable<X509Certificate2> Distinct(IEnumerable<X509Certificate2> certificates)
    {
        // The first certificate with a given thumbprint wins, and the list is produced lazily as
        // it is enumerated.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var certificate in certificates)
            if (seen.Add(certificate.Thumbprint))
                yield return certificate;
    }
    /// <summary>Whether an element of the document already carries the identifier.</summary>
    private static bool FindId(System.Xml.XmlDocument document, string id)
    {
        // Scans every element of the document; SignAsync calls this before placing the new
        // Signature, so only pre-existing elements are checked.
        foreach (var node in document.GetElementsByTagName("*"))
            if (XmlDsig.IdOf((System.Xml.XmlElement)node) == id)
                return true;
        return false;
    }
    /// <summary>The signature identifier a request left unset — the first eight bytes of a SHA-256 over the document, the certificate and the signing time.</summary>
    private static string DerivedId(ReadOnlySpan<byte> xml, X509Certificate2 certificate, DateTimeOffset signingTime)
    {
        // The same document, certificate and truncated time always give the same identifier.
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        hash.AppendData(xml);
        hash.AppendData(certificate.RawData);
        // The time enters as its UTC tick count in ASCII decimal.
        hash.AppendData(System.Text.Encoding.ASCII.GetBytes(signingTime.UtcTicks.ToString(CultureInfo.InvariantCulture)));
        // Eight bytes become sixteen lowercase hex digits after the "xmldsig-" prefix.
        return "xmldsig-" + Convert.ToHexStringLower(hash.GetHashAndReset().AsSpan(0, 8));
    }
    /// <summary>The time cut to whole seconds, as the signing time is written.</summary>
    private static DateTimeOffset TruncateToSecond(DateTimeOffset time) => new(time.Ticks - time.Ticks % TimeSpan.TicksPerSecond, TimeSpan.Zero);
    private sealed record Ids(string Signature)
    {
        public string Reference => Signature + "-ref0";
        public string SignedProperties => Signature + "-signedprops";
        public string KeyInfo => Signature + "-keyinfo";
        public string SignatureValue => Signature + "-sigvalue";
    }
    /// <summary>Adds the value unless the skip set holds it or the list already has the same bytes.</summary>
    internal static void AddOnce(List<byte[]> target, byte[] value, HashSet<string>? skip) { if (skip is not null && skip.Contains(Convert.ToBase64String(value))) return; if (!target.Any(t => t.AsSpan().SequenceEqual(value))) target.Add(value); }
}
