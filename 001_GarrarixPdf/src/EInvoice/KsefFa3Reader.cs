using System.Collections.Immutable;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// Reads a KSeF FA(3) file into the invoice model.
///
/// The schema violations found beforehand are carried by the document, and whatever
/// the file holds that the model cannot keep is recorded as unread.
/// </summary>
internal static partial class KsefFa3Reader
{
    /// <summary>
    /// Shared with the writer, so what it writes is read under the same namespace.
    /// </summary>
    private static readonly XNamespace Ns = KsefFa3Writer.Ns;

    /// <summary>Finds the term at the end of a description key, with its continuation mark and code.</summary>
    [GeneratedRegex(@"\((?<term>BT-\d+)(?<plus>\+)?(?: (?<code>[A-Z0-9]{1,10}))?\)$", RegexOptions.CultureInvariant)]
    private static partial Regex TermKey();

    /// <summary>Splits an address's second line into its post code and city.</summary>
    [GeneratedRegex(@"^(?<code>\S*\d\S*)\s+(?<city>.+)$", RegexOptions.CultureInvariant)]
    private static partial Regex PostCodeAndCity();

    /// <param name="schemaViolations">The violations from checking the file against the official schema.</param>
    public static KsefInvoiceDocument Read(XDocument document, IReadOnlyList<EInvoiceRuleViolation>? schemaViolations = null)
    {
        return new Reader(document.Root!).Read(schemaViolations ?? Array.Empty<EInvoiceRuleViolation>());
    }

    private sealed class Reader
    {
        private readonly XElement _root;
        private readonly XElement _fa;
        /// <summary>
        /// These lists are filled while reading, so one Reader serves a single Read call.
        /// </summary>
        private readonly List<EInvoiceTermLoss> _unread = new();
        private readonly List<PolandThirdParty> _thirdParties = new();
        private readonly List<string> _ossLineIds = new();
        private readonly List<string> _ossBeforeLineIds = new();
        private readonly List<string> _ossOrderLineIds = new();

        public Reader(XElement root)
        {
            _root = root;
            // Without Fa there is nothing to read, so the whole read fails here.
            _fa = _root.Element(Ns + "Fa") ?? throw new EInvoiceFormatException("The FA(3) invoice has no Fa element.");
        }

        /// <summary>One invoice's description, ready to be placed according to its term.</summary>
        private sealed record DescriptionSet(
            Dictionary<string, List<string>> Invoice,
            List<InvoiceNote> Notes,
            Dictionary<int, LineTexts> Lines);

        /// <summary>A line's description as it is put on the file.</summary>
        private sealed record LineTexts(Dictionary<string, string> Terms, List<ItemProperty> Attributes);

        /// <summary>The lines of an invoice, with those marked as the situation before its correction.</summary>
        private sealed record LineSet(List<InvoiceLine> Lines, List<InvoiceLine> Before);

        /// <summary>The prepaid amount, the rounding, the other adjustments and the amount payable.</summary>
        private sealed record SettlementSet(decimal Prepaid, decimal Rounding, List<FinancialAdjustment> Adjustments, decimal? Payable);

        public KsefInvoiceDocument Read(IReadOnlyList<EInvoiceRuleViolation> schemaViolations)
        {
            var header = _root.Element(Ns + "Naglowek");
            // A missing RodzajFaktury is read as a plain VAT invoice.
            string rodzaj = Text(_fa, "RodzajFaktury") ?? "VAT";
            var annotations = _fa.Element(Ns + "Adnotacje");
            bool selfBilled = Text(annotations, "P_17") == "1";

            // The type. A correction with a negative total is read as a credit note, and
            // the sign of the whole invoice is given back afterwards so that the model's
            // arithmetic holds. An advance invoice is 386, a self-billed one 389.
            bool correction = rodzaj.StartsWith("KOR", StringComparison.Ordinal);
            decimal total = Number(_fa, "P_15") ?? 0m;
            // A correction whose total is 0 or above stays a correction, with sign 1.
            bool creditNote = correction && total < 0;
            var typeCode = correction
                ? (creditNote ? InvoiceTypeCode.CreditNote : InvoiceTypeCode.Corrected)
                : rodzaj == "ZAL" ? InvoiceTypeCode.Prepayment
                : selfBilled ? InvoiceTypeCode.SelfBilled
                : InvoiceTypeCode.Commercial;
            // The sign is -1 only for a correction whose P_15 is below zero. Every amount taken
            // from the file is multiplied by it, so a credit note holds positive figures and the
            // model's sums still add up. For example, P_15 = -246 and a line with P_11 = -200 are
            // read as a total of 246 and a line net of 200. WithStatedTotals gets the same sign,
            // so it compares values on the same footing.
            decimal sign = typeCode == InvoiceTypeCode.CreditNote ? -1 : 1;

            var descriptions = Descriptions();
            // A term with several values gives its first one.
            string? Term(string term)
                => descriptions.Invoice.TryGetValue(term, out var values) ? values[0] : null;

            var VatFreeText = Text(annotations?.Element(Ns + "Zwolnienie"), "P_19A")
                              ?? Text(annotations?.Element(Ns + "Zwolnienie"), "P_19B")
                              ?? Text(annotations?.Element(Ns + "Zwolnienie"), "P_19C");
            ReadAnnotations(annotations);
            var margin = MarginScheme(annotations);
            // Lines must run before Poland, because it fills the OSS line id lists that Poland
            // reads.
            var lines = Lines(sign, VatFreeText, descriptions.Lines, margin);
            var (precedingInvoices, schemes) = Corrections();
            var settlement = Settlement(sign);
            // Despatch references keep their raw, untrimmed text.
            var despatch = _fa.Elements(Ns + "WZ").Select(e => e.Value).ToList();
            var orders = _fa.Element(Ns + "WarunkiTransakcji")?.Elements(Ns + "Zamowienia")
                .Select(e => Text(e, "NrZamowienia")).OfType<string>().ToList() ?? new List<string>();
            var period = _fa.Element(Ns + "OkresFa") is { } p
                ? new InvoicePeriod(Date(p, "P_6_Od"), Date(p, "P_6_Do"))
                : null;
            // A non-null rate is what marks the MF edition below.
            var (taxCurrency, taxInPln, VatRate) = VatInPln(sign);

            var seller = Seller();

            var invoice = new Invoice
            {
                Number = Text(_fa, "P_2") ?? string.Empty,
                IssueDate = Date(_fa, "P_1") ?? default,
                TypeCode = typeCode,
                // An exchange rate stated on the lines needs the 2026 edition.
                Edition = VatRate == null ? En16931Edition.V2017 : En16931Edition.V2026,
                Currency = Text(_fa, "KodWaluty") ?? "PLN",
                TaxCurrency = taxCurrency,
                VatTotalInTaxCurrency = taxInPln,
                TaxCurrencyExchangeRate = VatRate,
                DeliveryDate = Date(_fa, "P_6"),
                Period = period,
                DespatchAdviceReference = despatch.FirstOrDefault(),
                AdditionalDespatchAdviceReferences = [.. despatch.Skip(1)],
                ContractReference = _fa.Element(Ns + "WarunkiTransakcji")?.Elements(Ns + "Umowy")
                    .Select(e => Text(e, "NrUmowy")).OfType<string>().FirstOrDefault(),
                PurchaseOrderReference = orders.FirstOrDefault(),
                AdditionalPurchaseOrderReferences = [.. orders.Skip(1)],
                BuyerReference = Term("BT-10"),
                ProjectReference = Term("BT-11"),
                SalesOrderReference = Term("BT-14"),
                ReceivingAdviceReference = Term("BT-15"),
                TenderOrLotReference = Term("BT-17"),
                BuyerAccountingReference = Term("BT-19"),
                PaymentTerms = Term("BT-20"),
                AdditionalPaymentTerms = descriptions.Invoice.TryGetValue("BT-20", out var terms)
                    ? [.. terms.Skip(1)] : Array.Empty<string>(),
                BusinessProcess = Term("BT-23"),
                Notes = descriptions.Notes,
                PrecedingInvoices = precedingInvoices,
                Seller = seller,
                Buyer = Buyer(),
                DeliverTo = DeliverTo(),
                Payment = Payment(Term("BT-83")),
                DueDate = DueDate(),
                PrepaidAmount = settlement.Prepaid,
                RoundingAmount = settlement.Rounding,
                FinancialAdjustments = settlement.Adjustments,
                Lines = lines.Lines
            };

            // Poland runs only after the invoice is built. By then DeliverTo has filled
            // _thirdParties and Lines has filled the OSS id lists, so IsEmpty sees them.
            // WithStatedTotals must run after Poland, because OssRate and the margin check read
            // invoice.Poland.
            invoice = WithStatedTotals(invoice with { Poland = Poland(annotations, lines.Before, margin) },
                                       sign, total, settlement.Payable);
            ReportUnread();

            DateTimeOffset created;
            return new KsefInvoiceDocument(
                invoice,
                rodzaj,
                DateTimeOffset.TryParse(Text(header, "DataWytworzeniaFa"),
                    CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out created) ? created : null,
                Text(header, "SystemInfo"),
                schemes,
                _unread,
                schemaViolations);
        }

        private void Unread(string element, string path, string description)
            => _unread.Add(new EInvoiceTermLoss(element, path, description));

        // Annotations. Only the P_23 indicator is recorded here; P_17 is read as the
        // self-billing flag of the type.
        private void ReadAnnotations(XElement? annotations)
        {
            if (annotations == null)
            {
                return;
            }

            if (Text(annotations, "P_23") == "1")
            {
                Unread("Adnotacje/P_23", string.Empty,
                    "Simplified triangular intra-community transaction.");
            }
        }

        // The margin scheme of the revenues (Adnotacje/PMarzy).
        private PolandMarginScheme MarginScheme(XElement? annotations)
        {
            var scheme = PolandMarginScheme.None;
            var margin = annotations?.Element(Ns + "PMarzy");
            // P_PMarzyN states that no margin scheme applies and wins over any kind given beside
            // it. The kinds are tried in the order shown.
            if (margin is not null && margin.Element(Ns + "P_PMarzyN") is null)
            {
                scheme = margin.Element(Ns + "P_PMarzy_2") is not null ? PolandMarginScheme.TravelAgency
                    : margin.Element(Ns + "P_PMarzy_3_1") is not null ? PolandMarginScheme.UsedGoods
                    : margin.Element(Ns + "P_PMarzy_3_2") is not null ? PolandMarginScheme.WorksOfArt
                    : margin.Element(Ns + "P_PMarzy_3_3") is not null ? PolandMarginScheme.Antiques
                    : PolandMarginScheme.None;
                if (scheme == PolandMarginScheme.None)
                {
                    Unread("Adnotacje/PMarzy", string.Empty,
                        "A margin scheme without its kind (P_PMarzy_2, P_PMarzy_3_1, P_PMarzy_3_2 or P_PMarzy_3_3).");
                }
            }

            return scheme;
        }

        // The new means of transport, tied to their invoice lines by their position.
        // The position is the file's own number when it has one, otherwise the
        // position of the line among the rows of the invoice.
        private List<PolandNewVehicle> NewVehicles(XElement? annotations)
        {
            var vehicles = new List<PolandNewVehicle>();
            var lineOfPosition = new Dictionary<int, int>();
            var position = 0;
            foreach (var row in _fa.Elements(Ns + "FaWiersz").Where(r => Text(r, "StanPrzed") != "1"))
            {
                position++;
                // This maps the file's line numbers to 1-based positions among the current rows,
                // skipping StanPrzed rows as Lines does. TryAdd keeps the first row for a repeated
                // number. A row with no usable number is keyed by its own position.
                lineOfPosition.TryAdd(int.TryParse(Text(row, "NrWierszaFa"), NumberStyles.None,
                                        CultureInfo.InvariantCulture, out var written) ? written : position,
                    position);
            }

            foreach (var block in annotations?.Element(Ns + "NoweSrodkiTransportu")
                                         ?.Elements(Ns + "NowySrodekTransportu") ?? Array.Empty<XElement>())
            {
                var path = $"poland.newVehicles[{vehicles.Count}]";
                var date = Date(block, "P_22A");
                if (date is null)
                {
                    Unread("NowySrodekTransportu/P_22A", path,
                        $"The date of first use '{Text(block, "P_22A")}' of new means of transport {vehicles.Count + 1} is missing or not a date; it is read as 0001-01-01.");
                }

                var line = int.TryParse(Text(block, "P_NrWierszaNST"), NumberStyles.None,
                                        CultureInfo.InvariantCulture, out var p)
                    ? lineOfPosition.TryGetValue(p, out var mapped) ? mapped : p
                    : 0;
                if (Text(block, "P_NrWierszaNST") is null
                    || (Text(block, "P_NrWierszaNST") is not null && !int.TryParse(Text(block, "P_NrWierszaNST"),
                            NumberStyles.None, CultureInfo.InvariantCulture, out _)))
                {
                    Unread("NowySrodekTransportu/P_NrWierszaNST", path,
                        $"The line number '{Text(block, "P_NrWierszaNST")}' of new means of transport {vehicles.Count + 1} is missing or not a number; it is read as 0.");
                }

                (PolandVehicleKind Kind, string Id, string? Identifier, PolandVehicleIdentifier IdentifierKind) vehicle =
                    Text(block, "P_22C") is { } vessel
                        ? (PolandVehicleKind.Vessel, vessel, Text(block, "P_22C1"), PolandVehicleIdentifier.Vin)
                        : Text(block, "P_22D") is { } aircraft
                            ? (PolandVehicleKind.Aircraft, aircraft, Text(block, "P_22D1"), PolandVehicleIdentifier.Vin)
                            : Text(block, "P_22B2") is { } body
                                ? (PolandVehicleKind.Land, Text(block, "P_22B") ?? string.Empty, body, PolandVehicleIdentifier.Body)
                                : Text(block, "P_22B3") is { } chassis
                                    ? (PolandVehicleKind.Land, Text(block, "P_22B") ?? string.Empty, chassis, PolandVehicleIdentifier.Chassis)
                                    : Text(block, "P_22B4") is { } frame
                                        ? (PolandVehicleKind.Land, Text(block, "P_22B") ?? string.Empty, frame, PolandVehicleIdentifier.Frame)
                                        : (PolandVehicleKind.Land, Text(block, "P_22B") ?? string.Empty,
                                           Text(block, "P_22B1"), PolandVehicleIdentifier.Vin);
                vehicles.Add(new PolandNewVehicle(date ?? default, line, vehicle.Kind, vehicle.Id)
                {
                    Make = Text(block, "P_22BMK"),
                    Model = Text(block, "P_22BMD"),
                    Colour = Text(block, "P_22BK"),
                    RegistrationNumber = Text(block, "P_22BNR"),
                    ProductionYear = Text(block, "P_22BRP"),
                    Identifier = vehicle.Identifier,
                    IdentifierKind = vehicle.IdentifierKind,
                    VehicleType = Text(block, "P_22BT")
                });
            }

            return vehicles;
        }

        // The order (Zamowienie) and its lines.
        private PolandOrder? Order(string? exemption, PolandMarginScheme margin)
        {
            var order = _fa.Element(Ns + "Zamowienie");
            if (order is null)
            {
                return null;
            }

            var lines = new List<InvoiceLine>();
            foreach (var row in order.Elements(Ns + "ZamowienieWiersz"))
            {
                var line = lines.Count + 1;
                // The path counts from 0, while the messages count lines from 1.
                var path = $"poland.order.lines[{line - 1}]";
                // The id is UU_IDZ, then NrWierszaZam, then the 1-based position of the row.
                var id = Text(row, "UU_IDZ") ?? Text(row, "NrWierszaZam")
                         ?? line.ToString(CultureInfo.InvariantCulture);
                // The OSS rate (P_12Z_XII) is taken as a standard rate. A rate of zero
                // or less is read as stated, but cannot be written back.
                VatCategory? vatCategory;
                if (Number(row, "P_12Z_XII") is { } oss)
                {
                    vatCategory = VatCategory.Standard(oss);
                    _ossOrderLineIds.Add(id);
                    // The rate is still used, but a rate of 0 or below is recorded.
                    if (oss <= 0)
                    {
                        Unread("ZamowienieWiersz/P_12Z_XII", path,
                            $"The OSS rate {oss.ToString(CultureInfo.InvariantCulture)} of order line {line} is not above 0; the line is read with it, but cannot be written back.");
                    }
                }
                else
                {
                    var code = Text(row, "P_12Z");
                    vatCategory = code is not null
                        ? KsefFa3Mapping.Category(code, exemption)
                        : KsefFa3Mapping.MarginCode(margin) is { } rateCode
                            ? VatCategory.Exempt(KsefFa3Mapping.MarginText(margin), rateCode)
                            : null;
                    if (vatCategory is null)
                    {
                        Unread("Zamowienie/ZamowienieWiersz/P_12Z", path,
                            code is null
                                ? $"Order line {line} has no VAT rate; it is read as not subject to VAT."
                                : $"The rate code {code} of order line {line} has no VAT category in the model; it is read as not subject to VAT.");
                        vatCategory = VatCategory.OutsideScope();
                    }
                }

                var quantity = Number(row, "P_8BZ") ?? 1m;
                var net = Number(row, "P_11NettoZ");
                var unit = Text(row, "P_8AZ");
                // A missing unit is read as C62 without being recorded. Only a unit with no code
                // is recorded.
                var unitCode = unit is null ? "C62" : KsefFa3Mapping.UnitCode(unit!);
                if (unitCode is null)
                {
                    Unread("Zamowienie/ZamowienieWiersz/P_8AZ", path + ".unitCode",
                        $"The unit '{unit}' of order line {line} has no UN/ECE code; it is read as C62 (one).");
                    unitCode = "C62";
                }

                var attributes = new List<ItemProperty>();
                foreach (var (element, name) in new[]
                         {
                             ("PKWiUZ", "PKWiU"), ("PKOBZ", "PKOB"), ("GTUZ", "GTU"),
                             ("ProceduraZ", "Procedura")
                         })
                {
                    if (Text(row, element) is { } value)
                    {
                        attributes.Add(new ItemProperty(name, value));
                    }
                }

                foreach (var element in new[] { "P_12Z_Zal_15", "KwotaAkcyzyZ", "StanPrzedZ" })
                {
                    if (row.Element(Ns + element) is not null)
                    {
                        Unread("Zamowienie/ZamowienieWiersz/" + element, path,
                            $"Order line {line} element {element}.");
                    }
                }

                var invoiceLine = new InvoiceLine(
                    Text(row, "P_7Z") ?? string.Empty, quantity, unitCode,
                    Number(row, "P_9AZ") ?? (quantity != 0 && net != null ? net.Value / quantity : 0),
                    vatCategory)
                {
                    Id = id,
                    SellerItemId = Text(row, "IndeksZ"),
                    StandardItemId = Text(row, "GTINZ") is { } gtin ? new ObjectIdentifier(gtin, "0160") : null,
                    Classifications = Text(row, "CNZ") is { } cn
                        ? new[] { new ItemClassification(cn, "HS", null) }
                        : System.Array.Empty<ItemClassification>(),
                    Attributes = attributes
                };
                // The stated net sum is kept only when it differs from the computed one.
                lines.Add(net is { } statedNet && invoiceLine.CalculateNetAmount() != statedNet
                    ? invoiceLine with { StatedNetAmount = statedNet }
                    : invoiceLine);
            }

            // A missing order value is read as 0.
            return new PolandOrder(Number(order, "WartoscZamowienia") ?? 0, lines);
        }

        // The attachment of the invoice.
        private List<PolandAttachmentBlock> Attachment()
        {
            return (_root.Element(Ns + "Zalacznik")?.Elements(Ns + "BlokDanych")
                    ?? System.Array.Empty<XElement>()).Select(block => new PolandAttachmentBlock(
                                    AttachmentEntries(block, "MetaDane", "ZKlucz", "ZWartosc"))
                                {
                                    Heading = Text(block, "ZNaglowek"),
                                    Paragraphs = [.. block.Element(Ns + "Tekst")?.Elements(Ns + "Akapit")
                                        .Select(a => a.Value) ?? []],
                                    Tables = [.. block.Elements(Ns + "Tabela").Select(table => new PolandAttachmentTable(
                                        [.. table.Element(Ns + "TNaglowek")?.Elements(Ns + "Kol")
                                            .Select(c => new PolandAttachmentColumn(c.Element(Ns + "NKom")?.Value ?? string.Empty,
                                                ColumnType(c.Attribute("Typ")?.Value))) ?? []],
                                        [.. table.Elements(Ns + "Wiersz").Select<XElement, IReadOnlyList<string>>(w =>
                                            [.. w.Elements(Ns + "WKom").Select(k => k.Value)])])
                                    {
                                        Metadata = AttachmentEntries(table, "TMetaDane", "TKlucz", "TWartosc"),
                                        Description = Text(table, "Opis"),
                                        Sums = table.Element(Ns + "Suma") is { } sums
                                            ? [.. sums.Elements(Ns + "SKom").Select(k => k.Value)]
                                            : null
                                    })]
                                }).ToList();
        }

        // The kind of a table column.
        private static PolandAttachmentColumnType ColumnType(string? type) => type switch
        {
            "date" => PolandAttachmentColumnType.Date,
            "datetime" => PolandAttachmentColumnType.DateTime,
            "dec" => PolandAttachmentColumnType.Number,
            "int" => PolandAttachmentColumnType.WholeNumber,
            "time" => PolandAttachmentColumnType.Time,
            _ => PolandAttachmentColumnType.Text
        };

        private PolandInvoiceData? Poland(XElement? annotations, List<InvoiceLine> before, PolandMarginScheme margin)
        {
            // The exemption reason is the first of P_19A, P_19B and P_19C that holds text.
            var VatFreeText = Text(annotations?.Element(Ns + "Zwolnienie"), "P_19A")
                              ?? Text(annotations?.Element(Ns + "Zwolnienie"), "P_19B")
                              ?? Text(annotations?.Element(Ns + "Zwolnienie"), "P_19C");
            var order = Order(VatFreeText, margin);
            var bankNames = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var account in _fa.Element(Ns + "Platnosc")?.Elements(Ns + "RachunekBankowy")
                                     ?? System.Array.Empty<XElement>())
            {
                if (Text(account, "NrRB") is { } number && Text(account, "NazwaBanku") is { } name)
                {
                    // When two accounts share a number, the later bank name wins.
                    bankNames[number] = name;
                }
            }

            // The correction type is kept as the number the file states.
            var data = new PolandInvoiceData
            {
                SplitPayment = Text(annotations, "P_18A") == "1",
                CashAccounting = Text(annotations, "P_16") == "1",
                MarginScheme = margin,
                CorrectionType = int.TryParse(Text(_fa, "TypKorekty"), NumberStyles.None,
                        CultureInfo.InvariantCulture, out var ct) ? ct : null,
                CorrectionReason = Text(_fa, "PrzyczynaKorekty"),
                LinesBeforeCorrection = before,
                PrepaymentInvoices = [..
                    _fa.Elements(Ns + "FakturaZaliczkowa").Select(f => new PolandPrepaymentInvoice(
                        Text(f, "NrKSeFFaZaliczkowej"), Text(f, "NrFaZaliczkowej")))],
                ThirdParties = _thirdParties,
                BankNames = bankNames,
                OssLineIds = [.. _ossLineIds.Distinct(StringComparer.Ordinal)],
                OssBeforeLineIds = [.. _ossBeforeLineIds.Distinct(StringComparer.Ordinal)],
                OssOrderLineIds = [.. _ossOrderLineIds.Distinct(StringComparer.Ordinal)],
                NewVehicles = NewVehicles(annotations),
                NewVehicleObligation = Text(annotations?.Element(Ns + "NoweSrodkiTransportu"), "P_42_5") == "1",
                Order = order,
                Attachment = Attachment()
            };

            // Null when nothing specific to Poland was found.
            return data.IsEmpty ? null : data;
        }

        /// <summary>
        /// Gathers the file's free text descriptions, putting each where its term says.
        /// </summary>
        /// <returns>
        /// The invoice's descriptions, its notes, and the descriptions of each invoice
        /// line by line number.
        /// </returns>
        private DescriptionSet Descriptions()
        {
            var document = new Dictionary<string, List<TextParts>>(StringComparer.Ordinal);
            var notes = new List<(TextParts Text, string? SubjectCode)>();
            // Each line's descriptions, in the file's order, below the line.
            var byLine = new Dictionary<int, List<(string Key, TextParts Value)>>();
            string? lastKey = null;
            int? lastLine = null;
            foreach (var element in _fa.Elements(Ns + "DodatkowyOpis"))
            {
                var key = Text(element, "Klucz") ?? string.Empty;
                var value = element.Element(Ns + "Wartosc")?.Value ?? string.Empty;
                // An entry without a usable NrWiersza belongs to the invoice.
                var line = int.TryParse(Text(element, "NrWiersza"), NumberStyles.None,
                    CultureInfo.InvariantCulture, out var l) ? l : (int?)null;
                var match = TermKey().Match(key);
                var term = match.Success ? match.Groups["term"].Value : null;
                var continues = match.Success && match.Groups["plus"].Success
                                && term == lastKey && line == lastLine;
                // These are updated for every entry, including those with no term, so only an
                // entry that directly follows can continue the one before it.
                lastKey = term;
                lastLine = line;

                // A line's descriptions keep their term when the model knows it as line
                // text, and their key otherwise.
                if (line is { } number)
                {
                    var list = byLine.TryGetValue(number, out var l2) ? l2 : byLine[number] = new();
                    var key2 = term is not null && KsefFa3Mapping.LineLabels.ContainsKey(term)
                        ? term : key;
                    // A continuation is either a key marked with "+" on the same term and line as
                    // the entry just before it, or an entry with no term and the same key whose
                    // previous part has a LastLength of 256. In both cases the text is appended to
                    // the previous entry instead of being added as a new description.
                    if (continues || (term is null && list.Count > 0 && list[^1].Key == key2 && list[^1].Value.LastLength == 256))
                    {
                        if (list.Count > 0)
                        {
                            list[^1].Value.Append(value);
                            continue;
                        }
                    }

                    list.Add((key2, new TextParts(value)));
                }
                else
                {
                    if (term is not null && KsefFa3Mapping.InvoiceLabels.ContainsKey(term))
                    {
                        // The invoice note may be continued over lines, as any other
                        // description on an invoice-level term.
                        if (term == "BT-22")
                        {
                            // A continuation with no earlier note to join starts a new note.
                            if (continues && notes.Count > 0)
                            {
                                notes[^1].Text.Append(value);
                            }
                            else
                            {
                                // The code after the term becomes the note's subject code.
                                notes.Add((new TextParts(value),
                                    match.Groups["code"].Success ? match.Groups["code"].Value : null));
                            }
                        }
                        else
                        {
                            var list = document.TryGetValue(term, out var l2) ? l2 : document[term] = new();
                            if (continues && list.Count > 0)
                            {
                                list[^1].Append(value);
                            }
                            else
                            {
                                list.Add(new TextParts(value));
                            }
                        }
                    }
                    else
                    {
                        // Any other key is kept as an invoice note, so no free text is lost.
                        notes.Add((new TextParts(key.Length > 0 ? key + ": " + value : value), null));
                    }
                }
            }

            var notesList = notes.ConvertAll(n => new InvoiceNote(n.Text.ToString(), n.SubjectCode));
            var doc = document.ToDictionary(t => t.Key, t => t.Value.ConvertAll(v => v.ToString()), StringComparer.Ordinal);
            var linesOut = new Dictionary<int, LineTexts>();
            foreach (var (number, list) in byLine)
            {
                var terms = new Dictionary<string, string>(StringComparer.Ordinal);
                var attributes = new List<ItemProperty>();
                foreach (var (key, value) in list)
                {
                    var text = value.ToString();
                    // Only the first value of a known line term fills the term. Any further values
                    // with the same term become attributes under that term's key, so no text is
                    // lost.
                    if (KsefFa3Mapping.LineLabels.ContainsKey(key) && !terms.ContainsKey(key))
                    {
                        terms[key] = text;
                    }
                    else
                    {
                        attributes.Add(new ItemProperty(key, text));
                    }
                }

                linesOut[number] = new LineTexts(terms, attributes);
            }

            foreach (var (term, lines) in doc)
            {
                // Term() uses only the first value of each term. BT-20 alone keeps its further
                // values, as AdditionalPaymentTerms, and the extra values of every other term are
                // recorded.
                if (term != "BT-20" && lines.Count > 1)
                {
                    Unread("DodatkowyOpis", string.Empty, $"{lines.Count - 1} more value(s) of {term} beside the first.");
                }
            }

            return new DescriptionSet(doc, notesList, linesOut);
        }

        // The lines of the invoice. Before-correction lines are kept apart.
        private LineSet Lines(decimal sign, string? exemption, Dictionary<int, LineTexts> descriptions, PolandMarginScheme margin)
        {
            var lines = new List<InvoiceLine>();
            var before = new List<InvoiceLine>();
            int position = 0;
            foreach (var row in _fa.Elements(Ns + "FaWiersz"))
            {
                int line = int.TryParse(Text(row, "NrWierszaFa"), NumberStyles.None,
                                CultureInfo.InvariantCulture, out var written) ? written : position + 1;
                var path = $"lines[{position}]";
                bool isBefore = Text(row, "StanPrzed") == "1";
                // P_8B is signed. A missing quantity is 1.
                var quantity = Number(row, "P_8B") is { } count ? sign * count : 1;
                // Full precision, so a rewrite does not round a stated sum.
                var stated = Number(row, "P_11") is { } v ? sign * v : (decimal?)null;
                var netPrice = (Number(row, "P_10") ?? 0) * sign;
                // With no P_9A, the price before the discount comes from the line's net sum plus
                // its discount, divided by the quantity. For example, P_11 = 90, P_10 = 10 and
                // P_8B = 2 give (90 + 10) / 2 = 50. A quantity of 0 or a missing P_11 gives a
                // price of 0.
                var salesPrice = Number(row, "P_9A") ?? (quantity != 0 && stated != null
                                                             ? (stated.Value + netPrice) / quantity
                                                             : 0);
                // The rate code of the line.
                var code = Text(row, "P_12");
                // P_12_XII (the OSS rate) wins over a stated rate code, and makes the
                // line an OSS line.
                var statedOss = Number(row, "P_12_XII");
                // A stated OSS rate wins over P_12. With neither, a margin scheme gives an exempt
                // category.
                var category = statedOss is { } oss
                                   ? VatCategory.Standard(oss)
                                   : code is not null
                                       ? KsefFa3Mapping.Category(code, exemption)
                                       : KsefFa3Mapping.MarginCode(margin) is { } marginCode
                                           ? VatCategory.Exempt(KsefFa3Mapping.MarginText(margin), marginCode)
                                           : null;
                if (statedOss is { } ossValue)
                {
                    if (ossValue <= 0)
                    {
                        Unread("FaWiersz/P_12_XII", path,
                            $"The OSS rate {ossValue.ToString(CultureInfo.InvariantCulture)} of line {line} is not above 0; the line is read with it, but cannot be written back.");
                    }

                    (isBefore ? _ossBeforeLineIds : _ossLineIds)
                        .Add(Text(row, "UU_ID") ?? line.ToString(CultureInfo.InvariantCulture));
                }
                if (category is null)
                {
                    Unread("FaWiersz/P_12", path,
                        code is null
                            ? $"Line {line} has no VAT rate; it is read as not subject to VAT."
                            : $"The rate code {code} of line {line} has no VAT category in the model; it is read as not subject to VAT.");
                    category = VatCategory.OutsideScope();
                }

                var unit = Text(row, "P_8A");
                var unitCode = unit is null ? "C62" : KsefFa3Mapping.UnitCode(unit);
                if (unitCode is null)
                {
                    Unread("FaWiersz/P_8A", path + ".unitCode",
                        $"The unit '{unit}' of line {line} has no UN/ECE code; it is read as C62 (one).");
                    unitCode = "C62";
                }

                // Descriptions are found by the line's number: NrWierszaFa, or the fallback
                // position.
                var text = descriptions.TryGetValue(line, out var t)
                               ? t
                               : new LineTexts(new Dictionary<string, string>(), new List<ItemProperty>());

                // The FA(3)-specific per-line elements go first, then the line's
                // own unknown descriptions.
                var attributes = new List<ItemProperty>();
                foreach (var name in KsefFa3Mapping.AttributeElements)
                {
                    if (Text(row, name) is { } value)
                    {
                        attributes.Add(new ItemProperty(name, value));
                    }
                }

                attributes.AddRange(text.Attributes);

                // Wrong or unknown elements of the line.
                foreach (var element in new[] { "P_9B", "P_11A", "P_11Vat", "P_12_Zal_15", "KwotaAkcyzy" })
                {
                    if (row.Element(Ns + element) is not null)
                    {
                        Unread("FaWiersz/" + element, path, $"Line {line} element {element}.");
                    }
                }

                // Any part of a line missing or outside its types is read as 0 or
                // empty rather than invalid; the schema checker, not this reading,
                // enforces the types.
                var invoiceLine = new InvoiceLine(
                    Text(row, "P_7") ?? string.Empty, quantity, unitCode,
                    salesPrice, category)
                {
                    Id = Text(row, "UU_ID") ?? line.ToString(CultureInfo.InvariantCulture),
                    DeliveryDate = Date(row, "P_6A"),
                    SellerItemId = Text(row, "Indeks"),
                    StandardItemId = Text(row, "GTIN") is { } gtin ? new ObjectIdentifier(gtin, "0160") : null,
                    Classifications = Text(row, "CN") is { } cn
                        ? new[] { new ItemClassification(cn, "HS", null) }
                        : System.Array.Empty<ItemClassification>(),
                    // A discount of 0 stands for no allowance and no charge.
                    AllowancesAndCharges = netPrice != 0
                        ? new[]
                        {
                            // A negative discount is a charge, with its reason under BT-144.
                            new LineAllowanceCharge(netPrice < 0, Math.Abs(netPrice))
                            {
                                Reason = text.Terms.GetValueOrDefault(netPrice < 0 ? "BT-144" : "BT-139")
                            }
                        }
                        : System.Array.Empty<LineAllowanceCharge>(),
                    Note = text.Terms.GetValueOrDefault("BT-127"),
                    Description = text.Terms.GetValueOrDefault("BT-154"),
                    BuyerItemId = text.Terms.GetValueOrDefault("BT-156"),
                    OrderLineReference = text.Terms.GetValueOrDefault("BT-132"),
                    BuyerAccountingReference = text.Terms.GetValueOrDefault("BT-133"),
                    OriginCountry = text.Terms.GetValueOrDefault("BT-159")
                };
                // As for order lines, the stated net sum is kept only when it differs.
                var processed = stated is { } statedNet && invoiceLine.CalculateNetAmount() != statedNet
                    ? invoiceLine with { StatedNetAmount = statedNet }
                    : invoiceLine;
                if (isBefore)
                {
                    before.Add(processed);
                }
                else
                {
                    lines.Add(processed);
                    // Only current lines move the position forward. A before-correction row with
                    // no NrWierszaFa therefore takes the same fallback number, position + 1, as
                    // the next current line, and it also gets that line's descriptions.
                    position++;
                }
            }

            return new LineSet(lines, before);
        }

        /// <summary>The VAT total in PLN and the exchange rate, when the file states them.</summary>
        private (string? Currency, decimal? Amount, decimal? Rate) VatInPln(decimal sign)
        {
            decimal? vat = null;
            foreach (var group in KsefFa3Mapping.Groups)
            {
                if (Number(_fa, "P_14_" + group + "W") is { } sum)
                {
                    vat = (vat ?? 0) + sign * sum;
                }
            }

            var rows = _fa.Elements(Ns + "FaWiersz").Select(r => Number(r, "KursWaluty")).ToList();
            // A rate is taken only when every FaWiersz states KursWaluty and all of them give the
            // same value. One line without it, or two different rates, means no rate.
            var rate = rows.Count > 0 && rows.All(r => r.HasValue) && rows.Distinct().Count() == 1
                           ? (decimal?)rows[0]
                           : null;
            if (rate is { } r2 && Number(_fa, "P_14_5") is { } totalSum && totalSum != 0)
            {
                // The OSS VAT sum P_14_5 is converted with the line rate and rounded to 2 places,
                // half away from zero. For example, 10.05 × 4.3215 = 43.431075 becomes 43.43,
                // which is added to the PLN VAT.
                vat = (vat ?? 0) + sign * Math.Round(totalSum * r2, 2, MidpointRounding.AwayFromZero);
            }

            // Currency and amount are returned only when a PLN sum or a rate was found. A rate
            // with no W sums gives "PLN", a null amount and the rate.
            return vat is null && rate is null ? (null, null, null) : ("PLN", vat, rate);
        }

        // Corrections: the invoices being corrected and the KSeF schemes they are identified by.
        private (List<PrecedingInvoice> PrecedingInvoices, Dictionary<string, string> Schemes) Corrections()
        {
            var invoices = new List<PrecedingInvoice>();
            var schemes = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var element in _fa.Elements(Ns + "DaneFaKorygowanej"))
            {
                var number = Text(element, "NrFaKorygowanej") ?? string.Empty;
                invoices.Add(new PrecedingInvoice(number, Date(element, "DataWystFaKorygowanej")));
                if (Text(element, "NrKSeFFaKorygowanej") is { } scheme)
                {
                    // Keyed by the invoice number, so a repeated number keeps its last KSeF
                    // number.
                    schemes[number] = scheme;
                }
            }

            foreach (var name in new[] { "OkresFaKorygowanej", "NrFaKorygowany", "Podmiot1K", "Podmiot2K",
                                         "P_15ZK", "ZaliczkaCzesciowa", "P_1M", "FP", "TP", "ZwrotAkcyzy",
                                         "KursWalutyZ" })
            {
                if (_fa.Element(Ns + name) is not null)
                {
                    Unread(name, string.Empty, $"The FA(3) element {name}.");
                }
            }

            return (invoices, schemes);
        }

        // Prepayments, and the rounding and the other adjustments.
        private SettlementSet Settlement(decimal sign)
        {
            decimal prepaid = 0, rounding = 0;
            var adjustments = new List<FinancialAdjustment>();
            if (_fa.Element(Ns + "Rozliczenie") is not { } settlement)
            {
                return new SettlementSet(prepaid, rounding, adjustments, null);
            }

            foreach (var (container, factor) in new[]
                     {
                         ("Obciazenia", (decimal)1), ("Odliczenia", (decimal)-1)
                     })
            {
                foreach (var element in settlement.Elements(Ns + container))
                {
                    // Charges (Obciazenia) count positive and deductions (Odliczenia) negative,
                    // both multiplied by the invoice sign.
                    var amount = factor * sign * (Number(element, "Kwota") ?? 0);
                    var VatText = Text(element, "Powod") ?? string.Empty;
                    if (VatText == "Zapłacono wcześniej (BT-113)")
                    {
                        // A deduction of 50 gives an amount of -50, which raises the prepaid
                        // amount to 50. Only the exact reason texts below are taken as prepayment
                        // or rounding. Any other reason becomes an adjustment.
                        prepaid -= amount;
                    }
                    else if (VatText == "Zaokrąglenie (BT-114)")
                    {
                        rounding += amount;
                    }
                    else
                    {
                        adjustments.Add(new FinancialAdjustment(VatText, amount));
                    }
                }
            }

            // DoZaplaty is the amount due. DoRozliczenia is an amount to be settled back, so it is
            // negated: DoRozliczenia 20 gives a payable amount of -20. When both are present,
            // DoZaplaty wins.
            var payable = Number(settlement, "DoZaplaty") is { } z
                              ? sign * z
                              : Number(settlement, "DoRozliczenia") is { } r
                                  ? -sign * r
                                  : (decimal?)null;
            return new SettlementSet(prepaid, rounding, adjustments, payable);
        }

        // The seller (Podmiot1), with its registry numbers and the invoice footer.
        private Party Seller()
        {
            var seller = _root.Element(Ns + "Podmiot1") ?? throw new EInvoiceFormatException("The FA(3) invoice has no seller (Podmiot1).");
            var identification = seller.Element(Ns + "DaneIdentyfikacyjne");
            var registries = _root.Element(Ns + "Stopka")?.Elements(Ns + "Rejestry").ToList() ?? new List<XElement>();
            var krs = registries.Select(r => Text(r, "KRS")).OfType<string>().FirstOrDefault();
            var regon = registries.Select(r => Text(r, "REGON")).OfType<string>().FirstOrDefault();
            // KRS wins over REGON as the legal registration. When both are present, REGON is
            // recorded as unread.
            if (krs != null && regon != null)
            {
                Unread("Stopka/Rejestry/REGON", "seller", "The REGON number beside the KRS number.");
            }

            if (registries.Any(r => r.Element(Ns + "BDO") != null || r.Element(Ns + "PelnaNazwa") != null))
            {
                Unread("Stopka/Rejestry", "seller", "The BDO number or full name of the registry entry.");
            }

            var footer = _root.Element(Ns + "Stopka")?.Elements(Ns + "Informacje")
                .Select(i => Text(i, "StopkaFaktury")).OfType<string>().ToList() ?? new List<string>();

            // Seller elements the model does not carry: recorded, never carried back
            // on a rewrite.
            foreach (var element in new[] { "NrEORI", "AdresKoresp", "StatusInfoPodatnika" })
            {
                if (seller.Element(Ns + element) != null)
                {
                    Unread("Podmiot1/" + element, "seller", $"The seller element {element}.");
                }
            }

            var (address, identifier) = Address(seller.Element(Ns + "Adres"));
            return new Party(Text(identification, "Nazwa") ?? string.Empty)
            {
                VatId = Text(identification, "NIP") is { } nip ? "PL" + nip : null,
                Address = address,
                Identifier = identifier is null ? null : new PartyIdentifier(identifier, "0088"),
                Contact = this.Contact(seller, "seller"),
                AdditionalLegalInfo = footer.Count == 0 ? null : string.Join("\n", footer),
                LegalRegistrationId = (krs ?? regon) is { } register ? new PartyIdentifier(register, null) : null
            };
        }

        private Party Buyer()
        {
            var buyer = _root.Element(Ns + "Podmiot2") ?? throw new EInvoiceFormatException("The FA(3) invoice has no buyer (Podmiot2).");
            var identification = buyer.Element(Ns + "DaneIdentyfikacyjne");
            // A NIP gives "PL" + NIP. Otherwise an EU code and number are joined, and failing that
            // NrID is used as it stands.
            var vatId = Text(identification, "NIP") is { } nip
                ? "PL" + nip
                : Text(identification, "KodUE") is { } eu
                    ? eu + Text(identification, "NrVatUE")
                    : Text(identification, "NrID");
            // Buyer elements the model does not carry: recorded, like the seller's.
            foreach (var element in new[] { "NrEORI", "AdresKoresp", "IDNabywcy" })
            {
                if (buyer.Element(Ns + element) != null)
                {
                    Unread("Podmiot2/" + element, "buyer", $"The buyer element {element}.");
                }
            }

            if (Text(buyer, "JST") == "1" || Text(buyer, "GV") == "1")
            {
                Unread("Podmiot2/JST, Podmiot2/GV", "buyer",
                    "The buyer is a local government unit or a member of a VAT group.");
            }

            var (address, identifier) = Address(buyer.Element(Ns + "Adres"));
            return new Party(Text(identification, "Nazwa") ?? string.Empty)
            {
                VatId = vatId,
                Address = address,
                Identifier = Text(buyer, "NrKlienta") is { } client
                    ? new PartyIdentifier(client, null)
                    : identifier is null ? null : new PartyIdentifier(identifier, "0088"),
                Contact = this.Contact(buyer, "buyer")
            };
        }

        // The ship-to party (role 2); the other third parties are kept apart, or recorded.
        private DeliveryParty? DeliverTo()
        {
            DeliveryParty? delivery = null;
            int position = 0;
            foreach (var element in _root.Elements(Ns + "Podmiot3"))
            {
                // Only the first third party with role 2 becomes the ship-to party. Any later
                // role-2 party is rejected by ThirdParty and recorded.
                if (delivery is null && Text(element, "Rola") == "2")
                {
                    var (address, location) = Address(element.Element(Ns + "Adres"));
                    delivery = new DeliveryParty
                    {
                        Name = Text(element.Element(Ns + "DaneIdentyfikacyjne"), "Nazwa"),
                        Address = address,
                        LocationId = location is null ? null : new PartyIdentifier(location, "0088")
                    };
                }
                else if (ThirdParty(element, position) is { } party)
                {
                    _thirdParties.Add(party);
                }
                else
                {
                    // A third party the model cannot keep: recorded, never carried back.
                    Unread("Podmiot3", string.Empty,
                        $"Third party {position + 1} with the role {Text(element, "Rola") ?? Text(element, "OpisRoli") ?? "(other)"}.");
                }

                position++;
            }

            if (_root.Element(Ns + "PodmiotUpowazniony") is not null)
            {
                Unread("PodmiotUpowazniony", string.Empty, "The authorised party.");
            }

            return delivery;
        }

        // The other third parties with a known role other than 2, and an identification
        // of a name with a NIP or none. Any other element of theirs is recorded.
        private PolandThirdParty? ThirdParty(XElement subject, int index)
        {
            var identification = subject.Element(Ns + "DaneIdentyfikacyjne");
            // Roles 1 and 3 to 11 are accepted.
            if (!int.TryParse(Text(subject, "Rola"), NumberStyles.None, CultureInfo.InvariantCulture, out var role)
                || role is < 1 or > 11 or 2)
            {
                return null;
            }

            var name = Text(identification, "Nazwa");
            // A name is found only when identification exists, so the null-forgiving mark holds.
            if (name is null || identification!.Elements().Any(
                    e => e.Name.LocalName is not ("NIP" or "BrakID" or "Nazwa")))
            {
                return null;
            }

            foreach (var element in subject.Elements())
            {
                if (element.Name.LocalName is not ("DaneIdentyfikacyjne" or "Adres" or "Rola"))
                {
                    Unread($"Podmiot3/{element.Name.LocalName}", "poland.thirdParties",
                        $"Third party {index + 1} element {element.Name.LocalName}.");
                }
            }

            var (address, location) = Address(subject.Element(Ns + "Adres"));
            if (location is not null)
            {
                Unread("Podmiot3/Adres/GLN", "poland.thirdParties", $"The GLN of third party {index + 1}.");
            }

            return new PolandThirdParty(name, role, Text(identification, "NIP"))
            {
                Address = address
            };
        }

        // The first contact is read; further ones are recorded.
        private Contact? Contact(XElement subject, string path)
        {
            var contacts = subject.Elements(Ns + "DaneKontaktowe").ToList();
            if (contacts.Count == 0)
            {
                return null;
            }

            if (contacts.Count > 1)
            {
                Unread("DaneKontaktowe", path + ".contact",
                    $"{contacts.Count - 1} more contact(s) beside the first.");
            }

            return new Contact(null, Text(contacts[0], "Telefon"), Text(contacts[0], "Email"));
        }

        // A missing address is absent, not an invalid address with empty lines.
        private static (PostalAddress? Address, string? Location) Address(XElement? element)
        {
            if (element is null)
            {
                return (null, null);
            }

            var result = new PostalAddress(Text(element, "KodKraju") ?? string.Empty)
            {
                Line1 = Text(element, "AdresL1")
            };

            // EN 16931 keeps the post code and the city apart; FA(3) keeps them on
            // one line. A first word with a digit in it is read as the post code,
            // the rest as the city; otherwise the whole line is the city.
            if (Text(element, "AdresL2") is { } second)
            {
                // "00-950 Warszawa" gives post code "00-950" and city "Warszawa". "Kraków" alone
                // has no first word with a digit, so the whole line is the city.
                var match = PostCodeAndCity().Match(second);
                result = match.Success
                    ? result with { PostCode = match.Groups["code"].Value, City = match.Groups["city"].Value }
                    : result with { City = second };
            }

            // The GLN goes back to the caller, which decides its use.
            return (result, Text(element, "GLN"));
        }

        private DateOnly? DueDate()
        {
            var terms = _fa.Element(Ns + "Platnosc")?.Elements(Ns + "TerminPlatnosci").ToList() ?? new List<XElement>();
            if (terms.Count > 1 || terms.Any(t => t.Element(Ns + "TerminOpis") != null))
            {
                Unread("Platnosc/TerminPlatnosci", "dueDate", "Further due dates, or a due date described as a period.");
            }

            // The first term that holds a valid date is used.
            return terms.Select(t => Date(t, "Termin")).FirstOrDefault(d => d.HasValue);
        }

        // The payment means, the bank accounts and the remittance information; the
        // payment elements the model does not carry are recorded.
        private PaymentInstructions? Payment(string? remittance)
        {
            var payment = _fa.Element(Ns + "Platnosc");
            if (payment is null)
            {
                // A BT-83 remittance text with no Platnosc still gives payment instructions, with
                // an undefined means.
                return remittance is null
                    ? null
                    : new PaymentInstructions(PaymentMeansCode.NotDefined) { RemittanceInformation = remittance };
            }

            var accounts = payment.Elements(Ns + "RachunekBankowy").Select(a =>
            {
                // Recorded once for each account that carries the mark.
                if (a.Element(Ns + "RachunekWlasnyBanku") != null)
                {
                    // The mark of a bank's own account; the account is read, the mark
                    // is recorded.
                    Unread("Platnosc/RachunekBankowy/RachunekWlasnyBanku",
                        "payment.creditTransfers", "The mark of a bank's own account.");
                }

                return new CreditTransfer(Text(a, "NrRB") ?? string.Empty,
                    Text(a, "OpisRachunku"),
                    Text(a, "SWIFT"));
            }).ToList();
            foreach (var name in new[] { "Zaplacono", "ZnacznikZaplatyCzesciowej", "RachunekBankowyFaktora",
                                         "Skonto", "LinkDoPlatnosci", "IPKSeF" })
            {
                if (payment.Element(Ns + name) is not null)
                {
                    Unread("Platnosc/" + name, "payment", $"The payment element {name}.");
                }
            }

            // Codes 3, 5 and 7 have no EN 16931 code and are kept as text; with no
            // code at all, a bank account makes it a credit transfer.
            var (code, extra) = Text(payment, "FormaPlatnosci") switch
            {
                "1" => (PaymentMeansCode.Cash, (string?)null),
                "2" => (PaymentMeansCode.BankCard, (string?)null),
                "3" => (PaymentMeansCode.NotDefined, "Bon"),
                "4" => (PaymentMeansCode.Cheque, (string?)null),
                "5" => (PaymentMeansCode.NotDefined, "Kredyt"),
                "6" => (PaymentMeansCode.CreditTransfer, (string?)null),
                "7" => (PaymentMeansCode.NotDefined, "Mobilna"),
                _ => payment.Element(Ns + "PlatnoscInna") != null
                    ? (PaymentMeansCode.NotDefined, Text(payment, "OpisPlatnosci"))
                    : (accounts.Count > 0 ? PaymentMeansCode.CreditTransfer : PaymentMeansCode.NotDefined, (string?)null)
            };

            // A number given as the other means' text is read as the means code itself.
            if (code == PaymentMeansCode.NotDefined && extra is { } text && int.TryParse(text,
                    NumberStyles.None, CultureInfo.InvariantCulture, out var number))
            {
                extra = null;
                code = (PaymentMeansCode)number;
            }

            // Null when Platnosc states no means, no other means, no account and no remittance.
            return payment.Element(Ns + "FormaPlatnosci") == null && payment.Element(Ns + "PlatnoscInna") == null
                   && accounts.Count == 0 && remittance == null
                ? null
                : new PaymentInstructions(code)
                {
                    MeansText = extra,
                    CreditTransfers = accounts,
                    RemittanceInformation = remittance
                };
        }

        // When the file's sums differ from those the lines give, the file's totals
        // and VAT breakdown are kept as stated.
        private Invoice WithStatedTotals(Invoice invoice, decimal sign, decimal total, decimal? payable)
        {
            var polishBuyer = KsefFa3Mapping.Nip(invoice.Buyer) is not null;
            // The writer's sums depend on whether the buyer has a NIP, so the same flag is passed
            // here.
            var calculated = KsefFa3Writer.Sums(invoice, polishBuyer);
            var file = new Dictionary<string, (decimal Net, decimal Vat)>(StringComparer.Ordinal);
            foreach (var group in KsefFa3Mapping.Groups)
            {
                var groupNet = Number(_fa, "P_13_" + group);
                var vat = Number(_fa, "P_14_" + group);
                if (groupNet != null || vat != null)
                {
                    // A group is kept when either of its sums is stated, and the missing one is
                    // read as 0. Both sums are signed.
                    file[group] = (sign * (groupNet ?? 0), sign * (vat ?? 0));
                }
            }

            // The stated figures are kept only when something differs. That can be a group present
            // on one side only, a net or VAT sum, the total, or the payable amount when the file
            // states one.
            if (file.Count == calculated.Count
                && file.All(s => calculated.TryGetValue(s.Key, out var c) && c.Net == s.Value.Net && c.Vat == s.Value.Vat)
                && invoice.Totals.TaxInclusive == sign * total
                && (payable == null || invoice.Totals.Payable == payable))
            {
                return invoice;
            }

            // Categories: the rate breakdown listed in the groups' order; exempt entries
            // keep their stated reason, an OSS entry (P_13_5) its rate.
            var breakdown = new List<VatBreakdown>();
            VatBreakdown? ossEntry = null;
            // The dictionary was filled in the order of KsefFa3Mapping.Groups, so the breakdown
            // follows that order.
            foreach (var (group, s) in file)
            {
                if (group == "5")
                {
                    // OSS: an entry at the OSS lines' rate, joined below to a
                    // standard-rated entry of the same rate.
                    var rate = OssRate(invoice, s.Net, s.Vat);
                    // The rate is checked against Polish rate codes only when one is known.
                    if (rate is { } ossRate && KsefFa3Mapping.RateCode(
                            VatCategoryCode.StandardRate, ossRate, polishBuyer) is not null)
                    {
                        Unread("P_13_5, P_14_5", "vatBreakdown",
                            $"The OSS sums do not match the lines, and their rate {ossRate.ToString(CultureInfo.InvariantCulture)} is also a Polish rate ({KsefFa3Mapping.RateCode(VatCategoryCode.StandardRate, ossRate, polishBuyer)}): the stated breakdown adds them to the standard-rated entry of that rate, so a rewrite declares them as domestic VAT.");
                    }
                    else if (KsefFa3Mapping.OssIds(invoice.Poland).Count == 0)
                    {
                        Unread("P_13_5, P_14_5", "vatBreakdown",
                            "The OSS sums do not match the lines, and no line is an OSS line (P_12_XII): the stated breakdown keeps them, but a rewrite cannot put them back into P_13_5.");
                    }
                    // The rate is null when the OSS lines give no single rate and the OSS net sum
                    // is 0.
                    ossEntry = new VatBreakdown(VatCategoryCode.StandardRate, rate, s.Net, s.Vat, null, null);
                }
                else if (group == "11")
                {
                    // A margin group with no margin scheme is recorded, then kept as an exempt
                    // entry.
                    if ((invoice.Poland?.MarginScheme ?? PolandMarginScheme.None) == PolandMarginScheme.None)
                    {
                        Unread("P_13_11", "vatBreakdown",
                            "The margin sum does not match the lines, and the file marks no margin scheme: the stated breakdown keeps it as an exempt entry, so a rewrite writes it as an exempt sum (P_13_7).");
                    }

                    breakdown.Add(new VatBreakdown(VatCategoryCode.Exempt, 0, s.Net, s.Vat,
                        KsefFa3Mapping.MarginText(invoice.Poland?.MarginScheme ?? PolandMarginScheme.None),
                        KsefFa3Mapping.MarginCode(invoice.Poland?.MarginScheme ?? PolandMarginScheme.None)));
                }
                else
                {
                    var category = KsefFa3Mapping.CategoryOfGroup(group);
                    if (category is not null)
                    {
                        var rate = category.Rate;
                        if (category.Code == VatCategoryCode.StandardRate)
                        {
                            // A standard-rated group takes the rate of its lines, else
                            // the rate its sums state, else the group's own.
                            rate = invoice.Lines
                                .Select(l => l.Vat)
                                .FirstOrDefault(v => v.Code == VatCategoryCode.StandardRate
                                                     && KsefFa3Mapping.RateCode(v, polishBuyer) is { } code
                                                     && KsefFa3Mapping.Group(code) == group)?.Rate
                                   ?? KsefFa3Mapping.RateOfGroup(group, s.Net, s.Vat)
                                   ?? rate;
                        }

                        breakdown.Add(new VatBreakdown(
                            category.Code, rate, s.Net, s.Vat, category.ExemptionReason, category.ExemptionReasonCode));
                    }
                }
            }

            if (ossEntry is not null)
            {
                // The OSS entry joins a standard-rated entry of the same rate, if
                // there is one.
                var existing = breakdown.FindIndex(b => b.Category == ossEntry.Category
                                                        && b.Rate == ossEntry.Rate
                                                        && b.ExemptionReasonCode == null);
                if (existing >= 0)
                {
                    breakdown[existing] = breakdown[existing] with
                    {
                        TaxableAmount = breakdown[existing].TaxableAmount + ossEntry.TaxableAmount,
                        TaxAmount = breakdown[existing].TaxAmount + ossEntry.TaxAmount
                    };
                }
                else
                {
                    breakdown.Add(ossEntry);
                }
            }

            var net = file.Values.Sum(s => s.Net);
            var vatSum = file.Values.Sum(s => s.Vat);
            var statedTotal = sign * total;
            var totals = new InvoiceTotals(
                net, 0, 0, net, vatSum,
                statedTotal, invoice.PrepaidAmount, invoice.RoundingAmount,
                payable ?? (statedTotal - invoice.PrepaidAmount + invoice.RoundingAmount
                            + invoice.FinancialAdjustments.Sum(a => a.Amount)));
            return invoice with { StatedTotals = totals, StatedVatBreakdown = breakdown };
        }

        // The OSS rate of a transaction: the single rate of its OSS lines (P_12_XII),
        // or the rate the sums state (P_14_5 * 100 / P_13_5). Null when the lines give
        // no single rate and the net sum is 0.
        private static decimal? OssRate(Invoice invoice, decimal net, decimal vat)
        {
            var oss = KsefFa3Mapping.OssIds(invoice.Poland);
            var rates = invoice.Lines
                .Where(l => l.IsCounted && KsefFa3Mapping.IsOssLine(l, oss))
                .Select(l => l.Vat.Rate).Distinct().ToList();
            if (rates is { Count: 1 } && rates[0] is { } rate)
            {
                return rate;
            }

            // Net 200 and VAT 46 give 46 × 100 / 200 = 23.00, rounded to 2 places, half away from
            // zero. Only lines that are counted and are OSS lines are looked at, and two or more
            // distinct rates fall back to the sums.
            return net != 0 ? Math.Round(vat * 100 / net, 2, MidpointRounding.AwayFromZero) : null;
        }

        private void ReportUnread()
        {
            // Invoice-level transaction conditions the FA(3) details do not carry: read,
            // recorded, never carried back on a rewrite.
            if (_fa.Element(Ns + "WarunkiTransakcji") is { } conditions)
            {
                foreach (var name in new[] { "NrPartiiTowaru", "WarunkiDostawy", "KursUmowny",
                                             "Transport", "PodmiotPosredniczacy" })
                {
                    if (conditions.Element(Ns + name) != null)
                    {
                        Unread("WarunkiTransakcji/" + name, string.Empty, $"The transaction element {name}.");
                    }
                }

                // Only the first contract number is read, so further ones are recorded.
                if (conditions.Elements(Ns + "Umowy").Count() > 1
                    || conditions.Descendants(Ns + "DataUmowy").Any()
                    || conditions.Descendants(Ns + "DataZamowienia").Any())
                {
                    Unread("WarunkiTransakcji/Umowy, Zamowienia", string.Empty,
                        "Further contracts, or the dates of contracts and orders.");
                }
            }
        }

        private static string? Text(XElement? parent, string name)
        {
            // The value is trimmed, and empty or whitespace-only content counts as absent.
            var value = parent?.Element(Ns + name)?.Value.Trim();
            return value is { Length: > 0 } ? value : null;
        }

        private static decimal? Number(XElement parent, string name)
            => decimal.TryParse(Text(parent, name), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out var value) ? value : null;

        private static DateOnly? Date(XElement parent, string name)
            => DateOnly.TryParseExact(Text(parent, name), "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var value) ? value : null;

        private static List<PolandAttachmentEntry> AttachmentEntries(XElement parent, string name, string key, string value)
            => parent.Elements(Ns + name).Select(e => new PolandAttachmentEntry(e.Element(Ns + key)?.Value ?? string.Empty,
                e.Element(Ns + value)?.Value ?? string.Empty)).ToList();
    }
}
