using System.Formats.Asn1;
using System.Security.Cryptography.X509Certificates;

namespace Garrarix.Pdf.Signatures;

// One revocation list. Parsing exposes the signed bytes separately from the DER
// containing them, because a signature has to verify against exactly what was signed.
internal sealed class CrlInfo
{
    private const string IssuingDistributionPointOid = "2.5.29.28";
    private const string DeltaCrlIndicatorOid = "2.5.29.27";
    private const string CrlNumberOid = "2.5.29.20";
    private const string AuthorityKeyIdentifierOid = "2.5.29.35";

    private CrlInfo(byte[] encoded, byte[] tbs, byte[] issuer, DateTimeOffset thisUpdate,
        DateTimeOffset? nextUpdate,
        List<(byte[] Serial, DateTimeOffset When)> revoked, string signatureOid, byte[] signature)
    {
        Encoded = encoded;
        Tbs = tbs;
        Issuer = issuer;
        ThisUpdate = thisUpdate;
        NextUpdate = nextUpdate;
        Revoked = revoked;
        SignatureOid = signatureOid;
        Signature = signature;
    }

    // The whole list as it was encoded.
    public byte[] Encoded
    {
        get;
    }

    // The to-be-signed bytes, and so exactly what the issuer's key must verify.
    public byte[] Tbs
    {
        get;
    }
    public byte[] Issuer
    {
        get;
    }
    public DateTimeOffset ThisUpdate
    {
        get;
    }
    public DateTimeOffset? NextUpdate
    {
        get;
    }
    public IReadOnlyList<(byte[] Serial, DateTimeOffset When)> Revoked
    {
        get;
    }
    public string SignatureOid
    {
        get;
    }
    public byte[] Signature
    {
        get;
    }

    // True for a delta list: one carrying `deltaCRLIndicator` (RFC 5280 5.2.4).
    //
    // A delta is never held as evidence of non-revocation. It is issued relative to a
    // complete list and lists only the certificates revoked *since* that list. Holding it
    // as though it were an ordinary list would declare every certificate it does not
    // mention good - which in the worst case means vouching for the signer's own
    // revocation.
    public bool IsDelta
    {
        get; private init;
    }

    // True when the list bears a critical extension this does not understand, or an
    // issuing-distribution point it cannot read.
    public bool HasUnknownCriticalExtension
    {
        get; private init;
    }

    // What this list is declared to cover, or null when it declares nothing - which is the
    // common case, and says *every* certificate under its issuer.
    public CrlScope? Scope
    {
        get; private init;
    }

    // `null` when the bytes are not a CRL.
    public static CrlInfo? TryDecode(byte[] data)
    {
        try
        {
            // DER rules are enforced, so a list in BER or malformed DER throws AsnContentException
            // here or later, and the method returns null.
            var reader = new AsnReader(data, AsnEncodingRules.DER).ReadSequence();

            // The bare to-be-signed structure is what the issuer's key must verify; the
            // signed list is that followed by the algorithm identifier and signature.
            var tbs = reader.PeekEncodedValue().ToArray();
            // The peek has to come before this read, which consumes the to-be-signed structure;
            // reading first would leave nothing to capture for verification.
            var tbsReader = reader.ReadSequence();

            // `version`, where present, is an INTEGER first; otherwise the first element
            // is the SEQUENCE holding the signature algorithm.
            if (tbsReader.PeekTag().HasSameClassAndValue(Asn1Tag.Integer))
            {
                tbsReader.ReadInteger();
            }

            // The algorithm identifier inside the to-be-signed structure is read past.
            // Verification uses the outer identifier read at the end.
            tbsReader.ReadSequence();
            // The issuer is kept as its raw encoded Name so that `IsFor` can compare bytes
            // exactly, with no normalisation of the name.
            var issuer = tbsReader.ReadEncodedValue().ToArray();

            var thisUpdate = ReadTime(tbsReader);

            // `nextUpdate` is optional, and really does happen to be omitted.
            DateTimeOffset? nextUpdate = null;
            if (tbsReader.HasData
                && (tbsReader.PeekTag().HasSameClassAndValue(Asn1Tag.UtcTime)
                    || tbsReader.PeekTag().HasSameClassAndValue(Asn1Tag.GeneralizedTime)))
            {
                nextUpdate = ReadTime(tbsReader);
            }

            var revoked = new List<(byte[] Serial, DateTimeOffset When)>();
            // The revoked-certificates list is optional. When it is absent, the next element is
            // the [0] extensions wrapper rather than a SEQUENCE, so the tag decides.
            if (tbsReader.HasData && tbsReader.PeekTag().HasSameClassAndValue(Asn1Tag.Sequence))
            {
                var entries = tbsReader.ReadSequence();
                while (entries.HasData)
                {
                    var entry = entries.ReadSequence();
                    // The serial is kept as the INTEGER's content bytes exactly as written.
                    // Anything in an entry after its date, such as entry extensions, is left
                    // unread.
                    revoked.Add((entry.ReadIntegerBytes().ToArray(), ReadTime(entry)));
                }
            }

            // `crlExtensions` is [0] EXPLICIT, and it is where `deltaCRLIndicator` lives.
            var isDelta = false;
            var hasUnknownCriticalExtension = false;
            CrlScope? scope = null;

            if (tbsReader.HasData
                && tbsReader.PeekTag().HasSameClassAndValue(new Asn1Tag(TagClass.ContextSpecific, 0)))
            {
                // The [0] EXPLICIT wrapper is a constructed tag holding the Extensions SEQUENCE,
                // so it is read as a tagged sequence.
                var wrapper = tbsReader.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0));
                var extensions = wrapper.ReadSequence();
                while (extensions.HasData)
                {
                    var extension = extensions.ReadSequence();
                    var oid = extension.ReadObjectIdentifier();
                    // `critical` is BOOLEAN DEFAULT FALSE, and DER omits it when false, so no
                    // BOOLEAN here means non-critical.
                    var critical = extension.PeekTag().HasSameClassAndValue(Asn1Tag.Boolean)
                                   && extension.ReadBoolean();
                    var value = extension.ReadOctetString();

                    switch (oid)
                    {
                        case DeltaCrlIndicatorOid:
                            // This is marked whether the extension is flagged critical or not.
                            isDelta = true;
                            break;

                        // What the list says it covers. One this will not read is treated
                        // like an unknown critical extension rather than being half believed.
                        case IssuingDistributionPointOid:
                            try
                            {
                                scope = CrlScope.Read(value);
                            }
                            catch (AsnContentException)
                            {
                                // This applies even to a non-critical issuing-distribution point.
                                // `scope` stays null, but `CoversScopeOf` tests this flag first,
                                // so the null is never read as "covers everything".
                                hasUnknownCriticalExtension = true;
                            }

                            break;

                        // Understood, and of no bearing on what the list covers.
                        case CrlNumberOid:
                        case AuthorityKeyIdentifierOid:
                            break;

                        default:
                            // The OR keeps the flag set once any critical extension this does not
                            // recognise has been seen.
                            hasUnknownCriticalExtension |= critical;
                            break;
                    }
                }
            }

            // Only the OID is taken. Any algorithm parameters are ignored.
            var signatureOid = reader.ReadSequence().ReadObjectIdentifier();
            var signature = reader.ReadBitString(out _);

            return new CrlInfo(data, tbs, issuer, thisUpdate, nextUpdate, revoked, signatureOid, signature)
            {
                IsDelta = isDelta,
                HasUnknownCriticalExtension = hasUnknownCriticalExtension,
                Scope = scope
            };
        }
        catch (AsnContentException)
        {
            return null;
        }
    }

    // Whether this list is *for* a certificate at all: the certificate's issuer name must
    // be exactly the name the list bears as its issuer.
    public bool IsFor(X509Certificate2 certificate) => IsFor(certificate.IssuerName.RawData);

    public bool IsFor(ReadOnlySpan<byte> certificateIssuer) => certificateIssuer.SequenceEqual(Issuer);

    // Every certificate covered, or - where the list declares scope - the subjects the
    // declaration names. Asking the full question of a certificate a list does not speak
    // to would read as good a record that list does not hold.
    //
    // A scope that cannot be meant as a full scope is refused altogether, not half
    // believed: a list that says `onlyContainsCACerts` is no evidence the ordinary
    // certificate it appears to mention is still good, because that declaration forbids it
    // coming from that list at all.
    [System.Runtime.Versioning.UnsupportedOSPlatform("browser")]
    public bool CoversScopeOf(X509Certificate2 certificate) =>
        CoversScopeOf(
            certificate.Extensions.OfType<X509BasicConstraintsExtension>().FirstOrDefault()
                ?.CertificateAuthority ?? false,
            () => CertificateUrls.CrlDistributionPoints(certificate));

    public bool CoversScopeOf(CertificateFacts certificate) =>
        CoversScopeOf(certificate.IsCertificateAuthority, () => certificate.CrlDistributionPoints);

    private bool CoversScopeOf(bool isCa, Func<IReadOnlyList<Uri>> distributionPoints)
    {
        // A delta is not a list the holder may stand on as absence, whatever its scope says.
        if (IsDelta || HasUnknownCriticalExtension)
        {
            // This must come before the scope test, because a null `Scope` returns true below.
            return false;
        }

        if (Scope is not { } scope)
        {
            return true;
        }

        if (scope.OnlySomeReasons || scope.IndirectCrl || scope.OnlyAttributeCertificates)
        {
            return false;
        }

        if (scope.OnlyUserCertificates && isCa
            || scope.OnlyCaCertificates && !isCa)
        {
            return false;
        }

        if (scope.HasDistributionPoint)
        {
            var named = distributionPoints();
            return scope.DistributionPoints.Count > 0
                   && scope.DistributionPoints.Any(
                       point => named.Any(
                           url => string.Equals(url.OriginalString, point, StringComparison.Ordinal)));
        }

        return true;
    }

    // RFC 5280's dates are `Time`: a UTCTime below 2050, GeneralizedTime from then on.
    internal static DateTimeOffset ReadTime(AsnReader reader) => reader.PeekTag().HasSameClassAndValue(Asn1Tag.UtcTime)
        ? reader.ReadUtcTime()
        : reader.ReadGeneralizedTime();

    // Whether the issuer's key verifies the list's signature over its to-be-signed bytes.
    [System.Runtime.Versioning.UnsupportedOSPlatform("browser")]
    public bool VerifySignature(X509Certificate2 issuer)
    {
        if (CmsAlgorithms.HashOfSignature(SignatureOid) is not { } hash)
        {
            // A signature algorithm with no known hash fails verification rather than being
            // skipped.
            return false;
        }

        // The hash is over `Tbs`, the to-be-signed bytes as they appeared, not a re-encoding of
        // them.
        return CmsSignerInfo.VerifyHash(issuer, CmsAlgorithms.Hash(hash, Tbs), hash, Signature);
    }

    // When this list says the serial was revoked, or null when it does not list it.
    //
    // Serials are compared as written in the list, by `CmsSignerInfo.SameSerial`.
    public DateTimeOffset? RevocationOf(ReadOnlySpan<byte> serial)
    {
        foreach (var (written, when) in Revoked)
        {
            // The first match wins, so a serial listed twice reports its earlier date.
            if (CmsSignerInfo.SameSerial(written, serial))
            {
                return when;
            }
        }

        return null;
    }
}
