/*
 * Parses a DER-encoded X.509 v3 certificate whose signature and subject key must both be Ed25519,
 * and exposes its fields to the rest of the licensing code. Read walks the Certificate and
 * tbsCertificate structures in order. It hands the algorithm identifiers, validity times, public
 * key, extensions and subject name to small private readers, each of which consumes one element
 * and rejects leftover bytes. A shape it does not accept raises AsnContentException, so a returned
 * instance has a positive serial, a 64-byte signature and a 32-byte key. The class checks
 * structure only: it verifies no signature and judges no dates.
 */
using System.Formats.Asn1;
using System.Numerics;

namespace Garrarix.Pdf.Licensing;

/// <summary>
/// A licence certificate and the licence extension it carries.
/// </summary>
internal sealed class LicenseCertificate
{
    /// <summary>
    /// The Ed25519 algorithm identifier is required for both signatureAlgorithm and
    /// subjectPublicKeyInfo, and it must carry no parameters.
    /// </summary>
    public const string Ed25519Oid = "1.3.101.112";
    /// <summary>
    /// The value of this extension is stored raw in LicenseExtension and is not parsed here.
    /// </summary>
    public const string LicenseExtensionOid = "2.25.88316367137189240526414894484882626335";

    private const string BasicConstraintsOid = "2.5.29.19";
    private const string KeyUsageOid = "2.5.29.15";
    private const string SubjectKeyIdentifierOid = "2.5.29.14";
    private const string AuthorityKeyIdentifierOid = "2.5.29.35";
    /// <summary>
    /// These flag values match how ReadKeyUsage builds them: named bit n becomes 1 &lt;&lt; n, so
    /// digitalSignature (bit 0) is 1 and keyCertSign (bit 5) is 32.
    /// </summary>
    public const int DigitalSignature = 1;
    public const int KeyCertSign = 1 << 5;

    private const string OrganizationOid = "2.5.4.10";
    private const string CommonNameOid = "2.5.4.3";

    private LicenseCertificate()
    {
    }

    /// <summary>
    /// Holds the whole certificate exactly as it was passed to Read.
    /// </summary>
    public required ReadOnlyMemory<byte> Encoded { get; init; }

    /// <summary>
    /// The encoded tbsCertificate the authority signed.
    /// </summary>
    public required ReadOnlyMemory<byte> SignedPart { get; init; }

    /// <summary>
    /// Holds the raw 64-byte signature over SignedPart, taken from a BIT STRING with no unused
    /// bits.
    /// </summary>
    public required ReadOnlyMemory<byte> Signature { get; init; }

    /// <summary>
    /// The serial number, lower-case hexadecimal, without leading zero bytes.
    /// </summary>
    public required string Serial { get; init; }

    /// <summary>
    /// The encoded Name of whoever issued the certificate.
    /// </summary>
    public required ReadOnlyMemory<byte> Issuer { get; init; }

    /// <summary>
    /// The encoded Name of the licence holder.
    /// </summary>
    public required ReadOnlyMemory<byte> Subject { get; init; }

    /// <summary>
    /// Both validity times are read as UTCTime or GeneralizedTime; Read compares them neither with
    /// each other nor with the clock.
    /// </summary>
    public required DateTimeOffset NotBefore { get; init; }

    public required DateTimeOffset NotAfter { get; init; }

    /// <summary>
    /// Holds the complete encoded SubjectPublicKeyInfo, tag and length included, from which
    /// PublicKey is extracted.
    /// </summary>
    public required ReadOnlyMemory<byte> PublicKeyInfo { get; init; }

    /// <summary>
    /// The raw Ed25519 public key, thirty-two bytes.
    /// </summary>
    public required ReadOnlyMemory<byte> PublicKey { get; init; }

    /// <summary>
    /// Holds the first Organization or CommonName attribute in the subject whose value has a string
    /// type ReadDirectoryString reads, or null if there is none.
    /// </summary>
    public string? Organization { get; init; }

    public string? CommonName { get; init; }

    /// <summary>
    /// True only when basicConstraints is present with cA TRUE; false when the certificate has no
    /// extensions at all.
    /// </summary>
    public bool IsAuthority { get; init; }

    public bool HasBasicConstraints { get; init; }

    /// <summary>
    /// Holds the key usage bits as flags (see DigitalSignature), or null when the extension is
    /// absent; ReadKeyUsage never yields zero.
    /// </summary>
    public int? KeyUsage { get; init; }

    /// <summary>
    /// The licence extension, when the certificate has one.
    /// </summary>
    public ReadOnlyMemory<byte>? LicenseExtension { get; init; }

    /// <summary>
    /// Holds the OID of the first critical extension this class does not recognise, or null if
    /// there is none.
    /// </summary>
    public string? UnknownCriticalExtension { get; init; }

    public static LicenseCertificate Read(ReadOnlyMemory<byte> encoded)
    {
        var outer = new AsnReader(encoded, AsnEncodingRules.DER);
        var certificate = outer.ReadSequence();
        outer.ThrowIfNotEmpty();

        // The tbsCertificate is kept as its encoded value, tag and length included, because those
        // exact bytes are what the signature covers.
        var tbs = certificate.ReadEncodedValue();
        ReadEd25519Algorithm(certificate);
        var signature = certificate.ReadBitString(out var signatureUnused);
        // An Ed25519 signature is exactly 64 whole bytes, so any unused bits or any other length
        // is rejected.
        if (signatureUnused != 0 || signature.Length is not 64)
            throw new AsnContentException("The signature is not an Ed25519 signature.");
        certificate.ThrowIfNotEmpty();

        var signedPart = new AsnReader(tbs, AsnEncodingRules.DER).ReadSequence();
        var explicitVersion = new Asn1Tag(TagClass.ContextSpecific, 0, isConstructed: true);
        // The version is [0] EXPLICIT and must be present, because a certificate that leaves it
        // out is v1 by default and is refused.
        if (!signedPart.PeekTag().HasSameClassAndValue(explicitVersion))
            throw new AsnContentException("The certificate is not an X.509 v3 certificate.");
        var version = signedPart.ReadSequence(explicitVersion);
        // The encoded integer 2 means v3.
        if (!version.TryReadInt32(out var versionValue) || versionValue is not 2)
            throw new AsnContentException("The certificate is not an X.509 v3 certificate.");
        version.ThrowIfNotEmpty();

        // The serial is read as a signed big-endian INTEGER and must be greater than zero.
        var serialValue = new BigInteger(signedPart.ReadIntegerBytes().Span, isUnsigned: false, isBigEndian: true);
        if (serialValue.Sign <= 0)
            throw new AsnContentException("The serial number is not positive.");

        // The inner algorithm must also be Ed25519, so it always agrees with the outer one.
        ReadEd25519Algorithm(signedPart);
        // Issuer and Subject stay encoded Names; only Subject is decoded further, by ReadNames.
        var issuer = signedPart.ReadEncodedValue();
        var validity = signedPart.ReadSequence();
        var notBefore = ReadTime(validity);
        var notAfter = ReadTime(validity);
        validity.ThrowIfNotEmpty();

        var subject = signedPart.ReadEncodedValue();
        var publicKeyInfo = signedPart.ReadEncodedValue();
        var publicKey = ReadPublicKey(publicKeyInfo);

        // Skips the optional issuerUniqueID [1] and subjectUniqueID [2] fields, in that order,
        // when present, without using them.
        foreach (var skip in new[] { 1, 2 })
        {
            if (signedPart.HasData && signedPart.PeekTag().HasSameClassAndValue(new Asn1Tag(TagClass.ContextSpecific, skip)))
                signedPart.ReadEncodedValue();
        }

        // Extensions are [3] EXPLICIT. When they are absent the tuple is default: no authority
        // flag, no basic constraints, no key usage, no licence and no unknown critical extension.
        var extensionsTag = new Asn1Tag(TagClass.ContextSpecific, 3, isConstructed: true);
        (bool IsAuthority, bool HasBasicConstraints, int? KeyUsage, ReadOnlyMemory<byte>? License,
            string? UnknownCritical) extensions = signedPart.HasData && signedPart.PeekTag().HasSameClassAndValue(extensionsTag)
            ? ReadExtensions(signedPart.ReadSequence(extensionsTag))
            : default;

        // Anything after the extensions, including a field out of order, is still unread at this
        // point and causes rejection.
        signedPart.ThrowIfNotEmpty();

        var (organization, commonName) = ReadNames(subject);
        // Example: INTEGER content 00 9A is 154, and the unsigned conversion drops the sign byte,
        // giving Serial "9a".
        var serial = Convert.ToHexStringLower(serialValue.ToByteArray(isUnsigned: true, isBigEndian: true));

        return new LicenseCertificate
        {
            Encoded = encoded,
            SignedPart = tbs,
            Signature = signature,
            Serial = serial,
            Issuer = issuer,
            Subject = subject,
            NotBefore = notBefore,
            NotAfter = notAfter,
            PublicKeyInfo = publicKeyInfo,
            PublicKey = publicKey,
            IsAuthority = extensions.IsAuthority,
            KeyUsage = extensions.KeyUsage,
            HasBasicConstraints = extensions.HasBasicConstraints,
            LicenseExtension = extensions.License,
            UnknownCriticalExtension = extensions.UnknownCritical,
            Organization = organization,
            CommonName = commonName
        };
    }

    /// <summary>
    /// Walks the extension list once and collects the recognised extensions. An empty list, an
    /// explicit critical FALSE and a repeated OID are each rejected.
    /// </summary>
    private static (bool IsAuthority, bool HasBasicConstraints, int? KeyUsage, ReadOnlyMemory<byte>? License,
        string? UnknownCritical) ReadExtensions(AsnReader explicitWrapper)
    {
        var extensions = explicitWrapper.ReadSequence();
        explicitWrapper.ThrowIfNotEmpty();
        if (!extensions.HasData) throw new AsnContentException("The certificate has an empty extension list.");

        var ids = new HashSet<string>(StringComparer.Ordinal);
        var isAuthority = false;
        var hasBasicConstraints = false;
        int? keyUsage = null;
        ReadOnlyMemory<byte>? license = null;
        string? unknownCritical = null;

        while (extensions.HasData)
        {
            var extension = extensions.ReadSequence();
            var id = extension.ReadObjectIdentifier();
            var critical = false;
            // The critical flag is optional and defaults to FALSE, so its absence means the
            // extension is non-critical.
            if (extension.HasData && extension.PeekTag().HasSameClassAndValue(Asn1Tag.Boolean))
            {
                critical = extension.ReadBoolean();
                if (!critical)
                    throw new AsnContentException($"The extension {id} encodes critical=FALSE, which DER leaves out.");
            }
            var value = extension.ReadOctetString();
            extension.ThrowIfNotEmpty();

            // Duplicates are detected only after the whole extension has parsed, so a malformed
            // second copy fails on its shape first.
            if (!ids.Add(id))
                throw new AsnContentException($"The extension {id} appears twice.");

            switch (id)
            {
                case BasicConstraintsOid:
                    hasBasicConstraints = true;
                    isAuthority = ReadBasicConstraints(value);
                    break;
                case LicenseExtensionOid:
                    license = value;
                    break;
                case KeyUsageOid:
                    keyUsage = ReadKeyUsage(value);
                    break;
                // Key identifiers are accepted but not read, so they never count as unknown
                // critical extensions.
                case SubjectKeyIdentifierOid or AuthorityKeyIdentifierOid:
                    break;
                default:
                    // The first unknown extension marked critical is recorded; one marked non-critical is ignored.
                    if (critical && unknownCritical is null)
                        unknownCritical = id;
                    break;
            }
        }

        return (isAuthority, hasBasicConstraints, keyUsage, license, unknownCritical);
    }

    /// <summary>
    /// Converts the named bit list into flags where bit n maps to 1 &lt;&lt; n; for example, bits 0
    /// and 5 set give 1 | 32 = 33. A set bit past 8 is rejected, and so is a list with no bit set.
    /// </summary>
    private static int ReadKeyUsage(byte[] value)
    {
        var reader = new AsnReader(value, AsnEncodingRules.DER);
        var bits = reader.ReadNamedBitList();
        reader.ThrowIfNotEmpty();

        var flags = 0;
        for (var bit = 0; bit < bits.Length; bit++)
        {
            if (!bits[bit]) continue;
            if (bit > 8)
                throw new AsnContentException("The key usage has an unknown bit.");
            flags |= 1 << bit;
        }

        if (flags is 0)
            throw new AsnContentException("The key usage has no bit set.");

        return flags;
    }

    /// <summary>
    /// Returns the cA flag, which defaults to FALSE when absent. An optional path length integer is
    /// read and discarded, after which the sequence must be empty.
    /// </summary>
    private static bool ReadBasicConstraints(byte[] value)
    {
        var reader = new AsnReader(value, AsnEncodingRules.DER);
        var constraints = reader.ReadSequence();
        reader.ThrowIfNotEmpty();

        // This short-circuits: if the first element is not a BOOLEAN, nothing is consumed and that
        // element is left for the integer read below.
        var isAuthority = constraints.HasData && constraints.PeekTag().HasSameClassAndValue(Asn1Tag.Boolean)
            && constraints.ReadBoolean();
        if (constraints.HasData)
            constraints.ReadIntegerBytes();
        constraints.ThrowIfNotEmpty();

        return isAuthority;
    }

    /// <summary>
    /// Consumes one AlgorithmIdentifier and requires the Ed25519 OID with nothing after it.
    /// </summary>
    private static void ReadEd25519Algorithm(AsnReader reader)
    {
        var algorithm = reader.ReadSequence();
        if (algorithm.ReadObjectIdentifier() is not Ed25519Oid || algorithm.HasData)
            throw new AsnContentException("The certificate is not signed with Ed25519.");
    }

    /// <summary>
    /// Decodes a SubjectPublicKeyInfo, requiring an Ed25519 algorithm and a 32-byte key with no
    /// unused bits.
    /// </summary>
    private static ReadOnlyMemory<byte> ReadPublicKey(ReadOnlyMemory<byte> publicKeyInfo)
    {
        var outer = new AsnReader(publicKeyInfo, AsnEncodingRules.DER);
        var info = outer.ReadSequence();
        outer.ThrowIfNotEmpty();
        ReadEd25519Algorithm(info);
        var key = info.ReadBitString(out var unused);
        info.ThrowIfNotEmpty();
        if (unused is not 0 || key.Length is not 32)
            throw new AsnContentException("The public key is not an Ed25519 key.");
        return key;
    }

    /// <summary>
    /// With twoDigitYearMax 2049, UTCTime two-digit years map into 1950–2049, so 49 becomes 2049
    /// and 50 becomes 1950. Any other tag is read as GeneralizedTime.
    /// </summary>
    private static DateTimeOffset ReadTime(AsnReader reader) =>
        reader.PeekTag().HasSameClassAndValue(Asn1Tag.UtcTime)
            ? reader.ReadUtcTime(twoDigitYearMax: 2049)
            : reader.ReadGeneralizedTime();

    /// <summary>
    /// Scans every attribute of every RDN in order, and ??= keeps the first readable value. Because
    /// an unreadable value returns null, a later readable attribute of the same type can still fill
    /// the slot.
    /// </summary>
    private static (string? Organization, string? CommonName) ReadNames(ReadOnlyMemory<byte> name)
    {
        string? organization = null;
        string? commonName = null;

        var outer = new AsnReader(name, AsnEncodingRules.DER);
        var relativeDistinguishedNames = outer.ReadSequence();
        outer.ThrowIfNotEmpty();

        while (relativeDistinguishedNames.HasData)
        {
            var relativeDistinguishedName = relativeDistinguishedNames.ReadSetOf();
            while (relativeDistinguishedName.HasData)
            {
                var attribute = relativeDistinguishedName.ReadSequence();
                var type = attribute.ReadObjectIdentifier();
                var value = ReadDirectoryString(attribute);
                attribute.ThrowIfNotEmpty();

                if (type is OrganizationOid)
                    organization ??= value;
                else if (type is CommonNameOid)
                    commonName ??= value;
            }
        }

        return (organization, commonName);
    }

    /// <summary>
    /// Reads a DirectoryString. Only the string syntaxes are read; anything else is skipped, without an error.
    /// </summary>
    private static string? ReadDirectoryString(AsnReader reader)
    {
        // Non-universal tags, and universal string types other than the four listed, fall through
        // to be skipped.
        var tag = reader.PeekTag();
        if (tag.TagClass is TagClass.Universal)
        {
            var text = (UniversalTagNumber)tag.TagValue;
            if (text is UniversalTagNumber.UTF8String or UniversalTagNumber.PrintableString
                or UniversalTagNumber.IA5String or UniversalTagNumber.BMPString)
                return reader.ReadCharacterString(text);
        }

        reader.ReadEncodedValue();
        return null;
    }
}
