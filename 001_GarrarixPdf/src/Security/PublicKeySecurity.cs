/*
 * Builds and opens the recipient structures that carry a file key's seed under the public-key
 * handler. CreateRecipient packs the seed and the permissions into 24 bytes, encrypts them with a
 * fresh AES-256 key, wraps that key with the certificate's RSA public key, and writes the result
 * as DER. Open goes the other way: it tries each structure in turn through TryOpen with the
 * certificate's RSA private key. It matches the recipient by issuer name and serial number,
 * unwraps the content key, and decrypts the content.
 */
using System.Buffers.Binary;
using System.Formats.Asn1;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Garrarix.Pdf.Security;

/// <summary>
/// The recipient structures of the public-key security handler (ISO 32000-1, 7.6.4): each is a
/// CMS EnvelopedData (RFC 5652) that carries the 20-byte seed, and the permissions after it, to
/// the holder of one certificate.
/// </summary>
internal static class PublicKeySecurity
{
    private const string EnvelopedDataOid = "1.2.840.113549.1.7.3";
    private const string DataOid = "1.2.840.113549.1.7.1";
    private const string RsaOid = "1.2.840.113549.1.1.1";
    private const string RsaOaepOid = "1.2.840.113549.1.1.7";
    private const string Aes128CbcOid = "2.16.840.1.101.3.4.1.2";
    private const string Aes192CbcOid = "2.16.840.1.101.3.4.1.22";
    private const string Aes256CbcOid = "2.16.840.1.101.3.4.1.42";
    private const string TripleDesCbcOid = "1.2.840.113549.3.7";

    /// <summary>Whether decrypted recipient content is a seed (20 bytes) or a seed and permissions (24).</summary>
    public static bool IsRecipientContentLength(int length) => length is 20 or 24;

    /// <summary>
    /// The content of the structure meant for <paramref name="certificate"/>, decrypted with its
    /// private key, or null when none is meant for it.
    /// </summary>
    public static byte[]? Open(IReadOnlyList<byte[]> recipients, X509Certificate2 certificate)
    {
        // Without an RSA private key nothing can be unwrapped, so the certificate counts as no
        // recipient rather than as an error.
        using var rsa = certificate.GetRSAPrivateKey();
        if (rsa is null)
            return null;
        // The issuer is compared as raw DER bytes. The serial is the big-endian bytes, compared by
        // SameSerial so that leading zero bytes are ignored.
        var issuer = certificate.IssuerName.RawData;
        var serial = certificate.SerialNumberBytes.ToArray();
        foreach (var structure in recipients)
        {
            try
            {
                // The first structure that yields content wins; later structures are not tried.
                if (TryOpen(structure, issuer, serial, rsa) is { } content)
                    return content;
            }
            catch (Exception error) when (error is AsnContentException or CryptographicException)
            {
                // A structure that is not well formed, or not for this key, is passed over.
            }
        }
        // Reached when no structure names this certificate, or every one that did failed to parse
        // or decrypt.
        return null;
    }

    /// <summary>Makes the structure that carries <paramref name="seed"/> and every permission to the holder of <paramref name="certificate"/>.</summary>
    public static byte[] CreateRecipient(X509Certificate2 certificate, byte[] seed, RSAEncryptionPadding keyTransport)
    {
        using var rsa = certificate.GetRSAPublicKey()
            ?? throw new ArgumentException("Only certificates with RSA keys can be recipients.", nameof(certificate));
        // The content is the first 20 seed bytes followed by the permissions as a big-endian
        // 32-bit integer. A seed shorter than 20 bytes makes AsSpan throw.
        var content = new byte[24];
        seed.AsSpan(0, 20).CopyTo(content);
        BinaryPrimitives.WriteInt32BigEndian(content.AsSpan(20), StandardSecurity.ToP(PdfPermissions.All));

        var key = RandomNumberGenerator.GetBytes(32);
        var iv = RandomNumberGenerator.GetBytes(16);
        byte[] encrypted;
        using (var aes = Aes.Create())
        {
            aes.Key = key;
            // With PKCS7 padding, the 24 content bytes become 32 bytes of ciphertext.
            encrypted = aes.EncryptCbc(content, iv, PaddingMode.PKCS7);
        }
        var wrapped = rsa.Encrypt(key, keyTransport);
        // The content key and plaintext are cleared as soon as they have been wrapped and
        // encrypted.
        CryptographicOperations.ZeroMemory(key);
        CryptographicOperations.ZeroMemory(content);

        // The structure is a ContentInfo whose explicit [0] holds an EnvelopedData. That
        // EnvelopedData has version 0, one key-transport recipient with version 0 that is named by
        // issuer and serial, and encrypted content of type data.
        var writer = new AsnWriter(AsnEncodingRules.DER);
        using (writer.PushSequence())
        {
            writer.WriteObjectIdentifier(EnvelopedDataOid);
            using (writer.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0, true)))
            using (writer.PushSequence())
            {
                writer.WriteInteger(0);
                using (writer.PushSetOf())
                using (writer.PushSequence())
                {
                    writer.WriteInteger(0);
                    using (writer.PushSequence())
                    {
                        writer.WriteEncodedValue(certificate.IssuerName.RawData);
                        // Reading the serial as unsigned big-endian lets WriteInteger add a
                        // leading zero byte when the top bit is set. For example, serial 8F 01 is
                        // written as 00 8F 01.
                        writer.WriteInteger(new BigInteger(certificate.SerialNumberBytes.Span, isUnsigned: true, isBigEndian: true));
                    }
                    using (writer.PushSequence())
                    {
                        // PKCS#1 v1.5 is written as rsaEncryption with NULL parameters. Any other
                        // padding is written as the OAEP identifier with no parameters.
                        if (keyTransport == RSAEncryptionPadding.Pkcs1)
                        {
                            writer.WriteObjectIdentifier(RsaOid);
                            writer.WriteNull();
                        }
                        else
                            writer.WriteObjectIdentifier(RsaOaepOid);
                    }
                    writer.WriteOctetString(wrapped);
                }
                using (writer.PushSequence())
                {
                    writer.WriteObjectIdentifier(DataOid);
                    using (writer.PushSequence())
                    {
                        writer.WriteObjectIdentifier(Aes256CbcOid);
                        writer.WriteOctetString(iv);
                    }
                    // The encrypted content is an implicitly tagged [0] octet string, not a
                    // universal one.
                    writer.WriteOctetString(encrypted, new Asn1Tag(TagClass.ContextSpecific, 0));
                }
            }
        }
        return writer.Encode();
    }

    private static byte[]? TryOpen(byte[] structure, byte[] issuer, byte[] serial, RSA rsa)
    {
        // BER is used for reading, so structures that are not in strict DER are still accepted.
        var contentInfo = new AsnReader(structure, AsnEncodingRules.BER).ReadSequence();
        if (contentInfo.ReadObjectIdentifier() != EnvelopedDataOid)
            return null;
        // This reads the explicit [0] wrapper around the EnvelopedData, then its inner sequence.
        // The version that follows is read only to move past it.
        var enveloped = contentInfo.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0, true)).ReadSequence();
        enveloped.ReadInteger();
        // The optional originatorInfo is skipped when its [0] tag comes first.
        if (enveloped.PeekTag().HasSameClassAndValue(new Asn1Tag(TagClass.ContextSpecific, 0, true)))
            enveloped.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0, true)); // originatorInfo
        var infos = enveloped.ReadSetOf();
        byte[]? key = null;
        while (infos.HasData && key is null)
        {
            // Only key-transport recipients (a plain SEQUENCE) are read; the others have tags.
            if (!infos.PeekTag().HasSameClassAndValue(Asn1Tag.Sequence))
            {
                // Key-agreement and other tagged recipient kinds are skipped whole.
                infos.ReadEncodedValue();
                continue;
            }
            var info = infos.ReadSequence();
            info.ReadInteger();
            if (!info.PeekTag().HasSameClassAndValue(Asn1Tag.Sequence))
                continue; // a subject key identifier names some other key
            // The recipient identifier is an IssuerAndSerialNumber.
            var rid = info.ReadSequence();
            var name = rid.ReadEncodedValue().ToArray();
            var number = rid.ReadIntegerBytes().ToArray();
            var algorithm = info.ReadSequence().ReadObjectIdentifier();
            var wrapped = info.ReadOctetString();
            if (!name.AsSpan().SequenceEqual(issuer) || !SameSerial(number, serial))
                continue;
            // OAEP is unwrapped with SHA-1 and every other algorithm with PKCS#1 v1.5. A failed
            // unwrap throws, and that ends this structure.
            key = rsa.Decrypt(wrapped, algorithm == RsaOaepOid ? RSAEncryptionPadding.OaepSHA1 : RSAEncryptionPadding.Pkcs1);
        }
        if (key is null)
            return null;

        // The content type is read only to move past it.
        var encryptedInfo = enveloped.ReadSequence();
        encryptedInfo.ReadObjectIdentifier();
        var cipher = encryptedInfo.ReadSequence();
        var cipherOid = cipher.ReadObjectIdentifier();
        var iv = cipher.ReadOctetString();
        var data = encryptedInfo.ReadOctetString(new Asn1Tag(TagClass.ContextSpecific, 0));
        try
        {
            using SymmetricAlgorithm algorithm = cipherOid switch
            {
                Aes128CbcOid or Aes192CbcOid or Aes256CbcOid => Aes.Create(),
                TripleDesCbcOid => TripleDES.Create(),
                _ => throw new CryptographicException($"The content cipher {cipherOid} is not supported."),
            };
            // The key size comes from the unwrapped key, and the OID only selects AES or Triple
            // DES.
            algorithm.Key = key;
            return algorithm.DecryptCbc(data, iv, PaddingMode.PKCS7);
        }
        finally
        {
            // The unwrapped key is cleared whether decryption succeeds or throws.
            CryptographicOperations.ZeroMemory(key);
        }
    }

    /// <summary>
    /// Trimming leading zeros on both sides makes DER content 00 8F 01 equal certificate bytes 8F
    /// 01.
    /// </summary>
    private static bool SameSerial(byte[] left, byte[] right) =>
        left.AsSpan().TrimStart((byte)0).SequenceEqual(right.AsSpan().TrimStart((byte)0));
}
