/*
 * Checks a UBL invoice or credit note, given as its root XElement, against a table of exactly-once
 * rules, and returns one error for each parent element where the named child is missing or
 * repeated. Each Rule is built once from its number and two prefixed-name strings: the
 * slash-separated context path becomes namespaced XNames, and the Id and message text are computed
 * up front. Check picks the credit-note or invoice half of the table from the root's local name.
 * For each rule it walks the path from the root with Parents and counts the rule's child under
 * every parent reached. Past the cap, further failures are only counted and folded into one
 * closing entry.
 */
using System.Globalization;
using System.Xml.Linq;

namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// PEPPOL-EN16931-R140 through R208 (credit notes) and R209 through R276 (invoices): each
/// element it names shall occur exactly once wherever its parent occurs.
///
/// A rule's context is the element's parent (or the document root when the path is empty); it holds
/// per parent wherever that parent occurs. A violation is reported against the rule that enforces it;
/// violation messages are capped at 50 to keep the report readable for a broken document, with
/// one summary line appended when the cap is reached.
/// </summary>
internal static class PeppolCardinalityRules
{
    /// <summary>
    /// Each entry gives the rule number, which document kind it applies to, the context path
    /// relative to the root (empty means the root itself) and the child that must occur once. Entry
    /// order sets the order in which violations are reported. A rule only fires where its whole
    /// path exists. For example, rule 161 inspects only ExternalReference elements that are
    /// actually present, so a document with no AdditionalDocumentReference produces nothing for it.
    /// Every name must carry a four-character prefix, because Name strips exactly four characters.
    /// </summary>
    internal static readonly Rule[] Rules =
    [
        new(140, creditNote: true, "",                                                                                          "cac:AccountingCustomerParty"),
        new(141, creditNote: true, "cac:AccountingCustomerParty",                                                               "cac:Party"),
        new(142, creditNote: true, "cac:AccountingCustomerParty/cac:Party",                                                     "cac:PartyLegalEntity"),
        new(143, creditNote: true, "cac:AccountingCustomerParty/cac:Party/cac:PartyLegalEntity",                                "cbc:RegistrationName"),
        new(144, creditNote: true, "cac:AccountingCustomerParty/cac:Party/cac:PartyTaxScheme/cac:TaxScheme",                   "cbc:ID"),
        new(145, creditNote: true, "cac:AccountingCustomerParty/cac:Party/cac:PartyTaxScheme",                                  "cbc:CompanyID"),
        new(146, creditNote: true, "cac:AccountingCustomerParty/cac:Party",                                                     "cac:PostalAddress"),
        new(147, creditNote: true, "cac:AccountingCustomerParty/cac:Party/cac:PostalAddress/cac:AddressLine",                  "cbc:Line"),
        new(148, creditNote: true, "cac:AccountingCustomerParty/cac:Party/cac:PostalAddress",                                   "cac:Country"),
        new(149, creditNote: true, "cac:AccountingCustomerParty/cac:Party/cac:PostalAddress/cac:Country",                       "cbc:IdentificationCode"),
        new(150, creditNote: true, "cac:AccountingCustomerParty/cac:Party",                                                     "cbc:EndpointID"),
        new(151, creditNote: true, "cac:AccountingSupplierParty",                                                               "cac:Party"),
        new(152, creditNote: true, "cac:AccountingSupplierParty/cac:Party",                                                     "cac:PartyLegalEntity"),
        new(153, creditNote: true, "cac:AccountingSupplierParty/cac:Party/cac:PartyLegalEntity",                                "cbc:RegistrationName"),
        new(154, creditNote: true, "cac:AccountingSupplierParty/cac:Party/cac:PartyTaxScheme/cac:TaxScheme",                   "cbc:ID"),
        new(155, creditNote: true, "cac:AccountingSupplierParty/cac:Party/cac:PartyTaxScheme",                                  "cbc:CompanyID"),
        new(156, creditNote: true, "cac:AccountingSupplierParty/cac:Party",                                                     "cac:PostalAddress"),
        new(157, creditNote: true, "cac:AccountingSupplierParty/cac:Party/cac:PostalAddress/cac:AddressLine",                  "cbc:Line"),
        new(158, creditNote: true, "cac:AccountingSupplierParty/cac:Party/cac:PostalAddress",                                   "cac:Country"),
        new(159, creditNote: true, "cac:AccountingSupplierParty/cac:Party/cac:PostalAddress/cac:Country",                       "cbc:IdentificationCode"),
        new(160, creditNote: true, "cac:AccountingSupplierParty/cac:Party",                                                     "cbc:EndpointID"),
        new(161, creditNote: true, "cac:AdditionalDocumentReference/cac:Attachment/cac:ExternalReference",                     "cbc:URI"),
        new(162, creditNote: true, "cac:AllowanceCharge",                                                                       "cac:TaxCategory"),
        new(163, creditNote: true, "cac:AllowanceCharge/cac:TaxCategory",                                                       "cac:TaxScheme"),
        new(164, creditNote: true, "cac:AllowanceCharge/cac:TaxCategory/cac:TaxScheme",                                         "cbc:ID"),
        new(165, creditNote: true, "cac:AllowanceCharge/cac:TaxCategory",                                                       "cbc:ID"),
        new(166, creditNote: true, "cac:BillingReference",                                                                      "cac:InvoiceDocumentReference"),
        new(167, creditNote: true, "cac:CreditNoteLine/cac:DocumentReference",                                                  "cbc:DocumentTypeCode"),
        new(168, creditNote: true, "cac:CreditNoteLine",                                                                        "cac:Item"),
        new(169, creditNote: true, "cac:CreditNoteLine/cac:Item/cac:AdditionalItemProperty",                                    "cbc:Value"),
        new(170, creditNote: true, "cac:CreditNoteLine/cac:Item",                                                               "cac:ClassifiedTaxCategory"),
        new(171, creditNote: true, "cac:CreditNoteLine/cac:Item/cac:ClassifiedTaxCategory",                                    "cac:TaxScheme"),
        new(172, creditNote: true, "cac:CreditNoteLine/cac:Item/cac:ClassifiedTaxCategory/cac:TaxScheme",                      "cbc:ID"),
        new(173, creditNote: true, "cac:CreditNoteLine/cac:Item/cac:ClassifiedTaxCategory",                                    "cbc:ID"),
        new(174, creditNote: true, "cac:CreditNoteLine/cac:Item/cac:CommodityClassification",                                   "cbc:ItemClassificationCode"),
        new(175, creditNote: true, "cac:CreditNoteLine/cac:Item/cac:OriginCountry",                                             "cbc:IdentificationCode"),
        new(176, creditNote: true, "cac:CreditNoteLine/cac:Item",                                                               "cbc:Name"),
        new(177, creditNote: true, "cac:CreditNoteLine",                                                                        "cac:Price"),
        new(178, creditNote: true, "cac:CreditNoteLine",                                                                        "cbc:CreditedQuantity"),
        new(179, creditNote: true, "cac:CreditNoteLine",                                                                        "cbc:LineExtensionAmount"),
        new(180, creditNote: true, "cac:Delivery/cac:DeliveryLocation/cac:Address/cac:AddressLine",                            "cbc:Line"),
        new(181, creditNote: true, "cac:Delivery/cac:DeliveryLocation/cac:Address",                                             "cac:Country"),
        new(182, creditNote: true, "cac:Delivery/cac:DeliveryLocation/cac:Address/cac:Country",                                "cbc:IdentificationCode"),
        new(183, creditNote: true, "cac:Delivery/cac:DeliveryParty",                                                            "cac:PartyName"),
        new(184, creditNote: true, "cac:LegalMonetaryTotal",                                                                    "cbc:LineExtensionAmount"),
        new(185, creditNote: true, "cac:LegalMonetaryTotal",                                                                    "cbc:TaxExclusiveAmount"),
        new(186, creditNote: true, "cac:LegalMonetaryTotal",                                                                    "cbc:TaxInclusiveAmount"),
        new(187, creditNote: true, "cac:PayeeParty/cac:PartyLegalEntity",                                                       "cbc:CompanyID"),
        new(188, creditNote: true, "cac:PayeeParty",                                                                            "cac:PartyName"),
        new(189, creditNote: true, "cac:PaymentMeans/cac:PayeeFinancialAccount/cac:FinancialInstitutionBranch",                "cbc:ID"),
        new(190, creditNote: true, "cac:PaymentMeans/cac:PayeeFinancialAccount",                                                "cbc:ID"),
        new(191, creditNote: true, "cac:PaymentMeans/cac:PaymentMandate/cac:PayerFinancialAccount",                             "cbc:ID"),
        new(192, creditNote: true, "cac:PaymentTerms",                                                                          "cbc:Note"),
        new(193, creditNote: true, "cac:TaxRepresentativeParty",                                                                "cac:PartyName"),
        new(194, creditNote: true, "cac:TaxRepresentativeParty",                                                                "cac:PartyTaxScheme"),
        new(195, creditNote: true, "cac:TaxRepresentativeParty/cac:PartyTaxScheme/cac:TaxScheme",                              "cbc:ID"),
        new(196, creditNote: true, "cac:TaxRepresentativeParty/cac:PartyTaxScheme",                                             "cbc:CompanyID"),
        new(197, creditNote: true, "cac:TaxRepresentativeParty",                                                                "cac:PostalAddress"),
        new(198, creditNote: true, "cac:TaxRepresentativeParty/cac:PostalAddress/cac:AddressLine",                             "cbc:Line"),
        new(199, creditNote: true, "cac:TaxRepresentativeParty/cac:PostalAddress",                                              "cac:Country"),
        new(200, creditNote: true, "cac:TaxRepresentativeParty/cac:PostalAddress/cac:Country",                                  "cbc:IdentificationCode"),
        new(201, creditNote: true, "cac:TaxTotal/cac:TaxSubtotal/cac:TaxCategory",                                              "cac:TaxScheme"),
        new(202, creditNote: true, "cac:TaxTotal/cac:TaxSubtotal/cac:TaxCategory/cac:TaxScheme",                                "cbc:ID"),
        new(203, creditNote: true, "cac:TaxTotal/cac:TaxSubtotal/cac:TaxCategory",                                              "cbc:ID"),
        new(204, creditNote: true, "cac:TaxTotal/cac:TaxSubtotal",                                                              "cbc:TaxableAmount"),
        new(205, creditNote: true, "",                                                                                          "cbc:CreditNoteTypeCode"),
        new(206, creditNote: true, "",                                                                                          "cbc:CustomizationID"),
        new(207, creditNote: true, "",                                                                                          "cbc:DocumentCurrencyCode"),
        new(208, creditNote: true, "",                                                                                          "cbc:ProfileID"),
        new(209, creditNote: false, "",                                                                                         "cac:AccountingCustomerParty"),
        new(210, creditNote: false, "cac:AccountingCustomerParty",                                                              "cac:Party"),
        new(211, creditNote: false, "cac:AccountingCustomerParty/cac:Party",                                                    "cac:PartyLegalEntity"),
        new(212, creditNote: false, "cac:AccountingCustomerParty/cac:Party/cac:PartyLegalEntity",                               "cbc:RegistrationName"),
        new(213, creditNote: false, "cac:AccountingCustomerParty/cac:Party/cac:PartyTaxScheme/cac:TaxScheme",                  "cbc:ID"),
        new(214, creditNote: false, "cac:AccountingCustomerParty/cac:Party/cac:PartyTaxScheme",                                 "cbc:CompanyID"),
        new(215, creditNote: false, "cac:AccountingCustomerParty/cac:Party",                                                    "cac:PostalAddress"),
        new(216, creditNote: false, "cac:AccountingCustomerParty/cac:Party/cac:PostalAddress/cac:AddressLine",                 "cbc:Line"),
        new(217, creditNote: false, "cac:AccountingCustomerParty/cac:Party/cac:PostalAddress",                                  "cac:Country"),
        new(218, creditNote: false, "cac:AccountingCustomerParty/cac:Party/cac:PostalAddress/cac:Country",                      "cbc:IdentificationCode"),
        new(219, creditNote: false, "cac:AccountingCustomerParty/cac:Party",                                                    "cbc:EndpointID"),
        new(220, creditNote: false, "cac:AccountingSupplierParty",                                                              "cac:Party"),
        new(221, creditNote: false, "cac:AccountingSupplierParty/cac:Party",                                                    "cac:PartyLegalEntity"),
        new(222, creditNote: false, "cac:AccountingSupplierParty/cac:Party/cac:PartyLegalEntity",                               "cbc:RegistrationName"),
        new(223, creditNote: false, "cac:AccountingSupplierParty/cac:Party/cac:PartyTaxScheme/cac:TaxScheme",                  "cbc:ID"),
        new(224, creditNote: false, "cac:AccountingSupplierParty/cac:Party/cac:PartyTaxScheme",                                 "cbc:CompanyID"),
        new(225, creditNote: false, "cac:AccountingSupplierParty/cac:Party",                                                    "cac:PostalAddress"),
        new(226, creditNote: false, "cac:AccountingSupplierParty/cac:Party/cac:PostalAddress/cac:AddressLine",                 "cbc:Line"),
        new(227, creditNote: false, "cac:AccountingSupplierParty/cac:Party/cac:PostalAddress",                                  "cac:Country"),
        new(228, creditNote: false, "cac:AccountingSupplierParty/cac:Party/cac:PostalAddress/cac:Country",                      "cbc:IdentificationCode"),
        new(229, creditNote: false, "cac:AccountingSupplierParty/cac:Party",                                                    "cbc:EndpointID"),
        new(230, creditNote: false, "cac:AdditionalDocumentReference/cac:Attachment/cac:ExternalReference",                    "cbc:URI"),
        new(231, creditNote: false, "cac:AllowanceCharge",                                                                      "cac:TaxCategory"),
        new(232, creditNote: false, "cac:AllowanceCharge/cac:TaxCategory",                                                      "cac:TaxScheme"),
        new(233, creditNote: false, "cac:AllowanceCharge/cac:TaxCategory/cac:TaxScheme",                                        "cbc:ID"),
        new(234, creditNote: false, "cac:AllowanceCharge/cac:TaxCategory",                                                      "cbc:ID"),
        new(235, creditNote: false, "cac:BillingReference",                                                                     "cac:InvoiceDocumentReference"),
        new(236, creditNote: false, "cac:Delivery/cac:DeliveryLocation/cac:Address/cac:AddressLine",                           "cbc:Line"),
        new(237, creditNote: false, "cac:Delivery/cac:DeliveryLocation/cac:Address",                                            "cac:Country"),
        new(238, creditNote: false, "cac:Delivery/cac:DeliveryLocation/cac:Address/cac:Country",                               "cbc:IdentificationCode"),
        new(239, creditNote: false, "cac:Delivery/cac:DeliveryParty",                                                           "cac:PartyName"),
        new(240, creditNote: false, "cac:InvoiceLine/cac:DocumentReference",                                                    "cbc:DocumentTypeCode"),
        new(241, creditNote: false, "cac:InvoiceLine/cac:Item/cac:AdditionalItemProperty",                                      "cbc:Value"),
        new(242, creditNote: false, "cac:InvoiceLine/cac:Item",                                                                 "cac:ClassifiedTaxCategory"),
        new(243, creditNote: false, "cac:InvoiceLine/cac:Item/cac:ClassifiedTaxCategory",                                       "cac:TaxScheme"),
        new(244, creditNote: false, "cac:InvoiceLine/cac:Item/cac:ClassifiedTaxCategory/cac:TaxScheme",                        "cbc:ID"),
        new(245, creditNote: false, "cac:InvoiceLine/cac:Item/cac:ClassifiedTaxCategory",                                      "cbc:ID"),
        new(246, creditNote: false, "cac:InvoiceLine/cac:Item/cac:CommodityClassification",                                     "cbc:ItemClassificationCode"),
        new(247, creditNote: false, "cac:InvoiceLine/cac:Item/cac:OriginCountry",                                               "cbc:IdentificationCode"),
        new(248, creditNote: false, "cac:InvoiceLine/cac:Item",                                                                 "cbc:Name"),
        new(249, creditNote: false, "cac:InvoiceLine",                                                                          "cac:Price"),
        new(250, creditNote: false, "cac:InvoiceLine",                                                                          "cbc:InvoicedQuantity"),
        new(251, creditNote: false, "cac:InvoiceLine",                                                                          "cbc:LineExtensionAmount"),
        new(252, creditNote: false, "cac:LegalMonetaryTotal",                                                                   "cbc:LineExtensionAmount"),
        new(253, creditNote: false, "cac:LegalMonetaryTotal",                                                                   "cbc:TaxExclusiveAmount"),
        new(254, creditNote: false, "cac:LegalMonetaryTotal",                                                                   "cbc:TaxInclusiveAmount"),
        new(255, creditNote: false, "cac:PayeeParty/cac:PartyLegalEntity",                                                      "cbc:CompanyID"),
        new(256, creditNote: false, "cac:PayeeParty",                                                                           "cac:PartyName"),
        new(257, creditNote: false, "cac:PaymentMeans/cac:PayeeFinancialAccount/cac:FinancialInstitutionBranch",               "cbc:ID"),
        new(258, creditNote: false, "cac:PaymentMeans/cac:PayeeFinancialAccount",                                               "cbc:ID"),
        new(259, creditNote: false, "cac:PaymentMeans/cac:PaymentMandate/cac:PayerFinancialAccount",                            "cbc:ID"),
        new(260, creditNote: false, "cac:PaymentTerms",                                                                         "cbc:Note"),
        new(261, creditNote: false, "cac:TaxRepresentativeParty",                                                               "cac:PartyName"),
        new(262, creditNote: false, "cac:TaxRepresentativeParty",                                                               "cac:PartyTaxScheme"),
        new(263, creditNote: false, "cac:TaxRepresentativeParty/cac:PartyTaxScheme/cac:TaxScheme",                             "cbc:ID"),
        new(264, creditNote: false, "cac:TaxRepresentativeParty/cac:PartyTaxScheme",                                            "cbc:CompanyID"),
        new(265, creditNote: false, "cac:TaxRepresentativeParty",                                                               "cac:PostalAddress"),
        new(266, creditNote: false, "cac:TaxRepresentativeParty/cac:PostalAddress/cac:AddressLine",                            "cbc:Line"),
        new(267, creditNote: false, "cac:TaxRepresentativeParty/cac:PostalAddress",                                             "cac:Country"),
        new(268, creditNote: false, "cac:TaxRepresentativeParty/cac:PostalAddress/cac:Country",                                 "cbc:IdentificationCode"),
        new(269, creditNote: false, "cac:TaxTotal/cac:TaxSubtotal/cac:TaxCategory",                                             "cac:TaxScheme"),
        new(270, creditNote: false, "cac:TaxTotal/cac:TaxSubtotal/cac:TaxCategory/cac:TaxScheme",                               "cbc:ID"),
        new(271, creditNote: false, "cac:TaxTotal/cac:TaxSubtotal/cac:TaxCategory",                                             "cbc:ID"),
        new(272, creditNote: false, "cac:TaxTotal/cac:TaxSubtotal",                                                             "cbc:TaxableAmount"),
        new(273, creditNote: false, "",                                                                                         "cbc:CustomizationID"),
        new(274, creditNote: false, "",                                                                                         "cbc:DocumentCurrencyCode"),
        new(275, creditNote: false, "",                                                                                         "cbc:InvoiceTypeCode"),
        new(276, creditNote: false, "",                                                                                         "cbc:ProfileID"),
    ];

    /// <summary>
    /// One parsed table entry, holding everything Check needs for matching and everything the
    /// message needs for display. All its properties are get-only and are set once in the
    /// constructor.
    /// </summary>
    internal sealed class Rule
    {
        /// <summary>
        /// The path and child arrive as prefixed strings such as "cac:InvoiceLine/cac:Item" and
        /// "cbc:Name". The constructor resolves them to XNames here so that Check never parses
        /// strings while walking a document.
        /// </summary>
        public Rule(int number, bool creditNote, string path, string child)
        {
            // Formatting with the invariant culture keeps the number free of culture-specific
            // digits, so 140 becomes "PEPPOL-EN16931-R140".
            Id = string.Create(
                CultureInfo.InvariantCulture, $"PEPPOL-EN16931-R{number}");
            CreditNote = creditNote;
            // The empty-path branch is needed because "".Split('/') yields one empty segment, and
            // Name would then fail when slicing [4..] on it. With the branch, a root-level rule
            // gets an empty array, so Parents returns just the root. A path like
            // "cac:InvoiceLine/cac:Item" becomes two XNames in the aggregate namespace.
            Path = path.Length == 0
                ? []
                : [.. path.Split('/').Select(Name)];
            // Child is the namespaced name Check counts under each parent. ChildName keeps the
            // prefixed spelling only for use in messages.
            Child = Name(child);
            ChildName = child;
            // Used only in message text, never for matching. For rule 251 it reads
            // "Invoice/cac:InvoiceLine"; for root-level rule 276 it reads just "Invoice".
            ParentName = (creditNote ? "CreditNote" : "Invoice")
                + (path.Length == 0 ? string.Empty : "/" + path);
        }

        public string Id { get; }
        /// <summary>
        /// Check compares this with the kind detected from the root and skips the rule when they
        /// differ.
        /// </summary>
        public bool CreditNote { get; }
        /// <summary>
        /// One XName per step down from the root, in order; Parents follows it step by step.
        /// </summary>
        public XName[] Path { get; }
        public XName Child { get; }
        public string ChildName { get; }
        public string ParentName { get; }

        /// <summary>
        /// Only the "cac:" prefix is tested; any other prefix is mapped to the basic-components
        /// namespace. In both cases the first four characters are dropped, so "cbc:ID" becomes the
        /// local name "ID" in the CommonBasicComponents-2 namespace.
        /// </summary>
        private static XName Name(string prefixed) => prefixed.StartsWith("cac:", StringComparison.Ordinal)
            ? XName.Get(prefixed[4..], "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2")
            : XName.Get(prefixed[4..], "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2");
    }

    /// <summary>Every parent element the rule's context (its path from the root) selects.</summary>
    private static IEnumerable<XElement> Parents(XElement root, XName[] path)
    {
        // Starting from a one-element sequence holding the root means an empty path returns the
        // root itself, which is how root-level rules get their single parent.
        IEnumerable<XElement> current = [root];
        foreach (var name in path)
        {
            // Elements on a sequence collects the direct children with that name from every
            // current element, so the set can fan out. Two InvoiceLine elements, each with an
            // Item, give two Items for the path InvoiceLine/Item. Only direct children match, not
            // deeper descendants. Once a step finds nothing, the sequence is empty and every later
            // step stays empty.
            current = current.Elements(name);
        }
        // The sequence is lazy, so the walk actually runs only when Check enumerates it.
        return current;
    }

    /// <summary>
    /// Goes through Rules in table order and, within a rule, through the parents in document order;
    /// the returned list follows that order. It is empty when the root is neither an Invoice nor a
    /// CreditNote, or when every parent that is reached has exactly one of its child.
    /// </summary>
    public static IReadOnlyList<EInvoiceRuleViolation> Check(XElement root)
    {
        // Only the local name is compared; the root's namespace is not examined, so any element
        // named CreditNote selects the credit-note rules.
        var creditNote = root.Name.LocalName == "CreditNote";
        // The rules apply per document; only the two document roots are checked.
        if (!creditNote && root.Name.LocalName != "Invoice") return [];
        // The list of violations that are reported in full.
        var violations = new List<EInvoiceRuleViolation>();
        // The number of failures found after the list reached the cap; these are only counted.
        var suppressed = 0;
        // Holds the Id of the first failure past the cap. It stays null until suppressed first
        // becomes nonzero.
        string? suppressedId = null;
        foreach (var rule in Rules)
        {
            // Skips rules written for the other document kind, so an invoice is never checked
            // against the credit-note rules or the reverse.
            if (rule.CreditNote != creditNote) continue;
            // A rule whose path matches nothing in this document yields no parents and so can
            // never fail. Each parent it does reach is judged on its own.
            foreach (var parent in Parents(root, rule.Path))
            {
                // Counts only direct children with exactly the rule's namespaced name. A child in
                // the wrong namespace or nested one level deeper counts as absent.
                var occurrences = parent.Elements(rule.Child).Count();
                // Exactly one passes; zero and two or more both fall through as violations.
                if (occurrences == 1) continue;
                // The first 50 failures are reported in full; from the 51st failing parent on,
                // they are only counted.
                if (violations.Count < 50)
                {
                    // For a root with no ProfileID, rule 276 yields the message "The element
                    // cbc:ProfileID shall occur exactly once in Invoice; it occurs 0 time(s)." The
                    // count is formatted with the invariant culture.
                    violations.Add(new EInvoiceRuleViolation(
                        rule.Id, EInvoiceSeverity.Error,
                        string.Create(CultureInfo.InvariantCulture,
                            $"The element {rule.ChildName} shall occur exactly once in {rule.ParentName}; it occurs {occurrences} time(s).")));
                }
                else
                {
                    // The ??= keeps the first suppressed rule's Id and ignores later ones, so the
                    // summary entry names the rule at which the cap was reached.
                    suppressedId ??= rule.Id;
                    // Each suppressed parent adds one to the count, even when several come from
                    // the same rule.
                    suppressed++;
                }
            }
        }
        // The summary entry is added only when something was suppressed, so the result holds at
        // most 51 entries. For example, 53 failing parents give 50 detailed entries plus one
        // reading "3 more element(s) that do not occur exactly once."
        if (suppressed > 0)
        {
            // The summary entry carries Fatal severity, while each detailed entry carries Error.
            violations.Add(new EInvoiceRuleViolation(
                suppressedId, EInvoiceSeverity.Fatal,
                $"{suppressed.ToString(CultureInfo.InvariantCulture)} more element(s) that do not occur exactly once."));
        }
        // Returns the collected list: detailed entries in rule and document order, followed by any
        // summary entry.
        return violations;
    }
}
