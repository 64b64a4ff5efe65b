/*
 * Checks BR-52 against the raw CII XML: every AdditionalReferencedDocument needs a non-blank
 * IssuerAssignedID. Applies limits the check to CII input whose root is the namespaced
 * CrossIndustryInvoice element. Check then reports each empty identifier as a fatal violation,
 * worded by where the document sits and what its type code is.
 */
using System.Globalization;
using System.Xml.Linq;

namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// A rule that needs the invoice's XML, because the information exists nowhere else:
/// an additional referenced document without its identifier is invisible to the model.
/// </summary>
internal static class CiiReferenceRules
{
    /// <summary>
    /// The rule ids this class covers, compared case-sensitively.
    /// </summary>
    internal static readonly IReadOnlySet<string> Rules = new HashSet<string>(StringComparer.Ordinal) { "BR-52" };

    private static readonly XNamespace Rsm = "urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100";
    private static readonly XNamespace Ram = "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100";

    /// <summary>
    /// Both the declared syntax and the namespaced root name must match; CII input with any other
    /// root is not checked here.
    /// </summary>
    internal static bool Applies(XElement root, EInvoiceSyntax syntax) => syntax == EInvoiceSyntax.Cii && root.Name == Rsm + "CrossIndustryInvoice";

    internal static IReadOnlyList<EInvoiceRuleViolation> Check(XElement root)
    {
        List<EInvoiceRuleViolation>? violations = null;
        int supporting = 0;
        // Descendants visits the documents in document order, at header and line level alike.
        foreach (XElement document in root.Descendants(Ram + "AdditionalReferencedDocument"))
        {
            string type = Normalize(document.Element(Ram + "TypeCode")?.Value);
            // Only documents directly under the header agreement count as invoice-level; for any
            // other parent the type code does not choose the message.
            bool invoice = document.Parent?.Name == Ram + "ApplicableHeaderTradeAgreement";
            // The count also includes supporting documents that do have an identifier, so the
            // message gives the position among all header documents of type 916: with three of
            // them and the second one empty, it says document 2.
            if (invoice && type == "916") supporting++;
            // An identifier made only of whitespace counts as missing.
            if (Normalize(document.Element(Ram + "IssuerAssignedID")?.Value).Length > 0) continue;
            XElement? line = document.Ancestors(Ram + "IncludedSupplyChainTradeLineItem").FirstOrDefault();
            // A document below a trade line is reported as that line's object identifier; any
            // other document gets a generic message naming its type code and parent element.
            string message = (invoice ? type : null) switch
            {
                "916" => "Each additional supporting document (BG-24) shall contain a supporting document reference (BT-122); document " + supporting.ToString(CultureInfo.InvariantCulture) + " has none.",
                "130" => "The invoiced object identifier (BT-18) is written as an additional supporting document (BG-24), so it shall have a value like each supporting document reference (BT-122); it has none.",
                "50" => TenderMessage,
                _ => line is not null
                    ? "The line object identifier (BT-128) of " + LineOf(line) + " is written in CII as an additional referenced document, so it shall have a value like each supporting document reference (BT-122); it has none."
                    : $"Each additional referenced document shall have an identifier (ram:IssuerAssignedID); the one with the type code '{type}' under '{document.Parent?.Name.LocalName}' has none."
            };
            (violations ??= []).Add(new EInvoiceRuleViolation("BR-52", EInvoiceSeverity.Fatal, message));
        }
        // The list is created only on the first violation; when there is none, an empty array is
        // returned.
        return violations ?? (IReadOnlyList<EInvoiceRuleViolation>)[];
    }

    /// <summary>
    /// Without a LineID the message contains just "line " followed by nothing.
    /// </summary>
    private static string LineOf(XElement line) => "line " + Normalize(line.Element(Ram + "AssociatedDocumentLineDocument")?.Element(Ram + "LineID")?.Value);

    /// <summary>
    /// Collapses runs of spaces, tabs and line breaks to a single space and trims both ends; null
    /// gives an empty string.
    /// </summary>
    private static string Normalize(string? text) => text is null ? string.Empty : string.Join(' ', text.Split((char[])[' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries));

    internal const string TenderMessage = "The tender or lot reference (BT-17) is written in CII as an additional referenced document, so it shall have a value like each supporting document reference (BT-122); it has none.";
}
