/*
 * Reads a FatturaPA XML tree into an Invoice model, plus transmission header data, and records as
 * an EInvoiceTermLoss each element that the model cannot carry. Read checks that a header and at
 * least one body exist, builds the FatturaPAHeader, walks the header for unknown elements, then
 * gives each body to its own BodyReader. A BodyReader first splits the Causale lines into notes
 * and keyed terms. Later steps use those terms to replace values read from the Italian elements,
 * and per-line AltriDatiGestionali entries do the same for each line. Italian-only data goes into
 * Italy. A last step keeps the stated VAT summaries and totals wherever they differ from the
 * calculated ones.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// Reads a FatturaPA invoice into EN 16931 terms, reporting each element that has no term of its own.
/// </summary>
internal static partial class FatturaPAReader
{
    public static FatturaPAInvoiceDocument Read(XElement root, bool signed)
    {
        // unread collects the losses of the returned document. reported holds the element names
        // already recorded by Unknown, Report and the EsigibilitaIVA check, so those paths record
        // a name once even when it appears under the seller, the buyer and many lines.
        var unread = new List<EInvoiceTermLoss>();
        var reported = new HashSet<string>(StringComparer.Ordinal);

        // Lookups compare local names only, so the namespace of the elements does not matter. A
        // missing header, or no body at all, stops reading with an EInvoiceFormatException before
        // anything is parsed.
        XElement headerElement = FatturaPAReader.E(root, "FatturaElettronicaHeader") ??
            throw new EInvoiceFormatException("The FatturaPA invoice has no FatturaElettronicaHeader.");

        List<XElement> bodies = FatturaPAReader.Es(root, "FatturaElettronicaBody").ToList();
        if (bodies.Count == 0)
        {
            throw new EInvoiceFormatException("The FatturaPA invoice has no FatturaElettronicaBody.");
        }

        // The ! suppresses the nullable warning only. If DatiTrasmissione is missing, transmission
        // is null, and since every helper accepts a null parent, the transmission fields come out
        // null instead of throwing.
        XElement transmission = FatturaPAReader.E(headerElement, "DatiTrasmissione")!;
        XElement? sender = FatturaPAReader.E(transmission, "IdTrasmittente");

        // The version falls back from the root's versione attribute to FormatoTrasmissione, and
        // then to FPR12, so a file with neither is still read.
        string version = root.Attribute("versione")?.Value
            ?? FatturaPAReader.T(transmission, "FormatoTrasmissione")
            ?? "FPR12";

        // The transmitter id joins IdPaese and IdCodice with no separator, and a missing part is
        // concatenated as empty. The stamp duty amount is taken from the first body only, even
        // when the file holds several bodies.
        FatturaPAHeader header = new(
            version,
            sender is null ? null : FatturaPAReader.T(sender, "IdPaese") + FatturaPAReader.T(sender, "IdCodice"),
            FatturaPAReader.T(transmission, "ProgressivoInvio"),
            FatturaPAReader.T(transmission, "CodiceDestinatario"),
            FatturaPAReader.T(transmission, "PECDestinatario"),
            FatturaPAReader.T(FatturaPAReader.E(FatturaPAReader.E(headerElement, "CedentePrestatore"), "DatiAnagrafici"), "RegimeFiscale"),
            FatturaPAReader.Number(FatturaPAReader.E(FatturaPAReader.E(FatturaPAReader.E(bodies[0], "DatiGenerali"), "DatiGeneraliDocumento"), "DatiBollo"), "ImportoBollo"));

        // The header is checked here with an empty path. The seller, buyer and representative
        // sections share the single DatiAnagrafici entry of Known, because lookup is by local
        // name.
        FatturaPAReader.Unknown(headerElement, string.Empty, unread, reported);

        // Only the first body writes to the shared unread list and reported set. Each later body
        // gets a fresh list and set, so losses found while reading it are not part of the returned
        // document.
        List<Invoice> invoices = bodies
            .Select(
                (b, i) => i == 0
                    ? new FatturaPAReader.BodyReader(headerElement, b, header, unread, reported).Read()
                    : new FatturaPAReader.BodyReader(headerElement, b, header, [], new HashSet<string>(StringComparer.Ordinal)).Read())
            .ToList();
        // One extra loss notes that the further bodies were read as separate invoices rather than
        // merged.
        if (bodies.Count > 1)
        {
            unread.Add(new EInvoiceTermLoss("FatturaElettronicaBody", string.Empty, $"The file holds {bodies.Count} invoices; the others are in AdditionalInvoices."));
        }

        // Bodies keep their file order: the first becomes the main invoice and the rest become
        // AdditionalInvoices. The SDI checks run on the whole root, not on the parsed model.
        return new FatturaPAInvoiceDocument(invoices[0], invoices.Skip(1).ToList(), header, signed, unread, FatturaPASdiChecks.Check(root));
    }

    /// <summary>
    /// Walks an element recursively, but only a parent named in Known is examined. Each child
    /// missing from that parent's set becomes a loss, worded from Descriptions when it has an entry
    /// and with a generic sentence otherwise. Known children are descended into, except
    /// DettaglioLinee and DatiRiepilogo, which are left to line and summary reading. The path is
    /// handed down unchanged. Example: StabileOrganizzazione under CedentePrestatore gives the loss
    /// text Permanent establishment in Italy.
    /// </summary>
    private static void Unknown(XElement element, string path, List<EInvoiceTermLoss> unread, HashSet<string> reported)
    {
        // A parent with no entry in Known, such as Sede or IdFiscaleIVA, is not inspected, so
        // nothing under it is ever reported.
        if (!Known.TryGetValue(element.Name.LocalName, out HashSet<string>? known))
        {
            return;
        }

        foreach (XElement child in element.Elements())
        {
            string name = child.Name.LocalName;
            if (!known.Contains(name))
            {
                // A second unknown element with the same local name adds nothing, since reported
                // already holds that name.
                if (reported.Add(name))
                {
                    unread.Add(new EInvoiceTermLoss(
                        name,
                        path,
                        Descriptions.TryGetValue(name, out string? description) ? description : "The FatturaPA element " + name + " has no EN 16931 term."));
                }
            }
            else if (name is not ("DettaglioLinee" or "DatiRiepilogo"))
            {
                Unknown(child, path, unread, reported);
            }
        }
    }

    /// <summary>
    /// Returns the first direct child with the given local name. A null parent or no match gives
    /// null, which lets callers chain lookups through absent sections without checks.
    /// </summary>
    private static XElement? E(XElement? parent, string name)
    {
        return parent?.Elements().FirstOrDefault(e => e.Name.LocalName == name);
    }

    /// <summary>
    /// Returns all direct children with the local name, in document order. A null parent gives an
    /// empty sequence rather than null.
    /// </summary>
    private static IEnumerable<XElement> Es(XElement? parent, string name)
    {
        return parent?.Elements().Where(e => e.Name.LocalName == name) ?? Enumerable.Empty<XElement>();
    }

    /// <summary>
    /// A missing element, empty text or whitespace-only text all become null. Value also includes
    /// the text of nested elements.
    /// </summary>
    private static string? T(XElement? parent, string name)
    {
        string? text = E(parent, name)?.Value.Trim();
        return string.IsNullOrEmpty(text) ? null : text;
    }

    /// <summary>
    /// A missing element passes null on to FatturaPAMapping.ParseDecimal.
    /// </summary>
    private static decimal? Number(XElement? parent, string name)
    {
        return FatturaPAMapping.ParseDecimal(T(parent, name));
    }

    /// <summary>
    /// Matches a keyed Causale line. It takes a bracketed key of letters, digits, colons, dots and
    /// hyphens, an optional + inside the brackets that marks a continuation, one optional space,
    /// and then the rest as the value. Singleline lets the value run over newlines. Example:
    /// [BT-21:AAI] Text gives key BT-21:AAI and value Text, while [BT-22+] more gives key BT-22
    /// with plus set.
    /// </summary>
    [GeneratedRegex(@"^\[(?<key>[A-Za-z0-9:.\-]+?)(?<plus>\+)?\] ?(?<value>.*)$", RegexOptions.Singleline | RegexOptions.CultureInvariant)]
    private static partial Regex KeyedEntry();

    /// <summary>
    /// Maps the local name of a parent element to the child names this reader consumes. Unknown
    /// uses each set both to decide what to report and to decide which children to descend into.
    /// </summary>
    private static readonly Dictionary<string, HashSet<string>> Known = new(StringComparer.Ordinal)
    {
        ["FatturaElettronicaHeader"] = ["DatiTrasmissione", "CedentePrestatore", "RappresentanteFiscale", "CessionarioCommittente"],
        ["DatiTrasmissione"] = ["IdTrasmittente", "ProgressivoInvio", "FormatoTrasmissione", "CodiceDestinatario", "PECDestinatario"],
        ["CedentePrestatore"] = ["DatiAnagrafici", "Sede", "IscrizioneREA", "Contatti"],
        ["CessionarioCommittente"] = ["DatiAnagrafici", "Sede"],
        ["DatiAnagrafici"] = ["IdFiscaleIVA", "CodiceFiscale", "Anagrafica", "RegimeFiscale"],
        ["Anagrafica"] = ["Denominazione", "Nome", "Cognome"],
        ["IscrizioneREA"] = ["Ufficio", "NumeroREA", "StatoLiquidazione"],
        ["Contatti"] = ["Telefono", "Email"],
        ["FatturaElettronicaBody"] = ["DatiGenerali", "DatiBeniServizi", "DatiVeicoli", "DatiPagamento", "Allegati"],
        ["DatiGenerali"] = ["DatiGeneraliDocumento", "DatiOrdineAcquisto", "DatiContratto", "DatiConvenzione", "DatiRicezione", "DatiFattureCollegate", "DatiSAL", "DatiTrasporto"],
        ["DatiGeneraliDocumento"] = ["TipoDocumento", "Divisa", "Data", "Numero", "DatiRitenuta", "DatiBollo", "DatiCassaPrevidenziale", "ScontoMaggiorazione", "ImportoTotaleDocumento", "Arrotondamento", "Causale", "Art73"],
        ["DatiCassaPrevidenziale"] = ["TipoCassa", "AlCassa", "ImportoContributoCassa", "ImponibileCassa", "AliquotaIVA", "Ritenuta", "Natura", "RiferimentoAmministrazione"],
        ["DatiTrasporto"] = ["DatiAnagraficiVettore", "MezzoTrasporto", "CausaleTrasporto", "NumeroColli", "Descrizione", "UnitaMisuraPeso", "PesoLordo", "PesoNetto", "DataOraRitiro", "DataInizioTrasporto", "TipoResa", "IndirizzoResa", "DataOraConsegna"],
        ["DatiAnagraficiVettore"] = ["IdFiscaleIVA", "CodiceFiscale", "Anagrafica", "NumeroLicenzaGuida"],
        ["DatiBeniServizi"] = ["DettaglioLinee", "DatiRiepilogo"],
        ["DettaglioLinee"] = ["NumeroLinea", "TipoCessionePrestazione", "CodiceArticolo", "Descrizione", "Quantita", "UnitaMisura", "DataInizioPeriodo", "DataFinePeriodo", "PrezzoUnitario", "ScontoMaggiorazione", "PrezzoTotale", "AliquotaIVA", "Ritenuta", "Natura", "AltriDatiGestionali"],
        ["DatiRiepilogo"] = ["AliquotaIVA", "Natura", "ImponibileImporto", "Imposta", "EsigibilitaIVA", "RiferimentoNormativo"],
        ["DatiPagamento"] = ["CondizioniPagamento", "DettaglioPagamento"],
        ["DettaglioPagamento"] = ["Beneficiario", "ModalitaPagamento", "DataScadenzaPagamento", "ImportoPagamento", "IBAN", "BIC", "CodicePagamento"],
        ["Allegati"] = ["NomeAttachment", "FormatoAttachment", "DescrizioneAttachment", "Attachment"],
    };

    /// <summary>
    /// Descriptions for elements recorded as losses; a name absent here gets the generic wording.
    /// Line reading looks up RiferimentoAmministrazione in this table directly, so that key must
    /// stay.
    /// </summary>
    private static readonly Dictionary<string, string> Descriptions = new(StringComparer.Ordinal)
    {
        ["FatturaPrincipale"] = "Reference to the main invoice of an accompanying invoice.",
        ["StabileOrganizzazione"] = "Permanent establishment in Italy.",
        ["RiferimentoAmministrazione"] = "Administrative reference of the seller.",
        ["TerzoIntermediarioOSoggettoEmittente"] = "Third party that issued the invoice.",
        ["SoggettoEmittente"] = "Who issued the invoice: the buyer or a third party.",
        ["ContattiTrasmittente"] = "Contact of the transmitter.",
        ["AlboProfessionale"] = "Professional register of the seller.",
        ["CodEORI"] = "EORI number.",
        ["Titolo"] = "Title of a natural person.",
    };

    /// <summary>
    /// Reads one FatturaElettronicaBody into an Invoice, reading the seller, buyer and
    /// representative again from the shared header for every body. Read fills _keyed and _notes
    /// from Causale first and _summaries next. Line, PensionFund, DocumentAllowance and Vat depend
    /// on them, so those two steps must come before any line or fund is read.
    /// </summary>
    private sealed class BodyReader(
        XElement headerElement,
        XElement body,
        FatturaPAHeader header,
        List<EInvoiceTermLoss> unread,
        HashSet<string> reported)
    {
        /// <summary>
        /// Holds the keyed Causale terms, each list with one value per occurrence in file order.
        /// ReadCausale only stores lists that start with one element, so values[0] in Single exists
        /// whenever the key does.
        /// </summary>
        private readonly Dictionary<string, List<string>> _keyed = new(StringComparer.Ordinal);
        private readonly List<InvoiceNote> _notes = [];
        /// <summary>
        /// Holds the first DatiRiepilogo for each (AliquotaIVA, Natura) pair, with a missing rate
        /// counting as 0. Vat looks summaries up by the same pair.
        /// </summary>
        private Dictionary<(decimal Rate, string? Nature), XElement> _summaries = [];

        public Invoice Read()
        {
            XElement general = FatturaPAReader.E(body, "DatiGenerali")!;
            XElement document = FatturaPAReader.E(general, "DatiGeneraliDocumento")!;
            // Causale is parsed before anything else, because every later Single, Orders and
            // References call reads the keyed terms it produces.
            ReadCausale(document);

            FatturaPAReader.Unknown(body, string.Empty, unread, reported);
            XElement? goods = FatturaPAReader.E(body, "DatiBeniServizi");
            var summaries = FatturaPAReader.Es(goods, "DatiRiepilogo")
                .GroupBy(s => (Rate: FatturaPAReader.Number(s, "AliquotaIVA") ?? 0m, Nature: FatturaPAReader.T(s, "Natura")))
                .ToList();
            _summaries = summaries.ToDictionary(g => g.Key, g => g.First());
            var differing = summaries.FirstOrDefault(g => g.Select(s => FatturaPAReader.T(s, "EsigibilitaIVA") == "S").Distinct().Skip(1).Any());
            if (differing is not null && reported.Add("EsigibilitaIVA"))
            {
                unread.Add(new EInvoiceTermLoss(
                    "EsigibilitaIVA",
                    "lines",
                    $"Two summaries at the rate {differing.Key.Rate.ToString(CultureInfo.InvariantCulture)} differ in EsigibilitaIVA (split payment S and another). A line does not say which one it belongs to, so every line at that rate is read with the first summary."));
            }

            var lines = new List<InvoiceLine>();
            var withheld = new List<string>();
            var charges = new List<AllowanceCharge>();
            foreach (XElement detail in FatturaPAReader.Es(goods, "DettaglioLinee"))
            {
                // A detail whose AltriDatiGestionali carries TipoDato BG-20 or BG-21 stands for a
                // document-level allowance or charge, not an item. BG-21 makes it a charge, and
                // that entry's RiferimentoTesto becomes the reason code. Such details add nothing
                // to lines.
                XElement? line = FatturaPAReader.Es(detail, "AltriDatiGestionali")
                    .FirstOrDefault(a => FatturaPAReader.T(a, "TipoDato") is "BG-20" or "BG-21");
                if (line is not null)
                {
                    charges.Add(DocumentAllowance(detail, FatturaPAReader.T(line, "TipoDato") == "BG-21", FatturaPAReader.T(line, "RiferimentoTesto")));
                    continue;
                }

                var item = Line(detail);
                lines.Add(item);
                // A line without an id is recorded as an empty string, so the count of withheld
                // lines still matches the line count used in Italy.
                if (FatturaPAReader.T(detail, "Ritenuta") == "SI")
                {
                    // EN 16931 has no line-level withholding, so the Italian line lands in the Italy store.
                    withheld.Add(item.Id ?? string.Empty);
                }
            }

            // Pension funds are read once and used twice: as Italian data, and as charges appended
            // after the BG-20/BG-21 allowances.
            List<ItalyPensionFund> funds = FatturaPAReader.Es(document, "DatiCassaPrevidenziale")
                .Select(PensionFund)
                .ToList();
            charges.AddRange(funds.Select(f => f.Charge));

            string? documentType = FatturaPAReader.T(document, "TipoDocumento");
            XElement? group = FatturaPAReader.E(general, "DatiTrasporto");

            Party seller = Seller();
            // An explicit BT-3 term is used when it is all digits, since NumberStyles.None rejects
            // signs and spaces. Otherwise the type comes from TipoDocumento through
            // FatturaPAWriter.TypeCode. Example: [BT-3] 381 gives type code 381.
            string? typeCode = Single("BT-3");
            InvoiceTypeCode type = typeCode is not null && int.TryParse(typeCode, NumberStyles.None, CultureInfo.InvariantCulture, out int code)
                ? (InvoiceTypeCode)code
                : FatturaPAWriter.TypeCode(documentType);
            // Missing values get defaults here: Numero becomes empty, an absent or unparsable Data
            // becomes the default date, and Divisa becomes EUR. Orders is evaluated twice, once
            // for the first reference and once for the rest.
            Invoice invoice = new()
            {
                Number = FatturaPAReader.T(document, "Numero") ?? string.Empty,
                IssueDate = FatturaPAMapping.ParseDate(FatturaPAReader.T(document, "Data")).GetValueOrDefault(),
                TypeCode = type,
                Currency = FatturaPAReader.T(document, "Divisa") ?? "EUR",
                PurchaseOrderReference = First(Orders(general)),
                AdditionalPurchaseOrderReferences = [.. Orders(general).Skip(1)],
                ContractReference = First(References(general, "DatiContratto", "BT-12")),
                ReceivingAdviceReference = First(References(general, "DatiRicezione", "BT-15")),
                AdditionalReceivingAdviceReferences = [.. References(general, "DatiRicezione", "BT-15").Skip(1)],
                PrecedingInvoices = FatturaPAReader.Es(general, "DatiFattureCollegate")
                    .Select(f => new PrecedingInvoice(FatturaPAReader.T(f, "IdDocumento") ?? string.Empty, FatturaPAMapping.ParseDate(FatturaPAReader.T(f, "Data"))))
                    .ToList(),
                Notes = _notes,
                Seller = seller,
                Buyer = Buyer(),
                SellerTaxRepresentative = this.TaxRepresentative(),
                DeliveryDate = FatturaPAMapping.ParseDate(FatturaPAReader.T(group, "DataOraConsegna")),
                DeliverTo = DeliverTo(group),
                SupportingDocuments = this.Attachments(),
                AllowancesAndCharges = charges,
                Lines = lines,
            };
            // From here on order matters: payment, then keyed text terms, then keyed lists, then
            // party overrides. Each step can replace what an earlier one set.
            invoice = Payment(invoice);
            foreach (TextTerm<Invoice> term in FatturaPAMapping.InvoiceTerms)
            {
                if (Single(term.Key) is { } value)
                {
                    invoice = term.Set(invoice, value);
                }
            }

            foreach (ListTerm<Invoice> list in FatturaPAMapping.InvoiceLists)
            {
                if (_keyed.TryGetValue(list.Key, out List<string>? values))
                {
                    invoice = list.Set(invoice, values);
                }
            }

            invoice = Overrides(invoice);

            // TipoDocumento is kept in the Italian data only when FatturaPAWriter.DocumentType
            // would write a different value for the chosen type code; otherwise it is null.
            string? tipoDocumento = documentType is not null && documentType != FatturaPAWriter.DocumentType(type)
                ? documentType : null;

            // Italian data is built after the overrides and receives the line count, so that it
            // can compare the withheld ids against all lines.
            invoice = invoice with { Italy = Italy(general, document, tipoDocumento, funds, withheld, lines.Count) };

            // Stated totals are checked last, against the invoice as finally built, including
            // Italy's withholding total.
            return WithStatedTotals(invoice, document);
        }

        /// <summary>
        /// Collects the FatturaPA data that goes into Italy: withholdings, funds, document
        /// discounts, CUP and CIG codes, transport, vehicle, extra instalments, further payment
        /// blocks, work phases and Article 73. It also records losses for extra coded references
        /// and for agreement elements. When IsEmpty holds, it returns null instead of an empty
        /// object.
        /// </summary>
        private ItalyInvoiceData? Italy(
            XElement general,
            XElement document,
            string? documentType,
            List<ItalyPensionFund> funds,
            List<string> withheldLines,
            int lineCount)
        {
            // A missing type or reason becomes empty, and a missing rate or amount becomes 0.
            var taxes = FatturaPAReader.Es(document, "DatiRitenuta")
                .Select(r => new ItalyWithholdingTax(
                    FatturaPAReader.T(r, "TipoRitenuta") ?? string.Empty,
                    FatturaPAReader.Number(r, "AliquotaRitenuta") ?? 0m,
                    FatturaPAReader.Number(r, "ImportoRitenuta") ?? 0m,
                    FatturaPAReader.T(r, "CausalePagamento") ?? string.Empty))
                .ToList();

            // The first argument is true only for Tipo MG; any other value, including a missing
            // one, is read as a discount.
            var document_discounts = FatturaPAReader.Es(document, "ScontoMaggiorazione")
                .Select(d => new ItalyDocumentDiscount(
                    FatturaPAReader.T(d, "Tipo") == "MG",
                    FatturaPAReader.Number(d, "Percentuale"),
                    FatturaPAReader.Number(d, "Importo")))
                .ToList();

            // Orders come before contracts here, and only those with a CUP or CIG count. The first
            // of them supplies ProjectCode and TenderCode.
            var coded = FatturaPAReader.Es(general, "DatiOrdineAcquisto")
                .Concat(FatturaPAReader.Es(general, "DatiContratto"))
                .Where(e => FatturaPAReader.E(e, "CodiceCUP") is not null || FatturaPAReader.E(e, "CodiceCIG") is not null)
                .ToList();
            XElement? cited = coded.FirstOrDefault();
            this.ReportCodes(general, coded);
            this.ReportAgreements(general);

            XElement? group = FatturaPAReader.E(general, "DatiTrasporto");
            // Packages accepts digits only. CollectedAt parses DataOraRitiro with the invariant
            // culture, adjusts it to universal time, and stays null when parsing fails.
            var transport = new ItalyTransport
            {
                Carrier = Carrier(FatturaPAReader.E(group, "DatiAnagraficiVettore")),
                Packages = int.TryParse(FatturaPAReader.T(group, "NumeroColli"), NumberStyles.None, CultureInfo.InvariantCulture, out int colli) ? colli : null,
                Means = FatturaPAReader.T(group, "MezzoTrasporto"),
                Reason = FatturaPAReader.T(group, "CausaleTrasporto"),
                Description = FatturaPAReader.T(group, "Descrizione"),
                WeightUnit = FatturaPAReader.T(group, "UnitaMisuraPeso"),
                GrossWeight = FatturaPAReader.Number(group, "PesoLordo"),
                NetWeight = FatturaPAReader.Number(group, "PesoNetto"),
                CollectedAt = DateTime.TryParse(FatturaPAReader.T(group, "DataOraRitiro"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out DateTime collected) ? collected : null,
                TransportStart = FatturaPAMapping.ParseDate(FatturaPAReader.T(group, "DataInizioTrasporto")),
                DeliveryTerms = FatturaPAReader.T(group, "TipoResa"),
            };
            // Transport becomes null when it equals a new, empty ItalyTransport.
            if (transport == new ItalyTransport())
            {
                transport = null;
            }

            XElement? vehicleElement = FatturaPAReader.E(body, "DatiVeicoli");
            // The vehicle is kept only when its Data parses; a missing TotalePercorso becomes
            // empty.
            ItalyVehicle? vehicle = vehicleElement is not null &&
                FatturaPAMapping.ParseDate(FatturaPAReader.T(vehicleElement, "Data")) is { } vehicleDate
                ? new ItalyVehicle(vehicleDate, FatturaPAReader.T(vehicleElement, "TotalePercorso") ?? string.Empty)
                : null;

            // The first DettaglioPagamento of the first DatiPagamento feeds Payment, so the
            // instalments here start with the second detail; three details in one block give
            // Instalment 1 and Instalment 2. Each later block is kept whole, with block labels
            // from 2 and paths from index 0. Example: the first detail of the second block is
            // Payment block 2 detail 1 under italy.furtherPayments[0].
            List<XElement> payments = FatturaPAReader.Es(body, "DatiPagamento").ToList();
            var instalments =
                FatturaPAReader.Es(payments.FirstOrDefault(), "DettaglioPagamento").Skip(1)
                    .Select((d, i) => this.Instalment(d, $"Instalment {i + 1}", "italy.instalments"))
                    .ToList();
            var furtherPayments = payments.Skip(1)
                .Select((p, b) =>
                {
                    var blockInstalments = FatturaPAReader.Es(p, "DettaglioPagamento")
                        .Select((d, i) => this.Instalment(d, $"Payment block {b + 2} detail {i + 1}", $"italy.furtherPayments[{b.ToString(CultureInfo.InvariantCulture)}]"))
                        .ToList();
                    return new ItalyPaymentBlock(FatturaPAReader.T(p, "CondizioniPagamento") ?? string.Empty, [.. blockInstalments]);
                })
                .ToList();

            // A phase that is missing or not all digits is stored as 0, so the list keeps one
            // entry per DatiSAL.
            var progressPhases = FatturaPAReader.Es(general, "DatiSAL")
                .Select(s => int.TryParse(FatturaPAReader.T(s, "RiferimentoFase"), NumberStyles.None, CultureInfo.InvariantCulture, out int phase) ? phase : 0)
                .ToList();

            // WithholdingLineIds stays null when there is a withholding and every line is
            // withheld, and also when there is neither. Otherwise it lists the withheld ids.
            // Example: with one DatiRitenuta, 3 of 3 withheld lines give null, and 2 of 3 give
            // those two ids.
            ItalyInvoiceData data = new()
            {
                DocumentType = documentType,
                WithholdingTaxes = taxes,
                WithholdingLineIds =
                    taxes.Count > 0 && withheldLines.Count == lineCount ? null :
                    withheldLines.Count == 0 && taxes.Count == 0 ? null :
                    withheldLines,
                PensionFunds = funds,
                DocumentDiscounts = document_discounts,
                ProjectCode = FatturaPAReader.T(cited, "CodiceCUP"),
                TenderCode = FatturaPAReader.T(cited, "CodiceCIG"),
                FrameworkAgreement = FatturaPAReader.T(FatturaPAReader.E(general, "DatiConvenzione"), "IdDocumento"),
                WorkProgressPhases = progressPhases,
                Transport = transport,
                Vehicle = vehicle,
                Instalments = instalments,
                FurtherPayments = furtherPayments,
                Article73 = FatturaPAReader.T(document, "Art73") == "SI",
            };
            return data.IsEmpty ? null : data;
        }

        /// <summary>
        /// A carrier without IdFiscaleIVA gets an empty VAT id; the name parts come from its
        /// Anagrafica.
        /// </summary>
        private static ItalyCarrier? Carrier(XElement? carrier)
        {
            if (carrier is null)
            {
                return null;
            }

            XElement? registry = FatturaPAReader.E(carrier, "Anagrafica");
            return new ItalyCarrier(VatId(carrier) ?? string.Empty)
            {
                TaxCode = FatturaPAReader.T(carrier, "CodiceFiscale"),
                Name = FatturaPAReader.T(registry, "Denominazione"),
                FirstName = FatturaPAReader.T(registry, "Nome"),
                LastName = FatturaPAReader.T(registry, "Cognome"),
                LicenceNumber = FatturaPAReader.T(carrier, "NumeroLicenzaGuida"),
            };
        }

        /// <summary>
        /// Reads the three elements an instalment keeps and records each other child as a loss
        /// under the given label and path. These losses bypass reported, so an IBAN in every detail
        /// is recorded once per detail. A missing method becomes empty and a missing amount becomes
        /// 0.
        /// </summary>
        private ItalyInstalment Instalment(XElement detail, string label, string path)
        {
            foreach (XElement element in detail.Elements())
            {
                string name = element.Name.LocalName;
                if (name is not ("ModalitaPagamento" or "DataScadenzaPagamento" or "ImportoPagamento"))
                {
                    unread.Add(new EInvoiceTermLoss("DettaglioPagamento/" + element.Name.LocalName, path, label + " element " + element.Name.LocalName + "."));
                }
            }

            return new ItalyInstalment(
                FatturaPAReader.T(detail, "ModalitaPagamento") ?? string.Empty,
                FatturaPAMapping.ParseDate(FatturaPAReader.T(detail, "DataScadenzaPagamento")),
                FatturaPAReader.Number(detail, "ImportoPagamento") ?? 0m);
        }

        /// <summary>
        /// Makes two checks. Any coded reference beyond the first is counted in one loss. A second
        /// loss is added when the first coded reference is not the first order, or the first
        /// contract when there is no order. Example: order A without codes and order B with a CUP
        /// give coded B and cited A, so the loss names B's IdDocumento.
        /// </summary>
        private void ReportCodes(XElement general, List<XElement> coded)
        {
            if (coded.Count > 1)
            {
                unread.Add(new EInvoiceTermLoss("CodiceCUP, CodiceCIG", "italy.projectCode", $"The CUP or CIG codes of {coded.Count - 1} further order(s) or contract(s) beside the first."));
            }

            XElement? cited = FatturaPAReader.Es(general, "DatiOrdineAcquisto").FirstOrDefault()
                ?? FatturaPAReader.Es(general, "DatiContratto").FirstOrDefault();
            if (coded.Count > 0 && cited is not null && !ReferenceEquals(coded[0], cited))
            {
                unread.Add(new EInvoiceTermLoss("CodiceCUP, CodiceCIG", "italy.projectCode", $"The CUP or CIG code of the {coded[0].Name.LocalName} '{FatturaPAReader.T(coded[0], "IdDocumento")}'; it is written back on the first order or contract."));
            }
        }

        /// <summary>
        /// Only the first DatiConvenzione is read, and only its IdDocumento. The count of further
        /// agreements, and each other child of the first, become losses.
        /// </summary>
        private void ReportAgreements(XElement general)
        {
            List<XElement> agreements = FatturaPAReader.Es(general, "DatiConvenzione").ToList();
            if (agreements.Count > 1)
            {
                unread.Add(new EInvoiceTermLoss("DatiConvenzione", "italy.frameworkAgreement", $"{agreements.Count - 1} more framework agreement(s) beside the first."));
            }

            foreach (XElement element in agreements.FirstOrDefault()?.Elements() ?? [])
            {
                if (element.Name.LocalName != "IdDocumento")
                {
                    unread.Add(new EInvoiceTermLoss("DatiConvenzione/" + element.Name.LocalName, "italy.frameworkAgreement", "The framework agreement element " + element.Name.LocalName + "."));
                }
            }
        }

        /// <summary>
        /// A missing type becomes empty and a missing rate or amount becomes 0, while the taxable
        /// base stays nullable. Vat uses the fund's own AliquotaIVA and Natura, so _summaries must
        /// already be filled.
        /// </summary>
        private ItalyPensionFund PensionFund(XElement element)
        {
            return new ItalyPensionFund(
                FatturaPAReader.T(element, "TipoCassa") ?? string.Empty,
                FatturaPAReader.Number(element, "AlCassa") ?? 0m,
                FatturaPAReader.Number(element, "ImportoContributoCassa") ?? 0m,
                FatturaPAReader.Number(element, "ImponibileCassa"),
                this.Vat(element))
            {
                Withheld = FatturaPAReader.T(element, "Ritenuta") == "SI",
                AdministrationReference = FatturaPAReader.T(element, "RiferimentoAmministrazione"),
            };
        }

        /// <summary>
        /// Returns the first value of a keyed term, or null when the key never appeared; later
        /// repetitions are reached only through _keyed.
        /// </summary>
        private string? Single(string key)
        {
            return _keyed.TryGetValue(key, out List<string>? values) ? values[0] : null;
        }

        /// <summary>
        /// Splits the <c>Causale</c> lines into notes and keyed terms. A line without a <c>[key]</c> is a
        /// note; a key ending in <c>+</c> continues the text of the entry before it.
        /// </summary>
        private void ReadCausale(XElement document)
        {
            // Notes in file order, each with the qualifier of a BT-21:qualifier key, or null for a
            // plain line or a BT-22 key.
            var adQuem = new List<(TextParts Text, string? Qualifier)>();
            var data = new Dictionary<string, List<TextParts>>(StringComparer.Ordinal);
            // The key of the last entry a continuation may extend; BT-22 stands for any note,
            // qualified or not.
            string? pending = null;

            foreach (string term in FatturaPAReader.Es(document, "Causale").Select(c => c.Value))
            {
                Match match = FatturaPAReader.KeyedEntry().Match(term);
                // A line with no leading [key] is a note of its own and can be continued by
                // [BT-22+].
                if (!match.Success)
                {
                    adQuem.Add((new TextParts(term), null));
                    pending = "BT-22";
                    continue;
                }

                string key = match.Groups["key"].Value;
                string value = match.Groups["value"].Value;
                // A continuation appends to the last note when both pending and its key are BT-22,
                // or else to the last value of the same key; one after a different key is dropped.
                // So a qualified note such as [BT-21:AAI] is continued with [BT-22+], not with
                // [BT-21:AAI+].
                if (match.Groups["plus"].Success)
                {
                    if (pending == "BT-22" && key == "BT-22" && adQuem.Count > 0)
                    {
                        adQuem[^1].Text.Append(value);
                    }
                    else if (pending == key && data.TryGetValue(key, out List<TextParts>? values))
                    {
                        values[^1].Append(value);
                    }

                    continue;
                }

                // The qualifier is what follows the six characters BT-21:, so [BT-21:AAI] Text
                // becomes the note Text with qualifier AAI.
                pending = key.StartsWith("BT-21:", StringComparison.Ordinal) || key == "BT-22"
                    ? "BT-22"
                    : key;
                if (pending == "BT-22")
                {
                    adQuem.Add((new TextParts(value), key.StartsWith("BT-21:", StringComparison.Ordinal) ? key[6..] : null));
                }
                else if (data.TryGetValue(key, out List<TextParts>? values))
                {
                    // A repeated key such as BT-13 keeps each value in order, for References and
                    // Single to read.
                    values.Add(new TextParts(value));
                }
                else
                {
                    data[key] = [new TextParts(value)];
                }
            }

            // TextParts become strings only after all lines are read, so the appended
            // continuations are included.
            this._notes.AddRange(adQuem.Select(n => new InvoiceNote(n.Text.ToString(), n.Qualifier)));
            foreach ((string key, List<TextParts> values) in data)
            {
                this._keyed[key] = values.ConvertAll(v => v.ToString());
            }
        }

        private static string? First(List<string> values) => values.Count > 0 ? values[0] : null;

        /// <summary>
        /// Collects purchase order references from BT-13, or else from each DatiOrdineAcquisto's
        /// IdDocumento. When an order with IdDocumento ND also carries a CUP or CIG, the first ND
        /// entry is removed. Example: orders ND with a CIG and PO-7 give just PO-7.
        /// </summary>
        private List<string> Orders(XElement general)
        {
            List<string> values = this.References(general, "DatiOrdineAcquisto", "BT-13");
            XElement? linked = FatturaPAReader.Es(general, "DatiOrdineAcquisto")
                .FirstOrDefault(o =>
                    FatturaPAReader.T(o, "IdDocumento") == "ND" &&
                    (FatturaPAReader.E(o, "CodiceCUP") is not null || FatturaPAReader.E(o, "CodiceCIG") is not null));
            if (linked is not null)
            {
                values.Remove("ND");
            }

            return values;
        }

        /// <summary>
        /// A keyed term replaces the elements entirely. Otherwise each element's IdDocumento is
        /// taken in order, and elements without one are skipped.
        /// </summary>
        private List<string> References(XElement general, string element, string term)
        {
            return this._keyed.TryGetValue(term, out List<string>? values)
                ? values
                : FatturaPAReader.Es(general, element)
                    .Select(e => FatturaPAReader.T(e, "IdDocumento"))
                    .OfType<string>()
                    .ToList();
        }

        /// <summary>
        /// Prefers Denominazione; otherwise joins Nome and Cognome with a space, skipping a missing
        /// part, so Nome Anna alone gives Anna. With none of them the result is null.
        /// </summary>
        private static string? Name(XElement? data)
        {
            XElement? registry = FatturaPAReader.E(data, "Anagrafica");
            string? legal = FatturaPAReader.T(registry, "Denominazione");
            if (legal is not null)
            {
                return legal;
            }

            string person = string.Join(
                ' ',
                new[] { FatturaPAReader.T(registry, "Nome"), FatturaPAReader.T(registry, "Cognome") }.OfType<string>());
            return person.Length > 0 ? person : null;
        }

        /// <summary>
        /// Joins IdPaese and IdCodice. An IdFiscaleIVA with both parts missing gives an empty
        /// string, and no IdFiscaleIVA gives null.
        /// </summary>
        private static string? VatId(XElement? data)
        {
            XElement? fiscal = FatturaPAReader.E(data, "IdFiscaleIVA");
            return fiscal is null ? null : FatturaPAReader.T(fiscal, "IdPaese") + FatturaPAReader.T(fiscal, "IdCodice");
        }

        /// <summary>
        /// The REA office and number form one registration id only when both are present, so MI and
        /// 123456 give MI-123456. A contact is created when a phone or an email exists.
        /// SellerAddress lets keyed terms replace the Sede fields.
        /// </summary>
        private Party Seller()
        {
            XElement sellerElement = FatturaPAReader.E(headerElement, "CedentePrestatore")!;
            XElement? data = FatturaPAReader.E(sellerElement, "DatiAnagrafici");
            XElement? office = FatturaPAReader.E(sellerElement, "IscrizioneREA");
            XElement? contact = FatturaPAReader.E(sellerElement, "Contatti");
            string? phone = FatturaPAReader.T(contact, "Telefono");
            string? email = FatturaPAReader.T(contact, "Email");

            return new Party(Name(data) ?? string.Empty)
            {
                VatId = VatId(data),
                TaxNumber = FatturaPAReader.T(data, "CodiceFiscale"),
                LegalRegistrationId = FatturaPAReader.T(office, "Ufficio") is { } offices && FatturaPAReader.T(office, "NumeroREA") is { } registrations
                    ? new PartyIdentifier(offices + "-" + registrations)
                    : null,
                Address = Address(FatturaPAReader.E(sellerElement, "Sede"), FatturaPAWriter.SellerAddress),
                Contact = phone is not null || email is not null ? new Contact(null, phone, email) : null,
            };
        }

        private Party Buyer()
        {
            XElement buyerElement = FatturaPAReader.E(headerElement, "CessionarioCommittente")!;
            XElement? data = FatturaPAReader.E(buyerElement, "DatiAnagrafici");

            // A PEC address comes before the recipient code; the codes 0000000 and XXXXXXX carry no address.
            string? code = header.RecipientCode;
            string? pec = header.RecipientPec;
            // Scheme 0202 marks a PEC address, 0201 a six-character code and 0205 a
            // seven-character code. Any other length, or a seven-character placeholder, leaves the
            // buyer without an electronic address.
            ElectronicAddress? recipient = pec is not null
                ? new ElectronicAddress(pec, "0202")
                : code is { Length: 6 }
                    ? new ElectronicAddress(code, "0201")
                    : code is { Length: 7 } and not "0000000" and not "XXXXXXX"
                        ? new ElectronicAddress(code, "0205")
                        : null;

            return new Party(Name(data) ?? string.Empty)
            {
                VatId = VatId(data),
                TaxNumber = FatturaPAReader.T(data, "CodiceFiscale"),
                ElectronicAddress = recipient,
                Address = Address(FatturaPAReader.E(buyerElement, "Sede"), FatturaPAWriter.BuyerAddress),
            };
        }

        /// <summary>
        /// Returns null when there is no RappresentanteFiscale with DatiAnagrafici; a missing name
        /// or VAT id becomes empty.
        /// </summary>
        private TaxRepresentative? TaxRepresentative()
        {
            XElement? data = FatturaPAReader.E(FatturaPAReader.E(headerElement, "RappresentanteFiscale"), "DatiAnagrafici");
            return data is null ? null : new TaxRepresentative(Name(data) ?? string.Empty, VatId(data) ?? string.Empty, null);
        }

        /// <summary>
        /// IndirizzoResa takes precedence over the keyed terms, and goes through Address with the
        /// deliver-to term keys.
        /// </summary>
        private DeliveryParty? DeliverTo(XElement? transport)
        {
            XElement? place = FatturaPAReader.E(transport, "IndirizzoResa");
            if (place is not null)
            {
                return new DeliveryParty { Address = Address(place, FatturaPAWriter.DeliverToAddress) };
            }

            // Without an IndirizzoResa, the deliver-to address comes from the keyed Causale terms.
            string? deliver = Single("BT-80");
            // BT-80 fills the PostalAddress argument that Address fills from Nazione. Without it
            // no deliver-to party is built, even when BT-75 to BT-79 exist.
            if (deliver is null)
            {
                return null;
            }

            return new DeliveryParty
            {
                Address = new PostalAddress(deliver)
                {
                    Line1 = this.Single("BT-75"),
                    Line2 = this.Single("BT-76"),
                    Line3 = this.Single("BT-165"),
                    City = this.Single("BT-77"),
                    PostCode = this.Single("BT-78"),
                    CountrySubdivision = this.Single("BT-79"),
                },
            };
        }

        /// <summary>
        /// Builds an address from a Sede-like element, with the keyed terms named in terms taking
        /// precedence. For Line1 and City, a keyed term whose key has -0 appended leaves the field
        /// null. Otherwise Line1 falls back to Indirizzo plus NumeroCivico, and City to Comune.
        /// Nazione defaults to IT, and CAP 00000 gives no post code. A missing element returns null
        /// even when keyed terms exist.
        /// </summary>
        private PostalAddress? Address(XElement? element, FatturaPAWriter.AddressTerms terms)
        {
            if (element is null)
            {
                return null;
            }

            string? code = FatturaPAReader.T(element, "CAP");
            return new PostalAddress(FatturaPAReader.T(element, "Nazione") ?? "IT")
            {
                Line1 = this.Single(terms.Line1 + "-0") is null ? this.Single(terms.Line1) ?? JoinStreet(FatturaPAReader.T(element, "Indirizzo"), FatturaPAReader.T(element, "NumeroCivico")) : null,
                Line2 = this.Single(terms.Line2),
                Line3 = this.Single(terms.Line3),
                City = this.Single(terms.City + "-0") is null ? this.Single(terms.City) ?? FatturaPAReader.T(element, "Comune") : null,
                PostCode = this.Single(terms.PostCode) ?? (code == "00000" ? null : code),
                CountrySubdivision = this.Single(terms.Subdivision) ?? FatturaPAReader.T(element, "Provincia"),
            };
        }

        /// <summary>
        /// Example: Via Roma and 10 give Via Roma 10; without a number the street is returned as it
        /// is.
        /// </summary>
        private static string? JoinStreet(string? street, string? number) => number is null ? street : street + " " + number;

        /// <summary>
        /// Each Allegati becomes a supporting document named after NomeAttachment, or allegato when
        /// it has none. Content that is not valid Base64 becomes an empty byte array instead of
        /// failing the read, and a missing Attachment also decodes to an empty array. An unmapped
        /// format falls back to application/octet-stream.
        /// </summary>
        private IReadOnlyList<SupportingDocument> Attachments()
        {
            return new ReadOnlyCollection<SupportingDocument>(FatturaPAReader.Es(body, "Allegati")
                .Select(a =>
                {
                    string name = FatturaPAReader.T(a, "NomeAttachment") ?? "allegato";
                    byte[] data;
                    try
                    {
                        data = Convert.FromBase64String(FatturaPAReader.E(a, "Attachment")?.Value ?? string.Empty);
                    }
                    catch (FormatException)
                    {
                        data = [];
                    }

                    return new SupportingDocument
                    {
                        Reference = name,
                        Description = FatturaPAReader.T(a, "DescrizioneAttachment"),
                        Attachment = new SupportingAttachment(
                            data,
                            FatturaPAMapping.AttachmentMime(FatturaPAReader.T(a, "FormatoAttachment")) ?? "application/octet-stream",
                            name),
                    };
                })
                .ToList());
        }

        /// <summary>The VAT category of BT-151/BT-118 for an AliquotaIVA and Natura pair.</summary>
        private VatCategory Vat(XElement element)
        {
            // A missing AliquotaIVA counts as 0 and finds a summary stored at rate 0. Decimal
            // equality ignores scale, so 22.00 on a line finds a summary stated as 22.
            decimal rate = FatturaPAReader.Number(element, "AliquotaIVA") ?? 0m;
            string? nature = FatturaPAReader.T(element, "Natura");
            _summaries.TryGetValue((rate, nature), out XElement? summary);
            string? law = FatturaPAReader.T(summary, "RiferimentoNormativo");
            if (nature is null)
            {
                // Without a Natura, the summary's EsigibilitaIVA S marks the rate as split payment.
                return summary is not null && FatturaPAReader.T(summary, "EsigibilitaIVA") == "S"
                    ? VatCategory.SplitPayment(rate)
                    : VatCategory.Standard(rate);
            }

            (VatCategoryCode code, string? exemptionCode) = FatturaPAMapping.FromNature(nature);
            // With a Natura, the category and exemption codes come from FromNature. The rate is
            // null for OutsideScope and 0 otherwise, and the summary's RiferimentoNormativo
            // becomes the exemption reason.
            return new(code, code == VatCategoryCode.OutsideScope ? null : 0m)
            {
                ExemptionReason = law,
                ExemptionReasonCode = exemptionCode,
            };
        }

        /// <summary>
        /// Builds one item line from a DettaglioLinee. Its AltriDatiGestionali entries act as keyed
        /// overrides for name, unit, price, ids, classifications, adjustments and attributes. Line
        /// losses are recorded through Report.
        /// </summary>
        private InvoiceLine Line(XElement element)
        {
            // Keyed entries are read first, because the quantity already depends on them.
            var keyed = LineKeyed(element);

            // The quantity comes from the number of a BT-129 entry, then from Quantita, then
            // defaults to 1.
            decimal quantity = Within("BT-129") ?? FatturaPAReader.Number(element, "Quantita") ?? 1m;
            decimal price = FatturaPAReader.Number(element, "PrezzoUnitario") ?? 0m;
            // A negative quantity flips the price's sign, so Quantita -2 with PrezzoUnitario 10
            // gives quantity -2 and price -10.
            if (quantity < 0)
            {
                price = -price;
            }

            // The absolute quantity scales the per-unit adjustment amounts below.
            decimal northbound = Math.Abs(quantity);

            // Two indexes let an adjustment find its keyed data by its position among the
            // ScontoMaggiorazione elements.
            var (byNumber, byText) = IndexKeyed(keyed);

            string? Of(string key)
            {
                return keyed.TryGetValue(key, out List<(string Value, decimal? Number)>? values) ? values[0].Value : null;
            }

            decimal? Within(string key)
            {
                return keyed.TryGetValue(key, out List<(string Value, decimal? Number)>? values) ? values[0].Number : null;
            }

            // Reasons store the position as RiferimentoNumero and the reason as text, so BT-139
            // with number 2 gives the reason of the second discount.
            string? ReasonAt(string key, int index)
            {
                return byNumber.TryGetValue(key, out Dictionary<decimal, string>? values) && values.TryGetValue(index, out string? value) ? value : null;
            }

            // Bases and rates work the other way round: the position is the text and the amount is
            // the number. Example: BT-137 with text 2 and number 100 gives a base of 100 for the
            // second discount.
            decimal? AmountAt(string key, int index)
            {
                return byText.TryGetValue(key, out Dictionary<string, decimal?>? values) && values.TryGetValue(index.ToString(CultureInfo.InvariantCulture), out decimal? value) ? value : null;
            }

            var adjustments = new List<LineAllowanceCharge>();
            int discounts = 0;
            // Positions count from 1 in element order, matching the keyed indexes.
            foreach (XElement adjustment in FatturaPAReader.Es(element, "ScontoMaggiorazione"))
            {
                int index = ++discounts;
                bool charge = FatturaPAReader.T(adjustment, "Tipo") == "MG";

                string reasonKey = charge ? "BT-144" : "BT-139";
                string reasonCodeKey = charge ? "BT-145" : "BT-140";
                string baseKey = charge ? "BT-142" : "BT-137";
                string rateKey = charge ? "BT-143" : "BT-138";
                // An Importo is per unit and is multiplied by the absolute quantity, except at
                // quantity 0. A Percentuale applies to price times absolute quantity: price 50,
                // quantity 2 and 10 percent give Round(10), and Importo 3 with quantity 4 gives
                // Round(12). With neither, the amount is 0.
                decimal amount = FatturaPAReader.Number(adjustment, "Importo") is { } importo
                    ? InvoiceCalculator.Round(northbound == 0m ? importo : importo * northbound)
                    : FatturaPAReader.Number(adjustment, "Percentuale") is { } rate
                        ? InvoiceCalculator.Round(price * northbound * rate / 100m)
                        : 0m;
                // A keyed rate wins for Percentage. Otherwise Percentuale is kept only when there
                // is no Importo, the case in which the amount was derived from it.
                adjustments.Add(new(
                    charge,
                    amount)
                {
                    Reason = ReasonAt(reasonKey, index),
                    ReasonCode = ReasonAt(reasonCodeKey, index),
                    BaseAmount = AmountAt(baseKey, index),
                    Percentage = AmountAt(rateKey, index) ?? (FatturaPAReader.Number(adjustment, "Importo") is null
                        ? FatturaPAReader.Number(adjustment, "Percentuale")
                        : null),
                });
            }

            var start = FatturaPAMapping.ParseDate(FatturaPAReader.T(element, "DataInizioPeriodo"));
            var end = FatturaPAMapping.ParseDate(FatturaPAReader.T(element, "DataFinePeriodo"));
            List<(string Type, string Value)> codes = FatturaPAReader.Es(element, "CodiceArticolo")
                .Select(c => (FatturaPAReader.T(c, "CodiceTipo") ?? string.Empty, FatturaPAReader.T(c, "CodiceValore") ?? string.Empty))
                .ToList();
            (string Type, string Value) standard = codes.FirstOrDefault(
                c => FatturaPAMapping.IsSchemeCode(c.Type) || c.Type is "BT-157" or "EAN" or "GTIN");

            // Recorded once per document through Report, with the first type seen in the text.
            string? period = FatturaPAReader.T(element, "TipoCessionePrestazione");
            if (period is not null)
            {
                this.Report(
                    "TipoCessionePrestazione",
                    "The line is of the type " + period + " (SC discount, PR premium, AB rebate, AC ancillary cost).");
            }

            if (FatturaPAReader.E(element, "RiferimentoAmministrazione") is not null)
            {
                this.Report(
                    "RiferimentoAmministrazione",
                    FatturaPAReader.Descriptions["RiferimentoAmministrazione"]);
            }

            // Keyed terms come first for the name (BT-153), the unit (BT-130) and the net price
            // (the number of BT-146). Vat picks the category from the line's rate and Natura
            // together with the matching summary.
            InvoiceLine item = new(
                Of("BT-153") ?? FatturaPAReader.T(element, "Descrizione") ?? string.Empty,
                quantity,
                Of("BT-130") ?? UnitCode(FatturaPAReader.T(element, "UnitaMisura")),
                Within("BT-146") ?? price,
                Vat(element))
            {
                // Supplier and customer ids come from the CodiceArticolo types Codice Art.
                // fornitore and Codice Art. cliente, falling back to BT-155 and BT-156. EAN or
                // GTIN get scheme 0160, a BT-157 code gets no scheme, and any other scheme code
                // keeps its own type. The other codes, plus the BT-158 entries, become
                // classifications.
                Id = Of("BT-126") ?? FatturaPAReader.T(element, "NumeroLinea"),
                SellerItemId = codes
                    .FirstOrDefault(c => c.Type == "Codice Art. fornitore").Value
                    ?? Of("BT-155"),
                BuyerItemId = codes
                    .FirstOrDefault(c => c.Type == "Codice Art. cliente").Value
                    ?? Of("BT-156"),
                StandardItemId = standard.Value is { } standardValue
                    ? new ObjectIdentifier(
                        standardValue,
                        standard.Type == "BT-157" ? null : standard.Type is "EAN" or "GTIN" ? "0160" : standard.Type)
                    : Of("BT-157") is { } standardId ? new ObjectIdentifier(standardId, null) : null,
                Classifications = new ReadOnlyCollection<ItemClassification>(codes
                    .Where(c => c.Type is not "Codice Art. fornitore" and not "Codice Art. cliente" and not "BT-157" and not "EAN" and not "GTIN" && !FatturaPAMapping.IsSchemeCode(c.Type))
                    .Select(c => new ItemClassification(c.Value, c.Type))
                    .Concat(
                        (keyed.TryGetValue("BT-158", out List<(string Value, decimal? Number)>? catalogued) ? catalogued : [])
                            .Select(m =>
                            {
                                // The first colon is the separator, and the rest of the value may bring its own.
                                string[] parts = m.Value.Split(':', 2);
                                // Example: STI:12345 gives value 12345 with scheme STI; a value
                                // without a colon keeps an empty scheme.
                                return parts.Length != 2 ? new ItemClassification(m.Value, string.Empty) : new ItemClassification(parts[1], parts[0]);
                            }))
                    .ToList()),
                Period = start.HasValue || end.HasValue
                    ? new InvoicePeriod(start, end)
                    : null,
                AllowancesAndCharges = adjustments,
                Attributes = Attributes(keyed),
            };
            // Line text terms are applied after construction and replace the fields set above when
            // present.
            foreach (TextTerm<InvoiceLine> term in FatturaPAMapping.LineTerms)
            {
                if (Of(term.Key) is { } value)
                {
                    item = term.Set(item, value);
                }
            }

            // PrezzoTotale is kept only where it differs from the calculated net amount.
            decimal? statedNet = FatturaPAReader.Number(element, "PrezzoTotale");
            // The comparison uses the net amount of the line as it stands after the keyed terms.
            return statedNet.HasValue && statedNet.Value != item.CalculateNetAmount()
                ? item with { StatedNetAmount = statedNet.Value }
                : item;
        }

        /// <summary>
        /// Records a line loss under the path lines once per element name, sharing reported with
        /// Unknown.
        /// </summary>
        private void Report(string element, string description)
        {
            if (reported.Add(element))
            {
                unread.Add(new EInvoiceTermLoss(element, "lines", description));
            }
        }

        /// <summary>
        /// BT-160 names pair with BT-161 values by position, and a missing value gives an empty
        /// text. Example of another attribute: TipoDato COLORE with text rosso becomes the
        /// attribute COLORE with value rosso.
        /// </summary>
        private static List<ItemProperty> Attributes(Dictionary<string, List<(string Value, decimal? Number)>> keyed)
        {
            var pairs = new List<ItemProperty>();
            if (keyed.TryGetValue("BT-160", out List<(string Value, decimal? Number)>? names))
            {
                List<(string Value, decimal? Number)> values = keyed.TryGetValue("BT-161", out List<(string Value, decimal? Number)>? v) ? v : [];
                for (int i = 0; i < names.Count; i++)
                {
                    pairs.Add(new ItemProperty(names[i].Value, i < values.Count ? values[i].Value : string.Empty));
                }
            }

            foreach ((string key, var values) in keyed)
            {
                // Any key that is no EN 16931 term or group is an attribute; an empty text falls back to its number.
                if (key.StartsWith("BT-", StringComparison.Ordinal) || key.StartsWith("BG-", StringComparison.Ordinal))
                {
                    continue;
                }

                pairs.AddRange(values.Select(value => new ItemProperty(key, value.Value.Length > 0 ? value.Value : value.Number?.ToString(CultureInfo.InvariantCulture) ?? string.Empty)));
            }

            return pairs;
        }

        /// <summary>
        /// For each key, maps every number to its text and every text to its number. The first
        /// entry wins on duplicates, so a repeated position keeps its first value.
        /// </summary>
        private static (Dictionary<string, Dictionary<decimal, string>> ByNumber, Dictionary<string, Dictionary<string, decimal?>> ByText) IndexKeyed(
            Dictionary<string, List<(string Value, decimal? Number)>> keyed)
        {
            var byNumber = new Dictionary<string, Dictionary<decimal, string>>(StringComparer.Ordinal);
            var byText = new Dictionary<string, Dictionary<string, decimal?>>(StringComparer.Ordinal);
            foreach ((string key, var values) in keyed)
            {
                var positions = new Dictionary<decimal, string>();
                var texts = new Dictionary<string, decimal?>(StringComparer.Ordinal);
                foreach ((string value, decimal? number) in values)
                {
                    if (number is { } at)
                    {
                        positions.TryAdd(at, value);
                    }

                    texts.TryAdd(value, number);
                }

                byNumber[key] = positions;
                byText[key] = texts;
            }

            return (byNumber, byText);
        }

        /// <summary>
        /// Groups a line's <c>AltriDatiGestionali</c> by their <c>TipoDato</c>, each with its text and number;
        /// a <c>TipoDato</c> ending in <c>+</c> continues the text of the entry before it.
        /// </summary>
        private static Dictionary<string, List<(string Value, decimal? Number)>> LineKeyed(XElement element)
        {
            // Text comes from RiferimentoTesto untrimmed, else from the trimmed RiferimentoData,
            // else it is empty. The number of a continuation is discarded.
            var accumulated = new Dictionary<string, List<(TextParts Value, decimal? Number)>>(StringComparer.Ordinal);
            string? pending = null;
            foreach (XElement item in FatturaPAReader.Es(element, "AltriDatiGestionali"))
            {
                string key = FatturaPAReader.T(item, "TipoDato") ?? string.Empty;
                string text = FatturaPAReader.E(item, "RiferimentoTesto")?.Value ??
                    FatturaPAReader.T(item, "RiferimentoData") ?? string.Empty;
                decimal? number = FatturaPAReader.Number(item, "RiferimentoNumero");
                // A + entry joins only the entry right before it with the same base key. Otherwise
                // it is stored under its own key with the +, so BT-154+ after BT-155 stays a
                // BT-154+ entry.
                if (key.EndsWith('+'))
                {
                    if (key[..^1] == pending && accumulated.TryGetValue(pending, out List<(TextParts Value, decimal? Number)>? values))
                    {
                        values[^1].Value.Append(text);
                        continue;
                    }
                }

                pending = key;
                if (!accumulated.TryGetValue(key, out List<(TextParts Value, decimal? Number)>? repeated))
                {
                    accumulated[key] = repeated = [];
                }

                repeated.Add((new TextParts(text), number));
            }

            var keyed = new Dictionary<string, List<(string Value, decimal? Number)>>(StringComparer.Ordinal);
            foreach ((string key, List<(TextParts Value, decimal? Number)> values) in accumulated)
            {
                keyed[key] = values.ConvertAll(v => (v.Value.ToString(), v.Number));
            }

            return keyed;
        }

        /// <summary>An <c>AltriDatiGestionali</c> line with BG-20/BG-21 is a document-level allowance or charge.</summary>
        private AllowanceCharge DocumentAllowance(XElement element, bool isCharge, string? reasonCode)
        {
            var group = LineKeyed(element);
            string amountKey = isCharge ? "BT-100" : "BT-93";
            string rateKey = isCharge ? "BT-101" : "BT-94";
            return new AllowanceCharge(isCharge, Math.Abs(FatturaPAReader.Number(element, "PrezzoTotale") ?? 0m), this.Vat(element))
            {
                Reason = FatturaPAReader.T(element, "Descrizione"),
                ReasonCode = reasonCode,
                BaseAmount = group.TryGetValue(amountKey, out List<(string Value, decimal? Number)>? amounts) ? amounts[0].Number : null,
                Percentage = group.TryGetValue(rateKey, out List<(string Value, decimal? Number)>? rates) ? rates[0].Number : null,
            };
        }

        /// <summary>Maps a Codice Unità di Misura onto UN/ECE Recommendation 20, passing a known UN/ECE code through.</summary>
        private static string UnitCode(string? text)
        {
            // The switch uppercases for the Italian abbreviations but tests the pass-through on
            // the trimmed text itself. So KGM passes and kg maps to KGM, while a lowercase code
            // such as box falls back to C62, as do empty and unknown text.
            string value = text?.Trim() ?? string.Empty;
            return value.ToUpperInvariant() switch
            {
                var u when value.Length == 0 => "C62",
                "PZ" or "N." or "NR" or "PZ." or "NR." or "NUM" or "N" => "H87",
                "ORE" or "ORA" or "H" => "HUR",
                "GG" or "GIORNI" or "GIORNO" => "DAY",
                "KG" => "KGM",
                "LT" or "L" => "LTR",
                "MQ" => "MTK",
                "MC" => "MTQ",
                "MT" or "M" => "MTR",
                var u2 when value.Length is >= 2 and <= 3 && value.All(c => char.IsAsciiLetterUpper(c) || char.IsAsciiDigit(c)) => value,
                _ => "C62",
            };
        }

        /// <summary>
        /// Reads the payment from the first DettaglioPagamento of the first DatiPagamento; the
        /// other details are left to Italy.
        /// </summary>
        private Invoice Payment(Invoice invoice)
        {
            XElement? detail = FatturaPAReader.E(FatturaPAReader.E(body, "DatiPagamento"), "DettaglioPagamento");
            // Without a payment detail, the due date, means code and remittance come from keyed
            // terms alone, and the payment stays null unless BT-81 holds digits.
            if (detail is null)
            {
                string? means = Single("BT-81");
                return invoice with
                {
                    DueDate = FatturaPAMapping.ParseDate(Single("BT-9")),
                    Payment = means is not null && int.TryParse(means, NumberStyles.None, CultureInfo.InvariantCulture, out int code)
                        ? new PaymentInstructions((PaymentMeansCode)code)
                        {
                            RemittanceInformation = Single("BT-83"),
                        }
                        : null,
                };
            }

            string? name = FatturaPAReader.T(detail, "ModalitaPagamento");
            string? coded = Single("BT-81");
            // An explicit BT-81 code wins; otherwise ModalitaPagamento is mapped. A method that
            // maps to NotDefined is recorded every time, without reported.
            PaymentMeansCode code2 = coded is not null && int.TryParse(coded, NumberStyles.None, CultureInfo.InvariantCulture, out int value)
                ? (PaymentMeansCode)value
                : FatturaPAMapping.MeansCode(name);
            if (code2 == PaymentMeansCode.NotDefined && name is not null)
            {
                unread.Add(new EInvoiceTermLoss("ModalitaPagamento", "payment.meansCode", "The payment method " + name + " has no payment means code of its own; it is read as 1."));
            }

            // Keyed BT-84 and BT-86 replace the element's IBAN and BIC. Without an IBAN no credit
            // transfer is added, even when a BIC exists.
            string? iban = Single("BT-84") ?? FatturaPAReader.T(detail, "IBAN");
            string? bic = Single("BT-86") ?? FatturaPAReader.T(detail, "BIC");

            Invoice result = invoice with { DueDate = FatturaPAMapping.ParseDate(FatturaPAReader.T(detail, "DataScadenzaPagamento")) };
            string? recipient = FatturaPAReader.T(detail, "Beneficiario");
            // A payee exists only when Beneficiario is given, and BT-59 may then replace its name.
            result = result with { Payee = recipient is null ? null : new Payee { Name = Single("BT-59") ?? recipient } };
            // Remittance information prefers BT-83 over CodicePagamento.
            result = result with
            {
                Payment = new PaymentInstructions(code2)
                {
                    RemittanceInformation = Single("BT-83") ?? FatturaPAReader.T(detail, "CodicePagamento"),
                    CreditTransfers = iban is null ? [] : [new CreditTransfer(iban, null, bic)],
                },
            };
            return result;
        }

        /// <summary>
        /// Applies keyed terms to the parties, preceding invoices and prepaid amount after
        /// everything else is read. The scheme of an identifier or electronic address comes from a
        /// companion key ending in -1, and is empty for an address when missing. A contact is
        /// created only when BT-42 or BT-43 exists. The representative's name changes only when a
        /// representative was read.
        /// </summary>
        private Invoice Overrides(Invoice invoice)
        {
            Party seller = invoice.Seller with
            {
                Name = Single("BT-27") ?? invoice.Seller.Name,
                VatId = Single("BT-31") ?? invoice.Seller.VatId,
            };
            Party buyer = invoice.Buyer with
            {
                Name = Single("BT-44") ?? invoice.Buyer.Name,
                VatId = Single("BT-48") ?? invoice.Buyer.VatId,
            };
            seller = seller with { LegalRegistrationId = Single("BT-30") is { } identifier
                ? new PartyIdentifier(identifier, Single("BT-30-1"))
                : invoice.Seller.LegalRegistrationId };
            seller = seller with { ElectronicAddress = Single("BT-34") is { } address
                ? new ElectronicAddress(address, Single("BT-34-1") ?? string.Empty)
                : invoice.Seller.ElectronicAddress };
            if (Single("BT-42") is not null || Single("BT-43") is not null)
            {
                seller = seller with
                {
                    Contact = (seller.Contact ?? new Contact(null, null, null)) with
                    {
                        Phone = Single("BT-42") ?? seller.Contact?.Phone,
                        Email = Single("BT-43") ?? seller.Contact?.Email,
                    },
                };
            }

            buyer = buyer with { ElectronicAddress = Single("BT-49") is { } buyerAddress
                ? new ElectronicAddress(buyerAddress, Single("BT-49-1") ?? string.Empty)
                : invoice.Buyer.ElectronicAddress };

            Invoice result = invoice with
            {
                Seller = seller,
                Buyer = buyer,
                SellerTaxRepresentative = invoice.SellerTaxRepresentative is { } representative && Single("BT-62") is { } representativeName
                    ? representative with { Name = representativeName }
                    : invoice.SellerTaxRepresentative,
            };

            IReadOnlyList<PrecedingInvoice> fix = invoice.PrecedingInvoices;
            // BT-25 values renumber preceding invoices by position; extra values are ignored, and
            // extra invoices keep their IdDocumento. Example: two DatiFattureCollegate and one
            // BT-25 value change only the first.
            if (this._keyed.TryGetValue("BT-25", out List<string>? numbers))
            {
                fix = new ReadOnlyCollection<PrecedingInvoice>(invoice.PrecedingInvoices
                    .Select((p, i) => i < numbers.Count ? p with { Number = numbers[i] } : p)
                    .ToList());
            }

            // PrepaidAmount is parsed from BT-113, and otherwise stays as the invoice terms left
            // it.
            return result with
            {
                PrecedingInvoices = fix,
                PrepaidAmount = FatturaPAMapping.ParseDecimal(Single("BT-113")) ?? invoice.PrepaidAmount,
            };
        }

        /// <summary>
        /// Compares the stated figures (summaries, ImportoTotaleDocumento and payment amounts) with
        /// the totals calculated from the read lines and charges. When all agree, the invoice comes
        /// back with only RoundingAmount added. Otherwise StatedTotals is set, plus
        /// StatedVatBreakdown when the summaries differ.
        /// </summary>
        private Invoice WithStatedTotals(Invoice invoice, XElement document)
        {
            InvoiceTotals totals = invoice.CalculateTotals();
            IReadOnlyList<VatBreakdown> derived = invoice.CalculateVatBreakdown();

            // Each summary becomes a breakdown. Natura maps through FromNature; without it,
            // EsigibilitaIVA S gives split payment and anything else standard rate. The rate is
            // null outside scope, the summary's rate without Natura, and 0 with it.
            var stated = FatturaPAReader.Es(FatturaPAReader.E(body, "DatiBeniServizi"), "DatiRiepilogo")
                .Select(s =>
                {
                    decimal rate = FatturaPAReader.Number(s, "AliquotaIVA") ?? 0m;
                    string? nature = FatturaPAReader.T(s, "Natura");
                    (VatCategoryCode semantic, string? reason) = nature is not null
                        ? FatturaPAMapping.FromNature(nature)
                        : (FatturaPAReader.T(s, "EsigibilitaIVA") == "S" ? VatCategoryCode.SplitPayment : VatCategoryCode.StandardRate, null);
                    return new VatBreakdown(
                        semantic,
                        semantic == VatCategoryCode.OutsideScope ? null : nature is null ? rate : 0m,
                        FatturaPAReader.Number(s, "ImponibileImporto") ?? 0m,
                        FatturaPAReader.Number(s, "Imposta") ?? 0m,
                        FatturaPAReader.T(s, "RiferimentoNormativo"),
                        reason);
                })
                .ToList();

            // Summaries match when the counts agree and each stated breakdown has a calculated one
            // with equal category, rate, taxable and tax amounts; reasons are not compared.
            bool matching = stated.Count == derived.Count &&
                stated.All(s => derived.Any(b => b.Category == s.Category &&
                    b.Rate == s.Rate &&
                    b.TaxableAmount == s.TaxableAmount &&
                    b.TaxAmount == s.TaxAmount));

            decimal roundingAmount = FatturaPAReader.Number(document, "Arrotondamento") ?? 0m;
            // The delivered total is ImportoTotaleDocumento minus Arrotondamento, so 1220.01 and
            // 0.01 give 1220.00, which is compared with the calculated tax-inclusive total.
            decimal? delivered = FatturaPAReader.Number(document, "ImportoTotaleDocumento") is { } invoiceTotal
                ? invoiceTotal - roundingAmount
                : null;
            List<XElement> instalments = FatturaPAReader.Es(FatturaPAReader.E(body, "DatiPagamento"), "DettaglioPagamento").ToList();
            // The due amount sums ImportoPagamento over the first block and adds the withholding
            // total. It is known only when the first detail states an amount; a later detail
            // without one counts as 0.
            decimal? due = instalments.FirstOrDefault() is { } first && FatturaPAReader.Number(first, "ImportoPagamento") is { } firstAmount
                ? firstAmount
                    + instalments.Skip(1).Sum(d => FatturaPAReader.Number(d, "ImportoPagamento") ?? 0m)
                    + (invoice.Italy?.WithholdingTotal ?? 0m)
                : null;
            // The rounding is stored before the totals are recalculated, so Payable includes it.
            invoice = invoice with { RoundingAmount = roundingAmount };
            totals = invoice.CalculateTotals();

            // The VAT of a split payment is not in the payment details, so it is added back to what they ask.
            decimal splitTax = stated.Where(s => s.Category == VatCategoryCode.SplitPayment).Sum(s => s.TaxAmount);
            // Example: details of 1000 and withholdings of 200 give a due of 1200; split-payment
            // VAT of 220 makes the payable 1420.
            decimal payable = due.HasValue ? due.Value + splitTax : totals.Payable;
            // The stated figures are dropped only when summaries, total and payable all agree; a
            // missing ImportoTotaleDocumento does not count as a mismatch.
            if (matching && (!delivered.HasValue || delivered.Value == totals.TaxInclusive) && payable == totals.Payable)
            {
                return invoice;
            }

            // Stated taxable and tax are the summary sums. Without ImportoTotaleDocumento their
            // sum stands for the tax-inclusive total, so 1000 and 220 give 1220. Line, allowance
            // and charge totals stay as calculated.
            decimal statedTax = stated.Sum(s => s.TaxAmount);
            decimal statedTaxable = stated.Sum(s => s.TaxableAmount);
            return invoice with
            {
                StatedVatBreakdown = matching ? null : stated,
                StatedTotals = new(
                    totals.LineNetTotal,
                    totals.AllowanceTotal,
                    totals.ChargeTotal,
                    statedTaxable,
                    statedTax,
                    delivered ?? statedTaxable + statedTax,
                    invoice.PrepaidAmount,
                    roundingAmount,
                    payable),
            };
        }
    }
}
