using System.Globalization;

namespace Garrarix.Pdf.Licensing;

/// <summary>
/// A feature that runs only under a licence that includes it. Each value is the number of the bit
/// that a licence sets to unlock it, so every value lies between 0 and 63.
/// </summary>
public enum LicensedFeature
{
    /// <summary>Signature workflows: certifying, timestamped and long-term signatures, and signature fields.</summary>
    SignatureWorkflows = 0,

    /// <summary>PDF/A validation and conversion.</summary>
    PdfA = 1,

    /// <summary>E-invoicing: ZUGFeRD, Factur-X, XRechnung and their validation.</summary>
    EInvoicing = 2,

    /// <summary>Redaction.</summary>
    Redaction = 3,

    /// <summary>Signing adapters for keys held outside the process.</summary>
    SigningAdapters = 4,

    /// <summary>The industrial add-ons.</summary>
    Industrial = 5,

    /// <summary>The premium barcodes of the sibling barcode product.</summary>
    BarcodesPremium = 6
}

/// <summary>
/// The mark a type or member puts on itself to say which licensed feature it belongs to.
/// </summary>
[AttributeUsage(
    AttributeTargets.Class |
    AttributeTargets.Struct |
    AttributeTargets.Constructor |
    AttributeTargets.Method,
    Inherited = false)]
internal sealed class LicensedFeatureAttribute(LicensedFeature feature) : Attribute
{
    public LicensedFeature Feature { get; } = feature;
}

/// <summary>
/// The names under which licences name features and the products they belong to.
/// </summary>
internal static class LicensedFeatures
{
    /// <summary>
    /// The name of this product, and the product an unqualified feature name means.
    /// </summary>
    public const string PdfProduct = "pdf";

    /// <summary>The name the sibling extension product is recognised by.</summary>
    public const string BarcodesProduct = "barcodes";

    /// <summary>The name of a feature entry that means every feature of every product.</summary>
    public const string AllProducts = "*";

    /// <summary>A feature name that means every feature of one product: "<c>&lt;product&gt;.*</c>".</summary>
    public const string AllOfProduct = ".*";

    /// <summary>The name of this product.</summary>
    public const string ThisProduct = PdfProduct;

    /// <summary>The product a feature answers to.</summary>
    public static string ProductOf(LicensedFeature feature) =>
        feature switch
        {
            LicensedFeature.BarcodesPremium => BarcodesProduct,
            _ => PdfProduct
        };

    /// <summary>
    /// The name a feature is written as in a licence: its product and its own name, with a
    /// dot between them.
    /// </summary>
    public static string Key(LicensedFeature feature) =>
        $"{ProductOf(feature)}.{Name(feature)}";

    /// <summary>The name the exception text gives a feature.</summary>
    public static string DisplayName(LicensedFeature feature) =>
        feature switch
        {
            LicensedFeature.SignatureWorkflows => "signature workflows",
            LicensedFeature.PdfA => "PDF/A validation",
            LicensedFeature.EInvoicing => "e-invoicing",
            LicensedFeature.Redaction => "redaction",
            LicensedFeature.SigningAdapters => "signing adapters",
            LicensedFeature.Industrial => "industrial add-ons",
            LicensedFeature.BarcodesPremium => "premium barcodes",
            _ => "feature " + ((int)feature).ToString(CultureInfo.InvariantCulture)
        };

    /// <summary>Every feature.</summary>
    public static readonly LicensedFeature[] All =
    [
        LicensedFeature.SignatureWorkflows,
        LicensedFeature.PdfA,
        LicensedFeature.EInvoicing,
        LicensedFeature.Redaction,
        LicensedFeature.SigningAdapters,
        LicensedFeature.Industrial,
        LicensedFeature.BarcodesPremium
    ];

    /// <summary>
    /// Feature names that are reserved and have no meaning in this release.
    /// </summary>
    public static readonly string[] ReservedKeys =
    [
        "pdf.ocr",
        "pdf.accessibility-retrofit",
        "pdf.convert-to-pdf",
        "pdf.designer-redistribution"
    ];

    /// <summary>
    /// Parses a feature name from a licence; a name that does not name its product is
    /// taken as this product's.
    /// </summary>
    public static bool TryParse(string key, out LicensedFeature feature)
    {
        // "redaction" and "pdf.redaction" parse the same. The match is ordinal, so "PDF.redaction"
        // matches nothing. Names in ReservedKeys are not in All and never parse.
        var name = Qualified(key);
        foreach (var value in All)
            if (string.Equals(Key(value), name, StringComparison.Ordinal))
            {
                feature = value;
                return true;
            }

        // The out value is set only because it must be; callers must check the result.
        feature = LicensedFeature.SignatureWorkflows;
        return false;
    }

    /// <summary>
    /// The bits a name from a licence unlocks: a feature, every feature of one product, or an
    /// <see cref="AllProducts"/> that means everything either product has.
    /// </summary>
    public static ulong Unlocks(string key)
    {
        ulong result = 0;
        if (string.Equals(key, AllProducts, StringComparison.Ordinal))
        {
            foreach (var feature in All)
                result |= 1UL << (int)feature;
        }
        else if (key.EndsWith(AllOfProduct, StringComparison.Ordinal))
        {
            // "pdf.*" gives the six pdf features and "barcodes.*" gives BarcodesPremium. ".*"
            // alone, or an unknown product, gives 0.
            var product = key[..^AllOfProduct.Length];
            foreach (var feature in All)
                if (string.Equals(ProductOf(feature), product, StringComparison.Ordinal))
                    result |= 1UL << (int)feature;
        }
        else if (TryParse(key, out var feature))
        {
            result |= 1UL << (int)feature;
        }

        return result;
    }

    /// <summary>
    /// Qualifies a name that does not name its product with this product's name; a name
    /// that names its product, and <see cref="AllProducts"/>, stay as they are.
    /// </summary>
    public static string Qualified(string key) =>
        key.Contains('.', StringComparison.Ordinal) || key == AllProducts ? key : PdfProduct + "." + key;

    /// <summary>The name a feature is shown by: short for this product's features, qualified for others.</summary>
    public static string StatusName(LicensedFeature feature)
    {
        // This gives, for example, "redaction" but "barcodes.premium".
        return ProductOf(feature) == PdfProduct
            ? Name(feature)
            : Key(feature);
    }

    /// <summary>
    /// A new feature also needs a name here, a place in All and, if it is not a pdf feature, a case
    /// in ProductOf. TryParse only matches features in All, and a feature without a name here is
    /// written as "pdf.&lt;number&gt;".
    /// </summary>
    private static string Name(LicensedFeature feature) =>
        feature switch
        {
            LicensedFeature.SignatureWorkflows => "signature-workflows",
            LicensedFeature.PdfA => "pdfa",
            LicensedFeature.EInvoicing => "einvoice",
            LicensedFeature.Redaction => "redaction",
            LicensedFeature.SigningAdapters => "signing-adapters",
            LicensedFeature.Industrial => "industrial",
            LicensedFeature.BarcodesPremium => "premium",
            _ => ((int)feature).ToString(CultureInfo.InvariantCulture)
        };
}
