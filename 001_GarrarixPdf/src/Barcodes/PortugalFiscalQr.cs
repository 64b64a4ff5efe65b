using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Garrarix.Pdf.Extract;

namespace Garrarix.Pdf.Barcodes;

/// <summary>
/// The fiscal QR code of a certified Portuguese invoice: the parties, the document and its ATCUD, the VAT fields,
/// the totals and characters of the document hash.
/// </summary>
public sealed record PortugalFiscalQr : IQrPayload
{
    /// <summary>The buyer, in the receipts of somebody who does not reveal a tax number.</summary>
    public const string FinalConsumer = "999999990";

    private const int MaxFiscalSpaces = 3;

    /// <summary>
    /// The fiscal QR code of a document. Optional amounts without a value are left out of the payload; field I1 is
    /// written as 0 when the document has no VAT lines.
    /// </summary>
    public PortugalFiscalQr()
    {
    }

    /// <summary>The issuer's tax number (field A).</summary>
    public required string IssuerTaxId { get; init; }

    /// <summary>The buyer's tax number (field B), <see cref="FinalConsumer"/> for a final consumer.</summary>
    public string BuyerTaxId { get; init; } = FinalConsumer;

    /// <summary>The buyer's country (field C), <c>PT</c> by default.</summary>
    public string BuyerCountry { get; init; } = "PT";

    /// <summary>The kind of the document (field D), two characters such as FT.</summary>
    public required string DocumentType { get; init; }

    /// <summary>The document status (field E). Defaults to <c>N</c>.</summary>
    public string DocumentStatus { get; init; } = "N";

    /// <summary>The date of the document (field F).</summary>
    public required DateOnly Date { get; init; }

    /// <summary>The identification of the document (field G).</summary>
    public required string DocumentId { get; init; }

    /// <summary>The ATCUD issued by the Portuguese tax authority (field H).</summary>
    public required string Atcud { get; init; }

    /// <summary>The VAT taxation spaces of the document (fields I1 to K8), at most three.</summary>
    public IReadOnlyList<PortugalVatSpace> VatSpaces { get; init; } = [];

    /// <summary>The total subject to no VAT, zero-rate or exemption (field L).</summary>
    public decimal? NotSubjectToVat { get; init; }

    /// <summary>The total of stamp duty (field M).</summary>
    public decimal? StampDuty { get; init; }

    /// <summary>The total of taxes (field N).</summary>
    public required decimal TotalTaxes { get; init; }

    /// <summary>The total of the document, with taxes (field O).</summary>
    public required decimal TotalWithTaxes { get; init; }

    /// <summary>The total withheld (field P), when there is one.</summary>
    public decimal? WithholdingTax { get; init; }

    /// <summary>The four characters of the hash of the document (field Q).</summary>
    public required string HashCharacters { get; init; }

    /// <summary>The certificate number of the program (field R), at most four characters.</summary>
    public required string CertificateNumber { get; init; }

    /// <summary>Other information (field S).</summary>
    public string? OtherInformation { get; init; }

    /// <summary>The medium error correction.</summary>
    public QrErrorCorrection ErrorCorrection => QrErrorCorrection.Medium;

    /// <summary>The limit of version 40.</summary>
    public int MaxVersion => 40;

    /// <summary>Checks the code against the lengths and formats of the technical specification.</summary>
    public IReadOnlyList<string> Check()
    {
        var problems = new List<string>();
        Field("A", IssuerTaxId, 9, true, problems);
        // Field only catches empty and over-long values. This adds the nine-digit rule, so a
        // ten-character number is reported by both checks.
        if (!string.IsNullOrEmpty(IssuerTaxId) && IssuerTaxId.Length != 9 ||
            !string.IsNullOrEmpty(IssuerTaxId) && !IssuerTaxId.All(char.IsAsciiDigit))
        {
            problems.Add($"Field A is the issuer's tax number of nine digits, not '{IssuerTaxId}'.");
        }

        Field("B", BuyerTaxId, 30, true, problems);
        Field("C", BuyerCountry, 12, true, problems);
        Field("D", DocumentType, 2, true, problems);
        Field("E", DocumentStatus, 1, true, problems);
        Field("G", DocumentId, 60, true, problems);
        Field("H", Atcud, 70, true, problems);
        if (!string.IsNullOrEmpty(Atcud) && !IsAtcud(Atcud))
        {
            problems.Add($"Field H is the ATCUD 'validation code-sequence number', such as CSDF7T5H-0035, or 0, not '{Atcud}'.");
        }

        if (VatSpaces.Count > MaxFiscalSpaces)
        {
            problems.Add($"A fiscal QR code has at most {MaxFiscalSpaces} fiscal spaces (fields I, J and K), not {VatSpaces.Count}.");
        }

        // The cap keeps the letters within I, J and K: a fourth space would take the letter L and
        // be checked as a field L1. Any count above three is already reported.
        for (var space = 0; space < Math.Min(VatSpaces.Count, MaxFiscalSpaces); space++)
        {
            var letter = (char)('I' + space);
            Field($"{letter}1", VatSpaces[space].FiscalSpace, 5, true, problems);
            var amounts = VatSpaces[space].Amounts;
            for (var position = 0; position < amounts.Length; position++)
            {
                AmountCheck($"{letter}{position + 2}", amounts[position], problems);
            }
        }

        AmountCheck("L", NotSubjectToVat, problems);
        AmountCheck("M", StampDuty, problems);
        AmountCheck("N", TotalTaxes, problems);
        AmountCheck("O", TotalWithTaxes, problems);
        AmountCheck("P", WithholdingTax, problems);

        Field("Q", HashCharacters, 4, true, problems);
        // Field covers empty and too long, and this catches one to three characters.
        if (HashCharacters is { Length: > 0 and not 4 })
        {
            problems.Add($"Field Q holds four characters of the document hash, not {HashCharacters.Length}.");
        }

        Field("R", CertificateNumber, 4, true, problems);
        Field("S", OtherInformation, 65, false, problems);
        return problems;
    }

    /// <summary>The payload of the code: the fields separated by <c>*</c>, in alphabetical order.</summary>
    /// <exception cref="InvalidOperationException">The code does not follow the specification.</exception>
    public string ToPayload()
    {
        var problems = Check();
        if (problems.Count > 0)
        {
            throw new InvalidOperationException($"""The fiscal QR code is not valid: {string.Join(' ', problems)}""");
        }

        var fields = new List<string>
        {
            $"A:{IssuerTaxId}",
            $"B:{BuyerTaxId}",
            $"C:{BuyerCountry}",
            $"D:{DocumentType}",
            $"E:{DocumentStatus}",
            $"F:{Date.ToString("yyyyMMdd", CultureInfo.InvariantCulture)}",
            $"G:{DocumentId}",
            $"H:{Atcud}"
        };
        // Check has already passed, so I1:0 cannot collide with a space.
        if (VatSpaces.Count == 0)
        {
            // The structure of the field holds, though the document has no VAT lines.
            fields.Add("I1:0");
        }

        for (var space = 0; space < VatSpaces.Count; space++)
        {
            var letter = (char)('I' + space);
            fields.Add($"{letter}1:{VatSpaces[space].FiscalSpace}");
            var amounts = VatSpaces[space].Amounts;
            for (var position = 0; position < amounts.Length; position++)
            {
                if (amounts[position] is { } amount)
                {
                    fields.Add($"{letter}{position + 2}:{Format(amount)}");
                }
            }
        }

        Optional(fields, "L", NotSubjectToVat);
        Optional(fields, "M", StampDuty);
        fields.Add($"N:{Format(TotalTaxes)}");
        fields.Add($"O:{Format(TotalWithTaxes)}");
        Optional(fields, "P", WithholdingTax);
        fields.Add($"Q:{HashCharacters}");
        fields.Add($"R:{CertificateNumber}");
        // An empty S is left out just as a null one is, since Check treats S as optional.
        if (!string.IsNullOrEmpty(OtherInformation))
        {
            fields.Add($"S:{OtherInformation}");
        }

        return string.Join('*', fields);
    }

    /// <summary>The code of a payload such as those printed below a Portuguese invoice.</summary>
    /// <exception cref="FormatException">The payload is not a fiscal QR code.</exception>
    public static PortugalFiscalQr Parse(string payload)
    {
        if (!TryParse(payload, out var code, out var problems))
        {
            throw new FormatException($"""The fiscal QR code is not valid: {string.Join(' ', problems)}""");
        }

        return code;
    }

    /// <summary>Whether <paramref name="payload"/> names the AT code of a document.</summary>
    public static bool TryParse(
        string payload, [NotNullWhen(true)] out PortugalFiscalQr? code, out IReadOnlyList<string> problems)
    {
        ArgumentNullException.ThrowIfNull(payload);
        code = null;
        var found = new List<string>();
        problems = found;
        // Longer text is refused before it is split.
        if (payload.Length > 1024)
        {
            found.Add($"A fiscal QR code has at most 1024 characters, not {payload.Length}.");
            return false;
        }

        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        var lastRank = 0;
        // The payload is cut at every '*', which is why Field refuses '*' inside a value.
        foreach (var field in payload.Split('*'))
        {
            var separator = field.IndexOf(':', StringComparison.Ordinal);
            // A field without a colon, or one starting with it, is refused. So is an empty
            // payload, which splits into a single empty field.
            if (separator <= 0)
            {
                found.Add($"'{field}' is not a field 'code:value'.");
                continue;
            }

            var key = field[..separator];
            // The rank follows the payload order. A to H rank 0 to 7, I1 ranks 11, I8 18, J1 21,
            // K8 38, L 50 and S 57, so the gaps never reorder fields.
            var rank = Rank(key);
            if (rank < 0)
            {
                found.Add($"'{key}' is not a field of the fiscal QR code.");
                continue;
            }

            // A duplicate keeps its first value and is not checked for order.
            if (!fields.TryAdd(key, field[(separator + 1)..]))
            {
                found.Add($"Field {key} appears twice.");
            }
            else if (rank < lastRank)
            {
                found.Add($"Field {key} is out of order.");
            }

            // Keeping the highest rank seen means one misplaced field is reported once, and the
            // correct fields after it are not reported too.
            lastRank = Math.Max(lastRank, rank);
        }

        // A missing F gives an empty string, so the date fails here and is left at its default.
        var dateIsValid = DateOnly.TryParseExact(
            Value("F"), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date);
        if (!dateIsValid)
        {
            found.Add($"Field F is a date YYYYMMDD, not '{Value("F")}'.");
        }

        var spaces = new List<PortugalVatSpace>();
        foreach (var letter in "IJK")
        {
            var space = Value($"{letter}1");
            // Only I1 carries the 0 that ToPayload writes when there are no spaces, so that round
            // trip gives back an empty list.
            if (space.Length == 0 || (letter == 'I' && space == "0"))
            {
                continue;
            }

            spaces.Add(new PortugalVatSpace(space)
            {
                ExemptBase = Amount($"{letter}2"),
                ReducedBase = Amount($"{letter}3"),
                ReducedVat = Amount($"{letter}4"),
                IntermediateBase = Amount($"{letter}5"),
                IntermediateVat = Amount($"{letter}6"),
                StandardBase = Amount($"{letter}7"),
                StandardVat = Amount($"{letter}8")
            });
        }

        // Presence is tested on the key because I1:0 produces no space.
        if (!fields.ContainsKey("I1"))
        {
            found.Add("Field I1 is required: the fiscal space, or 0 when the document has no VAT lines.");
        }

        var parsed = new PortugalFiscalQr
        {
            IssuerTaxId = Value("A"),
            BuyerTaxId = Value("B"),
            BuyerCountry = Value("C"),
            DocumentType = Value("D"),
            DocumentStatus = Value("E"),
            Date = date,
            DocumentId = Value("G"),
            Atcud = Value("H"),
            VatSpaces = spaces,
            NotSubjectToVat = Amount("L"),
            StampDuty = Amount("M"),
            TotalTaxes = Amount("N") ?? 0m,
            TotalWithTaxes = Amount("O") ?? 0m,
            WithholdingTax = Amount("P"),
            HashCharacters = Value("Q"),
            CertificateNumber = Value("R"),
            OtherInformation = fields.TryGetValue("S", out var other) ? other : null
        };
        foreach (var required in new[] { "N", "O" })
        {
            if (!fields.ContainsKey(required))
            {
                found.Add($"Field {required} is required.");
            }
        }

        // Check can report again what was found while reading, and each message is kept once.
        found.AddRange(parsed.Check().Where(problem => !found.Contains(problem)));
        if (found.Count > 0)
        {
            return false;
        }

        code = parsed;
        return true;

        string Value(string key) => fields.TryGetValue(key, out var word) ? word : string.Empty;

        decimal? Amount(string key)
        {
            if (!fields.TryGetValue(key, out var word))
            {
                return null;
            }

            // Only a leading sign and a point are allowed. 1,234.00, 1e3 and surrounding spaces
            // are refused, while negative amounts are read.
            if (decimal.TryParse(word, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                    CultureInfo.InvariantCulture, out var value))
            {
                return value;
            }

            found.Add($"Field {key} is an amount such as 123.45, not '{word}'.");
            return null;
        }
    }

    /// <summary>The fiscal QR code of a page, or the problems of the one that was found.</summary>
    public static bool TryFind(
        ExtractedPage page, [NotNullWhen(true)] out PortugalFiscalQr? code, out IReadOnlyList<string> problems)
    {
        ArgumentNullException.ThrowIfNull(page);
        // With no paths, a code drawn as vector paths cannot be found, and the message then points
        // to IncludePaths.
        return TryFindIn(QrCodeReader.Find(page), page.Paths.Count == 0, out code, out problems);
    }

    /// <summary>The fiscal QR code of a file, or the problems of the one that was found.</summary>
    public static bool TryFind(PdfFile file, [NotNullWhen(true)] out PortugalFiscalQr? code, out IReadOnlyList<string> problems)
    {
        ArgumentNullException.ThrowIfNull(file);
        // A whole file never gets the IncludePaths hint.
        return TryFindIn(QrCodeReader.Find(file), withoutPaths: false, out code, out problems);
    }

    private static bool TryFindIn(
        IReadOnlyList<FoundQrCode> codes, bool withoutPaths, [NotNullWhen(true)] out PortugalFiscalQr? code,
        out IReadOnlyList<string> problems)
    {
        IReadOnlyList<string>? firstProblems = null;
        foreach (var found in codes)
        {
            // Only text starting with A: is taken as a fiscal candidate, and other QR codes are
            // passed over without a problem.
            if (!found.Text.StartsWith("A:", StringComparison.Ordinal))
            {
                continue;
            }

            // The first candidate that parses wins, even if an earlier one failed.
            if (TryParse(found.Text, out code, out var codeProblems))
            {
                problems = Array.Empty<string>();
                return true;
            }

            // When none parse, the problems of the first failing candidate are reported.
            firstProblems ??= codeProblems;
        }

        code = null;
        problems = firstProblems ?? [
            withoutPaths
                ? "No fiscal QR code (a QR code whose text starts with A:) was found in the images of the page. The page was read without its paths; extract it with IncludePaths to find a QR code drawn as vector paths."
                : "No fiscal QR code (a QR code whose text starts with A:) was found."
        ];
        return false;
    }

    /// <summary>Whether <paramref name="atcud"/> names a number of the tax authority (<c>CSDF7T5H-0035</c> or <c>0</c>).</summary>
    public static bool IsAtcud(string atcud)
    {
        // The bare 0 is accepted before the dash test, which it would fail.
        if (atcud == "0")
        {
            return true;
        }

        // A null atcud gives -1 and so false. The first dash must have at least eight letters or
        // digits before it, as in CSDF7T5H-0035 where it stands at 8.
        var dash = atcud?.IndexOf('-', StringComparison.Ordinal) ?? -1;
        // There must be at least one digit after the dash.
        return dash >= 8 &&
               atcud![..dash].All(char.IsAsciiLetterOrDigit) &&
               dash + 1 < atcud.Length &&
               atcud[(dash + 1)..].All(char.IsAsciiDigit);
    }

    private static int Rank(string key)
    {
        if (key.Length == 1 && key[0] is >= 'A' and <= 'H')
        {
            return key[0] - 'A';
        }

        if (key.Length == 2 && key[0] is 'I' or 'J' or 'K' && key[1] is >= '1' and <= '8')
        {
            return 10 + ((key[0] - 'I') * 10) + (key[1] - '0');
        }

        return key.Length == 1 && key[0] is >= 'L' and <= 'S'
            ? 50 + (key[0] - 'L')
            : -1;
    }

    private static void Field(string field, string? value, int max, bool required, List<string> problems)
    {
        if (string.IsNullOrEmpty(value))
        {
            if (required)
            {
                problems.Add($"Field {field} is required.");
            }

            return;
        }

        if (value.Length > max)
        {
            problems.Add($"Field {field} has at most {max} characters, not {value.Length}.");
        }

        if (value.Contains('*', StringComparison.Ordinal) || PaymentChecks.SingleLineProblem(value) is not null)
        {
            problems.Add($"Field {field} may not hold '*', line breaks or control characters.");
        }
    }

    private static void AmountCheck(string field, decimal? value, List<string> problems)
    {
        // The formatted text, not the value, is measured: 1234567890123.45 is exactly 16
        // characters.
        if (value is { } amount && Format(amount).Length > 16)
        {
            problems.Add($"Field {field} has at most 16 characters.");
        }

        // Format would print 1.005 rounded, so more than two decimals are refused rather than
        // changed.
        if (value is { } whole && decimal.Round(whole, 2) != whole)
        {
            problems.Add($"Field {field} has at most two decimals.");
        }
    }

    private static void Optional(List<string> fields, string code, decimal? value)
    {
        if (value is { } amount)
        {
            fields.Add($"{code}:{Format(amount)}");
        }
    }

    /// <summary>
    /// The invariant culture always writes a point and two decimals, whatever the host's culture: 5
    /// becomes 5.00.
    /// </summary>
    private static string Format(decimal value) => value.ToString("0.00", CultureInfo.InvariantCulture);
}
