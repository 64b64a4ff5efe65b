/*
 * Three immutable positional records carry recipient key data, recipient certificate fields and
 * standard parameters as plain values.
 */
namespace Garrarix.Pdf.Security;

internal sealed record RecipientKeyRequest(int Structure, int Recipient, string Kind, string Hash, byte[] EncryptedKey, byte[] OriginatorKey);

internal sealed record RecipientCertificate(byte[] Issuer, byte[] Serial, string Kind, byte[] PublicKeyInfo, string Curve, int KeyBits);

/// <summary>
/// Aes may be omitted and then is null; record equality compares the byte-array members by
/// reference, not by content.
/// </summary>
internal sealed record StandardParameters(int Revision, byte[] Owner, byte[] User, byte[] OwnerKey, byte[] UserKey, byte[] Perms, int P, int KeyBytes, byte[] FirstId, bool EncryptMetadata, AesCipherFactory? Aes = null);
