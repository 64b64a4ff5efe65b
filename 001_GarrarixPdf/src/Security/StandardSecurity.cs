using Garrarix.Pdf.Objects;
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Garrarix.Pdf.Security;

/// <summary>The standard security handler: authenticates RC4-40, RC4-128, AES-128 and AES-256 passwords and creates AES-256 (V5 R6) encryption dictionaries.</summary>
internal static class StandardSecurity
{
    /// <summary>The permissions word with the reserved bits forced to their required value (32000-1 Table 22 and 32000-2 Table 26).</summary>
    public static int ToP(PdfPermissions permissions) => unchecked((int)0xFFFFF0C0) | ((int)permissions & 0xF3C);

    /// <summary>The access permissions granted by a P value; revision 2 derives the finer bits from the four it knows.</summary>
    public static PdfPermissions FromP(int p, int revision = 3)
    {
        PdfPermissions permissions = (PdfPermissions)(p & 0xF3C);
        if (revision != 2)
        {
            return permissions;
        }
        // Table 24: the high-quality printing and accessibility bits only mean something alongside print and content copying.
        permissions &= PdfPermissions.Print | PdfPermissions.Modify | PdfPermissions.Copy | PdfPermissions.Annotate;
        if (permissions.HasFlag(PdfPermissions.Print))
        {
            permissions |= PdfPermissions.PrintHighQuality;
        }
        if (permissions.HasFlag(PdfPermissions.Copy))
        {
            permissions |= PdfPermissions.CopyForAccessibility;
        }
        if (permissions.HasFlag(PdfPermissions.Modify))
        {
            permissions |= PdfPermissions.Assemble;
        }
        if (permissions.HasFlag(PdfPermissions.Annotate))
        {
            permissions |= PdfPermissions.FillForms;
        }
        return permissions;
    }

    /// <summary>The padding string of 32000-1 Algorithm 2 step a.</summary>
    private static ReadOnlySpan<byte> Padding =>
    [
        0x28, 0xBF, 0x4E, 0x5E, 0x4E, 0x75, 0x8A, 0x41, 0x64, 0x00, 0x4E, 0x56, 0xFF, 0xFA, 0x01, 0x08,
        0x2E, 0x2E, 0x00, 0xB6, 0xD0, 0x68, 0x3E, 0x80, 0x2F, 0x0C, 0xA9, 0xFE, 0x64, 0x53, 0x69, 0x7A,
    ];

    /// <summary>
    /// Authenticates the password against the dictionary's O, U, OE and UE entries, trying it as the owner password first and then as the user password.
    /// Returns the file encryption key, or null when neither validates.
    /// </summary>
    public static byte[] Authenticate(StandardParameters p, ReadOnlySpan<char> password, out bool owner)
    {
        if (p.Revision >= 5)
        {
            byte[] modern = PreparePassword(password);
            byte[]? key = AuthenticateOwnerModern(p, modern);
            owner = key is not null;
            key ??= AuthenticateUserModern(p, modern);
            CryptographicOperations.ZeroMemory(modern);
            return key!;
        }
        int keyBytes = p.KeyBytes;
        if (keyBytes is < 5 or > 16 || (p.Revision == 2 && p.KeyBytes != 5))
        {
            owner = false;
            return null!;
        }
        byte[] legacy = LegacyPassword(password);
        byte[]? legacyKey = AuthenticateOwnerLegacy(p, legacy);
        owner = legacyKey is not null;
        legacyKey ??= AuthenticateUserLegacy(p, legacy);
        CryptographicOperations.ZeroMemory(legacy);
        return legacyKey!;
    }

    /// <summary>Whether a file key decrypts the Perms entry back to the file's P value and EncryptMetadata flag. False when Perms is too short or the marker is missing.</summary>
    public static bool PermsMatch(StandardParameters p, ReadOnlySpan<byte> key)
    {
        return TryReadPerms(p, key, out int permsP, out bool encryptMetadata) && permsP == p.P && encryptMetadata == p.EncryptMetadata;
    }

    /// <summary>The P and EncryptMetadata the Perms entry attests to, given the file key. <paramref name="permsP"/> and <paramref name="encryptMetadata"/> are valid only when the return value is true.</summary>
    public static bool TryReadPerms(StandardParameters p, ReadOnlySpan<byte> key, out int permsP, out bool encryptMetadata)
    {
        permsP = 0;
        encryptMetadata = true;
        if (p.Perms.Length < 16)
        {
            return false;
        }
        byte[] decrypted = Crypto.AesEcbDecrypt(key, p.Perms.AsSpan(0, 16), p.Aes);
        bool match = decrypted[9] == (byte)'a' && decrypted[10] == (byte)'d' && decrypted[11] == (byte)'b';
        if (match)
        {
            permsP = BinaryPrimitives.ReadInt32LittleEndian(decrypted);
            encryptMetadata = decrypted[8] == (byte)'T';
        }
        CryptographicOperations.ZeroMemory(decrypted);
        return match;
    }

    /// <summary>The Encrypt dictionary and file encryption key of a new AES-256 (V5 R6) encryption, for writing.</summary>
    public static (PdfDictionary Dictionary, byte[] FileEncryptionKey) CreateRevision6(PdfEncryption encryption)
    {
        AesCipherFactory aes = encryption.AesFactory;
        byte[] key = Crypto.Random(32);
        byte[] user = PreparePassword(encryption.UserPassword.Span);
        byte[] owner = encryption.OwnerPassword.IsEmpty ? Crypto.Random(32) : PreparePassword(encryption.OwnerPassword.Span);
        try
        {
            // U = hash of the password and validation salt || validation salt || key salt; UE encrypts the file key under the key-salt hash with a zero IV.
            byte[] u = new byte[48];
            Crypto.Random(16).CopyTo(u.AsSpan(32));
            Hash(user, u.AsSpan(32, 8), default, 6, aes).CopyTo(u.AsSpan(0));
            byte[] ue = Crypto.AesCbcEncrypt(Hash(user, u.AsSpan(40, 8), default, 6, aes), new byte[16], key, PaddingMode.None, aes);
            // O binds to U itself (the 48-byte U string is part of the owner hash input).
            byte[] o = new byte[48];
            Crypto.Random(16).CopyTo(o.AsSpan(32));
            Hash(owner, o.AsSpan(32, 8), u, 6, aes).CopyTo(o.AsSpan(0));
            byte[] oe = Crypto.AesCbcEncrypt(Hash(owner, o.AsSpan(40, 8), u, 6, aes), new byte[16], key, PaddingMode.None, aes);
            // The Perms entry: P, four 0xFF bytes, EncryptMetadata, the "adb" marker, and 4 random bytes.
            int p = ToP(encryption.Permissions);
            byte[] perms = new byte[16];
            BinaryPrimitives.WriteInt32LittleEndian(perms, p);
            perms[4] = perms[5] = perms[6] = perms[7] = 0xFF;
            perms[8] = encryption.EncryptMetadata ? (byte)'T' : (byte)'F';
            perms[9] = (byte)'a';
            perms[10] = (byte)'d';
            perms[11] = (byte)'b';
            Crypto.Random(4).CopyTo(perms, 12);
            byte[] permsCipher = Crypto.AesEcbEncrypt(key, perms, aes);
            var stdCf = new PdfDictionary
            {
                [PdfName.Type] = PdfName.Of("CryptFilter"),
                [PdfName.Of("CFM")] = PdfName.Of("AESV3"),
                [PdfName.Of("AuthEvent")] = PdfName.Of(encryption.AttachmentsOnly ? "EFOpen" : "DocOpen"),
                [PdfName.Length] = PdfInteger.Of(32),
            };
            var identity = PdfName.Of("Identity");
            var stdCfName = PdfName.Of("StdCF");
            var dictionary = new PdfDictionary
            {
                [PdfName.Filter] = PdfName.Of("Standard"),
                [PdfName.Of("V")] = PdfInteger.Of(5),
                [PdfName.Of("R")] = PdfInteger.Of(6),
                [PdfName.Length] = PdfInteger.Of(256),
                [PdfName.Of("CF")] = new PdfDictionary { [stdCfName] = stdCf },
                [PdfName.Of("StmF")] = encryption.AttachmentsOnly ? identity : stdCfName,
                [PdfName.Of("StrF")] = encryption.AttachmentsOnly ? identity : stdCfName,
            };
            if (encryption.AttachmentsOnly)
            {
                dictionary[PdfName.Of("EFF")] = stdCfName;
            }
            dictionary[PdfName.Of("O")] = PdfString.Wrap(o, hex: true);
            dictionary[PdfName.Of("U")] = PdfString.Wrap(u, hex: true);
            dictionary[PdfName.Of("OE")] = PdfString.Wrap(oe, hex: true);
            dictionary[PdfName.Of("UE")] = PdfString.Wrap(ue, hex: true);
            dictionary[PdfName.Of("Perms")] = PdfString.Wrap(permsCipher, hex: true);
            dictionary[PdfName.Of("P")] = PdfInteger.Of(p);
            dictionary[PdfName.Of("EncryptMetadata")] = encryption.EncryptMetadata ? PdfBoolean.True : PdfBoolean.False;
            CryptographicOperations.ZeroMemory(perms);
            return (dictionary, key);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(user);
            CryptographicOperations.ZeroMemory(owner);
        }
    }

    /// <summary>The hash of 32000-2 7.6.4.3.3 Algorithm 2.B (plain SHA-256 below revision 6). Returns the first 32 bytes.</summary>
    public static byte[] Hash(ReadOnlySpan<byte> password, ReadOnlySpan<byte> salt, ReadOnlySpan<byte> userKey, int revision, AesCipherFactory? aes = null)
    {
        byte[] input = new byte[password.Length + salt.Length + userKey.Length];
        password.CopyTo(input);
        salt.CopyTo(input.AsSpan(password.Length));
        userKey.CopyTo(input.AsSpan(password.Length + salt.Length));
        byte[] k = new byte[64];
        int kLength = SHA256.HashData(input, k);
        CryptographicOperations.ZeroMemory(input);
        if (revision < 6)
        {
            return FirstKeyBytes(k);
        }
        int repeatLength = 64 * (password.Length + 64 + userKey.Length);
        byte[] repeated = new byte[2 * repeatLength];
        int round = 0;
        byte carrier;
        do
        {
            // K1 repeats the password, the running key and the user key 64 times.
            int blockLength = password.Length + kLength + userKey.Length;
            Span<byte> k1 = repeated.AsSpan(0, blockLength * 64);
            Span<byte> e = repeated.AsSpan(repeatLength, blockLength * 64);
            password.CopyTo(k1);
            k.AsSpan(0, kLength).CopyTo(k1[password.Length..]);
            userKey.CopyTo(k1[(password.Length + kLength)..]);
            for (int copies = 1; copies < 64; copies++)
            {
                k1[..blockLength].CopyTo(k1[(copies * blockLength)..]);
            }
            Crypto.AesCbcEncrypt(k.AsSpan(0, 16), k.AsSpan(16, 16), k1, e, PaddingMode.None, aes);
            int sum = 0;
            for (int i = 0; i < 16; i++)
            {
                sum += e[i];
            }
            kLength = (sum % 3) switch
            {
                0 => SHA256.HashData(e, k),
                1 => SHA384.HashData(e, k),
                _ => SHA512.HashData(e, k),
            };
            carrier = e[^1];
            round++;
        }
        while (round < 64 || carrier > round - 32);
        CryptographicOperations.ZeroMemory(repeated);
        return FirstKeyBytes(k);
    }

    /// <summary>The R5/R6 password preparation (SASLprep, truncated to 127 bytes): code points that map to nothing are omitted and non-ASCII spaces become U+0020 before the string is normalized in Unicode KC form.</summary>
    public static byte[] PreparePassword(ReadOnlySpan<char> password)
    {
        // The password is copied only into pinned arrays that are zeroed afterwards.
        char[] span = Secret(password.Length);
        char[]? normalized = null;
        try
        {
            int count = 0;
            foreach (char c in password)
            {
                if (!IsMappedToNothing(c))
                {
                    span[count++] = IsNonAsciiSpace(c) ? ' ' : c;
                }
            }
            ReadOnlySpan<char> view = span.AsSpan(0, count);
            int normalizedLength = UnicodeNormalization.NormalizeKC(view, Secret, out normalized);
            if (normalized is not null)
            {
                view = normalized.AsSpan(0, normalizedLength);
            }
            byte[] utf8 = Secret<byte>(Encoding.UTF8.GetByteCount(view));
            Encoding.UTF8.GetBytes(view, utf8);
            if (utf8.Length <= 127)
            {
                return utf8;
            }
            byte[] truncated = utf8.AsSpan(0, 127).ToArray();
            CryptographicOperations.ZeroMemory(utf8);
            return truncated;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(MemoryMarshal.AsBytes(span.AsSpan()));
            if (normalized is not null)
            {
                CryptographicOperations.ZeroMemory(MemoryMarshal.AsBytes(normalized.AsSpan()));
            }
        }
    }

    /// <summary>A revision-2-to-4 password: PDFDocEncoding when every character fits there, otherwise Latin-1, truncated to 32 bytes.</summary>
    public static byte[] LegacyPassword(ReadOnlySpan<char> password)
    {
        if (!PdfDocEncoding.TryEncode(password, out byte[] latin))
        {
            latin = Secret<byte>(Encoding.Latin1.GetByteCount(password));
            Encoding.Latin1.GetBytes(password, latin);
        }
        if (latin.Length <= 32)
        {
            return latin;
        }
        byte[] truncated = latin.AsSpan(0, 32).ToArray();
        CryptographicOperations.ZeroMemory(latin);
        return truncated;
    }

    /// <summary>Pinned storage for secrets, which the callers zero after use.</summary>
    private static char[] Secret(int length) => Secret<char>(length);

    private static T[] Secret<T>(int length) where T : unmanaged =>
        length == 0 ? [] : GC.AllocateArray<T>(length, pinned: true);

    /// <summary>The RC4-40/-128 file key of 32000-1 Algorithm 2; the first n bytes of the result are the key.</summary>
    public static byte[] LegacyFileKey(StandardParameters p, ReadOnlySpan<byte> password)
    {
        byte[] padded = Pad(password);
        byte[] input = new byte[32 + 32 + 4 + p.FirstId.Length + 4];
        padded.CopyTo(input, 0);
        p.Owner.AsSpan(0, Math.Min(32, p.Owner.Length)).CopyTo(input.AsSpan(32));
        BinaryPrimitives.WriteInt32LittleEndian(input.AsSpan(64), p.P);
        p.FirstId.CopyTo(input, 68);
        int length = 68 + p.FirstId.Length;
        // R >= 4 with metadata left unencrypted appends FFFFFFFF when generating the key (Algorithm 2 step g).
        if (p.Revision >= 4 && !p.EncryptMetadata)
        {
            input[length++] = input[length++] = input[length++] = input[length++] = 0xFF;
        }
        int n = p.Revision == 2 ? 5 : p.KeyBytes;
        byte[] key = Crypto.Md5(input.AsSpan(0, length));
        if (p.Revision >= 3)
        {
            for (int i = 0; i < 50; i++)
            {
                key = Crypto.Md5(key.AsSpan(0, n));
            }
        }
        CryptographicOperations.ZeroMemory(input);
        CryptographicOperations.ZeroMemory(padded);
        return key.AsSpan(0, n).ToArray();
    }

    /// <summary>The 32-byte value Algorithm 2 produces for the U entry, for comparison against the dictionary's.</summary>
    public static byte[] LegacyUserValue(StandardParameters p, ReadOnlySpan<byte> key)
    {
        if (p.Revision == 2)
        {
            return Rc4.Apply(key, Padding);
        }
        byte[] input = new byte[32 + p.FirstId.Length];
        Padding.CopyTo(input);
        p.FirstId.CopyTo(input, 32);
        byte[] value = Rc4.Apply(key, Crypto.Md5(input));
        Span<byte> round = stackalloc byte[key.Length];
        for (int i = 1; i <= 19; i++)
        {
            for (int j = 0; j < key.Length; j++)
            {
                round[j] = (byte)(key[j] ^ i);
            }
            Rc4.Apply(round, value, value);
        }
        round.Clear();
        byte[] u = new byte[32];
        value.CopyTo(u, 0);
        return u;
    }

    /// <summary>The RC4 key Algorithm 3 derives from the owner password, which Algorithm 7 also uses to decrypt the O entry.</summary>
    public static byte[] LegacyOwnerRc4Key(StandardParameters p, ReadOnlySpan<byte> ownerPassword)
    {
        byte[] padded = Pad(ownerPassword);
        byte[] hash = Crypto.Md5(padded);
        if (p.Revision >= 3)
        {
            for (int i = 0; i < 50; i++)
            {
                hash = Crypto.Md5(hash);
            }
        }
        CryptographicOperations.ZeroMemory(padded);
        return hash.AsSpan(0, p.Revision == 2 ? 5 : p.KeyBytes).ToArray();
    }

    private static byte[]? AuthenticateUserLegacy(StandardParameters p, ReadOnlySpan<byte> password)
    {
        byte[] key = LegacyFileKey(p, password);
        byte[] computed = LegacyUserValue(p, key);
        int compare = p.Revision == 2 ? 32 : 16;
        bool ok = p.User.Length >= compare
            && CryptographicOperations.FixedTimeEquals(computed.AsSpan(0, compare), p.User.AsSpan(0, compare));
        CryptographicOperations.ZeroMemory(computed);
        if (ok)
        {
            return key;
        }
        CryptographicOperations.ZeroMemory(key);
        return null;
    }

    private static byte[]? AuthenticateOwnerLegacy(StandardParameters p, ReadOnlySpan<byte> password)
    {
        if (p.Owner.Length < 32)
        {
            return null;
        }
        byte[] rc4Key = LegacyOwnerRc4Key(p, password);
        byte[] userPassword = p.Owner.AsSpan(0, 32).ToArray();
        if (p.Revision == 2)
        {
            Rc4.Apply(rc4Key, userPassword, userPassword);
        }
        else
        {
            Span<byte> round = stackalloc byte[rc4Key.Length];
            for (int i = 19; i >= 0; i--)
            {
                for (int j = 0; j < rc4Key.Length; j++)
                {
                    round[j] = (byte)(rc4Key[j] ^ i);
                }
                Rc4.Apply(round, userPassword, userPassword);
            }
            round.Clear();
        }
        CryptographicOperations.ZeroMemory(rc4Key);
        byte[]? fileKey = AuthenticateUserLegacy(p, userPassword);
        CryptographicOperations.ZeroMemory(userPassword);
        return fileKey;
    }

    private static byte[]? AuthenticateUserModern(StandardParameters p, ReadOnlySpan<byte> password)
    {
        if (p.User.Length < 48 || p.UserKey.Length < 32)
        {
            return null;
        }
        byte[] check = Hash(password, p.User.AsSpan(32, 8), default, p.Revision, p.Aes);
        bool ok = CryptographicOperations.FixedTimeEquals(check, p.User.AsSpan(0, 32));
        CryptographicOperations.ZeroMemory(check);
        if (!ok)
        {
            return null;
        }
        byte[] key = Hash(password, p.User.AsSpan(40, 8), default, p.Revision, p.Aes);
        byte[] fileKey = Crypto.AesCbcDecrypt(key, new byte[16], p.UserKey.AsSpan(0, 32), PaddingMode.None, p.Aes);
        CryptographicOperations.ZeroMemory(key);
        return fileKey;
    }

    private static byte[]? AuthenticateOwnerModern(StandardParameters p, ReadOnlySpan<byte> password)
    {
        if (p.Owner.Length < 48 || p.User.Length < 48 || p.OwnerKey.Length < 32)
        {
            return null;
        }
        // The U string is part of the owner hash input.
        var u = (ReadOnlySpan<byte>)p.User.AsSpan(0, 48);
        byte[] check = Hash(password, p.Owner.AsSpan(32, 8), u, p.Revision, p.Aes);
        bool ok = CryptographicOperations.FixedTimeEquals(check, p.Owner.AsSpan(0, 32));
        CryptographicOperations.ZeroMemory(check);
        if (!ok)
        {
            return null;
        }
        byte[] key = Hash(password, p.Owner.AsSpan(40, 8), u, p.Revision, p.Aes);
        byte[] fileKey = Crypto.AesCbcDecrypt(key, new byte[16], p.OwnerKey.AsSpan(0, 32), PaddingMode.None, p.Aes);
        CryptographicOperations.ZeroMemory(key);
        return fileKey;
    }

    /// <summary>The password padded to 32 bytes with the padding string of 32000-1 Algorithm 2 step a.</summary>
    internal static byte[] Pad(ReadOnlySpan<byte> password)
    {
        byte[] padded = new byte[32];
        int length = Math.Min(32, password.Length);
        password[..length].CopyTo(padded);
        Padding[..(32 - length)].CopyTo(padded.AsSpan(length));
        return padded;
    }

    private static bool IsNonAsciiSpace(char c) => c is '\u00A0' or '\u1680' or >= '\u2000' and <= '\u200B' or '\u202F' or '\u205F' or '\u3000';

    /// <summary>SASLprep table B.1, the code points that map to nothing at all; the non-ASCII Space Characters are handled separately, as RFC 4013 instructs.</summary>
    private static bool IsMappedToNothing(char c) =>
        c is '\u00AD' or '\u034F' or '\u1806' or >= '\u180B' and <= '\u180D' or >= '\u200C' and <= '\u200D' or '\u2060'
            or >= '\uFE00' and <= '\uFE0F' or '\uFEFF';

    /// <summary>The first 32 bytes of a hash buffer, which is zeroed.</summary>
    internal static byte[] FirstKeyBytes(byte[] k)
    {
        byte[] key = k.AsSpan(0, 32).ToArray();
        CryptographicOperations.ZeroMemory(k);
        return key;
    }
}
