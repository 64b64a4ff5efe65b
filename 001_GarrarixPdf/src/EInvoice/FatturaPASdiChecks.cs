using System.Globalization;
using System.Xml.Linq;
using Garrarix.Pdf.EInvoice;

namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// The FatturaPA's rules that SDI rejects at the intake,
/// checked on the XML itself and independently of the structural validation: a wrong code does
/// not stop the reading, it stops the delivery.
/// </summary>
internal static class FatturaPASdiChecks
{
    /// <summary>The violated rules of the document.</summary>
    public static IReadOnlyList<EInvoiceRuleViolation> Check(XElement root)
    {
        List<EInvoiceRuleViolation> violations = [];

        // The helpers pass a null parent through, so a missing header or section yields null
        // values instead of throwing.
        XElement? header = Element(root, "FatturaElettronicaHeader");
        XElement? transmission = Element(header, "DatiTrasmissione");
        string? format = Text(transmission, "FormatoTrasmissione");
        string? version = root.Attribute("versione")?.Value;

        // SDI 00428 : the format in DatiTrasmissione is not that of the file.
        if (version is not null && format is not null && version != format)
            Add("SDI-00428", $"The format (FormatoTrasmissione {format}) is not the version of the file ({version}).");

        // SDI 00427 : a recipient code must be 6 (FPA12) or 7 (FPR12) characters long.
        string recipientCode = Text(transmission, "CodiceDestinatario") ?? string.Empty;
        // When FormatoTrasmissione is missing, the code is held to 7 characters.
        if (recipientCode.Length != (format == "FPA12" ? 6 : 7))
            Add("SDI-00427", $"The recipient code (CodiceDestinatario) '{recipientCode}' has {recipientCode.Length} characters; {format} needs {(format == "FPA12" ? 6 : 7)}.");

        // SDI 00417 : the buyer must have a VAT number or a tax code.
        XElement? buyerData = Element(Element(header, "CessionarioCommittente"), "DatiAnagrafici");
        if (Element(buyerData, "IdFiscaleIVA") is null && Element(buyerData, "CodiceFiscale") is null)
            Add("SDI-00417", "The buyer has neither IdFiscaleIVA nor CodiceFiscale.");

        // Each body is checked on its own; its summaries and sums never mix with another body's.
        foreach (XElement body in Elements(root, "FatturaElettronicaBody"))
        {
            XElement? goods = Element(body, "DatiBeniServizi");
            List<XElement> summaries = Elements(goods, "DatiRiepilogo").ToList();
            // A missing rate counts as 0 here as on the lines, so these keys match the line and
            // contribution keys built below.
            HashSet<(decimal, string?)> summaryKeys = summaries
                .Select(s => (Decimal(s, "AliquotaIVA") ?? 0m, Text(s, "Natura")))
                .ToHashSet();

            // The pension fund contributions, which the summaries must carry.
            Dictionary<(decimal, string?), decimal> pension = [];
            foreach (XElement contribution in Elements(Element(Element(body, "DatiGenerali"), "DatiGeneraliDocumento"), "DatiCassaPrevidenziale"))
            {
                (decimal, string?) key = (Decimal(contribution, "AliquotaIVA") ?? 0m, Text(contribution, "Natura"));
                // Contributions with the same rate and nature add up under one key.
                pension[key] = pension.GetValueOrDefault(key) + (Decimal(contribution, "ImportoContributoCassa") ?? 0m);
            }

            foreach (XElement line in Elements(goods, "DettaglioLinee"))
            {
                decimal rate = Decimal(line, "AliquotaIVA") ?? 0m;
                string? nature = Text(line, "Natura");

                // SDI 00400 a zero rate carries its nature ; SDI 00401 a rate above 0 carries none.
                if (rate == 0 && nature is null)
                    Add("SDI-00400", $"Line {Text(line, "NumeroLinea")} has the rate 0 without a nature (Natura).");
                if (rate != 0 && nature is not null)
                    Add("SDI-00401", $"Line {Text(line, "NumeroLinea")} has a nature (Natura {nature}) with the rate {rate.ToString(CultureInfo.InvariantCulture)}.");

                // SDI 00423 the net total is the unit price times the quantity, less the discounts
                // (SDI's own formula : the charges grow it, the discounts shrink it).
                decimal unit = Decimal(line, "PrezzoUnitario") ?? 0m;
                foreach (XElement adjustment in Elements(line, "ScontoMaggiorazione"))
                {
                    // Any Tipo other than MG, including a missing one, counts as a discount.
                    decimal sign = Text(adjustment, "Tipo") == "MG" ? 1m : -1m;
                    decimal? amount = Decimal(adjustment, "Importo");
                    // An Importo wins over the Percentuale, and a percentage applies to the unit
                    // price as already adjusted, so successive discounts compound: 100 less 10% is
                    // 90, and a further 10% gives 81, not 80.
                    unit += sign * (amount ?? unit * (Decimal(adjustment, "Percentuale") ?? 0m) / 100m);
                }
                decimal lineTotal = Decimal(line, "PrezzoTotale") ?? 0m;
                // A missing Quantita counts as 1. The 0,01 margin absorbs rounding: 3 × 33,333 is
                // 99,999 against a PrezzoTotale of 100,00.
                if (Math.Abs(unit * (Decimal(line, "Quantita") ?? 1m) - lineTotal) > 0.01m)
                    Add("SDI-00423", $"The total of line {Text(line, "NumeroLinea")} (PrezzoTotale {lineTotal.ToString(CultureInfo.InvariantCulture)}) is not the unit price after discounts times the quantity.");

                // From here the dictionary also holds the line totals, so for each (rate, nature)
                // it sums the contributions and the lines that the summary taxable amount is
                // checked against.
                pension[(rate, nature)] = pension.GetValueOrDefault((rate, nature)) + lineTotal;
                if (!summaryKeys.Contains((rate, nature)))
                    Add("SDI-00419", $"No summary (DatiRiepilogo) has the rate {rate.ToString(CultureInfo.InvariantCulture)} and the nature {nature ?? "(none)"} of line {Text(line, "NumeroLinea")}.");
            }

            foreach (XElement summary in summaries)
            {
                decimal rate = Decimal(summary, "AliquotaIVA") ?? 0m;
                string? nature = Text(summary, "Natura");
                decimal taxable = Decimal(summary, "ImponibileImporto") ?? 0m;

                // SDI 00429 / 00430 the nature/rate pairing of the summary.
                if (rate == 0 && nature is null)
                    Add("SDI-00429", "A summary (DatiRiepilogo) has the rate 0 without a nature.");
                if (rate != 0 && nature is not null)
                    Add("SDI-00430", $"A summary (DatiRiepilogo) has a nature ({nature}) with a rate above 0.");

                // SDI 00421 the tax of the summary is its taxable amount times the rate (0,01 of margin).
                decimal vat = InvoiceCalculator.Round(taxable * rate / 100m);
                // Taxable 100,00 at 22 gives 22,00, so an Imposta of 22,01 passes and 22,02 does
                // not.
                if (Math.Abs(vat - (Decimal(summary, "Imposta") ?? 0m)) > 0.01m)
                    Add("SDI-00421", $"The tax (Imposta) of the summary at {rate.ToString(CultureInfo.InvariantCulture)} is not its taxable amount times the rate.");

                // SDI 00422 the taxable amount is the sum of the pieces plus the charges and the rounding.
                decimal pieces = pension.GetValueOrDefault((rate, nature)) + (Decimal(summary, "SpeseAccessorie") ?? 0m);
                // This margin is a whole unit, much wider than the 0,01 margins of the line and
                // tax checks.
                if (Math.Abs(pieces + (Decimal(summary, "Arrotondamento") ?? 0m) - taxable) > 1m)
                    Add("SDI-00422", $"The taxable amount (ImponibileImporto) of the summary at {rate.ToString(CultureInfo.InvariantCulture)} is not the sum of its lines.");
            }
        }

        return violations;

        void Add(string code, string message)
        {
            // Only the first violation of each rule is kept, with its message; later lines
            // breaking the same rule add nothing.
            if (!violations.Any(v => v.Rule == code))
                violations.Add(new EInvoiceRuleViolation(code, EInvoiceSeverity.Fatal, message));
        }
    }

    /// <summary>The child element of <paramref name="parent"/> with the local name (null if there is none).</summary>
    internal static XElement? Element(XElement? parent, string name)
        => parent?.Elements().FirstOrDefault(e => e.Name.LocalName == name);

    /// <summary>The children elements of <paramref name="parent"/> with the local name.</summary>
    internal static IEnumerable<XElement> Elements(XElement? parent, string name)
        => parent?.Elements().Where(e => e.Name.LocalName == name) ?? [];

    /// <summary>The decimal of a child element (null if there is none or it is not a number).</summary>
    internal static decimal? Decimal(XElement? parent, string name)
        => FatturaPAMapping.ParseDecimal(Element(parent, name)?.Value);

    /// <summary>The text of a child element (null if there is none).</summary>
    internal static string? Text(XElement? parent, string name)
        => Element(parent, name)?.Value.Trim();
}
