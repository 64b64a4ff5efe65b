/*
 * Checks the data shipped with the e-invoice code: each listed family must have a rule pack for a
 * given date, and the code lists must hold or lack sample codes and give the right currency
 * decimal places. It also checks rule texts by rule id and language. The tests only read the
 * default registry and static lists, so they build nothing themselves.
 */
using Garrarix.Pdf.EInvoice;

namespace GarrarixPdf.Tests.EInvoice;

/// <summary>
/// The shipped rule packs and report texts: the data the validator and the reports read.
/// </summary>
public sealed class EInvoiceDataTests
{
    [Fact]
    public void ShippedRulePacks_GiveEachFamilyAPackAndTheirCodeLists()
    {
        EInvoiceRulePackRegistry registry = EInvoiceRulePackRegistry.Default;
        // Select is given a date as well as a family, and each family listed must return a pack
        // for that date.
        foreach (string family in new[] { "en16931", "en16931-2026", "peppol", "peppol-selfbilling", "xrechnung", "france", "ro-cius" })
            Assert.NotNull(registry.Select(family, new DateOnly(2025, 6, 1)));

        // The casts pick the set overload of Assert.Contains, which checks membership.
        Assert.Contains("C62", (IReadOnlySet<string>)EInvoiceCodeLists.UnitCodes);
        Assert.Contains("VATEX-EU-AE", (IReadOnlySet<string>)EInvoiceCodeLists.ExemptionReasons);
        Assert.DoesNotContain("XXY", (IReadOnlySet<string>)EInvoiceCodeLists.Currencies);
        // BT-8 is UNTDID 2475 in CII and UNTDID 2005 in UBL.
        Assert.True(EInvoiceCodeLists.IsTaxPointDateCode("29", cii: true));
        Assert.False(EInvoiceCodeLists.IsTaxPointDateCode("29", cii: false));
        // Minor units are a currency's decimal places: none, three and two.
        Assert.Equal(0, EInvoiceCodeLists.MinorUnit("JPY"));
        Assert.Equal(3, EInvoiceCodeLists.MinorUnit("KWD"));
        Assert.Equal(2, EInvoiceCodeLists.MinorUnit("EUR"));
    }

    [Fact]
    public void RuleTexts_FindTheRuleTheCategoryTemplateAndTheRange()
    {
        Assert.Equal("Eine Rechnung muss eine Rechnungsnummer (BT-1) haben.", EInvoiceRuleTexts.Get("BR-02", EInvoiceReportLanguage.German));
        // A category rule takes its category's name into the template.
        Assert.Contains("« Autoliquidation »", EInvoiceRuleTexts.Get("BR-AE-08", EInvoiceReportLanguage.French));
        Assert.NotNull(EInvoiceRuleTexts.Get("BR-CL-14", EInvoiceReportLanguage.English));
        // An unknown rule id returns null rather than throwing.
        Assert.Null(EInvoiceRuleTexts.Get("BR-CL-99", EInvoiceReportLanguage.English));
        // GetMessage matches the English message text itself and returns its French wording.
        Assert.Equal("Une facture doit avoir un numéro de facture (BT-1).",
            EInvoiceRuleTexts.GetMessage("An invoice shall have an invoice number (BT-1).", EInvoiceReportLanguage.French));
    }
}
