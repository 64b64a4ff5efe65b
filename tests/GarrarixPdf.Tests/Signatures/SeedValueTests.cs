/*
 * Checks a signature field's certificate seed value against a signer's certificate chain through
 * SeedValueCos.Check. The signer's certificate is issued by a local root with key usage limited to
 * digital signature and a subject that includes O=Example. A second, unrelated root supplies
 * certificates that must fail. Each case builds one constraint set and counts the problems
 * returned: none means accepted. A constraint is enforced only when its flag is set in Required.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Garrarix.Pdf.Signatures;

namespace GarrarixPdf.Tests.Signatures;

/// <summary>
/// The certificate constraints of a signature field's seed value, which the signer checks before it
/// signs the field (ISO 32000-2 12.8.3.3.2).
/// </summary>
public sealed class SeedValueTests
{
    [Fact]
    public void CertificateSeedValue_RefusesOnlyWhatItsFlagsMakeMandatory()
    {
        using RSA rootKey = RSA.Create(2048);
        using X509Certificate2 root = Authority("CN=Seed Root", rootKey);
        using RSA signerKey = RSA.Create(2048);
        // The O=Example part of this subject is what the SubjectNames constraint matches.
        var request = new CertificateRequest("CN=Seed Signer, O=Example", signerKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(root, true, false));
        using X509Certificate2 issued = request.Create(root, DateTimeOffset.UtcNow.AddDays(-1), root.NotAfter.AddDays(-1), [1, 2, 3]);
        using X509Certificate2 signer = issued.CopyWithPrivateKey(signerKey);
        using RSA otherKey = RSA.Create(2048);
        using X509Certificate2 other = Authority("CN=Other Root", otherKey);
        // The root is passed as the chain, so the Issuer constraint can find it among the signer's
        // certificates.
        using var signing = new CertificateSigner(signer, [root]);

        // Wraps the certificate constraints in a seed value and returns the problems found, one
        // string per refused constraint.
        List<string> Check(PdfCertificateSeedValue certificate)
        {
            string? reason = null;
            return SeedValueCos.Check(new PdfSignatureSeedValue { Certificate = certificate },
                new PdfSignatureRequest { Signer = signing }, null, ref reason);
        }

        // The signer's issuer, subject name and key usage meet the field's mandatory constraints.
        Assert.Empty(Check(new PdfCertificateSeedValue
        {
            Required = PdfCertificateSeedValueRequirements.Issuer | PdfCertificateSeedValueRequirements.SubjectDN
                | PdfCertificateSeedValueRequirements.KeyUsage,
            Issuers = [root.RawData],
            SubjectNames = [new Dictionary<string, string> { ["O"] = "Example" }],
            KeyUsage = "1X0",
        }));
        // Another issuer, another subject certificate and a forbidden usage each refuse.
        Assert.Single(Check(new PdfCertificateSeedValue { Required = PdfCertificateSeedValueRequirements.Issuer, Issuers = [other.RawData] }));
        // The Subjects list names a different certificate than the signer's, so this constraint
        // refuses.
        Assert.Single(Check(new PdfCertificateSeedValue { Required = PdfCertificateSeedValueRequirements.Subject, Subjects = [other.RawData] }));
        // Per ISO 32000-2, each character of a key usage string stands for one usage bit: 1 means
        // required, 0 means forbidden, X means either. "1X0" accepts a certificate with only
        // digital signature set, while "0" forbids exactly that bit.
        Assert.Single(Check(new PdfCertificateSeedValue { Required = PdfCertificateSeedValueRequirements.KeyUsage, KeyUsage = "0" }));
        // Without its flag a constraint is advice only.
        Assert.Empty(Check(new PdfCertificateSeedValue { Issuers = [other.RawData], KeyUsage = "0" }));
    }

    /// <summary>
    /// Creates a self-signed CA with a subject key identifier, which the signer's authority key
    /// identifier refers to. The caller owns the key.
    /// </summary>
    private static X509Certificate2 Authority(string name, RSA key)
    {
        var request = new CertificateRequest(name, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
    }
}
