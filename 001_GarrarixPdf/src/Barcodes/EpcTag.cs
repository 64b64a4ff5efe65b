/*
 * Builds EPC tags from GS1 keys, reads them back from the hexadecimal of the EPC memory bank or
 * from an EPC tag URI, and writes them out as a tag URI, a pure identity URI or a GS1 element
 * string. The factories check their key, split it into company prefix and reference, and pass
 * these to Create. Parse decodes the bits and ParseUri the URI fields, and both also end in
 * Create, so each tag is validated and encoded in one place. Create takes the layout from the
 * SchemeInfo table: header, filter, partition, company prefix, a reference in one of four codings,
 * the ITIP piece and total, and a tail in one of five codings, all packed by BitWriter. BitReader
 * and the Read helpers walk the same layout backwards, and Gs1KeyOf rebuilds the key, with its
 * check digit, from the split fields.
 */
using System.Globalization;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text;
using Garrarix.Pdf.Licensing;

namespace Garrarix.Pdf.Barcodes;

/// <summary>
/// An EPC tag: the identity of a physical object in a supply chain, as the GS1 Tag Data Standard
/// puts it.
/// </summary>
/// <remarks>
/// <para>
/// The seven company prefix partitions are 6 to 12 GS1 digits, 40 to 20 bits. <see cref="TagUri"/>
/// is the <b>urn:epc:tag:</b> form, <see cref="PureIdentityUri"/> the <b>urn:epc:id:</b> form and
/// <see cref="Hex"/> the hexadecimal of the EPC memory bank.
/// </para>
/// </remarks>
[LicensedFeature(LicensedFeature.BarcodesPremium)]
public sealed class EpcTag
{
    /// <summary>
    /// The largest value of a 38 bit serial, 2^38 - 1. The SGTIN-96, GRAI-96 and ITIP-110 factories
    /// check against it because their tails in the scheme table are all 38 bits.
    /// </summary>
    public const long Sgtin96MaxSerial = 274877906943;

    /// <summary>
    /// Equal to the 20 character tail of SgtinScheme198. Create itself checks a text serial against
    /// the scheme's TailSize.
    /// </summary>
    public const int Sgtin198MaxSerialLength = 20;

    /// <summary>
    /// The bit width of the company prefix for each partition value 0 to 6, which stands for 12
    /// down to 6 prefix digits. Partition 5, a 7 digit prefix, takes 24 bits, so an SGTIN-96 with
    /// 44 field bits leaves 20 for its reference.
    /// </summary>
    private static readonly int[] PrefixBits = [40, 37, 34, 30, 27, 24, 20];

    /// <summary>
    /// The arguments in order are: name, header byte, total bits, reference coding, bits for prefix
    /// and reference together, digits or characters for prefix and reference together, tail coding,
    /// and tail size. Here 8 header + 3 filter + 3 partition + 44 + 38 serial bits = 96.
    /// </summary>
    private static readonly SchemeInfo SgtinScheme96 = new SchemeInfo(
        "sgtin-96", 0x30, 96, FieldCoding.Padded, 44, 13, TailCoding.Integer, 38);

    /// <summary>
    /// A text tail's size counts characters of 7 bits each: 8 + 6 + 44 + 20 × 7 = 198.
    /// </summary>
    private static readonly SchemeInfo SgtinScheme198 = new SchemeInfo(
        "sgtin-198", 0x36, 198, FieldCoding.Padded, 44, 13, TailCoding.Text, 20);

    private static readonly SchemeInfo SsccScheme96 = new SchemeInfo(
        "sscc-96", 0x31, 96, FieldCoding.Padded, 58, 17, TailCoding.Reserved, 24);

    private static readonly SchemeInfo SglnScheme96 = new SchemeInfo(
        "sgln-96", 0x32, 96, FieldCoding.Padded, 41, 12, TailCoding.Integer, 41);

    private static readonly SchemeInfo SglnScheme195 = new SchemeInfo(
        "sgln-195", 0x39, 195, FieldCoding.Padded, 41, 12, TailCoding.Text, 20);

    private static readonly SchemeInfo GraiScheme96 = new SchemeInfo(
        "grai-96", 0x33, 96, FieldCoding.Padded, 44, 12, TailCoding.Integer, 38);

    private static readonly SchemeInfo GraiScheme170 = new SchemeInfo(
        "grai-170", 0x37, 170, FieldCoding.Padded, 44, 12, TailCoding.Text, 16);

    /// <summary>
    /// Unpadded: the asset reference is a plain integer in the bits the prefix leaves of 82, and
    /// there is no tail.
    /// </summary>
    private static readonly SchemeInfo GiaiScheme96 = new SchemeInfo(
        "giai-96", 0x34, 96, FieldCoding.Unpadded, 82, 25, TailCoding.None, 0);

    /// <summary>
    /// The asset reference is 7 bit text in the 188 bits left after the prefix, padded with zero
    /// bits. It holds at most 30 minus the prefix length characters.
    /// </summary>
    private static readonly SchemeInfo GiaiScheme202 = new SchemeInfo(
        "giai-202", 0x38, 202, FieldCoding.Text, 188, 30, TailCoding.None, 0);

    private static readonly SchemeInfo GsrnScheme96 = new SchemeInfo(
        "gsrn-96", 0x2D, 96, FieldCoding.Padded, 58, 17, TailCoding.Reserved, 24);

    private static readonly SchemeInfo GsrnpScheme96 = new SchemeInfo(
        "gsrnp-96", 0x2E, 96, FieldCoding.Padded, 58, 17, TailCoding.Reserved, 24);

    private static readonly SchemeInfo GdtiScheme96 = new SchemeInfo(
        "gdti-96", 0x2C, 96, FieldCoding.Padded, 41, 12, TailCoding.Integer, 41);

    private static readonly SchemeInfo GdtiScheme174 = new SchemeInfo(
        "gdti-174", 0x3E, 174, FieldCoding.Padded, 41, 12, TailCoding.Text, 17);

    /// <summary>
    /// The 41 bit tail holds the serial digits behind a leading 1, so leading zeros survive.
    /// </summary>
    private static readonly SchemeInfo SgcnScheme96 = new SchemeInfo(
        "sgcn-96", 0x3F, 96, FieldCoding.Padded, 41, 12, TailCoding.NumericString, 41);

    private static readonly SchemeInfo CpiScheme96 = new SchemeInfo(
        "cpi-96", 0x3C, 96, FieldCoding.Unpadded, 51, 15, TailCoding.Integer, 31);

    /// <summary>
    /// Total bits of 0 mark the only variable-length scheme. The six-bit reference ends with a zero
    /// code, so its length, and Parse's check of the stored bits, come from where reading stops.
    /// FieldBits is unused by the six-bit path.
    /// </summary>
    private static readonly SchemeInfo CpiSchemeVar = new SchemeInfo(
        "cpi-var", 0x3D, 0, FieldCoding.SixBit, 0, 30, TailCoding.Integer, 40);

    /// <summary>
    /// Pieces adds a 7 bit piece number and a 7 bit total count between the reference and the tail:
    /// 8 + 6 + 44 + 14 + 38 = 110.
    /// </summary>
    private static readonly SchemeInfo ItipScheme110 = new SchemeInfo(
        "itip-110", 0x40, 110, FieldCoding.Padded, 44, 13, TailCoding.Integer, 38, Pieces: true);

    private static readonly SchemeInfo ItipScheme212 = new SchemeInfo(
        "itip-212", 0x41, 212, FieldCoding.Padded, 44, 13, TailCoding.Text, 20, Pieces: true);

    /// <summary>
    /// The prefix fields are unused here, because Create and Parse give the GID-96 its own 28, 24
    /// and 36 bit layout with no filter or partition.
    /// </summary>
    private static readonly SchemeInfo GidScheme96 = new SchemeInfo(
        "gid-96", 0x35, 96, FieldCoding.Padded, 0, 0, TailCoding.Integer, 36);

    /// <summary>
    /// Parse finds a scheme by header byte and ParseUri finds it by name, so each entry needs a
    /// distinct header and name. The error messages list the names in this order.
    /// </summary>
    private static readonly SchemeInfo[] Schemes = [
        SgtinScheme96, SgtinScheme198, SsccScheme96, SglnScheme96, SglnScheme195,
        GraiScheme96, GraiScheme170, GiaiScheme96, GiaiScheme202, GsrnScheme96, GsrnpScheme96,
        GdtiScheme96, GdtiScheme174, SgcnScheme96, CpiScheme96, CpiSchemeVar,
        ItipScheme110, ItipScheme212, GidScheme96];

    /// <summary>
    /// This field is compared with == against the static schemes. SchemeInfo is a record, so == is
    /// value equality, and the distinct names keep each scheme equal only to itself.
    /// </summary>
    private readonly SchemeInfo _scheme;

    /// <summary>
    /// The constructor only stores the values. Its only caller is Create, which has already checked
    /// the fields and computed the GS1 key and the hexadecimal.
    /// </summary>
    private EpcTag(SchemeInfo scheme, int filter, string companyPrefix, string reference, int? piece,
        int? total, string? serial, string gs1Key, string hex)
    {
        _scheme = scheme;
        Filter = filter;
        CompanyPrefix = companyPrefix;
        Reference = reference;
        Piece = piece;
        Total = total;
        Serial = serial;
        Gs1Key = gs1Key;
        Hex = hex;
    }

    /// <summary>
    /// The scheme name, "sgtin-96" for instance.
    /// </summary>
    public string Scheme
    {
        get { return _scheme.Name; }
    }

    /// <summary>
    /// The 3 bit filter value, 0 to 7. The GID-96 has none.
    /// </summary>
    public int Filter { get; }

    /// <summary>
    /// The company prefix, 6 to 12 digits.
    /// </summary>
    public string CompanyPrefix { get; }

    /// <summary>
    /// The reference within its partition, the item reference or the indicator and an GTIN, the
    /// location reference or the location reference and the leading digit of a GLN, the asset
    /// reference, the EAN-13 an GDTI continues.
    /// </summary>
    public string Reference { get; }

    /// <summary>
    /// The piece number of an ITIP, 0 to 99.
    /// </summary>
    public int? Piece { get; }

    /// <summary>
    /// The total count of an ITIP, 0 to 99.
    /// </summary>
    public int? Total { get; }

    /// <summary>
    /// The serial number. The EPC-96 schemes handle the numeric serials only.
    /// </summary>
    public string? Serial { get; }

    /// <summary>
    /// The GS1 key that holds the identity in an element string: the GTIN-14 with its check digit,
    /// the SSCC-18, the GLN-13, the GRAI with a leading zero and its check digit, the GIAI, the
    /// GSRN-18, the GDTI-13, the GCN-13, the CPI or the ITIP. A GID holds an empty string.
    /// </summary>
    public string Gs1Key { get; }

    /// <summary>
    /// The upper case hexadecimal of the EPC memory bank.
    /// </summary>
    public string Hex { get; }

    /// <summary>
    /// The EPC tag URI, under urn:epc:tag:, with the filter value of all schemes but the GID-96.
    /// </summary>
    public string TagUri
    {
        get
        {
            // The GID-96 has no filter, so its URI leaves out the filter field, and ParseUri does
            // not expect one for it either.
            if (_scheme == GidScheme96)
            {
                return FormattableString.Invariant($"urn:epc:tag:gid-96:{Body()}");
            }

            // With filter 3, prefix 0614141, reference 812345 and serial 6789, an SGTIN-96 gives
            // urn:epc:tag:sgtin-96:3.0614141.812345.6789.
            return FormattableString.Invariant($"urn:epc:tag:{_scheme.Name}:{Filter}.{Body()}");
        }
    }

    /// <summary>
    /// The pure identity URI of the scheme, under urn:epc:id:.
    /// </summary>
    public string PureIdentityUri
    {
        // Kind drops the size from the name, so sgtin-96 and sgtin-198 share urn:epc:id:sgtin:,
        // and the filter is left out.
        get { return FormattableString.Invariant($"urn:epc:id:{_scheme.Kind}:{Body()}"); }
    }

    /// <summary>
    /// The GS1 element string of the identity.
    /// </summary>
    public Gs1ElementString ToElementString()
    {
        // Serial is non-null for each kind that dereferences it with !, because Create requires a
        // serial for Integer, Text and NumericString tails.
        switch (_scheme.Kind)
        {
            case "sgtin":
            {
                return Gs1ElementString.Of(("01", Gs1Key), ("21", Serial!));
            }

            case "sscc":
            {
                return Gs1ElementString.Of(("00", Gs1Key));
            }

            case "sgln":
            {
                // An SGLN serial of 0 names the location itself, so only the GLN is given.
                return Serial == "0" ? Gs1ElementString.Of(("414", Gs1Key)) : Gs1ElementString.Of(("414", Gs1Key), ("254", Serial!));
            }

            case "grai":
            {
                // The serial is joined to the GRAI as one value, as it is for the GDTI and GCN
                // below.
                return Gs1ElementString.Of(("8003", Gs1Key + Serial));
            }

            case "giai":
            {
                return Gs1ElementString.Of(("8004", Gs1Key));
            }

            case "gsrn":
            {
                return Gs1ElementString.Of(("8018", Gs1Key));
            }

            case "gsrnp":
            {
                return Gs1ElementString.Of(("8017", Gs1Key));
            }

            case "gdti":
            {
                return Gs1ElementString.Of(("253", Gs1Key + Serial));
            }

            case "sgcn":
            {
                return Gs1ElementString.Of(("255", Gs1Key + Serial));
            }

            case "cpi":
            {
                return Gs1ElementString.Of(("8010", Gs1Key), ("8011", Serial!));
            }

            case "itip":
            {
                return Gs1ElementString.Of(("8006", Gs1Key), ("21", Serial!));
            }

            // Every kind in the scheme table except gid has a case above, so only a GID-96 reaches
            // this.
            default:
            {
                throw new InvalidOperationException(
                    "A GID has no GS1 key, so it has no GS1 element string.");
            }
        }
    }

    /// <summary>
    /// An SGTIN-96 of a GTIN, of 8, 12, 13 or 14 digits.
    /// </summary>
    public static EpcTag Sgtin96(string gtin, int companyPrefixLength, long serial, int filter = 0)
    {
        RequirePremium();
        // This check runs first, so a serial outside 0 to 2^38 - 1 fails before the GTIN is looked
        // at.
        CheckNumber(serial, Sgtin96MaxSerial, nameof(serial));
        var (prefix, reference)
            = SplitGtin(gtin, companyPrefixLength, filter, nameof(gtin));
        // Number gives the shortest decimal, which Create's Integer check needs because it refuses
        // leading zeros.
        return Create(SgtinScheme96, filter, prefix, reference, null, null, Number(serial));
    }

    /// <summary>
    /// An SGTIN-198 of a GTIN, of 8, 12, 13 or 14 digits, with a serial of up to 20 characters of
    /// the GS1 character set 82.
    /// </summary>
    public static EpcTag Sgtin198(string gtin, int companyPrefixLength, string serial, int filter = 0)
    {
        ArgumentNullException.ThrowIfNull(serial);
        RequirePremium();
        var (prefix, reference)
            = SplitGtin(gtin, companyPrefixLength, filter, nameof(gtin));
        return Create(SgtinScheme198, filter, prefix, reference, null, null, serial);
    }

    /// <summary>
    /// An SSCC-96 of an SSCC-18.
    /// </summary>
    public static EpcTag Sscc96(string sscc, int companyPrefixLength, int filter = 0)
    {
        ArgumentNullException.ThrowIfNull(sscc);
        RequirePremium();
        CheckKey(sscc, 18, "An SSCC", nameof(sscc));
        // This only checks the ranges of prefix length and filter. The split below relies on the
        // prefix length being 6 to 12.
        Partition(companyPrefixLength, filter);
        // The first SSCC digit, the extension, goes in front of the serial reference, and the
        // final check digit is dropped. With a 7 digit prefix, the reference is digit 0 plus
        // digits 8 to 16: 10 digits, which matches ReferenceSpan 17 minus 7.
        return Create(SsccScheme96, filter, sscc.Substring(1, companyPrefixLength),
            sscc[0] + sscc.Substring(1 + companyPrefixLength, 17 - 1 - companyPrefixLength), null, null, null);
    }

    /// <summary>
    /// An SGLN-96 of a GLN, and its serial, which defaults to 0 and names the location itself.
    /// </summary>
    public static EpcTag Sgln96(string gln, int companyPrefixLength, long extension = 0, int filter = 0)
    {
        RequirePremium();
        // 2^41 - 1 is the largest value of the 41 bit SGLN-96 tail.
        CheckNumber(extension, 2199023255551, nameof(extension));
        var (prefix, reference) = Split13(gln, companyPrefixLength, filter, "A GLN", nameof(gln));
        return Create(SglnScheme96, filter, prefix, reference, null, null, Number(extension));
    }

    /// <summary>
    /// An SGLN-195 of a GLN and an alphanumeric serial.
    /// </summary>
    public static EpcTag Sgln195(string gln, int companyPrefixLength, string extension, int filter = 0)
    {
        ArgumentNullException.ThrowIfNull(extension);
        RequirePremium();
        var (prefix, reference) = Split13(gln, companyPrefixLength, filter, "A GLN", nameof(gln));
        return Create(SglnScheme195, filter, prefix, reference, null, null, extension);
    }

    /// <summary>
    /// A GRAI-96 of a GRAI, either the 14 digit value with its leading zero or the 13 digit one
    /// without it.
    /// </summary>
    public static EpcTag Grai96(string grai, int companyPrefixLength, long serial, int filter = 0)
    {
        RequirePremium();
        CheckNumber(serial, Sgtin96MaxSerial, nameof(serial));
        // GraiBody strips the leading zero of a 14 digit GRAI, so Split13 sees 13 digits.
        var (prefix, reference) = Split13(GraiBody(grai), companyPrefixLength, filter, "A GRAI", nameof(grai));
        return Create(GraiScheme96, filter, prefix, reference, null, null, Number(serial));
    }

    /// <summary>
    /// A GRAI-170 of a GRAI and an alphanumeric serial.
    /// </summary>
    public static EpcTag Grai170(string grai, int companyPrefixLength, string serial, int filter = 0)
    {
        ArgumentNullException.ThrowIfNull(serial);
        RequirePremium();
        var (prefix, reference) = Split13(GraiBody(grai), companyPrefixLength, filter, "A GRAI", nameof(grai));
        return Create(GraiScheme170, filter, prefix, reference, null, null, serial);
    }

    /// <summary>
    /// A GIAI-96, of text that is the company prefix followed by the asset reference.
    /// </summary>
    public static EpcTag Giai96(string giai, int companyPrefixLength, int filter = 0)
    {
        ArgumentNullException.ThrowIfNull(giai);
        RequirePremium();
        // The GIAI is not digit-checked here. Create checks the prefix and, for the unpadded
        // coding, requires the reference to be a number without leading zeros that fits its bits.
        var (prefix, reference) = SplitVariable(giai, companyPrefixLength, filter, "A GIAI", nameof(giai));
        return Create(GiaiScheme96, filter, prefix, reference, null, null, null);
    }

    /// <summary>
    /// A GIAI-202, of text that is the company prefix followed by the asset reference.
    /// </summary>
    public static EpcTag Giai202(string giai, int companyPrefixLength, int filter = 0)
    {
        ArgumentNullException.ThrowIfNull(giai);
        RequirePremium();
        var (prefix, reference) = SplitVariable(giai, companyPrefixLength, filter, "A GIAI", nameof(giai));
        return Create(GiaiScheme202, filter, prefix, reference, null, null, null);
    }

    /// <summary>
    /// A GSRN-96 of an 18 digit GSRN.
    /// </summary>
    public static EpcTag Gsrn96(string gsrn, int companyPrefixLength, int filter = 0)
    {
        return Gsrn(GsrnScheme96, gsrn, companyPrefixLength, filter);
    }

    /// <summary>
    /// A GSRNP-96 of an 18 digit GSRN of a provider.
    /// </summary>
    public static EpcTag Gsrnp96(string gsrn, int companyPrefixLength, int filter = 0)
    {
        return Gsrn(GsrnpScheme96, gsrn, companyPrefixLength, filter);
    }

    /// <summary>
    /// A GDTI-96 of a 13 digit GDTI without its check digit.
    /// </summary>
    public static EpcTag Gdti96(string gdti, int companyPrefixLength, long serial, int filter = 0)
    {
        RequirePremium();
        CheckNumber(serial, 2199023255551, nameof(serial));
        var (prefix, reference) = Split13(gdti, companyPrefixLength, filter, "A GDTI", nameof(gdti));
        return Create(GdtiScheme96, filter, prefix, reference, null, null, Number(serial));
    }

    /// <summary>
    /// A GDTI-174 of a 13 digit GDTI without its check digit and an alphanumeric serial.
    /// </summary>
    public static EpcTag Gdti174(string gdti, int companyPrefixLength, string serial, int filter = 0)
    {
        ArgumentNullException.ThrowIfNull(serial);
        RequirePremium();
        var (prefix, reference) = Split13(gdti, companyPrefixLength, filter, "A GDTI", nameof(gdti));
        return Create(GdtiScheme174, filter, prefix, reference, null, null, serial);
    }

    /// <summary>
    /// An SGCN-96 of a 13 digit GCN without its check digit and a 1 to 12 digit serial, which keeps
    /// its leading zeros.
    /// </summary>
    public static EpcTag Sgcn96(string gcn, int companyPrefixLength, string serial, int filter = 0)
    {
        ArgumentNullException.ThrowIfNull(serial);
        RequirePremium();
        var (prefix, reference) = Split13(gcn, companyPrefixLength, filter, "A GCN", nameof(gcn));
        return Create(SgcnScheme96, filter, prefix, reference, null, null, serial);
    }

    /// <summary>
    /// A CPI-96 of a CPI and a serialised component part number.
    /// </summary>
    public static EpcTag Cpi96(string cpi, int companyPrefixLength, long serial, int filter = 0)
    {
        RequirePremium();
        ArgumentNullException.ThrowIfNull(cpi);
        // 2^31 - 1 is the largest value of the 31 bit CPI-96 tail.
        CheckNumber(serial, 0x7FFFFFFF, nameof(serial));
        var (prefix, reference) = SplitVariable(cpi, companyPrefixLength, filter, "A CPI", nameof(cpi));
        return Create(CpiScheme96, filter, prefix, reference, null, null, Number(serial));
    }

    /// <summary>
    /// A CPI-VAR of a CPI and a serialised component part number.
    /// </summary>
    public static EpcTag CpiVar(string cpi, int companyPrefixLength, long serial, int filter = 0)
    {
        RequirePremium();
        ArgumentNullException.ThrowIfNull(cpi);
        // The CPI-VAR tail is 40 bits, but its serial is held to 12 digits, the same limit Create
        // applies through Integer.
        CheckNumber(serial, 999999999999, nameof(serial));
        var (prefix, reference) = SplitVariable(cpi, companyPrefixLength, filter, "A CPI", nameof(cpi));
        return Create(CpiSchemeVar, filter, prefix, reference, null, null, Number(serial));
    }

    /// <summary>
    /// An ITIP-110 of an 18 digit ITIP: the GTIN-14, the piece number and the total count.
    /// </summary>
    public static EpcTag Itip110(string itip, int companyPrefixLength, long serial, int filter = 0)
    {
        RequirePremium();
        CheckNumber(serial, Sgtin96MaxSerial, nameof(serial));
        var (prefix, reference, piece, total)
            = SplitItip(itip, companyPrefixLength, filter);
        return Create(ItipScheme110, filter, prefix, reference, piece, total, Number(serial));
    }

    /// <summary>
    /// An ITIP-212 of an 18 digit ITIP: the GTIN-14, the piece number and the total count.
    /// </summary>
    public static EpcTag Itip212(string itip, int companyPrefixLength, string serial, int filter = 0)
    {
        ArgumentNullException.ThrowIfNull(serial);
        RequirePremium();
        var (prefix, reference, piece, total)
            = SplitItip(itip, companyPrefixLength, filter);
        return Create(ItipScheme212, filter, prefix, reference, piece, total, serial);
    }

    /// <summary>
    /// A GID-96, an EPC with no GS1 key, of a general manager number of 28 bits, an object class of
    /// 24 bits and a serial of 36.
    /// </summary>
    public static EpcTag Gid96(long generalManager, long objectClass, long serial)
    {
        RequirePremium();
        CheckNumber(generalManager, 268435455, nameof(generalManager));
        CheckNumber(objectClass, 16777215, nameof(objectClass));
        CheckNumber(serial, 68719476735, nameof(serial));
        // The GID fields go into the prefix, reference and serial slots. Create writes them with
        // their own widths, and CompanyPrefix and Reference then hold the manager number and the
        // object class.
        return Create(GidScheme96, 0, Number(generalManager), Number(objectClass), null, null, Number(serial));
    }

    /// <summary>
    /// Reads the hexadecimal of the EPC memory bank.
    /// </summary>
    public static EpcTag Parse(string hex)
    {
        ArgumentNullException.ThrowIfNull(hex);
        RequirePremium();
        // Spaces are removed and letters upper-cased before validation, so grouped or lower-case
        // input reads the same.
        string digits = hex.Replace(" ", string.Empty, StringComparison.Ordinal).ToUpperInvariant();
        // Convert.FromHexString needs whole bytes, hence the even length.
        if (digits.Length == 0 || digits.Length % 2 != 0 || !digits.All(char.IsAsciiHexDigit))
        {
            throw new FormatException($"'{hex}' is not an EPC in hexadecimal digits.");
        }

        var reader = new BitReader(Convert.FromHexString(digits));
        // The first 8 bits select the scheme.
        int header = (int)reader.Read(8);
        SchemeInfo? read = Array.Find(Schemes, s => s.Header == header);
        if (read is null)
        {
            throw new FormatException(FormattableString.Invariant(
                $"The EPC header 0x{header:X2} is not one of the schemes of the Tag Data Standard: {string.Join(", ", Schemes.Select(s => s.Name))}."));
        }

        SchemeInfo scheme = read;
        // Fixed-size schemes check the input length up front. BitReader yields zero bits past the
        // end, so without this a short input would decode as zeros.
        if (scheme.Bits != 0)
        {
            CheckStored(scheme, scheme.Bits, digits.Length);
        }

        int? piece = null;
        int? total = null;
        int filter = 0;
        string prefix;
        string reference;
        string? serial = null;
        // The GID-96 has a 28 bit general manager, a 24 bit object class and a 36 bit serial, with
        // no filter or partition.
        if (scheme == GidScheme96)
        {
            prefix = Number(reader.Read(28));
            reference = Number(reader.Read(24));
            serial = Number(reader.Read(36));
        }
        else
        {
            filter = (int)reader.Read(3);
            int partition = (int)reader.Read(3);
            // Three bits allow a value of 7, but PrefixBits has entries only for 0 to 6.
            if (partition > 6)
            {
                throw new FormatException(
                    $"The partition value {partition} of the EPC is not 0 to 6.");
            }

            // Partition 5 gives a 7 digit prefix in 24 bits. For an SGTIN-96 the reference then
            // has 13 - 7 = 6 digits in 44 - 24 = 20 bits.
            int prefixDigits = 12 - partition;
            int referenceSpan = scheme.ReferenceSpan - prefixDigits;
            int referenceBits = scheme.FieldBits - PrefixBits[partition];
            prefix = Digits(reader.Read(PrefixBits[partition]), prefixDigits, "company prefix");
            // The reference is read according to the scheme: zero-padded digits, a plain number, 7
            // bit text ending in zeros, or six-bit text ending in a zero code.
            reference = scheme.Field switch
            {
                FieldCoding.Padded => Digits(reader.Read(referenceBits), referenceSpan, "reference"),
                FieldCoding.Unpadded => Number(reader.Read(referenceBits)),
                FieldCoding.Text => ReadText(reader, referenceBits, referenceSpan, scheme, "reference"),
                _ => ReadSixBit(reader, referenceSpan),
            };

            // For an ITIP only, piece and total are 7 bits each. Values over 99 are left for
            // Create to refuse.
            if (scheme.Pieces)
            {
                piece = (int)reader.Read(7);
                total = (int)reader.Read(7);
            }

            switch (scheme.Tail)
            {
                case TailCoding.Integer:
                    serial = Number(reader.Read(scheme.TailSize));
                    break;
                case TailCoding.Text:
                    // Text tails have no filler beyond their characters, because bits equals
                    // TailSize × 7.
                    serial = ReadText(reader, scheme.TailSize * 7, scheme.TailSize, scheme, "serial number");
                    break;
                case TailCoding.NumericString:
                    {
                        string text = Number(reader.Read(scheme.TailSize));
                        // The stored number must start with the marker 1 and have at least one
                        // digit after it. Removing the marker gives back the serial with its
                        // leading zeros, so 10042 becomes 0042.
                        if (text.Length <= 1 || text[0] != '1')
                        {
                            throw new FormatException(FormattableString.Invariant(
                                $"The serial component {text} of the {scheme.Name.ToUpperInvariant()} EPC does not start with the digit 1 that keeps its leading zeros."));
                        }

                        serial = text[1..];
                        break;
                    }

                case TailCoding.Reserved:
                    // The SSCC, GSRN and GSRNP tails must be all zero.
                    if (reader.Read(scheme.TailSize) != 0)
                    {
                        throw new FormatException(FormattableString.Invariant(
                            $"The {scheme.TailSize} reserved bits of the {scheme.Name.ToUpperInvariant()} EPC are not zero."));
                    }

                    break;
            }
        }

        // For a CPI-VAR the length is known only now. reader.Position counts every bit read, up to
        // and including the six-bit terminator and the 40 bit serial.
        if (scheme.Bits == 0)
        {
            CheckStored(scheme, reader.Position, digits.Length);
        }

        // Encoding again checks the fields as the factories would and yields Hex, and a failure is
        // reported as a FormatException. Hex is rebuilt from the fields, so any digits beyond the
        // stored 16 bit words are not kept.
        try
        {
            return Create(scheme, filter, prefix, reference, piece, total, serial);
        }
        catch (ArgumentException ex)
        {
            throw new FormatException(FormattableString.Invariant(
                $"'{hex}' is not a valid {scheme.Name.ToUpperInvariant()} EPC. {ex.Message}"), ex);
        }
    }

    /// <summary>
    /// Reads an EPC tag URI, both the schemes with a serial and the GID-96 and the schemes without
    /// one.
    /// </summary>
    public static EpcTag ParseUri(string tagUri)
    {
        ArgumentNullException.ThrowIfNull(tagUri);
        RequirePremium();
        string Prefix = "urn:epc:tag:";
        // The search for the colon after the scheme name starts past the prefix. A URI no longer
        // than the prefix gets -1, and so the format error.
        int colon = tagUri.Length > Prefix.Length ? tagUri.IndexOf(':', Prefix.Length) : -1;
        if (!tagUri.StartsWith(Prefix, StringComparison.Ordinal) || colon < 0)
        {
            throw new FormatException($"'{tagUri}' is not an EPC tag URI such as urn:epc:tag:sgtin-96:3.0614141.812345.6789.");
        }

        // Schemes are matched by their exact, case-sensitive name.
        string name = tagUri[Prefix.Length..colon];
        SchemeInfo? read = Array.Find(Schemes, s => s.Name == name);
        if (read is null)
        {
            throw new FormatException($"The EPC scheme '{name}' is not one of {string.Join(", ", Schemes.Select(s => s.Name))}.");
        }

        SchemeInfo scheme = read;
        bool general = scheme == GidScheme96;
        // None and Reserved tails carry no serial in the URI.
        bool serialised = scheme.Tail is not (TailCoding.None or TailCoding.Reserved);
        // The fields are filter, prefix and reference, plus piece and total for an ITIP, plus the
        // serial where there is one. So sgtin-96 has 4 fields, itip-110 has 6 and giai-96 has 3. A
        // GID has manager, object class and serial.
        int fields = general ? 3
            : 3 + (scheme.Pieces ? 2 : 0) + (serialised ? 1 : 0);
        // Splitting into at most fields parts leaves any extra dots in the last part, where
        // Create's checks then judge them.
        string[] part = tagUri[(colon + 1)..].Split('.', fields);
        // The filter must be a single digit from 0 to 7. A GID has no filter field.
        if (part.Length != fields || (!general
            && part[0] is not ("0" or "1" or "2" or "3" or "4" or "5" or "6" or "7")))
        {
            throw new FormatException($"'{tagUri}' does not hold the {fields} fields of {name}{(general ? string.Empty : ", starting with a filter value of 0 to 7")}.");
        }

        try
        {
            if (general)
            {
                return Create(
                    scheme,
                    0,
                    part[0],
                    part[1],
                    null,
                    null,
                    part[2]);
            }

            // Only text references can hold %-escaped characters. Digit and integer references are
            // passed as they stand and checked in Create.
            string reference = scheme.Field is FieldCoding.Text or FieldCoding.SixBit
                ? Unescape(part[2]) : part[2];
            int? piece = null;
            int? total = null;
            if (scheme.Pieces)
            {
                piece = TwoDigits(part[3], "piece number");
                total = TwoDigits(part[4], "total count");
            }

            string? serial = serialised ? part[^1] : null;
            if (scheme.Tail == TailCoding.Text && serial is not null)
            {
                serial = Unescape(serial);
            }

            // The filter is the single digit already checked above, turned into its value.
            return Create(scheme, part[0][0] - '0', part[1], reference, piece, total, serial);
        }
        catch (ArgumentException ex)
        {
            throw new FormatException($"'{tagUri}' is not a valid EPC tag URI. " + ex.Message, ex);
        }
    }

    public override string ToString() => TagUri;

    /// <summary>
    /// Validates every field against the scheme, packs the bits in the order header, filter,
    /// partition, prefix, reference, optional piece and total, then tail, and builds the tag with
    /// its GS1 key and hexadecimal. Invalid fields throw ArgumentException, which Parse and
    /// ParseUri turn into FormatException.
    /// </summary>
    private static EpcTag Create(
        SchemeInfo scheme,
        int filter,
        string prefix,
        string reference,
        int? piece,
        int? total,
        string? serial)
    {
        var writer = new BitWriter();
        writer.Write(scheme.Header, 8);
        // The GID-96 writes three plain integers, each limited by both bit width and digit count,
        // and keeps an empty GS1 key and filter 0.
        if (scheme == GidScheme96)
        {
            writer
                .Write(Integer(prefix, 28, 9, "general manager number"), 28)
                .Write(Integer(reference, 24, 8, "object class"), 24)
                .Write(Integer(serial!, 36, 11, "serial number"), 36);
            return new EpcTag(scheme, 0, prefix, reference, null, null, serial, string.Empty, writer.ToHex());
        }

        // The filter is checked again here because Parse and ParseUri reach Create without going
        // through Partition.
        ArgumentOutOfRangeException.ThrowIfNegative(filter);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(filter, 7);
        // The partition follows from the prefix length, so the length must be one that PrefixBits
        // covers.
        if (prefix.Length is < 6 or > 12 || !prefix.All(char.IsAsciiDigit))
        {
            throw new ArgumentException(
                $"A GS1 company prefix has 6 to 12 digits, not '{prefix}'.", nameof(prefix));
        }

        // A 12 digit prefix is partition 0, and a 6 digit prefix is partition 6.
        int partition = 12 - prefix.Length;
        int referenceDigits = scheme.ReferenceSpan - prefix.Length;
        int referenceBits = scheme.FieldBits - PrefixBits[partition];
        writer
            .Write(filter, 3)
            .Write(partition, 3)
            .Write(BigInteger.Parse(prefix, CultureInfo.InvariantCulture), PrefixBits[partition]);
        switch (scheme.Field)
        {
            case FieldCoding.Padded:
                {
                    if (reference.Length != referenceDigits || !reference.All(char.IsAsciiDigit))
                    {
                        throw new ArgumentException(FormattableString.Invariant(
                            $"With a company prefix of {prefix.Length} digits, the reference of {scheme.Name} has {referenceDigits} digits, not '{reference}'."),
                            nameof(reference));
                    }

                    // A 12 digit prefix leaves an SGLN, GDTI or GCN reference of 0 digits in 41 -
                    // 40 = 1 bit. The empty string cannot be parsed, so zero is written instead.
                    writer.Write(
                        referenceDigits == 0 ? BigInteger.Zero : BigInteger.Parse(reference, CultureInfo.InvariantCulture),
                        referenceBits);
                    break;
                }

            // The reference is a number without leading zeros below 2^referenceBits. A GIAI-96
            // with a 7 digit prefix allows up to 25 - 7 = 18 digits in 82 - 24 = 58 bits.
            case FieldCoding.Unpadded:
                writer.Write(Integer(reference, referenceBits, referenceDigits, "reference"), referenceBits);
                break;
            // The reference holds up to ReferenceSpan minus the prefix length characters of set
            // 82, 7 bits each, followed by zero bits to the end of the field.
            case FieldCoding.Text:
                CheckText(reference, referenceDigits, Gs1Checks.IsCset82, "the GS1 character set 82", "reference");
                writer.WriteText(reference, referenceBits);
                break;
            // Only the CPI-VAR uses six-bit coding. Each character keeps its low 6 bits, so A
            // (0x41) becomes 1 and 0 (0x30) becomes 48, and ReadSixBit reverses this.
            default:
                {
                    CheckText(reference, referenceDigits, Gs1Checks.IsCset39, "digits, upper-case letters and # - /", "reference");
                    foreach (char character in reference)
                    {
                        writer.Write(character & 0x3f, 6);
                    }

                    // The zero code ends the variable-length reference, and it is what ReadSixBit
                    // stops on.
                    writer.Write(0, 6);
                    break;
                }
        }

        // Both values must be 0 to 99, so they fit their 7 bits.
        if (scheme.Pieces)
        {
            if (piece is not (>= 0 and <= 99) || total is not (>= 0 and <= 99))
            {
                throw new ArgumentException(
                    $"The piece number and the total count of an ITIP have two digits each, not {piece} and {total}.",
                    nameof(piece));
            }

            writer.Write(piece.Value, 7).Write(total!.Value, 7);
        }

        // This is the name used in error messages; an SGLN calls its serial an extension.
        string component = scheme.Kind == "sgln" ? "extension" : "serial number";
        switch (scheme.Tail)
        {
            case TailCoding.Integer:
                ArgumentNullException.ThrowIfNull(serial, nameof(serial));
                // Integer tails allow 13 digits, or 12 for the CPI-VAR, on top of the bit limit. A
                // 38 bit serial can reach 274877906943, which is 12 digits.
                writer.Write(Integer(serial, scheme.TailSize,
                    scheme == CpiSchemeVar ? 12 : 13, component), scheme.TailSize);
                break;
            case TailCoding.Text:
                ArgumentNullException.ThrowIfNull(serial, nameof(serial));
                CheckText(serial, scheme.TailSize, Gs1Checks.IsCset82, "the GS1 character set 82", component);
                writer.WriteText(serial, scheme.TailSize * 7);
                break;
            // The serial must be 1 to 12 digits. With the leading 1 that is at most 13 digits,
            // which stays below 2^41.
            case TailCoding.NumericString:
                ArgumentNullException.ThrowIfNull(serial, nameof(serial));
                if (serial.Length is > 12 or 0 || !serial.All(char.IsAsciiDigit))
                {
                    throw new ArgumentException(
                        $"The serial component of an SGCN has 1 to 12 digits, not '{serial}'.", nameof(serial));
                }

                // A leading 1 keeps the leading zeros of the serial.
                writer.Write(BigInteger.Parse("1" + serial, CultureInfo.InvariantCulture), scheme.TailSize);
                break;
            case TailCoding.Reserved:
                // Reserved tails are written as zeros, as Parse requires.
                writer.Write(0, scheme.TailSize);
                break;
        }

        // The stored serial is the text given, so an SGCN serial keeps its leading zeros in Serial
        // and in the URI.
        return new EpcTag(scheme, filter, prefix, reference, piece, total, serial,
            Gs1KeyOf(scheme, prefix, reference, piece, total), writer.ToHex());
    }

    /// <summary>
    /// Rebuilds the GS1 key from the split fields, adding a computed check digit where the key has
    /// one. For the SGTIN, SSCC and ITIP, the first reference digit (the indicator or extension)
    /// goes back in front of the prefix.
    /// </summary>
    private static string Gs1KeyOf(SchemeInfo scheme, string prefix, string reference, int? piece,
        int? total)
    {
        return scheme.Kind switch
        {
            "sgtin" or "sscc" => WithCheckDigit(reference[0] + prefix + reference[1..]),
            "itip" => WithCheckDigit(reference[0] + prefix + reference[1..])
                + FormattableString.Invariant($"{piece!.Value:D2}{total!.Value:D2}"),
            "grai" => "0" + WithCheckDigit(prefix + reference),
            "giai" or "cpi" => prefix + reference,
            _ => WithCheckDigit(prefix + reference),
        };
    }

    /// <summary>
    /// Shared by TagUri and PureIdentityUri: the prefix, the escaped reference, piece and total as
    /// two digits each, then the escaped serial. For a GID the slots hold the manager number,
    /// object class and serial.
    /// </summary>
    private string Body()
    {
        var body = new StringBuilder(CompanyPrefix)
            .Append('.')
            .Append(Escape(Reference));
        if (Piece is { } piece && Total is { } total)
        {
            body.Append(FormattableString.Invariant($".{piece:D2}.{total:D2}"));
        }

        if (Serial is not null)
        {
            // Schemes without a serial have a null Serial, so their body ends after the reference.
            body.Append('.').Append(Escape(Serial));
        }

        return body.ToString();
    }

    /// <summary>
    /// Every factory and parser runs this before building a tag.
    /// </summary>
    private static void RequirePremium()
    {
        if (!PremiumBarcodesFeature.IsSupported)
        {
            throw PremiumBarcodesFeature.Unavailable();
        }

        License.Require(LicensedFeature.BarcodesPremium);
    }

    /// <summary>
    /// Both ends of the range are inclusive: 0 and max pass.
    /// </summary>
    private static void CheckNumber(long value, long max, string parameter)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(value, parameter);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(value, max, parameter);
    }

    /// <summary>
    /// The length is rounded up to whole 16 bit words. An SGTIN-198 needs 208 bits, or 52 hex
    /// digits, while an SGTIN-96 needs exactly 96.
    /// </summary>
    private static void CheckStored(SchemeInfo scheme, int bits, int hexDigits)
    {
        int stored = (bits + 15) / 16 * 16;
        if (hexDigits * 4 < stored)
        {
            throw new FormatException(FormattableString.Invariant(
                $"An {scheme.Name.ToUpperInvariant()} EPC is stored in {stored} bits, more than the {hexDigits * 4} given."));
        }
    }

    /// <summary>
    /// Parses a decimal field against a bit width and a digit limit. Refusing leading zeros leaves
    /// each value one text form, the one Parse reads back from the bits: 0123 fails and 0 passes.
    /// </summary>
    private static BigInteger Integer(string text, int bits, int maxDigits, string field)
    {
        if (text.Length == 0 || text.Length > maxDigits || !text.All(char.IsAsciiDigit)
            || (text.Length > 1 && text[0] == '0')
            || BigInteger.Parse(text, CultureInfo.InvariantCulture) >= BigInteger.One << bits)
        {
            throw new ArgumentException(FormattableString.Invariant(
                $"The {field} is a number below 2^{bits} of at most {maxDigits} digits without leading zeros, not '{text}'."), field);
        }

        return BigInteger.Parse(text, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Requires 1 to maxLength characters, each accepted by allowed; empty text is refused.
    /// </summary>
    private static void CheckText(string text, int maxLength, Func<char, bool> allowed, string set, string field)
    {
        if (text.Length == 0 || text.Length > maxLength || !text.All(allowed))
        {
            throw new ArgumentException(FormattableString.Invariant(
                $"The {field} has 1 to {maxLength} characters of {set}, not '{text}'."), field);
        }
    }

    /// <summary>
    /// Requires exactly two ASCII digits, so 07 gives 7. It reads the ITIP piece and total from
    /// both the 18 digit key and the URI.
    /// </summary>
    private static int TwoDigits(string? text, string field)
    {
        if (text is not { Length: 2 } || text[0] is < '0' or > '9' || text[1] is < '0' or > '9')
        {
            throw new ArgumentException($"The {field} of an ITIP has two digits, not '{text}'.", field);
        }

        return (text[0] - '0') * 10 + text[1] - '0';
    }

    /// <summary>
    /// Pads a GTIN to 14 digits, checks it, and splits off the company prefix after the indicator.
    /// The reference is the indicator followed by the item reference, without the check digit.
    /// </summary>
    private static (string prefix, string reference) SplitGtin(string gtin, int companyPrefixLength,
        int filter, string parameter)
    {
        ArgumentNullException.ThrowIfNull(gtin, parameter);
        if (gtin.Length is not (8 or 12 or 13 or 14))
        {
            throw new ArgumentException($"A GTIN has 8, 12, 13 or 14 digits, not '{gtin}'.", parameter);
        }

        // GTIN-8, GTIN-12 and GTIN-13 become GTIN-14 through leading zeros, so a GTIN-13 gets
        // indicator 0.
        string gtin14 = gtin.PadLeft(14, '0');
        CheckKey(gtin14, 14, "A GTIN", parameter);
        Partition(companyPrefixLength, filter);
        // With a 7 digit prefix, the prefix is digits 1 to 7 and the reference is digit 0 plus
        // digits 8 to 12: 6 digits in all, which matches 13 - 7.
        return (gtin14.Substring(1, companyPrefixLength),
            gtin14[0] + gtin14.Substring(1 + companyPrefixLength, 13 - 1 - companyPrefixLength));
    }

    /// <summary>
    /// Checks the 18 digits, splits the first 14 as a GTIN, and reads the last four as piece and
    /// total.
    /// </summary>
    private static (string prefix, string reference, int piece, int total) SplitItip(
        string itip, int companyPrefixLength, int filter)
    {
        ArgumentNullException.ThrowIfNull(itip);
        if (itip.Length != 18 || !itip.All(char.IsAsciiDigit))
        {
            throw new ArgumentException(
                $"An ITIP has 18 digits: the GTIN-14, the piece number and the total count, not '{itip}'.", nameof(itip));
        }

        var (prefix, reference) = SplitGtin(itip[..14], companyPrefixLength, filter, "itip");
        return (prefix, reference, TwoDigits(itip[14..16], "piece number"), TwoDigits(itip[16..], "total count"));
    }

    /// <summary>
    /// For 13 digit keys: checks the key, takes the first companyPrefixLength digits as the prefix
    /// and the rest up to index 12 as the reference. The last digit is dropped, and Gs1KeyOf
    /// replaces it with a computed check digit.
    /// </summary>
    private static (string prefix, string reference) Split13(string key, int companyPrefixLength,
        int filter, string name, string parameter)
    {
        ArgumentNullException.ThrowIfNull(key, parameter);
        CheckKey(key, 13, name, parameter);
        Partition(companyPrefixLength, filter);
        return (key[..companyPrefixLength], key[companyPrefixLength..12]);
    }

    /// <summary>
    /// Only a 14 digit value starting with 0 is shortened. Anything else passes through for Split13
    /// to check as 13 digits.
    /// </summary>
    private static string GraiBody(string grai)
    {
        ArgumentNullException.ThrowIfNull(grai);
        return grai.Length == 14 && grai[0] == '0' ? grai[1..] : grai;
    }

    /// <summary>
    /// Shared by GSRN-96 and GSRNP-96. The 18th digit is dropped, and prefix plus reference make 17
    /// digits.
    /// </summary>
    private static EpcTag Gsrn(SchemeInfo scheme, string gsrn, int companyPrefixLength, int filter)
    {
        ArgumentNullException.ThrowIfNull(gsrn);
        RequirePremium();
        CheckKey(gsrn, 18, "A GSRN", nameof(gsrn));
        Partition(companyPrefixLength, filter);
        return Create(scheme, filter, gsrn.Substring(0, companyPrefixLength),
            gsrn.Substring(companyPrefixLength, 17 - companyPrefixLength), null, null, null);
    }

    /// <summary>
    /// Splits text of any length at companyPrefixLength. At least one character must follow the
    /// prefix.
    /// </summary>
    private static (string prefix, string reference) SplitVariable(string key, int companyPrefixLength,
        int filter, string name, string parameter)
    {
        Partition(companyPrefixLength, filter);
        if (key.Length <= companyPrefixLength)
        {
            throw new ArgumentException(
                $"{name} holds the company prefix of {companyPrefixLength} digits and a reference after it, not '{key}'.",
                parameter);
        }

        return (key[..companyPrefixLength], key[companyPrefixLength..]);
    }

    /// <summary>
    /// Range checks of prefix length 6 to 12 and filter 0 to 7, done before any Substring that
    /// depends on them.
    /// </summary>
    private static void Partition(int companyPrefixLength, int filter)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(companyPrefixLength, 6);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(companyPrefixLength, 12);
        ArgumentOutOfRangeException.ThrowIfNegative(filter);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(filter, 7);
    }

    /// <summary>
    /// Gs1Checks.IsKey decides both the length and the check digit.
    /// </summary>
    private static void CheckKey(string key, int length, string name, string parameter)
    {
        if (!Gs1Checks.IsKey(key, length))
        {
            throw new ArgumentException(
                $"{name} has {length} digits and a valid check digit, not '{key}'.", parameter);
        }
    }

    /// <summary>
    /// Appends the check character that Gs1Checks computes for the body.
    /// </summary>
    private static string WithCheckDigit(string body) =>
        body + Gs1Checks.CheckCharacter(body.AsSpan());

    private static string Number(long value)
        => value.ToString(CultureInfo.InvariantCulture);

    private static string Number(BigInteger value)
        => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Turns a bit field into exactly count digits with leading zeros, so 614141 with count 7
    /// becomes 0614141. A value too large for the partition's digits is a format error.
    /// </summary>
    private static string Digits(BigInteger value, int count, string field)
    {
        // A reference of zero digits reads back as empty, matching Create writing zero for it.
        if (count == 0 && value.IsZero)
        {
            return string.Empty;
        }

        string text = value.ToString(CultureInfo.InvariantCulture);
        if (text.Length > count)
        {
            throw new FormatException(FormattableString.Invariant(
                $"The {field} {text} of the EPC has more than the {count} digits of its partition."));
        }

        return text.PadLeft(count, '0');
    }

    /// <summary>
    /// Reads maxLength 7 bit characters, where a zero character ends the text and every later one
    /// must also be zero, then checks that the rest of the field's bits are zero. The characters
    /// are not checked against a set here; Create does that.
    /// </summary>
    private static string ReadText(BitReader reader, int bits, int maxLength, SchemeInfo scheme, string field)
    {
        var text = new StringBuilder(maxLength);
        bool ended = false;
        for (int index = 0; index < maxLength; index++)
        {
            char character = (char)reader.Read(7);
            if (character == 0)
            {
                ended = true;
                continue;
            }

            if (ended)
            {
                throw new FormatException(
                    $"The {field} of the {scheme.Name.ToUpperInvariant()} EPC is followed by filler bits that are not zero.");
            }

            text.Append(character);
        }

        // For a GIAI-202 with a 12 digit prefix this is 148 - 18 × 7 = 22 bits; for text tails it
        // is 0.
        if (reader.Read(bits - maxLength * 7) != 0)
        {
            throw new FormatException(
                $"The {field} of the {scheme.Name.ToUpperInvariant()} EPC is followed by filler bits that are not zero.");
        }

        return text.ToString();
    }

    /// <summary>
    /// Reads six-bit codes until a zero code. Codes below 32 map into the letter range by adding
    /// 64, and the others are their own character.
    /// </summary>
    private static string ReadSixBit(BitReader reader, int maxLength)
    {
        var text = new StringBuilder(maxLength);
        // One more code than maxLength is read, so a full-length reference can still be followed
        // by its terminator.
        for (int index = 0; index <= maxLength; index++)
        {
            int value = (int)reader.Read(6);
            if (value == 0)
            {
                return text.ToString();
            }

            text.Append(value < 32 ? (char)(64 | value) : (char)value);
        }

        throw new FormatException(FormattableString.Invariant(
            $"The component or part reference of the CPI-VAR EPC is longer than its {maxLength} characters."));
    }

    /// <summary>
    /// Turns %XX back into the character with that hexadecimal code. A % without two hexadecimal
    /// digits after it is an ArgumentException, which ParseUri reports as a format error.
    /// </summary>
    private static string Unescape(string text)
    {
        var result = new StringBuilder(text.Length);
        for (int index = 0; index < text.Length; index++)
        {
            if (text[index] != '%')
            {
                result.Append(text[index]);
                continue;
            }

            // index + 2 must still be inside the text.
            if (index + 2 >= text.Length || !char.IsAsciiHexDigit(text[index + 1])
                || !char.IsAsciiHexDigit(text[index + 2]))
            {
                throw new ArgumentException(
                    $"The field '{text}' holds a '%' that is not followed by two hexadecimal digits.", nameof(text));
            }

            result.Append((char)int.Parse(text.AsSpan(index + 1, 2), NumberStyles.HexNumber,
                CultureInfo.InvariantCulture));
            index += 2;
        }

        return result.ToString();
    }

    /// <summary>
    /// Escapes %, #, /, quote, &amp;, &lt;, &gt; and ? as % followed by two upper-case hex digits,
    /// so # becomes %23; Unescape reverses this.
    /// </summary>
    private static string Escape(string text)
    {
        var result = new StringBuilder(text.Length);
        foreach (char character in text)
        {
            if (character is '%' or '#' or '/' or '"' or '&' or '<' or '>' or '?')
            {
                result.Append('%').Append(((int)character).ToString("X2", CultureInfo.InvariantCulture));
            }
            else
            {
                result.Append(character);
            }
        }

        return result.ToString();
    }

    /// <summary>
    /// How the reference after the company prefix is coded: zero-padded digits, a plain integer, 7
    /// bit text or six-bit text.
    /// </summary>
    private enum FieldCoding
    {
        Padded,
        Unpadded,
        Text,
        SixBit,
    }

    /// <summary>
    /// How the field after the reference is coded. TailSize counts bits for Integer, NumericString
    /// and Reserved, and characters for Text.
    /// </summary>
    private enum TailCoding
    {
        None,
        Reserved,
        Integer,
        Text,
        NumericString,
    }

    /// <summary>
    /// One row per scheme. FieldBits covers prefix and reference, ReferenceSpan counts their digits
    /// or characters together, and Bits is 0 for the variable length.
    /// </summary>
    private sealed record SchemeInfo(
        string Name,
        byte Header,
        int Bits,
        FieldCoding Field,
        int FieldBits,
        int ReferenceSpan,
        TailCoding Tail,
        int TailSize,
        bool Pieces = false)
    {
        /// <summary>
        /// The name up to the first dash, such as sgtin for sgtin-96, used for URIs, element
        /// strings and GS1 keys. Every name needs a dash.
        /// </summary>
        public string Kind { get; } = Name[..Name.IndexOf('-', StringComparison.Ordinal)];
    }

    /// <summary>
    /// Packs values most significant bit first into a zero-filled buffer.
    /// </summary>
    private sealed class BitWriter
    {
        /// <summary>
        /// 256 bits. The longest layout, a CPI-VAR with a 6 digit prefix and 24 characters, takes 8
        /// + 6 + 20 + 25 × 6 + 40 = 224.
        /// </summary>
        private readonly byte[] _bytes = new byte[32];
        private int _position;

        public BitWriter Write(BigInteger value, int count)
        {
            for (int bit = count - 1; bit >= 0; bit--)
            {
                if ((value >> bit & 1) == 1)
                {
                    // Only ones are set, so each bit must be written once into the zeroed buffer.
                    _bytes[_position / 8] |= (byte)(0x80 >> _position % 8);
                }

                _position++;
            }

            return this;
        }

        public BitWriter WriteText(string text, int bits)
        {
            foreach (char character in text)
            {
                Write(character, 7);
            }

            // Skips the rest of the field, leaving zeros behind the text.
            _position += bits - text.Length * 7;
            return this;
        }

        /// <summary>
        /// The output covers whole 16 bit words: 198 bits give 13 words, which is 26 bytes or 52
        /// hex digits.
        /// </summary>
        public string ToHex() =>
            Convert.ToHexString(_bytes, 0, (_position + 15) / 16 * 2);
    }

    private sealed class BitReader(byte[] bytes)
    {
        private readonly byte[] _bytes = bytes;

        /// <summary>
        /// Counts every bit read, including those past the end, which is what the CPI-VAR length
        /// check uses.
        /// </summary>
        public int Position { get; private set; }

        public BigInteger Read(int count)
        {
            BigInteger value = BigInteger.Zero;
            for (int bit = 0; bit < count; bit++)
            {
                // Bits past the end of the array read as zero.
                bool one = Position / 8 < _bytes.Length
                    && (_bytes[Position / 8] & (0x80 >> Position % 8)) != 0;
                value = value << 1 | (one ? BigInteger.One : BigInteger.Zero);
                Position++;
            }

            return value;
        }
    }
}
