namespace Garrarix.Pdf.Security;

/// <summary>How the document's strings and streams are protected.</summary>
public enum PdfSecurityHandlerKind
{
    None,
    Standard,
    PublicKey,
    Unknown,
}

/// <summary>The symmetric cipher protecting a document.</summary>
public enum PdfEncryptionAlgorithm
{
    None,
    Rc4,
    Aes128,
    Aes256,
    Unknown,
}

/// <summary>
/// Describes the protection applied to a document and, when one was given, whether it has been
/// unlocked.
/// </summary>
public sealed class PdfSecurityInfo
{
    /// <summary>
    /// Unlock state, owner access and permissions are not set here; until other code sets them, an
    /// instance reports locked with default permissions, and ToString ends in "locked".
    /// </summary>
    internal PdfSecurityInfo(PdfSecurityHandlerKind handler, string filter, int version, int revision,
        PdfEncryptionAlgorithm algorithm, int keyLength, bool encryptMetadata, bool attachmentsOnly)
    {
        Handler = handler;
        Filter = filter;
        Version = version;
        // IsLegacy is true for revision 5 even with Aes256. ToString omits the R part when
        // Revision is zero or less, so V4 R4 prints "(V4 R4)" but revision 0 prints "(V4)".
        Revision = revision;
        Algorithm = algorithm;
        // Printed in bits, so Standard, Aes128, 128, V4, R4 unlocked by user prints "Standard
        // Aes128 128-bit (V4 R4), user".
        KeyLength = keyLength;
        EncryptMetadata = encryptMetadata;
        AttachmentsOnly = attachmentsOnly;
    }

    /// <summary>The handler kind, or None when the document is unprotected.</summary>
    public PdfSecurityHandlerKind Handler { get; }

    /// <summary>The /Filter name from the encryption dictionary.</summary>
    public string Filter { get; }

    /// <summary>The /V algorithm version.</summary>
    public int Version { get; }

    /// <summary>The /R security-handler revision.</summary>
    public int Revision { get; }

    /// <summary>The symmetric cipher that protects the document.</summary>
    public PdfEncryptionAlgorithm Algorithm { get; }

    /// <summary>The key length in bits.</summary>
    public int KeyLength { get; }

    /// <summary>Whether document-level metadata streams are encrypted.</summary>
    public bool EncryptMetadata { get; }

    /// <summary>Whether only attachments are encrypted.</summary>
    public bool AttachmentsOnly { get; }

    /// <summary>True for the legacy RC4 / AES-128 schemes and for revision 5.</summary>
    public bool IsLegacy => Algorithm is PdfEncryptionAlgorithm.Rc4
                                      or PdfEncryptionAlgorithm.Aes128
                            || Revision == 5;

    /// <summary>True once the document has been unlocked with the right password.</summary>
    public bool IsUnlocked { get; internal set; }

    /// <summary>True when the owner password was supplied.</summary>
    public bool HasOwnerAccess { get; internal set; }

    /// <summary>The user-access permissions.</summary>
    public PdfPermissions Permissions { get; internal set; }

    /// <inheritdoc />
    public override string ToString()
        => $"{Handler} {Algorithm} {KeyLength}-bit (V{Version}{(Revision > 0 ? $" R{Revision}" : string.Empty)}), "
         + $"{(IsUnlocked ? (HasOwnerAccess ? "owner" : "user") : "locked")}";
}
