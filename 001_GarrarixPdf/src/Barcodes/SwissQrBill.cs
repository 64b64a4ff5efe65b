/*
 * Lays out a fixed 210 × 105 mm Swiss QR-bill on a PDF canvas. Measure either accepts the whole
 * form or asks for a wrap, and both Draw overloads lead into one routine that moves to the form's
 * origin, draws the optional separation marks, then the receipt and then the payment part.
 * Positions are written in millimetres and turned into points through Mm, measured from the form's
 * lower-left corner with y growing upward. The QR module model is built once in the constructor
 * and reused on every draw, and the label texts are picked per language at draw time. Section,
 * Fit, Text and CornerMarks serve both parts, and Fit shortens values to their column with an
 * ellipsis.
 */
using Garrarix.Pdf.Graphics;
using Garrarix.Pdf.Layout;

namespace Garrarix.Pdf.Barcodes;

/// <summary>Swiss QR-bill, exactly 210 × 105 mm.</summary>
/// <remarks>
/// The form holds a 62 mm wide receipt on the left and the payment part on the right;
/// the QR code is 46 mm and carries a 7 mm Swiss cross in its centre.
/// </remarks>
public sealed class SwissQrBill : IElement
{
    /// <summary>
    /// 72 points per inch divided by 25.4 mm per inch gives about 2.8346 pt per millimetre; every
    /// other length in the class is a multiple of this.
    /// </summary>
    private const double Mm = 72d / 25.4;                 // points per millimetre
    /// <summary>
    /// Also the x position of the vertical receipt/payment boundary and the left edge of the
    /// payment part's margin.
    /// </summary>
    private const double ReceiptWidth = 62 * Mm;          // 175.748 pt
    private const double Margin = 5 * Mm;                 //  14.173 pt
    private const double QrSide = 46 * Mm;                // 130.394 pt

    // value column widths of the receipt and of the payment part's information column (118 mm → 205 mm)
    private const double ReceiptColumn = 52 * Mm;
    private const double PaymentColumn = 87 * Mm;

    /// <summary>Full QR-bill width.</summary>
    public const double Width = 210 * Mm;

    /// <summary>Full QR-bill height.</summary>
    public const double Height = 105 * Mm;

    /// <summary>
    /// Shared by every text call; Text falls back to Regular when no font is passed.
    /// </summary>
    private static readonly PdfStandardFont Regular = PdfStandardFont.Helvetica;
    private static readonly PdfStandardFont Bold = PdfStandardFont.HelveticaBold;

    /// <summary>Creates a Swiss QR-bill with one receipt/payment separation policy.</summary>
    public SwissQrBill(QrBill bill, QrBillLanguage language = QrBillLanguage.English, bool separators = true)
        : this(bill, language, separators ? QrBillSeparation.WorkLine : QrBillSeparation.None) { }

    /// <summary>Creates a validated Swiss QR-bill and immediately validates its QR payload.</summary>
    public SwissQrBill(QrBill bill, QrBillLanguage language, QrBillSeparation separation)
    {
        // Both enum checks run before anything is assigned, so an undefined cast value such as
        // (QrBillLanguage)99 fails here and never reaches the English fallback in
        // QrBillLabels.For.
        ArgumentNullException.ThrowIfNull(bill);
        if (!Enum.IsDefined(language)) throw new ArgumentOutOfRangeException(nameof(language), language, "Unknown QR-bill language.");
        if (!Enum.IsDefined(separation)) throw new ArgumentOutOfRangeException(nameof(separation), separation, "Unknown QR-bill separation.");
        Bill = bill;
        Language = language;
        Separation = separation;
        // Encoding happens once here, so any exception from QrCode.Encode comes out of the
        // constructor, and each later Draw reuses the same Code.
        Code = QrCode.Encode(bill);
    }

    /// <summary>Validated QR-bill data.</summary>
    public QrBill Bill { get; }

    /// <summary>Rendering language for fixed form labels.</summary>
    public QrBillLanguage Language { get; }

    /// <summary>Whether boundary lines and cutting marks should be drawn.</summary>
    public bool Separators => Separation != QrBillSeparation.None;

    /// <summary>Receipt/payment boundary rendering policy.</summary>
    public QrBillSeparation Separation { get; }

    /// <summary>Validated QR code module model.</summary>
    internal QrCode Code { get; }

    /// <summary>The bill is fixed-size: full or not at all.</summary>
    public SpacePlan Measure(Size available) =>
        available.Height + 1e-6 < Height || available.Width + 1e-6 < Width
            ? SpacePlan.Wrap()
            : SpacePlan.Full(Width, Height);

    /// <summary>Draws the form into the remaining space, aligned to its top.</summary>
    public void Draw(IDrawContext context, Size size)
    {
        // size.Height - Height puts the form's top edge at the top of the given space; with a
        // space 841.89 pt high the form starts at y ≈ 544.25.
        ArgumentNullException.ThrowIfNull(context);
        Draw(context.Canvas, 0, size.Height - Height);
    }

    /// <summary>Draws the form with its lower-left corner at (x, y).</summary>
    public void Draw(PdfCanvas canvas, double x, double y)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        var labels = QrBillLabels.For(Language);
        // Every later coordinate is relative to the form origin; the matching RestoreState at the
        // end removes the translation so the caller's canvas state is left as it was.
        canvas.SaveState().Translate(x, y);

        // Dashed lines are drawn for both WorkLine and Note, inside their own SaveState so the
        // dash pattern and line width don't carry over into the later text and corner marks.
        if (Separators)
        {
            // dashed upper boundary and receipt/payment boundary
            canvas.SaveState()
                .SetLineWidth(0.5)
                .SetDash([3, 2], 0)
                .SetStrokeColor(DeviceGray.Black)
                .MoveTo(0, Height).LineTo(Width, Height)
                .MoveTo(ReceiptWidth, 0).LineTo(ReceiptWidth, Height)
                .Stroke()
                .RestoreState();
        }
        // The scissors must come after the dashed lines, because each one paints a white rectangle
        // over the line beneath it.
        if (Separation == QrBillSeparation.WorkLine)
        {
            // The second scissors is rotated -90° so its blades follow the vertical boundary at 62
            // mm.
            Scissors(canvas, 9 * Mm, Height, 0);                              // top-left: upper work line
            Scissors(canvas, ReceiptWidth, 96 * Mm, -90);                     // right: receipt/payment part
        }
        else if (Separation == QrBillSeparation.Note)
            BarcodeCanvas.CenteredText(canvas, labels.SeparateBeforePaying, Height, 106.5 * Mm, 7, DeviceGray.Black, Regular);

        // The receipt and the payment part share no state apart from the canvas and the labels, so
        // their order doesn't change the output.
        DrawReceipt(canvas, labels);
        DrawPaymentPart(canvas, labels);

        canvas.RestoreState();
    }

    /// <summary>
    /// The canvas is moved to (x, y) and rotated, so the shapes below are drawn around a local
    /// origin: a 5 × 3.2 mm white patch, two stroked pivot circles and two thin filled blades.
    /// </summary>
    private static void Scissors(PdfCanvas canvas, double x, double y, double degrees) => canvas
        .SaveState()
        .Translate(x, y).Rotate(degrees)
        .SetFillColor(DeviceGray.White)
        .Rectangle(-2.5 * Mm, -1.6 * Mm, 5 * Mm, 3.2 * Mm).Fill()           // blank around the blades
        .SetLineWidth(0.45)
        .SetStrokeColor(DeviceGray.Black)
        .SetFillColor(DeviceGray.Black)
        .Ellipse(-1.95 * Mm, 0.85 * Mm, 0.55 * Mm, 0.55 * Mm)               // the two pivots
        .Ellipse(-1.95 * Mm, -0.85 * Mm, 0.55 * Mm, 0.55 * Mm)
        .Stroke()
        .MoveTo(-1.4 * Mm, 0.6 * Mm).LineTo(2.5 * Mm, -0.15 * Mm).LineTo(2.5 * Mm, 0.1 * Mm).ClosePath()
        .MoveTo(-1.4 * Mm, -0.6 * Mm).LineTo(2.5 * Mm, 0.15 * Mm).LineTo(2.5 * Mm, -0.1 * Mm).ClosePath()
        .Fill()
        .RestoreState();

    // ----------------------------------------------------------------- receipt: 5 mm → 62 mm

    private void DrawReceipt(PdfCanvas canvas, QrBillLabels labels)
    {
        double x = Margin;
        // The title's top lies on the 5 mm margin, so its baseline is 11 pt lower: 297.64 − 14.17
        // − 11 ≈ 272.46 pt.
        double top = Height - Margin - 11;                                 // baseline of the 11 pt title

        Text(canvas, labels.Receipt, x, top, 11, Bold);
        double y = top - 7 * Mm;

        // The formatted account is the first value line and the creditor's display lines follow;
        // each Section returns the baseline for the next heading.
        y = Section(canvas, x, y, labels.Account, new[] { Bill.FormattedAccount() }
                .Concat(Bill.Creditor.DisplayLines()).ToArray(), 6, 8, ReceiptColumn);
        if (Bill.FormattedReference() is { } reference)
            y = Section(canvas, x, y, labels.Reference, [reference], 6, 8, ReceiptColumn);
        if (Bill.Debtor is { } debtor)
            Section(canvas, x, y, labels.PayableBy, [.. debtor.DisplayLines()], 6, 8, ReceiptColumn);
        else
        {
            // With no debtor, a 20 mm high box of corner marks is drawn, starting 2 pt below the
            // label's baseline.
            Text(canvas, labels.PayableByBlank, x, y, 6, Bold);
            CornerMarks(canvas, x, y - 2 - 20 * Mm, ReceiptColumn, 20 * Mm);
        }

        // bottom block: currency + amount side by side, then acceptance point at the foot
        double blockTop = 37 * Mm;
        Text(canvas, labels.Currency, x, blockTop, 6, Bold);
        // The value sits 11 pt below its 6 pt heading; the amount column begins 12 mm to the right
        // of the currency.
        Text(canvas, Bill.Currency, x, blockTop - 11, 8);
        Text(canvas, labels.Amount, x + 12 * Mm, blockTop, 6, Bold);
        // The empty amount box spans 27–57 mm, so its right edge lines up with the receipt's right
        // margin.
        if (Bill.FormattedAmount() is { } amount) Text(canvas, amount, x + 12 * Mm, blockTop - 11, 8);
        else CornerMarks(canvas, 27 * Mm, blockTop - 2 - 10 * Mm, 30 * Mm, 10 * Mm);

        // right-aligned acceptance point
        string acceptance = labels.AcceptancePoint;
        // Right aligned: x is the 57 mm margin line minus the label's measured width in 6 pt bold.
        Text(canvas, acceptance, (ReceiptWidth - Margin) - BarcodeCanvas.Width(acceptance, 6, Bold), 23 * Mm, 6, Bold);
    }

    // ------------------------------------------------------- payment part: 67 mm → 205 mm

    private void DrawPaymentPart(PdfCanvas canvas, QrBillLabels labels)
    {
        // 62 mm receipt plus the 5 mm margin gives 67 mm.
        double left = ReceiptWidth + Margin;                               // 67 mm
        double top = Height - Margin - 11;

        Text(canvas, labels.PaymentPart, left, top, 11, Bold);

        double qrBottom = 42 * Mm;
        // Dividing the 46 mm side by Code.Size scales the symbol to a fixed size; a Size of 50
        // gives about 2.61 pt per module.
        double module = QrSide / Code.Size;
        BarcodeCanvas.DrawModules(canvas, Code.Modules, left, qrBottom, module);
        // The offset of 23 mm on both axes is half of 46 mm, so the cross sits at the centre of
        // the QR square.
        SwissCross(canvas, left + 23 * Mm, qrBottom + 23 * Mm);

        double y = 37 * Mm;
        Text(canvas, labels.Currency, left, y, 8, Bold);
        Text(canvas, Bill.Currency, left, y - 13, 10);
        Text(canvas, labels.Amount, left + 14 * Mm, y, 8, Bold);
        if (Bill.FormattedAmount() is { } amount) Text(canvas, amount, left + 14 * Mm, y - 13, 10);
        else CornerMarks(canvas, left + 11 * Mm, y - 4 - 15 * Mm, 40 * Mm, 15 * Mm);

        double right = 118 * Mm;                                           // information column
        // The information column starts 8 pt under the top margin, level with the top of its 8 pt
        // headings.
        y = Height - Margin - 8;
        y = Section(canvas, right, y, labels.Account, new[] { Bill.FormattedAccount() }
                .Concat(Bill.Creditor.DisplayLines()).ToArray(), 8, 10, PaymentColumn);
        if (Bill.FormattedReference() is { } reference)
            y = Section(canvas, right, y, labels.Reference, [reference], 8, 10, PaymentColumn);
        // OfType drops a null Message or BillInformation; the message comes first when both are
        // present.
        string[] info = new[] { Bill.Message, Bill.BillInformation }.OfType<string>().ToArray();
        if (info.Length != 0)
            y = Section(canvas, right, y, labels.AdditionalInformation, info, 8, 10, PaymentColumn);
        if (Bill.Debtor is { } debtor)
            Section(canvas, right, y, labels.PayableBy, [.. debtor.DisplayLines()], 8, 10, PaymentColumn);
        else
        {
            Text(canvas, labels.PayableByBlank, right, y, 8, Bold);
            // The 65 mm wide debtor box starts 4 pt below the label and ends at 183 mm.
            CornerMarks(canvas, right, y - 4 - 25 * Mm, 65 * Mm, 25 * Mm);
        }

        // With two procedures the first baseline is raised by 8 pt, so the second one lands on
        // Margin + 1; with one procedure it sits on Margin + 1 itself.
        double infoBaseline = Margin + (Bill.AlternativeProcedures.Count == 2 ? 8 : 0) + 1;
        foreach (var procedure in Bill.AlternativeProcedures)
        {
            // The parameter up to and including the first slash is bold.
            int delimiter = procedure.IndexOf('/', StringComparison.Ordinal);
            // For "AB/xyz" the bold part is "AB/" and the value is "xyz"; with no slash, or a
            // slash at index 0, the bold part is empty and the whole string is the value.
            string parameter = delimiter > 0 ? procedure[..(delimiter + 1)] : string.Empty;
            // The value may use the space from the end of the bold part to the right margin at 205
            // mm.
            string value = Fit(procedure[parameter.Length..], Width - Margin - left - BarcodeCanvas.Width(parameter, 7, Bold), 7, Regular);
            Text(canvas, parameter, left, infoBaseline, 7, Bold);
            Text(canvas, value, left + BarcodeCanvas.Width(parameter, 7, Bold), infoBaseline, 7);
            infoBaseline -= 8;
        }
    }

    // --------------------------------------------------------------- primitives

    private static double Section(PdfCanvas canvas, double x, double y, string heading, IReadOnlyList<string> lines,
        double headingSize, double valueSize, double column)
    {
        // Headings at 6 pt followed by 8 pt values with three lines: the values go to y−9, y−18
        // and y−27, and the method returns y−40.8, which leaves a gap of 0.6 × the value size.
        Text(canvas, heading, x, y, headingSize, Bold);
        double step = valueSize + 1;
        y -= step;
        foreach (var line in lines)
        {
            Text(canvas, Fit(line, column, valueSize, Regular), x, y, valueSize);
            y -= step;
        }
        return y - valueSize * 0.6;
    }

    internal static string Fit(string text, double width, double size, PdfStandardFont font)
    {
        // Text that already fits is returned unchanged, with no ellipsis.
        if (BarcodeCanvas.Width(text, size, font) <= width) return text;
        int end = text.Length;
        // Characters are dropped from the end one by one, and the width is checked with the
        // trailing spaces trimmed and the ellipsis added; if not even the ellipsis alone fits, end
        // reaches 0 and only "…" is returned.
        while (end > 0 && BarcodeCanvas.Width(text[..end].TrimEnd() + "…", size, font) > width)
        {
            end--;
            // Never split a surrogate pair: a half pair has no glyph and corrupts the drawn text.
            if (end > 0 && char.IsLowSurrogate(text[end])) end--;
        }
        return text[..end].TrimEnd() + "…";
    }

    /// <summary>
    /// All text is black; font can be left out because a static readonly field can't be a default
    /// value.
    /// </summary>
    private static void Text(PdfCanvas canvas, string text, double x, double baseline, double size, PdfStandardFont? font = null) =>
        BarcodeCanvas.Text(canvas, text, x, baseline, size, DeviceGray.Black, font ?? Regular);

    /// <summary>
    /// (x, y) is the lower-left corner of the box; only four L-shaped corners, each 3 mm long, are
    /// stroked, never the full rectangle.
    /// </summary>
    private static void CornerMarks(PdfCanvas canvas, double x, double y, double width, double height)
    {
        const double mark = 3 * Mm;
        canvas.SaveState().SetLineWidth(0.75).SetStrokeColor(DeviceGray.Black)
            .MoveTo(x, y + height - mark).LineTo(x, y + height).LineTo(x + mark, y + height)
            .MoveTo(x + width - mark, y + height).LineTo(x + width, y + height).LineTo(x + width, y + height - mark)
            .MoveTo(x, y + mark).LineTo(x, y).LineTo(x + mark, y)
            .MoveTo(x + width - mark, y).LineTo(x + width, y).LineTo(x + width, y + mark)
            .Stroke().RestoreState();
    }

    /// <summary>
    /// (cx, cy) is the cross's centre; the two white bars, 1.17 × 3.9 mm each, overlap to form the
    /// cross inside the black square.
    /// </summary>
    private static void SwissCross(PdfCanvas canvas, double cx, double cy) => canvas
        .SaveState()
        // 7 mm white square around a 6 mm black square with a white cross, centred on the QR code
        .SetFillColor(DeviceGray.White).Rectangle(cx - 3.5 * Mm, cy - 3.5 * Mm, 7 * Mm, 7 * Mm).Fill()
        .SetFillColor(DeviceGray.Black).Rectangle(cx - 3 * Mm, cy - 3 * Mm, 6 * Mm, 6 * Mm).Fill()
        .SetFillColor(DeviceGray.White).Rectangle(cx - 0.585 * Mm, cy - 1.95 * Mm, 1.17 * Mm, 3.9 * Mm)
        .Rectangle(cx - 1.95 * Mm, cy - 0.585 * Mm, 3.9 * Mm, 1.17 * Mm).Fill()
        .RestoreState();
}

/// <summary>
/// Records are built by position, so each language row must keep the same order as these
/// parameters.
/// </summary>
internal sealed record QrBillLabels(
    string Receipt, string PaymentPart, string Account, string Reference, string AdditionalInformation,
    string PayableBy, string PayableByBlank, string Currency, string Amount, string AcceptancePoint,
    string SeparateBeforePaying)
{
    /// <summary>
    /// Any value not matched here gets English; the constructor's enum check means only English
    /// itself can reach that arm.
    /// </summary>
    public static QrBillLabels For(QrBillLanguage language) => language switch
    {
        QrBillLanguage.German => German,
        QrBillLanguage.French => French,
        QrBillLanguage.Italian => Italian,
        QrBillLanguage.Romansh => Romansh,
        _ => English
    };

    private static readonly QrBillLabels English = new(
        "Receipt", "Payment part", "Account / Payable to", "Reference", "Additional information",
        "Payable by", "Payable by (name/address)", "Currency", "Amount",
        "Acceptance point", "Separate before paying in");
    private static readonly QrBillLabels German = new(
        "Empfangsschein", "Zahlteil", "Konto / Zahlbar an", "Referenz", "Zusätzliche Informationen",
        "Zahlbar durch", "Zahlbar durch (Name/Adresse)", "Währung", "Betrag",
        "Annahmestelle", "Vor der Einzahlung abzutrennen");
    private static readonly QrBillLabels French = new(
        "Récépissé", "Section paiement", "Compte / Payable à", "Référence", "Informations supplémentaires",
        "Payable par", "Payable par (nom/adresse)", "Monnaie", "Montant",
        "Point de dépôt", "A détacher avant le versement");
    private static readonly QrBillLabels Romansh = new(
        "Quittanza", "Part da pajament", "Conto / Da pajar a", "Referenza", "Infurmaziuns supplementaras",
        "Da pajar da", "Da pajar da (num/adressa)", "Valuta", "Import",
        "Post da recepziun", "Da distatgar avant che pajar");
    private static readonly QrBillLabels Italian = new(
        "Ricevuta", "Sezione pagamento", "Conto / Pagabile a", "Riferimento", "Informazioni supplementari",
        "Pagabile da", "Pagabile da (nome/indirizzo)", "Valuta", "Importo",
        "Punto di accettazione", "Da staccare prima del versamento");
}
