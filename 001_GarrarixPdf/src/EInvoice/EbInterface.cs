using Garrarix.Pdf.Document;
using Garrarix.Pdf.Licensing;

namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// The national standard of Austria for invoices, ebInterface, version 6.1. A syntax alongside
/// UBL, CII and FatturaPA, not a syntax of its own: ebInterface is the Austrian business rules of
/// EN 16931 written as the element names and containers the Austrian schema uses, so an
/// <see cref="Invoice"/> is written and read in that dialect and checked against the profile and
/// the Austrian rules.
/// </summary>
/// <remarks>
/// data/ebInterface-6-1-1/Erstdokument: ebInterface_6p1.xsd, ebInterface_codelists_6p1.xsd,
/// ebInterface_signature_xadeS_6p1_1.xsd and ebInterface_uncefactsubset_6p1.xsd, and
/// Validierungsdateien/ebInterface_6.1_Schematron.sch, _codelists.sch, _zusaetzlicheAT.sch,
/// _YearMonthDate.sch and _UIDCheck.sch.
/// </remarks>
[LicensedFeature(LicensedFeature.EInvoicing)]
public static class EbInterface
{
    /// <summary>
    /// The namespace of ebInterface version 6.1, the only version this writer writes and reads.
    /// It is distinct from version 6.0 (http://www.ebinterface.at/schema/6p0/).
    /// </summary>
    public const string Namespace61 = "http://www.ebinterface.at/schema/6p1/";

    /// <summary>
    /// The Austrian rule that every decimal of an ebInterface invoice holds two decimals or more:
    /// the schema types them without a minimum, but the Austrian ruleset requires two.
    /// </summary>
    public const string DecimalsRule = "GARRARIX-EBINTERFACE-DECIMALS";

    /// <summary>
    /// The Austrian length limits ebInterface adds onto the schema and onto EN 16931, which counts
    /// characters and holds no limit: the name of a standard item (MAX256) and the description of a
    /// line (MAX1000).
    /// </summary>
    public const string LengthRule = "GARRARIX-EBINTERFACE-LENGTH";

    /// <summary>
    /// The Austrian format rules the schema types as text: the calendar year and month of the
    /// invoice period (YYYY-MM), and the code of an item, whose list the schema leaves open but
    /// which holds an EAN-coded number (Ziffern 8,12,13,14; attribute EANCODE or OTHER, when there
    /// is more than one) or a GTIN (Ziffern 1,2,3,4; attribute GTIN).
    /// </summary>
    public const string FormatRule = "GARRARIX-EBINTERFACE-FORMAT";

    /// <summary>
    /// Content of the invoice that ebInterface has no element for, carried because the profile
    /// holds it.
    /// </summary>
    public const string NotCarriedRule = "GARRARIX-EBINTERFACE-NOT-CARRIED";

    /// <summary>An ebInterface 6.1 invoice as UTF-8 XML without a byte order mark.</summary>
    public static byte[] Write(Invoice invoice) =>
        EInvoiceXml.Write(invoice, EInvoiceProfile.EN16931, EInvoiceSyntax.EbInterface, validate: true);

    /// <summary>Writes an ebInterface 6.1 invoice as UTF-8 XML without a byte order mark.</summary>
    public static Task WriteAsync(
        Invoice invoice, Stream output, CancellationToken cancellationToken = default) =>
        EInvoiceXml.WriteAsync(invoice, EInvoiceProfile.EN16931, output, EInvoiceSyntax.EbInterface, validate: true, cancellationToken);

    /// <summary>
    /// Checks an <see cref="Invoice"/> against the profile and against the ebInterface syntax,
    /// on top of what the writer checks.
    /// </summary>
    public static EInvoiceValidationResult Validate(Invoice invoice)
    {
        // The profile violations come first and the Austrian ones after them.
        var profile = EInvoiceValidator.Validate(invoice, EInvoiceProfile.EN16931);
        var austrian = EbInterfaceRules.Check(invoice);
        // With no Austrian violation, the profile result is returned as it is, the same instance.
        if (austrian.Count == 0)
            return profile;
        // Sized for both lists, so the two loops below fill it exactly.
        var violations = new EInvoiceRuleViolation[profile.Violations.Count + austrian.Count];
        var copied = 0;
        foreach (var violation in profile.Violations) violations[copied++] = violation;
        foreach (var violation in austrian) violations[copied++] = violation;
        // The merged result keeps the profile, rule packs, uncovered packs and notice of the
        // profile check; only the violations change.
        return new EInvoiceValidationResult(
            profile.Profile, violations, profile.RulePacks, profile.UncoveredRulePacks, profile.RulePackNotice);
    }

    /// <summary>
    /// Reads the content of an ebInterface 6.1 invoice into an <see cref="Invoice"/>: the parties
    /// with their contact, address, registers and financial account, the totals, the tax breakdown
    /// with its VAT exemption reasons, the allowance charges, each with its tax category and reason
    /// code, the payment terms, the payment means with its account or card, the payment
    /// identification codes with their representation, the delivery posting and the references
    /// that carry a national meaning, and the lines.
    /// </summary>
    public static EInvoiceXmlDocument Read(ReadOnlyMemory<byte> xml)
    {
        // The syntax is recognised from the XML itself, so an invoice in another syntax is refused
        // here rather than returned.
        var document = EInvoiceXml.Read(xml);
        if (document.Syntax != EInvoiceSyntax.EbInterface)
            throw new EInvoiceFormatException(
                $"The XML is a {document.Syntax} invoice, not an ebInterface invoice.");
        return document;
    }
}
