using System.Globalization;
using System.Text;

namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// The FatturaPA &lt;-&gt; invoice model mapping rules: the code tables used by both directions and
/// the invoice and line terms that are carried as text.
/// </summary>
internal static class FatturaPAMapping
{
    /// <summary>Maximum length of one <c>Causale</c> text.</summary>
    public const int MaxCausale = 200;

    /// <summary>Maximum length of one line text chunk.</summary>
    public const int MaxLineText = 60;

    /// <summary>The <c>CodiceTipo</c> of a seller's item code.</summary>
    public const string SellerItemType = "Codice Art. fornitore";

    /// <summary>The <c>CodiceTipo</c> of a buyer's item code.</summary>
    public const string BuyerItemType = "Codice Art. cliente";

    /// <summary>The recipient code used when no code has been assigned.</summary>
    public const string NoRecipientCode = "0000000";

    /// <summary>The fixed default for a foreign recipient with no code.</summary>
    public const string ForeignRecipientCode = "XXXXXXX";

    /// <summary>The scheme under which a recipient code is carried.</summary>
    public const string RecipientCodeScheme = "0205";

    /// <summary>The scheme of an IPA code.</summary>
    public const string IpaScheme = "0201";

    /// <summary>The scheme of a PEC address.</summary>
    public const string PecScheme = "0202";

    // --- Value tables -------------------------------------------------------

    /// <summary>The invoice-level terms carried as text.</summary>
    public static readonly IReadOnlyList<TextTerm<Invoice>> InvoiceTerms =
    [
        new TextTerm<Invoice>("BT-10",
            i => i.BuyerReference, (i, v) => i with { BuyerReference = v }),
        new TextTerm<Invoice>("BT-11",
            i => i.ProjectReference, (i, v) => i with { ProjectReference = v }),
        new TextTerm<Invoice>("BT-14",
            i => i.SalesOrderReference, (i, v) => i with { SalesOrderReference = v }),
        new TextTerm<Invoice>("BT-17", i => i.TenderOrLotReference, (i, v) => i with { TenderOrLotReference = v }),
        new TextTerm<Invoice>("BT-18", i => i.InvoicedObject?.Value, (i, v) => i with { InvoicedObject = new ObjectIdentifier(v, i.InvoicedObject?.Scheme) }),
        new TextTerm<Invoice>("BT-19", i => i.BuyerAccountingReference, (i, v) => i with { BuyerAccountingReference = v }),
        new TextTerm<Invoice>("BT-23", i => i.BusinessProcess, (i, v) => i with { BusinessProcess = v }),
        new TextTerm<Invoice>("BT-6", i => i.TaxCurrency, (i, v) => i with { TaxCurrency = v }),
        new TextTerm<Invoice>("BT-111", i => Amount(i.VatTotalInTaxCurrency), (i, v) => i with { VatTotalInTaxCurrency = ParseDecimal(v) }),
        new TextTerm<Invoice>("BT-7", i => Date(i.TaxPointDate), (i, v) => i with { TaxPointDate = ParseDate(v) }),
        new TextTerm<Invoice>("BT-73", i => Date(i.Period?.Start), (i, v) => i with { Period = new InvoicePeriod(ParseDate(v), i.Period?.End) }),
        new TextTerm<Invoice>("BT-74", i => Date(i.Period?.End), (i, v) => i with { Period = new InvoicePeriod(i.Period?.Start, ParseDate(v)) }),
        new TextTerm<Invoice>("BT-28",
            i => i.Seller.TradingName, (i, v) => i with { Seller = i.Seller with { TradingName = v } }),
        new TextTerm<Invoice>("BT-29",
            i => i.Seller.Identifier?.Value,
            (i, v) => i with { Seller = i.Seller with { Identifier = new PartyIdentifier(v, i.Seller.Identifier?.Scheme) } }),
        new TextTerm<Invoice>("BT-29-1",
            i => i.Seller.Identifier?.Scheme,
            (i, v) => i with { Seller = i.Seller with { Identifier = i.Seller.Identifier is { } id ? id with { Scheme = v } : null } }),
        new TextTerm<Invoice>("BT-33",
            i => i.Seller.AdditionalLegalInfo, (i, v) => i with { Seller = i.Seller with { AdditionalLegalInfo = v } }),
        new TextTerm<Invoice>("BT-41",
            i => i.Seller.Contact?.Name, (i, v) => i with { Seller = i.Seller with { Contact = (i.Seller.Contact ?? new Contact(null, null, null)) with { Name = v } } }),
        new TextTerm<Invoice>("BT-45", i => i.Buyer.TradingName, (i, v) => i with { Buyer = i.Buyer with { TradingName = v } }),
        new TextTerm<Invoice>("BT-46", i => i.Buyer.Identifier?.Value, (i, v) => i with { Buyer = i.Buyer with { Identifier = new PartyIdentifier(v, i.Buyer.Identifier?.Scheme) } }),
        new TextTerm<Invoice>("BT-46-1", i => i.Buyer.Identifier?.Scheme, (i, v) => i with { Buyer = i.Buyer with { Identifier = i.Buyer.Identifier is { } id ? id with { Scheme = v } : null } }),
        new TextTerm<Invoice>("BT-47", i => i.Buyer.LegalRegistrationId?.Value, (i, v) => i with { Buyer = i.Buyer with { LegalRegistrationId = new PartyIdentifier(v, i.Buyer.LegalRegistrationId?.Scheme) } }),
        new TextTerm<Invoice>("BT-56", i => i.Buyer.Contact?.Name, (i, v) => i with { Buyer = i.Buyer with { Contact = (i.Buyer.Contact ?? new Contact(null, null, null)) with { Name = v } } }),
        new TextTerm<Invoice>("BT-57", i => i.Buyer.Contact?.Phone, (i, v) => i with { Buyer = i.Buyer with { Contact = (i.Buyer.Contact ?? new Contact(null, null, null)) with { Phone = v } } }),
        new TextTerm<Invoice>("BT-58", i => i.Buyer.Contact?.Email, (i, v) => i with { Buyer = i.Buyer with { Contact = (i.Buyer.Contact ?? new Contact(null, null, null)) with { Email = v } } }),
        new TextTerm<Invoice>("BT-70", i => i.DeliverTo?.Name, (i, v) => i with { DeliverTo = (i.DeliverTo ?? new DeliveryParty()) with { Name = v } }),
        new TextTerm<Invoice>("BT-71", i => i.DeliverTo?.LocationId?.Value, (i, v) => i with { DeliverTo = (i.DeliverTo ?? new DeliveryParty()) with { LocationId = new PartyIdentifier(v, i.DeliverTo?.LocationId?.Scheme) } }),
        new TextTerm<Invoice>("BT-71-1", i => i.DeliverTo?.LocationId?.Scheme, (i, v) => i with { DeliverTo = i.DeliverTo is { } d && d.LocationId is { } lid ? d with { LocationId = lid with { Scheme = v } } : i.DeliverTo }),
        new TextTerm<Invoice>("BT-82", i => i.Payment?.MeansText, (i, v) => i with { Payment = i.Payment is { } p ? p with { MeansText = v } : null }),
        new TextTerm<Invoice>("BT-85", i => i.Payment is { CreditTransfers.Count: > 0 } p ? p.CreditTransfers[0].AccountName : null,
            (i, v) => i with { Payment = WithFirstTransfer(i.Payment, t => t with { AccountName = v }) }),
        new TextTerm<Invoice>("BT-89", i => i.Payment?.DirectDebit?.MandateReference,
            (i, v) => i with { Payment = WithDebit(i.Payment, d => d with { MandateReference = v }) }),
        new TextTerm<Invoice>("BT-90", i => i.Payment?.DirectDebit?.CreditorId,
            (i, v) => i with { Payment = WithDebit(i.Payment, d => d with { CreditorId = v }) }),
        new TextTerm<Invoice>("BT-91", i => i.Payment?.DirectDebit?.DebitedAccountId,
            (i, v) => i with { Payment = WithDebit(i.Payment, d => d with { DebitedAccountId = v }) }),
    ];

    /// <summary>
    /// The invoice-level terms carried as lists. Where the model has a primary field, the first
    /// value goes there and the rest to the additional ones.
    /// </summary>
    public static readonly IReadOnlyList<ListTerm<Invoice>> InvoiceLists =
    [
        new ListTerm<Invoice>("BT-16",
            i => Values(i.DespatchAdviceReference, i.AdditionalDespatchAdviceReferences),
            (i, v) => i with
            {
                DespatchAdviceReference = v.Count > 0 ? v[0] : null,
                AdditionalDespatchAdviceReferences = [.. v.Skip(1)],
            }),
        new ListTerm<Invoice>("BT-20",
            i => Values(i.PaymentTerms, i.AdditionalPaymentTerms),
            (i, v) => i with
            {
                PaymentTerms = v.Count > 0 ? v[0] : null,
                AdditionalPaymentTerms = [.. v.Skip(1)],
            }),
        new ListTerm<Invoice>("BT-10-n",
            i => i.AdditionalBuyerReferences, (i, v) => i with { AdditionalBuyerReferences = v }),
        new ListTerm<Invoice>("BT-15-n",
            i => i.AdditionalReceivingAdviceReferences, (i, v) => i with { AdditionalReceivingAdviceReferences = v }),
    ];

    /// <summary>The line terms carried as text.</summary>
    public static readonly IReadOnlyList<TextTerm<InvoiceLine>> LineTerms =
    [
        new TextTerm<InvoiceLine>("BT-127",
            l => l.Note, (l, v) => l with { Note = v }),
        new TextTerm<InvoiceLine>("BT-128",
            l => l.ObjectIdentifier?.Value,
            (l, v) => l with { ObjectIdentifier = new ObjectIdentifier(v, l.ObjectIdentifier?.Scheme) }),
        new TextTerm<InvoiceLine>("BT-128-1",
            l => l.ObjectIdentifier?.Scheme,
            (l, v) => l with { ObjectIdentifier = l.ObjectIdentifier is { } o ? o with { Scheme = v } : null }),
        new TextTerm<InvoiceLine>("BT-132",
            l => l.OrderLineReference, (l, v) => l with { OrderLineReference = v }),
        new TextTerm<InvoiceLine>("BT-133",
            l => l.BuyerAccountingReference, (l, v) => l with { BuyerAccountingReference = v }),
        new TextTerm<InvoiceLine>("BT-154", l => l.Description, (l, v) => l with { Description = v }),
        new TextTerm<InvoiceLine>("BT-157-1",
            l => l.StandardItemId is { Scheme: { } s } && !IsSchemeCode(s) ? s : null,
            (l, v) => l with { StandardItemId = l.StandardItemId is { } i ? i with { Scheme = v } : null }),
        new TextTerm<InvoiceLine>("BT-159", l => l.OriginCountry, (l, v) => l with { OriginCountry = v }),
        new TextTerm<InvoiceLine>("BT-148", l => Amount(l.GrossPrice), (l, v) => l with { GrossPrice = ParseDecimal(v) }),
        new TextTerm<InvoiceLine>("BT-147", l => Amount(l.PriceDiscount), (l, v) => l with { PriceDiscount = ParseDecimal(v) }),
        new TextTerm<InvoiceLine>("BT-149", l => Amount(l.BaseQuantity), (l, v) => l with { BaseQuantity = ParseDecimal(v) }),
        new TextTerm<InvoiceLine>("BT-72", l => Date(l.DeliveryDate), (l, v) => l with { DeliveryDate = ParseDate(v) }),
    ];

    // --- Conversion helpers -------------------------------------------------

    /// <summary>
    /// Whether a code has the form of a <c>NaturaOperazione</c>: N1 to N7, optionally followed by
    /// a dot and one digit.
    /// </summary>
    public static bool IsNature(string? code) =>
        code is { Length: 2 or 4 } && code[0] == 'N' && code[1] is >= '1' and <= '7'
        && (code.Length == 2 || (code[2] == '.' && char.IsAsciiDigit(code[3])));

    /// <summary>
    /// The <c>NaturaOperazione</c> under which a category is written: none for standard-rated and
    /// split-payment categories, the recorded exemption reason when it already is a nature, and
    /// otherwise the fixed assignment from <see cref="Natures"/>.
    /// </summary>
    public static string? Nature(VatCategory vat)
    {
        // Standard-rated and split-payment categories are checked first, so they never carry a
        // nature, even when their exemption reason looks like one.
        if (vat.Code is VatCategoryCode.StandardRate or VatCategoryCode.SplitPayment) return null;
        // An exemption reason that already has the form of a nature wins over the fixed table.
        // This keeps sub-natures through a round trip: FromNature("N3.5") gives (ZeroRated,
        // "N3.5"), and this line writes "N3.5" back instead of the table's "N3.6".
        if (IsNature(vat.ExemptionReasonCode)) return vat.ExemptionReasonCode;
        // Each category has at most one row, so the first match is the only match.
        foreach (var (category, nature, _) in Natures)
            if (category == vat.Code) return nature;
        // Any other category that reaches here has no nature.
        return null;
    }

    /// <summary>
    /// The fixed nature of each category that carries one, with the exemption reason that nature
    /// maps back to.
    /// </summary>
    private static readonly (VatCategoryCode Category, string Nature, string? Exemption)[] Natures =
    [
        (VatCategoryCode.ZeroRated, "N3.6", null), (VatCategoryCode.Exempt, "N4", null),
        (VatCategoryCode.ReverseCharge, "N6.9", "VATEX-EU-AE"), (VatCategoryCode.IntraCommunity, "N3.2", "VATEX-EU-IC"),
        (VatCategoryCode.Export, "N3.1", "VATEX-EU-G"), (VatCategoryCode.OutsideScope, "N2.2", "VATEX-EU-O"),
    ];

    /// <summary>
    /// Maps a nature back to its category by syntax. The exemption reason is the table's reason when
    /// the nature is the category's fixed one, and the nature itself otherwise.
    /// </summary>
    public static (VatCategoryCode Category, string? ExemptionReasonCode) FromNature(string nature)
    {
        // Arm order matters. The exact "N3.1" and "N3.2" arms must stay above the "N3" prefix arm,
        // or they would map to ZeroRated. The input is not checked for nature syntax, and any text
        // matched by no arm maps to OutsideScope.
        var category = nature switch
        {
            "N1" or "N2" or "N7" => VatCategoryCode.OutsideScope,
            _ when nature.StartsWith("N2.", StringComparison.Ordinal) => VatCategoryCode.OutsideScope,
            "N3.1" => VatCategoryCode.Export,
            "N3.2" => VatCategoryCode.IntraCommunity,
            _ when nature.StartsWith("N3", StringComparison.Ordinal) => VatCategoryCode.ZeroRated,
            "N4" or "N5" => VatCategoryCode.Exempt,
            _ when nature.StartsWith("N6", StringComparison.Ordinal) => VatCategoryCode.ReverseCharge,
            _ => VatCategoryCode.OutsideScope
        };
        // Every category the switch can yield has a row here. When the nature is that category's
        // fixed one, the table's reason is returned, which may be null. For example, "N6.9" gives
        // (ReverseCharge, "VATEX-EU-AE") and "N4" gives (Exempt, null). Otherwise the nature
        // itself becomes the reason: "N6.1" gives (ReverseCharge, "N6.1"), which Nature writes
        // back unchanged.
        foreach (var (cat, nat, textReason) in Natures)
            if (cat == category)
                return (category, nat == nature ? textReason : nature);

        // Only a category with no table row reaches this line.
        return (category, nature);
    }

    /// <summary>The <c>MP</c> token under which a <see cref="PaymentMeansCode"/> is written, or <c>null</c>.</summary>
    public static string? Method(PaymentMeansCode code)
    {
        // The first row whose main code or aliases contain the code wins. A code in no row, such
        // as NotDefined, is not written.
        foreach (var (token, candidate, codes) in Methods)
            if (candidate == code || codes.Contains(code)) return token;
        // A null result means no MP token exists for this code.
        return null;
    }

    /// <summary>The inverse of <see cref="Method"/>.</summary>
    public static PaymentMeansCode MeansCode(string method)
    {
        // Tokens are compared ordinally and case-sensitively, so "mp05" does not match.
        foreach (var (token, code, _) in Methods)
            if (token == method) return code;
        // An unknown token, or one whose code has no row, reads back as NotDefined rather than
        // failing.
        return PaymentMeansCode.NotDefined;
    }

    /// <summary>The <c>Formato</c> tokens of attachments and their media types.</summary>
    private static readonly (string Token, string Mime)[] AttachmentFormats =
    [
        ("PDF", "application/pdf"), ("PNG", "image/png"), ("JPG", "image/jpeg"),
        ("CSV", "text/csv"), ("XLSX", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"),
        ("ODS", "application/vnd.oasis.opendocument.spreadsheet"),
    ];

    /// <returns>The <c>Formato</c> token for a recorded media type, or <c>null</c> when the
    /// list does not name it.</returns>
    public static string? AttachmentFormat(string? mime)
    {
        // Media types are matched case-insensitively, and a null media type never matches.
        foreach (var (token, candidate) in AttachmentFormats)
            if (string.Equals(candidate, mime, StringComparison.OrdinalIgnoreCase)) return token;
        // Media types outside the list get no Formato token.
        return null;
    }

    /// <returns>The media type for a <c>Formato</c> token, or <c>null</c>.</returns>
    public static string? AttachmentMime(string? format)
    {
        // Tokens match case-insensitively, but the "JPEG" spelling is accepted only in upper case
        // because it uses ==. In the other direction, image/jpeg is always written as "JPG".
        foreach (var (token, candidate) in AttachmentFormats)
            if (string.Equals(token, format, StringComparison.OrdinalIgnoreCase)
                || format == "JPEG" && token == "JPG")
                return candidate;
        // Unknown formats, and a null format, give no media type.
        return null;
    }

    /// <summary>
    /// The first column is what MeansCode returns. Aliases only affect writing, so CreditTransfer
    /// is written as MP05 and reads back as SepaCreditTransfer. A code listed in two rows would be
    /// written with the earlier row's token.
    /// </summary>
    private static readonly (string Token, PaymentMeansCode Code, PaymentMeansCode[] Aliases)[] Methods =
    [
        ("MP01", PaymentMeansCode.Cash, []),
        ("MP02", PaymentMeansCode.Cheque, []),
        ("MP05", PaymentMeansCode.SepaCreditTransfer, [PaymentMeansCode.CreditTransfer,
            PaymentMeansCode.PaymentToBankAccount]),
        ("MP08", PaymentMeansCode.BankCard, [PaymentMeansCode.CreditCard, PaymentMeansCode.DebitCard]),
        ("MP19", PaymentMeansCode.SepaDirectDebit, []),
        ("MP09", PaymentMeansCode.DirectDebit, []),
    ];

    /// <summary>Whether a scheme is a four-digit code.</summary>
    public static bool IsSchemeCode(string scheme) => scheme.Length == 4 && scheme.All(char.IsAsciiDigit);

    // --- Shared rules -----------------------------------------------------

    /// <summary>Whether every character of the text lies within ISO-8859-1.</summary>
    public static bool IsLatin(string text)
    {
        // This tests UTF-16 code units, so any character outside the Basic Multilingual Plane
        // fails, because its surrogates are above 255. Empty text passes.
        foreach (var c in text)
            if (c > 255) return false;
        // Every code unit lies in 0 to 255.
        return true;
    }

    /// <summary>
    /// Splits text into chunks of at most <paramref name="size"/> characters. Concatenating the
    /// chunks with <see cref="Join"/> gives the text back.
    /// </summary>
    public static IEnumerable<string> Chunks(string text, int size)
    {
        // The size must be positive. With zero the loop never advances and yields empty strings
        // forever, and a negative size makes Substring throw. Empty text yields no chunks.
        // Splitting is by UTF-16 code unit, so a surrogate pair may straddle two chunks. For
        // example, 130 characters at size 60 give chunks of 60, 60 and 10.
        for (var i = 0; i < text.Length; i += size)
            yield return text.Substring(i, Math.Min(size, text.Length - i));
    }

    /// <summary>Concatenates the chunks in order.</summary>
    public static string Join(IEnumerable<string> chunks)
    {
        // No separator is inserted, so chunks must be joined exactly as split, untrimmed. An empty
        // sequence gives the empty string.
        var sb = new StringBuilder();
        foreach (var chunk in chunks) sb.Append(chunk);
        return sb.ToString();
    }

    /// <summary>Amount formatting with exactly two decimals.</summary>
    public static string Amount2(decimal value) => value.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Unit-price/quantity formatting: rounded to at most eight decimals, at least two shown.
    /// </summary>
    public static string Amount8(decimal value) =>
        Math.Round(value, 8, MidpointRounding.AwayFromZero).ToString("0.00######", CultureInfo.InvariantCulture);

    /// <summary>Invariant-culture formatting of an optional amount.</summary>
    public static string? Amount(decimal? value) => value?.ToString(CultureInfo.InvariantCulture);

    /// <summary>ISO 8601 date.</summary>
    public static string? Date(DateOnly? value) => value?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>Parses a mapped amount back, null on malformed text.</summary>
    public static decimal? ParseDecimal(string? text) =>
        decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var value) ? value : null;

    /// <summary>Parses a mapped date back, null on malformed text.</summary>
    public static DateOnly? ParseDate(string? text) =>
        text is not null && text.Length >= 10 && DateOnly.TryParseExact(text[..10], "yyyy-MM-dd",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var value) ? value : null;

    /// <summary>The primary value, when present, followed by the additional ones.</summary>
    public static IReadOnlyList<string> Values(string? first, IReadOnlyList<string> more) =>
        first is null ? more : [first, .. more];

    /// <summary>Applies a change to the first credit transfer; the other transfers are kept as they are.</summary>
    private static PaymentInstructions? WithFirstTransfer(PaymentInstructions? payment, Func<CreditTransfer, CreditTransfer> change) =>
        payment is not { CreditTransfers.Count: > 0 } ? payment
            : payment with { CreditTransfers = [change(payment.CreditTransfers[0]), .. payment.CreditTransfers.Skip(1)] };

    /// <summary>Applies a change to the direct debit, creating it when absent.</summary>
    private static PaymentInstructions? WithDebit(PaymentInstructions? payment, Func<DirectDebit, DirectDebit> change) =>
        payment is null ? null : payment with { DirectDebit = change(payment.DirectDebit ?? new DirectDebit(null, null, null)) };
}
