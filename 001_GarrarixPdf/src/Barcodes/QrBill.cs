using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Text;
using Garrarix.Pdf.Extract;

namespace Garrarix.Pdf.Barcodes;

/// <summary>
/// A Swiss QR-bill: a QR code carrying payment data, following version 0200 of the payload described
/// by the implementation guidelines of the Swiss Payment Standards.
/// </summary>
public sealed class QrBill : IQrPayload
{
    /// <summary>The payload holds at most 997 characters.</summary>
    private const int MaxPayloadLength = 997;

    internal const string Standard = "Swiss Payment Standards";
    /// <summary>
    /// 31 fixed lines, one bill-information line and two alternative procedures: 31 + 1 + 2 = 34.
    /// </summary>
    private const int MaxPayloadLines = 34;

    /// <summary>
    /// The order matches the seven lines of an address block. ReadAddress and the ultimate-creditor
    /// check index this array by the line's offset within the block.
    /// </summary>
    private static readonly string[] AddressFields = ["AdrTp", "Name", "StrtNmOrAdrLine1", "BldgNbOrAdrLine2", "PstCd", "TwnNm", "Ctry"];

    private QrBill(string account, QrBillAddress creditor, decimal? amount, string currency, QrBillAddress? debtor,
        QrBillReferenceType referenceType, string? reference, string? message, string? billInformation,
        IReadOnlyList<string>? alternativeProcedures = null)
    {
        Account = account;
        Creditor = creditor;
        Amount = amount;
        Currency = currency;
        Debtor = debtor;
        ReferenceType = referenceType;
        Reference = reference;
        Message = message;
        BillInformation = billInformation;
        // A null list becomes empty, so AlternativeProcedures.Count is always safe to read.
        AlternativeProcedures = alternativeProcedures ?? [];
    }

    /// <summary>
    /// Other ways of paying the bill, following the bill information in the payload
    /// (up to 100 characters each, at most two of them).
    /// </summary>
    public IReadOnlyList<string> AlternativeProcedures { get; }

    /// <summary>
    /// This bill with other ways of paying it (up to 100 characters each, two at most), each on a line
    /// of its own after the bill information in the payload.
    /// </summary>
    public QrBill WithAlternativeProcedures(params IEnumerable<string> procedures)
    {
        ArgumentNullException.ThrowIfNull(procedures);
        // The procedures are read once, because they are both checked and stored.
        var listed = procedures.ToList();
        if (listed.Count > 2)
            throw new ArgumentException($"A QR-bill has at most two alternative procedures, not {listed.Count}.", nameof(procedures));
        foreach (var procedure in listed)
        {
            ArgumentNullException.ThrowIfNull(procedure, nameof(procedures));
            if (procedure.Length is > 100 or 0)
                throw new ArgumentException($"An alternative procedure of a QR-bill has 1 to 100 characters, not {procedure.Length}.", nameof(procedures));
            if (procedure.Contains('\n') || procedure.Contains('\r'))
                throw new ArgumentException("An alternative procedure of a QR-bill is a single line.", nameof(procedures));
            PaymentChecks.SingleLine(procedure, nameof(procedures));
            var forbidden = PaymentCharacters.Problem(procedure, "alternative procedure", Standard);
            if (forbidden is not null)
                throw new ArgumentException(forbidden, nameof(procedures));
        }
        var bill = new QrBill(Account, Creditor, Amount, Currency, Debtor, ReferenceType, Reference, Message, BillInformation, listed);
        // The length depends on every field, so the new bill is built and measured. Each procedure
        // adds its length plus a newline, and without bill information an empty line is added
        // before them.
        if (bill.ToPayload().Length > MaxPayloadLength)
            throw new ArgumentException($"With the alternative procedures the payload has more than {MaxPayloadLength} characters.", nameof(procedures));
        return bill;
    }

    /// <summary>The account the bill is paid to: a <c>CH</c> or <c>LI</c> IBAN, or one with institution 30000 to 31999 as a QR-IBAN.</summary>
    public string Account { get; }
    /// <summary>Whom the bill is payable to.</summary>
    public QrBillAddress Creditor { get; }
    /// <summary>The amount, with two decimals up to 999 999 999.99; <c>null</c> for none to be given.</summary>
    public decimal? Amount { get; }
    /// <summary>The currency, CHF or EUR.</summary>
    public string Currency { get; }
    /// <summary>Whom the bill is addressed to; <c>null</c> for no debtor.</summary>
    public QrBillAddress? Debtor { get; }
    /// <summary>The kind of <see cref="Reference"/>. Reference type in the payload.</summary>
    public QrBillReferenceType ReferenceType { get; }
    /// <summary>The reference that goes with the payment; <c>null</c> for <see cref="QrBillReferenceType.None"/>.</summary>
    public string? Reference { get; }
    /// <summary>Unstructured information for the debtor; <c>null</c> for none.</summary>
    public string? Message { get; }
    /// <summary>
    /// Information for the debtor's bank records, starting with <c>//S1/</c> for Swico S1 data
    /// such as <c>//S1/10/2403001/11/240531/20/19745278/31/240601</c>; <c>null</c> for none. The
    /// message and the bill information are together at most 140 characters long.
    /// </summary>
    public string? BillInformation { get; }


    /// <summary>
    /// Differences from the implementation guidelines, beyond what <see cref="Create"/> checks.
    /// </summary>
    ///
    /// <remarks>
    /// <para>Under version 2.4 a QR-IBAN with a QR reference is CHF only; a bill in EUR carries an
    /// ordinary IBAN with a creditor reference (RF…) or none.</para>
    /// <para>Bill information starting with <c>//S1/</c> is checked against Swico S1.</para>
    /// </remarks>
    public IReadOnlyList<QrBillProblem> CheckGuidelines(QrBillGuidelines guidelines = QrBillGuidelines.Version24)
    {
        var problems = new List<QrBillProblem>();
        if (guidelines == QrBillGuidelines.Version24 && Currency == "EUR" && IsQrIban)
            problems.Add(new(4, "IBAN", "Under version 2.4 of the guidelines a QR-IBAN with a QR reference is CHF only; a bill in EUR uses an "
                + "ordinary IBAN with a creditor reference (RF…) or an unstructured message."));
        if (BillInformation is not null)
            problems.AddRange(SwicoS1.Problems(BillInformation).Select(message => new QrBillProblem(32, "StrdBkgInf", message)));

        return problems;
    }

    /// <summary>
    /// Creates a bill, checking the arguments against the payment standard (whitespace in the account
    /// is allowed, a lower case <c>rf</c> in the creditor reference is accepted).
    /// </summary>
    /// <param name="account">
    /// The account the bill is paid to: a 21-character <c>CH</c> or <c>LI</c> IBAN, or a QR-IBAN, a
    /// 21-character IBAN with institution 30000 to 31999, which needs a QR reference.
    /// </param>
    /// <param name="creditor">Whom the bill is payable to.</param>
    /// <param name="amount">
    /// The amount, with at most two decimals, up to 999 999 999.99. <c>null</c> is a bill without an amount.
    /// </param>
    /// <param name="currency">CHF or EUR.</param>
    /// <param name="debtor">Whom the bill is addressed to; <c>null</c> for none.</param>
    /// <param name="reference">
    /// The reference the bill is paid with: a QR reference to go with a QR-IBAN, or a creditor
    /// reference (RF…) with an ordinary IBAN; <c>null</c> for none.
    /// </param>
    /// <param name="message">Unstructured information for the debtor. At most 140 characters together with the bill information.</param>
    /// <param name="billInformation">
    /// Information for the debtor's bank records, starting with <c>//</c>, such as the Swico S1 data
    /// <c>//S1/10/2403001/11/240531/20/19745278/31/240601</c>. At most 140 characters together with the message.
    /// </param>
    public static QrBill Create(
        string account, QrBillAddress creditor,
        decimal? amount = null, string currency = "CHF", QrBillAddress? debtor = null,
        string? reference = null, string? message = null, string? billInformation = null)
    {
        ArgumentNullException.ThrowIfNull(account);
        ArgumentNullException.ThrowIfNull(creditor);

        var iban = PaymentChecks.CompactIban(account, nameof(account));
        if (iban.Length != 21 || (!iban.StartsWith("CH", StringComparison.Ordinal) && !iban.StartsWith("LI", StringComparison.Ordinal)))
            throw new ArgumentException($"A QR-bill account is a 21-character IBAN from Switzerland (CH) or Liechtenstein (LI), not '{account}'.", nameof(account));
        creditor.Check(nameof(creditor));
        debtor?.Check(nameof(debtor));
        // A value with a third decimal, such as 1.005, fails the rounding test. 1.50 passes, since
        // 1.50m equals 1.5m. Zero is allowed.
        if (amount is { } value && (value < 0 || value > 999_999_999.99m || decimal.Round(value, 2) != value))
            throw new ArgumentOutOfRangeException(nameof(amount), amount, "A QR-bill amount is between 0.00 and 999 999 999.99, with at most two decimals.");
        if (currency is not ("CHF" or "EUR"))
            throw new ArgumentException($"A QR-bill is in CHF or EUR, not '{currency}'.", nameof(currency));

        // This runs only after the 21-character check, because the institution is read from
        // characters 5 to 9. For example, CH4431999123000889012 gives 31999, a QR-IBAN.
        var qrIban = IsQrIbanAccount(iban);

        QrBillReferenceType referenceType;
        string? checkedReference = null;
        // A whitespace-only reference counts as none.
        if (string.IsNullOrWhiteSpace(reference))
            referenceType = QrBillReferenceType.None;
        else if (reference.TrimStart().StartsWith("RF", StringComparison.OrdinalIgnoreCase))
        {
            referenceType = QrBillReferenceType.CreditorReference;
            checkedReference = PaymentChecks.CreditorReference(reference, nameof(reference));
        }
        else
        {
            referenceType = QrBillReferenceType.QrReference;
            checkedReference = PaymentChecks.QrReference(reference, nameof(reference));
        }
        if (qrIban && referenceType != QrBillReferenceType.QrReference)
            throw new ArgumentException("A QR-IBAN needs a 27-digit QR reference.", nameof(reference));
        if (!qrIban && referenceType == QrBillReferenceType.QrReference)
            throw new ArgumentException("A QR reference only goes with a QR-IBAN; use a creditor reference (RF…) or none with an ordinary IBAN.", nameof(reference));

        if ((message?.Length ?? 0) + (billInformation?.Length ?? 0) > 140)
            throw new ArgumentException("The message and the bill information together may be up to 140 characters long.", nameof(message));

        // An empty string passes here and is stored as null below.
        if (billInformation is not null && billInformation.Length > 0 && !billInformation.StartsWith("//", StringComparison.Ordinal))
            throw new ArgumentException("Structured bill information starts with //, such as //S1/10/….", nameof(billInformation));
        //// Both texts are single lines.
        foreach (var text in new[] { message, billInformation })
        {
            if (text is not null && (text.Contains('\n') || text.Contains('\r')))
                throw new ArgumentException("The message and the bill information are single lines.", nameof(message));
            PaymentChecks.SingleLine(text, text == message ? nameof(message) : nameof(billInformation));
        }
        var forbidden = PaymentCharacters.Problem(message, "message", Standard);
        if (forbidden is not null)
            throw new ArgumentException(forbidden, nameof(message));
        forbidden = PaymentCharacters.Problem(billInformation, "bill information", Standard);
        if (forbidden is not null)
            throw new ArgumentException(forbidden, nameof(billInformation));

        // Empty message and bill information become null. ToPayload writes null as an empty line
        // and TryParse reads an empty line back as null.
        return new(
            account: iban, creditor, amount, currency,
            debtor: debtor,
            referenceType: referenceType,
            reference: checkedReference,
            message: string.IsNullOrEmpty(message) ? null : message,
            billInformation: string.IsNullOrEmpty(billInformation) ? null : billInformation);
    }

    /// <summary>Whether <see cref="Account"/> is a QR-IBAN, institution 30000 to 31999.</summary>
    public bool IsQrIban => IsQrIbanAccount(Account);


    /// <inheritdoc />
    public QrErrorCorrection ErrorCorrection => QrErrorCorrection.Medium;


    /// <inheritdoc />
    public int MaxVersion => 25;

    /// <summary>The lines of the payload, following version 0200 of the implementation guidelines.</summary>
    public string ToPayload()
    {
        var lines = new List<string>
        {
            "SPC", "0200", "1", Account,
        };
        lines.AddRange(Creditor.PayloadLines());
        //// Ultimate creditor: seven empty lines.
        lines.AddRange(Enumerable.Repeat(string.Empty, 7));
        // Invariant culture always writes a point and two decimals: 1949.5 gives 1949.50.
        lines.Add(Amount is { } amount ? amount.ToString("0.00", CultureInfo.InvariantCulture) : string.Empty);
        lines.Add(Currency);
        // Without a debtor, seven empty lines keep the reference at index 27 and 28 where TryParse
        // reads it.
        lines.AddRange(Debtor?.PayloadLines() ?? Enumerable.Repeat(string.Empty, 7));
        lines.Add(ToPayloadType(ReferenceType));
        lines.Add(Reference ?? string.Empty);
        lines.Add(Message ?? string.Empty);
        //// Trailer: the end of the payment data.
        lines.Add("EPD");
        // The bill-information line is written, even when empty, whenever alternative procedures
        // follow, because procedures are read by position after it. With neither present the
        // payload ends at EPD, which is why TryParse accepts 31 lines.
        if (BillInformation is not null || AlternativeProcedures.Count > 0)
            lines.Add(BillInformation ?? string.Empty);
        lines.AddRange(AlternativeProcedures);
        // The lines are joined with '\n' and have no trailing newline.
        return string.Join('\n', lines);
    }

    /// <summary>Parses the payload of a Swiss QR-bill, such as the text of a QR code.</summary>
    public static QrBill Parse(string payload)
    {
        ArgumentNullException.ThrowIfNull(payload);
        if (!TryParse(payload, out var bill, out var problems))
            throw new FormatException(problems[0].ToString());
        return bill;
    }

    /// <summary>
    /// Parses the payload of a Swiss QR-bill. An invalid payload gives the problems rather than an exception.
    /// </summary>
    public static bool TryParse(string payload, [NotNullWhen(true)] out QrBill? bill, out IReadOnlyList<QrBillProblem> problems)
    {
        ArgumentNullException.ThrowIfNull(payload);
        bill = null;
        var found = new List<QrBillProblem>();
        problems = found;
        if (payload.Length > MaxPayloadLength)
        {
            // This check comes before splitting, and the method returns at once.
            found.Add(new(0, "payload", $"A Swiss QR-bill payload has at most {MaxPayloadLength} characters, not {payload.Length}."));
            problems = Ordered(found);
            return false;
        }

        // A trailing newline counts as one more line. The length limit above already bounds this
        // count.
        var lineCount = payload.AsSpan().Count('\n') + 1;
        if (lineCount > MaxPayloadLines)
        {
            found.Add(new(0, "payload", $"A Swiss QR-bill payload has at most {MaxPayloadLines} lines, not {lineCount}."));
            problems = Ordered(found);
            return false;
        }

        // Trailing carriage returns are dropped so payloads with CRLF line ends read the same.
        var l = payload.Split('\n').Select(line => line.TrimEnd('\r')).ToArray();
        Expect(l, 0, "QRType", "SPC", found);
        Expect(l, 1, "Version", "0200", found);
        Expect(l, 2, "Coding", "1", found);
        // The header checks run first, so a short payload reports a wrong SPC, version or coding
        // together with its length. Expect copes with missing lines.
        if (l.Length < 31)
        {
            found.Add(new(0, "payload", $"A Swiss QR-bill payload starts with the lines SPC, 0200 and 1 and has at least 31 lines, not {l.Length}."));
            problems = Ordered(found);
            return false;
        }

        var account = ReadAccount(l[3], found);
        var creditor = ReadAddress(l, 4, "Cdtr", "creditor", required: true, found);
        //// Version 0200 leaves the ultimate creditor (lines 12 to 18) empty.
        for (var i = 11; i < 18; i++)
            if (l[i].Length > 0)
                found.Add(new(i + 1, "UltmtCdtr." + AddressFields[i - 11], "The ultimate creditor is not used in version 0200 and must be empty."));

        decimal? amount = null;
        // An empty line means a bill without an amount.
        if (l[18].Length > 0)
        {
            // IsPayloadAmount rejects forms decimal.TryParse would accept, such as "1949.7" or
            // ".50". AllowDecimalPoint alone also rules out signs, spaces and group separators.
            if (IsPayloadAmount(l[18]) && decimal.TryParse(l[18], NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var decoded) && decoded <= 999_999_999.99m)
                amount = decoded;
            else
                found.Add(new(19, "Amt", "The amount of a QR-bill is digits without leading zeros, a decimal point and two decimals, up to 999999999.99 (such as 1949.75), not '" + l[18] + "'."));
        }
        var currency = l[19];
        var currencyOk = currency is "CHF" or "EUR";
        if (!currencyOk)
            found.Add(new(20, "Ccy", $"A QR-bill is in CHF or EUR, not '{l[19]}'."));

        var debtor = ReadAddress(l, 20, "UltmtDbtr", "debtor", required: false, found);
        var reference = ReadReference(l[27], l[28], account, found);

        var message = l[29].Length == 0 ? null : l[29];
        var billInformation = l.Length > 31 && l[31].Length > 0 ? l[31] : null;

        var chars = PaymentChecks.SingleLineProblem(message) ?? PaymentCharacters.Problem(message, "message", Standard);
        if (chars is not null)
            found.Add(new(30, "Ustrd", chars));
        // The problem is put on the message line when there is a message, otherwise on the
        // bill-information line.
        if ((message?.Length ?? 0) + (billInformation?.Length ?? 0) > 140)
            found.Add(new(message is null ? 32 : 30, message is null ? "StrdBkgInf" : "Ustrd", "The message and the bill information together may be up to 140 characters long."));
        if (l[30] != "EPD")
            found.Add(new(31, "Trailer", $"A Swiss QR-bill payload has the trailer EPD in line 31, not '{l[30]}'."));

        if (billInformation is not null)
        {
            if (!billInformation.StartsWith("//", StringComparison.Ordinal))
                found.Add(new(32, "StrdBkgInf", "Structured bill information starts with //, such as //S1/10/….") );
            var problem = PaymentChecks.SingleLineProblem(billInformation) ?? PaymentCharacters.Problem(billInformation, "bill information", Standard);
            if (problem is not null)
                found.Add(new(32, "StrdBkgInf", problem));
        }

        var procedures = new List<string>();
        // Empty lines are skipped, so a trailing newline or blank line adds no procedure.
        for (var i = 32; i < l.Length; i++)
        {
            if (l[i].Length == 0)
                continue;
            procedures.Add(l[i]);
            if (l[i].Length > 100)
                found.Add(new(i + 1, "AltPmt", $"An alternative procedure of a QR-bill has at most 100 characters, not {l[i].Length}."));
            var forbidden = PaymentCharacters.Problem(l[i], "alternative procedure", Standard);
            if (forbidden is not null)
                found.Add(new(i + 1, "AltPmt", forbidden));
        }

        // ReadAccount and ReadAddress with required set return null only after adding a problem.
        // So the null checks never reject data that found did not. They also let account and
        // creditor be passed as non-null.
        if (found.Count > 0 || account is null || creditor is null)
        {
            problems = Ordered(found);
            return false;
        }

        try
        {
            // Create checks everything again, including the rules tying the reference to the
            // account. Its rejection becomes a line-0 problem, because an argument does not map to
            // one payload line.
            var created = Create(account, creditor, amount, l[19], debtor, reference, message, billInformation);
            // The private constructor keeps the procedures as read; their length and characters
            // were checked above.
            bill = procedures.Count == 0 ? created : new(created.Account, created.Creditor, created.Amount, created.Currency,
                created.Debtor, created.ReferenceType, created.Reference, created.Message, created.BillInformation, procedures);
            // From here currencyOk carries the result: it is true only when Create accepted the
            // data.
            currencyOk = true;
        }
        catch (ArgumentException exception)
        {
            found.Add(new(0, "payload", WithoutParameter(exception)));
            currencyOk = false;
        }
        // On false, problems is never empty: every path to false adds at least one problem.
        return currencyOk;
    }

    /// <summary>
    /// Finds a Swiss QR-bill on a page: the first QR code whose text starts with SPC and parses.
    /// </summary>
    public static bool TryFind(ExtractedPage page, [NotNullWhen(true)] out QrBill? bill, out IReadOnlyList<QrBillProblem> problems)
    {
        ArgumentNullException.ThrowIfNull(page);
        // withoutPaths lets the message suggest IncludePaths. For a whole file it is always false.
        return TryFindIn(QrCodeReader.Find(page), withoutPaths: page.Paths.Count == 0, out bill, out problems);
    }

    /// <inheritdoc cref="TryFind(ExtractedPage, out QrBill?, out IReadOnlyList{QrBillProblem})"/>
    public static bool TryFind(PdfFile file, [NotNullWhen(true)] out QrBill? bill, out IReadOnlyList<QrBillProblem> problems)
    {
        ArgumentNullException.ThrowIfNull(file);
        return TryFindIn(QrCodeReader.Find(file), withoutPaths: false, out bill, out problems);
    }

    private static bool TryFindIn(IReadOnlyList<FoundQrCode> codes, bool withoutPaths, [NotNullWhen(true)] out QrBill? bill, out IReadOnlyList<QrBillProblem> problems)
    {
        IReadOnlyList<QrBillProblem>? first = null;
        foreach (var code in codes)
            if (code.Text.StartsWith("SPC", StringComparison.Ordinal))
            {
                // The first SPC code that parses wins. The problems of the first SPC code that
                // fails are kept in case none parses.
                if (TryParse(code.Text, out bill, out var found))
                {
                    problems = [];
                    return true;
                }
                first ??= found;
            }
        bill = null;
        problems = first ?? [new(0, "QR code", withoutPaths
            ? "No Swiss QR code (a QR code whose text starts with SPC) was found in the images of the page. The page was read without its paths; extract it with IncludePaths to find a QR code drawn as vector paths."
            : "No Swiss QR code (a QR code whose text starts with SPC) was found.")];
        return false;
    }

    private static void Expect(string[] lines, int index, string field, string expected, List<QrBillProblem> problems)
    {
        if (index >= lines.Length || lines[index] != expected)
            problems.Add(new(index + 1, field, $"Line {index + 1} of a Swiss QR-bill payload is {expected}, not '{(index < lines.Length ? lines[index] : string.Empty)}'."));
    }

    private static string? ReadAccount(string text, List<QrBillProblem> problems)
    {
        try
        {
            // CompactIban may throw; that becomes a line-4 problem instead of an exception.
            var compact = PaymentChecks.CompactIban(text, "account");
            if (compact.Length == 21 && (compact.StartsWith("CH", StringComparison.Ordinal) || compact.StartsWith("LI", StringComparison.Ordinal)))
                return compact;
            problems.Add(new(4, "IBAN", $"A QR-bill account is a 21-character IBAN from Switzerland (CH) or Liechtenstein (LI), not '{text}'."));
        }
        catch (ArgumentException exception)
        {
            problems.Add(new(4, "IBAN", WithoutParameter(exception)));
        }
        return null;
    }

    /// <summary>
    /// Lines 28 and 29 of the payload: the reference type and the reference, checked against the account.
    /// </summary>
    private static string? ReadReference(string type, string text, string? iban, List<QrBillProblem> problems)
    {
        // When the account could not be read, iban is null and the reference is checked without
        // the QR-IBAN rules.
        var qrIban = iban is not null && IsQrIbanAccount(iban);
        switch (type)
        {
            case "QRR":
                if (iban is not null && !qrIban)
                    problems.Add(new(28, "Tp", $"The reference type QRR needs a QR-IBAN (institution identification 30000 to 31999); use SCOR or NON with an ordinary IBAN."));
                return CheckReference(text, PaymentChecks.QrReference, "The reference type QRR needs a 27-digit QR reference.", problems);
            case "SCOR":
                if (qrIban)
                    problems.Add(new(28, "Tp", "A QR-IBAN needs the reference type QRR and a 27-digit QR reference, not SCOR."));
                return CheckReference(text, PaymentChecks.CreditorReference, "The reference type SCOR needs a creditor reference (RF…).", problems);
            case "NON":
                if (qrIban)
                    problems.Add(new(28, "Tp", "A QR-IBAN needs the reference type QRR and a 27-digit QR reference, not NON."));
                if (text.Length > 0)
                    problems.Add(new(29, "Ref", "A QR-bill with the reference type NON has an empty reference."));
                return null;
            default:
                problems.Add(new(28, "Tp", $"The reference type of a QR-bill is QRR, SCOR or NON, not '{type}'."));
                return null;
        }
    }

    private static string? CheckReference(string text, Func<string, string, string> check, string missing, List<QrBillProblem> problems)
    {
        if (text.Length == 0)
        {
            problems.Add(new(29, "Ref", missing));
            return null;
        }
        try
        {
            return check(text, "reference");
        }
        catch (ArgumentException exception)
        {
            //// The parameter name is meaningless inside the payload.
            problems.Add(new(29, "Ref", WithoutParameter(exception)));
            return null;
        }
    }

    /// <summary>
    /// <see cref="ArgumentException.Message"/> with the parameter name appended, with that suffix
    /// removed; a problem in <c>TryParse</c> ought to name the payload's line, not the argument of
    /// <c>Create</c> that was never there.
    /// </summary>
    private static string WithoutParameter(ArgumentException exception) =>
        exception.ParamName is null ? exception.Message
            : exception.Message.Replace(" (Parameter '" + exception.ParamName + "')", string.Empty, StringComparison.Ordinal);


    /// <summary>
    /// OrderBy is stable, so problems on the same line keep the order they were found, and line-0
    /// problems come first.
    /// </summary>
    private static QrBillProblem[] Ordered(List<QrBillProblem> found) => found.OrderBy(p => p.Line).ToArray();

    /// <summary><paramref name="value"/>, or <c>null</c> when it is empty.</summary>
    internal static string? Optional(string value) => value.Length == 0 ? null : value;

    /// <summary>The creditor's or debtor's block, lines 5 to 11 (and 21 to 27) of the payload.</summary>
    private static QrBillAddress? ReadAddress(string[] lines, int start, string prefix, string role, bool required, List<QrBillProblem> problems)
    {
        // The block counts as absent only when all seven lines are empty. TryParse has already
        // ensured every index exists.
        if (lines[start].Length == 0 && lines.Skip(start + 1).Take(6).All(l => l.Length == 0))
        {
            if (required)
                problems.Add(new(start + 1, prefix + ".AdrTp", $"A QR-bill needs a {role}."));
            return null;
        }

        var before = problems.Count;
        // A wrong type is reported and the block is still read, so its other problems are listed
        // as well.
        if (lines[start] != "S")
            problems.Add(new(start + 1, prefix + ".AdrTp", $"The {role} of a QR-bill needs a structured address (type S), not '{lines[start]}'."));
        var address = new QrBillAddress(lines[start + 1], Optional(lines[start + 2]), Optional(lines[start + 3]),
            lines[start + 4], lines[start + 5], lines[start + 6]);
        // item is both the line offset within the block and the index into AddressFields.
        foreach (var (item, message) in address.Problems())
            problems.Add(new(start + 1 + item, prefix + "." + AddressFields[item], message));
        // Any new problem in this block gives null, even when the address could be built.
        return problems.Count == before ? address : null;
    }

    private static string ToPayloadType(QrBillReferenceType type) => type switch
    {
        QrBillReferenceType.QrReference => "QRR",
        QrBillReferenceType.CreditorReference => "SCOR",
        _ => "NON",
    };

    /// <summary>
    /// An amount as written in the payload: digits without leading zeros, a decimal point and two decimals.
    /// </summary>
    private static bool IsPayloadAmount(ReadOnlySpan<char> text)
    {
        var point = text.IndexOf('.');
        // The length is at most 12, as in 999999999.99. The point is not first, so ".50" fails.
        // Exactly two decimals are needed, so "1949.7" fails. A leading zero is allowed only in
        // "0.xx", so "00.50" fails.
        if (text.Length > 12 || point < 1 || point != text.Length - 3 || (text[0] == '0' && point > 1))
            return false;
        foreach (var ch in text)
            if (ch != '.' && !char.IsAsciiDigit(ch))
                return false;
        // IndexOf found the first point, so this rejects a second one among the decimals, as in
        // "12.3.".
        return text[(point + 1)..].IndexOf('.') < 0;
    }

    /// <summary>
    /// The account in blocks of four characters, such as <c>CH44 3199 9123 0008 8901 2</c>
    /// for <c>CH4431999123000889012</c> in the payload.
    /// </summary>
    internal string FormattedAccount() => Blocks(Account, 4);

    /// <summary>
    /// The reference in blocks: the first two digits followed by five-digit blocks for a QR
    /// reference, four-character blocks for a creditor reference.
    /// </summary>
    internal string? FormattedReference() => ReferenceType switch
    {
        QrBillReferenceType.QrReference => Reference![..2] + " " + Blocks(Reference[2..], 5),
        QrBillReferenceType.CreditorReference => Blocks(Reference!, 4),
        _ => null,
    };

    /// <summary>The amount with a space between thousands and two decimals, such as 2 905.05.</summary>
    internal string? FormattedAmount()
    {
        if (Amount is not { } amount)
            return null;
        // The invariant NumberFormatInfo is read-only, so it is cloned before the separator is
        // changed. 2905.05 prints as 2 905.05.
        var format = (NumberFormatInfo)CultureInfo.InvariantCulture.NumberFormat.Clone();
        format.NumberGroupSeparator = " ";
        return amount.ToString("#,##0.00", format);
    }

    /// <summary>Whether an IBAN is a QR-IBAN: banks recognise one by institution 30000 to 31999.</summary>
    private static bool IsQrIbanAccount(string iban) =>
        int.TryParse(iban.AsSpan(4, 5), NumberStyles.None, CultureInfo.InvariantCulture, out var institution)
        && institution is >= 30000 and <= 31999;

    /// <summary><paramref name="text"/> in blocks of <paramref name="size"/>, separated by spaces.</summary>
    private static string Blocks(string text, int size)
    {
        var result = new StringBuilder(text.Length + text.Length / size);
        for (var i = 0; i < text.Length; i++)
        {
            // Blocks("CH4431999123000889012", 4) gives CH44 3199 9123 0008 8901 2.
            if (i > 0 && i % size == 0)
                result.Append(' ');
            result.Append(text[i]);
        }
        return result.ToString();
    }
}

/// <summary>
/// <a href="https://www.swico.ch/dam/download/standardisierung/swico_s_1_qr-zahlteil_d_def.pdf">Swico S1</a>:
/// structured bill information such as <c>//S1/10/2403001/11/240531/20/19745278/31/240601</c>.
/// </summary>
internal static class SwicoS1
{
    internal const string Prefix = "//S1/";

    private static readonly int[] Tags = [10, 11, 20, 30, 31, 32, 33, 40];

    public static IEnumerable<string> Problems(string information)
    {
        if (!information.StartsWith(Prefix, StringComparison.Ordinal))
            yield break;

        // For example, 10/2403001/11/240531 splits into 10, 2403001, 11 and 240531. A trailing
        // slash adds an empty last part.
        var parts = Split(information[Prefix.Length..]);
        if (parts.Count % 2 != 0)
        {
            yield return "Swico S1 billing information is a list of /tag/value pairs; the last tag has no value.";
            // Dropping the lone tag keeps the pair loop from reading past the end.
            parts.RemoveAt(parts.Count - 1);
        }

        //// Each tag is used once, in ascending order.
        var last = 0;
        for (var i = 0; i < parts.Count; i += 2)
        {
            var tagText = parts[i];
            var value = parts[i + 1];
            // An unknown tag leaves last unchanged, so it does not affect the order check.
            if (!int.TryParse(tagText, NumberStyles.None, CultureInfo.InvariantCulture, out var tag) || Array.IndexOf(Tags, tag) < 0)
            {
                yield return "Swico S1 has the tags 10, 11, 20, 30, 31, 32, 33 and 40, not '" + tagText + "'.";
                continue;
            }
            // An equal tag is reported too, so a repeated tag counts as out of order.
            if (tag <= last)
                yield return $"The Swico S1 tag {tag} comes after tag {last}; each tag is used once, in ascending order.";
            // Keeping the highest tag means a later lower tag is reported against the highest
            // seen, not only its neighbour.
            last = Math.Max(last, tag);

            if (value.Length == 0)
            {
                yield return $"The Swico S1 tag {tag} has an empty value.";
                continue;
            }
            var problem = ValueProblem(tag, value);
            if (problem is not null)
                yield return problem;
        }
    }

    /// <summary><paramref name="value"/>'s format described by Swico S1; the tag is known and the value is not empty.</summary>
    private static string? ValueProblem(int tag, string value) => tag switch
    {
        10 or 20 => null,
        11 => IsDate(value) ? null : "The Swico S1 invoice date (tag 11) is a date YYMMDD, not '" + value + "'.",
        30 => value.Length == 9 && value.All(char.IsAsciiDigit) ? null
            : "The Swico S1 VAT number (tag 30) is the 9 digits of the UID without CHE, dots or MWST, not '" + value + "'.",
        31 => value.Length == 6 && IsDate(value) || value.Length == 12 && IsDate(value[..6]) && IsDate(value[6..]) ? null
            : "The Swico S1 VAT date (tag 31) is a date YYMMDD or a period YYMMDDYYMMDD, not '" + value + "'.",
        32 => IsRateList(value, rateOnly: true) ? null : "The Swico S1 VAT details (tag 32) are one rate, such as 8.1, or rate:amount pairs separated by ';', such as 8.1:1000;2.6:51.8, not '" + value + "'.",
        33 => IsRateList(value, rateOnly: false) ? null : "The Swico S1 import tax (tag 33) is a list of rate:amount pairs separated by ';', such as 8.1:15.5, not '" + value + "'.",
        40 => IsRateList(value, rateOnly: false) ? null : "The Swico S1 conditions (tag 40) are discount:days pairs separated by ';', such as 2:10;0:30, not '" + value + "'.",
        _ => null,
    };

    /// <summary>
    /// For example, 240531 is a date and 240231 is not.
    /// </summary>
    private static bool IsDate(string value) => value.Length == 6
        && DateTime.TryParseExact(value, "yyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _);

    private static bool IsRateList(string value, bool rateOnly)
    {
        // Only tag 32 accepts a single number; tags 33 and 40 need rate:amount or discount:days
        // pairs.
        if (rateOnly && IsNumber(value))
            return true;
        foreach (var pair in value.Split(';'))
        {
            // A missing colon or an empty first number fails. A trailing ';' gives an empty pair,
            // which also fails.
            var separator = pair.IndexOf(':', StringComparison.Ordinal);
            if (separator <= 0 || !IsNumber(pair[..separator]) || !IsNumber(pair[(separator + 1)..]))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Only a decimal point is allowed: 8.1 passes, while -1 and 1,000 fail.
    /// </summary>
    private static bool IsNumber(string value) => value.Length > 0 && decimal.TryParse(value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out _);

    /// <summary>The information split on <c>/</c>, a <c>\</c> escaping the next character rather than acting as the separator.</summary>
    private static List<string> Split(string text)
    {
        var parts = new List<string>();
        var current = new StringBuilder();
        for (var i = 0; i < text.Length; i++)
        {
            // \/ yields / and \\ yields \ inside a part; a backslash before any other character is
            // kept as it is.
            if (text[i] == '\\' && i + 1 < text.Length && (text[i + 1] is '/' or '\\'))
                current.Append(text[++i]);
            else if (text[i] == '/')
            {
                parts.Add(current.ToString());
                current.Clear();
            }
            else
                current.Append(text[i]);
        }
        // The last part is added even when empty, which makes a trailing slash show up as a
        // missing value.
        parts.Add(current.ToString());
        return parts;
    }
}
