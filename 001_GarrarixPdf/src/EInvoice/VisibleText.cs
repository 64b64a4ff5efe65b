/*
 * Validates two kinds of invoice input and reports how visible PDF text compares with XML values.
 * Skonto checks payment-term text: any line beginning with '#' must be a well-formed discount
 * entry, and the last entry must be followed by a line feed. Iban checks the length and the letter
 * and digit prefix, then runs the mod-97 checksum. VisibleFieldResult holds one field's status
 * together with its visible and XML values. VisibleCheckResult gathers those results, derives the
 * problem subset and renders summaries, per-field lines and rule violations from EInvoiceRuleTexts
 * labels whose {placeholders} are filled in here.
 */
using System.Globalization;

namespace Garrarix.Pdf.EInvoice;

internal static class Skonto
{
    /// <summary>
    /// Text with no '#' line is valid; once one entry exists, every '#' line must pass IsEntry and
    /// the raw text must pass EndsWithLineBreak.
    /// </summary>
    public static bool IsValid(string terms)
    {
        var hasEntry = false;
        foreach (var part in terms.Split('\n'))
        {
            // Normalizing first lets indentation, a trailing '\r' and runs of blanks pass, so "
            // #SKONTO#TAGE=14#PROZENT=2.00#\r" is checked as "#SKONTO#TAGE=14#PROZENT=2.00#".
            var normalized = NormalizeSpace(part);
            if (!normalized.StartsWith('#'))
            {
                continue;
            }
            hasEntry = true;
            if (!IsEntry(normalized))
            {
                return false;
            }
        }
        return !hasEntry || EndsWithLineBreak(terms);
    }
    /// <summary>
    /// Works on the raw text to find where the last entry-like line ends, then requires that only
    /// spaces, tabs or '\r' come before a '\n'; an entry at the very end of the text fails.
    /// </summary>
    private static bool EndsWithLineBreak(string terms)
    {
        var entryStart = -1;
        var marker = terms.IndexOf('#', StringComparison.Ordinal);
        while (marker >= 0)
        {
            var lineBreak = terms.IndexOfAny(['\r', '\n'], marker);
            // The closing marker is the last '#' before the line break, or before the end of the
            // text, so a whole "#...#" entry is skipped at once.
            var closingMarker = terms.LastIndexOf(
                '#',
                (lineBreak < 0 ? terms.Length : lineBreak) - 1);
            // "+ 2" demands at least one character between the markers; a '#' with other text
            // before it on its line is not an entry start, and the scan moves on one character.
            if (closingMarker >= marker + 2 && StartsLine(terms, marker))
            {
                entryStart = closingMarker + 1;
                marker = terms.IndexOf('#', entryStart);
            }
            else
            {
                marker = terms.IndexOf('#', marker + 1);
            }
        }
        if (entryStart < 0)
        {
            return false;
        }
        // For "#SKONTO#TAGE=14#PROZENT=2.00# \r\n" the span after the closing '#' is " \r\n",
        // which reaches '\n' and returns true.
        foreach (var ch in terms.AsSpan(entryStart))
        {
            if (ch is '\n')
            {
                return true;
            }
            if (ch is not ('\t' or '\r' or ' '))
            {
                return false;
            }
        }
        return false;
    }
    private static bool StartsLine(string terms, int index)
    {
        // LastIndexOf gives -1 when there is no earlier '\n', so the line then starts at index 0.
        var lineStart = terms.LastIndexOf('\n', index) + 1;
        return terms.AsSpan(lineStart, index - lineStart).IndexOfAnyExcept(' ', '\t', '\r') < 0;
    }
    /// <summary>
    /// Matches "#SKONTO#TAGE=&lt;digits&gt;#PROZENT=&lt;amount&gt;#" with an optional fourth part
    /// "BASISBETRAG=&lt;amount&gt;" whose amount may be negative; any other part count or name
    /// fails. For example "#SKONTO#TAGE=7#PROZENT=3.00#BASISBETRAG=-50.00#" passes, while an empty
    /// "TAGE=" or "PROZENT=3" fails.
    /// </summary>
    private static bool IsEntry(string line) =>
        line.StartsWith("#SKONTO#TAGE=", StringComparison.Ordinal) && line.EndsWith('#') &&
        line[1..^1].Split('#') is ["SKONTO", var day, ['P', 'R', 'O', 'Z', 'E', 'N', 'T', '=', .. var percent], ..] &&
        day.Length > "TAGE=".Length &&
        day["TAGE=".Length..].All(char.IsAsciiDigit) &&
        IsUnsignedAmount(percent) &&
        (line[1..^1].Split('#').Length == 3 ||
         line[1..^1].Split('#') is [_, _, _, ['B', 'A', 'S', 'I', 'S', 'B', 'E', 'T', 'R', 'A', 'G', '=', .. var basis]] &&
         IsAmount(basis));
    private static bool IsAmount(string value) =>
        value.StartsWith('-') ? IsUnsignedAmount(value[1..]) : IsUnsignedAmount(value);
    /// <summary>
    /// Needs one or more digits, a point and exactly two digits: "2.00" passes, while ".50", "2.5",
    /// "1.234" and "2,00" fail; a second point fails the digit check.
    /// </summary>
    private static bool IsUnsignedAmount(string value)
    {
        var decimalPoint = value.IndexOf('.', StringComparison.Ordinal);
        return decimalPoint > 0 &&
               value.Length - decimalPoint - 1 == 2 &&
               value.AsSpan(0, decimalPoint).IndexOfAnyExceptInRange('0', '9') < 0 &&
               value.AsSpan(decimalPoint + 1).IndexOfAnyExceptInRange('0', '9') < 0;
    }
    /// <summary>
    /// Splitting with RemoveEmptyEntries trims both ends and turns each run of whitespace into one
    /// space.
    /// </summary>
    private static string NormalizeSpace(string value) =>
        string.Join(' ', value.Split([' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries));
}

internal static class Iban
{
    public static bool IsValid(string? iban)
    {
        // Only spaces are removed, so tabs or dashes later fail the character check; null fails.
        var value = iban?.Replace(" ", string.Empty, StringComparison.Ordinal).ToUpperInvariant();
        if (value is null || value.Length is < 15 or > 34 ||
            !char.IsAsciiLetter(value[0]) || !char.IsAsciiLetter(value[1]) ||
            !char.IsAsciiDigit(value[2]) || !char.IsAsciiDigit(value[3]))
        {
            return false;
        }

        var remainder = 0;
        // Moving the country code and check digits to the end is the mod-97 arrangement, after
        // which a valid IBAN leaves remainder 1.
        var rearranged = string.Concat(value.AsSpan(4), value.AsSpan(0, 4));
        for (var i = 0; i < rearranged.Length; i++)
        {
            var ch = rearranged[i];
            if (char.IsAsciiDigit(ch))
            {
                // The remainder stays below 97 after every step, so the running value never goes
                // past 9735 and int cannot overflow.
                remainder = (remainder * 10 + ch - '0') % 97;
            }
            else if (char.IsAsciiLetterUpper(ch))
            {
                // Letters become the two-digit numbers 10 to 35, so the shift is by 100 rather
                // than 10; for example, remainder 5 followed by 'B' gives (500 + 11) % 97 = 26.
                var value10 = ch - 'A' + 10;
                remainder = (remainder * 100 + value10) % 97;
            }
            else
            {
                return false;
            }
        }
        return remainder == 1;
    }
}

/// <summary>
/// Outcome for one visible field; non-problem statuses are kept too, so every field can be listed.
/// </summary>
public sealed class VisibleFieldResult
{
    internal VisibleFieldResult(
        VisibleField field,
        VisibleFieldStatus status,
        string? visibleValue,
        string? xmlValue)
    {
        Field = field;
        Status = status;
        VisibleValue = visibleValue;
        XmlValue = xmlValue;
    }

    public VisibleField Field { get; }
    public string BusinessTerm => EInvoiceVisibleCheck.BusinessTerm(Field);
    public VisibleFieldStatus Status { get; }
    public string? VisibleValue { get; }
    public string? XmlValue { get; }
    /// <summary>
    /// Only these three statuses count as problems; Match and any other status do not.
    /// </summary>
    public bool IsProblem => Status is VisibleFieldStatus.Mismatch or VisibleFieldStatus.Missing or
                                      VisibleFieldStatus.Hidden;
    public override string ToString() => ToString(EInvoiceReportLanguage.English);
    public string ToString(EInvoiceReportLanguage language)
    {
        // Any status other than the four named ones falls through to the "visibleNotInXml" label.
        var key = Status switch
        {
            VisibleFieldStatus.Match => "visibleMatch",
            VisibleFieldStatus.Mismatch => "visibleMismatch",
            VisibleFieldStatus.Missing => "visibleMissing",
            VisibleFieldStatus.Hidden => "visibleHidden",
            _ => "visibleNotInXml"
        };
        return Format(key, language);
    }
    /// <summary>
    /// The label is a key into EInvoiceRuleTexts; a null VisibleValue or XmlValue removes its
    /// placeholder, because String.Replace treats a null replacement as empty.
    /// </summary>
    internal string Format(string label, EInvoiceReportLanguage language) =>
        EInvoiceRuleTexts.Label(label, language)
            .Replace("{field}", EInvoiceVisibleCheck.FieldNameCore(Field, language), StringComparison.Ordinal)
            .Replace("{term}", BusinessTerm, StringComparison.Ordinal)
            .Replace("{visible}", VisibleValue, StringComparison.Ordinal)
            .Replace("{xml}", XmlValue, StringComparison.Ordinal);
}

public sealed class VisibleCheckResult
{
    internal VisibleCheckResult(
        bool hasText,
        IReadOnlyList<VisibleFieldResult> fields,
        IReadOnlyList<string>? warnings = null)
    {
        HasText = hasText;
        Fields = fields;
        Warnings = warnings ?? Array.Empty<string>();
    }

    /// <summary>Whether any text was extracted from the PDF.</summary>
    public bool HasText { get; }
    public IReadOnlyList<string> Warnings { get; }
    public IReadOnlyList<VisibleFieldResult> Fields { get; }
    /// <summary>
    /// Recomputed from Fields on each access, not cached.
    /// </summary>
    public IEnumerable<VisibleFieldResult> Problems =>
        Fields.Where(f => f.IsProblem);
    /// <summary>True when no field result reports a problem.</summary>
    public bool IsConsistent => !Problems.Any();
    /// <summary>Gets one field result and throws for values outside <see cref="VisibleField"/>.</summary>
    public VisibleFieldResult this[VisibleField field] =>
        Fields.FirstOrDefault(f => f.Field == field) ??
        throw new ArgumentOutOfRangeException(nameof(field), field, "The value is not a defined visible field.");
    /// <summary>Rule violations for visible/XML problems.</summary>
    public IReadOnlyList<EInvoiceRuleViolation> ToViolations(EInvoiceSeverity severity) =>
        ToViolations(severity, EInvoiceReportLanguage.English);
    public IReadOnlyList<EInvoiceRuleViolation> ToViolations(EInvoiceSeverity severity, EInvoiceReportLanguage language)
    {
        EInvoiceRuleTexts.Code(language);
        var result = new List<EInvoiceRuleViolation>();
        // Problems only holds Mismatch, Missing and Hidden, so the default arm covers Missing.
        result.AddRange(Problems.Select(p => p.Status switch
        {
            VisibleFieldStatus.Mismatch => new EInvoiceRuleViolation(
                "GARRARIX-VISIBLE-MISMATCH", severity,
                p.Format("visibleViolationMismatch", language)),
            VisibleFieldStatus.Hidden => new EInvoiceRuleViolation(
                "GARRARIX-VISIBLE-HIDDEN", severity,
                p.Format("visibleViolationHidden", language)),
            _ => new EInvoiceRuleViolation(
                "GARRARIX-VISIBLE-MISSING", severity,
                p.Format("visibleViolationMissing", language))
        }));
        return result.AsReadOnly();
    }
    public string Summary(EInvoiceReportLanguage language = EInvoiceReportLanguage.English)
    {
        var problems = Problems.Count();
        // With zero problems the result is reported as consistent even without text; otherwise
        // HasText chooses between the two messages.
        var key = problems == 0 ? "visibleConsistent" :
            HasText ? "visibleInconsistent" : "visibleNoText";
        return EInvoiceRuleTexts.Label(key, language)
            .Replace("{count}", problems.ToString(CultureInfo.InvariantCulture),
                     StringComparison.Ordinal);
    }
    public override string ToString() => ToString(EInvoiceReportLanguage.English);
    public string ToString(EInvoiceReportLanguage language)
    {
        // The summary comes first, then every field, problem or not, on its own '\n'-separated
        // line.
        var builder = new System.Text.StringBuilder(Summary(language));
        foreach (var field in Fields)
        {
            builder.Append('\n').Append(field.ToString(language));
        }
        return builder.ToString();
    }
}
