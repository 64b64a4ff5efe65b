using System.Buffers;
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Garrarix.Pdf.Objects;

namespace Garrarix.Pdf.Security;

/// <summary>
/// The cipher context of an encrypted document: the standard security handler or the public-key
/// handler. It is constructed through <see cref="Open"/> for a document being read, or through
/// <see cref="Create"/> for a document being written.
/// </summary>
/// <remarks>
/// The RC4 and AES-128 keys depend on the object that holds the data, so every operation takes
/// the object's reference.
/// </remarks>
internal sealed class PdfSecurityHandler
{
    private static readonly PdfName V = PdfName.Of("V"), R = PdfName.Of("R");
    private static readonly PdfName CF = PdfName.Of("CF"), Cfm = PdfName.Of("CFM");
    private static readonly PdfName StmF = PdfName.Of("StmF"), StrF = PdfName.Of("StrF"), Eff = PdfName.Of("EFF");
    private static readonly PdfName SubFilter = PdfName.Of("SubFilter");
    private static readonly PdfName Recipients = PdfName.Of("Recipients");
    private static readonly PdfName EncryptMetadataKey = PdfName.Of("EncryptMetadata");
    private static readonly PdfName Identity = PdfName.Of("Identity");
    private static readonly PdfName NameKey = PdfName.Of("Name");
    private static readonly PdfName EmbeddedFile = PdfName.Of("EmbeddedFile");
    private static readonly PdfName ByteRange = PdfName.Of("ByteRange");
    private static readonly PdfName Sig = PdfName.Of("Sig");
    private static readonly PdfName DocTimeStamp = PdfName.Of("DocTimeStamp");

    private readonly byte[] _key;
    private readonly Dictionary<PdfName, CryptMethod> _filters;
    private readonly CryptMethod _strings, _streams, _embedded;
    private readonly bool _encryptMetadata;
    private readonly AesCipherFactory _aesFactory;

    // The AES cipher of the file key. It is created once and then reused.
    private AesCipher? _aes;
    /// <summary>
    /// This lock guards _aes and every use of it.
    /// </summary>
    private readonly object _cipherLock = new();

    // Holds the stored image of each stream whose embedded-file method differs from its own
    // method, so that AsEmbeddedFile can decrypt it again with that method.
    private readonly ConditionalWeakTable<PdfStream, PdfStream> _stored = new();

    private PdfSecurityHandler(byte[] key, Dictionary<PdfName, CryptMethod> filters, CryptMethod strings,
        CryptMethod streams, CryptMethod embedded, bool encryptMetadata, PdfDictionary dictionary,
        AesCipherFactory? aesFactory)
    {
        // Without a factory, the default AES implementation is used.
        _aesFactory = aesFactory ?? AesCipher.Create;
        _key = key;
        _filters = filters;
        _strings = strings;
        _streams = streams;
        _embedded = embedded;
        _encryptMetadata = encryptMetadata;
        Dictionary = dictionary;
    }

    /// <summary>The encryption dictionary this handler was opened with or created for.</summary>
    public PdfDictionary Dictionary { get; }

    /// <summary>
    /// Reads the encryption dictionary. If the file was opened with the matching credentials, it
    /// returns the handler that reads the document. The returned <paramref name="info"/> is filled
    /// in either way. A handler kind this library does not implement is reported too, with
    /// <see cref="PdfSecurityInfo.IsUnlocked"/> left false, so the caller can say what it could
    /// not do.
    /// </summary>
    /// <param name="dictionary">The file's encryption dictionary.</param>
    /// <param name="firstId">The first element of the trailer's ID array, or empty when the trailer has none.</param>
    /// <param name="report">Receives the warnings raised along the way, for example a /Perms mismatch.</param>
    /// <returns>The handler, or null when no credential for the file was given.</returns>
    public static PdfSecurityHandler? Open(PdfDictionary dictionary, byte[] firstId, PdfOpenOptions options,
        out PdfSecurityInfo info, Action<string> report)
    {
        var handler = dictionary.GetName(PdfName.Filter)?.ToString() ?? "";
        var kind = handler switch
        {
            "Standard" => PdfSecurityHandlerKind.Standard,
            "Adobe.PubSec" => PdfSecurityHandlerKind.PublicKey,
            _ => PdfSecurityHandlerKind.Unknown
        };

        // Only the standard handler has a revision. For the public-key handler it is 0.
        int version = dictionary.GetInt(V, 0), revision = kind == PdfSecurityHandlerKind.Standard ? dictionary.GetInt(R, 0) : 0;
        // Identity always maps to None, so a missing /StmF, /StrF or /EFF resolves without /CF.
        var filters = new Dictionary<PdfName, CryptMethod> { [Identity] = CryptMethod.None };
        PdfDictionary? cryptFilter = null;

        var supported = true;
        int keyBits;
        CryptMethod strings, streams, embedded;

        if (version is 1 or 2)
        {
            // Version 1 fixes the key at 40 bits. Version 2 reads /Length, with 40 as the default.
            keyBits = version == 1 ? 40 : dictionary.GetInt(PdfName.Length, 40);
            streams = strings = embedded = CryptMethod.Rc4;
        }
        else if (version is 4 or 5)
        {
            keyBits = version == 5 ? 256 : 128;
            ReadCryptFilters(dictionary, filters, ref supported);

            var stmF = dictionary.GetName(StmF) ?? Identity;
            var strF = dictionary.GetName(StrF) ?? Identity;
            // The embedded-file filter defaults to the stream filter.
            var eff = dictionary.GetName(Eff) ?? stmF;

            strings = Lookup(filters, strF, ref supported);
            streams = Lookup(filters, stmF, ref supported);
            embedded = Lookup(filters, eff, ref supported);

            cryptFilter = DefaultCryptFilter(dictionary, filters);

            // In version 4 without AES-128, the key length comes from /Length. It is 128 bits
            // by default.
            if (version == 4 && strings != CryptMethod.AesV2 && streams != CryptMethod.AesV2
                && embedded != CryptMethod.AesV2)
                keyBits = dictionary.GetInt(PdfName.Length, 128);
        }
        else
        {
            // Any other version is reported as unsupported. With a key length of 0, every method
            // is None.
            keyBits = 0;
            strings = streams = embedded = CryptMethod.None;
            supported = false;
        }

        // A combination of version, revision, key length and methods that does not fit together
        // is not supported.
        if (!IsConsistent(kind, version, revision, keyBits, strings, streams, embedded))
            supported = false;

        // The metadata is encrypted unless an explicit false says otherwise. The default crypt
        // filter's entry takes precedence over the one in the encryption dictionary.
        var encryptMetadata = (cryptFilter?.Get(EncryptMetadataKey)
            ?? dictionary.Get(EncryptMetadataKey)) is not PdfBoolean { Value: false };

        // These values are reported whether or not the file can be opened.
        var attachmentsOnly = strings == CryptMethod.None && streams == CryptMethod.None && embedded != CryptMethod.None;

        // The reported algorithm comes from the stream method, or the embedded-file method, or
        // else the string method.
        CryptMethod method;
        if (streams != CryptMethod.None) method = streams;
        else method = embedded != CryptMethod.None ? embedded : strings;

        var legacy = method switch
        {
            CryptMethod.Rc4 => PdfEncryptionAlgorithm.Rc4,
            CryptMethod.AesV2 => PdfEncryptionAlgorithm.Aes128,
            CryptMethod.AesV3 => PdfEncryptionAlgorithm.Aes256,
            _ => PdfEncryptionAlgorithm.Unknown
        };

        info = new PdfSecurityInfo(kind, handler, version, revision, legacy, keyBits, encryptMetadata,
            attachmentsOnly);

        // Before unlocking, the reported permissions are the ones /P grants. The public-key
        // handler reports none until a recipient opens the file.
        info.Permissions = kind == PdfSecurityHandlerKind.Standard
            ? StandardSecurity.FromP(dictionary.GetInt(PdfName.Of("P"), -1), revision)
            : PdfPermissions.None;

        // For a handler kind that is not recognised, any credential counts. When no credential was
        // given, the refusals below return null rather than throw, so the caller still receives
        // info.
        var hasCredentials = kind switch
        {
            PdfSecurityHandlerKind.Standard => options.HasPassword,
            PdfSecurityHandlerKind.PublicKey => options.HasCertificate,
            _ => options.HasPassword || options.HasCertificate
        };

        // A handler this library does not implement: /Filter names another handler, or the
        // combination of method, key length and revision cannot be read. It is reported as
        // unsupported, not as a wrong password.
        if (kind == PdfSecurityHandlerKind.Unknown || !supported
            || (kind == PdfSecurityHandlerKind.Standard && revision is < 2 or > 6))
        {
            // Without credentials, the caller gets null and info, not an exception.
            if (!hasCredentials) return null;
            throw new PdfEncryptionException(
                $"The file is encrypted with a handler this library does not implement ({info}).",
                PdfEncryptionError.Unsupported);
        }

        // The legacy check comes after the support check, so a file that is unsupported is never
        // reported as legacy.
        if (info.IsLegacy && !options.AllowLegacyEncryption)
        {
            if (!hasCredentials) return null;
            throw new PdfEncryptionException(
                $"The file uses deprecated encryption ({info}). Set PdfOpenOptions.AllowLegacyEncryption to read it anyway.",
                PdfEncryptionError.LegacyEncryptionNotAllowed);
        }

        // The information above is filled in even when no cipher is available.
        if (!PdfEncryptionFeature.IsSupported)
        {
            if (!hasCredentials) return null;
            throw PdfEncryptionFeature.Unavailable();
        }

        byte[] key;
        bool fullAccess;
        PdfPermissions permissions;

        if (kind == PdfSecurityHandlerKind.Standard)
        {
            // A key length of 128 bits gives 16 key bytes, and of 256 bits gives 32. Any entry
            // that is missing becomes an empty array.
            var parameters = new StandardParameters(revision, Bytes(dictionary, "O"), Bytes(dictionary, "U"),
                Bytes(dictionary, "OE"), Bytes(dictionary, "UE"), Bytes(dictionary, "Perms"),
                dictionary.GetInt(PdfName.Of("P"), -1), keyBits / 8, firstId, encryptMetadata, options.AesFactory);

            var fileKey = StandardSecurity.Authenticate(parameters, options.PasswordSpan, out fullAccess);
            if (fileKey is null)
            {
                if (!hasCredentials) return null;
                throw new PdfEncryptionException(
                    "The password is neither the user nor the owner password of the file.",
                    PdfEncryptionError.WrongPassword);
            }

            // The document uses the key that opened it.
            key = fileKey;
            permissions = StandardSecurity.FromP(parameters.P, revision);

            // When /Perms disagrees with /P, only the permissions that both grant apply.
            if (revision >= 5 && !StandardSecurity.PermsMatch(parameters, key))
            {
                if (StandardSecurity.TryReadPerms(parameters, key, out var denied, out _))
                {
                    permissions &= StandardSecurity.FromP(denied, revision);
                    report("The /Perms entry does not match /P and /EncryptMetadata; only the permissions both grant apply.");
                }
                else report("The /Perms entry does not decrypt to a permission block; /P is used.");
            }

            // Owner access overrides both /P and /Perms.
            if (fullAccess) permissions = PdfPermissions.All;
        }
        else
        {
            // Without a certificate, the public-key handler stops here and info stays locked, even
            // when ExternalRecipients is set.
            if (!options.HasCertificate) return null;

            if (!PdfEncryptionFeature.IsCertificateSupported)
                throw PdfEncryptionFeature.CertificatesUnavailable();

            var list = RecipientList(cryptFilter?.Get(Recipients) ?? dictionary.Get(Recipients));

            byte[]? matched;

            if (options.ExternalRecipients != null)
            {
                matched = options.ExternalRecipients(list);
                if (matched == null) throw new PdfEncryptionException(
                    "The key is not the private key of one of the file's recipients.", PdfEncryptionError.NotARecipient);
            }
            else
            {
                if (OperatingSystem.IsBrowser()) throw PdfEncryptionFeature.CertificatesUnavailable();

                matched = PublicKeySecurity.Open(list, options.Certificate!);
                if (matched == null) throw new PdfEncryptionException(
                    $"The certificate '{SubjectOf(options.Certificate!)}' is not one of the file's recipients.",
                    PdfEncryptionError.NotARecipient);
            }

            // The decrypted recipient content must be a seed, or a seed followed by permissions.
            if (!PublicKeySecurity.IsRecipientContentLength(matched.Length))
            {
                // The recipient content holds the seed, so it is zeroed before every throw as well
                // as after use.
                CryptographicOperations.ZeroMemory(matched);
                throw new PdfEncryptionException(
                    "The recipient structure holds neither a seed nor a seed and permissions.", PdfEncryptionError.Unsupported);
            }

            // A 20-byte content is the seed alone.
            if (matched.Length == 20 && dictionary.GetName(SubFilter)?.ToString() != "adbe.pkcs7.s3")
            {
                CryptographicOperations.ZeroMemory(matched);
                throw new PdfEncryptionException(
                    "The recipient structure holds a seed without permissions, which only /SubFilter /adbe.pkcs7.s3 allows.", PdfEncryptionError.Unsupported);
            }

            // The seed is the first 20 bytes of the recipient content. Before version 4, the 0xFF
            // bytes are never hashed, whatever /EncryptMetadata says.
            key = PublicKeyFileKey(matched.AsSpan(0, 20), list, method,
                version < 4 || encryptMetadata, keyBits / 8);

            // Bytes 20 to 23 hold the permissions as a big-endian 32-bit integer. They are read
            // with the bit rules of revision 3. Content holding only a seed grants every
            // permission.
            permissions = matched.Length != 20
                ? StandardSecurity.FromP(BinaryPrimitives.ReadInt32BigEndian(matched.AsSpan(20)), 3)
                : PdfPermissions.All;
            fullAccess = permissions == PdfPermissions.All;

            CryptographicOperations.ZeroMemory(matched);
        }

        info.IsUnlocked = true;
        info.HasOwnerAccess = fullAccess;
        info.Permissions = permissions;

        return new PdfSecurityHandler(key, filters, strings, streams, embedded, encryptMetadata, dictionary, options.AesFactory);
    }

    /// <summary>
    /// Returns a copy of this handler that has the same key, filters and methods and carries
    /// another encryption dictionary.
    /// </summary>
    public PdfSecurityHandler Rebind(PdfDictionary dictionary) => new(
        [.. _key],
        new Dictionary<PdfName, CryptMethod>(_filters),
        _strings, _streams, _embedded, _encryptMetadata, dictionary, _aesFactory);

    /// <summary>
    /// Creates a handler for writing a new document. The keys are fresh and the data is encrypted
    /// with AES-256. The handler also carries the encryption dictionary that the writer puts in the
    /// trailer.
    /// </summary>
    public static PdfSecurityHandler Create(PdfEncryption encryption)
    {
        if (!PdfEncryptionFeature.IsSupported) throw PdfEncryptionFeature.Unavailable();

        // The name of the default crypt filter depends on the handler. This same name is used for
        // /StmF and /StrF.
        var stdCf = PdfName.Of(encryption.Kind == PdfSecurityHandlerKind.Standard ? "StdCF" : "DefaultCryptFilter");
        var filters = new Dictionary<PdfName, CryptMethod> { [Identity] = CryptMethod.None, [stdCf] = CryptMethod.AesV3 };

        if (encryption.Kind == PdfSecurityHandlerKind.Standard)
        {
            var (dict, fileKey) = StandardSecurity.CreateRevision6(encryption);
            // With attachments-only encryption, strings and streams are left in the clear and only
            // embedded files use AES-256.
            var method = encryption.AttachmentsOnly ? CryptMethod.None : CryptMethod.AesV3;

            return new PdfSecurityHandler(fileKey, filters, method, method, CryptMethod.AesV3,
                encryption.EncryptMetadata, dict, encryption.AesFactory);
        }

        if (!PdfEncryptionFeature.IsCertificateSupported)
            throw PdfEncryptionFeature.CertificatesUnavailable();

        byte[] seed;
        List<byte[]> recipients;

        if (encryption.Prebuilt is { } prebuilt)
        {
            // These are copies, so zeroing the seed leaves the caller's array intact. The
            // recipient arrays themselves are shared.
            seed = [.. prebuilt.Seed];
            recipients = [.. prebuilt.Recipients];
        }
        else
        {
            if (OperatingSystem.IsBrowser()) throw PdfEncryptionFeature.CertificatesUnavailable();
            seed = Crypto.Random(20);

            recipients = encryption.Recipients.Select(r =>
                PublicKeySecurity.CreateRecipient(r, seed, encryption.KeyTransport)).ToList();
        }

        // The key must be derived before the seed is zeroed. For a prebuilt seed, the zeroing
        // touches only the copy made above.
        var key = PublicKeyFileKey(seed, recipients, CryptMethod.AesV3, encryption.EncryptMetadata, 32);
        CryptographicOperations.ZeroMemory(seed);

        var transport = PdfName.Of("AESV3");

        var cryptFilter = new PdfDictionary
        {
            [PdfName.Type] = PdfName.Of("CryptFilter"),
            [Cfm] = transport,
            [PdfName.Of("AuthEvent")] = PdfName.Of("DocOpen"),
            [PdfName.Length] = PdfInteger.Of(32),
            [Recipients] = new PdfArray(recipients.Select(r => PdfString.Wrap(r, true))),
            [EncryptMetadataKey] = encryption.EncryptMetadata ? PdfBoolean.True : PdfBoolean.False,
        };
        
        var dictionary = new PdfDictionary
        {
            [PdfName.Filter] = PdfName.Of("Adobe.PubSec"),
            [SubFilter] = PdfName.Of("adbe.pkcs7.s5"),
            [V] = PdfInteger.Of(5),
            [PdfName.Length] = PdfInteger.Of(256),
            [CF] = new PdfDictionary { [stdCf] = cryptFilter },
            [StmF] = stdCf,
            [StrF] = stdCf,
            [EncryptMetadataKey] = encryption.EncryptMetadata ? PdfBoolean.True : PdfBoolean.False,
        };

        return new PdfSecurityHandler(key, filters, CryptMethod.AesV3, CryptMethod.AesV3, CryptMethod.AesV3,
            encryption.EncryptMetadata, dictionary, encryption.AesFactory);
    }

    // -- String and stream routing ---------------------------------------------------------------

    /// <summary>
    /// Decrypts a value loaded from an indirect object. This covers strings, the strings inside
    /// dictionaries and arrays, and the data of streams. Signatures keep their /Contents strings as
    /// stored.
    /// </summary>
    public PdfObject DecryptObject(PdfObject value, PdfObjectId id, Action<string>? report = null)
    {
        switch (value)
        {
            case PdfString text:
                return DecryptString(text, id, report);

            case PdfStream stream:
            {
                DecryptContainer(stream.Dictionary, id, report);

                var method = StreamMethod(stream.Dictionary);
                var cryptFilter = HasCryptFilter(stream.Dictionary);
                // When nothing is enciphered and there is no Crypt filter, the stream is returned
                // as it is. A stream whose /Filter starts with Crypt is rebuilt with that flag
                // passed.
                if (method == CryptMethod.None)
                {
                    if (!cryptFilter) return stream;
                    return stream.IsDeferred
                        ? new PdfStream(stream.Dictionary, stream.Deferred, stream.Decoder, stream.SourceOffset, true)
                        : new PdfStream(stream.Dictionary, stream.RawData, stream.Decoder, stream.SourceOffset, true);
                }

                // This is the method the document gives to embedded files, when it differs from
                // the stream's own method.
                var embedded = StreamMethod(stream.Dictionary, embeddedFile: true);
                // The stored image is only needed when a second, enciphering method could apply to
                // this stream.
                var embeddedDiffers = embedded != method && embedded != CryptMethod.None;

                PdfStream decrypted;
                try
                {
                    decrypted = DecryptStream(method, id, stream, cryptFilter);
                }
                catch (CryptographicException) when (embeddedDiffers && report != null
                    && IsEmbeddedFileData(embedded, id, stream))
                {
                    _stored.AddOrUpdate(stream, stream);
                    return stream;
                }
                catch (CryptographicException error) when (embeddedDiffers && report != null)
                {
                    report($"The data of stream {id} cannot be decrypted ({error.Message}); kept as stored.");
                    _stored.AddOrUpdate(stream, stream);
                    return stream;
                }
                catch (CryptographicException error) when (report != null)
                {
                    report($"The data of stream {id} cannot be decrypted ({error.Message}); kept as stored.");
                    return stream;
                }

                // The decrypted stream is mapped to its stored image so that AsEmbeddedFile can
                // decipher the original bytes again with the embedded-file method. The table does
                // not keep the decrypted stream alive.
                if (embeddedDiffers) _stored.AddOrUpdate(decrypted, stream);
                return decrypted;
            }

            case PdfDictionary or PdfArray:
                DecryptContainer(value, id, report);
                return value;

            default:
                return value;
        }
    }

    private static bool HasCryptFilter(PdfDictionary dictionary)
    {
        var filter = dictionary.Get(PdfName.Filter);
        // Only the first filter in a /Filter array is checked for Crypt.
        var first = (filter as PdfArray)is { Count: > 0 } array ? array.Get(0) : filter;
        return PdfName.Crypt.Equals(first as PdfName);
    }

    private bool IsEmbeddedFileData(CryptMethod embedded, PdfObjectId id, PdfStream stream)
    {
        try
        {
            // This is a trial decryption, whose output is zeroed straight away. Only a
            // CryptographicException counts as a failure.
            if (ReadsInPlace(stream))
                DecryptingStreamData.Open(this, embedded, id, stream.Deferred!);
            else
                CryptographicOperations.ZeroMemory(Decrypt(embedded, id, stream.RawData.Span));
            return true;
        }
        catch (CryptographicException) { return false; }
    }

    /// <summary>
    /// Encrypts the strings a value holds, in a copy, for writing into the given indirect object.
    /// The /Contents string of a signature is left as it is.
    /// </summary>
    public PdfObject EncryptValue(PdfObject value, PdfObjectId id)
    {
        if (_strings == CryptMethod.None) return value; // attachments-only encryption leaves strings in the clear
        return EncryptCopy(value, id, 0, false);
    }

    /// <summary>Encrypts the data of a stream of the given dictionary with the method it names.</summary>
    public byte[] EncryptStreamData(PdfDictionary dictionary, PdfObjectId id, ReadOnlySpan<byte> data)
        => Encrypt(StreamMethod(dictionary), id, data);

    /// <summary>Encrypts the data of an object stream.</summary>
    public byte[] EncryptObjectStream(PdfObjectId id, ReadOnlySpan<byte> data)
        => Encrypt(_streams, id, data);

    /// <summary>
    /// Returns the length of <paramref name="length"/> bytes once they are enciphered. The AES
    /// methods add a 16-byte initialisation vector and PKCS#7 padding. The padding adds a full block
    /// to data whose length is a multiple of sixteen.
    /// </summary>
    public static long EncryptedLength(CryptMethod method, long length)
        => method is CryptMethod.AesV2 or CryptMethod.AesV3
            ? 16 + (length / 16 + 1) * 16   // IV, then every block including a padding-only one
            : length;

    /// <summary>
    /// Opens an encryptor for streams of the given method. Its output goes to
    /// <paramref name="output"/>: the ciphertext, which follows the IV for the AES methods.
    /// </summary>
    public StreamEncryptor OpenEncryptor(CryptMethod method, PdfObjectId id, IBufferWriter<byte> output)
    {
        // The key array is zeroed once the encryptor is built, whether or not building it throws.
        var key = CipherKey(method, id);
        try
        {
            return method == CryptMethod.Rc4 ? StreamEncryptor.ForRc4(key, output) : StreamEncryptor.ForAes(key, output, _aesFactory);
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    /// <summary>The method for the given stream dictionary.</summary>
    public CryptMethod StreamMethod(PdfDictionary dictionary) => StreamMethod(dictionary, false);

    /// <summary>Whether the method the document gives to embedded files differs from the stream method.</summary>
    public bool EmbeddedFilesDiffer => _embedded != _streams;

    /// <summary>
    /// Returns the method for the given stream dictionary. A Crypt filter in /Filter names one.
    /// Cross-reference streams are not encrypted, and neither is metadata without
    /// /EncryptMetadata. Embedded files take the document's embedded-file method.
    /// </summary>
    public CryptMethod StreamMethod(PdfDictionary dictionary, bool embeddedFile)
    {
        var type = dictionary.GetName(PdfName.Type);
        // This is checked before the Crypt filter, so a cross-reference stream is never
        // enciphered, even when its /Filter names Crypt.
        if (PdfName.XRef.Equals(type)) return CryptMethod.None;

        var filter = dictionary.Get(PdfName.Filter);
        if (PdfName.Crypt.Equals((filter is PdfArray { Count: > 0 } f ? f.Get(0) : filter) as PdfName))
        {
            var parms = dictionary.Get(PdfName.DecodeParms);
            var first = (parms is PdfArray { Count: > 0 } p ? p.Get(0) : parms) as PdfDictionary;
            // A Crypt filter without a /Name in its first /DecodeParms entry means Identity, which
            // enciphers nothing.
            var name = first?.GetName(NameKey) ?? Identity;
            // An unknown crypt filter name falls back to the document's stream method.
            return _filters.TryGetValue(name, out var method) ? method : _streams;
        }

        // This comes after the Crypt filter check, so an explicit Crypt filter on metadata still
        // applies when /EncryptMetadata is false.
        if (!_encryptMetadata && PdfName.Metadata.Equals(type)) return CryptMethod.None;
        // The embedded-file method applies when the caller asks for it or when /Type is
        // EmbeddedFile.
        if (!embeddedFile && !EmbeddedFile.Equals(type)) return _streams;
        return _embedded;
    }

    // -- Encipherment and decipherment of whole contents -----------------------------------------

    /// <summary>
    /// Decrypts an embedded file with the method the document gives embedded files, when that
    /// method differs from the stream's own. Any other stream passes through unchanged.
    /// </summary>
    public PdfStream AsEmbeddedFile(PdfStream stream, PdfObjectId id)
    {
        var method = StreamMethod(stream.Dictionary);
        var embedded = StreamMethod(stream.Dictionary, embeddedFile: true);
        if (method == embedded || embedded == CryptMethod.None) return stream;

        // The stream method enciphers nothing, so the data is still as stored and can be
        // deciphered directly.
        if (method == CryptMethod.None)
            return DecryptStream(embedded, id, stream, HasCryptFilter(stream.Dictionary));

        // The stream's own method has already deciphered this data. Only the stored image recorded
        // by DecryptObject can be deciphered again. Without one, the stream is returned unchanged.
        return _stored.TryGetValue(stream, out var image)
            ? DecryptStream(embedded, id, image, HasCryptFilter(stream.Dictionary))
            : stream;
    }

    private PdfStream DecryptStream(CryptMethod method, PdfObjectId id, PdfStream stored, bool cryptFilter)
        => ReadsInPlace(stored)
            ? new PdfStream(stored.Dictionary, DecryptingStreamData.Open(this, method, id, stored.Deferred!),
                stored.Decoder, stored.SourceOffset, cryptFilter)
            : new PdfStream(stored.Dictionary, Decrypt(method, id, stored.RawData.Span), stored.Decoder,
                stored.SourceOffset, cryptFilter);

    /// <summary>
    /// Whether the stream's data is deferred and can be read at a given position, rather than
    /// copied.
    /// </summary>
    private static bool ReadsInPlace(PdfStream? stream) => stream is { IsDeferred: true, Deferred.CanReadAt: true };

    /// <summary>
    /// Returns the key a stream encryptor uses: a copy of the file key for AESV3, or otherwise the
    /// object key derived from it.
    /// </summary>
    internal byte[] CipherKey(CryptMethod method, PdfObjectId id)
        => method == CryptMethod.AesV3 ? [.. _key] : ObjectKey(method, id);

    /// <summary>Deciphers the given data with the given method.</summary>
    public byte[] Decrypt(CryptMethod method, PdfObjectId id, ReadOnlySpan<byte> data)
    {
        switch (method)
        {
            case CryptMethod.None:
                return data.ToArray();

            case CryptMethod.Rc4:
            {
                var key = ObjectKey(method, id);
                var result = Rc4.Apply(key, data);
                CryptographicOperations.ZeroMemory(key);
                return result;
            }

            default:
                // Data that is empty after the length prefix stays empty.
                if (data.Length == 0) return [];

                if (data.Length < 16)
                    throw new CryptographicException($"AES data of {data.Length} bytes is shorter than its initialisation vector.");

                // The data is only an initialisation vector, so the content is empty.
                if (data.Length == 16) return [];

                return AesDecrypt(method, id, data[..16], data[16..]);
        }
    }

    /// <summary>Enciphers the given data with the given method.</summary>
    public byte[] Encrypt(CryptMethod method, PdfObjectId id, ReadOnlySpan<byte> data)
    {
        switch (method)
        {
            case CryptMethod.None:
                return data.ToArray();

            case CryptMethod.Rc4:
            {
                var key = ObjectKey(method, id);
                var result = Rc4.Apply(key, data);
                CryptographicOperations.ZeroMemory(key);
                return result;
            }

            default:
                return AesEncrypt(method, id, data);
        }
    }

    // -- Internals --------------------------------------------------------------------------------

    private static bool IsConsistent(PdfSecurityHandlerKind kind, int version, int revision, int keyBits,
        CryptMethod strings, CryptMethod streams, CryptMethod embedded)
    {
        // Every key length is a whole number of bytes; anything else is a damaged dictionary.
        if (keyBits % 8 != 0) return false;

        // 256-bit AES belongs to version 5 alone.
        if ((strings == CryptMethod.AesV3 || streams == CryptMethod.AesV3 || embedded == CryptMethod.AesV3) && version != 5)
            return false;

        // Version 5 requires a 256-bit key, and for the standard handler revision 5 or 6.
        if (version == 5)
            return keyBits == 256 && (kind != PdfSecurityHandlerKind.Standard || revision is 5 or 6);

        if (keyBits < 40 || keyBits > 128) return false; // RC4 and AES-128 keys run from 40 to 128 bits
        if (kind != PdfSecurityHandlerKind.Standard) return true; // the public-key handler takes any length in that range

        // For example, revision 2 with /Length 128 is not consistent, while revision 3 accepts 40
        // to 128 bits in whole bytes.
        return revision switch
        {
            2 => keyBits == 40, // revision 2 knows only 40-bit keys
            3 or 4 => true,
            _ => false
        };
    }

    /// <summary>
    /// This returns None so the caller can go on and fill in the rest of info.
    /// </summary>
    private static CryptMethod Unsupported(ref bool supported) { supported = false; return CryptMethod.None; }

    private static CryptMethod Lookup(Dictionary<PdfName, CryptMethod> filters, PdfName name, ref bool supported)
        => filters.TryGetValue(name, out var method) ? method : Unsupported(ref supported);

    /// <summary>
    /// A missing entry, or one that is not a string, gives an empty array.
    /// </summary>
    private static byte[] Bytes(PdfDictionary dictionary, string key)
        => dictionary.Get(PdfName.Of(key)) is PdfString text ? text.Bytes.ToArray() : [];

    /// <summary>Returns the recipient structures of a public-key encryption dictionary, taken from its default crypt filter when it has one.</summary>
    internal static List<byte[]> RecipientStructures(PdfDictionary dictionary)
    {
        // Any handler other than the public-key one has no recipients, and the result is an empty
        // list.
        if (dictionary.GetName(PdfName.Filter)?.ToString() != "Adobe.PubSec") return [];

        PdfDictionary? cryptParams = null;
        if (dictionary.GetInt(V, 0) is 4 or 5)
        {
            var filters = new Dictionary<PdfName, CryptMethod> { [Identity] = CryptMethod.None };
            var supported = true;
            ReadCryptFilters(dictionary, filters, ref supported);
            cryptParams = DefaultCryptFilter(dictionary, filters);
        }

        return RecipientList(cryptParams?.Get(Recipients) ?? dictionary.Get(Recipients));
    }

    private static void ReadCryptFilters(PdfDictionary dictionary, Dictionary<PdfName, CryptMethod> filters, ref bool supported)
    {
        if (dictionary.GetDictionary(CF) is not { } declared) return;

        foreach (var (name, value) in declared)
        {
            if (value.Resolve() is not PdfDictionary filter) continue;

            // A crypt filter without /CFM enciphers nothing. An unknown /CFM marks the file
            // unsupported but is still recorded, as None.
            filters[name] = filter.GetName(Cfm)?.ToString() switch
            {
                "V2" => CryptMethod.Rc4,
                "AESV2" => CryptMethod.AesV2,
                "AESV3" => CryptMethod.AesV3,
                "None" or null => CryptMethod.None,
                _ => Unsupported(ref supported)
            };
        }
    }

    private static PdfDictionary? DefaultCryptFilter(PdfDictionary dictionary, Dictionary<PdfName, CryptMethod> filters)
    {
        var name = dictionary.GetName(StmF) ?? Identity;
        var embedded = dictionary.GetName(Eff) ?? name;

        // Use the stream filter when it names a crypt filter that encrypts. Otherwise use the
        // embedded-file filter.
        var use = filters.TryGetValue(name, out var method) && method != CryptMethod.None ? name : embedded;

        return dictionary.GetDictionary(CF)?.GetDictionary(use);
    }

    /// <summary>Returns the recipient structures behind a /Recipients entry, which is one string or an array of them.</summary>
    private static List<byte[]> RecipientList(PdfObject? value) => value switch
    {
        PdfString one => [one.Bytes.ToArray()],
        PdfArray many => many.Select(i => i.Resolve()).OfType<PdfString>().Select(s => s.Bytes.ToArray()).ToList(),
        _ => []
    };

    private static string SubjectOf(X509Certificate2 certificate) => certificate.Subject;

    /// <summary>
    /// Computes the file key of a public-key file. It hashes the 20-byte seed, every recipient
    /// structure and, when the metadata is not enciphered, four bytes of 0xFF. The hash is then
    /// cut to the key length.
    /// </summary>
    private static byte[] PublicKeyFileKey(ReadOnlySpan<byte> seed, IReadOnlyList<byte[]> recipients,
        CryptMethod method, bool encryptMetadata, int keyBytes)
    {
        using var hash = IncrementalHash.CreateHash(method == CryptMethod.AesV3
            ? HashAlgorithmName.SHA256 : HashAlgorithmName.SHA1);
        hash.AppendData(seed);
        foreach (var r in recipients) hash.AppendData(r);

        // Four 0xFF bytes when the metadata stays in the clear.
        if (!encryptMetadata) hash.AppendData(stackalloc byte[4] { 255, 255, 255, 255 });

        var file = hash.GetHashAndReset();
        // SHA-256 gives 32 bytes for AES-256. SHA-1 gives 20, which is cut to 16 for a 128-bit key
        // or to 5 for a 40-bit key.
        var key = file.AsSpan(0, Math.Min(keyBytes, file.Length)).ToArray();
        CryptographicOperations.ZeroMemory(file);
        return key;
    }

    private static bool IsSignature(PdfDictionary dictionary)
        => dictionary.ContainsKey(ByteRange)
            || dictionary[PdfName.Type] is PdfName type && (type.Equals(Sig) || type.Equals(DocTimeStamp));

    private static PdfString Wrap(byte[] bytes, bool isHex) => PdfString.Wrap(bytes, isHex);

    // The key of RC4 and of AES-128, derived from the file key and the owning object (algorithm 1).
    private byte[] ObjectKey(CryptMethod method, PdfObjectId id)
    {
        // The five bytes of the object ID and the four salt bytes of AES-128 follow the file key,
        // so the buffer is the key length plus nine. For a 16-byte key that is 25 bytes at most.
        Span<byte> input = stackalloc byte[_key.Length + 9];
        _key.CopyTo(input);
        var n = _key.Length;
        // This is the low three bytes of the object number, then the low two bytes of the
        // generation, each low byte first. Object 0x012345, generation 0 gives 45 23 01 00 00.
        input[n++] = (byte)id.Number;
        input[n++] = (byte)(id.Number >> 8);
        input[n++] = (byte)(id.Number >> 16);
        input[n++] = (byte)id.Generation;
        input[n++] = (byte)(id.Generation >> 8);

        if (method == CryptMethod.AesV2)
        {
            "sAlT"u8.CopyTo(input[n..]);
            n += 4;
        }

        var hash = Crypto.Md5(input[..n]);
        input.Clear(); // clears the file key from the stack

        // The key is the file key plus five bytes, capped at the digest length.
        var key = hash.AsSpan(0, Math.Min(_key.Length + 5, 16)).ToArray();
        CryptographicOperations.ZeroMemory(hash);
        return key;
    }

    private byte[] AesDecrypt(CryptMethod method, PdfObjectId id, ReadOnlySpan<byte> iv, ReadOnlySpan<byte> cipher)
    {
        if (method == CryptMethod.AesV3)
        {
            // One cipher for the file key is shared. The lock keeps concurrent callers apart.
            lock (_cipherLock) return FileCipher().DecryptCbc(cipher, iv, PaddingMode.PKCS7);
        }
        else
        {
            // A key derived from the file key and the object's number.
            var key = ObjectKey(method, id);
            try { return Crypto.AesCbcDecrypt(key, iv, cipher, PaddingMode.PKCS7, _aesFactory); }
            finally { CryptographicOperations.ZeroMemory(key); }
        }
    }

    private byte[] AesEncrypt(CryptMethod method, PdfObjectId id, ReadOnlySpan<byte> data)
    {
        // The buffer holds a 16-byte IV and then the ciphertext. PKCS#7 always adds padding, so 20
        // bytes of data need 16 + (1 + 1) * 16 = 48 bytes, and 32 bytes need 16 + 3 * 16 = 64.
        // This must agree with EncryptedLength.
        var prefixed = new byte[16 + (data.Length / 16 + 1) * 16];
        // Each call draws a fresh random IV, which forms the first 16 bytes of the output.
        RandomNumberGenerator.Fill(prefixed.AsSpan(0, 16));

        if (method == CryptMethod.AesV3)
        {
            lock (_cipherLock) FileCipher().EncryptCbc(data, prefixed.AsSpan(0, 16), prefixed.AsSpan(16),
                PaddingMode.PKCS7);
        }
        else
        {
            // A key derived from the file key and the object's number.
            var key = ObjectKey(method, id);
            try { Crypto.AesCbcEncrypt(key, prefixed.AsSpan(0, 16), data, prefixed.AsSpan(16), PaddingMode.PKCS7, _aesFactory); }
            finally { CryptographicOperations.ZeroMemory(key); }
        }

        return prefixed;
    }

    /// <summary>
    /// Disposes of the AES cipher of the file key. The next use creates it again.
    /// </summary>
    public void ReleaseCipher()
    {
        // The dispose runs under the same lock as encryption and decryption, so the cipher is
        // never disposed while it is in use.
        lock (_cipherLock)
        {
            _aes?.Dispose();
            _aes = null;
        }
    }

    /// <summary>
    /// The cipher is created the first time it is needed. Callers hold _cipherLock.
    /// </summary>
    private AesCipher FileCipher() => _aes ??= _aesFactory(_key);

    internal AesCipher CreateCipher(ReadOnlySpan<byte> key) => _aesFactory(key);

    private PdfString DecryptString(PdfString text, PdfObjectId id, Action<string>? report)
    {
        try { return Wrap(Decrypt(_strings, id, text.Bytes), text.IsHex); }
        catch (CryptographicException error) when (report != null)
        {
            report($"A string of object {id} cannot be decrypted ({error.Message}); kept as stored.");
            return text;
        }
    }

    /// <summary>
    /// Decrypts, in place, the strings a container holds, including those in nested dictionaries
    /// and arrays. Each container is visited once. A signature keeps its /Contents string as
    /// stored.
    /// </summary>
    private void DecryptContainer(PdfObject root, PdfObjectId id, Action<string>? report)
    {
        if (_strings == CryptMethod.None) return; // attachments-only encryption: nothing here enciphers

        var pending = new Stack<PdfObject>();
        // Containers are compared by reference. A container reached twice, whether shared or
        // cyclic, is deciphered once, and deciphering it a second time would garble its strings.
        var seen = new HashSet<PdfObject>(ReferenceEqualityComparer.Instance);
        pending.Push(root);

        while (pending.Count > 0)
        {
            switch (pending.Pop())
            {
                case PdfDictionary dictionary when seen.Add(dictionary):
                {
                    var signature = IsSignature(dictionary);
                    // This is a snapshot of the keys, because the loop assigns to the dictionary
                    // while walking it.
                    foreach (var key in dictionary.Keys.ToList())
                    {
                        switch (dictionary[key])
                        {
                            // Strings are replaced in place, so the caller's object is changed.
                            case PdfString text when !signature || !PdfName.Contents.Equals(key):
                                dictionary[key] = DecryptString(text, id, report);
                                break;
                            case PdfDictionary or PdfArray:
                                pending.Push(dictionary[key]);
                                break;
                        }
                    }

                    break;
                }

                case PdfArray array when seen.Add(array):
                    for (var i = 0; i < array.Count; i++)
                        switch (array[i])
                        {
                            // Arrays have no signature exemption. Every string in them is
                            // deciphered.
                            case PdfString text: array[i] = DecryptString(text, id, report); break;
                            case PdfDictionary or PdfArray: pending.Push(array[i]); break;
                        }

                    break;
            }
        }
    }

    /// <param name="depth">
    /// How many containers deep the walk is. Past 1000 levels, the value is taken to contain
    /// itself.
    /// </param>
    private PdfObject EncryptCopy(PdfObject value, PdfObjectId id, int depth, bool skipContents)
    {
        // The copy keeps no set of visited containers, so a cycle would recurse without end. The
        // depth limit turns that into an exception.
        if (depth > 1000)
            throw new InvalidOperationException("Arrays and dictionaries are nested more than 1000 levels deep, or a container contains itself.");

        switch (value)
        {
            // A /Contents string that is skipped falls through to default and is returned as it
            // is.
            case PdfString text when !skipContents:
                return Wrap(Encrypt(_strings, id, text.Bytes), text.IsHex);

            case PdfDictionary dictionary:
            {
                var signature = IsSignature(dictionary);
                var copy = new PdfDictionary();
                foreach (var (key, item) in dictionary)
                    copy.Add(key, EncryptCopy(item, id, depth + 1, signature && PdfName.Contents.Equals(key)));
                return copy;
            }

            case PdfArray array:
            {
                var copy = new PdfArray();
                foreach (var item in array) copy.Add(EncryptCopy(item, id, depth + 1, false));
                return copy;
            }

            default:
                return value;
        }
    }
}
