using System.Globalization;
using Garrarix.Pdf.Licensing;

namespace Garrarix.Pdf.Barcodes;

/// <summary>
/// The addresses of a product passport, and the QR code that prints the one named by it.
/// </summary>
/// <remarks>
/// <para>
/// The address may be one of GS1 Digital Link, made from a GTIN with an optional batch and serial, or one of an
/// identifier of ISO/IEC 15459, which joins an issuing agency code, a company identification and a serial under a
/// domain. Any other absolute web address can be used as a <see cref="PassportIdentifierScheme.IdentificationLink">link
/// for identification</see>.
/// </para>
/// <para>
/// The QR code is <see cref="ToQrCode">made from the address directly</see>.
/// </para>
/// </remarks>
[LicensedFeature(LicensedFeature.BarcodesPremium)]
public sealed class ProductPassportLink
{
    /// <summary>The most characters in an address that keep its QR code small enough to print on a product.</summary>
    public const int MaxLength = 213;

    /// <summary>The most characters in a unique item identifier of ISO/IEC 15459.</summary>
    public const int MaxUniqueIdentifierLength = 50;

    /// <summary>
    /// Points per millimetre, about 2.835, so 20 mm is about 56.7 points and 100 points is about
    /// 35.3 mm.
    /// </summary>
    private const double Millimetre = 72.0 / 25.4;

    private ProductPassportLink(PassportIdentifierScheme scheme, string uri, Gs1ElementString? data, string? uniqueIdentifier = null)
    {
        Scheme = scheme;
        Uri = uri;
        Data = data;
        UniqueIdentifier = uniqueIdentifier;
    }

    /// <summary>Which defined address has been made.</summary>
    public PassportIdentifierScheme Scheme { get; }

    /// <summary>
    /// The address that a carrier of this link holds.
    /// </summary>
    public string Uri { get; }

    /// <summary>The element string of a GS1 Digital Link, and <see langword="null"/> for the other two addresses.</summary>
    public Gs1ElementString? Data { get; }

    /// <summary>The unique item identifier of an ISO/IEC 15459 link, and <see langword="null"/> for the other two addresses.</summary>
    public string? UniqueIdentifier { get; }

    /// <summary>The text printed beside the code: the element string, the unique item identifier, or else the address.</summary>
    public string HumanReadable => Data?.HumanReadable ?? UniqueIdentifier ?? Uri;

    /// <summary>Makes an address of GS1 Digital Link that names an item, a series or a batch on a resolver of a product passport.</summary>
    /// <param name="gtin">The GTIN of the product, of 14 digits with a valid check digit.</param>
    /// <param name="serial">The serial of the item, of at most twenty characters, or <see langword="null"/> for a batch of the same product.</param>
    /// <param name="lot">The batch or lot of the item, of at most twenty characters.</param>
    /// <param name="domain">The resolver of the passport, to which the key is appended.</param>
    public static ProductPassportLink Gs1(string gtin, string? serial = null, string? lot = null, string domain = "https://id.gs1.org")
    {
        ArgumentNullException.ThrowIfNull(gtin);
        ArgumentNullException.ThrowIfNull(domain);

        // Both gates run before any argument is checked, so an unsupported or unlicensed call
        // fails the same way whatever it is given.
        if (!PremiumBarcodesFeature.IsSupported)
        {
            throw PremiumBarcodesFeature.Unavailable();
        }
        License.Require(LicensedFeature.BarcodesPremium);

        // Problems are gathered rather than thrown one by one, so a caller sees every bad part in
        // a single exception.
        List<ProfileProblem> problems = new();

        if (!Gs1Checks.IsKey(gtin, 14))
        {
            problems.Add(new ProfileProblem("gtin", "The GTIN has 14 digits and a valid check digit, not '" + gtin + "'."));
        }
        if (serial is not null)
        {
            MedicinePack.Field(problems, nameof(serial), serial, 20);
        }
        if (lot is not null)
        {
            MedicinePack.Field(problems, nameof(lot), lot, 20);
        }
        CheckDomain(problems, domain);

        if (problems.Count > 0)
        {
            throw new ProfileException(problems);
        }

        // The GTIN comes first, then the lot before the serial, matching the path order of GS1
        // Digital Link.
        List<Gs1Element> elements = new() { new Gs1Element("01", gtin) };
        if (lot is not null)
        {
            elements.Add(new Gs1Element("10", lot));
        }
        if (serial is not null)
        {
            elements.Add(new Gs1Element("21", serial));
        }

        Gs1ElementString data = Gs1ElementString.Of(elements);
        // Trimming trailing slashes keeps a domain given with one from yielding a double slash
        // before the key. An address that is too long is blamed on the domain.
        return Checked(new ProductPassportLink(PassportIdentifierScheme.Gs1DigitalLink, Gs1DigitalLink.ToUri(data, domain.TrimEnd('/')), data), nameof(domain));
    }

    /// <summary>Makes an address of an ISO/IEC 15459 identifier.</summary>
    /// <param name="issuingAgencyCode">The registered issuing agency code, of one to three capital letters or digits; an all-digit code belongs to GS1 and is refused.</param>
    /// <param name="companyIdentification">The identification issued by that agency, of capital letters and digits.</param>
    /// <param name="serial">
    /// The code the company has assigned to one item, or to a batch of items, of capital letters, digits, '-' and '.'.
    /// The combination of the three elements is the unique item identifier, of at most fifty characters.
    /// </param>
    /// <param name="domain">The resolver or website of the passport, to which the identifier is appended.</param>
    public static ProductPassportLink Iso15459(string issuingAgencyCode, string companyIdentification, string serial, string domain)
    {
        ArgumentNullException.ThrowIfNull(issuingAgencyCode);
        ArgumentNullException.ThrowIfNull(companyIdentification);
        ArgumentNullException.ThrowIfNull(serial);
        ArgumentNullException.ThrowIfNull(domain);

        if (!PremiumBarcodesFeature.IsSupported)
        {
            throw PremiumBarcodesFeature.Unavailable();
        }
        License.Require(LicensedFeature.BarcodesPremium);

        List<ProfileProblem> problems = new();

        // An all-digit code is refused only once the code is otherwise well formed, so each bad
        // code gets one message.
        if (issuingAgencyCode.Length is 0 or > 3 || !issuingAgencyCode.All(IsUpperAlphanumeric))
        {
            problems.Add(new ProfileProblem(nameof(issuingAgencyCode), "The issuing agency code has one to three capital letters or digits, not '" + issuingAgencyCode + "'."));
        }
        else if (issuingAgencyCode.All(char.IsAsciiDigit))
        {
            problems.Add(new ProfileProblem(nameof(issuingAgencyCode), "The issuing agency code '" + issuingAgencyCode + "' belongs to GS1; make the link of a GTIN with ProductPassportLink.Gs1."));
        }
        if (companyIdentification.Length == 0 || !companyIdentification.All(IsUpperAlphanumeric))
        {
            problems.Add(new ProfileProblem(nameof(companyIdentification), "The company identification has capital letters and digits, not '" + companyIdentification + "'."));
        }
        if (serial.Length == 0 || !serial.All(c => IsUpperAlphanumeric(c) || c is '-' or '.'))
        {
            problems.Add(new ProfileProblem(nameof(serial), "The serial number has capital letters, digits, '-' and '.', not '" + serial + "'."));
        }

        string uniqueIdentifier = issuingAgencyCode + companyIdentification + serial;
        // The length is judged only when every part is valid, so a bad part does not also draw a
        // length problem. For example, 3 + 20 + 28 = 51 characters is refused.
        if (problems.Count == 0 && uniqueIdentifier.Length > MaxUniqueIdentifierLength)
        {
            problems.Add(new ProfileProblem(nameof(serial), $"The unique item identifier {uniqueIdentifier} has {uniqueIdentifier.Length} characters, more than the {MaxUniqueIdentifierLength} of ISO/IEC 15459."));
        }
        CheckDomain(problems, domain);

        if (problems.Count > 0)
        {
            throw new ProfileException(problems);
        }

        // The parts are joined without separators. Codes "LA" and "ABC" with serial "12.3" give
        // "LAABC12.3", put after a single slash.
        string uri = domain.TrimEnd('/') + "/" + uniqueIdentifier;
        return Checked(new ProductPassportLink(PassportIdentifierScheme.Iso15459, uri, null, uniqueIdentifier), nameof(domain));
    }

    /// <summary>Makes a link for identification from any absolute https or http address without a fragment.</summary>
    public static ProductPassportLink Identification(string uri)
    {
        ArgumentNullException.ThrowIfNull(uri);

        if (!PremiumBarcodesFeature.IsSupported)
        {
            throw PremiumBarcodesFeature.Unavailable();
        }
        License.Require(LicensedFeature.BarcodesPremium);

        if (!IsWebAddress(uri))
        {
            throw new ProfileException(new[] { new ProfileProblem(nameof(uri), "The link is an absolute https or http address without a fragment, not '" + uri + "'.") });
        }

        return Checked(new ProductPassportLink(PassportIdentifierScheme.IdentificationLink, uri, null), nameof(uri));
    }

    /// <summary>The QR code <see cref="Barcode"/> of the link.</summary>
    public Barcode ToQrCode(QrErrorCorrection errorCorrection = QrErrorCorrection.Medium)
    {
        return Barcode.QrCode(Uri, errorCorrection);
    }

    /// <summary>
    /// The width of the smallest QR code that holds the link, in points: the minimum module width of the table times
    /// the modules of the symbol with its quiet zone.
    /// </summary>
    public double MinimumSize(BarcodeDimensions? dimensions = null, QrErrorCorrection errorCorrection = QrErrorCorrection.Medium)
    {
        // A 25-module symbol with a quiet zone of 4 on each side is 33 modules. At a minimum
        // module width of 0.8 points it is 26.4 points.
        return Table(dimensions).MinimumModuleWidth * SideInModules(errorCorrection);
    }

    /// <summary>
    /// Every way the QR code at the given width falls short of the table's measures; an empty list is a code that is
    /// large enough.
    /// </summary>
    /// <param name="size">The side of the square the label allows the code, in points.</param>
    /// <param name="dimensions">The table of two-dimensional symbols; a table for linear barcodes is refused.</param>
    public IReadOnlyList<ProfileProblem> CheckSize(double size, BarcodeDimensions? dimensions = null, QrErrorCorrection errorCorrection = QrErrorCorrection.Medium)
    {
        // A zero, negative or non-finite size would give a meaningless module width in the
        // division below.
        if (!double.IsFinite(size) || size <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(size), size, "The size is a positive length in points.");
        }
        int modules = SideInModules(errorCorrection);
        BarcodeDimensions table = Table(dimensions);
        // The module width actually printed is the allowed side shared among all modules, quiet
        // zone included. Each table message becomes one problem, with widths in millimetres.
        return table.Check(size / modules).Select(message =>
            new ProfileProblem(nameof(size), string.Create(CultureInfo.InvariantCulture,
                $"The QR code of {modules} modules with its quiet zone is {size / Millimetre:0.#} mm wide. {message} Print it at least {table.MinimumModuleWidth * modules / Millimetre:0.#} mm wide."))).ToList();
    }

    /// <inheritdoc/>
    public override string ToString() => Uri;

    /// <summary>
    /// The code is built in full, because the error correction level changes the symbol's size.
    /// </summary>
    private int SideInModules(QrErrorCorrection errorCorrection)
    {
        Barcode code = ToQrCode(errorCorrection);
        return code.Width + 2 * code.QuietZone;
    }

    private static BarcodeDimensions Table(BarcodeDimensions? dimensions)
    {
        BarcodeDimensions table = dimensions ?? BarcodeDimensions.Gs1RetailPos2D;
        // A table with a nonzero minimum height is taken as one for linear barcodes.
        if (table.MinimumHeight == 0)
        {
            return table;
        }
        throw new ArgumentException("The dimensions " + table.Name + " are for linear barcodes; a QR code takes a table of two-dimensional symbols, such as " + nameof(BarcodeDimensions) + "." + nameof(BarcodeDimensions.Gs1RetailPos2D) + ".", nameof(dimensions));
    }

    private static void CheckDomain(List<ProfileProblem> problems, string domain)
    {
        // The key is appended to the path, so a query in the domain would leave it after the
        // query. A fragment is already refused by IsWebAddress.
        if (!IsWebAddress(domain) || domain.Contains('?', StringComparison.Ordinal))
        {
            problems.Add(new ProfileProblem(nameof(domain), "The domain is an absolute https or http address without a query or a fragment, not '" + domain + "'."));
        }
    }

    private static bool IsUpperAlphanumeric(char c) => char.IsAsciiDigit(c) || char.IsAsciiLetterUpper(c);

    private static ProductPassportLink Checked(ProductPassportLink link, string field)
    {
        // A length of exactly MaxLength is still accepted.
        return link.Uri.Length <= MaxLength
            ? link
            : throw new ProfileException(new[] { new ProfileProblem(field, $"The link has {link.Uri.Length} characters, more than the {MaxLength} that keep its QR code small enough to print on a product.") });
    }

    private static bool IsWebAddress(string text)
    {
        // Only http and https with a host are accepted. Spaces, control characters and anything
        // beyond '~' (including all non-ASCII) are refused, so the address holds only printable
        // ASCII.
        return System.Uri.TryCreate(text, UriKind.Absolute, out System.Uri? parsed)
            && parsed.Scheme is var scheme && (scheme == System.Uri.UriSchemeHttps || scheme == System.Uri.UriSchemeHttp)
            && parsed.Host.Length > 0
            && !text.Contains('#', StringComparison.Ordinal)
            && !text.Any(c => c is <= ' ' or > '~');
    }
}
