/*
 * Saves one-page documents encrypted three ways and checks that each opens only with the right
 * secret: an AES-256 password pair, a certificate's private key, and hand-built legacy RC4 or
 * AES-128 files. Decryption is checked through ContentOf, which compares the page's decoded
 * content stream with the plain text it started as. Failures are asserted by the
 * PdfEncryptionError carried on the exception, not only by its type. LegacyEncrypted uses the
 * library's own key derivation and security handler to produce the /O and /U values and the
 * encrypted bytes.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Garrarix.Pdf;
using Garrarix.Pdf.Objects;
using Garrarix.Pdf.Security;
using Garrarix.Pdf.Writing;

namespace GarrarixPdf.Tests.Core;

public class EncryptionTests
{
    private const string Content = "BT /F1 12 Tf 72 720 Td (Secret) Tj ET";

    /// <summary>
    /// Assumes the first kid of /Pages is a page dictionary whose /Contents is a single stream.
    /// </summary>
    private static byte[] ContentOf(PdfFile file) =>
        ((PdfDictionary)file.Catalog.GetDictionary(PdfName.Pages)!.GetArray(PdfName.Kids)!.Get(0)!).GetStream(PdfName.Contents)!.ReadDecoded();

    [Fact]
    public void SavesWithAnAes256PasswordAndOpensOnlyWithIt()
    {
        // The catalog goes into an object stream, which reads only once the key is known.
        var saved = PdfFile.Open(SamplePdf.OnePage(Content)).ToArray(new PdfSaveOptions
        {
            Encryption = PdfEncryption.Aes256("user", "owner"),
            ObjectStreams = PdfObjectStreamMode.Generate,
        });

        // Latin-1 maps each byte to one character, so this search finds the word if any run of
        // bytes still holds it unencrypted.
        Assert.DoesNotContain("Secret", Encoding.Latin1.GetString(saved));
        var locked = PdfFile.Open(saved);
        // Opening without a password leaves the file locked instead of throwing, unlike a wrong
        // password below.
        Assert.True(locked.IsLocked);
        // The streams and strings name the standard crypt filter, which /CF declares.
        var encrypt = locked.Trailer.GetDictionary(PdfName.Of("Encrypt"))!;
        Assert.Equal(PdfName.Of("StdCF"), encrypt.GetName(PdfName.Of("StmF")));
        Assert.NotNull(encrypt.GetDictionary(PdfName.Of("CF"))!.GetDictionary(PdfName.Of("StdCF")));
        foreach (var password in new[] { "user", "owner" })
        {
            var opened = PdfFile.Open(saved, new PdfOpenOptions { Password = password });
            Assert.False(opened.WasRepaired);
            Assert.Equal(Encoding.ASCII.GetBytes(Content), ContentOf(opened));
            Assert.Equal(PdfEncryptionAlgorithm.Aes256, opened.Security!.Algorithm);
            // Both passwords decrypt the same content, but only the owner password grants owner
            // access.
            Assert.Equal(password == "owner", opened.Security.HasOwnerAccess);
        }
        var error = Assert.Throws<PdfEncryptionException>(() => PdfFile.Open(saved, new PdfOpenOptions { Password = "wrong" }));
        Assert.Equal(PdfEncryptionError.WrongPassword, error.Error);
    }

    [Fact]
    public void SavesForACertificateAndOpensWithItsPrivateKey()
    {
        using var rsa = RSA.Create(2048);
        // The certificates are self-signed and valid from one day before now to one day after,
        // keeping the test free of fixed dates.
        using var certificate = new CertificateRequest("CN=Recipient", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        using var otherKey = RSA.Create(2048);
        using var other = new CertificateRequest("CN=Other", otherKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));

        var saved = PdfFile.Open(SamplePdf.OnePage(Content)).ToArray(new PdfSaveOptions { Encryption = PdfEncryption.ForCertificates([certificate]) });

        var opened = PdfFile.Open(saved, new PdfOpenOptions { Certificate = certificate });
        Assert.Equal(PdfSecurityHandlerKind.PublicKey, opened.Security!.Handler);
        Assert.Equal(Encoding.ASCII.GetBytes(Content), ContentOf(opened));
        // A certificate that was not listed as a recipient gets NotARecipient, not a
        // wrong-password error.
        var error = Assert.Throws<PdfEncryptionException>(() => PdfFile.Open(saved, new PdfOpenOptions { Certificate = other }));
        Assert.Equal(PdfEncryptionError.NotARecipient, error.Error);
    }

    [Theory]
    [InlineData(3, "")]
    [InlineData(4, "AESV2")]
    public void OpensLegacyRc4AndAes128FilesOnlyWhenAllowed(int revision, string cryptFilter)
    {
        var bytes = LegacyEncrypted(revision, cryptFilter);

        // The password is correct, so this refusal comes from the legacy algorithm alone until
        // AllowLegacyEncryption is set.
        var error = Assert.Throws<PdfEncryptionException>(() => PdfFile.Open(bytes, new PdfOpenOptions { Password = "user" }));
        Assert.Equal(PdfEncryptionError.LegacyEncryptionNotAllowed, error.Error);
        var opened = PdfFile.Open(bytes, new PdfOpenOptions { Password = "user", AllowLegacyEncryption = true });
        Assert.Equal(Encoding.ASCII.GetBytes(Content), ContentOf(opened));
        // /Lang is an encrypted string in the catalog, so reading "en-US" shows that strings are
        // decrypted as well as streams.
        Assert.Equal("en-US", opened.Catalog.GetString(PdfName.Of("Lang"))!.ToText());
    }

    /// <summary>A file under the standard handler, revision 3 (RC4) or 4 (AES-128), for the user password "user".</summary>
    private static byte[] LegacyEncrypted(int revision, string cryptFilter)
    {
        var firstId = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
        var owner = Enumerable.Repeat((byte)0x5A, 32).ToArray();
        var parameters = new StandardParameters(revision, owner, [], [], [], [], -4, 16, firstId, true);
        // The file key is derived from the user password and these parameters, and the /U value is
        // derived from that key, so both depend on the same parameters and first ID.
        var key = StandardSecurity.LegacyFileKey(parameters, "user"u8);
        var user = StandardSecurity.LegacyUserValue(parameters, key);
        // V is 2 for RC4 with no crypt filters and 4 when a /CF filter is named. The dictionary's
        // Length is in bits, while the filter's Length of 16 is in bytes.
        var dictionary = new PdfDictionary
        {
            [PdfName.Filter] = PdfName.Of("Standard"),
            [PdfName.Of("V")] = PdfInteger.Of(cryptFilter == "" ? 2 : 4),
            [PdfName.Of("R")] = PdfInteger.Of(revision),
            [PdfName.Length] = PdfInteger.Of(128),
            [PdfName.Of("O")] = new PdfString(owner, hex: true),
            [PdfName.Of("U")] = new PdfString(user, hex: true),
            [PdfName.Of("P")] = PdfInteger.Of(-4),
        };
        if (cryptFilter != "")
        {
            dictionary[PdfName.Of("CF")] = new PdfDictionary
            {
                [PdfName.Of("StdCF")] = new PdfDictionary { [PdfName.Of("CFM")] = PdfName.Of(cryptFilter), [PdfName.Length] = PdfInteger.Of(16) },
            };
            dictionary[PdfName.Of("StmF")] = PdfName.Of("StdCF");
            dictionary[PdfName.Of("StrF")] = PdfName.Of("StdCF");
        }
        var encrypt = Encoding.Latin1.GetString(PdfObjectWriter.ToBytes(dictionary));
        // Opening a handler on the finished dictionary gives the same per-object encryption a
        // reader will use to decrypt.
        var handler = PdfSecurityHandler.Open(dictionary, firstId, new PdfOpenOptions { Password = "user", AllowLegacyEncryption = true }, out _, _ => { })!;
        var method = cryptFilter == "" ? CryptMethod.Rc4 : CryptMethod.AesV2;
        // Each object is encrypted under its own number, so these ids must match where the bytes
        // land: 4 is the contents stream and 1 is the catalog holding /Lang.
        var content = handler.Encrypt(method, new PdfObjectId(4, 0), Encoding.ASCII.GetBytes(Content));
        var lang = handler.Encrypt(method, new PdfObjectId(1, 0), "en-US"u8);

        // The encryption dictionary becomes object 5, which /Encrypt names, and both /ID entries
        // repeat the first ID that the key was derived from.
        return SamplePdf.BuildWithTrailer($"/Encrypt 5 0 R /ID [<{Convert.ToHexString(firstId)}> <{Convert.ToHexString(firstId)}>] ",
            $"<< /Type /Catalog /Pages 2 0 R /Lang <{Convert.ToHexString(lang)}> >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Contents 4 0 R >>",
            $"<< /Length {content.Length} >>\nstream\n{Encoding.Latin1.GetString(content)}\nendstream",
            encrypt);
    }
}
