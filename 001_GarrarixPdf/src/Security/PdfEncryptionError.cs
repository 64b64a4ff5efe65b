namespace Garrarix.Pdf.Security;

/// <summary>Why an encrypted file could not be opened or its encryption changed.</summary>
public enum PdfEncryptionError
{
    /// <summary>The password is neither the user nor the owner password.</summary>
    WrongPassword,
    /// <summary>The certificate is not one of the file's recipients.</summary>
    NotARecipient,
    /// <summary>The file uses a handler or cipher this library does not implement.</summary>
    Unsupported,
    /// <summary>The file uses RC4 or a short key, and the options did not allow that.</summary>
    LegacyEncryptionNotAllowed,
    /// <summary>The file was opened without its key.</summary>
    Locked,
    /// <summary>The change needs the owner password.</summary>
    OwnerAccessRequired,
}
