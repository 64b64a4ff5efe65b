using System.Buffers;
using System.Formats.Asn1;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;

namespace Garrarix.Pdf.Signatures;

/// <summary>
/// The facts the verifier needs about a certificate, read directly from its encoding
/// rather than through the runtime's certificate type.
/// </summary>
internal sealed class CertificateFacts
{
    private const string RsaOid = "1.2.840.113549.1.1.1";
    private const string RsaPssOid = "1.2.840.113549.1.1.10";
    private const string EcOid = "1.2.840.10045.2.1";
    private const string SubjectKeyIdentifierOid = "2.5.29.14";
    private const string AuthorityKeyIdentifierOid = "2.5.29.35";
    private const string ExtendedKeyUsageOid = "2.5.29.37";
    private const string BasicConstraintsOid = "2.5.29.19";

    private static readonly SearchValues<char> Special =
        SearchValues.Create(",+=\"\n<>#;");

    private string? _subject;
    private string? _simpleName;
    private string? _sha256;
    private byte[]? _publicKey;

    private CertificateFacts(byte[] rawData)
    {
        this.RawData = rawData;
    }

    /// <summary>
    /// The certificate's encoding, up to the end of its first value.
    /// </summary>
    public byte[] RawData { get; }

    /// <summary>
    /// The <c>TBSCertificate</c> exactly as stored, for the signature over it.
    /// </summary>
    public byte[] Tbs { get; private init; } = [];

    /// <summary>
    /// The signature over <see cref="Tbs" />, made with the issuer's key.
    /// </summary>
    public byte[] SignatureValue { get; private init; } = [];

    /// <summary>
    /// The encoded <c>issuer</c> name.
    /// </summary>
    public byte[] IssuerName { get; private init; } = [];

    /// <summary>
    /// The encoded <c>subject</c> name. Together with <see cref="IssuerName" /> this
    /// is the chain link, and it is a byte comparison.
    /// </summary>
    public byte[] SubjectName { get; private init; } = [];

    /// <summary>
    /// The serial number's content octets, as encoded.
    /// </summary>
    public byte[] SerialNumber { get; private init; } = [];

    /// <summary>
    /// The X.509 dotted-decimal oid the certificate names its signature algorithm by.
    /// </summary>
    public string SignatureAlgorithm { get; private init; } = string.Empty;

    /// <summary>
    /// The raw encoding of the whole <c>SubjectPublicKeyInfo</c>.
    /// </summary>
    public byte[] PublicKeyInfo { get; private init; } = [];

    /// <summary>
    /// The raw public key, decoded from <see cref="PublicKeyInfo" /> on first use.
    /// </summary>
    public byte[] PublicKey
    {
        // ReadKey already walked this same structure during Read, so this later decode meets no
        // new failure.
        get { return this._publicKey ??= ReadPublicKey(this.PublicKeyInfo); }
    }

    /// <summary>
    /// Which kind of key the certificate carries: <c>rsa</c>, <c>rsa-pss</c> or
    /// <c>ec</c>, and the algorithm's oid otherwise.
    /// </summary>
    public string KeyKind { get; private init; } = string.Empty;

    /// <summary>
    /// The named curve, for an <c>ec</c> key.
    /// </summary>
    public string? Curve { get; private init; }

    /// <summary>
    /// The size of the key in bits: the modulus for an RSA key, and for an EC key the
    /// size of the named curve, or one estimated from the point's length.
    /// </summary>
    public int KeyBits { get; private init; }

    /// <summary>
    /// Every extension as stored: its oid, whether it is critical, and its value.
    /// </summary>
    public IReadOnlyList<(string Oid, bool Critical, byte[] Value)> Extensions { get; private init; } = [];

    /// <summary>
    /// Whether the certificate is a certificate authority. BER is permitted in the
    /// payload: the boolean is taken as it stands.
    /// </summary>
    public bool IsCertificateAuthority
    {
        get
        {
            foreach (var extension in this.Extensions)
            {
                if (extension.Oid != BasicConstraintsOid)
                    continue;

                try
                {
                    var constraints = new AsnReader(extension.Value, AsnEncodingRules.BER)
                        .ReadSequence();

                    // cA defaults to false, so an empty sequence or one that begins with
                    // pathLenConstraint means not a certificate authority. Only the first
                    // basicConstraints extension is consulted.
                    return constraints.HasData &&
                        constraints.PeekTag().HasSameClassAndValue(Asn1Tag.Boolean) &&
                        constraints.ReadBoolean();
                }
                catch (AsnContentException)
                {
                    return false;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// The fetch locations the certificate names for its own revocation lists.
    /// </summary>
    public IReadOnlyList<Uri> CrlDistributionPoints
    {
        get
        {
            // The default tuple's Value is null when the extension is absent, which yields an
            // empty list. Only the first such extension is read.
            var points = this.Extensions.FirstOrDefault(e =>
                e.Oid == "2.5.29.31").Value;

            return points is null
                ? []
                : CertificateUrls.CrlDistributionPoints(points);
        }
    }

    /// <summary>
    /// The start of the validity period.
    /// </summary>
    public DateTimeOffset NotBefore { get; private init; }

    /// <summary>
    /// The end of the validity period.
    /// </summary>
    public DateTimeOffset NotAfter { get; private init; }

    /// <summary>
    /// Whether the period includes the given instant.
    /// </summary>
    public bool IsValidAt(DateTimeOffset time) =>
        this.NotBefore <= time && time <= this.NotAfter;

    /// <summary>
    /// Whether the certificate was issued by itself — root or intermediate, the
    /// distinction belongs to where it was found.
    /// </summary>
    public bool IsSelfIssued =>
        this.SubjectName.AsSpan().SequenceEqual(this.IssuerName);

    /// <summary>
    /// The certificate's own key identifier, if it names one.
    /// </summary>
    public byte[]? SubjectKeyIdentifier { get; private init; }

    /// <summary>
    /// The key identifier of the issuer's certificate, if the certificate names one.
    /// </summary>
    public byte[]? AuthorityKeyIdentifier { get; private init; }

    /// <summary>
    /// The subject for display: the components joined in reverse, each value wrapped
    /// in quotation marks, with its quotation marks doubled, when it must be.
    /// </summary>
    public string Subject => this._subject ??= FormatName(this.SubjectName);

    /// <summary>
    /// The last common name if there is one, else the last organizational unit, else
    /// the last organization, else the last e-mail address, else the whole subject.
    /// </summary>
    public string SimpleName => this._simpleName ??= ReadSimpleName();

    /// <summary>
    /// The lower-case hexadecimal SHA-256 of <see cref="RawData" />.
    /// </summary>
    public string Sha256 =>
        this._sha256 ??= Convert.ToHexStringLower(SHA256.HashData(this.RawData));

    /// <summary>
    /// The policy information read from the certificate's extensions.
    /// </summary>
    public PdfCertificatePolicyInfo Policy =>
        PdfCertificatePolicyInfo.Read(this.Extensions.Select(e => (e.Oid, e.Value)));

    /// <summary>
    /// An attribute's value: its character content for a character string type that
    /// can be decoded, and <c>'#'</c> plus the hexadecimal of the whole encoding
    /// otherwise.
    /// </summary>
    private static string ReadText(AsnReader attribute)
    {
        var tag = attribute.PeekTag();

        if (tag.TagClass == TagClass.Universal)
        {
            switch ((UniversalTagNumber)tag.TagValue)
            {
                case UniversalTagNumber.UTF8String:
                case UniversalTagNumber.NumericString:
                case UniversalTagNumber.PrintableString:
                case UniversalTagNumber.T61String:
                case UniversalTagNumber.IA5String:
                case UniversalTagNumber.ISO646String:
                case UniversalTagNumber.BMPString:
                    return attribute.ReadCharacterString(
                        (UniversalTagNumber)tag.TagValue);
            }
        }

        // The hexadecimal covers tag and length as well as content. Example: an OCTET STRING 04 02
        // AB CD becomes #0402ABCD.
        return '#' + Convert.ToHexString(attribute.ReadEncodedValue().Span);
    }

    private static string FormatName(byte[] name)
    {
        var result = new StringBuilder();

        // Descending through the encoded order: the presentation is its reverse.
        var parts = NameParts(name);

        for (var i = parts.Count - 1; i >= 0; i--)
        {
            if (result.Length > 0)
                result.Append(", ");

            var (oid, text) = parts[i];

            result.Append(ShortName(oid)).Append('=');

            // A leading space or a trailing one is reason enough to quote: it would
            // vanish into the ", " separation otherwise.
            if (text.Length == 0 ||
                text.AsSpan().IndexOfAny(Special) >= 0 ||
                text[0] == ' ' || text[^1] == ' ')
            {
                // Example: the value A, "B" is written as "A, ""B""". An empty value is written as
                // "" so the attribute stays visible.
                result.Append('"').Append(text.Replace("\"", "\"\"")).Append('"');
            }
            else
            {
                result.Append(text);
            }
        }

        return result.ToString();
    }

    private string ReadSimpleName()
    {
        var parts = NameParts(this.SubjectName);

        var oids = new[] { "2.5.4.3", "2.5.4.11", "2.5.4.10", "1.2.840.113549.1.9.1" };

        foreach (var oid in oids)
        {
            // The last one of the preferred kind along the subject.
            var text = parts.LastOrDefault(p => p.Oid == oid).Value;

            // When no part of this kind exists, the default tuple's Value is null. An attribute
            // whose text is empty still counts as found and is returned.
            if (text is not null)
                return text;
        }

        // If the subject cannot be read at all, this is the formatted subject, which may be empty.
        return this.Subject;
    }

    private static string ShortName(string oid) => oid switch
    {
        "2.5.4.3" => "CN",
        "2.5.4.6" => "C",
        "2.5.4.7" => "L",
        "2.5.4.8" => "S",
        "2.5.4.9" => "STREET",
        "2.5.4.10" => "O",
        "2.5.4.11" => "OU",
        "2.5.4.4" => "SN",
        "2.5.4.42" => "G",
        "2.5.4.12" => "T",
        "2.5.4.5" => "SERIALNUMBER",
        "1.2.840.113549.1.9.1" => "E",
        "0.9.2342.19200300.100.1.25" => "DC",
        _ => "OID." + oid,
    };

    /// <summary>
    /// Every attribute along an encoded name, in the encoded order.
    /// </summary>
    private static List<(string Oid, string Value)> NameParts(byte[] name)
    {
        var parts = new List<(string, string)>();

        try
        {
            var sequence = new AsnReader(name, AsnEncodingRules.BER).ReadSequence();

            // The count is checked only between relative names, so a multi-valued last name can
            // carry the list past 64.
            while (sequence.HasData && parts.Count < 64)
            {
                var pair = sequence.ReadSetOf();

                // Each attribute of a multi-valued relative name becomes its own part, in encoded
                // order.
                while (pair.HasData)
                {
                    var attribute = pair.ReadSequence();
                    var oid = attribute.ReadObjectIdentifier();

                    parts.Add((oid, ReadText(attribute)));
                }
            }
        }
        catch (AsnContentException)
        {
            // Everything already read stands.
        }

        return parts;
    }

    /// <summary>
    /// Reads the facts of a certificate, or <c>null</c> where its encoding cannot be
    /// read.
    /// </summary>
    public static CertificateFacts? TryRead(byte[] data)
    {
        try
        {
            return Read(data);
        }
        catch (AsnContentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Reads every certificate in a set, leaving out those that cannot be read.
    /// </summary>
    public static List<CertificateFacts> ReadAll(IEnumerable<byte[]> data) =>
        [.. data.Select(TryRead).OfType<CertificateFacts>()];

    /// <summary>
    /// Whether the certificate's extended key usage names the given purpose; with
    /// <paramref name="critical" />, also that the extension is critical and names no
    /// other purpose.
    /// </summary>
    public bool HasExtendedKeyUsage(string purpose, bool critical)
    {
        foreach (var extension in this.Extensions)
        {
            if (extension.Oid != ExtendedKeyUsageOid)
                continue;

            var purposes = new List<string>();

            try
            {
                PdfCertificatePolicyInfo.ReadOids(extension.Value, purposes);
            }
            catch (AsnContentException)
            {
                // An unreadable extension counts as not naming the purpose, whatever critical is. Only
                // the first extended key usage extension is consulted.
                return false;
            }

            // && binds tighter than ||. With critical set, the extension must be critical and every
            // listed purpose must equal the one asked for.
            return purposes.Contains(purpose) &&
                (!critical || extension.Critical && purposes.All(p => p == purpose));
        }

        return false;
    }

    /// <summary>
    /// The candidate whose subject is this certificate's issuer — the first one whose
    /// key identifier matches, else the first one of that subject.
    /// </summary>
    public CertificateFacts? IssuerAmong(IEnumerable<CertificateFacts> candidates)
    {
        CertificateFacts? firstByName = null;

        foreach (var candidate in candidates)
        {
            if (!candidate.SubjectName.AsSpan().SequenceEqual(this.IssuerName))
                continue;

            // Without an authority key identifier, the name match alone decides, and the first
            // candidate with that subject wins.
            if (this.AuthorityKeyIdentifier is null)
                return candidate;

            var keyIdentifier = candidate.SubjectKeyIdentifier;

            if (keyIdentifier is not null &&
                keyIdentifier.AsSpan().SequenceEqual(this.AuthorityKeyIdentifier))
                return candidate;

            // A name match whose key identifier is missing or differs is held back in case no
            // identifier matches. The candidates' order therefore decides between equal names.
            firstByName ??= candidate;
        }

        return firstByName;
    }

    /// <summary>
    /// The chain from this certificate upward through the candidates, ending at a
    /// self-issued certificate, a missing or repeated issuer, or sixteen links.
    /// </summary>
    public List<CertificateFacts> ChainAmong(IReadOnlyList<CertificateFacts> candidates)
    {
        var chain = new List<CertificateFacts> { this };
        var current = this;

        // The sixteen-link cap and the stop at a self-issued certificate together bound the walk.
        // Links follow names and key identifiers only; no signature is checked here.
        while (chain.Count < 16 && !current.IsSelfIssued)
        {
            var issuer = current.IssuerAmong(candidates);

            // Comparing whole encodings stops loops in which two certificates name each other as
            // issuer. It also stops when the issuer found is this certificate itself.
            if (issuer is null ||
                chain.Any(c => c.RawData.AsSpan().SequenceEqual(issuer.RawData)))
                break;

            chain.Add(issuer);
            current = issuer;
        }

        return chain;
    }

    private static CertificateFacts Read(byte[] data)
    {
        // Only the first value is read, so trailing bytes after it are ignored. An empty or
        // truncated buffer throws AsnContentException here, and TryRead turns that into null.
        var length = EncodedLength(data);

        var document = new AsnReader(data.AsMemory(0, length), AsnEncodingRules.BER);

        var certificate = document.ReadSequence();

        // The TBSCertificate bytes are kept exactly as they arrive, tag and length included,
        // before the sequence is opened. A BER encoding need not re-encode to the same bytes, and
        // the signature covers the stored form.
        var tbs = certificate.PeekEncodedValue().ToArray();

        var information = certificate.ReadSequence();

        // signatureAlgorithm — only the oid is taken; the parameters are not inspected.
        var sequence = certificate.ReadSequence();
        var algorithm = sequence.ReadObjectIdentifier();

        var bits = certificate.ReadBitString(out _);

        // tbsCertificate — the version wrapper first, then the serial number.
        if (information.PeekTag().HasSameClassAndValue(new Asn1Tag(TagClass.ContextSpecific, 0)))
            information.ReadEncodedValue();

        // The serial is kept as its content octets, so a leading zero byte that marks it positive
        // stays part of the value.
        var serial = information.ReadIntegerBytes().ToArray();

        // The signature algorithm repeated inside; the outer one is taken.
        _ = information.ReadEncodedValue();

        var issuer = information.ReadEncodedValue().ToArray();

        var validity = information.ReadSequence();
        // Validity holds notBefore then notAfter, each as UTCTime or GeneralizedTime.
        // ReadUtcTime's default places two-digit years from 1950 to 2049.
        var notBefore = ReadTime(validity);
        var notAfter = ReadTime(validity);

        var subject = information.ReadEncodedValue().ToArray();
        var publicKeyInfo = information.ReadEncodedValue().ToArray();

        // The extensions — [3] EXPLICIT SEQUENCE OF Extension; anything else is skipped.
        var extensions = new List<(string Oid, bool Critical, byte[] Value)>();

        while (information.HasData)
        {
            var explicitTag = information.PeekTag();

            if (!explicitTag.HasSameClassAndValue(new Asn1Tag(TagClass.ContextSpecific, 3)))
            {
                information.ReadEncodedValue();
                continue;
            }

            var list = information.ReadSequence(explicitTag).ReadSequence();

            // At most 256 extensions are kept. The rest of the list is left unread without raising
            // an error.
            while (list.HasData && extensions.Count < 256)
            {
                var extension = list.ReadSequence();
                var oid = extension.ReadObjectIdentifier();
                // critical defaults to false, so an absent boolean means a non-critical extension.
                var critical = extension.PeekTag().HasSameClassAndValue(Asn1Tag.Boolean) &&
                    extension.ReadBoolean();
                var value = extension.ReadOctetString();

                extensions.Add((oid, critical, value));
            }
        }

        // The RSA key's inner sequence is parsed here. If it cannot be read, the whole certificate
        // fails to read and TryRead returns null.
        var (keyKind, curve, keyBits) = ReadKey(publicKeyInfo);

        // The range copies just the certificate's own bytes. Sha256 and the duplicate test in
        // ChainAmong therefore never see trailing data or later changes to the caller's buffer.
        return new CertificateFacts(data[..length])
        {
            Tbs = tbs,
            SignatureValue = bits,
            IssuerName = issuer,
            SubjectName = subject,
            SerialNumber = serial,
            SignatureAlgorithm = algorithm,
            NotBefore = notBefore,
            NotAfter = notAfter,
            PublicKeyInfo = publicKeyInfo,
            KeyKind = keyKind,
            Curve = curve,
            KeyBits = keyBits,
            Extensions = extensions,
            SubjectKeyIdentifier = KeyIdentifier(extensions, SubjectKeyIdentifierOid),
            AuthorityKeyIdentifier = KeyIdentifier(extensions, AuthorityKeyIdentifierOid),
        };
    }

    /// <summary>
    /// The length the first BER value of a byte string declares for itself.
    /// </summary>
    private static int EncodedLength(byte[] data)
    {
        _ = AsnDecoder.ReadEncodedValue(data, AsnEncodingRules.BER, out _, out _,
            out var length);

        return length;
    }

    private static DateTimeOffset ReadTime(AsnReader reader) =>
        reader.PeekTag().HasSameClassAndValue(Asn1Tag.UtcTime)
            ? reader.ReadUtcTime()
            : reader.ReadGeneralizedTime();

    private static (string Kind, string? Curve, int Bits) ReadKey(byte[] publicKeyInfo)
    {
        var keyInformation = new AsnReader(publicKeyInfo, AsnEncodingRules.BER).ReadSequence();

        var algorithm = keyInformation.ReadSequence();
        var oid = algorithm.ReadObjectIdentifier();
        var bits = keyInformation.ReadBitString(out _);

        if (oid is RsaOid or RsaPssOid)
        {
            var key = new AsnReader(bits, AsnEncodingRules.BER).ReadSequence();

            // The modulus without its leading zero bytes.
            var modulus = key.ReadIntegerBytes().Span;

            // The loop always keeps one byte, so a modulus of zero ends as a single 0x00 and
            // counts 0 bits.
            while (modulus.Length > 1 && modulus[0] == 0)
                modulus = modulus[1..];

            // Bits in the modulus, counting from the highest set bit of its first byte. The byte
            // widens to 32 bits, so 32 minus its leading zeros is that byte's bit count. Example:
            // 256 bytes left after stripping, first byte 0xC3, 24 leading zeros: 255 * 8 + 8 =
            // 2048.
            var bitCount = modulus.Length == 0
                ? 0
                : (modulus.Length - 1) * 8 + (32 - BitOperations.LeadingZeroCount(modulus[0]));

            return (oid == RsaOid ? "rsa" : "rsa-pss", null, bitCount);
        }

        if (oid == EcOid && algorithm.HasData &&
            algorithm.PeekTag().HasSameClassAndValue(Asn1Tag.ObjectIdentifier))
        {
            var curve = algorithm.ReadObjectIdentifier();

            string? name;
            int size;

            switch (curve)
            {
                case "1.2.840.10045.3.1.7":
                    (name, size) = ("P-256", 256);
                    break;

                case "1.3.132.0.34":
                    (name, size) = ("P-384", 384);
                    break;

                case "1.3.132.0.35":
                    (name, size) = ("P-521", 521);
                    break;

                // An unknown curve's size is estimated from a point laid out as one prefix byte
                // and two equal halves. Example: a 97-byte point gives (97 - 1) / 2 * 8 = 384.
                default:
                    (name, size) = (curve, bits.Length > 1 ? (bits.Length - 1) / 2 * 8 : 0);
                    break;
            }

            return ("ec", name, size);
        }

        return (oid, null, 0);
    }

    private static byte[] ReadPublicKey(byte[] publicKeyInfo)
    {
        var keyInformation = new AsnReader(publicKeyInfo, AsnEncodingRules.BER).ReadSequence();

        // The algorithm is not inspected: the reader needs the key, not the curve.
        keyInformation.ReadSequence();

        return keyInformation.ReadBitString(out _);
    }

    private static byte[]? KeyIdentifier(
        List<(string Oid, bool Critical, byte[] Value)> extensions,
        string oid)
    {
        foreach (var extension in extensions)
        {
            if (extension.Oid != oid)
                continue;

            try
            {
                var value = new AsnReader(extension.Value, AsnEncodingRules.BER);

                // Only the first extension with this oid is used. An unreadable one yields null
                // rather than falling through to another.
                if (oid == SubjectKeyIdentifierOid)
                    return value.ReadOctetString();

                // keyIdentifier [0] comes first — only the key identifier is of
                // interest.
                var identifiers = value.ReadSequence();

                // authorityKeyIdentifier holds keyIdentifier as [0] IMPLICIT OCTET STRING. A value
                // carrying only the issuer name and serial yields null.
                return identifiers.HasData &&
                    identifiers.PeekTag().HasSameClassAndValue(new Asn1Tag(TagClass.ContextSpecific, 0))
                        ? identifiers.ReadOctetString(new Asn1Tag(TagClass.ContextSpecific, 0))
                        : null;
            }
            catch (AsnContentException)
            {
                return null;
            }
        }

        return null;
    }
}
