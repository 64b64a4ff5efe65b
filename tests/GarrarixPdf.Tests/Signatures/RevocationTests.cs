/*
 * Tests revocation lookups against local services and the chain rules for certificate paths. The
 * constructor builds a root and two leaves and writes a root-signed CRL, listing the revoked leaf,
 * into a temporary folder served over loopback. Each leaf names that CRL and an OCSP address on a
 * free port, so HttpRevocationSource finds both from the certificate alone. Only the first test
 * starts a responder on that port; the fallback test depends on nothing listening there. xUnit
 * builds a new instance for each test and calls Dispose afterwards, so every test gets fresh keys,
 * a fresh folder and a fresh server.
 */
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Garrarix.Pdf.Signatures;
using Garrarix.Pdf.Stubs;

namespace GarrarixPdf.Tests.Signatures;

/// <summary>
/// Revocation evidence from responders on loopback: Debian's openssl OCSP responder, and a CRL
/// distribution point (the file server of stubs/); and the path rules a chain is held to.
/// </summary>
public sealed class RevocationTests : IDisposable
{
    /// <summary>
    /// The folder the CRL server serves; Dispose deletes it with everything in it.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("pki-").FullName;
    private readonly LoopbackFileServer _crlServer;
    /// <summary>
    /// Chosen up front because each leaf's access extension embeds this port.
    /// </summary>
    private readonly int _ocspPort = LoopbackFileServer.FreePort();
    private readonly X509Certificate2 _root;
    private readonly X509Certificate2 _good;
    private readonly X509Certificate2 _revoked;
    // The openssl responder serves one request a connection, so no connection is kept open.
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20), DefaultRequestHeaders = { ConnectionClose = true } };

    public RevocationTests()
    {
        _crlServer = new LoopbackFileServer(_folder);
        // Serial numbers 10 and 11 tell the two leaves apart in the CRL and in OCSP answers.
        _root = Authority("CN=Loopback Revocation Root", null, pathLength: null);
        _good = Leaf("CN=Good Signer", _root, 10);
        _revoked = Leaf("CN=Revoked Signer", _root, 11);

        var crl = new CertificateRevocationListBuilder();
        // The revoked leaf is entered ten minutes in the past, and the list stays current for
        // seven days.
        crl.AddEntry(_revoked, DateTimeOffset.UtcNow.AddMinutes(-10));
        File.WriteAllBytes(Path.Combine(_folder, "root.crl"),
            crl.Build(_root, BigInteger.One, DateTimeOffset.UtcNow.AddDays(7), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    }

    public void Dispose()
    {
        // The server is stopped before the folder it serves is deleted.
        _crlServer.Dispose();
        _http.Dispose();
        Directory.Delete(_folder, true);
    }

    [Fact]
    public async Task HttpSource_AsksTheOcspResponder_ForGoodAndRevoked()
    {
        using var responder = new LoopbackOcspResponder(_ocspPort, _root, [_good], [_revoked]);
        var source = new HttpRevocationSource(_http);

        PdfRevocationData good = await source.GetAsync(_good, _root, CancellationToken.None);
        PdfRevocationData revoked = await source.GetAsync(_revoked, _root, CancellationToken.None);

        Assert.Empty(good.Crls);
        // OCSP answered, so no CRL was fetched. Each response is decoded and looked up by
        // certificate and issuer to read its status.
        Assert.Equal(OcspCertStatus.Good, OcspInfo.TryDecode(Assert.Single(good.OcspResponses))!.Find(_good, _root)!.Status);
        Assert.Equal(OcspCertStatus.Revoked, OcspInfo.TryDecode(Assert.Single(revoked.OcspResponses))!.Find(_revoked, _root)!.Status);
        // The response's signature checks out against the root alone, with no extra certificates
        // supplied.
        Assert.True(OcspInfo.TryDecode(good.OcspResponses[0])!.VerifySignature(_root, []));
    }

    [Fact]
    public async Task HttpSource_FallsBackToTheCrl_WhenNoResponderAnswers_OrWhenAskedForCrls()
    {
        // No OCSP responder runs on its port, so OCSP gives nothing and the distribution point is asked.
        PdfRevocationData fallback = await new HttpRevocationSource(_http).GetAsync(_revoked, _root, CancellationToken.None);
        // EmbedCrl mode goes straight to the distribution point even for the good leaf and returns
        // no OCSP data.
        PdfRevocationData crlOnly = await new HttpRevocationSource(_http, RevocationMode.EmbedCrl).GetAsync(_good, _root, CancellationToken.None);

        Assert.Empty(fallback.OcspResponses);
        CrlInfo crl = CrlInfo.TryDecode(Assert.Single(fallback.Crls))!;
        // CRL entries are matched to certificates by comparing serial bytes.
        Assert.Contains(crl.Revoked, entry => entry.Serial.AsSpan().SequenceEqual(_revoked.SerialNumberBytes.Span));
        Assert.DoesNotContain(crl.Revoked, entry => entry.Serial.AsSpan().SequenceEqual(_good.SerialNumberBytes.Span));
        Assert.Single(crlOnly.Crls);
        Assert.Empty(crlOnly.OcspResponses);
    }

    [Fact]
    public async Task StaticSource_GivesOnlyTheEvidenceOfTheCertificatesIssuer_AndRefusesWhatIsNotACrl()
    {
        byte[] crl = File.ReadAllBytes(Path.Combine(_folder, "root.crl"));
        // The static source holds only the root's CRL, so a certificate from another issuer gets
        // empty evidence.
        var source = new StaticRevocationSource([crl]);
        X509Certificate2 otherRoot = Authority("CN=Other Root", null, pathLength: null);
        X509Certificate2 stranger = Leaf("CN=Stranger", otherRoot, 12);

        Assert.Single((await source.GetAsync(_good, _root, CancellationToken.None)).Crls);
        Assert.True((await source.GetAsync(stranger, otherRoot, CancellationToken.None)).IsEmpty);
        // Bytes that are not a CRL are refused when the source is constructed, not when it is
        // queried.
        Assert.Throws<ArgumentException>(() => new StaticRevocationSource([[1, 2, 3]]));
    }

    [Fact]
    public void PathRules_RefuseAnIssuerThatIsNotACa_AndAPathLongerThanAllowed()
    {
        // A leaf kept with its private key so that it can issue, although it has no CA basic
        // constraint.
        X509Certificate2 notCa = Leaf("CN=Not A CA", _root, 20, withKey: true);
        using RSA belowKey = RSA.Create(2048);
        using X509Certificate2 belowNotCa = new CertificateRequest("CN=Below Not A CA", belowKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .Create(notCa.SubjectName, X509SignatureGenerator.CreateForRSA(notCa.GetRSAPrivateKey()!, RSASignaturePadding.Pkcs1),
                DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddMonths(1), [21]);
        // Path length 0 allows no CA below this intermediate, so putting another CA under it makes
        // the chain to tooDeep one level too long.
        X509Certificate2 limited = Authority("CN=Limited Intermediate", _root, pathLength: 0);
        X509Certificate2 intermediate = Authority("CN=Intermediate", limited, pathLength: null);
        X509Certificate2 tooDeep = Leaf("CN=Too Deep", intermediate, 22);

        // The good leaf directly under the root gives no problems.
        Assert.Empty(CertificatePathRules.Check([_good, _root], signer: true, null, out bool met));
        Assert.True(met);
        Assert.Contains(CertificatePathRules.Check([belowNotCa, notCa, _root], true), p => p.StartsWith("InvalidBasicConstraints:"));
        Assert.Contains(CertificatePathRules.Check([tooDeep, intermediate, limited, _root], true), p => p.Contains("path length"));
    }

    /// <summary>
    /// Creates a CA certificate that can sign certificates and CRLs. A path length constraint is
    /// set only when one is passed. Without an issuer it is self-signed; otherwise its one-byte
    /// serial is the name's length (15 for "CN=Intermediate") and it expires a day before its
    /// issuer does. The private key is attached so it can issue further certificates.
    /// </summary>
    private static X509Certificate2 Authority(string name, X509Certificate2? issuer, int? pathLength)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest(name, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, pathLength is not null, pathLength ?? 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        if (issuer is null)
            return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        using var issued = request.Create(issuer, DateTimeOffset.UtcNow.AddHours(-1), new DateTimeOffset(issuer.NotAfter).AddDays(-1), [(byte)name.Length]);
        return issued.CopyWithPrivateKey(key);
    }

    /// <summary>
    /// An instance method because the extensions embed this instance's CRL address and OCSP port.
    /// </summary>
    private X509Certificate2 Leaf(string name, X509Certificate2 issuer, byte serial, bool withKey = false)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest(name, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation, true));
        request.CertificateExtensions.Add(CertificateRevocationListBuilder.BuildCrlDistributionPointExtension([_crlServer.UrlOf("root.crl").ToString()]));
        request.CertificateExtensions.Add(new X509AuthorityInformationAccessExtension([$"http://127.0.0.1:{_ocspPort}/"], null));
        using var issued = request.Create(issuer, DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddMonths(3), [serial]);
        // Without withKey the certificate is reloaded from its raw bytes, so it carries no private
        // key.
        return withKey ? issued.CopyWithPrivateKey(key) : X509CertificateLoader.LoadCertificate(issued.RawData);
    }
}
