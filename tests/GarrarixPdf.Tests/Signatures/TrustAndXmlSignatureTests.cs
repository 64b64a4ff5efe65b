using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Xml;
using Garrarix.Pdf.Licensing;
using Garrarix.Pdf.Signatures;

namespace GarrarixPdf.Tests.Signatures;

/// <summary>Trusted lists loaded over HTTPS on loopback; XAdES and CAdES: signing stays behind EInvoicing, and a CMS signature made behind the check validates.</summary>
public sealed class TrustAndXmlSignatureTests
{
    private static X509Certificate2 SelfSigned(RSA key)
    {
        var request = new CertificateRequest("CN=CAdES Signer", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
    }

    [Fact]
    public async Task Signing_IsRefused_WithoutTheEInvoicingLicense()
    {
        using RSA key = RSA.Create(2048);
        using X509Certificate2 certificate = SelfSigned(key);
        using var signer = new CertificateSigner(certificate);

        await Assert.ThrowsAsync<LicenseRequiredException>(() => XadesSigner.SignAsync(
            Encoding.UTF8.GetBytes("<Invoice/>"), new XadesSignatureRequest { Signer = signer }));
        await Assert.ThrowsAsync<LicenseRequiredException>(() => CadesSigner.SignAsync(
            Encoding.UTF8.GetBytes("content"), new CadesSignatureRequest { Signer = signer }));
    }

    /// <summary>Builds a B-B CMS signature the way CadesSigner does behind its licence check.</summary>
    private static async Task<byte[]> CadesBaseline(CertificateSigner signer, byte[] content, bool detached)
    {
        // Sub-second ticks are dropped; for example 12:00:00.750 becomes 12:00:00.
        DateTimeOffset time = DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        // The signed attributes carry the content digest and the id-data content type.
        byte[] attributes = CmsWriter.SignedAttributes(CmsAlgorithms.Hash(signer.HashAlgorithm, content),
            signer.Certificate, signer.HashAlgorithm, "1.2.840.113549.1.7.1", time);
        // The signature is over the hash of the encoded signed attributes, not over the content.
        byte[] signature = await signer.SignHashAsync(CmsAlgorithms.Hash(signer.HashAlgorithm, attributes), CancellationToken.None);
        // A detached signature carries no content, so the validator must be given it, as it is
        // below.
        return CmsWriter.SignedData(signer.Certificate, [signer.Certificate], signer.HashAlgorithm, signer.KeyType,
            attributes, signature, [], detached ? null : content);
    }

    [Fact]
    public async Task Cades_ValidatesEnvelopedAndDetached_AndCatchesChangedContent()
    {
        using RSA key = RSA.Create(2048);
        using X509Certificate2 certificate = SelfSigned(key);
        using var signer = new CertificateSigner(certificate);
        byte[] content = Encoding.UTF8.GetBytes("an invoice");
        // The self-signed certificate serves as its own trusted root.
        var options = new AdesValidationOptions { TrustedRoots = [certificate] };

        AdesSignatureInfo enveloped = Assert.Single(CadesValidator.Validate(await CadesBaseline(signer, content, false), null, options).Signatures);
        Assert.Equal(PdfSignatureIntegrity.Valid, enveloped.Integrity);
        Assert.Equal(AdesFormat.Cades, enveloped.Format);

        byte[] detached = await CadesBaseline(signer, content, true);
        Assert.Equal(PdfSignatureIntegrity.Valid, Assert.Single(CadesValidator.Validate(detached, content, options).Signatures).Integrity);
        Assert.NotEqual(PdfSignatureIntegrity.Valid,
            Assert.Single(CadesValidator.Validate(detached, Encoding.UTF8.GetBytes("another invoice"), options).Signatures).Integrity);
    }

    [Fact]
    public async Task Cades_UnsignedAttributesAreAddedAndReplaced_OnASignatureWithIndefiniteLengths()
    {
        using RSA key = RSA.Create(2048);
        using X509Certificate2 certificate = SelfSigned(key);
        using var signer = new CertificateSigner(certificate);
        byte[] der = await CadesBaseline(signer, Encoding.UTF8.GetBytes("an invoice"), false);

        // The same signature with indefinite lengths on ContentInfo, SignedData and the encapsulated content, as BER allows.
        static byte[] Indefinite(byte tag, params byte[][] parts) => [tag, 0x80, .. parts.SelectMany(p => p), 0, 0];
        // The layout is ContentInfo SEQUENCE { contentType, [0] { SignedData SEQUENCE } }.
        // Indefinite writes the tag, 0x80, the parts, then the end-of-contents 00 00.
        AsnReader outer = new AsnReader(der, AsnEncodingRules.DER).ReadSequence();
        byte[] contentType = outer.ReadEncodedValue().ToArray();
        AsnReader signedData = outer.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0)).ReadSequence();
        List<byte[]> parts = [];
        while (signedData.HasData) parts.Add(signedData.ReadEncodedValue().ToArray());
        AsnReader encapsulated = new AsnReader(parts[2], AsnEncodingRules.DER).ReadSequence();
        // eContentType is kept, and the [0] around the content's OCTET STRING is rewritten as
        // indefinite too.
        parts[2] = Indefinite(0x30, encapsulated.ReadEncodedValue().ToArray(),
            Indefinite(0xA0, encapsulated.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0)).ReadEncodedValue().ToArray()));
        byte[] ber = Indefinite(0x30, contentType, Indefinite(0xA0, Indefinite(0x30, [.. parts])));

        // An attribute under an arbitrary OID, with an ASN.1 NULL as its value.
        byte[] attribute = CadesArchive.Attribute("1.2.3.4", [0x05, 0x00]);
        var options = new AdesValidationOptions { TrustedRoots = [certificate] };
        // Both adding and replacing must cope with BER lengths. Index 0 is the first signer.
        foreach (byte[] extended in new[] { CadesArchive.AddUnsignedAttribute(ber, attribute), CadesArchive.WithUnsignedAttributes(ber, 0, [attribute]) })
        {
            Assert.Contains(CadesArchive.ReadSigner(CadesArchive.Read(extended).Signers[0]).UnsignedAttributes, a => a.Type == "1.2.3.4");
            // Unsigned attributes lie outside the signed data, so integrity stays Valid.
            Assert.Equal(PdfSignatureIntegrity.Valid, Assert.Single(CadesValidator.Validate(extended, null, options).Signatures).Integrity);
        }
    }

    private const string Tl = TrustedList.Namespace;
    private const string Ds = "http://www.w3.org/2000/09/xmldsig#";

    /// <summary>Signs a whole XML document with an enveloped XML-DSig signature, as XadesSigner does behind its licence check.</summary>
    private static async Task<byte[]> SignEnveloped(string xml, CertificateSigner signer)
    {
        XmlDocument document = XmlDsig.Load(Encoding.UTF8.GetBytes(xml));
        XmlElement root = document.DocumentElement!;
        XmlElement Add(XmlElement parent, string name) => (XmlElement)parent.AppendChild(document.CreateElement("ds", name, Ds))!;
        // The Signature element is appended inside the root, which makes it enveloped.
        XmlElement signature = (XmlElement)root.AppendChild(document.CreateElement("ds", "Signature", Ds))!;
        XmlElement signedInfo = Add(signature, "SignedInfo");
        XmlC14N c14n = XmlC14N.Default;
        Add(signedInfo, "CanonicalizationMethod").SetAttribute("Algorithm", c14n.Uri);
        Add(signedInfo, "SignatureMethod").SetAttribute("Algorithm", XmlDsig.SignatureUri(signer.KeyType, signer.HashAlgorithm));
        XmlElement reference = Add(signedInfo, "Reference");
        // An empty URI references the whole document.
        reference.SetAttribute("URI", "");
        XmlElement transforms = Add(reference, "Transforms");
        // The enveloped transform removes the signature before the digest, then canonicalization
        // runs. The order matters.
        Add(transforms, "Transform").SetAttribute("Algorithm", "http://www.w3.org/2000/09/xmldsig#enveloped-signature");
        Add(transforms, "Transform").SetAttribute("Algorithm", c14n.Uri);
        Add(reference, "DigestMethod").SetAttribute("Algorithm", XmlDsig.DigestUri(signer.HashAlgorithm));
        XmlElement digest = Add(reference, "DigestValue");
        XmlElement value = Add(signature, "SignatureValue");
        Add(Add(Add(signature, "KeyInfo"), "X509Data"), "X509Certificate").InnerText = Convert.ToBase64String(signer.Certificate.RawData);
        // Namespaces are declared before either hash is taken, so both hashes see the final
        // declarations.
        XmlDsig.DeclareNamespaces(root);
        // The digest skips the Signature element, as the enveloped transform will at validation.
        // It must be set before SignedInfo is hashed, because DigestValue lies inside SignedInfo.
        digest.InnerText = Convert.ToBase64String(XmlCanonicalizer.Hash(document, c14n, signer.HashAlgorithm, e => ReferenceEquals(e, signature)));
        byte[] octets = await signer.SignHashAsync(XmlCanonicalizer.Hash(signedInfo, c14n, signer.HashAlgorithm), CancellationToken.None);
        value.InnerText = Convert.ToBase64String(octets);
        return XmlDsig.Save(document);
    }

    /// <summary>
    /// SchemeInformation is left open, so inner must close it. The list was issued a day ago and
    /// its next update is thirty days on.
    /// </summary>
    private static string Scheme(string territory, string type, string inner) =>
        $"<TrustServiceStatusList xmlns=\"{Tl}\"><SchemeInformation><TSLSequenceNumber>1</TSLSequenceNumber>" +
        $"<TSLType>{type}</TSLType><SchemeTerritory>{territory}</SchemeTerritory>" +
        $"<ListIssueDateTime>{DateTime.UtcNow.AddDays(-1):yyyy-MM-ddTHH:mm:ssZ}</ListIssueDateTime>" +
        $"<NextUpdate><dateTime>{DateTime.UtcNow.AddDays(30):yyyy-MM-ddTHH:mm:ssZ}</dateTime></NextUpdate>{inner}";

    private static string Identity(X509Certificate2 certificate) =>
        $"<ServiceDigitalIdentity><DigitalId><X509Certificate>{Convert.ToBase64String(certificate.RawData)}</X509Certificate></DigitalId></ServiceDigitalIdentity>";

    [Fact]
    public async Task TrustedListLoader_LoadsTheSignedLists_FromLoopback_AndRefusesAnotherSigner()
    {
        using RSA key = RSA.Create(2048);
        using X509Certificate2 listSigner = SelfSigned(key);
        using var signer = new CertificateSigner(listSigner);
        using RSA caKey = RSA.Create(2048);
        using X509Certificate2 qualifiedCa = new CertificateRequest("CN=Qualified CA", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));

        using var server = new LoopbackHttpsServer();
        // The national list is signed by listSigner, and the pointer in lotl.xml names listSigner
        // as its signer.
        server.Files["national.xml"] = await SignEnveloped(Scheme("ZZ", TrustedList.EuGenericType, "</SchemeInformation>") +
            "<TrustServiceProviderList><TrustServiceProvider><TSPServices><TSPService><ServiceInformation>" +
            $"<ServiceTypeIdentifier>{TrustedList.QualifiedCaService}</ServiceTypeIdentifier><ServiceName><Name>Test CA</Name></ServiceName>" +
            Identity(qualifiedCa) + $"<ServiceStatus>{TrustedList.Granted}</ServiceStatus>" +
            $"<StatusStartingTime>{DateTime.UtcNow.AddDays(-1):yyyy-MM-ddTHH:mm:ssZ}</StatusStartingTime>" +
            "</ServiceInformation></TSPService></TSPServices></TrustServiceProvider></TrustServiceProviderList></TrustServiceStatusList>", signer);
        server.Files["lotl.xml"] = await SignEnveloped(Scheme("EU", TrustedList.EuListOfTheListsType,
            $"<PointersToOtherTSL><OtherTSLPointer><ServiceDigitalIdentities>{Identity(listSigner)}</ServiceDigitalIdentities>" +
            $"<TSLLocation>{server.UrlOf("national.xml")}</TSLLocation><AdditionalInformation><OtherInformation>" +
            "<SchemeTerritory>ZZ</SchemeTerritory></OtherInformation></AdditionalInformation></OtherTSLPointer></PointersToOtherTSL>" +
            "</SchemeInformation></TrustServiceStatusList>"), signer);

        // Only the server's own self-signed certificate is accepted, matched by thumbprint.
        using var http = new HttpClient(new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (_, certificate, _, _) => certificate?.Thumbprint == server.Certificate.Thumbprint,
        });
        // listSigner is the one certificate trusted to have signed the list of lists.
        TrustedListSet set = await new TrustedListLoader(http).LoadAsync(server.UrlOf("lotl.xml"), [listSigner]);

        SignatureTrustAnchor anchor = Assert.Single(set.Anchors);
        Assert.Equal(qualifiedCa.RawData, anchor.Certificate.RawData);
        Assert.Empty(set.Problems);

        // qualifiedCa did not sign lotl.xml, so loading it throws.
        await Assert.ThrowsAsync<CryptographicException>(() => new TrustedListLoader(http).LoadAsync(server.UrlOf("lotl.xml"), [qualifiedCa]));
    }

    [Fact]
    public async Task Xades_ValidatesAnEnvelopedSignature_AndCatchesAChangedDocument()
    {
        using RSA key = RSA.Create(2048);
        using X509Certificate2 certificate = SelfSigned(key);
        using var signer = new CertificateSigner(certificate);
        byte[] signed = await SignEnveloped("<Invoice><Total>10.00</Total></Invoice>", signer);
        var options = new AdesValidationOptions { TrustedRoots = [certificate] };

        AdesSignatureInfo info = Assert.Single(XadesValidator.Validate(signed, options).Signatures);
        Assert.Equal(PdfSignatureIntegrity.Valid, info.Integrity);
        Assert.True(info.CoversWholeDocument);

        // Changing the total alters the canonical bytes and therefore the reference digest.
        byte[] changed = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(signed).Replace("10.00", "99.00"));
        Assert.NotEqual(PdfSignatureIntegrity.Valid, Assert.Single(XadesValidator.Validate(changed, options).Signatures).Integrity);
    }

    /// <summary>A one-request-a-connection HTTPS file server on 127.0.0.1, with a self-signed server certificate.</summary>
    private sealed class LoopbackHttpsServer : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a port; UrlOf reads back the bound one.
        /// </summary>
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        public Dictionary<string, byte[]> Files { get; } = [];
        public X509Certificate2 Certificate { get; }

        public LoopbackHttpsServer()
        {
            using RSA key = RSA.Create(2048);
            var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using X509Certificate2 ephemeral = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
            // A round trip through PFX gives a certificate whose private key SslStream can use. An
            // ephemeral key from CreateSelfSigned is refused by some TLS stacks.
            Certificate = X509CertificateLoader.LoadPkcs12(ephemeral.Export(X509ContentType.Pfx), null);
            _listener.Start();
            // The loop ends when Dispose stops the listener and the pending accept throws.
            _ = Task.Run(ServeAsync);
        }

        public Uri UrlOf(string file) => new($"https://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/{file}");

        public void Dispose() { _listener.Stop(); Certificate.Dispose(); }

        private async Task ServeAsync()
        {
            while (true)
            {
                TcpClient client;
                try { client = await _listener.AcceptTcpClientAsync(); }
                catch (Exception e) when (e is SocketException or ObjectDisposedException) { return; }
                using (client)
                using (var tls = new SslStream(client.GetStream()))
                {
                    // A failed handshake or read ends only that connection; the loop keeps
                    // serving.
                    try
                    {
                        await tls.AuthenticateAsServerAsync(Certificate);
                        using var reader = new StreamReader(tls, Encoding.ASCII, false, 1024, leaveOpen: true);
                        // The request line is "GET /path HTTP/1.1", so the second token without
                        // its slash is the file name. It is empty if no line arrives.
                        string path = (await reader.ReadLineAsync())?.Split(' ')[1].TrimStart('/') ?? "";
                        // Headers are read and discarded up to the blank line.
                        while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }
                        byte[] body = Files.TryGetValue(path, out byte[]? file) ? file : [];
                        // file is null only when the name is missing, which gives a 404 with an
                        // empty body.
                        string status = file is null ? "404 Not Found" : "200 OK";
                        // Each connection serves one request and then closes, as Connection: close
                        // announces.
                        await tls.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
                        await tls.WriteAsync(body);
                    }
                    catch (Exception e) when (e is IOException or System.Security.Authentication.AuthenticationException) { }
                }
            }
        }
    }
}
