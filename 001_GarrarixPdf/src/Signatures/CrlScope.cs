using System.Formats.Asn1;

namespace Garrarix.Pdf.Signatures;

// What a CRL's issuing-distribution point says the list covers.
//
// Absent, a list covers every certificate under its issuer. See
// `CrlInfo.CoversScopeOf`.
internal sealed record CrlScope(
    // A `distributionPoint` was named; the list then covers only certificates naming one
    // of the same URIs.
    bool HasDistributionPoint,
    IReadOnlyList<string> DistributionPoints,
    bool OnlyUserCertificates,
    bool OnlyCaCertificates,

    // Reasons this list does not consider. A certificate missing from a list is good
    // evidence only where the list considers every reason, so this is decisive
    // (RFC 5280 5.2.5).
    bool OnlySomeReasons,

    // The list may hold certificates issued by an authority other than the list's own
    // issuer. Verifying the list's signature does not say its signer may speak for those.
    bool IndirectCrl,

    // `onlyContainsAttributeCerts`: a list of attribute certificates says nothing about an
    // X.509 certificate.
    bool OnlyAttributeCertificates)
{
    // Tolerant of members it does not know, which it skips.
    public static CrlScope Read(byte[] value)
    {
        // Parse failures propagate to `CrlInfo.TryDecode`, which counts them as an unknown
        // critical extension.
        var reader = new AsnReader(value, AsnEncodingRules.DER).ReadSequence();
        var hasPoint = false;
        var onlyUser = false;
        var onlyCa = false;
        var some = false;
        var indirect = false;
        var attribute = false;
        var points = new List<string>();

        while (reader.HasData)
        {
            var tag = reader.PeekTag();
            // Only context-specific members carry meaning here. Anything else is skipped whole.
            if (tag.TagClass is not TagClass.ContextSpecific)
            {
                reader.ReadEncodedValue();
                continue;
            }

            switch (tag.TagValue)
            {
                case 0:
                    {
                        // This is set even when the point is a name relative to the issuer or
                        // holds no URI. `points` then stays empty, and `CoversScopeOf` refuses the
                        // list.
                        hasPoint = true;
                        var point = reader.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0));
                        if (point.HasData
                            && point.PeekTag().HasSameClassAndValue(new Asn1Tag(TagClass.ContextSpecific, 0)))
                        {
                            var name = point.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0));
                            // [6] is the uniformResourceIdentifier choice of GeneralName, encoded
                            // as an IA5String.
                            var uriTag = new Asn1Tag(TagClass.ContextSpecific, 6);
                            while (name.HasData)
                            {
                                if (name.PeekTag().HasSameClassAndValue(uriTag))
                                {
                                    points.Add(name.ReadCharacterString(
                                        UniversalTagNumber.IA5String, uriTag));
                                }
                                else
                                {
                                    // Other GeneralName kinds, such as directory names, contribute
                                    // no URI.
                                    name.ReadEncodedValue();
                                }
                            }
                        }

                        break;
                    }

                case 1:
                    // These booleans default to FALSE and stay false when absent. An explicit
                    // value is taken as written.
                    onlyUser = reader.ReadBoolean(new Asn1Tag(TagClass.ContextSpecific, 1));
                    break;
                case 2:
                    onlyCa = reader.ReadBoolean(new Asn1Tag(TagClass.ContextSpecific, 2));
                    break;
                case 3:
                    // The reason flags are not decoded. Presence alone marks the list partial.
                    reader.ReadEncodedValue();
                    some = true;
                    break;
                case 4:
                    indirect = reader.ReadBoolean(new Asn1Tag(TagClass.ContextSpecific, 4));
                    break;
                case 5:
                    attribute = reader.ReadBoolean(new Asn1Tag(TagClass.ContextSpecific, 5));
                    break;

                default:
                    // Unknown tag numbers are skipped rather than treated as errors.
                    reader.ReadEncodedValue();
                    break;
            }
        }

        return new CrlScope(hasPoint, points, onlyUser, onlyCa, some, indirect, attribute);
    }
}
