using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Garrarix.Pdf.Licensing;
using Garrarix.Pdf.Signatures;

namespace GarrarixPdf.Tests.Signatures;

/// <summary>XAdES and CAdES: signing stays behind EInvoicing, and a CMS signature made behind the check validates.</summary>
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
        DateTimeOffset time = DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        byte[] attributes = CmsWriter.SignedAttributes(CmsAlgorithms.Hash(signer.HashAlgorithm, content),
            signer.Certificate, signer.HashAlgorithm, "1.2.840.113549.1.7.1", time);
        byte[] signature = await signer.SignHashAsync(CmsAlgorithms.Hash(signer.HashAlgorithm, attributes), CancellationToken.None);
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
        var options = new AdesValidationOptions { TrustedRoots = [certificate] };

        AdesSignatureInfo enveloped = Assert.Single(CadesValidator.Validate(await CadesBaseline(signer, content, false), null, options).Signatures);
        Assert.Equal(PdfSignatureIntegrity.Valid, enveloped.Integrity);
        Assert.Equal(AdesFormat.Cades, enveloped.Format);

        byte[] detached = await CadesBaseline(signer, content, true);
        Assert.Equal(PdfSignatureIntegrity.Valid, Assert.Single(CadesValidator.Validate(detached, content, options).Signatures).Integrity);
        Assert.NotEqual(PdfSignatureIntegrity.Valid,
            Assert.Single(CadesValidator.Validate(detached, Encoding.UTF8.GetBytes("another invoice"), options).Signatures).Integrity);
    }
}
