/*
 * Checks an EN 16931 invoice, UBL or CII, for required terms that are missing and for codes
 * outside their lists, and returns the findings as an XmlRuleChecks. Check picks the UBL or CII
 * walk, then queues every currencyID for a currency lookup, then runs a single pass over all
 * elements for tax point date codes, identifier schemes and VAT category codes. Every step writes
 * into one Findings collector. Plain findings are fatal violations capped at fifty, with the
 * overflow only counted. Code lookups are merged into one check per rule, list, code and subject.
 */
using System.Xml.Linq;
using Garrarix.Pdf.Document;

namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// Conformance at the term level that the element grammar can't see: whether a
/// required term is present at all, and whether a coded one uses a real code.
/// These are the EN 16931 business rules BR-01, BR-12 through BR-26,
/// BR-31 through BR-37, BR-41, BR-43, BR-45 through BR-55 and BR-CO-4, and the
/// code list rules BR-CL-03, BR-CL-06, BR-CL-10, BR-CL-11, BR-CL-17 and BR-CL-18.
///
/// Names and parents are matched on the local part of the element name,
/// regardless of namespace.
/// </summary>
internal static class RequiredTerms
{
    /// <summary>The identifier scheme rules.</summary>
    public static IReadOnlySet<string> IdentifierRules { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        "BR-CL-10",
        "BR-CL-11",
    };

    /// <summary>
    /// Whether the document is in a syntax whose identifier schemes are checked.
    /// </summary>
    public static bool ChecksIdentifiers(XElement root, EInvoiceSyntax syntax) =>
        syntax == EInvoiceSyntax.Ubl || root.Name.LocalName == "CrossIndustryInvoice";

    /// <summary>
    /// Collects findings for one Check call. It keeps both kinds in a single list, in the order
    /// they were first found.
    /// </summary>
    private sealed class Findings
    {
        private readonly List<XmlRuleCheck> _checks = [];
        /// <summary>
        /// Key for merging code lookups: a repeat of the same rule, list, code and subject adds to
        /// the existing check's Count instead of adding a new entry.
        /// </summary>
        private readonly Dictionary<(string Rule, string List, string Code, string Subject), XmlRuleCheck> _codes = [];
        /// <summary>
        /// Number of violations stored through Add so far; it stops growing at 50.
        /// </summary>
        private int _fixed;
        /// <summary>
        /// Violations dropped after the first 50; these are only counted, and the count is passed
        /// on to XmlRuleChecks.
        /// </summary>
        private int _more;

        /// <summary>
        /// With no checks and nothing dropped, the shared Empty value is returned instead of a new
        /// object.
        /// </summary>
        public XmlRuleChecks Checks => _checks.Count == 0 && _more == 0 ? XmlRuleChecks.Empty : new(_checks, _more);

        public void Add(string rule, string message)
        {
            // Only plain violations are capped. Code lookups through Code are never counted
            // against the 50.
            if (_fixed < 50)
            {
                _fixed++;
                _checks.Add(new(rule, new EInvoiceRuleViolation(rule, EInvoiceSeverity.Fatal, message)));
            }
            else
            {
                _more++;
            }
        }

        public void Code(string rule, string list, string code, string subject)
        {
            // Three amounts that all carry currencyID 'XXX' on a TaxAmount element give one check
            // whose Count is raised twice, not three checks.
            if (_codes.TryGetValue((rule, list, code, subject), out var grouped))
            {
                grouped.Count++;
                return;
            }

            // The lookup is recorded whether or not the code is valid; this method does not decide
            // whether the code is in the list.
            var check = new XmlRuleCheck(rule, list, code, subject);
            _codes[(rule, list, code, subject)] = check;
            _checks.Add(check);
        }

        /// <summary>Reports a required term whose parent is present but which has no such child, or, when asked, whose parent is missing.</summary>
        public void Missing(XElement? parent, string name, string rule, string term, bool whenParentMissing = false)
        {
            // With a null parent, the term is reported only if whenParentMissing is set. Otherwise
            // it is reported when the parent has no direct child with that local name. A child
            // that is present but empty still counts as present here.
            if (parent is null ? whenParentMissing : Child(parent, name) is null)
            {
                Add(rule, "An invoice shall contain " + term + ".");
            }
        }
    }

    /// <summary>
    /// UBL is chosen by the syntax argument, and CII by the root's local name. A document that is
    /// neither gets Empty and no further checks.
    /// </summary>
    public static XmlRuleChecks Check(XElement root, EInvoiceSyntax syntax, EInvoiceProfile? profile)
    {
        var found = new Findings();

        if (syntax == EInvoiceSyntax.Ubl)
        {
            Ubl(root, found);
        }
        else if (root.Name.LocalName == "CrossIndustryInvoice")
        {
            Cii(root, profile, found);
        }
        else
        {
            return XmlRuleChecks.Empty;
        }

        // A currency carried as an amount's currencyID, on either syntax.
        foreach (var amount in root.Descendants().Where(e => e.Attribute("currencyID") is not null))
        {
            // Every element that carries currencyID is queued, at any depth, in either syntax. The
            // subject is the element's local name, so codes are merged per element name.
            found.Code("BR-CL-03", "currencies", amount.Attribute("currencyID")!.Value.Trim(), amount.Name.LocalName);
        }

        // The cii flag comes from the syntax argument, not from the root name used above.
        Codes(root, syntax == EInvoiceSyntax.Cii, found);

        return found.Checks;
    }

    /// <summary>
    /// The message a code list rule reports with: the currency rule's, or the
    /// identifier scheme rules'.
    /// </summary>
    internal static string CodeMessage(string rule, string code, string subject) => rule == "BR-CL-03"
        ? $"The currency of an amount (currencyID) shall be an ISO 4217 code; '{code}' on {subject} is not one."
        : $"The scheme of the {subject} shall be an ISO/IEC 6523 ICD code; '{code}' is not one.";

    /// <summary>
    /// A UBL line's subtype, read off the status code of the line's billing
    /// reference that points at the invoice's own number.
    /// </summary>
    internal static InvoiceLineSubtype? UblSubtype(XElement line, string? number)
    {
        // Keeps only the billing references whose InvoiceDocumentReference ID equals the given
        // number by ordinal comparison. If the number is null, references with no ID match.
        var references = Children(line, "BillingReference")
            .Select(r => Child(r, "InvoiceDocumentReference"))
            .Where(r => r is not null && string.Equals(Text(r, "ID"), number, StringComparison.Ordinal));

        // The first reference whose DocumentStatusCode maps to a subtype wins. With no match, the
        // result is null.
        return references.Select(r => LineSubtypes.FromCii(Text(r!, "DocumentStatusCode"))).FirstOrDefault(s => s is not null);
    }

    private static void Ubl(XElement root, Findings found)
    {
        // Text is null for an absent element and also for one holding only whitespace, so a blank
        // CustomizationID is reported too.
        if (Text(root, "CustomizationID") is null)
        {
            found.Add("BR-01", "An invoice shall have a specification identifier (BT-24).");
        }

        // The four totals are checked only when LegalMonetaryTotal itself is present. A missing
        // LegalMonetaryTotal produces no BR-12 to BR-15.
        if (Child(root, "LegalMonetaryTotal") is { } total)
        {
            found.Missing(total, "LineExtensionAmount", "BR-12", "the sum of invoice line net amounts (BT-106)");
            found.Missing(total, "TaxExclusiveAmount", "BR-13", "the invoice total amount without VAT (BT-109)");
            found.Missing(total, "TaxInclusiveAmount", "BR-14", "the invoice total amount with VAT (BT-112)");
            found.Missing(total, "PayableAmount", "BR-15", "the amount due for payment (BT-115)");
        }

        // A CreditNote root is checked over CreditNoteLine elements; every other root is checked
        // over InvoiceLine.
        var lineName = root.Name.LocalName == "CreditNote" ? "CreditNoteLine" : "InvoiceLine";

        // On an extended invoice, a line whose billing reference marks it as a
        // base or full subtype is not held to the remaining line terms.
        bool extended = Text(root, "CustomizationID")?.Contains(":extended", StringComparison.OrdinalIgnoreCase) == true;
        // The invoice's own number, used by UblSubtype to pick out the billing reference that
        // carries a line's subtype.
        string? number = Text(root, "ID");

        foreach (var line in Children(root, lineName))
        {
            // A line without a usable ID is shown as 'line ?' in messages.
            var where = "line " + (Text(line, "ID") ?? "?");
            // BR-24 is checked on every line, including group and information lines of an extended
            // invoice.
            found.Missing(line, "LineExtensionAmount", "BR-24", "an invoice line net amount (BT-131) (" + where + ")");

            // Outside extended invoices every line is checked in full. On an extended invoice,
            // only a subtype of Group or Information skips the rest, and a line with no subtype is
            // still checked.
            bool requiresQuantity = !extended || UblSubtype(line, number)
                is not (InvoiceLineSubtype.Group or InvoiceLineSubtype.Information);

            if (requiresQuantity)
            {
                // Either quantity element satisfies BR-22, so a credit note line with
                // CreditedQuantity passes.
                if (Child(line, "InvoicedQuantity") is null && Child(line, "CreditedQuantity") is null)
                {
                    found.Add("BR-22", "Each invoice line shall have an invoiced quantity (BT-129); " + where + " has none.");
                }

                // Passing true makes a line with no Price at all report BR-26, not just a Price
                // without PriceAmount.
                found.Missing(Child(line, "Price"), "PriceAmount", "BR-26", "an item net price (BT-146) (" + where + ")", true);

                // Child and Text accept null, so a missing Item or ClassifiedTaxCategory falls
                // through to the same BR-CO-4 finding.
                if (Text(Child(Child(line, "Item"), "ClassifiedTaxCategory"), "ID") is null)
                {
                    found.Add("BR-CO-4", "Each invoice line shall be categorized with an invoiced item VAT category code (BT-151); " + where + " has none.");
                }

                foreach (var charge in Children(line, "AllowanceCharge"))
                {
                    // Only 'true' or '1' marks a charge. An absent or other indicator is treated
                    // as an allowance and gets the allowance rule and wording.
                    bool isCharge = IsTrue(Text(charge, "ChargeIndicator"));
                    found.Missing(charge, "Amount", isCharge ? "BR-43" : "BR-41", $"an invoice line {(isCharge ? "charge amount (BT-141)" : "allowance amount (BT-136)")} ({where})");
                }
            }
        }

        // Only AllowanceCharge elements directly under the root are document level; line ones were
        // handled above.
        foreach (var charge in Children(root, "AllowanceCharge"))
        {
            bool isCharge = IsTrue(Text(charge, "ChargeIndicator"));
            found.Missing(charge, "Amount", isCharge ? "BR-36" : "BR-31", isCharge ? "a document level charge amount (BT-99)" : "a document level allowance amount (BT-92)");

            if (Text(Child(charge, "TaxCategory"), "ID") is null)
            {
                found.Add(
                    isCharge ? "BR-37" : "BR-32",
                    isCharge
                        ? "Each document level charge (BG-21) shall have a document level charge VAT category code (BT-102)."
                        : "Each document level allowance (BG-20) shall have a document level allowance VAT category code (BT-95)."
                );
            }
        }

        // Flattens the TaxSubtotal elements of every TaxTotal, and checks each one as a separate
        // VAT breakdown.
        foreach (var subtotal in Children(root, "TaxTotal").SelectMany(t => Children(t, "TaxSubtotal")))
        {
            var category = Child(subtotal, "TaxCategory");
            // A missing TaxCategory gives a null category and a null Percent, which reports BR-47
            // and BR-48 together.
            Breakdown(found, Child(subtotal, "TaxableAmount"), Child(subtotal, "TaxAmount"), Text(category, "ID"), Child(category, "Percent"));
        }

        foreach (var billing in Children(root, "BillingReference"))
        {
            // A BillingReference with no InvoiceDocumentReference, or with one that has a blank
            // ID, reports BR-55.
            if (Text(Child(billing, "InvoiceDocumentReference"), "ID") is null)
            {
                found.Add("BR-55", "Each preceding invoice reference (BG-3) shall contain a preceding invoice reference (BT-25).");
            }
        }
    }

    private static void Cii(XElement root, EInvoiceProfile? profile, Findings found)
    {
        // The specification identifier is read at
        // ExchangedDocumentContext/GuidelineSpecifiedDocumentContextParameter/ID. A gap anywhere
        // on that path reports BR-01.
        if (Text(Child(Child(root, "ExchangedDocumentContext"), "GuidelineSpecifiedDocumentContextParameter"), "ID") is null)
        {
            found.Add("BR-01", "An invoice shall have a specification identifier (BT-24).");
        }

        // Either of these may be null. The null-tolerant helpers then report nothing for the lines
        // and the header parts below them.
        var transaction = Child(root, "SupplyChainTradeTransaction");
        var settlement = Child(transaction, "ApplicableHeaderTradeSettlement");

        if (Child(settlement, "SpecifiedTradeSettlementHeaderMonetarySummation") is { } total)
        {
            // The Basic WL profile carries no lines, so it has no line total.
            if (profile != EInvoiceProfile.BasicWL)
            {
                found.Missing(total, "LineTotalAmount", "BR-12", "the sum of invoice line net amounts (BT-106)");
            }
            found.Missing(total, "TaxBasisTotalAmount", "BR-13", "the invoice total amount without VAT (BT-109)");
            found.Missing(total, "GrandTotalAmount", "BR-14", "the invoice total amount with VAT (BT-112)");
            found.Missing(total, "DuePayableAmount", "BR-15", "the amount due for payment (BT-115)");
        }

        // Only line items directly under SupplyChainTradeTransaction are checked.
        foreach (var line in Children(transaction, "IncludedSupplyChainTradeLineItem"))
        {
            var where = "line " + (Text(Child(line, "AssociatedDocumentLineDocument"), "LineID") ?? "?");
            var settle = Child(line, "SpecifiedLineTradeSettlement");
            // Unlike UBL, the subtype comes from the line's own LineStatusReasonCode and applies
            // under any profile. No code, or an unknown one, gives null, and the line is checked
            // in full.
            var subtype = LineSubtypes.FromCii(Text(Child(line, "AssociatedDocumentLineDocument"), "LineStatusReasonCode"));

            // A group or information line is not held to the line terms below.
            if (subtype is not (InvoiceLineSubtype.Group or InvoiceLineSubtype.Information))
            {
                // Each of these three terms sits under an intermediate element that may itself be
                // missing. Passing true reports the term in that case too.
                found.Missing(Child(line, "SpecifiedLineTradeDelivery"), "BilledQuantity", "BR-22", "an invoiced quantity (BT-129) (" + where + ")", true);
                found.Missing(Child(settle, "SpecifiedTradeSettlementLineMonetarySummation"), "LineTotalAmount", "BR-24", "an invoice line net amount (BT-131) (" + where + ")", true);
                found.Missing(Child(Child(line, "SpecifiedLineTradeAgreement"), "NetPriceProductTradePrice"), "ChargeAmount", "BR-26", "an item net price (BT-146) (" + where + ")", true);

                if (Text(Child(settle, "ApplicableTradeTax"), "CategoryCode") is null)
                {
                    found.Add("BR-CO-4", "Each invoice line shall be categorized with an invoiced item VAT category code (BT-151); " + where + " has none.");
                }

                foreach (var charge in Children(settle, "SpecifiedTradeAllowanceCharge"))
                {
                    // The CII indicator is nested as ChargeIndicator/Indicator. As in UBL, only
                    // 'true' or '1' counts as a charge.
                    bool isCharge = IsTrue(Text(Child(charge, "ChargeIndicator"), "Indicator"));
                    found.Missing(charge, "ActualAmount", isCharge ? "BR-43" : "BR-41", $"an invoice line {(isCharge ? "charge amount (BT-141)" : "allowance amount (BT-136)")} ({where})");
                }
            }
        }

        foreach (var charge in Children(settlement, "SpecifiedTradeAllowanceCharge"))
        {
            bool isCharge = IsTrue(Text(Child(charge, "ChargeIndicator"), "Indicator"));
            found.Missing(charge, "ActualAmount", isCharge ? "BR-36" : "BR-31", isCharge ? "a document level charge amount (BT-99)" : "a document level allowance amount (BT-92)");

            if (Text(Child(charge, "CategoryTradeTax"), "CategoryCode") is null)
            {
                found.Add(
                    isCharge ? "BR-37" : "BR-32",
                    isCharge
                        ? "Each document level charge (BG-21) shall have a document level charge VAT category code (BT-102)."
                        : "Each document level allowance (BG-20) shall have a document level allowance VAT category code (BT-95)."
                );
            }
        }

        // Each ApplicableTradeTax directly under the header settlement is one VAT breakdown.
        // Line-level ApplicableTradeTax is not reached here.
        foreach (var tax in Children(settlement, "ApplicableTradeTax"))
        {
            Breakdown(found, Child(tax, "BasisAmount"), Child(tax, "CalculatedAmount"), Text(tax, "CategoryCode"), Child(tax, "RateApplicablePercent"));
        }

        foreach (var referenced in Children(settlement, "InvoiceReferencedDocument"))
        {
            // A referenced document with a blank or absent IssuerAssignedID reports BR-55.
            if (Text(referenced, "IssuerAssignedID") is null)
            {
                found.Add("BR-55", "Each preceding invoice reference (BG-3) shall contain a preceding invoice reference (BT-25).");
            }
        }
    }

    /// <summary>
    /// The code lists: a tax point date code, the scheme of an identifier,
    /// and a VAT category code. Where a VAT category code sits decides the
    /// term and the rule it is reported under.
    /// </summary>
    private static void Codes(XElement root, bool cii, Findings found)
    {
        // A single pass over every element in document order. The continue statements make each
        // element fall into at most one of the three checks.
        foreach (var element in root.Descendants())
        {
            var name = element.Name.LocalName;
            var parent = element.Parent?.Name.LocalName;

            // CII takes every DueDateTypeCode at any depth. UBL takes DescriptionCode only where
            // its parent is InvoicePeriod.
            if (cii ? name == "DueDateTypeCode" : name == "DescriptionCode" && parent == "InvoicePeriod")
            {
                var code = element.Value.Trim();

                if (!EInvoiceCodeLists.IsTaxPointDateCode(code, cii))
                {
                    // The allowed codes named in the message differ by syntax, matching the cii
                    // flag passed to IsTaxPointDateCode.
                    found.Add("BR-CL-06", $"The value added tax point date code (BT-8) shall be {(cii ? "5, 29 or 72" : "3, 35 or 432")} of UNTDID 2005; '{code}' is not one.");
                }

                continue;
            }

            // The scheme of an identifier; a SEPA scheme on a UBL seller's or
            // payee's party identifier is let through.
            if (IdentifierRule(element, name, parent, cii) is { } rule)
            {
                // IdentifierRule has already made sure that schemeID exists and is not blank.
                var scheme = element.Attribute("schemeID")!.Value.Trim();

                // The SEPA exemption needs all of these: BR-CL-10, UBL, the scheme 'SEPA' after
                // trimming, and an AccountingSupplierParty or PayeeParty ancestor. Everything else
                // is queued for the icd lookup.
                if (!((rule == "BR-CL-10" && !cii && scheme == "SEPA") && element.Ancestors().Any(a => a.Name.LocalName is "AccountingSupplierParty" or "PayeeParty")))
                {
                    found.Code(rule, "icd", scheme, IdentifierTerm(element, rule));
                }

                continue;
            }

            // The pattern 'is A or B' applies to parent alone. So CII matches CategoryCode under
            // CategoryTradeTax or ApplicableTradeTax, and UBL matches ID under TaxCategory or
            // ClassifiedTaxCategory.
            bool category = cii
                ? name == "CategoryCode" && parent is "CategoryTradeTax" or "ApplicableTradeTax"
                : name == "ID" && parent is "TaxCategory" or "ClassifiedTaxCategory";

            if (!category)
            {
                continue;
            }

            var value = element.Value.Trim();

            if (!EInvoiceCodeLists.IsVatCategory(value))
            {
                // The grandparent tells a tax category under an allowance or charge, or under a
                // line settlement, from other uses.
                var anchor = element.Parent?.Parent?.Name.LocalName;
                // For example, UBL AllowanceCharge/TaxCategory/ID 'X' has anchor AllowanceCharge,
                // gets the BT-95, BT-102 wording, and is reported under BR-CL-17 because its
                // parent is TaxCategory.
                var where = parent switch
                {
                    "ClassifiedTaxCategory" => "invoiced item VAT category code (BT-151)",
                    "ApplicableTradeTax" when anchor == "SpecifiedLineTradeSettlement" => "invoiced item VAT category code (BT-151)",
                    "TaxCategory" when anchor == "AllowanceCharge" => "VAT category code of an allowance or charge (BT-95, BT-102)",
                    "CategoryTradeTax" => "VAT category code of an allowance or charge (BT-95, BT-102)",
                    _ => "VAT category code (BT-118)",
                };

                // The rule is chosen by the parent name alone. ClassifiedTaxCategory and
                // ApplicableTradeTax give BR-CL-18, and TaxCategory and CategoryTradeTax give
                // BR-CL-17.
                found.Add(
                    parent is "ClassifiedTaxCategory" or "ApplicableTradeTax" ? "BR-CL-18" : "BR-CL-17",
                    $"The {where} shall be a code of UNTDID 5305 that EN 16931 allows (AE, L, M, E, S, Z, G, O, K, B); '{value}' is not one."
                );
            }
        }
    }

    /// <summary>
    /// The identifier scheme rule an element's identifier falls under -
    /// BR-CL-10 or BR-CL-11 - strictly on a schemeID present in the document.
    /// A product's or ship-to's global identifier and a tax registration's
    /// identifier fall under neither.
    /// </summary>
    private static string? IdentifierRule(XElement element, string name, string? parent, bool cii)
    {
        // An identifier without a schemeID, or with a blank one, falls under no rule and is never
        // queued.
        if (element.Attribute("schemeID") is not { } schemeId || string.IsNullOrWhiteSpace(schemeId.Value))
        {
            return null;
        }

        // In CII, any ID with a schemeID outside SpecifiedTaxRegistration falls under BR-CL-11,
        // whatever its parent. In UBL, both rules also require a specific parent.
        return cii
            ? name switch
            {
                "GlobalID" when !element.Ancestors().Any(a => a.Name.LocalName
                    is "SpecifiedTradeProduct" or "ShipToTradeParty") => "BR-CL-10",
                "ID" when !element.Ancestors().Any(a => a.Name.LocalName == "SpecifiedTaxRegistration") => "BR-CL-11",
                _ => null,
            }
            : name switch
            {
                "ID" when parent == "PartyIdentification" => "BR-CL-10",
                "CompanyID" when parent == "PartyLegalEntity" => "BR-CL-11",
                _ => null,
            };
    }

    /// <summary>The term a scheme violation is reported against.</summary>
    private static string IdentifierTerm(XElement element, string rule)
    {
        // The rule decides between the legal registration wording and the party identifier wording
        // in every branch below.
        bool legal = rule == "BR-CL-11";

        // Ancestors starts at the parent and moves outward, so the nearest party ancestor decides
        // the term.
        foreach (var ancestor in element.Ancestors())
        {
            switch (ancestor.Name.LocalName)
            {
                case "AccountingSupplierParty" or "SellerTradeParty":
                    return legal ? "seller legal registration identifier (BT-30-1)" : "seller identifier (BT-29-1)";
                case "AccountingCustomerParty" or "BuyerTradeParty":
                    return legal ? "buyer legal registration identifier (BT-47-1)" : "buyer identifier (BT-46-1)";
                case "PayeeParty" or "PayeeTradeParty":
                    return legal ? "payee legal registration identifier (BT-61-1)" : "payee identifier (BT-60-1)";
            }
        }

        // With no known party above, the term names the parent and the element, for example 'party
        // identifier (PartyIdentification/ID)'.
        return legal
            ? $"legal registration identifier ({element.Parent?.Name.LocalName}/{element.Name.LocalName})"
            : $"party identifier ({element.Parent?.Name.LocalName}/{element.Name.LocalName})";
    }

    /// <summary>
    /// Every VAT break-down needs all four of its terms; the rate is not
    /// required where the category is O however.
    /// </summary>
    private static void Breakdown(Findings found, XElement? taxable, XElement? tax, string? category, XElement? rate)
    {
        // Each missing term is reported on its own, so one empty breakdown can give up to four
        // findings.
        if (taxable is null)
        {
            found.Add("BR-45", "Each VAT breakdown (BG-23) shall have a VAT category taxable amount (BT-116).");
        }

        if (tax is null)
        {
            found.Add("BR-46", "Each VAT breakdown (BG-23) shall have a VAT category tax amount (BT-117).");
        }

        if (category is null)
        {
            found.Add("BR-47", "Each VAT breakdown (BG-23) shall be defined through a VAT category code (BT-118).");
        }

        // Only the exact, trimmed code 'O' waives the rate. With category 'S' and no rate, the
        // message ends '; S has none.', and with no category it ends '; a breakdown has none.'.
        if (rate is null && category != "O")
        {
            found.Add("BR-48", "Each VAT breakdown (BG-23) shall have a VAT category rate (BT-119), except for category O; " + (category ?? "a breakdown") + " has none.");
        }
    }

    /// <summary>
    /// The comparison is case-sensitive, so 'True' or 'TRUE' is read as false.
    /// </summary>
    private static bool IsTrue(string? value) => value is "true" or "1";

    /// <summary>
    /// Returns the first direct child with the local name, in any namespace. A null parent gives
    /// null, which lets lookups be chained through absent elements.
    /// </summary>
    private static XElement? Child(XElement? parent, string name)
    {
        for (var node = parent?.FirstNode; node is not null; node = node.NextNode)
        {
            if (node is XElement element && element.Name.LocalName == name)
            {
                return element;
            }
        }

        return null;
    }

    /// <summary>The named elements directly under a parent, in document order.</summary>
    private static IEnumerable<XElement> Children(XElement? parent, string name)
    {
        // Lazy: children are found as the caller enumerates, and a null parent yields nothing.
        for (var node = parent?.FirstNode; node is not null; node = node.NextNode)
        {
            if (node is XElement element && element.Name.LocalName == name)
            {
                yield return element;
            }
        }
    }

    /// <summary>
    /// XElement.Value joins all descendant text. The trimmed result, or null when it is empty, is
    /// what every presence test in this class relies on.
    /// </summary>
    private static string? Text(XElement? parent, string name) =>
        Child(parent, name)?.Value.Trim() is { Length: > 0 } value ? value : null;
}
