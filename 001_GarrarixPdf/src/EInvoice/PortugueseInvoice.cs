/*
 * Reads a PDF invoice and its Portuguese fiscal QR code, and reports where the two disagree. Read
 * opens the document, decodes the QR code and reads any embedded electronic invoice. It compares
 * them only when both exist, then prefers the embedded invoice, falling back to one built from the
 * QR data. ToInvoice maps the QR document type, builds VAT rows from each VAT space and derives
 * the net amount as the total minus summed VAT. Compare checks the number, the date, the seller's
 * tax number and the totals, allowing for stamp duty.
 */
using Garrarix.Pdf.Barcodes;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Licensing;

namespace Garrarix.Pdf.EInvoice;

/// <summary>A Portuguese invoice read from a PDF: the invoice, the fiscal QR code, the embedded
/// electronic invoice and the disagreements found between them.</summary>
public sealed record PortugueseInvoice(
    Invoice Invoice,
    PortugalFiscalQr? FiscalQr,
    EmbeddedEInvoice? EInvoice,
    IReadOnlyList<string> Problems)
{
    /// <summary>The ATCUD of the fiscal QR code, if any.</summary>
    public string? Atcud => FiscalQr?.Atcud;
}

/// <summary>Portuguese invoices.</summary>
[LicensedFeature(LicensedFeature.EInvoicing)]
public static class PortugalInvoices
{
    /// <summary>Reads a produced PDF: decodes the fiscal QR code (<see cref="PortugalFiscalQr.TryFind"/>),
    /// reads the invoice with <see cref="EInvoiceReader.ReadEInvoice"/> and reports any disagreement
    /// between the two with <see cref="Compare"/>.</summary>
    public static PortugueseInvoice Read(ReadOnlyMemory<byte> pdf, EInvoiceReadOptions? options = null)
    {
        License.Require(LicensedFeature.EInvoicing);
        using PdfDocument document = PdfDocument.Open(pdf);
        // The Boolean result is ignored; a null qr marks absence, and any QR problems seed the
        // list either way.
        PortugalFiscalQr.TryFind(document.File, out PortugalFiscalQr? qr, out IReadOnlyList<string> qrProblems);
        EmbeddedEInvoice? embedded = EInvoiceReader.ReadEInvoice(document, options);
        List<string> problems = new(qrProblems);
        // With only one source present, nothing can be compared, so only the QR problems are
        // reported.
        if (embedded is not null && qr is not null)
        {
            problems.AddRange(Compare(embedded.Invoice, qr));
        }

        Invoice? invoice = embedded?.Invoice;
        // The embedded invoice wins; the QR-built invoice is used only when there is none.
        invoice ??= qr is null ? null : ToInvoice(qr);
        return new PortugueseInvoice(invoice!, qr, embedded, problems);
    }

    /// <summary>Builds an invoice from the data of a fiscal QR code.</summary>
    public static Invoice ToInvoice(PortugalFiscalQr qr)
    {
        ArgumentNullException.ThrowIfNull(qr);
        License.Require(LicensedFeature.EInvoicing);
        // Only FT, FS, FR, NC and ND map to a type code; any other document type throws.
        InvoiceTypeCode typeCode = TypeOf(qr.DocumentType)
            ?? throw new ArgumentException(
                $"The document type '{qr.DocumentType}' is not an invoice, a credit note or a debit note (FT, FS, FR, NC, ND).", nameof(qr));
        List<VatBreakdown> breakdown = Breakdown(qr);
        decimal taxTotal = breakdown.Sum(b => b.TaxAmount);
        // Net is derived rather than read: a total of 123.00 with 23.00 of VAT gives 100.00, and
        // allowances, charges and prepaid amounts are stated as zero.
        decimal net = qr.TotalWithTaxes - taxTotal;
        // This tax number is treated as a final consumer, which gets a generic name and no VAT id.
        bool consumer = qr.BuyerTaxId == "999999990";
        // The country is kept only as two uppercase ASCII letters, such as "ES". Anything else
        // gives null, and then the buyer has no address.
        string? country = qr.BuyerCountry.Length == 2 && qr.BuyerCountry.All(char.IsAsciiLetterUpper) ? qr.BuyerCountry : null;
        Invoice invoice = new()
        {
            Number = qr.DocumentId,
            IssueDate = qr.Date,
            TypeCode = typeCode,
            Currency = "EUR",
            Seller = new Party { Name = qr.IssuerTaxId, VatId = "PT" + qr.IssuerTaxId, Address = new PostalAddress { CountryCode = "PT" } },
            Buyer = new Party
            {
                Name = consumer ? "Consumidor final" : qr.BuyerTaxId,
                VatId = consumer ? null : VatIdOf(qr.BuyerTaxId, country),
                Address = country is null ? null : new PostalAddress { CountryCode = country },
            },
            StatedVatBreakdown = breakdown,
            StatedTotals = new InvoiceTotals(net, 0m, 0m, net, taxTotal, qr.TotalWithTaxes, 0m, 0m, qr.TotalWithTaxes),
        };
        return invoice;
    }

    /// <summary>Disagreements between an invoice and the QR code printed on its PDF.</summary>
    public static IReadOnlyList<string> Compare(Invoice invoice, PortugalFiscalQr qr)
    {
        ArgumentNullException.ThrowIfNull(invoice);
        ArgumentNullException.ThrowIfNull(qr);
        License.Require(LicensedFeature.EInvoicing);
        List<string> problems = new();
        // Numbers are compared after trimming, ordinally and case-sensitively.
        if (!string.Equals(invoice.Number.Trim(), qr.DocumentId.Trim(), StringComparison.Ordinal))
        {
            problems.Add($"The invoice number is '{invoice.Number}', but the fiscal QR code (field G) says '{qr.DocumentId}'.");
        }

        if (invoice.IssueDate != qr.Date)
        {
            problems.Add(FormattableString.Invariant($"The issue date is {invoice.IssueDate:yyyy-MM-dd}, but the fiscal QR code (field F) says {qr.Date:yyyy-MM-dd}."));
        }

        // The VAT id is preferred over the tax number. Spaces and a leading "PT" are stripped, so
        // "PT 123 456 789" becomes "123456789". With neither present, the seller check is skipped.
        string? sellerTaxNumber = TaxNumberOf(invoice.Seller.VatId) ?? TaxNumberOf(invoice.Seller.TaxNumber);
        if (sellerTaxNumber is not null && sellerTaxNumber != qr.IssuerTaxId)
        {
            problems.Add($"The seller's tax number is '{sellerTaxNumber}', but the fiscal QR code (field A) says '{qr.IssuerTaxId}'.");
        }

        InvoiceTotals totals = invoice.Totals;
        // A total matching field O, either with or without the stamp duty, passes. For example, a
        // QR total of 110.00 with 10.00 of stamp duty accepts either 110.00 or 100.00.
        if (totals.TaxInclusive != qr.TotalWithTaxes)
        {
            decimal withoutStampDuty = qr.TotalWithTaxes - (qr.StampDuty ?? 0m);
            if (totals.TaxInclusive != withoutStampDuty)
            {
                problems.Add(FormattableString.Invariant($"The total with VAT is {totals.TaxInclusive:0.00}, but the fiscal QR code (field O) says {qr.TotalWithTaxes:0.00}."));
            }
        }

        // Stamp duty is always removed from field N before the VAT total is compared.
        decimal taxWithoutStampDuty = qr.TotalTaxes - (qr.StampDuty ?? 0m);
        if (totals.VatTotal != taxWithoutStampDuty)
        {
            problems.Add(FormattableString.Invariant($"The VAT total is {totals.VatTotal:0.00}, but the fiscal QR code (field N, without the stamp duty of field M) says {taxWithoutStampDuty:0.00}."));
        }

        return problems;
    }

    private static InvoiceTypeCode? TypeOf(string documentType) => documentType switch
    {
        "FT" or "FS" or "FR" => InvoiceTypeCode.Commercial,
        "NC" => InvoiceTypeCode.CreditNote,
        "ND" => InvoiceTypeCode.DebitNote,
        _ => null,
    };

    /// <summary>
    /// Each VAT space yields up to four rows: exempt, reduced, intermediate and standard. The
    /// amount not subject to VAT is added once at the end, with a null rate.
    /// </summary>
    private static List<VatBreakdown> Breakdown(PortugalFiscalQr qr)
    {
        List<VatBreakdown> result = new();
        foreach (PortugalVatSpace space in qr.VatSpaces)
        {
            if (space.ExemptBase is { } exempt)
            {
                result.Add(new VatBreakdown(VatCategoryCode.Exempt, 0m, exempt, 0m, null, null));
            }

            (decimal Reduced, decimal Intermediate, decimal Standard)? rates = KnownRates(space.FiscalSpace);
            Add(result, space.ReducedBase, space.ReducedVat, rates?.Reduced);
            Add(result, space.IntermediateBase, space.IntermediateVat, rates?.Intermediate);
            Add(result, space.StandardBase, space.StandardVat, rates?.Standard);
        }

        if (qr.NotSubjectToVat is { } notSubject)
        {
            result.Add(new VatBreakdown(VatCategoryCode.OutsideScope, null, notSubject, 0m, null, null));
        }

        return result;
    }

    /// <summary>
    /// Only these three fiscal-space codes have fixed rates; other codes get rates derived from
    /// their amounts in Add.
    /// </summary>
    private static (decimal Reduced, decimal Intermediate, decimal Standard)? KnownRates(string fiscalSpace) => fiscalSpace switch
    {
        "PT" => (6m, 13m, 23m),
        "PT-AC" => (4m, 9m, 16m),
        "PT-MA" => (4m, 12m, 22m),
        _ => null,
    };

    private static void Add(List<VatBreakdown> result, decimal? taxable, decimal? vat, decimal? knownRate)
    {
        // A missing base adds no row, even if a VAT amount is given.
        if (taxable is not { } b)
        {
            return;
        }

        decimal tax = vat ?? 0m;
        // A known rate is kept when it reproduces the VAT within 0.01. Otherwise the rate is
        // derived and rounded to a whole number. For "PT", base 100.00 with VAT 23.00 keeps 23.
        // Base 100.00 with VAT 22.00 differs by 1.00, so it gives 22. A zero base with no matching
        // known rate gives 0.
        decimal rate =
            knownRate is { } expected && Math.Abs(InvoiceCalculator.Round(b * expected / 100m) - tax) <= 0.01m
                ? expected
                : b == 0m ? 0m : Math.Round(tax * 100m / b, 0, MidpointRounding.AwayFromZero);
        result.Add(new VatBreakdown(VatCategoryCode.StandardRate, rate, b, tax, null, null));
    }

    private static string VatIdOf(string taxId, string? country) =>
        country is not null && !taxId.StartsWith(country, StringComparison.Ordinal) ? country + taxId : taxId;

    private static string? TaxNumberOf(string? vatId)
    {
        if (string.IsNullOrWhiteSpace(vatId))
        {
            return null;
        }

        string trimmed = vatId.Replace(" ", string.Empty, StringComparison.Ordinal);
        // Only a "PT" prefix is removed, case-insensitively; other country prefixes remain and so
        // differ from field A.
        return trimmed.StartsWith("PT", StringComparison.OrdinalIgnoreCase) ? trimmed[2..] : trimmed;
    }
}
