/*
 * Collects, for one invoice, the places where ebInterface 6.1 output would lose or misstate data:
 * too many fraction digits in counted lines and allowance percentages, payment texts over the
 * schema's lengths, a provider identifier not shaped like a BIC, extra seller identifiers without
 * a scheme, and financial adjustments. Check gathers every finding into one list rather than
 * stopping at the first, and returns the list empty when nothing is found. Every finding is fatal
 * except the one about identifiers, which is a warning because the writer drops those identifiers
 * rather than writing something invalid.
 */
namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// What an invoice holds that ebInterface 6.1 cannot carry, so that writing it
/// would lose something or write something the schema refuses.
/// </summary>
internal static class EbInterfaceRules
{
    public static IReadOnlyList<EInvoiceRuleViolation> Check(Invoice invoice)
    {
        var violations = new List<EInvoiceRuleViolation>();

        // Four fraction digits for quantities and prices, two for a rate or a
        // percentage.
        int position = 0;
        foreach (var line in invoice.Lines)
        {
            // Uncounted lines are skipped and do not advance the position, so the line numbers in
            // the messages match the position the writer's Details gives the same lines.
            if (!line.IsCounted) continue;
            position++;
            Decimals(violations, line.Quantity, 4, $"The quantity of line {position}");
            Decimals(violations, line.NetPrice, 4, $"The net price of line {position}");
            if (line.BaseQuantity is { } baseQuantity)
                Decimals(violations, baseQuantity, 4, $"The price base quantity of line {position}");
            if (line.Vat.Rate is { } vatRate)
                Decimals(violations, vatRate, 2, $"The VAT rate of line {position}");
            foreach (var item in line.AllowancesAndCharges)
                if (item.Percentage is { } percentage)
                    Decimals(violations, percentage, 2, $"An allowance or charge percentage of line {position}");
        }
        foreach (var item in invoice.AllowancesAndCharges)
            if (item.Percentage is { } percentage)
                Decimals(violations, percentage, 2, "A document allowance or charge percentage");

        // Payment texts are checked only when a payment exists; Length lets null texts pass, so
        // absent fields never produce a finding.
        if (invoice.Payment is { } payment)
        {
            Length(violations, payment.RemittanceInformation, 35, "The remittance information (BT-83)");
            foreach (var transfer in payment.CreditTransfers)
            {
                Length(violations, transfer.AccountName, 70, "The payment account name (BT-85)");
                // IsBic checks shape only: 8 or 11 ASCII letters or digits, so a 10-character
                // value, or one holding a space, is reported.
                if (transfer.ServiceProviderId is { } provider && !IsBic(provider))
                    violations.Add(new EInvoiceRuleViolation("GARRARIX-EBINTERFACE-FORMAT",
                        EInvoiceSeverity.Fatal,
                        $"The payment service provider identifier (BT-86) '{provider}' is not a BIC of 8 or 11 " +
                        "letters and digits, as ebInterface requires."));
            }
            if (payment.DirectDebit is { } debit)
            {
                Length(violations, debit.MandateReference, 35, "The mandate reference (BT-89)");
                Length(violations, debit.CreditorId, 35, "The creditor identifier (BT-90)");
                Length(violations, debit.DebitedAccountName, 70, "The debited account name");
            }
        }

        // ebInterface carries one identifier of the seller without a scheme
        // (InvoiceRecipientsBillerID); any further one is left out, and a
        // warning says so.
        int schemelessIdentifiers = invoice.Seller.AllIdentifiers.Count(i => i.Scheme is null);
        // With three schemeless identifiers the warning names the other 2; exactly one is fine,
        // because the writer's Biller puts the first of them into InvoiceRecipientsBillerID.
        if (schemelessIdentifiers > 1)
            violations.Add(new EInvoiceRuleViolation("GARRARIX-IGNORED-IDENTIFIERS", EInvoiceSeverity.Warning,
                string.Create(System.Globalization.CultureInfo.InvariantCulture,
                    $"ebInterface carries one seller identifier without a scheme (InvoiceRecipientsBillerID); " +
                    $"the writer leaves out the other {schemelessIdentifiers - 1} seller identifier(s) without " +
                    $"a scheme (BT-29).")));

        // Financial adjustments have no place in ebInterface.
        if (invoice.FinancialAdjustments.Count > 0)
            violations.Add(new EInvoiceRuleViolation("GARRARIX-EBINTERFACE-NOT-CARRIED", EInvoiceSeverity.Fatal,
                "ebInterface has no element for financial adjustments (third-party payments), " +
                "which change the amount due."));

        return violations;
    }

    private static void Decimals(List<EInvoiceRuleViolation> violations, decimal value, int digits, string what)
    {
        // Rounding to the allowed digits changes the value only when finer digits exist: 1.23456
        // with 4 digits becomes 1.2346 and is reported, while 1.23000 equals 1.23 as a decimal and
        // passes, so trailing zeros never count.
        if (Math.Round(value, digits) != value)
            violations.Add(new EInvoiceRuleViolation("GARRARIX-EBINTERFACE-DECIMALS", EInvoiceSeverity.Fatal,
                string.Create(System.Globalization.CultureInfo.InvariantCulture,
                    $"{what} ({value}) has more than {digits} decimals, the most ebInterface allows.")));
    }

    private static void Length(List<EInvoiceRuleViolation> violations, string? value, int max, string what)
    {
        // A null value is never reported; the limit is compared with the string's UTF-16 character
        // count.
        if (value is not null && value.Length > max)
            violations.Add(new EInvoiceRuleViolation("GARRARIX-EBINTERFACE-LENGTH", EInvoiceSeverity.Fatal,
                string.Create(System.Globalization.CultureInfo.InvariantCulture,
                    $"{what} has {value.Length} characters; ebInterface allows {max}.")));
    }

    private static bool IsBic(string value) =>
        value.Length is 8 or 11 && value.All(char.IsAsciiLetterOrDigit);
}
