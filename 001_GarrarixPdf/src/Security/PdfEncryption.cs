using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Garrarix.Pdf.Security;

/// <summary>
/// The encryption a save writes: AES-256 under a user and an owner password (the standard
/// handler, revision 6), AES-256 for the holders of certificates (the public-key handler), or
/// none, which removes the encryption a file had.
/// </summary>
public sealed class PdfEncryption
{
    private PdfEncryption(PdfSecurityHandlerKind kind) => Kind = kind;

    /// <summary>No encryption: saving with it removes the encryption of the file.</summary>
    public static PdfEncryption None { get; } = new(PdfSecurityHandlerKind.None);

    /// <summary>The handler the save writes.</summary>
    public PdfSecurityHandlerKind Kind { get; }

    /// <summary>The password that opens the file for reading.</summary>
    public ReadOnlyMemory<char> UserPassword { get; private init; }

    /// <summary>The password that opens the file with every permission; empty for a random one.</summary>
    public ReadOnlyMemory<char> OwnerPassword { get; private init; }

    /// <summary>What the user password allows.</summary>
    public PdfPermissions Permissions { get; private init; } = PdfPermissions.All;

    /// <summary>Whether the document's XMP metadata is encrypted too.</summary>
    public bool EncryptMetadata { get; private init; } = true;

    /// <summary>Whether only the embedded files are encrypted, and the document itself stays readable.</summary>
    public bool AttachmentsOnly { get; private init; }

    /// <summary>The certificates whose holders may open the file.</summary>
    public IReadOnlyList<X509Certificate2> Recipients { get; private init; } = [];

    /// <summary>How the file key is wrapped for each recipient's RSA key.</summary>
    public RSAEncryptionPadding KeyTransport { get; private init; } = RSAEncryptionPadding.Pkcs1;

    /// <summary>A seed and recipient structures made before, reused instead of fresh ones.</summary>
    internal PrebuiltRecipients? Prebuilt { get; init; }

    /// <summary>Makes the AES ciphers.</summary>
    internal AesCipherFactory AesFactory { get; init; } = AesCipher.Create;

    /// <summary>AES-256 under a user and an owner password.</summary>
    /// <param name="userPassword">The password that opens the file; empty opens it without one.</param>
    /// <param name="ownerPassword">The password that grants every permission; null or empty for a random one nobody knows.</param>
    /// <param name="permissions">What the user password allows.</param>
    /// <param name="encryptMetadata">Whether the XMP metadata is encrypted too.</param>
    public static PdfEncryption Aes256(string userPassword, string? ownerPassword = null,
        PdfPermissions permissions = PdfPermissions.All, bool encryptMetadata = true)
    {
        ArgumentNullException.ThrowIfNull(userPassword);
        return new PdfEncryption(PdfSecurityHandlerKind.Standard)
        {
            UserPassword = userPassword.AsMemory(),
            OwnerPassword = (ownerPassword ?? string.Empty).AsMemory(),
            Permissions = permissions,
            EncryptMetadata = encryptMetadata,
        };
    }

    /// <summary>AES-256 for the holders of <paramref name="recipients"/>, who open the file with their private keys.</summary>
    public static PdfEncryption ForCertificates(IEnumerable<X509Certificate2> recipients, bool encryptMetadata = true)
    {
        ArgumentNullException.ThrowIfNull(recipients);
        var list = recipients.ToList();
        if (list.Count == 0)
            throw new ArgumentException("At least one recipient is needed.", nameof(recipients));
        return new PdfEncryption(PdfSecurityHandlerKind.PublicKey) { Recipients = list, EncryptMetadata = encryptMetadata };
    }

    /// <summary>A seed and the recipient structures that carry it.</summary>
    internal sealed record PrebuiltRecipients(byte[] Seed, IReadOnlyList<byte[]> Recipients);
}
