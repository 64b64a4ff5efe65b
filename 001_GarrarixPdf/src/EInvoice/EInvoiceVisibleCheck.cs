/*
 * Compares the text a hybrid e-invoice PDF shows with the values of its structured invoice, field
 * by field. The fields are the invoice number, issue date, net, VAT and gross totals, due date,
 * seller, buyer and IBANs. ReadText extracts each page in positional and in content order and
 * joins both readings into one string, and it also keeps the positional words of each line as rows
 * for column layouts. Compare wraps that text in a PageText with line, flat, squeezed and
 * IBAN-masked views, and each Check method searches them. When a value is not found, ReadAtLabels
 * reads what follows the field's labels to tell a Mismatch from a Missing value. CheckReceivedCore
 * first reads only the text a viewer draws and reads everything only when a field fails, marking
 * such fields Hidden, and it adds warnings from hidden-text findings and from annotations.
 */
using System.Buffers;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Garrarix.Pdf.Document;
using Garrarix.Pdf.Extract;
using Garrarix.Pdf.Licensing;
using Garrarix.Pdf.Parsing;

namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// Checks whether the visible PDF text of a hybrid e-invoice agrees with the structured XML.
/// This is a plausibility check of the text embedded in the PDF. It cannot catch content that a
/// PDF viewer does not show on its own, for example with an optional content group.
/// </summary>
[LicensedFeature(LicensedFeature.EInvoicing)]
public static partial class EInvoiceVisibleCheck
{
    /// <summary>
    /// German month names, indexed by month minus one in DateForms for forms such as "5. März
    /// 2024".
    /// </summary>
    private static readonly string[] MonthsDe =
    [
        "Januar", "Februar", "März", "April", "Mai", "Juni",
        "Juli", "August", "September", "Oktober", "November", "Dezember"
    ];

    /// <summary>
    /// English month names. DateForms uses them whole and cut to their first three letters, as in
    /// "5 Mar 2024" and "Mar 5, 2024".
    /// </summary>
    private static readonly string[] MonthsEn =
    [
        "January", "February", "March", "April", "May", "June",
        "July", "August", "September", "October", "November", "December"
    ];

    /// <summary>
    /// French month names in lower case. CheckDate compares case-blind, so a capitalised month
    /// still matches.
    /// </summary>
    private static readonly string[] MonthsFr =
    [
        "janvier", "février", "mars", "avril", "mai", "juin",
        "juillet", "août", "septembre", "octobre", "novembre", "décembre"
    ];

    // The labels a field is printed with, longer forms before the shorter ones they contain.
    private static readonly Dictionary<VisibleField, string[]> Labels = new()
    {
        [VisibleField.InvoiceNumber] =
        [
            "Rechnungsnummer", "Rechnungs-Nr.", "Rechnungs-Nr", "Rechnung Nr.", "Rechnung Nr",
            "Invoice number", "Invoice no.", "Invoice No", "Numéro de facture", "Facture n°",
            "Gutschrift", "Credit note", "Rechnung", "Invoice", "Facture"
        ],
        [VisibleField.IssueDate] =
        [
            "Rechnungsdatum", "Invoice date", "Date de facture", "Belegdatum", "Datum", "Date"
        ],
        [VisibleField.DueDate] =
        [
            "Fälligkeitsdatum", "Zahlbar bis", "Fälligkeit", "Fällig am", "Fällig", "Due date",
            "Payable by", "Date d'échéance", "Échéance", "Due"
        ],
        [VisibleField.NetTotal] =
        [
            "Gesamtbetrag netto", "Summe netto", "Nettobetrag", "Total net", "Total HT",
            "Subtotal", "Netto", "Net"
        ],
        [VisibleField.VatTotal] =
        [
            "Umsatzsteuer", "Mehrwertsteuer", "Total VAT", "Total TVA", "MwSt.", "MwSt",
            "USt.", "USt", "VAT", "TVA", "Tax"
        ],
        [VisibleField.GrossTotal] =
        [
            "Gesamtbetrag brutto", "Rechnungsbetrag", "Gesamtbetrag", "Bruttobetrag", "Zahlbetrag",
            "Amount due", "Grand total", "Total due", "Total TTC", "Brutto", "Gesamt", "Total"
        ],
        [VisibleField.Iban] = ["IBAN"]
    };

    // The further words a heading row of a totals block may hold.
    private static readonly string[] TotalsHeaderWords =
    [
        "Bemessungsgrundlage", "Zwischensumme", "Steuerbetrag", "Steuersatz", "Steuerbasis",
        "Steuer", "Nettowert", "Warenwert", "Endbetrag", "Beträge", "Betrag", "Summen",
        "Summe", "Satz", "Taxable", "Amounts", "Amount", "Rate", "Base", "imposable",
        "Montant", "Taux", "HT", "TTC"
    ];

    // The headings a field's column may carry besides its labels.
    private static readonly Dictionary<VisibleField, string[]> ColumnLabels = new()
    {
        [VisibleField.VatTotal] = ["Steuerbetrag", "Steuer"]
    };

    // Every word of a heading row, longest first.
    private static readonly string[] HeaderWords =
        Labels.Values.SelectMany(l => l).Concat(TotalsHeaderWords).Distinct(StringComparer.OrdinalIgnoreCase)
              .OrderByDescending(l => l.Length).ToArray();

    /// <summary>
    /// Only the labels that name a number explicitly. The bare titles "Gutschrift", "Credit note",
    /// "Rechnung", "Invoice" and "Facture" of Labels are left out, so CheckIdentifier's
    /// contradiction test reads values only after a real number label.
    /// </summary>
    private static readonly string[] NumberLabels =
        ["Rechnungsnummer", "Rechnungs-Nr.", "Rechnungs-Nr", "Rechnung Nr.", "Rechnung Nr", "Invoice number",
         "Invoice no.", "Invoice No", "Numéro de facture", "Facture n°"];

    /// <summary>
    /// The gross labels CheckGross reads when only the payable amount is printed. Labels such as
    /// "Zahlbetrag", "Amount due", "Total due", "Gesamt" and "Total" are left out, so only a figure
    /// at a label that names the gross itself turns the payable match into a mismatch.
    /// </summary>
    private static readonly string[] GrossLabels =
        ["Gesamtbetrag brutto", "Rechnungsbetrag", "Gesamtbetrag", "Bruttobetrag", "Grand total", "Total TTC", "Brutto"];

    /// <summary>
    /// A title from this list that starts a printed line marks the document as a credit note, and
    /// Compare then accepts amounts whatever their printed sign. "AVOIR" is compared
    /// case-sensitively and the others case-blind.
    /// </summary>
    private static readonly string[] CreditNoteTitles =
        ["Gutschrift", "Credit note", "Creditnote", "Facture d'avoir", "Avoir n°", "AVOIR"];

    // The currencies a signed amount keeps beside itself.
    private static readonly string[] Currencies = ["EUR", "CHF", "USD", "GBP", "€", "$", "£"];

    /// <summary>
    /// Extraction options for the first read of CheckReceivedCore, with hidden text excluded.
    /// </summary>
    private static readonly ExtractionOptions SeenText = new() { ExcludeHiddenText = true };

    // The characters of an IBAN word.
    private static readonly SearchValues<char> Alphanumerics = SearchValues.Create(
        "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz");

    // A zero amount can print without decimals, a German "0,-" is such a money sum.
    private static readonly string[] ZeroForms = ["0", "0,-", "0.-", "0,--", "0.--"];
    /// <summary>
    /// A lone dash stands for zero in ReadZero and ZeroCell. ReadZero accepts it only as the single
    /// token after a label.
    /// </summary>
    private static readonly string[] Dashes = ["-", "–", "—", "--"];

    /// <summary>The visible-check title in the given language.</summary>
    public static string FieldName(VisibleField field, EInvoiceReportLanguage language)
    {
        License.Require(LicensedFeature.EInvoicing);
        return FieldNameCore(field, language);
    }

    internal static string FieldNameCore(VisibleField field, EInvoiceReportLanguage language)
    {
        // An undefined value, such as an integer cast to VisibleField, is rejected here, because
        // its ToString would give a number rather than a field name for the text key.
        if (!Enum.IsDefined(field))
        {
            throw new ArgumentOutOfRangeException(nameof(field), field,
                "The value is not a defined visible field.");
        }
        // The text key is "visibleField" followed by the enum name, for example "visibleFieldIban"
        // for VisibleField.Iban.
        return EInvoiceRuleTexts.Label("visibleField" + field, language);
    }

    /// <summary>The header of the comparison table in the given language.</summary>
    public static string Title(EInvoiceReportLanguage language)
    {
        License.Require(LicensedFeature.EInvoicing);
        return EInvoiceRuleTexts.Label("visibleTitle", language);
    }

    /// <summary>Checks a hybrid e-invoice: the PDF must carry its XML, which the check reads itself.</summary>
    public static VisibleCheckResult Check(ReadOnlyMemory<byte> pdf, Invoice invoice)
    {
        License.Require(LicensedFeature.EInvoicing);
        // Only the invoice is null-checked. The bytes are a struct and go straight to
        // PdfDocument.Open, and the document is disposed once CheckCore has returned.
        ArgumentNullException.ThrowIfNull(invoice);
        using PdfDocument document = PdfDocument.Open(pdf);
        return CheckCore(document, invoice);
    }

    /// <summary>Checks a hybrid e-invoice: the PDF must carry its XML, which the check reads itself.</summary>
    public static VisibleCheckResult Check(PdfDocument document, Invoice invoice)
    {
        License.Require(LicensedFeature.EInvoicing);
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(invoice);
        return CheckCore(document, invoice);
    }

    /// <summary>Compares already extracted text with an invoice. Nothing is read from a PDF.</summary>
    public static VisibleCheckResult CheckText(string text, Invoice invoice)
    {
        License.Require(LicensedFeature.EInvoicing);
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(invoice);
        // Without positional rows, the column reading of zero totals in ReadUnderLabel finds
        // nothing, so a zero total must stand after its label on the same line.
        return Compare(text, invoice);
    }

    /// <summary>Checks what a receiving system sees: text a PDF viewer does not show on its own is not compared.</summary>
    public static VisibleCheckResult CheckReceived(ReadOnlyMemory<byte> pdf, Invoice invoice)
    {
        License.Require(LicensedFeature.EInvoicing);
        ArgumentNullException.ThrowIfNull(invoice);
        using PdfDocument document = PdfDocument.Open(pdf);
        return CheckReceivedCore(document, invoice);
    }

    /// <summary>Checks what a receiving system sees: text a PDF viewer does not show on its own is not compared.</summary>
    public static VisibleCheckResult CheckReceived(PdfDocument document, Invoice invoice)
    {
        License.Require(LicensedFeature.EInvoicing);
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(invoice);
        return CheckReceivedCore(document, invoice);
    }

    internal static VisibleCheckResult CheckCore(PdfDocument document, Invoice invoice)
    {
        // Reads with the default options and keeps only the text and rows. The limits, findings
        // and annotations of this read are not reported.
        PagesText pages = ReadText(document, ExtractionOptions.Default);
        return Compare(pages.Text, invoice, pages.Rows);
    }

    internal static VisibleCheckResult CheckReceivedCore(PdfDocument document, Invoice invoice)
    {
        // The first read leaves hidden text out, so every field is first checked against what a
        // viewer draws.
        PagesText seen = ReadText(document, SeenText);
        VisibleCheckResult check = Compare(seen.Text, invoice, seen.Rows);
        // Warnings keep this order: hidden-text limits first, then hidden-text findings, then
        // whatever the page annotations contradict.
        List<string> warnings = new(seen.Limits);
        warnings.AddRange(seen.Findings);
        warnings.AddRange(AnnotationWarnings(seen.Annotations, invoice));
        // When every field agrees in the seen text, the document is read only once.
        if (check.IsConsistent)
        {
            return new VisibleCheckResult(check.HasText, check.Fields, warnings);
        }

        // A problem may lie in text the viewer does not draw. Read everything: a field that matches
        // there is present, but hidden.
        PagesText all = ReadText(document, ExtractionOptions.Default);
        // Both results come from Compare with their fields in one fixed order, so index i names
        // the same field in each.
        VisibleCheckResult everything = Compare(all.Text, invoice, all.Rows);
        List<VisibleFieldResult> fields = new(check.Fields.Count);
        for (int i = 0; i < check.Fields.Count; i++)
        {
            VisibleFieldResult seenField = check.Fields[i];
            // A problem field that matches in all text becomes Hidden. For example, an issue date
            // printed only in hidden text is Missing in the seen text but a Match in all of it. A
            // seen Mismatch keeps its visible value and a Missing one has none. Fields that agree,
            // or that fail in both reads, keep their seen result.
            fields.Add(seenField.IsProblem && everything.Fields[i].Status == VisibleFieldStatus.Match
                ? new(seenField.Field, VisibleFieldStatus.Hidden,
                    seenField.Status == VisibleFieldStatus.Mismatch ? seenField.VisibleValue : null,
                    seenField.XmlValue)
                : seenField);
        }
        return new VisibleCheckResult(check.HasText, fields, warnings);
    }

    private static IEnumerable<string> AnnotationWarnings(
        IReadOnlyList<(int Page, string Text)> annotations, Invoice invoice)
    {
        // Without annotations, the totals and the VAT breakdown are not read.
        if (annotations.Count == 0)
        {
            return [];
        }
        InvoiceTotals totals = invoice.Totals;
        // A VAT breakdown stated in the XML comes before one calculated from the lines.
        IReadOnlyList<VatBreakdown> breakdown = invoice.StatedVatBreakdown ?? invoice.CalculateVatBreakdown();
        // These are the figures an annotation may show: the document totals, the taxable amount,
        // tax amount and rate of each VAT breakdown entry, and the net amount, quantity, net
        // price, gross price and VAT rate of each line. A missing gross price or rate is skipped,
        // not taken as zero.
        decimal[] amounts =
        [
            totals.LineNetTotal, totals.AllowanceTotal, totals.ChargeTotal, totals.TaxExclusive,
            totals.VatTotal, totals.TaxInclusive, totals.Prepaid, totals.Rounding, totals.Payable,
            .. breakdown.SelectMany(v => new[] { v.TaxableAmount, v.TaxAmount }),
            .. breakdown.Where(v => v.Rate is not null).Select(v => v.Rate!.Value),
            .. invoice.Lines.SelectMany(l => new[] { l.NetAmount, l.Quantity, l.NetPrice }),
            .. invoice.Lines.Where(l => l.GrossPrice is not null).Select(l => l.GrossPrice!.Value),
            .. invoice.Lines.Where(l => l.Vat.Rate is not null).Select(l => l.Vat.Rate!.Value)
        ];
        List<string> warnings = [];
        // Each annotation is checked on its own, and its page number goes into every warning it
        // causes.
        foreach ((int page, string note) in annotations)
        {
            // Percentages are rates, not amounts.
            foreach (VisibleFieldResult result in Compare(Percentage().Replace(note, " "), invoice).Fields
                         .Where(f => f.Status == VisibleFieldStatus.Mismatch))
            {
                // The note goes through Compare as if it were a page's whole text. Only a Mismatch
                // is reported, meaning a value at a field label that differs from the XML. A field
                // the note does not show at all causes no warning.
                warnings.Add($"Page {page}: An annotation shows '{result.VisibleValue}' for the field "
                    + $"{FieldNameCore(result.Field, EInvoiceReportLanguage.English)} ({BusinessTerm(result.Field)}), "
                    + $"but the XML has '{result.XmlValue}'.");
            }
            // Every two-decimal figure in the note must equal one of the amounts in some separator
            // form, and FindAmount ignores the sign. For example, a note "Rabatt 12,50" gives a
            // warning unless 12.50 is among the amounts.
            foreach (string amount in AmountsIn(note).Where(shown => !amounts.Any(a => FindAmount(shown, a) is not null)))
            {
                warnings.Add($"Page {page}: An annotation shows the amount '{amount}', which is no amount of the XML.");
            }
        }
        // The same note twice on a page, or one figure shown twice in a note, gives a single
        // warning.
        return warnings.Distinct(StringComparer.Ordinal);
    }

    /// <summary>
    /// Matches of PrintedAmount in order, so percentages and numbers without two decimals are not
    /// treated as amounts.
    /// </summary>
    private static IEnumerable<string> AmountsIn(string text)
        => PrintedAmount().Matches(text).Select(m => m.Value);

    private static PagesText ReadText(PdfDocument document, ExtractionOptions options)
    {
        // Rows, limits, findings and annotations are gathered over all pages, and the two
        // StringBuilders hold the positional and the content-order reading.
        List<Row> rows = [];
        List<string> limits = [];
        List<string> findings = [];
        List<(int Page, string Text)> annotations = [];
        StringBuilder positional = new();
        StringBuilder content = new();
        // A reading mode stays on only while every page so far could be read in it.
        bool havePositional = true;
        bool haveContentOrder = true;
        try
        {
            foreach (ExtractedPage page in new PdfExtractor(document.File, options).GetPages())
            {
                // Findings and limits are prefixed with the page number, so every warning names
                // the page where it was found.
                findings.AddRange(page.HiddenTextFindings.Select((word, _) => $"Page {page.PageNumber}: {word}"));
                annotations.AddRange(page.AnnotationTexts.Select(text => (page.PageNumber, text)));
                // The && short-circuits: once a page fails in a mode, TryAppend is not called for
                // that mode again, so later pages never join a text that has a gap.
                havePositional = havePositional && TryAppend(positional, page, TextMode.Positional);
                haveContentOrder = haveContentOrder && TryAppend(content, page, TextMode.ContentOrder);
                // Rows are collected only for pages read while positional text still succeeds.
                if (havePositional)
                {
                    AddRows(rows, page);
                }
                limits.AddRange(page.HiddenTextLimits.Select((word, _) => $"Page {page.PageNumber}: {word}"));
            }
        }
        catch (Exception e) when (IsUnreadable(e))
        {
            // A failure of the extractor itself drops both texts, but the rows, limits, findings
            // and annotations gathered up to that point are kept. Out-of-memory, cancellation and
            // PDF-limit exceptions are not caught.
            havePositional = haveContentOrder = false;
        }
        // The positional reading goes first and the page's content order after it.
        StringBuilder text = new(positional.Length + content.Length + 2);
        // Each reading ends with a line break, so the last line of one reading and the first line
        // of the next stay apart. When both readings fail the text is empty, and Compare reports
        // that there is no text.
        if (havePositional) { text.Append(positional).Append('\n'); }
        if (haveContentOrder) { text.Append(content).Append('\n'); }
        return new PagesText(text.ToString(), rows, limits, findings, annotations);
    }

    /// <summary>
    /// Each positional line becomes one Row of words with their horizontal bounds, which
    /// ReadUnderLabel uses to find the value beneath a heading.
    /// </summary>
    private static void AddRows(List<Row> rows, ExtractedPage page)
    {
        // The columns of one printed line are separate cells, not a sentence.
        foreach (TextLine line in page.GetLines(TextMode.Positional))
        {
            List<Word> words = [];
            StringBuilder text = new();
            // left and end are the bounds of the word being built, and gap is the font size of its
            // last glyph, zero before the first glyph.
            double left = 0, end = 0, gap = 0;
            foreach (TextGlyph glyph in line.Glyphs)
            {
                double angle = glyph.Angle;
                // An angle more than one degree away from horizontal, in either direction, drops
                // the whole line, including the words already gathered from it.
                if (angle is > 1 and < 359)
                {
                    // A rotated line is not matched.
                    words.Clear();
                    text.Clear();
                    break;
                }
                bool blank = string.IsNullOrWhiteSpace(glyph.Text);
                // Less than a blank is the same word to the extractor, so cut a word at a real gap too.
                bool break_ = text.Length > 0 && glyph.Bounds.Left - end > Math.Max(gap, glyph.FontSize) * 0.25;
                // With font size 10 on both glyphs the threshold is 2.5, so a glyph that starts 3
                // units past the previous glyph's right edge begins a new word. A blank glyph also
                // ends the word and is itself dropped.
                if ((blank || break_) && text.Length > 0)
                {
                    // A word spans from its first glyph's left edge to its last glyph's right
                    // edge.
                    words.Add(new(text.ToString(), left, end));
                    text.Clear();
                }
                if (blank)
                {
                    continue;
                }
                if (text.Length == 0)
                {
                    left = glyph.Bounds.Left;
                }
                text.Append(glyph.Text);
                end = glyph.Bounds.Right;
                gap = glyph.FontSize;
            }
            if (text.Length > 0)
            {
                words.Add(new(text.ToString(), left, end));
            }
            // A line that holds only blanks, or a rotated line, adds no row.
            if (words.Count > 0)
            {
                rows.Add(new(page.Index, words.ToArray()));
            }
        }
    }

    private static bool TryAppend(StringBuilder text, ExtractedPage page, TextMode mode)
    {
        // Every page except index 0 gets a blank line in front, so lines of different pages never
        // merge. If GetText throws, nothing of this page is appended, and the returned false turns
        // the mode off.
        try
        {
            string pageText = page.GetText(mode);
            if (page.Index > 0)
            {
                text.Append("\n\n");
            }
            text.Append(pageText);
            return true;
        }
        catch (Exception e) when (IsUnreadable(e))
        {
            return false;
        }
    }

    private static bool IsUnreadable(Exception e)
        => e is not (OutOfMemoryException or OperationCanceledException or PdfLimitExceededException);

    // The business term of a field. Language-neutral, so every language's report shows the same identifiers.
    internal static string BusinessTerm(VisibleField field) => field switch
    {
        VisibleField.InvoiceNumber => "BT-1",
        VisibleField.IssueDate => "BT-2",
        VisibleField.NetTotal => "BT-109",
        VisibleField.VatTotal => "BT-110",
        VisibleField.GrossTotal => "BT-112",
        VisibleField.DueDate => "BT-9",
        VisibleField.Seller => "BT-27",
        VisibleField.Buyer => "BT-44",
        _ => "BT-84" // The IBAN is the account ID of the credit transfer, not a total.
    };

    private static VisibleCheckResult Compare(string raw, Invoice invoice, IReadOnlyList<Row>? rows = null)
    {
        InvoiceTotals totals = invoice.Totals;
        // The non-zero net and gross totals, without duplicates. ReadUnderLabel accepts a zero at
        // once when its row also shows one of them. When net and gross are both zero the list is
        // empty and only the fallback zero is kept.
        decimal[] printedTotals =
            new decimal[] { totals.TaxExclusive, totals.TaxInclusive }.Where(t => t != 0).Distinct().ToArray();
        // Text from CheckText comes without rows, and the empty list makes the column reading find
        // nothing.
        PageText page = new(raw, rows ?? []) { Totals = printedTotals };
        bool hasText = page.Flat.Length > 0;
        // For a seller with country code US, month-first slash dates are accepted for every date.
        // For other sellers, DateForms gives them only where the day and month cannot be confused.
        bool american = string.Equals(invoice.Seller?.Address?.CountryCode, "US", StringComparison.OrdinalIgnoreCase);
        // A credit-note type code, or a credit-note title on any line, lets every amount match
        // whatever its printed sign.
        bool credit = invoice.TypeCode is InvoiceTypeCode.SelfBilledCreditNote or InvoiceTypeCode.CreditNote
            || ShowsCreditNoteTitle(page);
        // Nine results in a fixed order. CheckReceivedCore pairs the seen results and the all-text
        // results by this order. The warnings argument is null.
        return new VisibleCheckResult(hasText,
        [
            CheckIdentifier(page, VisibleField.InvoiceNumber, invoice.Number),
            CheckDate(page, VisibleField.IssueDate, invoice.IssueDate, american),
            CheckAmount(page, VisibleField.NetTotal, totals.TaxExclusive, [], credit),
            // The VAT total may also be shown as the tax amounts of the single rates.
            CheckAmount(page, VisibleField.VatTotal, totals.VatTotal,
                [.. (invoice.StatedVatBreakdown ?? invoice.CalculateVatBreakdown()).Select(v => v.TaxAmount)], credit),
            CheckGross(page, totals, credit),
            invoice.DueDate is { } due ? CheckDate(page, VisibleField.DueDate, due, american)
                : new(VisibleField.DueDate, VisibleFieldStatus.NotInXml, null, null),
            CheckName(page, VisibleField.Seller, invoice.Seller),
            CheckName(page, VisibleField.Buyer, invoice.Buyer),
            CheckIbans(page, invoice.Payment)
        ], null);
    }

    // A printed document number is an ID, and an ID is matched letter by letter, not as a string.
    private static VisibleFieldResult CheckIdentifier(PageText page, VisibleField field, string? number)
    {
        // A null or blank number is NotInXml, and the trimmed value is used in every comparison
        // that follows.
        string value = (number ?? string.Empty).Trim();
        if (value.Length == 0)
        {
            return new(field, VisibleFieldStatus.NotInXml, null, null);
        }
        // A purely numeric number is searched in the text with runs shaped like an IBAN blanked
        // out, so digits inside an account number are not taken for it.
        bool numeric = Squeeze(value).All(char.IsAsciiDigit);
        if (ContainsIdentifier(numeric ? page.FlatWithoutIbans : page.Flat, value))
        {
            // A number printed at a number label must agree, unless the label also shows the value.
            if (numeric)
            {
                // Even when the number appears somewhere, a different number after a number label
                // makes a mismatch, unless some number label also shows the right one. For
                // example, with XML "1234" and page text "Rechnungsnummer: 5678 … Kunde 1234", the
                // result is a Mismatch showing "5678".
                string? shown = ReadAtLabels(page, field, NumberLabels, ReadIdentifier,
                    shown => !SameIdentifier(shown, value));
                if (shown is not null && ReadAtLabels(page, field, NumberLabels, ReadIdentifier,
                        shown => SameIdentifier(shown, value)) is null)
                {
                    return new(field, VisibleFieldStatus.Mismatch, shown, value);
                }
            }
            return new(field, VisibleFieldStatus.Match, value, value);
        }
        // If the value does not stand alone in the text, a value after one of the field's labels
        // that equals it, with blanks dropped and case ignored, still counts as a match, and the
        // printed form becomes the visible value.
        string? printed = ReadAtLabels(page, field, Labels[field], ReadIdentifier,
            shown => SameIdentifier(shown, value));
        if (printed is not null)
        {
            return new(field, VisibleFieldStatus.Match, printed, value);
        }
        return NotFound(page, field, value, ReadIdentifier);
    }

    /// <summary>
    /// ReadAtLabels passes only non-null values to this test. For example, "re 2024 17" and
    /// "RE202417" count as the same identifier.
    /// </summary>
    private static bool SameIdentifier(string? shown, string value)
        => string.Equals(Squeeze(shown!), Squeeze(value), StringComparison.OrdinalIgnoreCase);

    private static VisibleFieldResult CheckDate(PageText page, VisibleField field, DateOnly date, bool monthFirst)
    {
        // The ISO form is the XML value of the result. The forms are tried in DateForms order, and
        // the first one that stands alone wins.
        string iso = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        foreach (string form in DateForms(date, monthFirst))
        {
            if (ContainsNumberLike(page.Flat, form, true))
            {
                return new(field, VisibleFieldStatus.Match, form, iso);
            }
        }
        // When no form is found, the first date-shaped run after a date label decides between
        // Mismatch and Missing.
        return NotFound(page, field, iso, ReadDate);
    }

    private static VisibleFieldResult CheckAmount(PageText page, VisibleField field,
        decimal amount, decimal[] alternatives, bool credit)
    {
        // For example, 1234.5 becomes "1234.50", the invariant form reported as the XML value.
        string formatted = amount.ToString("0.00", CultureInfo.InvariantCulture);
        // A zero is accepted only after the field's labels or beneath its column heading, never
        // anywhere else in the text.
        if (amount == 0)
        {
            return CheckZero(page, field, formatted);
        }
        (string Text, bool Negative)? found = FindSignedAmount(page.Flat, amount, credit);
        // Found with the expected sign, or on a credit note with any sign.
        if (found is { Negative: false })
        {
            return new(field, VisibleFieldStatus.Match, found.Value.Text, formatted);
        }
        // The amount may also be shown in parts that add up to it, each of them printed.
        if (alternatives.Length > 1 && alternatives.Sum() == amount && alternatives.All(a => a != 0))
        {
            // For example, a VAT total of 26.00 from rates with tax amounts 19.00 and 7.00 matches
            // when "19,00" and "7,00" are both printed with the right sign, and the result shows
            // "19,00 + 7,00". A single-entry breakdown is skipped, since its one amount equals the
            // total already searched.
            var parts = alternatives.Select(a => FindSignedAmount(page.Flat, a, credit)).ToArray();
            if (parts.All(p => p is { Negative: false }))
            {
                return new(field, VisibleFieldStatus.Match,
                    string.Join(" + ", parts.Select(p => p!.Value.Text)), formatted);
            }
        }
        // An amount found only with the wrong sign is a mismatch that shows the signed text. For
        // example, XML 50.00 with "-50,00" printed on an invoice that is not a credit note.
        if (found is { } mismatch)
        {
            return new(field, VisibleFieldStatus.Mismatch, mismatch.Text, formatted);
        }
        return NotFound(page, field, formatted, ReadAmount);
    }

    private static VisibleFieldResult CheckZero(PageText page, VisibleField field, string xml)
    {
        // Labels are tried first, reading a zero after the label on the same line, and any zero
        // read there is accepted.
        string? shown = ReadAtLabels(page, field, Labels[field], ReadZero, _ => true);
        // Next comes the column layout, with the field's column headings added: for VAT these are
        // also "Steuerbetrag" and "Steuer".
        shown ??= ReadUnderLabel(page, field, ColumnLabels.TryGetValue(field, out string[]? columns)
            ? [.. Labels[field], .. columns] : Labels[field]);
        return shown is null ? NotFound(page, field, xml, ReadAmount) : new(field, VisibleFieldStatus.Match, shown, xml);
    }

    // The value of a label is a zero: a zero figure, a zero form or a lone dash, with or without a currency.
    private static string? ReadZero(string rest)
    {
        // ReadAmount gives the last two-decimal figure after the label, and it counts only if it
        // is a zero in some separator form.
        if (ReadAmount(rest) is { } shown && FindAmount(shown, 0) is not null)
        {
            return shown;
        }
        // Otherwise, once tokens that are only a currency are dropped, the last remaining token
        // decides. For example, "MwSt: 0,- EUR" gives "0,-", while "Netto 100,00 -" gives null
        // because the dash is not the only token.
        string[] tokens = rest.Split([' ', ':', '\t'], StringSplitOptions.RemoveEmptyEntries)
            .Where(t => !Currencies.Contains(t, StringComparer.OrdinalIgnoreCase)).ToArray();
        if (tokens.Length == 0)
        {
            return null;
        }
        string cell = TrimCurrency(tokens[^1]);
        return ZeroForms.Contains(cell, StringComparer.Ordinal)
            || (tokens.Length == 1 && Dashes.Contains(cell, StringComparer.Ordinal))
            ? cell : null;
    }

    // One cell of a column body: a zero figure, a zero form or a dash, with or without a currency.
    private static string? ZeroCell(string cell)
    {
        // Unlike ReadZero, a dash is always accepted here, because a column cell is a single word.
        string value = TrimCurrency(cell);
        return FindAmount(value, 0) is not null || ZeroForms.Contains(value, StringComparer.Ordinal)
            || Dashes.Contains(value, StringComparer.Ordinal) ? value : null;
    }

    // A currency that directly adjoins the figure, in either order: "0.00 CHF", "€ 0.00".
    private static string TrimCurrency(string token)
    {
        // Only the first currency in list order that adjoins the token is cut, and only when
        // something is left. For example, "0,00€" gives "0,00", while "€" on its own stays as it
        // is.
        foreach (string currency in Currencies)
        {
            if (token.Length > currency.Length && token.EndsWith(currency, StringComparison.OrdinalIgnoreCase))
            {
                return token[..^currency.Length].TrimEnd();
            }
            if (token.Length > currency.Length && token.StartsWith(currency, StringComparison.OrdinalIgnoreCase))
            {
                return token[currency.Length..].TrimStart();
            }
        }
        return token;
    }

    // The column layout of a totals block: the headings lie on one row, each value in its own
    // column beneath its heading.
    private static string? ReadUnderLabel(PageText page, VisibleField field, string[] labels)
    {
        IReadOnlyList<Row> rows = page.Rows;
        // The joined rows and their heading test are computed once and reused for every label.
        // A zero in a row that also shows one of the invoice's totals is taken at once; otherwise
        // the first zero found is kept.
        string[] shown = new string[rows.Count];
        bool?[] atLabel = new bool?[rows.Count];
        string? fallback = null;
        foreach (string label in labels)
        {
            for (int r = 0; r < rows.Count; r++)
            {
                Row row = rows[r];
                string line = shown[r] ??= string.Join(' ', row.Words.Select(w => w.Text));
                if (FindLabel(line, label, startAt: 0) < 0)
                {
                    continue;
                }
                // Only a row of nothing but headings heads a column.
                if (!(atLabel[r] ??= HoldsOnlyLabels(line)))
                {
                    continue;
                }
                for (int at = FindLabel(line, label, startAt: 0); at >= 0; at = FindLabel(line, label, at + 1))
                {
                    // A label inside a longer label of another field, or a label with no word
                    // under it, heads no column.
                    if (InsideOtherLabel(line, at, label.Length, field)
                        || LabelExtent(row, at, label.Length) is not { } extent)
                    {
                        continue;
                    }
                    double left = extent.Left, right = extent.Right;
                    // Up to three rows below the heading on the same page are searched, and a row
                    // with no word under the heading's extent is passed over.
                    for (int y = r + 1; y < rows.Count && y <= r + 3 && rows[y].Page == row.Page; y++)
                    {
                        if (CellUnder(rows[y], left, right) is not { } cell)
                        {
                            continue;
                        }
                        if (ZeroCell(cell) is not { } value)
                        {
                            // The first cell under the heading decides: a figure that is not zero
                            // means the column shows some other value, and this heading yields
                            // nothing.
                            break;
                        }
                        string here = shown[y] ??= string.Join(' ', rows[y].Words.Select(w => w.Text));
                        if (page.Totals.Any(t => FindAmount(here, t) is not null))
                        {
                            return value;
                        }
                        // A figure under the zero means the column goes on, and the zero is no total.
                        string? under = y + 1 < rows.Count && rows[y + 1].Page == row.Page
                            ? CellUnder(rows[y + 1], left, right) : null;
                        // For example, a "0,00" under "Steuer" with "19,00" in the next row
                        // belongs to a column of figures, not to a total.
                        if (under is not null && LooksNumeric(under))
                        {
                            break;
                        }
                        // Only the first fallback is kept, so the order of labels and rows decides
                        // between several zero columns.
                        fallback ??= value;
                        break;
                    }
                }
            }
        }
        return fallback;
    }

    // The cell of a row that lies below a label's column, or null when the row has none there.
    private static string? CellUnder(Row row, double left, double right)
        => row.Words.FirstOrDefault(w => w.Left < right + 2 && w.Right > left - 2).Text;

    // A cell that reads as a figure: digits with separators or a dash.
    private static bool LooksNumeric(string cell)
    {
        // A value that is empty once its currency is removed is no figure. Digits, separators,
        // percent signs and dashes in any mix are.
        string value = TrimCurrency(cell);
        return value.Length > 0 && (value.All(c => char.IsAsciiDigit(c) || ".,%-–—'".Contains(c))
            || Dashes.Contains(value, StringComparer.Ordinal));
    }

    // A line that holds nothing but heading words, currencies and figures.
    private static bool HoldsOnlyLabels(string line)
    {
        char[] chars = line.ToCharArray();
        for (int i = 0; i < chars.Length; i++)
        {
            // A heading word must begin at a word start and, if it ends in a letter, must not run
            // on into a letter. HeaderWords is longest first, so "MwSt." is blanked before "MwSt"
            // can match.
            if (char.IsLetter(chars[i]) && (i == 0 || !char.IsLetter(chars[i - 1])))
            {
                foreach (string header in HeaderWords)
                {
                    int at = i + header.Length;
                    if (((ReadOnlySpan<char>)chars).Slice(i).StartsWith(header, StringComparison.OrdinalIgnoreCase)
                        && (at >= chars.Length || !char.IsLetter(chars[at]) || !char.IsLetter(header[^1])))
                    {
                        chars.AsSpan(i, header.Length).Fill(' ');
                        // Scanning goes on right behind the blanked heading word.
                        i = at - 1;
                        break;
                    }
                }
            }
        }
        // Whatever is left must be currencies or figures. For example, "Netto MwSt. Brutto" holds
        // only headings, while "Netto Kunde" does not, because "Kunde" remains.
        foreach (string token in new string(chars).Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries))
        {
            string word = token.Trim('(', ')', '[', ']');
            if (word.Length > 0
                && !Currencies.Contains(word, StringComparer.OrdinalIgnoreCase)
                // Figures and rates are no words.
                && !word.All(c => char.IsAsciiDigit(c) || ".,%-–—:/|+*".Contains(c)))
            {
                return false;
            }
        }
        return true;
    }

    // The horizontal extent of a label's text within its positional line, from the words it spans.
    private static (double Left, double Right)? LabelExtent(Row row, int at, int length)
    {
        // Character positions assume the words joined by single blanks, as ReadUnderLabel builds
        // its line. For example, words "Netto" and "MwSt" cover positions 0–5 and 6–10, so a label
        // at 6 with length 4 takes the bounds of MwSt.
        double? left = null, right = null;
        int position = 0;
        foreach (Word w in row.Words)
        {
            int end = position + w.Text.Length;
            if (end > at && position < at + length)
            {
                left ??= w.Left;
                right = w.Right;
            }
            position = end + 1;
        }
        return left is { } l && right is { } r ? (l, r) : null;
    }

    private static bool ShowsCreditNoteTitle(PageText page)
    {
        // Lines are collapsed, so a title after leading blanks still starts its line.
        foreach (string line in page.Lines)
        {
            foreach (string title in CreditNoteTitles)
            {
                // An all-uppercase title must match as written.
                StringComparison comparison = title.Any(char.IsLower) ? StringComparison.OrdinalIgnoreCase
                    : StringComparison.Ordinal;
                if (line.StartsWith(title, comparison) && IsTitleRest(line.AsSpan(title.Length)))
                {
                    return true;
                }
            }
        }
        return false;
    }

    // A credit note's own title at the start of a line: end of line, a number, or a word like "Nr".
    private static bool IsTitleRest(ReadOnlySpan<char> rest)
    {
        // A letter right after the title makes it part of a longer word.
        if (rest.Length > 0 && char.IsLetter(rest[0]))
        {
            return false;
        }
        // Blanks, colons, hash signs and dashes between the title and its number are skipped. If
        // nothing is left, the title ends the line.
        rest = rest.TrimStart(" :#-–");
        if (rest.IsEmpty)
        {
            return true;
        }
        int end = rest.IndexOf(' ');
        ReadOnlySpan<char> token = (end < 0 ? rest : rest[..end]).TrimEnd('.');
        // For example, "Gutschrift Nr. 12" gives the token "Nr" and "Gutschrift 4711" a token with
        // digits, so both count as titles, while "Gutschrift für Mai" does not.
        return token.ContainsAnyInRange('0', '9') || token.Equals("Nr", StringComparison.OrdinalIgnoreCase)
            || token.Equals("No", StringComparison.OrdinalIgnoreCase) || token.Equals("n°", StringComparison.OrdinalIgnoreCase)
            || token.Equals("Number", StringComparison.OrdinalIgnoreCase) || token.Equals("Nummer", StringComparison.OrdinalIgnoreCase)
            || token.Equals("Numéro", StringComparison.OrdinalIgnoreCase);
    }

    // The gross total is compared with TaxInclusive. With prepayments or rounding the document may
    // print the payable amount as its gross instead, which is no inconsistency.
    private static VisibleFieldResult CheckGross(PageText page, InvoiceTotals totals, bool credit)
    {
        decimal taxInclusive = totals.TaxInclusive;
        decimal payable = totals.Payable;
        string formatted = taxInclusive.ToString("0.00", CultureInfo.InvariantCulture);
        // A zero gross goes through the same label and column reading as the other zero totals.
        if (taxInclusive == 0)
        {
            return CheckZero(page, VisibleField.GrossTotal, formatted);
        }
        (string Text, bool Negative)? found = FindSignedAmount(page.Flat, taxInclusive, credit);
        if (found is { Negative: false })
        {
            return new(VisibleField.GrossTotal, VisibleFieldStatus.Match, found.Value.Text, formatted);
        }
        // A gross found only with the wrong sign is a mismatch, before the payable amount is
        // considered.
        if (found is { } mismatch)
        {
            return new(VisibleField.GrossTotal, VisibleFieldStatus.Mismatch, mismatch.Text, formatted);
        }
        // The payable amount is shown; a different figure at a gross label is still a mismatch.
        if (payable != taxInclusive && payable != 0 && (totals.Prepaid != 0 || totals.Rounding != 0)
            && FindSignedAmount(page.Flat, payable, credit) is { Negative: false } due)
        {
            // For example, with gross 119.00, prepaid 19.00 and payable 100.00, a page showing
            // only "100,00" matches. If a separate line "Gesamtbetrag 120,00" is also printed, the
            // result is a Mismatch showing "120,00".
            return ReadAtLabels(page, VisibleField.GrossTotal, GrossLabels, ReadAmount, amount => FindAmount(amount, payable) is null)
                is { } shown ? new(VisibleField.GrossTotal, VisibleFieldStatus.Mismatch, shown, formatted)
                : new(VisibleField.GrossTotal, VisibleFieldStatus.Match, due.Text, formatted);
        }
        return NotFound(page, VisibleField.GrossTotal, formatted, ReadAmount);
    }

    private static VisibleFieldResult CheckName(PageText page, VisibleField field, Party? party)
    {
        // The XML value is always the legal name, and the visible value is the candidate that was
        // found. A name is reported only as Match, Missing or NotInXml, never as a Mismatch.
        string name = (party?.Name ?? string.Empty).Trim();
        if (party is null || name.Length == 0)
        {
            return new(field, VisibleFieldStatus.NotInXml, null, null);
        }
        string? trading = party.TradingName;
        // The legal name is tried first, then the trimmed trading name when one is given.
        foreach (string candidate in trading is { Length: > 0 } ? new[] { name, trading.Trim() } : new[] { name })
        {
            if (ShowsName(page, candidate))
            {
                return new(field, VisibleFieldStatus.Match, candidate, name);
            }
        }
        return new(field, VisibleFieldStatus.Missing, null, name);
    }

    // Reads an IBAN after its label: one run of words, the IBAN possibly spread over several of them.
    internal static string? ReadIban(string rest, IReadOnlyList<string> expected)
    {
        List<string> candidates = [];
        StringBuilder iban = new();
        foreach (string word in rest.Split([' ', ':'], StringSplitOptions.RemoveEmptyEntries))
        {
            // A word with any character that is not a letter or digit, or one that would take the
            // run past 34 characters, ends the run.
            if (!word.All(char.IsAsciiLetterOrDigit) || iban.Length + word.Length > 34)
            {
                break;
            }
            iban.Append(word.ToUpperInvariant());
            // Once four characters are gathered they must read two letters and then two digits, or
            // the run ends.
            if (iban.Length >= 4 && (!char.IsAsciiLetter(iban[0]) || !char.IsAsciiLetter(iban[1])
                || !char.IsAsciiDigit(iban[2]) || !char.IsAsciiDigit(iban[3])))
            {
                break;
            }
            // Every prefix of IBAN shape is a candidate, so a run of blank-separated groups can
            // give several.
            if (IsIban(iban.ToString()))
            {
                candidates.Add(iban.ToString());
            }
        }
        // A word such as "BIC" right after the account joins the run and gives a longer candidate,
        // which is why the selection below prefers the candidate that passes Iban.IsValid over the
        // longest one.
        if (candidates.Count == 0)
        {
            return null;
        }
        // A valid IBAN first, then one shaped like an expected one, else the longest run.
        return candidates.LastOrDefault(Iban.IsValid)
            ?? candidates.LastOrDefault(c => expected.Any(e => e.Length == c.Length && e.AsSpan(0, 2).SequenceEqual(c.AsSpan(0, 2))))
            ?? candidates[^1];
    }

    // The structure of an IBAN: country code, check digits and up to 30 letters or digits.
    internal static bool IsIban(string value)
    {
        // Upper-case country letters are required, so callers upper-case first. A value of 14
        // characters is too short.
        int n = value.Length;
        return n is >= 15 and <= 34 && char.IsAsciiLetterUpper(value[0]) && char.IsAsciiLetterUpper(value[1])
            && char.IsAsciiDigit(value[2]) && char.IsAsciiDigit(value[3])
            && value.All(char.IsAsciiLetterOrDigit);
    }

    private static VisibleFieldResult CheckIbans(PageText page, PaymentInstructions? payment)
    {
        List<string> ibans = [];
        // Without payment instructions the transfer list is empty, and the result is NotInXml.
        foreach (CreditTransfer transfer in payment?.CreditTransfers ?? [])
        {
            // A credit transfer without an account is no payment address of the invoice.
            if (string.IsNullOrWhiteSpace(transfer?.AccountId))
            {
                continue;
            }
            // Blanks are removed and letters upper-cased, and an account ID that is not shaped
            // like an IBAN is not compared.
            string iban = Squeeze(transfer.AccountId!).ToUpperInvariant();
            if (IsIban(iban))
            {
                ibans.Add(iban);
            }
        }
        if (ibans.Count == 0)
        {
            return new(VisibleField.Iban, VisibleFieldStatus.NotInXml, null, null);
        }
        // The search runs on the page text with all whitespace removed, so IBANs printed in groups
        // still match.
        List<string> missing = ibans.Where(i => !page.Squeezed.Contains(i, StringComparison.OrdinalIgnoreCase)).ToList();
        if (missing.Count == 0)
        {
            string found = string.Join(", ", ibans);
            return new(VisibleField.Iban, VisibleFieldStatus.Match, found, found);
        }
        // Only the missing IBANs are reported, and ReadIban prefers a candidate shaped like one of
        // them. A value equal to any of the XML's IBANs is no mismatch.
        string? wrong = ReadAtLabels(page, VisibleField.Iban, Labels[VisibleField.Iban],
            rest => ReadIban(rest, missing), iban => !ibans.Contains(iban));
        string xml = string.Join(", ", missing);
        if (wrong is not null)
        {
            return new(VisibleField.Iban, VisibleFieldStatus.Mismatch, wrong, xml);
        }
        return new(VisibleField.Iban, VisibleFieldStatus.Missing, null, xml);
    }

    private static VisibleFieldResult NotFound(PageText page, VisibleField field, string xml, Func<string, string?> read)
    {
        // A different value at one of the field's labels is a mismatch, no value at all is missing.
        if (Labels.TryGetValue(field, out string[]? labels)
            && ReadAtLabels(page, field, labels, read, _ => true) is { } shown)
        {
            return new(field, VisibleFieldStatus.Mismatch, shown, xml);
        }
        // A field absent from Labels always ends here as Missing.
        return new(field, VisibleFieldStatus.Missing, null, xml);
    }

    private static string? ReadAtLabels(PageText page, VisibleField field, string[] labels,
        Func<string, string?> read, Func<string, bool> accept)
    {
        // Labels form the outer loop, so an earlier label anywhere on the page wins over a later
        // one. Each line is searched at every occurrence of a label, and read receives the rest of
        // the line after it.
        foreach (string label in labels)
        {
            foreach (string line in page.Lines)
            {
                for (int at = FindLabel(line, label, startAt: 0); at >= 0; at = FindLabel(line, label, at + 1))
                {
                    if (InsideOtherLabel(line, at, label.Length, field))
                    {
                        continue;
                    }
                    if (read(line[(at + label.Length)..]) is { } matched && accept(matched))
                    {
                        return matched;
                    }
                }
            }
        }
        return null;
    }

    // A label found inside a longer label of another field belongs to that field.
    private static bool InsideOtherLabel(string line, int at, int length, VisibleField field)
    {
        // For example, in "Amount due 100,00" the DueDate label "Due" at position 7 lies within
        // the gross label "Amount due" (0 to 10), so it belongs to the gross total.
        foreach ((VisibleField key, string[] others) in Labels)
        {
            if (key == field)
            {
                continue;
            }
            foreach (string other in others)
            {
                if (other.Length <= length)
                {
                    continue;
                }
                for (int l = line.IndexOf(other, StringComparison.OrdinalIgnoreCase); l >= 0 && l <= at; l = line.IndexOf(other, l + 1, StringComparison.OrdinalIgnoreCase))
                {
                    if (at + length <= l + other.Length)
                    {
                        return true;
                    }
                }
            }
        }
        return false;
    }

    internal static IEnumerable<string> DateForms(DateOnly date, bool monthFirst = false)
    {
        // For example, 5 March 2024 yields "05.03.2024", "5.3.2024", "2024-03-05" and
        // "05/03/2024". Without month-first forms it goes on with "05-03-2024", "05.03.24" and the
        // written-month forms.
        int d = date.Day, m = date.Month, y = date.Year, yy = y % 100;
        yield return $"{d:00}.{m:00}.{y}";
        yield return $"{d}.{m}.{y}";
        yield return $"{y}-{m:00}-{d:00}";
        yield return $"{d:00}/{m:00}/{y}";
        // Month-first forms are added where they cannot be read as another date. With day 25,
        // "03/25/2024" has only one reading, and with equal day and month both readings agree. For
        // 5 March on a day-first page, "03/05/2024" would mean 3 May, so it is left out.
        if (monthFirst || d > 12 || d == m)
        {
            yield return $"{m:00}/{d:00}/{y}";
            yield return $"{m}/{d}/{y}";
        }
        yield return $"{d:00}-{m:00}-{y}";
        yield return $"{d:00}.{m:00}.{yy:00}";
        yield return $"{d}. {MonthsDe[m - 1]} {y}";
        yield return $"{d:00}. {MonthsDe[m - 1]} {y}";
        yield return $"{d} {MonthsEn[m - 1]} {y}";
        yield return $"{MonthsEn[m - 1]} {d}, {y}";
        yield return $"{d} {MonthsEn[m - 1][..3]} {y}";
        yield return $"{MonthsEn[m - 1][..3]} {d}, {y}";
        yield return $"{d} {MonthsFr[m - 1]} {y}";
        if (d == 1)
        {
            // French writes the first day of a month as "1er".
            yield return $"1er {MonthsFr[m - 1]} {y}";
        }
    }

    internal static string? FindAmount(string text, decimal amount)
    {
        // The sign is ignored. For each separator pair in EInvoiceReader.Separators, the grouped
        // N2 form is tried before the plain F2 form, for example 1234.5 as "1.234,50" and then
        // "1234,50". The form found is returned, not the text around it.
        decimal value = Math.Abs(amount);
        foreach ((string group, string decimalSeparator) in EInvoiceReader.Separators)
        {
            NumberFormatInfo culture = new()
            {
                NumberGroupSeparator = group,
                NumberDecimalSeparator = decimalSeparator,
                NegativeSign = NumberFormatInfo.InvariantInfo.NegativeSign
            };
            foreach (string form in new[] { value.ToString("N2", culture), value.ToString("F2", culture) })
            {
                if (EInvoiceReader.ContainsNumber(text, form, group, decimalSeparator))
                {
                    return form;
                }
            }
        }
        return null;
    }

    // On a credit note the printed sign does not matter. Elsewhere a found amount with the other
    // sign is only returned when no amount with the right sign is found.
    internal static (string Text, bool Negative)? FindSignedAmount(string text, decimal amount, bool credit)
    {
        // In the result, Negative means that the printed sign differs from the XML's, not that the
        // text shows a minus. For example, -50 on a normal invoice matches "(50,00)" with Negative
        // false, while a plain "50,00" is returned only as a sign mismatch.
        decimal value = Math.Abs(amount);
        (string Text, bool Negative)? signless = null;
        NumberFormatInfo sign = NumberFormatInfo.InvariantInfo;
        foreach ((string group, string decimalSeparator) in EInvoiceReader.Separators)
        {
            NumberFormatInfo culture = new()
            {
                NumberGroupSeparator = group,
                NumberDecimalSeparator = decimalSeparator,
                NegativeSign = sign.NegativeSign
            };
            foreach (string form in new[] { value.ToString("N2", culture), value.ToString("F2", culture) })
            {
                for (int at = text.IndexOf(form, StringComparison.Ordinal); at >= 0; at = text.IndexOf(form, at + 1, StringComparison.Ordinal))
                {
                    // A substring of a longer number is no occurrence.
                    if (!StandsAloneNumber(text, at, form.Length, group, decimalSeparator))
                    {
                        continue;
                    }
                    (int start, int end, bool negative) = PrintedSign(text, at, at + form.Length);
                    // The returned text covers the sign and any currency between the sign and the
                    // figure.
                    string visible = text[start..end];
                    if (credit || negative == amount < 0)
                    {
                        return (visible, false);
                    }
                    signless ??= (visible, true);
                }
            }
        }
        return signless;
    }

    private static bool StandsAloneNumber(string text, int at, int length, string group, string decimalSeparator)
    {
        // A separator only counts with a digit on its far side.
        bool IsSeparator(char c) => c is ',' or '.' || group.Contains(c, StringComparison.Ordinal)
            || decimalSeparator.Contains(c, StringComparison.Ordinal);
        // For example, the form "234,50" inside "1.234,50" is rejected, because a separator
        // followed by a digit lies to its left.
        bool left = at - 1 >= 0 && (char.IsAsciiDigit(text[at - 1]) || IsSeparator(text[at - 1]) && at >= 2 && char.IsAsciiDigit(text[at - 2]));
        bool right = at + length < text.Length && (char.IsAsciiDigit(text[at + length]) || IsSeparator(text[at + length]) && at + length + 1 < text.Length && char.IsAsciiDigit(text[at + length + 1]));
        return !left && !right;
    }

    // The visible sign of a found amount, in front of it, behind it or as brackets around it,
    // a currency in between allowed: "−50,00 €", "50,00 € -", "(50,00)".
    private static (int Start, int End, bool Negative) PrintedSign(string text, int start, int end)
    {
        // A minus in front is tried first, then a minus behind, then brackets. A minus counts only
        // when no letter or digit sits right beyond it, so a hyphen inside a code does not sign
        // the amount, while "50,00-" is negative.
        int left = SkipCurrencyBack(text, start);
        if (left > 0 && IsMinus(text[left - 1]) && (left < 2 || !char.IsLetterOrDigit(text[left - 2])))
        {
            return (left - 1, end, true);
        }
        int right = SkipCurrencyForward(text, end);
        if (right < text.Length && IsMinus(text[right]) && (right + 1 == text.Length || !char.IsLetterOrDigit(text[right + 1])))
        {
            return (start, right + 1, true);
        }
        if (left > 0 && text[left - 1] == '(' && right < text.Length && text[right] == ')')
        {
            return (left - 1, right + 1, true);
        }
        return (start, end, false);
    }

    private static bool IsMinus(char c) => c is '-' or '−';

    private static int SkipCurrencyBack(string text, int at)
    {
        // One blank followed by a currency that is not the end of a longer word is skipped.
        // Without a currency even the blank stays, so "- 50,00" carries no sign. Currencies are
        // compared case-sensitively here.
        int start = at > 0 && text[at - 1] == ' ' ? at - 1 : at;
        foreach (string currency in Currencies)
        {
            int from = start - currency.Length;
            if (from >= 0 && string.CompareOrdinal(text, from, currency, 0, currency.Length) == 0
                && (from == 0 || !char.IsLetter(text[from - 1])))
            {
                return from;
            }
        }
        return at;
    }

    private static int SkipCurrencyForward(string text, int at)
    {
        // This mirrors SkipCurrencyBack: at most one blank and a currency that does not run on
        // into a letter.
        int end = at < text.Length && text[at] == ' ' ? at + 1 : at;
        foreach (string currency in Currencies)
        {
            int after = end + currency.Length;
            if (after <= text.Length && string.CompareOrdinal(text, end, currency, 0, currency.Length) == 0
                && (after == text.Length || !char.IsLetter(text[after])))
            {
                return after;
            }
        }
        return at;
    }

    private static bool ShowsName(PageText page, string name)
    {
        // First the whole name is looked for, with whitespace collapsed in Flat or removed in
        // Squeezed, both case-blind.
        string collapsed = Collapse(name);
        if (page.Flat.Contains(collapsed, StringComparison.OrdinalIgnoreCase)
            || page.Squeezed.Contains(Squeeze(name), StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        // A party is named by its distinctive words, not necessarily with the company designation.
        string[] tokens = collapsed.Split(' ', StringSplitOptions.RemoveEmptyEntries).Where(w => w.Count(char.IsLetterOrDigit) >= 3).ToArray();
        // At least two tokens of three or more letters or digits are needed, and all of them must
        // appear as whole words. For example, in a three-word name ending in a two-letter legal
        // form, only the first two words must be found, in any place and any order.
        return tokens.Length >= 2 && tokens.All(w => ContainsToken(page.Flat, w));
    }

    // A token appears as a whole word, not within a longer other word.
    private static bool ContainsToken(string text, string value)
    {
        // A word boundary is required only where the token itself ends in a letter or digit, so a
        // token ending in a dot may be followed by anything.
        for (int at = text.IndexOf(value, StringComparison.OrdinalIgnoreCase); at >= 0; at = text.IndexOf(value, at + 1, StringComparison.OrdinalIgnoreCase))
        {
            int left = at - 1, right = at + value.Length;
            if ((left < 0 || !char.IsLetterOrDigit(text[left]) || !char.IsLetterOrDigit(value[0]))
                && (right >= text.Length || !char.IsLetterOrDigit(text[right]) || !char.IsLetterOrDigit(value[^1])))
            {
                return true;
            }
        }
        return false;
    }

    // An identifier is matched squeezed, letter by letter. Blanks between its letters are skipped,
    // for a purely numeric value only when the value itself holds a blank.
    internal static bool ContainsIdentifier(string text, string value)
    {
        string squeezed = Squeeze(value);
        if (squeezed.Length == 0)
        {
            return false;
        }
        bool numeric = squeezed.All(char.IsAsciiDigit);
        // Values with any non-digit always allow a single blank between letters, and numeric
        // values only when the XML value has blanks. For example, "RE-2024-17" matches "RE-2024
        // -17", but "4711" does not match "47 11".
        bool spread = !numeric || squeezed.Length != value.Trim().Length;
        for (int at = 0; at < text.Length; at++)
        {
            if (!SameLetter(text[at], squeezed[0]))
            {
                continue;
            }
            int end = at + 1, matched = 1;
            while (matched < squeezed.Length && end < text.Length)
            {
                if (SameLetter(text[end], squeezed[matched]))
                {
                    end++;
                    matched++;
                }
                else if (spread && text[end] == ' ' && end + 1 < text.Length
                         && SameLetter(text[end + 1], squeezed[matched]))
                {
                    end++;
                }
                else
                {
                    break;
                }
            }
            // Every start position is tried, and the first complete match that stands alone wins.
            if (matched == squeezed.Length && StandsAlone(text, at, end, squeezed, numeric))
            {
                return true;
            }
        }
        return false;
    }

    // Identifiers are compared case-blind.
    private static bool SameLetter(char a, char b)
        => a == b || char.ToUpperInvariant(a) == char.ToUpperInvariant(b);

    private static bool StandsAlone(string text, int start, int end, string value, bool numeric)
    {
        // For example, "4711" is not alone in "2024-4711", because of the separator, nor in "08
        // 4711", because of the digit group beyond the blank.
        int left = start - 1;
        if (left >= 0 && char.IsLetterOrDigit(text[left]) && char.IsLetterOrDigit(value[0])
            || end < text.Length && char.IsLetterOrDigit(text[end]) && char.IsLetterOrDigit(value[^1]))
        {
            return false;
        }
        if (!numeric)
        {
            return true;
        }
        // A number must not be part of a longer separated or blank-grouped number.
        bool separatedLeft = left >= 1 && IsNumberSeparator(text[left]) && char.IsAsciiDigit(text[left - 1]);
        bool separatedRight = end + 1 < text.Length && IsNumberSeparator(text[end]) && char.IsAsciiDigit(text[end + 1]);
        return !separatedLeft && !separatedRight && !DigitGroupAt(text, left - 1, -1) && !DigitGroupAt(text, end + 1, +1);
    }

    // The separators that join the parts of one printed number.
    private static bool IsNumberSeparator(char c)
        => c is '.' or ',' or '/' or '-' or '\'' or '’';

    // Whether a group of digits lies beyond a blank next to the match, read in the given direction.
    private static bool DigitGroupAt(string text, int at, int step)
    {
        // at is the character beyond the blank, and across is the blank itself. The whole run up
        // to the next blank must be digits, so for "08 4711" the left group "08" counts, while "Nr
        // 4711" gives false.
        int across = at - step;
        if (at < 0 || at >= text.Length || across < 0 || across >= text.Length || text[across] != ' ')
        {
            return false;
        }
        int digits = 0;
        for (int i = at; i >= 0 && i < text.Length && text[i] != ' '; i += step)
        {
            if (!char.IsAsciiDigit(text[i]))
            {
                return false;
            }
            digits++;
        }
        return digits > 0;
    }

    // A value that is not part of a longer number or date.
    private static bool ContainsNumberLike(string text, string value, bool ignoreCase)
    {
        // For example, the form "1.3.2024" is not found in "11.3.2024", because a digit sits to
        // its left. A separator counts only with a digit beyond it.
        StringComparison comparison = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        for (int at = text.IndexOf(value, comparison); at >= 0; at = text.IndexOf(value, at + 1, comparison))
        {
            int left = at - 1, right = at + value.Length;
            bool leftSplit = left >= 0 && (char.IsAsciiDigit(text[left]) || text[left] is '-' or '.' or '/' && left >= 1 && char.IsAsciiDigit(text[left - 1]));
            bool rightSplit = right < text.Length && (char.IsAsciiDigit(text[right]) || text[right] is '-' or '.' or '/' && right + 1 < text.Length && char.IsAsciiDigit(text[right + 1]));
            if (!leftSplit && !rightSplit)
            {
                return true;
            }
        }
        return false;
    }

    private static int FindLabel(string line, string label, int startAt)
    {
        // A letter before the label rejects a match. A letter after it rejects a match only when
        // the label ends in a letter, so "Rechnungs-Nr." may touch the next word, but "Rechnung"
        // does not match inside "Rechnungsdatum".
        for (int at = startAt < line.Length ? line.IndexOf(label, startAt, StringComparison.OrdinalIgnoreCase) : -1;
             at >= 0; at = line.IndexOf(label, at + 1, StringComparison.OrdinalIgnoreCase))
        {
            int left = at - 1, right = at + label.Length;
            if (!(left >= 0 && char.IsLetter(line[left])) && !(right < line.Length && char.IsLetter(line[right]) && char.IsLetter(label[^1])))
            {
                return at;
            }
        }
        return -1;
    }

    // The first token after a label that holds a digit.
    private static string? ReadIdentifier(string rest)
    {
        // For example, " Nr. 2024-17." splits into "Nr." and "2024-17.", which gives "2024-17".
        foreach (string token in rest.Split([' ', ':', '#', '\t'], StringSplitOptions.RemoveEmptyEntries))
        {
            if (token.Any(char.IsAsciiDigit))
            {
                // A punctuation mark glued to the number is no part of it.
                return token.TrimEnd('.', ',', ';');
            }
        }
        return null;
    }

    // The first run of digits with at least two separators that is long enough for a date.
    private static string? ReadDate(string rest)
    {
        // For example, ": 05.03.2024." gives "05.03.2024", while "1.2." has two separators but
        // shrinks to "1.2", which is too short, so the search goes on.
        for (int at = 0; at < rest.Length; at++)
        {
            if (!char.IsAsciiDigit(rest[at]))
            {
                continue;
            }
            int end = at, separators = 0;
            while (end < rest.Length && (char.IsAsciiDigit(rest[end]) || rest[end] is '.' or '-' or '/'))
            {
                separators += rest[end] is '.' or '-' or '/' ? 1 : 0;
                end++;
            }
            string candidate = rest[at..end].TrimEnd('.', '/', '-');
            if (separators >= 2 && candidate.Length >= 6)
            {
                return candidate;
            }
            at = end;
        }
        return null;
    }

    private static string? ReadAmount(string rest)
    {
        string? shown = null;
        // Every run of digits joined by separators followed by digits is read, and the last one
        // with two decimals is kept. For example, "100,00 € zzgl. 19,00" gives "19,00".
        for (int at = 0; at < rest.Length; at++)
        {
            if (!char.IsAsciiDigit(rest[at]))
            {
                continue;
            }
            int end = at;
            while (end < rest.Length && (char.IsAsciiDigit(rest[end])
                || rest[end] is '.' or ',' or '\'' or '’' && end + 1 < rest.Length && char.IsAsciiDigit(rest[end + 1])))
            {
                end++;
            }
            string candidate = rest[at..end];
            if (candidate.Length >= 4 && candidate[^3] is '.' or ',')
            {
                shown = candidate;
            }
            at = end;
        }
        return shown;
    }

    private static string Squeeze(string text)
    {
        // Removes every whitespace character, for comparing identifiers, names and IBANs without
        // their spacing.
        StringBuilder result = new(text.Length);
        foreach (char c in text)
        {
            if (!char.IsWhiteSpace(c))
            {
                result.Append(c);
            }
        }
        return result.ToString();
    }

    private static string Collapse(string text)
    {
        StringBuilder result = new(text.Length);
        // Leading and trailing whitespace is dropped and each inner run becomes one blank, since
        // space is set only after a first character.
        bool space = false;
        foreach (char c in text)
        {
            if (char.IsWhiteSpace(c))
            {
                space = result.Length > 0;
                continue;
            }
            if (space)
            {
                result.Append(' ');
                space = false;
            }
            result.Append(c);
        }
        return result.ToString();
    }

    // Blanks out every run of IBAN shape, so the identifier search does not read digits of an
    // account as a number.
    internal static string MaskIbans(string flat)
    {
        char[]? masked = null;
        // A run starts only at the start of the text or after a blank, with two letters and two
        // digits, and it extends over blank-separated words of letters and digits up to 34
        // characters.
        for (int at = 0; at + 4 <= flat.Length; at++)
        {
            if (at > 0 && flat[at - 1] != ' ' || !char.IsAsciiLetter(flat[at]) || !char.IsAsciiLetter(flat[at + 1]) || !char.IsAsciiDigit(flat[at + 2]) || !char.IsAsciiDigit(flat[at + 3]))
            {
                continue;
            }
            StringBuilder token = new();
            int end = at;
            int match = -1;
            while (end < flat.Length)
            {
                int next = flat.IndexOf(' ', end);
                next = next < 0 ? flat.Length : next;
                ReadOnlySpan<char> word = flat.AsSpan(end, next - end);
                if (word.IsEmpty || word.ContainsAnyExcept(Alphanumerics) || token.Length + word.Length > 34)
                {
                    break;
                }
                token.Append(word);
                if (IsIban(token.ToString().ToUpperInvariant()))
                {
                    // match marks the end of the last word that kept the run shaped like an IBAN,
                    // and the blanked span ends there.
                    match = next;
                }
                end = next + 1;
            }
            if (match <= at)
            {
                continue;
            }
            masked ??= flat.ToCharArray();
            Array.Fill(masked, ' ', at, match - at);
            at = match;
        }
        // When no run is masked, the input string is returned as it is.
        return masked is null ? flat : new(masked);
    }

    // A money sum with two decimals, with or without thousands groups, but no rate.
    [GeneratedRegex(@"(?<![\d.,])\d{1,3}(?:[.,'\u00A0 ]\d{3})*[.,]\d{2}(?![\d]|[.,]\d|\s?%)|(?<![\d.,])\d+[.,]\d{2}(?![\d]|[.,]\d|\s?%)", RegexOptions.CultureInvariant)]
    private static partial Regex PrintedAmount();

    // A written percentage.
    [GeneratedRegex(@"(?<![\d.,])\d+(?:[.,]\d+)?\s?%", RegexOptions.CultureInvariant)]
    private static partial Regex Percentage();

    /// <summary>
    /// Text holds the positional reading followed by the content-order reading. Limits and Findings
    /// are messages prefixed with the page number, and Annotations pairs a page number with each
    /// annotation text.
    /// </summary>
    private sealed record PagesText(string Text, IReadOnlyList<Row> Rows, IReadOnlyList<string> Limits, IReadOnlyList<string> Findings, IReadOnlyList<(int Page, string Text)> Annotations);

    /// <summary>
    /// Page is the extractor's page index, and ReadUnderLabel looks below a heading only within one
    /// page.
    /// </summary>
    private sealed record Row(int Page, Word[] Words);

    /// <summary>
    /// Left and Right are the horizontal edges of a word's first and last glyph.
    /// </summary>
    private readonly record struct Word(string Text, double Left, double Right);

    /// <summary>
    /// Holds the views of one text that the different searches need, built once in each Compare.
    /// </summary>
    private sealed class PageText
    {
        public PageText(string raw, IReadOnlyList<Row> rows)
        {
            Rows = rows;
            // Lines are split on line breaks and collapsed, and empty lines, such as the blank
            // line between pages, are dropped.
            Lines = raw.Split('\n').Select(Collapse).Where(l => l.Length > 0).ToArray();
            // Flat joins the lines with single blanks, so amounts, dates and identifiers are also
            // found across line ends.
            Flat = string.Join(' ', Lines);
            // Squeezed is built from the raw text with all whitespace removed, for the IBAN and
            // name searches.
            Squeezed = Squeeze(raw);
            // Only purely numeric invoice numbers are searched in this view.
            FlatWithoutIbans = MaskIbans(Flat);
        }

        /// <summary>
        /// Set by Compare to the non-zero net and gross totals, and read only by ReadUnderLabel.
        /// </summary>
        public decimal[] Totals { get; init; } = [];

        public string FlatWithoutIbans { get; }

        public string[] Lines { get; }

        public string Flat { get; }

        public string Squeezed { get; }

        public IReadOnlyList<Row> Rows { get; }
    }
}
