/*
 * Checks a parsed Factur-X CII or Peppol BIS UBL invoice against the French rules BR-FR-CO-10,
 * BR-FR-29, BR-FR-30 and BR-FR-MV-01, then splices those findings into a core validation result.
 * Check picks the CII or UBL walker from the declared syntax and the root element, and each walker
 * reports through a shared fail callback into one list. The walkers locate parties, delivery
 * locations, object references and lines, and hand each group to the helpers SchemeIds,
 * ReferenceTypes or SchemeReferences. Merge then drops the core's own findings for these rule IDs
 * and appends the XML ones after the rule packs have processed them.
 */
using System.Collections.Frozen;
using System.Xml.Linq;

namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// Syntax checks of the French reading of EN 16931 on the Factur-X CII and Peppol BIS UBL
/// parses: the schemeID of every party and delivery-location identifier
/// (BR-FR-CO-10) and the multiple invoicing-object reference
/// schemes AFL (billing frame) and AVV (invoicing frame) of the invoicing-object types
/// (BR-FR-29) and of the invoice-line-object references (BR-FR-30), and the line subtype
/// of multi-vendor or bidirectional invoices (BR-FR-MV-01). No network is consulted.
/// </summary>
internal static class FranceXmlRules
{
    /// <summary>
    /// Shared by the CII and UBL walkers, so BR-FR-30 messages read the same in both syntaxes.
    /// </summary>
    private const string LineObjectTerm = "line object identifier (BT-128)";

    /// <summary>The rule IDs raised here, for the caller to ignore when it re-runs the core checks on the repaired document.</summary>
    internal static readonly FrozenSet<string> Rules = new[] { "BR-FR-CO-10", "BR-FR-29", "BR-FR-30", "BR-FR-MV-01" }.ToFrozenSet(StringComparer.Ordinal);

    /// <summary>
    /// Elements are matched by namespace plus local name, so a document using other namespace URIs
    /// yields no elements here and therefore no violations.
    /// </summary>
    private static readonly XNamespace Rsm = "urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100";
    private static readonly XNamespace Ram = "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100";
    private static readonly XNamespace Cac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
    private static readonly XNamespace Cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";

    /// <summary>
    /// Each entry names the header section under the transaction, the party element in it, and the
    /// business term quoted in messages; the deliver-to location sits in the delivery section, not
    /// the agreement.
    /// </summary>
    private static readonly (string Section, string Element, string Term)[] CiiParties =
    [
        ("ApplicableHeaderTradeAgreement", "SellerTradeParty", "seller (BT-29)"),
        ("ApplicableHeaderTradeAgreement", "BuyerTradeParty", "buyer (BT-46)"),
        ("ApplicableHeaderTradeSettlement", "PayeeTradeParty", "payee (BT-60)"),
        ("ApplicableHeaderTradeAgreement", "BuyerAgentTradeParty", "buyer agent (EXT-FR-FE-06)"),
        ("ApplicableHeaderTradeSettlement", "PayerTradeParty", "payer (EXT-FR-FE-46)"),
        ("ApplicableHeaderTradeAgreement", "SalesAgentTradeParty", "seller agent (EXT-FR-FE-69)"),
        ("ApplicableHeaderTradeSettlement", "InvoiceeTradeParty", "invoicee (EXT-FR-FE-92)"),
        ("ApplicableHeaderTradeSettlement", "InvoicerTradeParty", "invoicer (EXT-FR-FE-115)"),
        ("ApplicableHeaderTradeDelivery", "ShipToTradeParty", "deliver-to location (BT-71)"),
    ];

    /// <summary>The fatal violations of the rules checked here on the invoice XML.</summary>
    internal static IReadOnlyList<EInvoiceRuleViolation> Check(XElement root, EInvoiceSyntax syntax)
    {
        var violations = new List<EInvoiceRuleViolation>();

        // Every finding from the walkers is Fatal and goes into this one list, which Check
        // returns.
        void Fail(string rule, string message) => violations.Add(new EInvoiceRuleViolation(rule, EInvoiceSeverity.Fatal, message));

        // CII needs the exact namespaced root, while UBL accepts an Invoice or CreditNote root in
        // any namespace; a syntax that does not match its root returns an empty list.
        if (syntax == EInvoiceSyntax.Cii && root.Name == Rsm + "CrossIndustryInvoice")
        {
            Cii(root, Fail);
        }
        else if (syntax == EInvoiceSyntax.Ubl && root.Name.LocalName is "Invoice" or "CreditNote")
        {
            Ubl(root, Fail);
        }

        return violations;
    }

    /// <summary>
    /// Merges the XML checks into the core's result: the core's own violations of the rules
    /// handled here are dropped and replaced by the XML violations, passed through the
    /// result's rule packs. The coverage notice stays the core's.
    /// </summary>
    internal static EInvoiceValidationResult Merge(
        EInvoiceValidationResult result, IReadOnlyList<EInvoiceRuleViolation> xmlViolations, EInvoiceValidationOptions options) {
        var profile = result.Profile;

        // Core findings for these four rule IDs are removed so they are not reported twice next to
        // the XML ones.
        var violations = result.Violations.Where(v => !Rules.Contains(v.Rule)).ToList();
        // When no options or no rule packs are given, the default registry is used.
        violations.AddRange(EInvoiceValidator.ApplyRulePacks(
            xmlViolations.ToList(), result.RulePacks, options?.RulePacks ?? EInvoiceRulePackRegistry.Default));

        return new EInvoiceValidationResult(
            profile, new ArrayEquatableList<EInvoiceRuleViolation>(violations),
            result.RulePacks, result.UncoveredRulePacks, result.RulePackNotice);
    }

    // ---- Factur-X CII ----

    private static void Cii(XElement root, Action<string, string> fail)
    {
        var transaction = root.Element(Rsm + "SupplyChainTradeTransaction");
        // Without a transaction there is nothing to check and nothing is reported.
        if (transaction == null)
        {
            return;
        }

        foreach (var (section, element, term) in CiiParties)
        {
            // A missing section or party yields an empty sequence, so absent parties raise
            // nothing.
            foreach (var party in transaction.Elements(Ram + section).Elements(Ram + element))
            {
                SchemeIds(party.Elements(Ram + "GlobalID"), term, fail);
            }
        }

        // Line delivery locations are checked one line at a time, so a scheme that repeats across
        // two lines is not a duplicate.
        foreach (var line in transaction.Elements(Ram + "IncludedSupplyChainTradeLineItem")
                     .Elements(Ram + "SpecifiedLineTradeDelivery").Elements(Ram + "ShipToTradeParty"))
        {
            SchemeIds(line.Elements(Ram + "GlobalID"), "line deliver-to location (EXT-FR-FE-146)", fail);
        }

        foreach (var agreement in transaction.Elements(Ram + "ApplicableHeaderTradeAgreement"))
        {
            // Header object references are counted within each agreement, so each agreement is
            // checked on its own.
            ReferenceTypes(agreement.Elements(Ram + "AdditionalReferencedDocument"), "BR-FR-29",
                "invoiced object (BT-18)", null, fail);
        }

        foreach (var line in transaction.Elements(Ram + "IncludedSupplyChainTradeLineItem"))
        {
            ReferenceTypes(line.Elements(Ram + "AdditionalReferencedDocument"), "BR-FR-30",
                LineObjectTerm, line, fail);
        }

        // Any missing step on this path gives null, and the profile is normalized before the
        // grouped-frame test.
        var profile = root.Element(Rsm + "ExchangedDocumentContext")?
            .Element(Ram + "BusinessProcessSpecifiedDocumentContextParameter")?.Element(Ram + "ID")?.Value;
        if (FranceRules.IsGroupedFrame(profile is null ? null : Normalize(profile)))
        {
            // BR-FR-MV-01: each line carries its subtype as LineStatusReasonCode.
            foreach (var line in transaction.Elements(Ram + "IncludedSupplyChainTradeLineItem"))
            {
                var document = line.Element(Ram + "AssociatedDocumentLineDocument");
                // Only a present but blank LineStatusReasonCode fails; a line without the document
                // or the code passes.
                if (document != null && document.Elements(Ram + "LineStatusReasonCode")
                        .Any(c => Normalize(c.Value).Length == 0))
                {
                    fail("BR-FR-MV-01", "The line subtype (EXT-FR-FE-163) of line " + LineId(line) +
                                        " of a multi-vendor or bidirectional invoice (" + Normalize(profile!) +
                                        ") shall have a value when it is present.");
                }
            }
        }
    }

    // ---- Peppol BIS UBL ----

    private static void Ubl(XElement root, Action<string, string> fail)
    {
        // Credit notes hold their lines in CreditNoteLine, invoices in InvoiceLine.
        var lineElement = root.Name.LocalName == "CreditNote" ? "CreditNoteLine" : "InvoiceLine";

        foreach (var (party, term) in UblParties(root))
        {
            SchemeIds(party.Elements(Cac + "PartyIdentification").Elements(Cbc + "ID"), term, fail);
        }

        foreach (var location in root.Elements(Cac + "Delivery").Elements(Cac + "DeliveryLocation"))
        {
            SchemeIds(location.Elements(Cbc + "ID"), "deliver-to location (BT-71)", fail);
        }

        foreach (var location in root.Elements(Cac + lineElement).Elements(Cac + "Delivery")
                     .Elements(Cac + "DeliveryLocation"))
        {
            SchemeIds(location.Elements(Cbc + "ID"), "line deliver-to location (EXT-FR-FE-146)", fail);
        }

        foreach (var document in root.Elements(Cac + "AdditionalDocumentReference"))
        {
            SchemeReferences(document.Elements(Cbc + "ID"), "BR-FR-29", "invoiced object (BT-18)", null, fail);
        }

        foreach (var line in root.Elements(Cac + lineElement))
        {
            foreach (var document in line.Elements(Cac + "DocumentReference"))
            {
                SchemeReferences(document.Elements(Cbc + "ID"), "BR-FR-30", LineObjectTerm, line, fail);
            }
        }

        var profile = root.Element(Cbc + "ProfileID")?.Value;
        if (FranceRules.IsGroupedFrame(profile is null ? null : Normalize(profile)))
        {
            // BR-FR-MV-01: each line carries its subtype as the status code of a billing
            // reference to the invoice itself.
            var invoiceId = root.Element(Cbc + "ID")?.Value;
            // Unlike CII, a UBL line fails when no matching reference carries a code, so missing
            // references count as failures.
            foreach (var line in root.Elements(Cac + lineElement))
            {
                // The reference must repeat the invoice's own ID exactly (ordinal, not normalized)
                // and carry a non-blank status code; when the invoice has no ID, every line fails.
                var carries = line.Elements(Cac + "BillingReference").Elements(Cac + "InvoiceDocumentReference")
                    .Where(r => invoiceId is not null && r.Elements(Cbc + "ID")
                        .Any(i => string.Equals(i.Value, invoiceId, StringComparison.Ordinal)))
                    .Elements(Cbc + "DocumentStatusCode")
                    .Any(c => Normalize(c.Value).Length > 0);
                if (!carries)
                {
                    fail("BR-FR-MV-01", "Line " + LineId(line) + " of a multi-vendor or bidirectional invoice (" +
                                        Normalize(profile!) + ") shall carry its subtype (EXT-FR-FE-163) as the " +
                                        "status code of a billing reference to the invoice " + invoiceId + ".");
                }
            }
        }
    }

    /// <summary>
    /// Lazy iterator that yields each party with the term used in messages: seller, its agents and
    /// providers, then the buyer likewise, then payees and payers.
    /// </summary>
    private static IEnumerable<(XElement Party, string Term)> UblParties(XElement root)
    {
        foreach (var party in root.Elements(Cac + "AccountingSupplierParty").Elements(Cac + "Party"))
        {
            yield return (party, "seller (BT-29)");
            foreach (var agent in party.Elements(Cac + "AgentParty"))
            {
                yield return (agent, "seller agent (EXT-FR-FE-69)");
            }

            // Service providers are nested as ServiceProviderParty/Party, while agents are direct
            // AgentParty children.
            foreach (var provider in party.Elements(Cac + "ServiceProviderParty").Elements(Cac + "Party"))
            {
                yield return (provider, "invoicer (EXT-FR-FE-115)");
            }
        }

        foreach (var party in root.Elements(Cac + "AccountingCustomerParty").Elements(Cac + "Party"))
        {
            yield return (party, "buyer (BT-46)");
            foreach (var agent in party.Elements(Cac + "AgentParty"))
            {
                yield return (agent, "buyer agent (EXT-FR-FE-06)");
            }

            foreach (var provider in party.Elements(Cac + "ServiceProviderParty").Elements(Cac + "Party"))
            {
                yield return (provider, "invoicee (EXT-FR-FE-92)");
            }
        }

        foreach (var payee in root.Elements(Cac + "PayeeParty"))
        {
            yield return (payee, "payee (BT-60)");
        }

        foreach (var payer in root.Elements(Cac + "PaymentMeans").Elements(Cac + "PaymentMandate")
                     .Elements(Cac + "PayerParty"))
        {
            yield return (payer, "payer (EXT-FR-FE-46)");
        }
    }

    /// <summary>
    /// Either message is raised at most once per call, however many identifiers break it. Example:
    /// IDs with schemes "A", "A" and one without a scheme give both messages; an empty list gives
    /// none.
    /// </summary>
    private static void SchemeIds(IEnumerable<XElement> ids, string term, Action<string, string> fail)
    {
        var idList = ids.ToList();
        var schemes = new List<string>();
        var hasScheme = false;
        foreach (var id in idList)
        {
            var scheme = id.Attribute("schemeID");
            // An identifier with no schemeID attribute triggers the missing-scheme message.
            if (scheme is null)
            {
                hasScheme = true;
            }
            else
            {
                schemes.Add(scheme.Value);
            }
        }

        if (hasScheme)
        {
            fail("BR-FR-CO-10", "Each identifier of the " + term + " shall have a scheme.");
        }

        // Schemes are compared ordinally, so "a" and "A" count as different.
        if (schemes.Distinct(StringComparer.Ordinal).Count() != schemes.Count)
        {
            fail("BR-FR-CO-10", "Each scheme of the identifiers of the " + term + " shall appear once.");
        }
    }

    private static void ReferenceTypes(
        IEnumerable<XElement> documents, string rule, string term, XElement? line, Action<string, string> fail)
    {
        // Counts are per referenced document, not per code: a document listing AFL twice counts
        // once, and one listing both AFL and AVV counts toward each.
        var overAll = 0;
        var over = 0;
        foreach (var document in documents)
        {
            var codes = document.Elements(Ram + "ReferenceTypeCode").Select(c => c.Value).ToList();
            var hasOverAll = codes.Contains("AFL", StringComparer.Ordinal);
            var hasOver = codes.Contains("AVV", StringComparer.Ordinal);
            overAll += hasOverAll ? 1 : 0;
            over += hasOver ? 1 : 0;
            // Only AFL or AVV documents need a value; a blank IssuerAssignedID fails, but a
            // missing one does not.
            if ((hasOverAll || hasOver) &&
                document.Elements(Ram + "IssuerAssignedID").Any(id => Normalize(id.Value).Length == 0))
            {
                // When a document has both codes, the message names AFL.
                fail(rule, $"The {Term(term, line)} with the scheme {(hasOverAll ? "AFL" : "AVV")} shall have a value.");
            }
        }

        // Example: three documents, two of them with AFL, give overAll 2 and one message saying
        // AFL 2 times and AVV 0 times.
        if (overAll > 1 || over > 1)
        {
            fail(rule, $"The {Term(term, line)} shall have the schemes AFL and AVV at most once each; it has AFL {overAll} times and AVV {over} times.");
        }
    }

    private static void SchemeReferences(
        IEnumerable<XElement> ids, string rule, string term, XElement? line, Action<string, string> fail)
    {
        var overAll = 0;
        var over = 0;
        foreach (var id in ids)
        {
            var scheme = id.Attribute("schemeID")?.Value;
            // Scheme codes match exactly, with no trimming or case folding; other schemes are
            // skipped and not counted.
            if (scheme is not ("AFL" or "AVV"))
            {
                continue;
            }

            overAll += scheme == "AFL" ? 1 : 0;
            over += scheme == "AVV" ? 1 : 0;
            if (Normalize(id.Value).Length == 0)
            {
                fail(rule, $"The {Term(term, line)} with the scheme {scheme} shall have a value.");
            }
        }

        if (overAll > 1 || over > 1)
        {
            fail(rule, "The " + Term(term, line) + " shall have the schemes AFL and AVV at most once each.");
        }
    }

    /// <summary>
    /// Header references pass a null line and keep the bare term; line references append the line's
    /// ID.
    /// </summary>
    private static string Term(string term, XElement? line) =>
        line is null ? term : term + " of line " + LineId(line);

    private static string LineId(XElement line)
    {
        // The line's namespace picks the ID path, RAM for CII and CBC for UBL; a missing ID gives
        // an empty string.
        var id = line.Name.Namespace == Ram
            ? line.Element(Ram + "AssociatedDocumentLineDocument")?.Element(Ram + "LineID")?.Value
            : line.Element(Cbc + "ID")?.Value;
        return Normalize(id ?? string.Empty);
    }

    /// <summary>
    /// Collapses runs of spaces, tabs and line breaks into single spaces and trims the ends, so "
    /// A\t B\n" becomes "A B" and whitespace-only text becomes empty, which the blank-value checks
    /// rely on.
    /// </summary>
    private static string Normalize(string text) =>
        string.Join(' ', text.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
}
