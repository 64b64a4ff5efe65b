using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;

namespace Garrarix.Pdf.EInvoice;

/// <summary>
/// The Peppol participant identifier: an entry of the ICD code list of ISO/IEC 6523, written
/// <c>scheme:value</c> and commonly carrying the authority <c>iso6523-actorid-upis</c>.
/// </summary>
/// <remarks>
/// A scheme counts as a Peppol address only when it occurs in the electronic-address-scheme
/// list, which the check of the identifier enforces.
/// </remarks>
public sealed record PeppolParticipantId
{
    /// <summary>
    /// The code-list id of ISO/IEC 6523, written as the authority prefix of a participant
    /// identifier.
    /// </summary>
    public const string Authority = "iso6523-actorid-upis";

    /// <summary>The Peppol participant identifier syntax rule.</summary>
    public const string SyntaxRule = "GARRARIX-PEPPOL-ID";

    /// <summary>The Peppol scheme format rule, a warning.</summary>
    public const string FormatRule = "GARRARIX-PEPPOL-ID-FORMAT";

    /// <summary>
    /// The longest participant identifier permitted, the colon with its scheme code included:
    /// 50 characters.
    /// </summary>
    public const int MaxLength = 50;

    /// <summary>The participant identifier for a scheme code and value.</summary>
    /// <exception cref="ArgumentNullException">A part is null.</exception>
    public PeppolParticipantId(string scheme, string value)
    {
        ArgumentNullException.ThrowIfNull(scheme);
        ArgumentNullException.ThrowIfNull(value);
        Scheme = scheme;
        Value = value;
    }

    /// <summary>
    /// The scheme code, such as 0088 for <c>cbc:EndpointID/@schemeID="0088"</c>.
    /// </summary>
    public string Scheme { get; }

    /// <summary>
    /// The value to be matched, usually an identification number such as a GLN or a VAT
    /// number. Read from within the tags of an element such as <c>EndpointID</c>.
    /// </summary>
    public string Value { get; }

    #region SchemeGroups

    /// <summary>
    /// Schemes whose value is a code made up of digits alone, such as the GLN (0088) and the
    /// DUNS number (0060). A value outside the digits is left as it is.
    /// </summary>
    private static readonly HashSet<string> DigitSchemes = new(StringComparer.Ordinal)
    {
        "0002", "0007", "0009", "0060", "0088", "0096",
        "0106", "0151", "0190", "0192", "0208", "0217",
    };

    /// <summary>
    /// Schemes whose value is a VAT number, a company registration number or a tax identifier.
    /// Letters are allowed.
    /// </summary>
    private static readonly HashSet<string> VatSchemes = new(StringComparer.Ordinal)
    {
        "0211", "9914", "9920", "9925", "9930", "9944", "9957",
    };

    #endregion

    /// <summary>
    /// <paramref name="text"/> read as a participant identifier, else <see langword="null"/>. A
    /// value without a scheme is none.
    /// </summary>
    /// <returns>Whether <paramref name="text"/> read as one.</returns>
    public static bool TryParse([NotNullWhen(true)] string? text, [NotNullWhen(true)] out PeppolParticipantId? id)
    {
        id = null;

        if (text is null)
        {
            return false;
        }

        var span = text.AsSpan().Trim();

        // A participant identifier may carry its authority and a double colon in front of the
        // scheme code.
        if (span.StartsWith((Authority + "::").AsSpan(), StringComparison.OrdinalIgnoreCase))
        {
            // The prefix is matched case-insensitively, and the cut skips the authority plus its
            // two colons, so "iso6523-actorid-upis::0088:123" leaves "0088:123".
            span = span[(Authority.Length + 2)..];
        }

        var colon = span.IndexOf(':');

        // IndexOf gives -1 when there is no colon and 0 for a leading one, so both fail here, as
        // does a trailing colon that would leave no value. Only the first colon splits, so the
        // value may hold further colons.
        if (colon <= 0 || colon == span.Length - 1)
        {
            return false;
        }

        var scheme = span[..colon].Trim();
        var value = span[(colon + 1)..].Trim();

        // The parts are trimmed after the split, so " :x" or "0088: " still ends up with an empty
        // part.
        if (scheme.IsEmpty || value.IsEmpty)
        {
            return false;
        }

        id = new PeppolParticipantId(scheme.ToString(), value.ToString());

        return true;
    }

    /// <summary>
    /// The id of an electronic address; the pair is shared between the two.
    /// </summary>
    public static PeppolParticipantId FromAddress(ElectronicAddress address)
    {
        ArgumentNullException.ThrowIfNull(address);

        return new PeppolParticipantId(address.Scheme, address.Value);
    }

    /// <summary>
    /// The parts under the electronic address naming, <see cref="ElectronicAddress.Value"/>
    /// beside <see cref="ElectronicAddress.Scheme"/>.
    /// </summary>
    public ElectronicAddress ToAddress() => new(Value, Scheme);

    /// <summary>
    /// The identifier adjusted to match: the GLN (0088) of <c>0088:5490-12-345</c> reads as
    /// <c>0088:549012345</c>, and VAT numbers and the like lose their spaces and capitalise
    /// their letters. What cannot be read as such is left alone.
    /// </summary>
    public PeppolParticipantId Normalize()
    {
        var scheme = Scheme.Trim();
        // White space is dropped from the value for every scheme, even one in neither group below.
        var value = new string(Value.Where(c => !char.IsWhiteSpace(c)).ToArray());

        if (DigitSchemes.Contains(scheme))
        {
            var digits = new string(value.Where(c => c is not '-' and not '.' and not '/').ToArray());

            // Separators are removed only when digits alone remain: "5490-12-345" becomes
            // "549012345", but "5490-A" keeps its dash.
            if (digits.Length > 0 && digits.All(char.IsAsciiDigit))
            {
                value = digits;
            }
        }
        else if (VatSchemes.Contains(scheme))
        {
            // For these schemes the separators always go and letters are upper-cased, whatever
            // else the value holds: "be 0123.456.789" becomes "BE0123456789".
            value = new string(value.Where(c => c is not '-' and not '.' and not '/').ToArray())
                .ToUpperInvariant();
        }

        // When nothing changed, the same instance comes back rather than a copy.
        return scheme == Scheme && value == Value ? this : new PeppolParticipantId(scheme, value);
    }

    /// <summary>
    /// The violations of this identifier against the Peppol BIS 3.0; none when it complies.
    /// </summary>
    public IReadOnlyList<EInvoiceRuleViolation> Check() => Check("the participant identifier");

    internal IReadOnlyList<EInvoiceRuleViolation> Check(string what)
    {
        var violations = new List<EInvoiceRuleViolation>();

        var scheme = Scheme.Trim();

        // A bad length, a non-digit or an unlisted code all yield this one violation.
        if (scheme.Length != 4 || !scheme.All(char.IsAsciiDigit) ||
            !EInvoiceCodeLists.ElectronicAddressSchemes.Contains(scheme))
        {
            violations.Add(new EInvoiceRuleViolation(SyntaxRule, EInvoiceSeverity.Fatal,
                $"The scheme of {what} '{this}' shall be a four-digit code of the EAS code list, such as 0088 or 0208."));
        }

        // An empty value stops the check here, so the length, format and Belgian checks add
        // nothing more. A value of spaces alone is not empty and is caught as white space below.
        if (Value.Length == 0)
        {
            violations.Add(new EInvoiceRuleViolation(SyntaxRule, EInvoiceSeverity.Fatal,
                $"The value of {what} '{this}' shall not be empty."));

            return violations;
        }

        // The untrimmed value is checked, so leading or trailing spaces count as a violation.
        if (Value.Any(c => char.IsWhiteSpace(c) || char.IsControl(c)))
        {
            violations.Add(new EInvoiceRuleViolation(SyntaxRule, EInvoiceSeverity.Fatal,
                $"The value of {what} '{this}' shall have no white space or control characters."));
        }

        // Scheme, colon and value are counted untrimmed; with a four-digit scheme the value may
        // have up to 45 characters.
        if (ToString().Length > MaxLength)
        {
            violations.Add(new EInvoiceRuleViolation(SyntaxRule, EInvoiceSeverity.Fatal,
                string.Create(CultureInfo.InvariantCulture,
                    $"{Capitalise(what)} '{this}' shall have at most {MaxLength} characters, the scheme code and colon included.")));
        }

        // These callbacks append to the same list, so the violations reported here come before any
        // that the scheme rules add.
        void Violation(string rule, string message) =>
            violations.Add(new EInvoiceRuleViolation(rule, EInvoiceSeverity.Fatal, message));

        void Warning(string rule, string message) =>
            violations.Add(new EInvoiceRuleViolation(rule, EInvoiceSeverity.Warning, message));

        PeppolRules.Identifier(Value, scheme, what, Violation, Warning);

        // The BE prefix is accepted in either case, and this only warns, unlike the syntax
        // violations above.
        if (scheme == "9925" && !IsBelgianVatNumber(Value.Trim()))
        {
            Warning(FormatRule,
                $"A Belgian VAT number (scheme 9925) should be BE and a ten-digit enterprise number with valid " +
                $"check digits; {what} '{Value}' is not.");
        }

        return violations;
    }

    /// <returns>Whether the two identifiers identify the same business, letters of case aside.</returns>
    public bool Matches(PeppolParticipantId other)
    {
        ArgumentNullException.ThrowIfNull(other);

        // Only surrounding white space and letter case are ignored, so "5490-12-345" and
        // "549012345" match only once both sides are normalised.
        return string.Equals(Scheme.Trim(), other.Scheme.Trim(), StringComparison.Ordinal) &&
               string.Equals(Value.Trim(), other.Value.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <returns>The identifier with its authority, as the header reads it: <c>iso6523-actorid-upis::0208:0840844008</c>.</returns>
    public string ToUri() => $"{Authority}::{this}";

    /// <returns><see cref="Scheme"/>, <c>:</c> and <see cref="Value"/>.</returns>
    public override string ToString() => $"{Scheme}:{Value}";

    /// <summary>
    /// <paramref name="text"/> read as a Peppol participant identifier.
    /// </summary>
    /// <exception cref="FormatException"><paramref name="text"/> is none.</exception>
    public static PeppolParticipantId Parse(string text)
    {
        // A null text throws ArgumentNullException here rather than the FormatException for text
        // that cannot be read.
        ArgumentNullException.ThrowIfNull(text);

        if (!TryParse(text, out var id))
        {
            throw new FormatException(
                $"'{text}' is no Peppol participant identifier; write it as scheme:value, such as 0088:7300010000001.");
        }

        return id;
    }

    /// <summary>
    /// An empty text is returned as it is, since it has no first letter to capitalise.
    /// </summary>
    private static string Capitalise(string text) =>
        text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];

    /// <summary>
    /// Whether <paramref name="value"/> is a Belgian VAT number: the country code BE followed
    /// by ten digits that form a valid enterprise number.
    /// </summary>
    private static bool IsBelgianVatNumber(string value) => value.Length == 12
                                                            && value.StartsWith("BE", StringComparison.OrdinalIgnoreCase)
                                                            && !value.AsSpan(2).ContainsAnyExceptInRange('0', '9')
                                                            && PeppolRules.IsBelgianEnterpriseNumber(value[2..]);
}
