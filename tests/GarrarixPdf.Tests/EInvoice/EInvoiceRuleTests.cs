/*
 * Tests invoice validation below the licensed entry points. Each rule test builds the sample
 * invoice and changes one record with a `with` expression. It then calls the inner check directly,
 * with a callback that collects the broken rule identifiers, so a rule that appears or disappears
 * is tied to that one change. The licensed entries themselves are only checked for refusing to
 * run.
 */
using Garrarix.Pdf.Document;
using Garrarix.Pdf.EInvoice;
using Garrarix.Pdf.Licensing;

namespace GarrarixPdf.Tests.EInvoice;

/// <summary>
/// Validating an invoice: its VAT category rules, the national rules and the check of the visible
/// pages. The public entries are behind the licence, so the rules are tested at the checks
/// <see cref="EInvoiceValidator"/> hands the invoice on to.
/// </summary>
public sealed class EInvoiceRuleTests
{
    [Fact]
    public void Validation_IsRefusedWithoutALicence()
    {
        Invoice invoice = InvoiceSample.Create();
        // All three public entries throw LicenseRequiredException when no licence is present,
        // which is why the tests below call the inner checks directly.
        Assert.Throws<LicenseRequiredException>(() => EInvoiceValidator.Validate(invoice, EInvoiceProfile.EN16931));
        Assert.Throws<LicenseRequiredException>(() => GermanyInvoices.CheckMandatoryData(invoice));
        Assert.Throws<LicenseRequiredException>(() => EInvoiceVisibleCheck.CheckText("RE-2025-001", invoice));
    }

    private static List<string> VatRules(Invoice invoice)
    {
        var breakdown = InvoiceCalculator.Breakdown(invoice);
        var rules = new List<string>();
        // The breakdown is passed twice and also keyed by category and rate. ToDictionary throws
        // on a duplicate key, so this helper needs invoices whose breakdown has one entry per
        // category and rate pair. The callback keeps the rule identifier and drops the message.
        VatCategoryRules.Check(invoice, breakdown, breakdown.ToDictionary(e => (e.Category, e.Rate)), breakdown,
            EInvoiceProfiles.Level(EInvoiceProfile.EN16931), (rule, _) => rules.Add(rule));
        return rules;
    }

    [Fact]
    public void ReverseChargeToABuyerWithoutVatIdentifier_BreaksBrAe02()
    {
        Invoice invoice = InvoiceSample.Create();
        // Only the first line is kept, and it is switched to reverse charge. The seller has a VAT
        // identifier, but the sample buyer has none.
        Invoice reverseCharge = invoice with { Lines = [invoice.Lines[0] with { Vat = VatCategory.ReverseCharge() }] };

        // The unchanged standard-rated sample breaks no VAT category rule, so a BR-AE-02 below
        // comes from the reverse charge change alone.
        Assert.Empty(VatRules(invoice));
        Assert.Contains("BR-AE-02", VatRules(reverseCharge));
        // Giving the buyer a VAT identifier is enough to clear BR-AE-02.
        Assert.DoesNotContain("BR-AE-02", VatRules(reverseCharge with { Buyer = reverseCharge.Buyer with { VatId = "DE987654321" } }));
    }

    [Fact]
    public void RulePack_RegradesByItsLongestPatternAndRemovesItsRules()
    {
        // The pattern ending in * covers every BR-CO rule, but BR-CO-25 also has its own exact
        // entry. The longer pattern wins, so BR-CO-25 stays Fatal while BR-CO-10 becomes a
        // Warning.
        var pack = new EInvoiceRulePack
        {
            Id = "tenant-1", Family = "tenant", Version = "1", Name = "Tenant", Published = new DateOnly(2025, 1, 1), ReleaseNote = "-",
            Severities = new Dictionary<string, EInvoiceSeverity> { ["BR-CO-*"] = EInvoiceSeverity.Warning, ["BR-CO-25"] = EInvoiceSeverity.Fatal },
            RemovedRules = ["BR-02"],
        };
        List<EInvoiceRuleViolation> found =
        [
            new("BR-02", EInvoiceSeverity.Fatal, "no number"),
            new("BR-CO-10", EInvoiceSeverity.Fatal, "sum"),
            new("BR-CO-25", EInvoiceSeverity.Fatal, "due date"),
        ];

        // BR-02 is listed under RemovedRules, so it is dropped from the result instead of being
        // regraded. Assert.Equal compares sequences, so the remaining violations must also keep
        // their order.
        var applied = EInvoiceValidator.ApplyRulePacks(found, [pack], EInvoiceRulePackRegistry.Default);

        Assert.Equal([("BR-CO-10", EInvoiceSeverity.Warning), ("BR-CO-25", EInvoiceSeverity.Fatal)], applied.Select(v => (v.Rule, v.Severity)));
    }

    [Fact]
    public void Peppol_AsksForTheBuyerReferenceOrTheOrder()
    {
        static List<string> Rules(Invoice invoice)
        {
            var rules = new List<string>();
            // Self-billing is off, and only the first callback's rule identifiers are collected;
            // the second callback is given a no-op.
            PeppolRules.Check(invoice, selfBilling: false, (rule, _) => rules.Add(rule), (_, _) => { });
            return rules;
        }

        // The sample sets neither a buyer reference nor an order reference, so R003 is reported.
        // Setting a buyer reference alone clears it.
        Assert.Contains("PEPPOL-EN16931-R003", Rules(InvoiceSample.Create()));
        Assert.DoesNotContain("PEPPOL-EN16931-R003", Rules(InvoiceSample.Create() with { BuyerReference = "04011000-12345-03" }));
    }

    [Fact]
    public void SkontoLines_PassBrDe18BesideAFreeTextLineHoldingTwoHashes()
    {
        // The same Skonto line without its trailing line break is rejected, so each Skonto line
        // has to end with a newline. A later free-text line holding two hashes does not make the
        // text invalid.
        Assert.True(Skonto.IsValid("#SKONTO#TAGE=14#PROZENT=2.00#\nSee clause #4 and #5 of the contract\n"));
        Assert.False(Skonto.IsValid("#SKONTO#TAGE=14#PROZENT=2.00#"));
    }

    [Fact]
    public void VisibleCheck_FindsTheInvoiceOnItsComposedPagesAndReportsAnotherNumber()
    {
        Invoice invoice = InvoiceSample.Create();
        // The invoice is composed with the embedded-font view and reopened from its bytes, so the
        // check reads the pages as saved.
        using var pdf = PdfDocument.Open(InvoiceView.Compose(invoice, InvoiceSample.View).ToArray());

        Assert.True(EInvoiceVisibleCheck.CheckCore(pdf, invoice).IsConsistent);
        // Changing only the invoice number is enough to make the pages disagree with the invoice
        // data.
        Assert.False(EInvoiceVisibleCheck.CheckCore(pdf, invoice with { Number = "RE-2025-999" }).IsConsistent);
    }
}
