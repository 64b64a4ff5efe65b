namespace Garrarix.Pdf.Security;

/// <summary>The cipher a crypt filter names (its /CFM), or none.</summary>
internal enum CryptMethod
{
    /// <summary>The data is not encrypted.</summary>
    None,
    /// <summary>RC4 with a key derived per object (/V2).</summary>
    Rc4,
    /// <summary>AES-128 in CBC mode with a key derived per object (/AESV2).</summary>
    AesV2,
    /// <summary>AES-256 in CBC mode with the file key (/AESV3).</summary>
    AesV3,
}
