using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Licensing;
using Garrarix.Pdf.Signatures;

namespace GarrarixPdf.Tests.Signatures;

/// <summary>Signing a PDF with a local certificate, and verifying the signature.</summary>
public sealed class SigningJobTests
{
    [Fact]
    public async Task SignAndVerify_IntactUntilTheSignedBytesChange()
    {
        using PdfDocument document = PdfDocument.Create();
        document.Pages.Add();
        // The bytes are taken before signing; the signed result is a new array.
        byte[] pdf = document.ToArray();
        using RSA key = RSA.Create(2048);
        var request = new CertificateRequest("CN=Local Signer", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation, true));
        using X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        using var signer = new CertificateSigner(certificate);

        // PAdES B-B with a local certificate needs no licence.
        byte[] signed = await PdfSigner.SignAsync(pdf, new PdfSignatureRequest { Signer = signer, Reason = "Approved" });

        var options = new PdfSignatureValidationOptions { CheckChain = false };
        PdfSignatureInfo intact = Assert.Single(PdfSignatureValidator.Validate(signed, options).Signatures);
        Assert.Equal(PdfSignatureIntegrity.Valid, intact.Integrity);
        // The signature is the document's only revision, so its byte range covers the whole file.
        Assert.True(intact.CoversWholeDocument);

        // A letter of the signed reason changed after signing breaks the digest.
        byte[] altered = (byte[])signed.Clone();
        // The reason is written as literal text, so its bytes can be found. A position above 0
        // confirms it was found.
        int at = altered.AsSpan().IndexOf("Approved"u8);
        Assert.True(at > 0);
        // Index 7 is the final 'd' of "Approved". Changing it to 'D' keeps the length, so only the
        // digest comparison can fail.
        altered[at + 7] = (byte)'D';
        Assert.NotEqual(PdfSignatureIntegrity.Valid, Assert.Single(PdfSignatureValidator.Validate(altered, options).Signatures).Integrity);
    }

    [Fact]
    public async Task SignatureWorkflows_AreRefusedWithoutALicence()
    {
        using PdfDocument document = PdfDocument.Create();
        document.Pages.Add();
        using RSA key = RSA.Create(2048);
        using X509Certificate2 certificate = new CertificateRequest("CN=Local Signer", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        using var signer = new CertificateSigner(certificate);

        // A certification signature is one of the licensed workflows.
        await Assert.ThrowsAsync<LicenseRequiredException>(() => PdfSigner.SignAsync(document.ToArray(),
            new PdfSignatureRequest { Signer = signer, Permissions = DocMdp.NoChanges }));
    }
}
